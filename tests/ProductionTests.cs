/*
 * Checks the production lines: items riding belts and selling for cash and XP, swipes that push
 * items, and the power bonus that widens a swipe to neighbouring lines. It also covers scrolling
 * with coasting and end springs, the fog height, upgrade costs and throughput, maxing,
 * hold-to-buy, ad upgrades, and unlocking the next line with cash or ad views. Front measures
 * progress along a line as the largest local x among children whose names end in (Clone).
 */
using System;
using UnityEngine;
using Xunit;

public class ProductionTests : Play
{
    [Fact]
    public void LinesSellItemsForCashAndXpAndASwipePushesThem()
    {
        Launch();
        // Items take 6 s to ride the belt, one every 1.5 s.
        Run(5.5f);
        Assert.Equal(0, Balance);
        Run(4.2f);
        // Items sell at 6, 7.5 and 9 s, so by 9.7 s three have sold at 1 each in cash and XP.
        Assert.Equal(3, Balance);
        Assert.Equal(3, GameScript.CurrentXP.Ratio((Assets.HugeNumber)1d), 0);

        Launch();
        Run(2);
        Host.Swipe(0);
        Host.Swipe(0);
        Run(0.5f);
        Assert.True(Balance >= 2);
    }

    [Fact]
    public void PowerSwipeAlsoPushesTheNeighbouringLines()
    {
        Launch();
        Command("SetLevel 3");
        Command("SetBalance 1 6");
        UnlockNext();
        UnlockNext();
        Assert.Equal("Shall we tell you when your factory needs you?", Popup);
        // The second unlock's notification prompt is dismissed so later taps and swipes reach the
        // lines.
        Tap("SimpleBonusClick");
        Run(1);
        float front = Front(Game.Levels[0]);
        Host.Swipe(1);
        Assert.InRange(Front(Game.Levels[0]), front, front + 0.25f);

        Game.ShowBonusButton("powerBonus");
        Tap("CollectBonusButton");
        Tap("SimpleBonusClick");
        Run(0.1f);
        // Replace lets the check pass whether or not the two-minute countdown has ticked once.
        Assert.Equal("02:00", Game.PowerBonusText.text.Replace("01:59", "02:00"));
        front = Front(Game.Levels[0]);
        Host.Swipe(1);
        Assert.True(Front(Game.Levels[0]) > front + 0.35f);
    }

    static float Front(LevelScript line)
    {
        // If no child is a clone, float.MinValue is returned.
        float front = float.MinValue;
        for (int i = 0; i < line.transform.childCount; i++)
        {
            var child = line.transform.GetChild(i);
            if (child.name.EndsWith("(Clone)"))
                front = Math.Max(front, child.localPosition.x);
        }
        return front;
    }

    [Fact]
    public void ScrollFollowsTheDragCoastsAndSpringsBackAtTheEnds()
    {
        Launch();
        Command("UnlockAll");
        // A scroll of 3 lines at 3.5 units each puts the camera near 10.5 at once. It coasts past
        // 11.5 within a second, and the cursor has faded to alpha 0 by 2.5 s.
        Host.Scroll(3);
        Assert.InRange(Game.Camera.transform.position.y, 10.5f, 11.5f);
        Assert.True(Game.ScrollerCursor.rectTransform.anchoredPosition.y > -1210);
        Run(1);
        Assert.True(Game.Camera.transform.position.y > 11.5f);
        Assert.True(Game.Levels[3].SeenByCamera);
        Assert.False(Game.Levels[11].SeenByCamera);
        Run(1.5f);
        Assert.Equal(0, Game.ScrollerCursor.color.a);

        // Scrolling past the bottom springs back to 0 within a second.
        Host.Scroll(-5);
        Run(1);
        Assert.InRange(Game.Camera.transform.position.y, -0.01f, 0f);
    }

    [Fact]
    public void FogRisesAboveTheNewestLine()
    {
        Launch();
        Assert.Equal(5, Game.FogSprite.position.y);
        Command("UnlockAll");
        // The fog starts at 5 and rises 3.5 per unlocked line beyond the first, so 11 more lines
        // give 5 + 38.5 = 43.5.
        Assert.Equal(5 + 11 * 3.5f, Game.FogSprite.position.y);
    }

    [Fact]
    public void UpgradesCostByLevelAndRaiseOutput()
    {
        Launch();
        var line = Game.Levels[0];
        // With no cash, either the click fails or the speed level stays at 0.
        Assert.False(Host.ClickLine(0, "NexSpeedLevel") && Level(line, "speed") > 0);
        Command("SetBalance 100");
        // The balance becomes 100 − 1 − 4.5 − 5 − 50 = 39.5.
        Assert.True(Host.ClickLine(0, "NexSpeedLevel"));
        Assert.True(Host.ClickLine(0, "NexSpeedLevel"));
        Assert.True(Host.ClickLine(0, "NexFrequencyLevel"));
        Assert.True(Host.ClickLine(0, "NexGainLevel"));
        // Speed 1 then 4.5, frequency 5, gain 50 (for a line costing 5).
        Assert.Equal(39.5, Balance, 3);
        Assert.Equal(2, Level(line, "speed"));
        Run(0.1f);
        Assert.Equal("Level 3", line.UpgradeButtons[0].LevelText.text);
        // The third speed level costs $13.
        Assert.Equal("$13", line.UpgradeButtons[0].CostText.text);
        // 60 × 1.2 / (1.5 / 1.1) items a minute, worth 2 each.
        Assert.Equal(105.6, line.CurrentOfflineThroughput().Ratio((Assets.HugeNumber)1d), 3);
        // Passing 10 gives ten times the per-minute 105.6.
        Assert.Equal(1056, line.CurrentNominalThroughput(10).Ratio((Assets.HugeNumber)1d), 3);
        Assert.True(line.HasBeenUpgraded);

        Assert.False(line.NexGainLevel());
        Assert.Equal(39.5, Balance, 3);
        Assert.False(Game.Levels[1].NexSpeedLevel());
        Assert.Equal(2, Level(line, "speed"));
    }

    [Fact]
    public void MaxedLinesStopUpgrading()
    {
        Launch();
        Command("BigMoney");
        // BigMoney covers any cost. With speed one below 50, the next speed purchase maxes the
        // line, after which CanUpgrade is false and the third button reads MAX.
        Command("SetLineLevels 0 50 50 49");
        var line = Game.Levels[0];
        Assert.False(line.IsMaxed);
        Assert.True(line.NexSpeedLevel());
        Assert.True(line.IsMaxed);
        Assert.False(line.CanUpgrade);
        Assert.False(line.NexSpeedLevel());
        Run(0.1f);
        Assert.Equal("MAX", line.UpgradeButtons[2].CostText.text);
    }

    [Fact]
    public void HoldingAnUpgradeKeepsBuyingInGrowingSteps()
    {
        Launch();
        Command("SetBalance 1 6");
        Assert.True(Host.Hold(0, "speed", 0.35f));
        Assert.Equal(1, Level(Game.Levels[0], "speed"));
        Assert.True(Host.Hold(0, "gain", 2.5f));
        // One at the press, then every 0.1 s from 0.4 s: one level, two after a second, three after two.
        Assert.InRange(Level(Game.Levels[0], "gain"), 34, 48);
        // At 2.5 s the schedule gives 1 + 10 + 20 + 3 = 34, the lower bound. Releasing stops
        // buying, so a further second adds nothing.
        int level = Level(Game.Levels[0], "gain");
        Run(1);
        Assert.Equal(level, Level(Game.Levels[0], "gain"));
    }

    [Fact]
    public void FreeUpgradeByAdThenCooldown()
    {
        Launch();
        Command("UnlockAll");
        Poll();
        Assert.False(Game.Levels[0].AdUpgradeButton.gameObject.activeSelf);
        Assert.Equal("Free upgrade", Game.Levels[1].AdUpgradeText.text);

        Assert.True(Host.ClickLine(1, "UpgradeWithAds"));

        Assert.Equal(1, Level(Game.Levels[1], "speed"));
        Assert.Equal(1, (int)Save["factories"][1]["speedLevel"]);
        Poll();
        // Allowing 4:58 or 4:59 covers the time between the click and the poll. The cooldown then
        // refuses a second click.
        Assert.Matches("^4:5[89]$", Game.Levels[1].AdUpgradeText.text);
        Assert.False(Host.ClickLine(1, "UpgradeWithAds"));
    }

    [Fact]
    public void UnlockTheNextLineWithCashOnceItsLevelIsReached()
    {
        Launch();
        Command("SetBalance 150");
        Run(0.1f);
        Assert.True(Game.Levels[1].ButtonLocked.gameObject.activeSelf);
        // At level 0 the unlock can't be tapped even with 150. At level 1 it costs 100, leaving
        // 50.
        Assert.False(Host.Tap("UnlockNextLevel"));

        Command("SetLevel 1");
        Run(0.1f);
        Assert.Equal("$100", Game.Levels[1].UnlockCostText.text);
        Tap("UnlockNextLevel");

        Assert.Equal(1, Game.FactoryLevel);
        Assert.Equal(50, Balance, 0);
        Assert.True(Host.ClickLine(1, "NexSpeedLevel"));
        Assert.Equal(1, Level(Game.Levels[1], "speed"));
        Assert.Equal(0, Level(Game.Levels[0], "speed"));
        Assert.Equal("$1.50K", Game.Levels[2].UnlockCostText.text);
        Run(0.1f);
        Assert.False(Host.Tap("UnlockNextLevel"));
    }

    [Fact]
    public void UnlockTheNextLineWithAdViews()
    {
        Launch();
        Command("SetLevel 3");
        Command("SetBalance 100");
        Run(0.1f);
        Assert.False(Game.Levels[1].ButtonUnlockWithAds.gameObject.activeSelf);
        Tap("UnlockNextLevel");
        Run(0.1f);

        Tap("UnlockWithAds");
        Tap("UnlockWithAds");
        Assert.Equal("2/3", Game.Levels[2].UnlockWithAdsCostText.text);
        Assert.Equal(1, Game.FactoryLevel);
        Tap("UnlockWithAds");

        Assert.Equal(2, Game.FactoryLevel);
        Assert.Equal("0/3", Game.Levels[3].UnlockWithAdsCostText.text);
    }
}
