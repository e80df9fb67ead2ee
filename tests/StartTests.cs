/*
 * Checks what a launch does: building the twelve lines and the first unlock, asking for GDPR
 * consent by locale, restoring a save and paying for time away, and reloading an edited config.
 * Save or config files are edited on disk between two Launch calls to act like an app restart.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class StartTests : Play
{
    [Fact]
    public void NewGameBuildsTheLinesUnlocksTheFirstAndConsentsOutsideGdprRegions()
    {
        Launch();

        Assert.Equal(12, Game.Levels.Count);
        Assert.Equal(0, Game.FactoryLevel);
        Assert.True(Game.Levels[0].UpgradeButtons[0].gameObject.activeSelf);
        Assert.True(Game.Levels[1].ButtonLocked.gameObject.activeSelf);
        Assert.Equal("Level 2", Game.Levels[1].UnlockLevelText.text);
        // Lines are stacked 3.5 apart upward from y 0.
        Assert.Equal(new[] { 0f, 3.5f, 7f }, new[] { 0, 1, 2 }.Select(i => Game.Levels[i].transform.position.y));
        Assert.False(Game.LoadingMask.activeSelf);
        Assert.False(Game.PopupLayerGDPR.activeSelf);
        // Outside a GDPR locale consent is recorded in gdpr.txt without a popup, and rewarded ads
        // are ready.
        Assert.True(File.Exists(Path.Combine(Data, "gdpr.txt")));
        Assert.True(AdsManagerScript.Instance.IsRewardedAdAvailable("Double"));
    }

    [Fact]
    public void GdprRegionAsksForConsentBeforeAdsStart()
    {
        Environment.SetEnvironmentVariable("LANG", "fr_FR.UTF-8");
        Launch();
        // With LANG set to fr_FR, the popup blocks ads until GiveConsent. A relaunch then does not
        // ask again.
        Assert.True(Game.PopupLayerGDPR.activeSelf);
        Assert.False(AdsManagerScript.Instance.IsRewardedAdAvailable("Double"));

        Tap("GiveConsent");

        Assert.False(Game.PopupLayerGDPR.activeSelf);
        Assert.True(AdsManagerScript.Instance.IsRewardedAdAvailable("Double"));
        Launch();
        Assert.False(Game.PopupLayerGDPR.activeSelf);
    }

    [Fact]
    public void ContinueRestoresTheSaveAndPaysTheAwayBonusWithItsBoostedPart()
    {
        Launch();
        Command("SetBalance 500");
        Assert.True(Host.ClickLine(0, "NexSpeedLevel"));
        Command("SetLevel 1");
        UnlockNext();
        // Pausing writes the save. Its times are then moved an hour back so the 30-minute boost
        // started 10 minutes before the save and had 20 minutes left.
        Host.Execute("pause");
        // An hour away, with a x2 boost of 30 minutes that had 20 minutes left at the save.
        var save = Save;
        var saveTime = DateTime.UtcNow.AddHours(-1);
        save["saveTime"] = saveTime;
        save["doubleStart"] = saveTime.AddMinutes(-10);
        save["doubleDuration"] = 30;
        File.WriteAllText(Path.Combine(Data, "save.json"), save.ToString());

        Launch();

        Assert.Equal(1, Game.FactoryLevel);
        Assert.Equal(1, GameScript.XPLevel);
        Assert.Equal(1, Level(Game.Levels[0], "speed"));
        // 500 minus the speed upgrade (1) and the unlock (100) leaves 399, since the away bonus is
        // not yet claimed.
        Assert.Equal(399, Balance, 0);
        // Line 0 makes 44 a minute after its speed upgrade, line 1 makes 320. Away time pays
        // half the online rate, the boosted part twice that: 20 + 20 minutes of output.
        Assert.StartsWith("While you were away", Popup);
        // The two lines make 364 a minute. 40 unboosted minutes at half rate count as 20, and the
        // 20 boosted minutes count in full: 40 × 364 = 14,560.
        Assert.Contains("$14,560", Popup);
    }

    [Fact]
    public void AwayBonusOnResumeAfterAPause()
    {
        Launch();
        Host.Execute("pause");
        SetField(Game, "_lastSave", DateTime.UtcNow.AddHours(-2));
        Host.Execute("resume");

        Assert.Contains("$2,400", Popup);
        Tap("SimpleBonusClick");
        Assert.Equal(2400, Balance, 0);

        // An immediate pause and resume pays nothing, so no popup shows.
        Host.Execute("pause");
        Host.Execute("resume");
        Assert.Null(Popup);
    }

    [Fact]
    public void EditedConfigTakesEffectAtTheNextUnlock()
    {
        Launch();
        // SaveDefaultConfig writes config.json to the data folder. The edit changes nothing until
        // the next unlock reloads it.
        Command("SaveDefaultConfig");
        var path = Path.Combine(Data, "config.json");
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"unlockWithAdsNeeded\": 3", "\"unlockWithAdsNeeded\": 7"));
        Assert.Equal(3, ConfigManager.Panel.unlockWithAdsNeeded);

        Command("SetLevel 1");
        Command("SetBalance 100");
        UnlockNext();

        Assert.Equal(7, ConfigManager.Panel.unlockWithAdsNeeded);
    }
}
