/*
 * Loads the game's tuning from a JSON file into static properties that any code can read without
 * holding the component. Awake records the instance and loads at once, and UpdatePanels can be
 * called again later to reload. A copy in the persistent data folder takes precedence over the one
 * in streaming assets, and SaveDefaultConfig writes the shipped file over that copy so it can be
 * edited and picked up by the next reload. The file holds a current panel name, a common section
 * and a dictionary of panels, and only the named panel is exposed.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The game's tuning: panels of settings (one is current) and the settings common to all.
/// </summary>
public class ConfigManager : MonoBehaviour
{
    /// <summary>
    /// The same name is used in both folders, so the edited copy replaces the shipped one.
    /// </summary>
    const string FileName = "config.json";

    public static ConfigManager Instance { get; private set; }
    /// <summary>
    /// Set last in UpdatePanels, so it turns true only after a load that did not throw.
    /// </summary>
    public static bool IsLoaded { get; private set; }
    /// <summary>
    /// Static, so it is readable anywhere; each reload replaces the value.
    /// </summary>
    public static PanelConfig Panel { get; private set; }
    public static CommonConfig Common { get; private set; }

    /// <summary>
    /// Key of the panel chosen by the file's currentPanel.
    /// </summary>
    public string CurrentPanel { get; private set; }

    /// <summary>
    /// Instance view of the static Panel, so it follows every reload.
    /// </summary>
    public PanelConfig PanelConfig
    {
        get { return Panel; }
    }

    /// <summary>
    /// Loads as soon as the object wakes, so the tuning is available from then on.
    /// </summary>
    void Awake()
    {
        Instance = this;
        UpdatePanels();
    }

    /// <summary>
    /// Loads the tuning again: the edited copy in the data folder when there is one, else the
    /// one shipped with the game.
    /// </summary>
    public void UpdatePanels()
    {
        var edited = Path.Combine(Application.persistentDataPath, FileName);
        var path = File.Exists(edited) ? edited : Path.Combine(Application.streamingAssetsPath, FileName);
        // A currentPanel that is not a key of panels makes the lookup below throw before IsLoaded
        // is set.
        var config = JsonConvert.DeserializeObject<ConfigFile>(File.ReadAllText(path));
        CurrentPanel = config.currentPanel;
        Panel = config.panels[config.currentPanel];
        Common = config.common;
        IsLoaded = true;
    }

    /// <summary>
    /// Writes the shipped tuning into the data folder, where it can be edited.
    /// </summary>
    public void SaveDefaultConfig()
    {
        var path = Path.Combine(Application.persistentDataPath, FileName);
        // Overwrites any edited copy, so later UpdatePanels calls read this file instead of the
        // streaming assets one.
        File.Copy(Path.Combine(Application.streamingAssetsPath, FileName), path, true);
        Debug.Log("Config written to " + path);
    }

    /// <summary>
    /// Shape of the JSON file: the current panel's name, the common settings and the panels keyed
    /// by name.
    /// </summary>
    public class ConfigFile
    {
        public string currentPanel;
        public CommonConfig common;
        public Dictionary<string, PanelConfig> panels;
    }
}

public class CommonConfig
{
    public string androidReviewUrl;
}

/// <summary>
/// One panel's values, filled from the JSON by field name.
/// </summary>
public class PanelConfig
{
    public int doubleProfitButtonUX;
    public int doubleProfitEmoji;
    public float lineGainStart;
    public float lineGainMul;
    public float lineUpgradeCostStart;
    public float lineUpgradeCostMul;
    public int[] emojiOrder;
    public int[] lineMachines;
    public float LevelPerLinesPower;
    public float LevelPerLinesMul;
    public float[] unlockLineCost;
    public float unlockRatioM;
    public float unlockRatioA;
    public float[] xpToLevelUp;
    public float xpToLeveRatioL;
    public float xpToLeveRatioA;
    public float xpToLeveRatioM;
    public int unlockWithAdsNeeded;
    public int unlockLineWithAdsStart;
    public int lineUnlockBeforeRating;
    public float hoursBetweenRatingPopups;
    public int lineUnlockBeforePushNotif;
    public float hoursBetweenNotifsPopups;
    public bool forcePushNotifications;
    public float mushroomDuration;
    public bool mushroomForceAd;
    public float powerDuration;
    public bool powerSwipeForceAd;
    public int xpLevelsBeforDouble;
    public int xpLevelsBeforDoubleExtend;
    public float bonusMinMinutesBeforeDouble;
    public float bonusMaxMinutesBeforeDouble;
    public float bonusMinMinutes;
    public float bonusMaxMinutes;
    public float DailyFrenzyIntervalHours;
    public bool eventIsActive;
    public bool eventIsPowerItem;
    public float eventPowerDuration;
    public float doubleBonusDuration;
    public float doubleBonusExtend;
    public float doubleNotifDelay;
    public float gainMultiplierFactor;
    public int fillWithAdsLevel;
    public float fillWithAdsCoolDown;
    public int upgradeWithAdsLineStart;
    public float upgradeWithAdsCooldown;
    public float bonusThroughputTime;
    public float bonusRatioBeforeDouble;
    public float starBonusThroughputTime;
    public float bonusMultiplier;
    public string multiplierAction;
    public float awaybonusMaxHours;
    public float VIPPopupIntervalHours;
    public bool vipMembershipActive;
    public bool singleOptionPopups;
}
