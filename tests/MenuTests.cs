/*
 * Plays through the settings menu, purchases, notifications, rating prompts, analytics, the debug
 * console, haptics and text localization. Results are read from UI texts, the captured console
 * log, save.json and the static notification and haptic registers. Effects outside the game, such
 * as opening URLs, store requests and analytics calls, are checked by the lines they write to the
 * log. Each test relaunches through Play, so it has its own log and data folder.
 */
using System;
using System.IO;
using Assets;
using UnityEngine;
using Xunit;

public class MenuTests : Play
{
    [Fact]
    public void SettingsToggleBatteryAndVibrationsAndOpenLinks()
    {
        Launch();
        Tap("OpenSetting");
        // Turning battery saving on caps the frame rate at 30. Both toggles are written under
        // settings in save.json.
        Assert.Equal("Battery saving: off", Game.SettingsBatteryText.text);
        Tap("ToggleBatterySaving");
        Tap("ToggleVibrations");
        Assert.Equal("Battery saving: on", Game.SettingsBatteryText.text);
        Assert.Equal("Vibrations: off", Game.SettingsVibrationText.text);
        Assert.Equal(30, Application.targetFrameRate);
        Tap("VisitEmojiOne");
        Tap("VisitPrivacy");
        Tap("VisitRating");

        // Each link logs an OpenURL line, and after the link taps the settings popup is closed.
        Assert.Contains("OpenURL https://emojione.com", Log);
        Assert.Contains("OpenURL https://studio.example/en/privacy_policy", Log);
        Assert.Contains("OpenURL " + ConfigManager.Common.androidReviewUrl, Log);
        Assert.False(Game.SettingsPopup.activeSelf);
        Assert.True((bool)Save["settings"]["batterySaving"]);
        Assert.False((bool)Save["settings"]["vibrations"]);
    }

    [Fact]
    public void PurchasesAreDeclinedAndRestoreFindsNothing()
    {
        Launch();
        Tap("OpenSetting");
        Tap("OpenVIPPopup");
        Assert.Equal("Start VIP for $4.99 a week", Game.VIPButtonText.text);
        Tap("OpenVIPTerms");
        Assert.Contains("OpenURL https://studio.example/fr/terms_EC", Log);

        // Buying shows a decline popup, and restoring with nothing granted shows its own message.
        // DoubleBonusClick dismisses each popup.
        Tap("BuyVIPMembership");
        Assert.Equal("The payment was declined.", Popup);
        Tap("DoubleBonusClick");
        Tap("RestorePurchases");
        Assert.Equal("There is nothing to restore.", Popup);
        Tap("DoubleBonusClick");
        // After 8 s no popup remains open and VIP is still off.
        Run(8);
        Assert.Null(Popup);
        Assert.False(Game.IsVIP);
        Tap("CloseVIPPopup");
        Assert.False(Game.VIPPopupLayer.activeSelf);
    }

    [Fact]
    public void RemoveAdsOnAPanelWithoutVip()
    {
        Application.persistentDataPath = Data;
        // Writing the config into the data folder before launch, with VIP membership switched off,
        // makes the game read this copy. The settings panel then offers Remove Ads for $4.99.
        File.WriteAllText(Path.Combine(Data, "config.json"), File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "config.json")).Replace("\"vipMembershipActive\": true", "\"vipMembershipActive\": false"));
        Launch();
        Tap("OpenSetting");
        Assert.Equal("$4.99", Game.SettingsRemoveAdsCost.text);
        var noAds = RequestedProduct("BuyNoAds");
        Assert.Equal("The payment was declined.", Popup);
        Tap("DoubleBonusClick");

        // Once granted, the purchase succeeds: NoAds is set, the check mark shows and 5.9 revenue
        // is logged.
        StoreManager.Instance.GrantForTest(noAds);
        Tap("OpenSetting");
        Tap("BuyNoAds");
        Assert.True(Game.NoAds);
        Assert.True(Game.SettingsRemoveAdsChecked.activeSelf);
        Assert.Contains("Amplitude revenue 5.9", Log);
    }

    [Fact]
    public void NotificationPromptThenRemindersAndTheRatingPrompt()
    {
        Launch();
        Command("SetLevel 6");
        // SetBalance m e sets m×10^e, so "1 6" is a million, which is enough for two unlocks. The
        // second unlock brings the notification prompt, and declining it leaves notifications off.
        Command("SetBalance 1 6");
        UnlockNext();
        UnlockNext();
        Assert.Equal("Shall we tell you when your factory needs you?", Popup);
        Tap("SimpleBonusClick");
        Assert.False(Game.Settings.allowNotifications);
        // The unlock after the scroll brings the rating prompt, and accepting it opens the review
        // URL. A later AskRating command logs False.
        Host.Scroll(1);
        Tap("UnlockNextLevel");
        Assert.Equal("Do you enjoy the game? Please rate it!", Popup);
        Tap("DoubleBonusClick");
        Assert.Contains("OpenURL " + ConfigManager.Common.androidReviewUrl, Log);
        Command("AskRating");
        Assert.Contains("AskRating: False", Log);

        // Accepting a forced prompt turns notifications on. Pausing then schedules id 4 as a daily
        // reminder and also schedules id 5.
        Command("AskPushNotifs true");
        Tap("DoubleBonusClick");
        Assert.True(Game.Settings.allowNotifications);
        Host.Execute("pause");
        Assert.Equal(TimeSpan.FromDays(1), LocalNotification.Notifications[4].Repeat);
        Assert.Equal("Your factory misses you!", LocalNotification.Notifications[4].Body);
        Assert.True(LocalNotification.Notifications.ContainsKey(5));
    }

    [Fact]
    public void LevelReminderGoesByTheXpStillMissing()
    {
        // Local noon, so that a reminder half an hour ahead falls within the hours it may.
        int offset = ((12 - DateTime.UtcNow.Hour) % 24 + 24) % 24;
        // This folds the offset into −12..11 hours. At 15:00 UTC, (12 − 15) mod 24 is 21, which
        // becomes −3. That gives Etc/GMT+3, because Etc zone signs run opposite to the UTC offset.
        offset = offset > 11 ? offset - 24 : offset;
        Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (offset > 0 ? "-" : "+") + Math.Abs(offset));
        // Clearing the cache makes DateTime.Now use the new zone, and clearing it again in finally
        // restores the real zone for later tests.
        TimeZoneInfo.ClearCachedData();
        try
        {
            Launch();
            Command("AskPushNotifs true");
            Tap("DoubleBonusClick");
            // With 30 XP a level-up is ready now, so pausing schedules no level reminder. With 29,
            // one XP short, the reminder is due in about half an hour.
            GameScript.CurrentXP = (HugeNumber)30d;
            Host.Execute("pause");
            Assert.False(LocalNotification.Notifications.ContainsKey(2));
            Host.Execute("resume");

            GameScript.CurrentXP = (HugeNumber)29d;
            Host.Execute("pause");
            Assert.Equal("You are ready to level up!", LocalNotification.Notifications[2].Body);
            Assert.InRange((LocalNotification.Notifications[2].FireTime - DateTime.Now).TotalMinutes, 29, 30);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void AnalyticsEventsCarryTheirDimensionsAndProgression()
    {
        Launch();
        Tap("OpenSetting");
        Tap("OpenVIPPopup");
        Tap("OpenVIPTerms");
        Command("SetLevel 1");
        Command("SetBalance 100");
        UnlockNext();

        Assert.Contains("GameAnalytics design OpenSetting:panel-A", Log);
        Assert.Contains("GameAnalytics design OpenVIPPopupTerm:panel-A", Log);
        Assert.Contains("Facebook event OpenSetting  panel=A", Log);
        Assert.Contains("GameAnalytics progression Complete Line:0", Log);
        Assert.Contains("GameAnalytics progression Start Line:1", Log);
        Assert.Contains("Amplitude event UnlockedLine line=1, panel=A", Log);
        Assert.Contains("GameAnalytics design UnlockedLine:line-1:panel-A", Log);
    }

    [Fact]
    public void ConsoleCommandsRunOnTheGame()
    {
        Launch();
        Command("SetBalance 5 3");
        // SetBalance 5 3 is 5×10^3. In SetLineLevels the first number is the line, and the gain
        // level is the first of the levels after it.
        Assert.Equal(5000, Balance);
        Command("SetLineLevels 1 2 3 4");
        Assert.Equal(2, Level(Game.Levels[1], "gain"));
        Command("SetMachine 13 2");
        Assert.True(Game.Levels[1].Processors[2].activeSelf);
        Assert.False(Game.Levels[1].Processors[1].activeSelf);
        Command("SetEmoji 0 5");
        Assert.Same(Game.LevelObjects[5], Game.Levels[0].InputPrefab);
        Command("SpeedBonus");
        Assert.Equal(4, Time.timeScale);
        // Malformed and unknown commands don't throw: Execute still returns true, and a usage
        // line, the parse error or "unknown command" goes to the log.
        Command("AutoPlay");
        Command("AutoPlay true");
        Command("HapticTicksInterval");
        Command("SetMachine 1");
        Command("SetBalance lots");
        Command("Nope");
        Assert.Contains("AutoPlay: False", Log);
        Assert.Contains("AutoPlay: True", Log);
        Assert.Contains("HapticTicksInterval: 0.1", Log);
        Assert.Contains("usage: SetMachine line machine", Log);
        Assert.Contains("SetBalance: The input string 'lots' was not in a correct format.", Log);
        Assert.Contains("unknown command: Nope", Log);
        Run(0.1f);
        Assert.True(Game.Levels[0].HasBeenUpgraded);

        Command("DumpSave");
        Assert.Contains("\"factories\"", Log);
        var before = Game;
        // ResetSave deletes save.json and builds a new GameScript. Game then points to a fresh one
        // at factory level 0 with no cash.
        Command("ResetSave");
        Assert.NotSame(before, Game);
        Assert.False(File.Exists(Path.Combine(Data, "save.json")));
        Run(0.1f);
        Assert.Equal(0, Game.FactoryLevel);
        Assert.Equal(0, Balance);
    }

    [Fact]
    public void HapticsFollowTheVibrationsSetting()
    {
        // Counts is static and shared across tests, so it is cleared after the launch. Only this
        // test's own increments are checked.
        var counts = iOSHapticFeedback.Instance.Counts;
        Launch();
        counts.Clear();
        Run(9.7f);
        Assert.Equal(3, counts[iOSHapticFeedback.iOSFeedbackType.SelectionChange]);
        Command("SetLevel 1");
        Command("SetBalance 100");
        UnlockNext();
        Assert.Equal(1, counts[iOSHapticFeedback.iOSFeedbackType.ImpactLight]);

        Tap("OpenSetting");
        // With vibrations off, ButtonDown and the next 5 s add no light impact. One more
        // SelectionChange is still counted, so that kind is not gated by the setting.
        Tap("ToggleVibrations");
        Tap("CloseSettings");
        Tap("ButtonDown");
        Run(5);
        Assert.Equal(1, counts[iOSHapticFeedback.iOSFeedbackType.ImpactLight]);
        Assert.Equal(4, counts[iOSHapticFeedback.iOSFeedbackType.SelectionChange]);
    }

    [Fact]
    public void TextsShowKeysFormattedAndOtherTextAsItIs()
    {
        Launch();
        var text = Game.PopupText;
        // SetLocText looks up a key and fills its arguments, and it replaces a $key{arg} token
        // inside text while keeping the rest. Text matching no key is shown as given, and Localize
        // returns an unknown key unchanged.
        text.SetLocText("battsaving", "on");
        Assert.Equal("Battery saving: on", text.text);
        text.SetLocText("$mushbonus{30}\n+$1.2K");
        Assert.Equal("Speed up the whole factory for 30 min!\n+$1.2K", text.text);
        text.SetLocText("3:50");
        Assert.Equal("3:50", text.text);
        Assert.Equal("nokey", LocalizationManager.Instance.Localize("nokey"));
    }
}
