using System;
using System.Collections.Generic;
using Assets;

/// <summary>
/// The saved game: player progress, running boosts, queries, settings and the unlocked lines.
/// </summary>
public class GameSaveData
{
    public int level;
    public int unlockWithAdsCount;
    public HugeNumber balance;
    public HugeNumber xp;
    public DateTime saveTime;
    public float speed;
    public DateTime turboEnd;
    public DateTime doubleStart;
    public float doubleDuration;
    public DateTime eventStart;
    public float eventDuration;
    public DateTime lastLevelUpTime;
    public DateTime powerEnd;
    public int powerMode;
    public DateTime lastFrenzy;
    public DateTime lastDailyFrenzy;
    public QueriesState queriesState;
    public SettingsData settings;
    public bool hasScrolled;
    public List<FactorySaveData> factories = new List<FactorySaveData>();
}

/// <summary>
/// One production line's upgrades.
/// </summary>
public class FactorySaveData
{
    public int speedLevel;
    public int frequencyLevel;
    public int gainLevel;
    public DateTime lastUpgradeWithAds;
}

/// <summary>
/// When the rating, notification and VIP prompts were last shown.
/// </summary>
public class QueriesState
{
    public DateTime lastRatingAskTime;
    public string lastRatingVersion;
    public DateTime lastNotifAskTime;
    public DateTime lastVIPAskTime;
}

public class SettingsData
{
    public bool vipMember;
    public bool noAds;
    public bool vibrations = true;
    public bool batterySaving;
    public bool allowNotifications;
    public DateTime installTime = DateTime.UtcNow;
}
