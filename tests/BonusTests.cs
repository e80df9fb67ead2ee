/*
 * Drives the game through Play's helpers to check the bonus features: level-up rewards, the
 * ad-filled XP bar, timed bonus items and their kinds, frenzy, the x2 profit boost, the event and
 * the VIP daily frenzy. Each test starts with Launch, which resets the static balance, XP and
 * flags and builds a fresh host scene. It then sets state through console commands or static
 * fields, advances game time with Run, and asserts on GameScript's fields, UI objects and the save
 * file.
 */
using Assets;
using UnityEngine;
using Xunit;

public class BonusTests : Play
{
    [Fact]
    public void LevelUpPaysARewardSimpleBeforeTheDoubleLevelThenDoubleByAd()
    {
        Launch();
        // Setting 30 XP makes a level-up due at level 0, and the short Run lets a frame show the
        // button before it is tapped.
        GameScript.CurrentXP = (HugeNumber)30d;
        Run(0.1f);
        Tap("LevelUpClicked");

        Assert.Equal(1, GameScript.XPLevel);
        Assert.Equal(0, GameScript.CurrentXP.Ratio((HugeNumber)1d));
        // 5 minutes of 40 a minute, twice as much before the double level.
        Assert.Contains("+$400", Popup);
        // Below the double level the popup offers only the simple claim.
        Assert.False(Game.DoubleBonusButton.gameObject.activeSelf);
        Tap("SimpleBonusClick");
        Assert.Equal(400, Balance, 0);

        // Setting XP to NextLevelXpNeeded makes the next level-up due without the test knowing the
        // amount.
        Command("SetLevel 2");
        GameScript.CurrentXP = GameScript.NextLevelXpNeeded;
        Run(0.1f);
        Tap("LevelUpClicked");
        Assert.Equal("Double it", Game.PopupDoubleButtonText.text);
        // The ad reward adds 400 to the 400 already held, and the level-up is already in save.json
        // without a pause.
        Tap("DoubleBonusClick");
        Assert.Equal(800, Balance, 0);
        Assert.Equal(3, (int)Save["level"]);
    }

    [Fact]
    public void FreeFillByAdAnimatesTheBarThenFillsIt()
    {
        Launch();
        // Poll clears the once-a-second check times so ad availability is re-evaluated, and at
        // level 0 the free fill stays hidden.
        Poll();
        Assert.False(Game.FreeFillButton.gameObject.activeSelf);
        Command("SetLevel 2");
        Poll();
        Tap("FreeFillClicked");

        // One second in, the bar is mid-animation while XP is still zero, and the fill lands only
        // once the animation ends.
        Run(1);
        Assert.InRange(Game.LevelBar.rectTransform.sizeDelta.x, 100, 600);
        Assert.Equal(0, GameScript.CurrentXP.Ratio((HugeNumber)1d));
        Run(1.1f);
        Assert.True(GameScript.CurrentXP >= GameScript.NextLevelXpNeeded);
        Assert.True(Game.LevelUpButton.gameObject.activeSelf);
    }

    [Fact]
    public void ABonusItemBringsTheBonusButtonWhichEmptiesOverTenSeconds()
    {
        Launch();
        Command("SetLevel 1");
        Command("SpawnBonus");
        // 7.6 s is enough for the bonus item to arrive. Five seconds into the ten-second countdown
        // the fill is about half, checked loosely for frame timing.
        Run(7.6f);
        Assert.True(Game.BonusButton.gameObject.activeSelf);
        Run(5);
        Assert.InRange(Game.BonusButtonFill.fillAmount, 0.4f, 0.6f);
        Run(5.1f);
        Assert.False(Game.BonusButton.gameObject.activeSelf);
    }

    [Fact]
    public void BonusKindsGiveCashSpeedAndEvent()
    {
        Launch();
        Command("SetLevel 1");
        // ShowBonusButton picks the kind directly, so each kind can be collected in turn.
        Game.ShowBonusButton("cashBonus");
        Tap("CollectBonusButton");
        // 10 minutes of output, three times as much before the double level.
        Assert.Contains("$1,200", Popup);
        Tap("SimpleBonusClick");
        // 10 minutes at 40 a minute is 400, tripled to 1,200.
        Assert.Equal(1200, Balance, 0);

        Game.ShowBonusButton("speedBonus");
        Tap("CollectBonusButton");
        Assert.Equal("Speed up the whole factory for 2 min!", Popup);
        Tap("SimpleBonusClick");
        Run(0.1f);
        Assert.Equal(2, Time.timeScale);
        Assert.True(Game.SpeedBonusStatus.gameObject.activeSelf);

        Game.ShowBonusButton("eventBonus");
        Tap("CollectBonusButton");
        Assert.True(GameScript.EventOn);
    }

    [Fact]
    public void FrenzyRampsTimeAndEffectsUpThenBack()
    {
        Launch();
        Game.ShowBonusButton("frenzyBonus");
        Tap("CollectBonusButton");
        // By 1.1 s the frenzy has fully ramped up, and ten seconds in it has ramped down and
        // turned the bloom and camera post-processing off.
        Run(1.1f);
        Assert.Equal(7, Time.timeScale);
        Assert.Equal(1, Game.FrienzyRatio);
        Assert.True(Game.postProcessingProfile.bloom.enabled);
        Assert.Equal(1, Game.postProcessingProfile.bloom.settings.bloom.intensity);

        Run(9);
        Assert.Equal(1, Time.timeScale);
        Assert.Equal(0, Game.FrienzyRatio);
        Assert.False(Game.postProcessingProfile.bloom.enabled);
        Assert.False(Game.Camera.GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>().enabled);
    }

    [Fact]
    public void DoubleProfitByAdAndItsExtension()
    {
        Launch();
        Command("SetLevel 3");
        Poll();
        Tap("StartMultiplyer");
        Assert.True(GameScript.MultiplyerOn);
        // The first item sells at 6 s and is worth 2 instead of 1 under the boost. The countdown
        // pattern allows for the wall clock ticking.
        Run(6.5f);
        Assert.Equal(2, Balance, 0);
        Assert.Matches("^(30:00|29:5.)$", Game.MultiplyerBonusText.text);
        Assert.False(Game.MultiplyerBonusButtons[0].gameObject.activeSelf);

        Poll();
        Assert.Equal("+30 min of x2 profit", Game.MultiplyerAddText.text);
        // A second activation adds 30 minutes to what remains.
        Tap("StartMultiplyer");
        Run(0.1f);
        Assert.Matches("^59:5.$", Game.MultiplyerBonusText.text);
    }

    [Fact]
    public void EventByAdTurnsTheItems()
    {
        Launch();
        Command("SetLevel 2");
        Poll();
        Tap("OnStartEvent");

        Assert.True(GameScript.EventOn);
        Assert.Equal(5, Game.EventParticules.emission.rateOverTime);
        Run(1.6f);
        Assert.Equal("EventTransformable(Clone)", Game.Levels[0].transform.GetChild(Game.Levels[0].transform.childCount - 1).name);
        Assert.True(Game.EventBonusStatus.gameObject.activeSelf);
    }

    [Fact]
    public void VipGetsTheDailyFrenzyOnceADay()
    {
        // Purchases are declined until granted, so VIP stays off after the decline popup is
        // dismissed.
        Launch();
        Tap("OpenSetting");
        Tap("OpenVIPPopup");
        var vip = RequestedProduct("BuyVIPMembership");
        Tap("DoubleBonusClick");
        Assert.False(Game.IsVIP);

        // GrantForTest lets Restore Purchases find the product, which turns VIP on after a frame.
        StoreManager.Instance.GrantForTest(vip);
        Tap("RestorePurchases");
        Tap("DoubleBonusClick");
        Run(0.1f);
        Assert.True(Game.IsVIP);
        Assert.Equal("VIP", Game.PowerBonusText.text);

        // The daily frenzy is still at 7 after 2 s and back to 1 by 24 s. After that its button is
        // hidden.
        Tap("StartSuperFrenzy");
        Run(2);
        Assert.Equal(7, Time.timeScale);
        Run(22);
        Assert.Equal(1, Time.timeScale);
        Assert.False(Game.DailyFrenzyButton.activeSelf);
    }
}
