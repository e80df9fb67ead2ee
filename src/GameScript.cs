/*
 * Runs the main game scene. It builds the production lines from the loaded config panel, then
 * restores a save or starts fresh. From then on it turns pointer drags into line boosts and camera
 * scrolling, and it runs the timed bonuses (speed, power swipe, multiplier, event, frenzy). It
 * also refreshes the balance, XP and unlock UI every frame. The static CurrentBalance, CurrentXP,
 * NextLevelUnlockCost and NextLevelXpNeeded hold the shared economy that lines and buttons read.
 * Start waits for ConfigManager before Initialize runs, and the frame updates and saving do
 * nothing until Initialize has finished; bonus popups send the player's choice through one stored
 * callback, often after a rewarded ad, and most state changes save.
 */
using GameAnalyticsSDK;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Assets;
using DG.Tweening;
using Facebook.Unity;
using Opencoding.CommandHandlerSystem;
using Random = UnityEngine.Random;
using UnityEngine.SceneManagement;
using UnityEngine.PostProcessing;

/// <summary>
/// Scene controller. Initialize stores it in _intance, so static helpers such as Haptic,
/// GDPRConsentGiven, XPLevel and Instance can reach it.
/// </summary>
public class GameScript : MonoBehaviour
{
    public GoogleAnalyticsV4 googleAnalytics;

    /// <summary>
    /// Mirrors mouse button 0 from the previous frame, so PointerDown and PointerUp fire only when
    /// the button changes state.
    /// </summary>
    private bool _isPointerDown;
    public Text DoubleGainsText;
    /// <summary>
    /// Last pointer x. Update measures horizontal drag against it and boosts only when the pointer
    /// has not moved left.
    /// </summary>
    private float _prevX;
    /// <summary>
    /// Screen y of the pointer and camera y at the moment of the press. While scrolling, the camera
    /// is offset from _downCamY by how far the pointer has moved since then.
    /// </summary>
    private float _downY;
    private float _downCamY;
    /// <summary>
    /// Becomes true once the pointer has travelled far enough vertically. From then until release,
    /// the drag scrolls the camera.
    /// </summary>
    private bool _isScrolling;

    public Transform CameraTransform;
    public Camera Camera;
    /// <summary>
    /// Vertical world distance between neighbouring lines. Clone positions, line picking under the
    /// pointer, fog placement, scroll limits and visibility checks all use it.
    /// </summary>
    const float _spacing = 3.5f;
    public Image ScrollerBG;
    public Image ScrollerCursor;
    /// <summary>
    /// Zero-based player level. The UI shows it as value + 1, and it is compared against each
    /// line's UnlockLevel.
    /// </summary>
    int _currentXPLevel = 0;
    /// <summary>
    /// Rewarded ads watched toward the next line. Any successful unlock resets it to zero, whether
    /// paid by money or by ads.
    /// </summary>
    int _unlockWithAdsCount = 0;
    /// <summary>
    /// Set once the camera has risen above y 4.5. It is saved, and it hides the scroll tutorial
    /// from then on.
    /// </summary>
    bool _hasScrolled = false;
    public Transform FogSprite;
    /// <summary>
    /// Fog's starting y, read in Initialize before any unlock moves the fog. UnlockNextLevelUI
    /// places the fog relative to this value.
    /// </summary>
    private float _nominalFogY;

    /// <summary>
    /// Shared economy values. They are static, so lines and buttons can read and change them
    /// without a reference to this object.
    /// </summary>
    public static HugeNumber CurrentBalance;
    public static HugeNumber CurrentXP;
    public static HugeNumber NextLevelUnlockCost;
    public static HugeNumber NextLevelXpNeeded;

    public Text BalanceText;
    public Text ShortBalanceText;
    public Text LevelText;

    public Image LevelUpButton;
    public Image LevelUpButtonOff;
    public Image FreeFillButton;
    public Image LevelBar;

    public List<LevelScript> Levels = new List<LevelScript>();
    /// <summary>
    /// -1 means no line is unlocked yet. Each UnlockNextLevelUI call raises it by one, and it
    /// indexes the highest unlocked entry in Levels.
    /// </summary>
    int _currentFactoryLevel = -1;
    QueriesState _queriesState = new QueriesState();
    SettingsData _settings = new SettingsData();
    /// <summary>
    /// Time when the next bonus is due. It starts a few seconds after load, but Update acts on it
    /// only once the XP level is above 0.
    /// </summary>
    DateTime _nextBonus = DateTime.UtcNow.AddMinutes(0.1f);
    /// <summary>
    /// Countdown for frenzy haptic ticks. LateUpdate lowers it by FrienzyRatio * 4 per unscaled
    /// second, so at full frenzy a tick fires every 0.25 s.
    /// </summary>
    float NextFrenzyTick = 1f;

    public GameObject[] LevelObjects;

    public Image _eventBonusButton;
    public Image _eventVideoImage;
    public Image _eventIconImage;
    public Text _eventBonusText;
    public ParticleSystem EventParticules;

    public Image[] MultiplyerBonusButtons;
    public Sprite[] MultiplyerBonusEmoji;
    public Image MultiplyerStatusIcon;

    /// <summary>
    /// Picked in Initialize from MultiplyerBonusButtons by the config's doubleProfitButtonUX index.
    /// The other variants stay hidden.
    /// </summary>
    Image _multiplyerBonusButton;
    Image _multiplyerVideoImage;
    Image _multiplyerIconImage;
    Text _multiplyerText;
    GameObject _multiplyerInternetNeeded;

    public GameObject MultiplyerAddTime;
    public Text MultiplyerAddText;
    public Image MultiplyerAddImage;
    public Image MultiplyerAddVideo;

    public Image MultiplyerBonusFill;
    public Image MultiplyerBonusStatus;
    public Text MultiplyerBonusText;

    public Image SpeedBonusFill;
    public Image SpeedBonusStatus;
    public Text SpeedBonusText;

    public Image EventBonusFill;
    public Image EventBonusStatus;
    public Text EventBonusText;

    public Image PowerBonusFill;
    public Image PowerBonusStatus;
    public Text PowerBonusText;

    public Text XPText;

    /// <summary>
    /// End time of the speed boost. Update resets the time scale to 1 once this passes, unless a
    /// frenzy is running.
    /// </summary>
    DateTime _TimeBoostFinish;
    /// <summary>
    /// _MultiplyerStart together with _DoubleDuration (in minutes) defines the multiplier window.
    /// An extension moves the start to now and stores the remaining time plus the extension as the
    /// new duration.
    /// </summary>
    DateTime _MultiplyerStart;
    public static bool MultiplyerOn = false;
    float _DoubleDuration;
    DateTime _EventStart;
    public static bool EventOn = false;
    float _EventDuration;
    DateTime _lastLevelUpTime;

    DateTime _PowerBoostFinish;
    /// <summary>
    /// Number of extra lines boosted above and below the swiped one. It is 0 normally, 1 or 2 from
    /// the power bonus, and 4 for VIP members.
    /// </summary>
    int _PowerBoostMode;
    DateTime _LastFrenzy;
    DateTime _LastDailyFrenzy;
    /// <summary>
    /// Restored in Start from a marker file that GiveConsent writes.
    /// </summary>
    bool _GDPRConsentGiven;

    public PostProcessingProfile postProcessingProfile;

    public Image SimpleBonusButton;
    public Image DoubleBonusButton;
    public GameObject BonusInternetNeeded;
    public GameObject CloseBonusPopupButton;
    public GameObject SimpleBubble;
    public GameObject DoubleBubble;

    public GameObject LoadingMask;
    public GameObject SettingsPopup;
    public Sprite ToggleOn;
    public Sprite ToggleOff;
    public GameObject PopupLayerGDPR;

    public GameObject SettingsVibration;
    public Text SettingsVibrationText;
    public Image SettingsVibrationToggle;
    public Text SettingsBatteryText;
    public Image SettingsBatteryToggle;

    public GameObject SettingsRemoveAds;
    public GameObject SettingsVIPMembership;
    public GameObject SettingsVIPPolicy;
    public GameObject SettingsRetrievePurchases;

    public EventTrigger SettingsVIPMembershipEvtTrigger;
    public Sprite VIPPopupPicto;

    public GameObject SettingsRemoveAdsBtn;
    public GameObject SettingsRemoveAdsChecked;
    public Text SettingsRemoveAdsCost;
    public EventTrigger SettingsRemoveAdsEvtTrigger;

    public GameObject SettingsVIPBtn;
    public GameObject SettingsVIPChecked;

    public GameObject PurchaseMask;
    bool _canFreeRefill = false;

    public GameObject PopupLayer;
    public Text PopupText;
    public Text PopupBasicOptionText;
    public Text PopupDoubleOptionText;
    public Text PopupBasicButtonText;
    public Text PopupDoubleButtonText;
    public GameObject PopupBonusAdPicto;
    public Image PopupPicto;

    public GameObject VIPPopupLayer;
    public Text VIPButtonText;
    public Text VIPDescriptionText;

    public Sprite LevelUpPicto;
    public Sprite CashBonusPicto;
    public Sprite NotifsPicto;
    public Sprite RatingPicto;
    public Sprite SpeedBonusPicto;
    public Sprite FrenzyBonusPicto;
    public Sprite PowerBonusPicto;
    public Sprite EventBonusPicto;
    public Sprite[] AwayBonusPicto;
    public GameObject BonusAdIcon;

    public RectTransform TopBanner;
    public RectTransform BottomBanner;

    public Image BonusButton;
    public Image BonusButtonPicto;
    public Image BonusButtonFill;
    public GameObject DailyFrenzyButton;

    public GameObject TutorialSwipe;
    public GameObject TutorialUpgrade;
    public GameObject TutorialUnlock;
    public GameObject TutorialLevelUp;
    public GameObject TutorialGrabBonus;
    public GameObject TutorialScroll;

    public GameObject EventTransformable;

    public Sprite GreyButton;
    public Sprite YellowButton;
    public Sprite GreenButton;

    public Material ShineUIMaterial;

    /// <summary>
    /// Receives true for the double or yes option and false for the simple or no option of the
    /// popup that is open.
    /// </summary>
    public delegate void BonusCollectCallback(bool doubleBonus);
    BonusCollectCallback _bonusCallback;
    /// <summary>
    /// Ad placement of the open popup. For yes/no popups it is "question", which makes the click
    /// handlers and RefreshBonusButtons skip ad handling.
    /// </summary>
    string _currentAdPacement;

    bool _testNotifs = false;
    public static GameScript _intance;

    public Text DevBuildIndicator;
    public SettingsData Settings
    {
        get { return _settings; }
    }

    /// <summary>
    /// False while no instance exists, so callers that run before the scene starts see no consent.
    /// </summary>
    public static bool GDPRConsentGiven
    {
        get
        {
            return _intance != null && _intance._GDPRConsentGiven;
        }
    }

    public bool IsVIP
    {
        get { return _settings.vipMember; }
    }

    public DateTime LastMushroomFinish
    {
        get { return _TimeBoostFinish; }
    }

    public DateTime LastPowerswipeFinish
    {
        get { return _PowerBoostFinish; }
    }

    public bool NoAds
    {
        // A VIP membership also counts as ad-free everywhere NoAds is checked.
        get { return _settings.noAds || _settings.vipMember; }
    }

    /// <summary>
    /// Region codes for which the consent popup is shown. IsGDPRRegion requires an exact,
    /// case-sensitive match of the device region against this list.
    /// </summary>
    private static readonly string[] gdpr_zones = {
        "AT",
        "BE",
        "BG",
        "CH",
        "CY",
        "CZ",
        "DE",
        "DK",
        "EE",
        "ES",
        "FI",
        "FR",
        "GR",
        "HR",
        "HU",
        "IE",
        "IT",
        "LT",
        "LU",
        "LV",
        "MT",
        "NL",
        "PL",
        "PT",
        "RO",
        "SE",
        "SI",
        "SK",
        "UK",
        "GB"
    };

    /// <summary>
    /// Set at the very end of Initialize. Update, LateUpdate, OnApplicationPause and SaveGame all
    /// do nothing until then.
    /// </summary>
    private bool _initialized = false;
    /// <summary>
    /// Camera scroll speed in world units per second. It is sampled while scrolling, capped at ±60,
    /// and kept after release to give inertia.
    /// </summary>
    private float _prevCamVelocity;
    private bool _isBarVisible;
    /// <summary>
    /// Raised by Update each time the bonus timer expires. It is static so it can be read without a
    /// reference to this object.
    /// </summary>
    public static bool NextIsBonus = false;
    private void Initialize()
    {
        // Hides every multiplier button variant. Only the configured one is wired up below and
        // shown later by LateUpdate.
        foreach (var b in MultiplyerBonusButtons)
        {
            b.gameObject.SetActive(false);
        }
        _multiplyerBonusButton = MultiplyerBonusButtons[ConfigManager.Panel.doubleProfitButtonUX];
        _multiplyerText = _multiplyerBonusButton.GetComponentInChildren<Text>();
        _multiplyerIconImage = _multiplyerBonusButton.transform.Find("Icon").GetComponent<Image>();
        MultiplyerStatusIcon.sprite = MultiplyerBonusEmoji[ConfigManager.Panel.doubleProfitEmoji];
        _multiplyerIconImage.sprite = MultiplyerBonusEmoji[ConfigManager.Panel.doubleProfitEmoji];
        _multiplyerInternetNeeded = GameObject.Find("UICanvas/BottomBanner/InternetNeeded");
        _multiplyerVideoImage = _multiplyerBonusButton.transform.Find("Video").GetComponent<Image>();

        // Publishes the instance before the steps below, which may call static helpers that read
        // _intance.
        _intance = this;

        // Screen height divided by width, for example 2.0 on a 1080x2160 screen.
        float screenProportion = ((float)Screen.height) / Screen.width;
        const float ratioMin = 16.0f / 9;
        const float ratioMiddle = 4.0f / 3;
        const float ratioMax = 2.1653333f;
        // Screens taller than 16:9 zoom out from size 7 toward 8.4 as the ratio nears ratioMax,
        // and the canvas matches by width. For example, a ratio of 2.0 gives alpha (2.0 - 1.778) /
        // (2.165 - 1.778) ≈ 0.57 and a size of about 7.8.
        if (screenProportion - 0.001f > ratioMin)
        {
            float alpha = (screenProportion - ratioMin) / (ratioMax - ratioMin);
            Camera.orthographicSize = Mathf.Lerp(7, 8.4f, alpha);
            GetComponent<UnityEngine.UI.CanvasScaler>().matchWidthOrHeight = 0;
        }
        // Screens wider than 16:9 zoom in toward 5.8, which is reached at 4:3 (alpha 1). The 0.001
        // margins leave an exact 16:9 screen at the scene's own size.
        if (screenProportion + 0.001f < ratioMin)
        {
            float alpha = (ratioMin - screenProportion) / (ratioMin - ratioMiddle);
            Camera.orthographicSize = Mathf.Lerp(7, 5.8f, alpha);
        }

        // Registers the [CommandHandler] members of this class as console commands. OnDestroy
        // unregisters them.
        CommandHandlers.RegisterCommandHandlers(this);

        // The first line in Levels serves as the template. Each further LevelObjects entry adds a
        // clone placed _spacing higher and 5 deeper per index.
        var firstObj = Levels[0].gameObject;

        for (int i = 1; i < LevelObjects.Length; i++)
        {
            var clone = Instantiate(firstObj);
            clone.transform.localPosition = new Vector3(0, _spacing * i, 5 * i);
            Levels.Add(clone.GetComponent<LevelScript>());

        }

        int unlockLevel = 0;
        // Base gain and base cost per line come from the config start values and multipliers. Both
        // sequences advance once per line at the end of the loop.
        var startGains = new HugeSequence((HugeNumber)ConfigManager.Panel.lineGainStart, (HugeNumber)ConfigManager.Panel.lineGainMul, (HugeNumber)0d, (HugeNumber)0d);
        var startCosts = new HugeSequence((HugeNumber)ConfigManager.Panel.lineUpgradeCostStart, (HugeNumber)ConfigManager.Panel.lineUpgradeCostMul, (HugeNumber)0d, (HugeNumber)0d);

        // Every pair of distinct layers from 5 through 28 ignores collisions with each other.
        // Collisions within the same layer still happen.
        for (int i = 0; i < 24; i++)
        {
            for (int j = 0; j < 24; j++)
            {
                if (i == j) continue;
                Physics2D.IgnoreLayerCollision(i + 5, j + 5);
            }
        }

        int[] emojiOrder = ConfigManager.Panel.emojiOrder;
        int[] lineMachines = ConfigManager.Panel.lineMachines;

        for (int i = 0; i < LevelObjects.Length; i++)
        {
            var currentNominalGain = startGains.CurrentValue;
            var currentCost = startCosts.CurrentValue;
            // Each line's upgrade costs are polynomial sequences scaled by that line's base cost.
            // Speed starts cheapest at 0.5x, and gain starts at 2x.
            Levels[i].UpgradeSpeedCosts = new HugeSequencePolynomial(currentCost * (HugeNumber)0.5, currentCost * (HugeNumber)0.2, currentCost * (HugeNumber)0.2);
            Levels[i].UpgradeFrequencyCosts = new HugeSequencePolynomial(currentCost, currentCost, currentCost);
            Levels[i].UpgradeGainCosts = new HugeSequencePolynomial(currentCost * (HugeNumber)2d, currentCost * (HugeNumber)2d, currentCost * (HugeNumber)10d);
            
            // emojiOrder remaps which item prefab a line spawns. A missing or out-of-range entry
            // falls back to the line's own index.
            if (i < emojiOrder.Length && emojiOrder[i] < LevelObjects.Length)
                Levels[i].InputPrefab = LevelObjects[emojiOrder[i]];
            else
                Levels[i].InputPrefab = LevelObjects[i];
            
            // Lines with a base gain under 10 use 1 as the middle coefficient. From 10 upward, the
            // middle coefficient is 10% of the base gain.
            if (currentNominalGain < (HugeNumber)10d)
                Levels[i].ItemGains = new HugeSequencePolynomial((HugeNumber)0d, (HugeNumber)1d, currentNominalGain);
            else
                Levels[i].ItemGains = new HugeSequencePolynomial((HugeNumber)0d, currentNominalGain * (HugeNumber)0.1, currentNominalGain);
            Levels[i].UnlockLevel = unlockLevel;
            Levels[i].UnlockLevelText.SetLocText("lvlformat", (unlockLevel + 1).ToString());
            unlockLevel += Mathf.FloorToInt(Mathf.Pow(i, ConfigManager.Panel.LevelPerLinesPower) * ConfigManager.Panel.LevelPerLinesMul + 1);
            // Machine types cycle through lineMachines when there are more lines than entries.
            Levels[i].SetProcessor(lineMachines[i % lineMachines.Length]);
            Levels[i].SetLayer(i);
            startGains.Next();
            startCosts.Next();
        }

        // Captured before any unlock runs, because UnlockNextLevelUI moves the fog from this base.
        _nominalFogY = FogSprite.position.y;

        if (!LoadGameSave())
        {
            Debug.Log("No save found");
            UnlockNextLevelUI();
        }

        Application.targetFrameRate = _settings.batterySaving ? 30 : 60;

        // Both thresholds depend on the unlocked lines and the level restored above, so they are
        // computed after loading.
        UpdateUnlockCost();
        UpdateLevelXPNeeded();
        UpdateSeenByCamera(Camera.transform.position.y);

        LoadingMask.SetActive(false);
        _initialized = true;
    }

    void UpdateUnlockCost()
    {
        // At -1 (nothing unlocked) this falls to the else branch. Its loop then runs zero times,
        // so the cost is 0.
        if (_currentFactoryLevel >= 0 && _currentFactoryLevel < ConfigManager.Panel.unlockLineCost.Length)
            NextLevelUnlockCost = (HugeNumber)ConfigManager.Panel.unlockLineCost[_currentFactoryLevel];
        else
        {
            double baseRate = ConfigManager.Panel.unlockRatioM;
            HugeNumber sum = (HugeNumber)0d;
            for (int i = 0; i <= _currentFactoryLevel; i++)
            {
                double t = 1f + (Math.Abs(i - _currentFactoryLevel)) * ConfigManager.Panel.unlockRatioA;
                sum += Levels[i].CurrentNominalThroughput(baseRate * t);
            }
            sum.Round();
            NextLevelUnlockCost = sum;
        }
    }

    /// <summary>
    /// XP needed for the next level. It is the config table entry while the level is inside the
    /// table, and otherwise a throughput-based sum built the same way as UpdateUnlockCost.
    /// </summary>
    void UpdateLevelXPNeeded()
    {
        if (_currentXPLevel < ConfigManager.Panel.xpToLevelUp.Length)
            NextLevelXpNeeded = (HugeNumber)ConfigManager.Panel.xpToLevelUp[_currentXPLevel];
        else
        {
            // level ends at the first index from 1 whose following line unlocks above the current
            // XP level, or at Count - 1 if there is none. The loop bound keeps level + 1 inside
            // Levels.
            int level = 1;
            for (; level < Levels.Count - 1; level++)
            {
                if (Levels[level + 1].UnlockLevel > _currentXPLevel)
                    break;
            }
            NextLevelXpNeeded = (HugeNumber)0d;
            // XP demand grows by xpToLeveRatioL for each level past that line's unlock level. For
            // example, ratioL 0.1 and 5 levels past it give a factor of 1.5.
            double relativeLevelRate = 1 + (_currentXPLevel - Levels[level].UnlockLevel) * ConfigManager.Panel.xpToLeveRatioL;
            for (int i = 0; i < level; i++)
            {
                double t = 1f + (Math.Abs(i - level)) * ConfigManager.Panel.xpToLeveRatioA;
                NextLevelXpNeeded += Levels[i].CurrentNominalThroughput(ConfigManager.Panel.xpToLeveRatioM * relativeLevelRate * t);
            }
        }
    }

    [CommandHandler]
    public void SaveDefaultConfig()
    {
        ConfigManager.Instance.SaveDefaultConfig();
    }

    /// <summary>
    /// Console command that unlocks every remaining line without charging money or checking the XP
    /// level.
    /// </summary>
    [CommandHandler]
    public void UnlockAll()
    {
        while (_currentFactoryLevel < Levels.Count - 1)
        {
            UnlockNextLevelUI();
            UpdateUnlockCost();
        }
    }

    [CommandHandler]
    public void BigMoney()
    {
        CurrentBalance.Set(1.0, 60);
    }

    [CommandHandler]
    public void SetBalance(float value, int exponent = 0)
    {
        CurrentBalance.Set(value, (ulong)exponent);
        CurrentBalance.Reduce();
    }

    [CommandHandler]
    public void SetLevel(int value = 0)
    {
        // Changes only the level. The XP requirement is recomputed at the next level-up or load.
        _currentXPLevel = value;
    }
    [CommandHandler]
    public void SetMachine(int line, int machine)
    {
        // Indices wrap with modulo, so any non-negative line or machine number maps to an existing
        // entry.
        var index = line % Levels.Count;
        Levels[index].SetProcessor(machine % Levels[index].Processors.Count);
    }

    [CommandHandler]
    public void SetEmoji(int line, int emoji)
    {
        // The emoji index wraps over LevelObjects, and the line's current items are cleared after
        // the prefab changes.
        var index = line % Levels.Count;
        Levels[index].InputPrefab = LevelObjects[emoji % LevelObjects.Length];
        Levels[index].ClearObjects();
    }
    [CommandHandler]
    public void SetLineLevels(int line, int gain, int freq, int speed)
    {
        var index = line % Levels.Count;
        Levels[index].SetLevel(gain, freq, speed);
    }

    /// <summary>
    /// When true, LateUpdate tries a level-up, a line unlock and all three upgrades on every line
    /// each frame.
    /// </summary>
    [CommandHandler]
    public bool AutoPlay { get; set; }

    public int FactoryLevel
    {
        get { return _currentFactoryLevel; }
    }

    /// <summary>
    /// Static accessor through Instance, so it throws if read before any instance exists.
    /// </summary>
    public static int XPLevel
    {
        get { return Instance._currentXPLevel; }
    }

    /// <summary>
    /// Console version of the speed bonus. It sets the time scale directly and starts a
    /// mushroomDuration timer, after which Update restores the scale to 1.
    /// </summary>
    [CommandHandler]
    public void SpeedBonus(float speed = 4)
    {
        Time.timeScale = speed;
        _TimeBoostFinish = DateTime.UtcNow.AddMinutes(ConfigManager.Panel.mushroomDuration);
    }

    [CommandHandler]
    public void SpawnBonus()
    {
        // Makes the bonus due now. Update fires it on the next frame if the XP level is above 0
        // and no frenzy is running.
        _nextBonus = DateTime.UtcNow;
    }

    [CommandHandler]
    public void ResetSave()
    {
        // Deletes the save file and zeroes the static balances before reloading, because static
        // fields keep their values across a scene reload.
        var filepath = Path.Combine(Application.persistentDataPath, "save.json");
        if (File.Exists(filepath))
            File.Delete(filepath);
        CurrentBalance = (HugeNumber)0d;
        CurrentXP = (HugeNumber)0d;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    /// <summary>
    /// Unlocks the next line without any charge or XP check, apart from the range check. Purchases,
    /// save loading and the console all use it.
    /// </summary>
    private void UnlockNextLevelUI()
    {
        if (_currentFactoryLevel < Levels.Count - 1)
        {
            ++_currentFactoryLevel;
            // Unlocking the second line makes the next bonus due 30 s later.
            if (_currentFactoryLevel == 1)
                _nextBonus = DateTime.UtcNow.AddSeconds(30);
            // Recomputed after the increment, so the label set below shows the price of the line
            // after the one just unlocked.
            UpdateUnlockCost();
            Levels[_currentFactoryLevel].Unlock();
            // The price label belongs to the next line that is still locked. After the last line,
            // there is none to update.
            if (_currentFactoryLevel < Levels.Count - 1)
                Levels[_currentFactoryLevel + 1].UnlockCostText.text = "$" + NextLevelUnlockCost.ToString();
            // The fog keeps sitting just above the newest unlocked line: one spacing higher in y
            // and 5 deeper in z per line, matching the clone positions.
            FogSprite.position = new Vector3(0, _nominalFogY + _currentFactoryLevel * _spacing, 2 + _currentFactoryLevel * 5);
        }
    }

    public void UnlockNextLevel()
    {
        UnlockNextLevel(false);
    }
    /// <summary>
    /// Buys the next line when the XP level has reached its unlock level and either enough ads were
    /// watched or the balance covers the price. It then spends the money, saves, reschedules
    /// notifications and may ask for notifications or a rating.
    /// </summary>
    public void UnlockNextLevel(bool withAds)
    {
        if (_currentFactoryLevel < Levels.Count - 1)
        {
            var nextLevel = Levels[_currentFactoryLevel + 1];
            if (_currentXPLevel >= nextLevel.UnlockLevel)
            {
                // An ad unlock never takes money. A money unlock ignores the ad count but still
                // resets it to zero.
                if ((withAds && _unlockWithAdsCount >= ConfigManager.Panel.unlockWithAdsNeeded)
                || (!withAds && CurrentBalance >= NextLevelUnlockCost))
                {
                    ConfigManager.Instance.UpdatePanels();
                    GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
                    if (!withAds)
                        CurrentBalance -= NextLevelUnlockCost;
                    _unlockWithAdsCount = 0;
                    UnlockNextLevelUI();

                    GameScript.UpdateProgress("Line", _currentFactoryLevel);

                    // At most one prompt per unlock: the rating prompt is tried only when the
                    // notification prompt was not shown.
                    if (!AskPushNotifs())
                        AskRating();

                    SaveGame();
                    UpdatePushNotifs();
                    LogAppEvent("UnlockedLine", "Progression", null, new Dictionary<string, object>() { { "line", _currentFactoryLevel } }, true);
                }
            }
            // Runs whether or not anything was bought, so the ad-unlock counter and buttons
            // reflect the latest count.
            RefreshUnlockWithAds();
        }
    }

    /// <summary>
    /// Shows the rating prompt once enough lines are unlocked, the cooldown has passed and this app
    /// version has not already accepted; force skips these checks. The ask time is recorded when
    /// shown, so declining also starts the cooldown. Returns whether the prompt appeared.
    /// </summary>
    [CommandHandler]
    bool AskRating(bool force = false)
    {
        bool doit = _currentFactoryLevel >= ConfigManager.Panel.lineUnlockBeforeRating
        && DateTime.Now >= _queriesState.lastRatingAskTime.AddHours(ConfigManager.Panel.hoursBetweenRatingPopups)
        && Application.version != _queriesState.lastRatingVersion;

        if (doit || force)
        {
            _queriesState.lastRatingAskTime = DateTime.Now;
            ShowQuestion("popuprating", "no", "yes", RatingPicto, (success) =>
            {
                if (success)
                {
                    LogAppEvent("Rating_ask", "Rating", null, new Dictionary<string, object>() { { "accept", true } });
                    _queriesState.lastRatingVersion = Application.version;
                    VisitRating();
                }
                else
                {
                    LogAppEvent("Rating_ask", "Rating", null, new Dictionary<string, object>() { { "accept", false } });
                }
            });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Even when forced, the prompt appears only while notifications are neither allowed nor forced
    /// on by config. Otherwise it returns false, and UnlockNextLevel falls through to the rating
    /// prompt.
    /// </summary>
    [CommandHandler]
    bool AskPushNotifs(bool force = false)
    {
        bool doit = _currentFactoryLevel >= ConfigManager.Panel.lineUnlockBeforePushNotif
        && DateTime.Now >= _queriesState.lastNotifAskTime.AddHours(ConfigManager.Panel.hoursBetweenNotifsPopups);

        bool canNotify = Instance.Settings.allowNotifications || ConfigManager.Panel.forcePushNotifications;

        if (doit || force)
        {
            if (!canNotify)
            {
                // The ask time is stored before the answer, so a refusal also waits the full
                // interval before the next ask.
                _queriesState.lastNotifAskTime = DateTime.Now;
                ShowQuestion("notifpopup", "no", "yes", NotifsPicto, (success) =>
                {
                    if (success)
                    {
                        LogAppEvent("Notifs_ask", "Notifs", null, new Dictionary<string, object>() { { "accept", true } });
                        Instance.Settings.allowNotifications = true;
                        Instance.SaveGame();
                    }
                    else
                    {
                        LogAppEvent("Notifs_ask", "Notifs", null, new Dictionary<string, object>() { { "accept", false } });
                    }
                });
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// First touch in screen pixels when any touch exists, otherwise the mouse position.
    /// </summary>
    public Vector2 PointerPosition
    {
        get
        {
            if (Input.touches.Length > 0)
                return Input.touches[0].position;
            return Input.mousePosition;
        }
    }

    public DateTime LastFrenzy { get { return _LastFrenzy; } }

    /// <summary>
    /// Records where the press started. Scrolling begins only later, once the vertical travel
    /// passes the threshold in Update.
    /// </summary>
    public void PointerDown()
    {
        _downY = PointerPosition.y;
        _downCamY = CameraTransform.localPosition.y;
        _prevX = PointerPosition.x;
        _isPointerDown = true;
        _isScrolling = false;
    }

    public void PointerUp()
    {
        _isPointerDown = false;
        _isScrolling = false;
    }

    [CommandHandler]
    public float HapticTicksInterval { get { return LevelScript.TickInterval; } set { LevelScript.TickInterval = value; } }

    private void OnDestroy()
    {
        CommandHandlers.UnregisterCommandHandlers(this);
    }

    void Update()
    {
        // Set before the init check, so shaders reading UnscaledTime keep animating during loading
        // and at any time scale.
        Shader.SetGlobalFloat("UnscaledTime", Time.unscaledTime);
        if (!_initialized)
            return;

        // Unscaled time keeps scrolling, inertia and boost timers at real speed during speed
        // boosts and frenzy.
        float dt = Time.unscaledDeltaTime;

        UpgradeButton.UpdateBigIncrements();
        LocalNotification.ClearNotifications();

        // Any open modal blocks swipes and scrolling. The bonus and boost timers below still run.
        bool menuOpenned = SettingsPopup.activeSelf || PopupLayer.activeSelf || PopupLayerGDPR.activeSelf || VIPPopupLayer.activeSelf;

        //Inputs

        if (!menuOpenned)
        {
            #region
            // Unity simulates mouse button 0 from the first touch on mobile, so this one check
            // covers both input types.
            bool ptrDown = (Input.GetMouseButton(0));
            if (ptrDown && !_isPointerDown)
                PointerDown();
            else if (!ptrDown && _isPointerDown)
                PointerUp();

            // World units per screen pixel, since the orthographic view is 2 * orthographicSize
            // tall. For example, size 7 on a 2160-pixel screen gives about 0.0065.
            float scrollRatio = Camera.orthographicSize * 2 / Screen.height;
            // Top scroll limit: one spacing per line, counting locked lines too.
            float maxScroll = _spacing * Levels.Count;
            // The scrollbar fades in over 0.1 s while scrolling or coasting and out over 1 s once
            // still. DOKill stops the opposite fade first, so the two never fight.
            if (_isScrolling || _prevCamVelocity != 0)
            {
                if (!_isBarVisible)
                {
                    ScrollerBG.DOKill();
                    ScrollerCursor.DOKill();
                    ScrollerBG.DOColor(new Color(1, 1, 1, 0.1f), 0.1f);
                    ScrollerCursor.DOColor(new Color(1, 1, 1, 0.4f), 0.1f);
                }
                _isBarVisible = true;
            }
            else
            {
                if (_isBarVisible)
                {
                    ScrollerBG.DOKill();
                    ScrollerCursor.DOKill();
                    ScrollerBG.DOColor(new Color(1, 1, 1, 0.0f), 1);
                    ScrollerCursor.DOColor(new Color(1, 1, 1, 0.0f), 1);
                }
                _isBarVisible = false;
            }

            float prevCamY = Camera.transform.position.y;

            if (_isPointerDown)
            {
                Vector3 pos = Camera.ScreenToWorldPoint(new Vector3(PointerPosition.x, PointerPosition.y, 0));
                // Only drags that have not moved left boost. The boost is proportional to the
                // horizontal world distance covered this frame.
                if (pos.x >= _prevX)
                {
                    // Line under the pointer, with lines _spacing apart and an offset of 1.2. For
                    // example, y 5.0 gives floor(6.2 / 3.5) = 1.
                    int currentLine = Mathf.FloorToInt((pos.y + 1.2f) / _spacing);
                    // The power boost widens the swipe to _PowerBoostMode lines on each side,
                    // skipping indices outside Levels. The swiped line gets -500 as the second
                    // argument, and its neighbours get the pointer x.
                    for (int i = currentLine - _PowerBoostMode; i <= currentLine + _PowerBoostMode; i++)
                    {
                        if (i >= 0 && i < Levels.Count)
                            Levels[i].Boost((pos.x - _prevX) * 50, i == currentLine ? -500 : pos.x);
                    }
                }
                _prevX = pos.x;

                float y = PointerPosition.y;
                bool prevScrolling = _isScrolling;
                // Scrolling starts after 0.55 inch of vertical travel from the press point (pixels
                // divided by dpi). Below that, a drag only boosts.
                if (Mathf.Abs(PointerPosition.y - _downY) / Screen.dpi > 0.55f)
                {
                    _isScrolling = true;
                }
                if (_isScrolling)
                {
                    // The camera follows the finger, so dragging up moves it down. Past 0 or
                    // maxScroll, the overshoot is damped by x / (1 + x) and stays under one unit;
                    // for example, 3 units past the edge shows as 0.75.
                    float camY = _downCamY + (_downY - y) * scrollRatio;
                    if (camY < 0)
                        camY = -Amortize(-camY);
                    else if (camY > maxScroll)
                        camY = maxScroll + Amortize(camY - maxScroll);
                    camY = Mathf.Clamp(camY, -2.5f, maxScroll + 2.5f);

                    // Velocity is sampled only from the second scrolling frame onward and is
                    // capped at 60 units/s. Release then coasts with the last sample.
                    if (prevScrolling && _isScrolling && dt > 0)
                    {
                        _prevCamVelocity = (camY - CameraTransform.position.y) / dt;
                        const float maxVeloc = 60;
                        if (_prevCamVelocity > maxVeloc)
                            _prevCamVelocity = maxVeloc;
                        else if (_prevCamVelocity < -maxVeloc)
                            _prevCamVelocity = -maxVeloc;
                    }

                    CameraTransform.position = new Vector3(0, camY, -10);
                }
            }
            else
            {
                // After release, the velocity decays by 150 units/s per second. For example, 60
                // units/s coasts for 0.4 s and covers about 12 units.
                float camY = CameraTransform.position.y;

                if (_prevCamVelocity > 0)
                    _prevCamVelocity = Mathf.Max(0, _prevCamVelocity - dt * 150);
                else if (_prevCamVelocity < 0)
                    _prevCamVelocity = Mathf.Min(0, _prevCamVelocity + dt * 150);

                float newCamY = camY + _prevCamVelocity * dt;
                // Past an edge, inertia stops and the camera eases back by 10x the overshoot per
                // second, never crossing the edge.
                if (newCamY < 0)
                {
                    newCamY = Mathf.Min(0, newCamY + dt * -newCamY * 10);
                    _prevCamVelocity = 0;
                }
                else if (newCamY > maxScroll)
                {
                    newCamY = Mathf.Max(maxScroll, newCamY - dt * (newCamY - maxScroll) * 10);
                    _prevCamVelocity = 0;
                }
                newCamY = Mathf.Clamp(newCamY, -2.5f, maxScroll + 2.5f);

                CameraTransform.position = new Vector3(0, newCamY, -10);
            }

            float curCamy = Camera.transform.position.y;
            // Line visibility is recomputed only on frames where the camera actually moved.
            if (prevCamY != curCamy)
                UpdateSeenByCamera(curCamy);

            var cursorRect = ScrollerCursor.rectTransform;
            float camRatio = Mathf.Clamp01(CameraTransform.position.y / maxScroll);
            // The cursor maps camera height 0 to maxScroll onto anchored y -1210 to 1210.
            cursorRect.anchoredPosition = new Vector2(0, -1210 + camRatio * 2420);
            #endregion
        }

        //Bonus
        if (DateTime.UtcNow > _nextBonus && _currentXPLevel > 0 && !_inFrenzy)
        {
            ScheduleNextBonus();
            NextIsBonus = true;
        }

        // A time scale above 1 means a speed boost or a frenzy tween is active. During frenzy the
        // expiry check waits, and the frenzy tween restores the earlier scale afterward.
        if (Time.timeScale > 1.0f)
        {
            if (!_inFrenzy)
            {
                if (DateTime.UtcNow > _TimeBoostFinish)
                {
                    Time.timeScale = 1.0f;
                    SpeedBonusStatus.gameObject.SetActive(false);
                }
                else
                {
                    var diff = _TimeBoostFinish - DateTime.UtcNow;
                    SpeedBonusStatus.gameObject.SetActive(true);
                    // The fill shows the remaining fraction of mushroomDuration, and the label
                    // shows minutes:seconds left.
                    SpeedBonusFill.fillAmount = (float)(diff.TotalMinutes / ConfigManager.Panel.mushroomDuration);
                    SpeedBonusText.text = diff.Minutes.ToString("D2") + ":" + diff.Seconds.ToString("D2");
                }
            }
        }
        else
            SpeedBonusStatus.gameObject.SetActive(false);

        // VIP forces power mode 4 with a permanent full indicator every frame. Otherwise the timed
        // power bonus drops back to 0 when it expires.
        if (_PowerBoostMode > 0 || _settings.vipMember)
        {
            if (_settings.vipMember)
            {
                _PowerBoostMode = 4;
                PowerBonusStatus.gameObject.SetActive(true);
                PowerBonusFill.fillAmount = 1;
                PowerBonusText.SetLocText("viptag");
            }
            else if (DateTime.UtcNow > _PowerBoostFinish)
            {
                _PowerBoostMode = 0;
                PowerBonusStatus.gameObject.SetActive(false);
            }
            else
            {
                var diff = _PowerBoostFinish - DateTime.UtcNow;
                PowerBonusStatus.gameObject.SetActive(true);
                PowerBonusFill.fillAmount = (float)(diff.TotalMinutes / ConfigManager.Panel.powerDuration);
                PowerBonusText.text = diff.Minutes.ToString("D2") + ":" + diff.Seconds.ToString("D2");
            }
        }
        else
            PowerBonusStatus.gameObject.SetActive(false);
    }

    void ResetBadges()
    {
        LocalNotification.ClearNotifications();
    }

    /// <summary>
    /// A line counts as seen while its y is within orthographicSize plus one spacing of the camera.
    /// For example, at size 7 that means within 10.5 units.
    /// </summary>
    void UpdateSeenByCamera(float curCamy)
    {
        for (int i = 0; i < Levels.Count; i++)
        {
            Levels[i].SeenByCamera = Math.Abs(curCamy - Levels[i].transform.position.y) < Camera.orthographicSize + _spacing;
        }
    }

    /// <summary>
    /// Schedules the next bonus a random number of minutes from now. Levels below
    /// xpLevelsBeforDouble use their own min/max range.
    /// </summary>
    void ScheduleNextBonus()
    {
        if (_currentXPLevel < ConfigManager.Panel.xpLevelsBeforDouble)
            _nextBonus = DateTime.UtcNow.AddMinutes(Random.Range(ConfigManager.Panel.bonusMinMinutesBeforeDouble, ConfigManager.Panel.bonusMaxMinutesBeforeDouble));
        else
            _nextBonus = DateTime.UtcNow.AddMinutes(Random.Range(ConfigManager.Panel.bonusMinMinutes, ConfigManager.Panel.bonusMaxMinutes));
    }

    /// <summary>
    /// Each completed ad adds one to the count, and reaching the required count unlocks
    /// immediately. A failed ad changes nothing except the button refresh.
    /// </summary>
    public void UnlockWithAds()
    {
        AdsManagerScript.Instance.ShowRewarded("Unlock", (success) =>
        {
            if (success)
            {
                _unlockWithAdsCount++;
                if (_unlockWithAdsCount >= ConfigManager.Panel.unlockWithAdsNeeded)
                {
                    UnlockNextLevel(true);
                }

            }
            RefreshUnlockWithAds();
        });
    }

    void LateUpdate()
    {
        if (!_initialized)
            return;

        // The tick rate follows frenzy intensity, so no ticks fire while FrienzyRatio is 0.
        NextFrenzyTick -= FrienzyRatio * 4 * Time.unscaledDeltaTime;
        if (NextFrenzyTick <= 0)
        {
            NextFrenzyTick = 1;
            Haptic(iOSHapticFeedback.iOSFeedbackType.SelectionChange);
        }

        // Ad-gated buttons are refreshed at most once per second rather than every frame.
        if (DateTime.UtcNow > _lastUnlockAdsCheck.AddSeconds(1))
        {
            RefreshUnlockWithAds();
            _lastUnlockAdsCheck = DateTime.UtcNow;
        }

        // While a bonus popup is open, its buttons are rechecked every 0.5 s, so an ad that
        // finishes loading enables the double option.
        if (PopupLayer.activeSelf && !string.IsNullOrEmpty(_currentAdPacement))
        {
            if (DateTime.UtcNow > _lastAdCheck.AddSeconds(0.5f))
            {
                RefreshBonusButtons(_currentAdPacement);
                _lastAdCheck = DateTime.UtcNow;
            }
        }

        // The daily frenzy is offered only to VIP members, outside a frenzy, once
        // DailyFrenzyIntervalHours have passed since the last daily frenzy.
        DailyFrenzyButton.SetActive(IsVIP && !_inFrenzy && DateTime.UtcNow > _LastDailyFrenzy.AddHours(ConfigManager.Panel.DailyFrenzyIntervalHours));

        // Runs when either timed bonus is off, at most every 2 s. It shares _lastAdCheck with the
        // popup refresh above, so while that refresh resets it every 0.5 s, this block does not
        // run.
        if (!MultiplyerOn || !EventOn)
        {
            if (DateTime.UtcNow > _lastAdCheck.AddSeconds(2))
            {
                RefreshUnlockWithAds();

                // Both buttons appear from XP level 2. The event button also needs an active,
                // non-power-item event in config, and each button hides while its bonus runs.
                _eventBonusButton.gameObject.SetActive(!EventOn && _currentXPLevel >= 2 && ConfigManager.Panel.eventIsActive && !ConfigManager.Panel.eventIsPowerItem);
                _multiplyerBonusButton.gameObject.SetActive(!MultiplyerOn && !(_currentXPLevel < 2));
                _lastAdCheck = DateTime.UtcNow;
                _multiplyerVideoImage.gameObject.SetActive(!NoAds);

                var grey = new Color32(0x3C, 0x3C, 0x3C, 0xFF);

                // The multiplier button is live when ads are off (no ad needed) or a Double ad is
                // ready. Otherwise it is greyed and disabled, and the offline hint shows only when
                // there is no network.
                if (NoAds || AdsManagerScript.Instance.IsRewardedAdAvailable("Double"))
                {
                    _multiplyerBonusButton.color = Color.white;
                    _multiplyerText.color = Color.white;
                    _multiplyerIconImage.color = Color.white;
                    _multiplyerVideoImage.color = Color.white;
                    _multiplyerBonusButton.material = ShineUIMaterial;
                    _multiplyerInternetNeeded.SetActive(false);
                    _multiplyerVideoImage.color = _multiplyerText.color = Color.white;
                    _multiplyerBonusButton.GetComponent<EventTrigger>().enabled = true;
                }
                else
                {
                    _multiplyerBonusButton.material = null;
                    _multiplyerBonusButton.color = grey;
                    _multiplyerText.color = grey;
                    _multiplyerIconImage.color = grey;
                    _multiplyerVideoImage.color = grey;
                    _multiplyerBonusButton.GetComponent<EventTrigger>().enabled = false;
                    _multiplyerInternetNeeded.SetActive(Application.internetReachability == NetworkReachability.NotReachable);
                }

                // The event button's availability follows the Double placement's ad even when ads
                // are off.
                if (AdsManagerScript.Instance.IsRewardedAdAvailable("Double"))
                {
                    _eventBonusButton.material = ShineUIMaterial;

                    _eventIconImage.color = Color.white;
                    _eventVideoImage.color = Color.white;
                    _eventBonusButton.color = Color.white;
                    _eventBonusText.color = Color.white;
                    _eventBonusButton.GetComponent<EventTrigger>().enabled = true;
                }
                else
                {
                    _eventBonusButton.material = null;

                    _eventIconImage.color = grey;
                    _eventVideoImage.color = grey;
                    _eventBonusButton.color = grey;
                    _eventBonusText.color = grey;
                    _eventBonusButton.GetComponent<EventTrigger>().enabled = false;
                }

                float adDuration = ConfigManager.Panel.doubleBonusDuration;
                DoubleGainsText.SetLocText("gainmultformat", ((int)adDuration).ToString(), ConfigManager.Panel.gainMultiplierFactor.ToString());
            }
        }

        // Above 1000 the balance shows the long form, with the short form in smaller text on a
        // second line.
        var balance = CurrentBalance;
        if (balance > (HugeNumber)1000d)
        {
            BalanceText.text = "$" + balance.ToLongString() + "  <size=30>\n" + balance.ToString() + "</size>";
        }
        else
        {
            BalanceText.text = "$" + balance.ToLongString();
        }

        XPText.text = CurrentXP.ToString() + " / " + NextLevelXpNeeded.ToString();

        // Next line's buttons: locked until the XP level reaches its unlock level, then the buy
        // button turns green and shiny once affordable. The ad-unlock option appears from
        // _currentFactoryLevel unlockLineWithAdsStart - 1.
        if (_currentFactoryLevel < Levels.Count - 1)
        {
            var nl = Levels[_currentFactoryLevel + 1];
            if (_currentXPLevel < nl.UnlockLevel)
            {
                nl.ButtonLocked.gameObject.SetActive(true);
                nl.ButtonUnlock.gameObject.SetActive(false);
                nl.ButtonUnlockWithAds.gameObject.SetActive(false);
            }
            else
            {
                nl.ButtonLocked.gameObject.SetActive(false);
                nl.ButtonUnlock.gameObject.SetActive(true);
                nl.ButtonUnlockWithAds.gameObject.SetActive(_currentFactoryLevel >= (ConfigManager.Panel.unlockLineWithAdsStart - 1));
                nl.UnlockCostText.text = "$" + NextLevelUnlockCost.ToString();
                if (CurrentBalance >= NextLevelUnlockCost)
                {
                    nl.ButtonUnlock.color = new Color(0.31f, 0.74f, 0.28f);
                    nl.ButtonUnlock.material = ShineUIMaterial;
                }
                else
                {
                    nl.ButtonUnlock.color = new Color(0.2f, 0.2f, 0.2f);
                    nl.ButtonUnlock.material = null;
                }
            }
        }

        // Only unlocked lines refresh their upgrade buttons.
        for (int i = 0; i <= _currentFactoryLevel; i++)
        {
            Levels[i].UpdateButtons();
        }

        // Progress is capped at 1. The bar width maps 0 to 1 onto 58 to 678 px and is left alone
        // while the free-fill tween animates it.
        double ratio = CurrentXP.Ratio(NextLevelXpNeeded);
        if (ratio > 1)
            ratio = 1;
        if (!_inFreeFill)
            LevelBar.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(58f, 678f, (float)ratio), 49f);

        LevelText.SetLocText("lvlformat", (_currentXPLevel + 1).ToString());

        // Relies on the cap above, which turns any excess XP into exactly 1.
        bool levelIsFull = ratio == 1;

        if (levelIsFull)
        {
            LevelUpButton.gameObject.SetActive(true);
            FreeFillButton.gameObject.SetActive(false);
            LevelUpButtonOff.gameObject.SetActive(false);
        }
        else
        {
            LevelUpButton.gameObject.SetActive(false);
            // Free fill replaces the greyed level-up button when ads allow it and no popup or fill
            // is in progress.
            bool canFreeFill = _canFreeRefill && !_inFreeFill && !PopupLayer.activeSelf;
            FreeFillButton.gameObject.SetActive(canFreeFill);
            LevelUpButtonOff.gameObject.SetActive(!canFreeFill);
        }

        // Remaining time drives the fill and an h:mm:ss or mm:ss label. For example, in a
        // 30-minute window 12 minutes in, the fill is 0.6 and the label reads 18:00.
        if (MultiplyerOn)
        {
            float doubleBonusDuration = _DoubleDuration;
            DateTime now = DateTime.UtcNow;
            var span = now - _MultiplyerStart;
            if (span.TotalMinutes > doubleBonusDuration)
            {
                MultiplyerOn = false;
                _multiplyerBonusButton.gameObject.SetActive(true);
                MultiplyerBonusStatus.gameObject.SetActive(false);
            }
            else
            {
                _multiplyerBonusButton.gameObject.SetActive(false);
                MultiplyerBonusStatus.gameObject.SetActive(true);
                MultiplyerBonusFill.fillAmount = (float)((doubleBonusDuration - span.TotalMinutes) / doubleBonusDuration);

                var remaining = _MultiplyerStart.AddMinutes(doubleBonusDuration) - now;
                if (remaining.Hours > 0)
                    MultiplyerBonusText.text = remaining.Hours.ToString() + ":" + remaining.Minutes.ToString("D2") + ":" + remaining.Seconds.ToString("D2");
                else
                    MultiplyerBonusText.text = remaining.Minutes.ToString("D2") + ":" + remaining.Seconds.ToString("D2");
            }
        }

        // Same countdown as the multiplier. On expiry it also stops the event particles.
        if (EventOn)
        {
            float eventDuration = _EventDuration;
            DateTime now = DateTime.UtcNow;
            var span = now - _EventStart;
            if (span.TotalMinutes > eventDuration)
            {
                EventOn = false;
                var em = EventParticules.emission;
                em.rateOverTime = 0;
                _eventBonusButton.gameObject.SetActive(true);
                EventBonusStatus.gameObject.SetActive(false);
            }
            else
            {
                _eventBonusButton.gameObject.SetActive(false);
                EventBonusStatus.gameObject.SetActive(true);
                EventBonusFill.fillAmount = (float)((eventDuration - span.TotalMinutes) / eventDuration);

                var remaining = _EventStart.AddMinutes(eventDuration) - now;
                if (remaining.Hours > 0)
                    EventBonusText.text = remaining.Hours.ToString() + ":" + remaining.Minutes.ToString("D2") + ":" + remaining.Seconds.ToString("D2");
                else
                    EventBonusText.text = remaining.Minutes.ToString("D2") + ":" + remaining.Seconds.ToString("D2");
            }
        }

        // Console autoplay. Each call keeps its own checks, so nothing happens that the player
        // could not afford.
        if (AutoPlay)
        {
            LevelUpClicked();
            UnlockNextLevel();
            for (int i = 0; i < Levels.Count; i++)
            {
                Levels[i].NexSpeedLevel();
                Levels[i].NexFrequencyLevel();
                Levels[i].NexGainLevel();
            }
        }

        if (Camera.transform.position.y > 4.5f)
        {
            _hasScrolled = true;
        }

        // Tutorial hints are re-evaluated only early on. Once the XP level is 6 or more and at
        // least 2 lines are unlocked, they keep their last state.
        if (_currentXPLevel < 6 || _currentFactoryLevel < 2)
        {
            TutorialSwipe.SetActive(_currentFactoryLevel == 0 && !Levels[0].HasBeenUpgraded && !Levels[0].CanUpgrade);
            TutorialUpgrade.SetActive(_currentFactoryLevel == 0 && CurrentBalance > (HugeNumber)0d && !Levels[0].HasBeenUpgraded && Levels[0].CanUpgrade);
            TutorialLevelUp.SetActive(_currentXPLevel == 0 && CurrentXP >= NextLevelXpNeeded);
            TutorialUnlock.SetActive(_currentFactoryLevel == 0 && _currentXPLevel >= Levels[1].UnlockLevel && CurrentBalance >= NextLevelUnlockCost);
            TutorialGrabBonus.SetActive(_currentXPLevel < 5);
        }
        TutorialScroll.SetActive(!_hasScrolled && _currentXPLevel >= 2 && _currentFactoryLevel >= 1);
    }

    /// <summary>
    /// Refreshes every ad-gated control, not just unlocking: multiplier extension, free-fill
    /// eligibility, the next line's ad-unlock button and counter, and each unlocked line's
    /// ad-upgrade cooldown.
    /// </summary>
    public void RefreshUnlockWithAds()
    {
        Color grey = new Color(0.61f, 0.61f, 0.61f);
        if (MultiplyerOn)
        {
            var span = DateTime.UtcNow - _MultiplyerStart;
            float time = _DoubleDuration - (float)span.TotalMinutes;
            // Extension is offered only when less than one full doubleBonusDuration remains and
            // the XP level has reached xpLevelsBeforDoubleExtend. For example, with a 30-minute
            // duration extended to 50, it stays hidden until under 30 minutes remain.
            MultiplyerAddTime.SetActive(time < ConfigManager.Panel.doubleBonusDuration
            && !(_currentXPLevel < ConfigManager.Panel.xpLevelsBeforDoubleExtend));
            MultiplyerAddText.SetLocText("gainaddformat", ConfigManager.Panel.doubleBonusExtend.ToString(), ConfigManager.Panel.gainMultiplierFactor.ToString());

            var btn = MultiplyerAddTime.GetComponent<Image>();

            if (AdsManagerScript.Instance.IsRewardedAdAvailable("AddTime"))
            {
                btn.color = Color.white;
                btn.GetComponent<EventTrigger>().enabled = true;
                btn.material = ShineUIMaterial;
                MultiplyerAddText.color = Color.white;
                MultiplyerAddImage.color = Color.white;
                MultiplyerAddVideo.color = Color.white;
            }
            else
            {
                btn.color = grey;
                btn.GetComponent<EventTrigger>().enabled = false;
                btn.material = null;
                MultiplyerAddText.color = grey;
                MultiplyerAddImage.color = grey;
                MultiplyerAddVideo.color = grey;
            }
        }
        else
        {
            MultiplyerAddTime.SetActive(false);
        }

        // Free fill needs the configured level, the cooldown since the last level-up, and a ready
        // Fill ad. LateUpdate reads the flag.
        _canFreeRefill = _currentXPLevel >= ConfigManager.Panel.fillWithAdsLevel
        && DateTime.UtcNow >= _lastLevelUpTime.AddMinutes(ConfigManager.Panel.fillWithAdsCoolDown)
        && AdsManagerScript.Instance.IsRewardedAdAvailable("Fill");

        if (_currentFactoryLevel < Levels.Count - 1)
        {
            var nl = Levels[_currentFactoryLevel + 1];
            if (AdsManagerScript.Instance.IsRewardedAdAvailable("Unlock"))
            {
                nl.ButtonUnlockWithAds.color = new Color(0.31f, 0.74f, 0.28f);
                nl.ButtonUnlockWithAds.material = ShineUIMaterial;
                nl.ButtonUnlockWithAds.GetComponent<EventTrigger>().enabled = true;
            }
            else
            {
                nl.ButtonUnlockWithAds.color = new Color(0.2f, 0.2f, 0.2f);
                nl.ButtonUnlockWithAds.material = null;
                nl.ButtonUnlockWithAds.GetComponent<EventTrigger>().enabled = false;
            }
            nl.UnlockWithAdsCostText.text = _unlockWithAdsCount + "/" + ConfigManager.Instance.PanelConfig.unlockWithAdsNeeded;
        }

        bool availableAdUpgrade = AdsManagerScript.Instance.IsRewardedAdAvailable("Upgrade");
        for (int i = 0; i <= _currentFactoryLevel; i++)
        {
            var line = Levels[i];

            // Lines before upgradeWithAdsLineStart and maxed lines get no ad-upgrade button.
            if (i < (ConfigManager.Panel.upgradeWithAdsLineStart) || line.IsMaxed)
                line.AdUpgradeButton.gameObject.SetActive(false);
            else
            {
                line.AdUpgradeButton.gameObject.SetActive(true);
                // A future timestamp, for example after a device clock change, is pulled back to
                // now. The cooldown then restarts instead of lasting indefinitely.
                if (line.LastUpgradeWithAds > DateTime.UtcNow)
                    line.LastUpgradeWithAds = DateTime.UtcNow;

                var elapsed = (DateTime.UtcNow - line.LastUpgradeWithAds);
                double elapsedMinutes = elapsed.TotalMinutes;
                bool clickable = false;
                // During the cooldown the label shows m:ss of the time left. For example, with a
                // 5-minute cooldown and 90 s elapsed, 210 s remain, shown as 3:30.
                if (elapsedMinutes < ConfigManager.Panel.upgradeWithAdsCooldown)
                {
                    var duration = (int)(60 * ConfigManager.Panel.upgradeWithAdsCooldown - elapsed.TotalSeconds);
                    var s = duration % 60;
                    var m = duration / 60;
                    line.AdUpgradeText.SetLocText(m + ":" + s.ToString("00"));
                }
                else
                {
                    line.AdUpgradeText.SetLocText("freeupgrade");
                    clickable = true;
                }
                // Clickable only when the cooldown is over and an Upgrade ad is ready.
                if (clickable && availableAdUpgrade)
                {
                    line.AdUpgradeButton.color = new Color(0.31f, 0.74f, 0.28f);
                    line.AdUpgradeText.color = Color.white;
                    line.AdUpgradeButton.material = ShineUIMaterial;
                    line.AdUpgradeButton.GetComponent<EventTrigger>().enabled = true;
                }
                else
                {
                    line.AdUpgradeButton.color = grey;
                    line.AdUpgradeText.color = grey;
                    line.AdUpgradeButton.material = null;
                    line.AdUpgradeButton.GetComponent<EventTrigger>().enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Animates the bar to full over 2 s, then sets XP exactly to the requirement so the level-up
    /// button appears. While it runs, _inFreeFill stops LateUpdate from resizing the bar.
    /// </summary>
    public void FreeFill()
    {
        LevelBar.color = Color.white;
        LevelBar.DOColor(Color.yellow, 1);
        _inFreeFill = true;
        LevelBar.rectTransform.DOSizeDelta(new Vector2(678, 49), 2).SetEase(Ease.InOutQuad).OnComplete(() =>
        {
            _inFreeFill = false;
            CurrentXP = NextLevelXpNeeded;
            LevelBar.color = Color.white;
            LevelBar.DOColor(Color.yellow, 1);
            GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.Success);
            SaveGame();
        });
    }
    public void FreeFillClicked()
    {
        // The fill runs only after a completed rewarded ad. Either way the ad-gated buttons are
        // refreshed.
        AdsManagerScript.Instance.ShowRewarded("Fill", (success) =>
        {
            if (success)
            {
                FreeFill();
            }
            RefreshUnlockWithAds();
        });
    }

    /// <summary>
    /// Does nothing until XP reaches the requirement. XP then resets to 0, discarding any excess,
    /// the level rises and the requirement is recomputed. A cash bonus is offered worth
    /// bonusThroughputTime minutes of offline income.
    /// </summary>
    public void LevelUpClicked()
    {
        if (CurrentXP >= NextLevelXpNeeded)
        {
            ConfigManager.Instance.UpdatePanels();
            GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
            CurrentXP = (HugeNumber)0d;
            ++_currentXPLevel;
            _lastLevelUpTime = DateTime.UtcNow;
            UpdateLevelXPNeeded();
            var gain = CurrentOfflineThroughput(ConfigManager.Panel.bonusThroughputTime);
            // Checks the already-raised level, so the early-level boost applies while the new
            // level is still below xpLevelsBeforDouble.
            if (_currentXPLevel < ConfigManager.Panel.xpLevelsBeforDouble)
                gain *= (HugeNumber)ConfigManager.Panel.bonusRatioBeforeDouble;
            gain.Round();

            // The gain is added only in the callback when the player picks an option. The save
            // just below runs before that choice, and the popup handlers save the reward later.
            ShowBonus("$levelupbonus\n\n<size=100><color=#FFFF00>+$" + gain.ToLongString() + "</color></size>", "+$" + gain.ToString(), "+$" + (gain * (HugeNumber)2d).ToString(), LevelUpPicto, (dblBonus) =>
            {
                if (dblBonus)
                {
                    CurrentBalance += gain * (HugeNumber)2d;
                    if (!NoAds)
                        LogAppEvent("Level_up_shown", "Ads");
                }
                else
                {
                    CurrentBalance += gain;
                }
            }, "LevelUp");

            GameScript.Instance.SaveGame();
            UpdatePushNotifs();

            GameScript.UpdateProgress("Level", _currentXPLevel);
            LogAppEvent("LevelUpclicked", "Progression", null, new Dictionary<string, object> { { "level", _currentXPLevel } }, true);

            FlashButton(LevelUpButton.transform, "Flash");
        }
    }

    /// <summary>
    /// Fades an optional child flash image from half alpha to 0 over 0.7 s on unscaled time. A
    /// missing child or image is silently ignored.
    /// </summary>
    internal static void FlashButton(Transform transform, string path = "Button/Flash")
    {
        var flash = transform.Find(path);
        if (flash != null)
        {
            var image = flash.GetComponent<Image>();
            if (image != null)
            {
                image.DOKill();
                image.color = new Color(1, 1, 1, 0.5f);
                image.DOFade(0, 0.7f).SetEase(Ease.OutQuad).SetUpdate(true);
            }
        }
    }

    /// <summary>
    /// Plays feedback only when an instance exists and vibrations are enabled. Any exception is
    /// logged and not passed to the caller.
    /// </summary>
    public static void Haptic(iOSHapticFeedback.iOSFeedbackType feedback)
    {
        try
        {
            if (_intance != null && _intance._settings.vibrations)
                iOSHapticFeedback.Instance.Trigger(feedback);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    public void ButtonDown()
    {
        GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.SelectionChange);
    }

    /// <summary>
    /// Damps overshoot into the range 0 to 1: an offset of 1 becomes 0.5, and 3 becomes 0.75.
    /// </summary>
    float Amortize(float offset)
    {
        return offset / (1 + offset);
    }

    /// <summary>
    /// Sums each unlocked line's offline throughput and multiplies it by minutes. With no line
    /// unlocked, the result is 0.
    /// </summary>
    public HugeNumber CurrentOfflineThroughput(double minutes = 1)
    {
        var sum = (HugeNumber)0d;
        for (int i = 0; i <= _currentFactoryLevel; i++)
            sum += Levels[i].CurrentOfflineThroughput();
        return sum * (HugeNumber)minutes;
    }
    /// <summary>
    /// Logs the save path and its raw JSON. File.ReadAllText throws if no save file exists.
    /// </summary>
    [CommandHandler]
    public void DumpSave()
    {
        var filepath = Path.Combine(Application.persistentDataPath, "save.json");
        Debug.Log(filepath);
        var save = File.ReadAllText(filepath);
        Debug.Log(save);
    }

    /// <summary>
    /// Hides the bubble, then picks the bonus from the sprite ShowBonusButton set. Cash, speed and
    /// power go through ShowBonus popups; event and frenzy start directly when ads are off, or
    /// otherwise after a rewarded ad. Any other sprite takes the frenzy branch.
    /// </summary>
    public void CollectBonusButton()
    {
        BonusButton.gameObject.SetActive(false);
        BonusButtonFill.DOKill();
        GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
        if (BonusButtonPicto.sprite == CashBonusPicto)
        {
            // The cash bonus is starBonusThroughputTime minutes of offline income. Below
            // xpLevelsBeforDouble it is also multiplied by bonusMultiplier before display.
            var gain = CurrentOfflineThroughput(ConfigManager.Panel.starBonusThroughputTime);
            gain.Round();
            if (_currentXPLevel < ConfigManager.Panel.xpLevelsBeforDouble)
                gain *= (HugeNumber)ConfigManager.Panel.bonusMultiplier;

            ShowBonus("$starbonus\n<size=100><color=#FFFF00>$" + gain.ToLongString() + "</color></size>", "+$" + gain.ToString(), "+$" + (gain * (HugeNumber)2d).ToString(), CashBonusPicto, (dblBonus) =>
            {
                if (dblBonus)
                {
                    if (!NoAds)
                        LogAppEvent("Star_shown", "Bonus");
                    CurrentBalance += gain * (HugeNumber)ConfigManager.Panel.bonusMultiplier;
                }
                else
                {
                    CurrentBalance += gain;
                }
                ScheduleNextBonus();
            }, "Star", ConfigManager.Panel.multiplierAction);
        }
        else if (BonusButtonPicto.sprite == SpeedBonusPicto)
        {
            // The speed bonus sets time scale 2, or 4 for the double option, for mushroomDuration
            // minutes. With mushroomForceAd, ShowBonus plays the ad first.
            ShowBonus("$mushbonus{" + (int)ConfigManager.Panel.mushroomDuration + "}", "speed200", "speed400", SpeedBonusPicto, (dblBonus) =>
            {
                if (dblBonus)
                {
                    if (!NoAds)
                        LogAppEvent("Mushroom_shown", "Bonus");
                    Time.timeScale = 4;
                }
                else
                    Time.timeScale = 2;
                ScheduleNextBonus();
                _TimeBoostFinish = DateTime.UtcNow.AddMinutes(ConfigManager.Panel.mushroomDuration);
            }, "Mushroom", null, ConfigManager.Panel.mushroomForceAd);
        }
        else if (BonusButtonPicto.sprite == PowerBonusPicto)
        {
            // The power bonus widens swipes by 1 line, or 2 for the double option, on each side
            // for powerDuration minutes.
            ShowBonus("$swipebonus{" + (int)ConfigManager.Panel.powerDuration + "}", "plus2lines", "plus4lines", PowerBonusPicto, (dblBonus) =>
            {
                if (dblBonus)
                {
                    if (!NoAds)
                        LogAppEvent("Power_shown", "Bonus");
                    _PowerBoostMode = 2;
                }
                else
                    _PowerBoostMode = 1;
                ScheduleNextBonus();
                _PowerBoostFinish = DateTime.UtcNow.AddMinutes(ConfigManager.Panel.powerDuration);
            }, "Power", null, ConfigManager.Panel.powerSwipeForceAd);
        }
        else if (BonusButtonPicto.sprite == EventBonusPicto)
        {
            if (NoAds)
            {
                ScheduleNextBonus();
                StartEvent();
                SaveGame();
            }
            else
            {
                // With ads on, the bonus starts only after a completed ad. A failed ad leaves the
                // bonus timer and state untouched.
                AdsManagerScript.Instance.ShowRewarded("Event", (success) =>
                {
                    if (success)
                    {
                        ScheduleNextBonus();
                        StartEvent();
                        SaveGame();
                        LogAppEvent("Event_shown", "Ads");
                    }
                });
            }

        }
        else
        {
            if (NoAds)
            {
                ScheduleNextBonus();
                StartFrenzy();
                SaveGame();
            }
            else
            {
                AdsManagerScript.Instance.ShowRewarded("Frenzy", (success) =>
                {
                    if (success)
                    {
                        ScheduleNextBonus();
                        StartFrenzy();
                        SaveGame();
                        LogAppEvent("Frenzy_shown", "Ads");
                    }
                });
            }
        }
    }

    /// <summary>
    /// VIP daily frenzy: 20 s instead of the default 6. When it ends, _LastDailyFrenzy is recorded
    /// instead of _LastFrenzy.
    /// </summary>
    public void StartSuperFrenzy()
    {
        GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.Success);
        DailyFrenzyButton.SetActive(true);
        StartFrenzy(20, true);
    }

    /// <summary>
    /// All tweens run on unscaled time. FrienzyRatio rises to 1 in 1 s and falls to 0 over 2.5 s
    /// after the duration, and the time scale ramps to 7 in 1 s, returning over 2 s after duration
    /// + 2. For example, with 6 s the effects fade from 6 to 8.5 s and speed returns from 8 to 10
    /// s.
    /// </summary>
    void StartFrenzy(float duration = 6f, bool dailyFrenzy = false)
    {
        _inFrenzy = true;
        postProcessingProfile.bloom.enabled = true;
        postProcessingProfile.chromaticAberration.enabled = true;
        DOTween.To(() => FrienzyRatio, x => FrienzyRatio = x, 1, 1)
        .SetUpdate(UpdateType.Normal, true)
        .OnUpdate(() =>
        {
            UpdatePostProcessing();
        });
        DOTween.To(() => FrienzyRatio, x => FrienzyRatio = x, 0, 2.5f)
        .SetDelay(duration)
        .SetUpdate(UpdateType.Normal, true)
        .OnUpdate(() =>
        {
            UpdatePostProcessing();
        });

        // The scale from before the frenzy is captured now, so a speed boost in progress is
        // restored afterward.
        var currentTS = Time.timeScale;
        DOTween.To(() => Time.timeScale, x => Time.timeScale = x, 7, 1)
        .SetUpdate(UpdateType.Normal, true);
        DOTween.To(() => Time.timeScale, x => Time.timeScale = x, currentTS, 2)
        .SetDelay(duration + 2)
        .SetUpdate(UpdateType.Normal, true);
        // At duration + 1 the frenzy flag clears and the timestamp is saved, while effects and
        // speed are still fading out.
        DOVirtual.DelayedCall(duration + 1, () =>
        {
            if (dailyFrenzy)
                _LastDailyFrenzy = DateTime.UtcNow;
            else
                _LastFrenzy = DateTime.UtcNow;
            GameScript.Instance.SaveGame();
            _inFrenzy = false;
            postProcessingProfile.bloom.enabled = false;
            postProcessingProfile.chromaticAberration.enabled = false;
        }, true);
    }

    /// <summary>
    /// The component and both effects switch off below a ratio of 0.01. The settings structs are
    /// read, changed and assigned back, because changing the fetched copy alone would not reach the
    /// profile.
    /// </summary>
    void UpdatePostProcessing()
    {
        Camera.GetComponent<PostProcessingBehaviour>().enabled = FrienzyRatio > 0.01f;
        postProcessingProfile.bloom.enabled = FrienzyRatio > 0.01f;
        postProcessingProfile.chromaticAberration.enabled = FrienzyRatio > 0.01f;
        BloomModel.Settings bloomSettings = postProcessingProfile.bloom.settings;
        bloomSettings.bloom.intensity = FrienzyRatio;
        postProcessingProfile.bloom.settings = bloomSettings;
        ChromaticAberrationModel.Settings chromaticSettings = postProcessingProfile.chromaticAberration.settings;
        chromaticSettings.intensity = FrienzyRatio;
        postProcessingProfile.chromaticAberration.settings = chromaticSettings;
    }

    /// <summary>
    /// Any unrecognised name shows the power bonus. The small ad icon marks bonuses that will need
    /// an ad, and the bubble hides after a 10 s unscaled countdown.
    /// </summary>
    public void ShowBonusButton(string bonus)
    {
        BonusAdIcon.SetActive(false);
        if (bonus == "cashBonus")
        {
            BonusButtonPicto.sprite = CashBonusPicto;
        }
        else if (bonus == "speedBonus")
        {
            BonusAdIcon.SetActive(!NoAds && ConfigManager.Panel.mushroomForceAd);
            BonusButtonPicto.sprite = SpeedBonusPicto;
        }
        else if (bonus == "frenzyBonus")
        {
            BonusAdIcon.SetActive(!NoAds);
            BonusButtonPicto.sprite = FrenzyBonusPicto;
        }
        else if (bonus == "eventBonus")
        {
            BonusAdIcon.SetActive(!NoAds);
            BonusButtonPicto.sprite = EventBonusPicto;
        }
        else
        {
            BonusAdIcon.SetActive(!NoAds && ConfigManager.Panel.powerSwipeForceAd);
            BonusButtonPicto.sprite = PowerBonusPicto;
        }

        BonusButton.gameObject.SetActive(true);
        BonusButtonFill.DOKill();
        BonusButtonFill.fillAmount = 1;
        BonusButtonFill.DOFillAmount(0, 10).SetEase(Ease.Linear).SetUpdate(true).OnComplete(() =>
        {
            BonusButton.gameObject.SetActive(false);
        });
    }

    /// <summary>
    /// Shared by the 0.5 s popup refresh and the 2 s button refresh in LateUpdate, and also set
    /// when a save loads.
    /// </summary>
    DateTime _lastAdCheck;
    DateTime _lastUnlockAdsCheck;
    public UnityEngine.UI.HorizontalLayoutGroup BottomButtonsLayout;
    bool _inFreeFill;
    bool _inFrenzy;
    /// <summary>
    /// Frenzy intensity from 0 to 1, tweened by StartFrenzy. It drives the post-processing
    /// intensity and the haptic tick rate.
    /// </summary>
    public float FrienzyRatio = 0;
    /// <summary>
    /// Last pause state handled, so repeated calls with the same value are ignored.
    /// </summary>
    bool _paused = false;
    /// <summary>
    /// Set only when the app pauses. AwayBonus on resume measures the time away from it.
    /// </summary>
    DateTime _lastSave;
    /// <summary>
    /// On pause, lines freeze, the game saves and notifications are rescheduled. On resume, lines
    /// restart and the away bonus is offered; a resume always follows a recorded pause, so
    /// _lastSave is set by then.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (!_initialized)
            return;

        if (pauseStatus != _paused)
        {
            if (pauseStatus)
            {
                foreach (var l in Levels)
                    l.SetPaused(true);

                SaveGame();
                _lastSave = DateTime.UtcNow;
                UpdatePushNotifs();
            }
            else
            {
                foreach (var l in Levels)
                    l.SetPaused(false);

                AwayBonus(_lastSave);

                ResetBadges();
            }
        }

        _paused = pauseStatus;
    }

    /// <summary>
    /// Applies only after more than 2 minutes away and outside a rewarded ad. Away time is capped
    /// at awaybonusMaxHours, and the part still inside the multiplier window pays
    /// gainMultiplierFactor times more.
    /// </summary>
    void AwayBonus(DateTime lastSave)
    {
        var span = DateTime.UtcNow - lastSave;
        if (span.TotalMinutes > 2 && !AdsManagerScript.Instance.IsInRewarded)
        {
            AdsManagerScript.Instance.ResetInterstitialCoolDown(true);

            double awayHours = Math.Min(span.TotalHours, ConfigManager.Panel.awaybonusMaxHours);
            double fastHours = 0;
            double slowHours = 0;
            DateTime x2 = _MultiplyerStart.AddMinutes(_DoubleDuration);
            if (x2 > lastSave)
            {
                fastHours = Math.Min((x2 - lastSave).TotalHours, awayHours);
                slowHours = awayHours - fastHours;
            }
            else
            {
                fastHours = 0;
                slowHours = awayHours;
            }
            // Hours become the minutes argument as hours * 30. For example, 3 h away with the
            // window ending 1 h after the save and factor 2 gives throughput(60) + throughput(60).
            var gain = CurrentOfflineThroughput(fastHours * 30 * ConfigManager.Panel.gainMultiplierFactor) + CurrentOfflineThroughput(slowHours * 30);
            gain.Round();
            if (gain > (HugeNumber)0d)
            {
                int imageIdx = Random.Range(0, AwayBonusPicto.Length);
                string msg = "$awaybonus\n<size=100><color=#FFFF00>$" + gain.ToLongString() + "</color></size>";
                int multiplier;
                string action = "double";
                // VIP members get a triple option labelled X3 instead of a double.
                if (IsVIP)
                {
                    multiplier = 3;
                    action = "X3";
                }
                else
                    multiplier = 2;
                ShowBonus(msg, "+$" + gain.ToString(), "+$" + (gain * (HugeNumber)multiplier).ToString(), AwayBonusPicto[imageIdx], (dblBonus) =>
                {
                    if (dblBonus)
                    {
                        if (!NoAds)
                            LogAppEvent("Away_double_shown", "Bonus");
                        CurrentBalance += gain * (HugeNumber)multiplier;
                        // The away reward also adds the same amount to XP.
                        CurrentXP += gain * (HugeNumber)multiplier;
                    }
                    else
                    {
                        CurrentBalance += gain;
                        CurrentXP += gain;
                    }

                    ResetBadges();

                    // A VIP offer may follow once the popup is answered, or right away when
                    // nothing was earned.
                    VIPPopupTentativeDisplay();
                }, "Away", action);
            }
            else
            {
                VIPPopupTentativeDisplay();
            }

            // The bonus timer restarts after every qualifying return.
            ScheduleNextBonus();
        }
    }

    /// <summary>
    /// Offers VIP only to non-members with consent, at most once per VIPPopupIntervalHours. The ask
    /// time is stored even when OpenVIPPopup declines to show.
    /// </summary>
    void VIPPopupTentativeDisplay()
    {
        if (!IsVIP && GDPRConsentGiven && DateTime.UtcNow > _queriesState.lastVIPAskTime.AddHours(ConfigManager.Panel.VIPPopupIntervalHours))
        {
            _queriesState.lastVIPAskTime = DateTime.UtcNow;
            OpenVIPPopup();
        }
    }

    /// <summary>
    /// Skipped before Initialize finishes or with no line unlocked. Only unlocked lines are
    /// written, and their count is how many unlocks LoadGameSave replays.
    /// </summary>
    public void SaveGame()
    {
        if (!_initialized || _currentFactoryLevel < 0)
            return;

        var save = new GameSaveData();
        save.level = _currentXPLevel;
        save.unlockWithAdsCount = _unlockWithAdsCount;
        save.balance = CurrentBalance;
        save.saveTime = DateTime.UtcNow;
        save.speed = Time.timeScale;
        save.turboEnd = _TimeBoostFinish;
        save.doubleStart = _MultiplyerStart;
        save.doubleDuration = _DoubleDuration;
        save.xp = CurrentXP;

        save.eventStart = _EventStart;
        save.eventDuration = _EventDuration;

        save.lastLevelUpTime = _lastLevelUpTime;

        save.powerEnd = _PowerBoostFinish;
        save.powerMode = _PowerBoostMode;
        save.lastFrenzy = _LastFrenzy;
        save.lastDailyFrenzy = _LastDailyFrenzy;

        save.queriesState = _queriesState;
        save.settings = _settings;
        save.hasScrolled = _hasScrolled;

        for (int i = 0; i <= _currentFactoryLevel; i++)
        {
            save.factories.Add(Levels[i].GetSaveData());
        }
        JSONUtils.SaveJson(save, "save.json");
    }

    /// <summary>
    /// Returns false for a missing save or one without lines, so Initialize starts fresh. Otherwise
    /// it replays the unlocks, restores the economy and timers, and replaces saved times that lie
    /// in the future or too far ahead.
    /// </summary>
    bool LoadGameSave()
    {
        var save = JSONUtils.LoadJson<GameSaveData>("save.json");
        if (save == null || save.factories == null || save.factories.Count == 0)
        {
            return false;
        }

        _currentFactoryLevel = -1;

        if ((DateTime.UtcNow - save.settings.installTime).TotalSeconds < 10)
        {
            save.settings.installTime = save.settings.installTime.AddDays(-10);
        }

        for (int i = 0; i < save.factories.Count; i++)
        {
            // Each call raises _currentFactoryLevel by one, so line i is unlocked before its data
            // is loaded. Initialize recomputes the unlock cost afterward.
            UnlockNextLevelUI();
            Levels[i].LoadData(save.factories[i]);
        }

        RefreshUnlockWithAds();

        CurrentBalance = save.balance;
        _currentXPLevel = save.level;
        _unlockWithAdsCount = save.unlockWithAdsCount;
        CurrentXP = save.xp;
        _hasScrolled = save.hasScrolled;
        // The XP requirement is computed once the saved level is known.
        UpdateLevelXPNeeded();
        // A future timestamp, for example after a device clock change, is replaced by now.
        if (save.lastLevelUpTime < DateTime.UtcNow)
            _lastLevelUpTime = save.lastLevelUpTime;
        else
            _lastLevelUpTime = DateTime.UtcNow;

        // A boost ending more than one full duration ahead is cleared. A valid one that has not
        // finished restores its saved time scale.
        if (save.turboEnd < DateTime.UtcNow.AddMinutes(ConfigManager.Panel.mushroomDuration))
        {
            _TimeBoostFinish = save.turboEnd;
            if (DateTime.UtcNow < _TimeBoostFinish)
                Time.timeScale = save.speed;
        }
        else
            _TimeBoostFinish = DateTime.UtcNow;

        if (save.lastFrenzy < DateTime.UtcNow)
            _LastFrenzy = save.lastFrenzy;
        else
            _LastFrenzy = DateTime.UtcNow;

        if (save.lastDailyFrenzy < DateTime.UtcNow)
            _LastDailyFrenzy = save.lastDailyFrenzy;
        else
            _LastDailyFrenzy = DateTime.UtcNow;

        // Same rule for the power boost. An expired valid boost keeps mode 0, so Update hides its
        // indicator.
        if (save.powerEnd < DateTime.UtcNow.AddMinutes(ConfigManager.Panel.powerDuration))
        {
            _PowerBoostFinish = save.powerEnd;
            if (DateTime.UtcNow < _PowerBoostFinish)
                _PowerBoostMode = save.powerMode;
        }
        else
        {
            _PowerBoostMode = 0;
            _PowerBoostFinish = DateTime.UtcNow;
        }

        _queriesState = save.queriesState;
        _settings = save.settings;

        // Raises the camera to 1.5 units below the newest line when it sits lower.
        if (_currentFactoryLevel > 0)
        {
            Vector3 camPos = Camera.transform.position;
            camPos.y = Math.Max(camPos.y, Levels[_currentFactoryLevel].transform.position.y - 1.5f);
            Camera.transform.position = camPos;
        }

        // The multiplier restores only when both the save time and the start time are in the past
        // and ordered. The away bonus runs here, before MultiplyerOn is set, using the restored
        // window.
        if (save.saveTime < DateTime.UtcNow && save.doubleStart < DateTime.UtcNow && save.doubleStart < save.saveTime)
        {
            _MultiplyerStart = save.doubleStart;
            _DoubleDuration = save.doubleDuration;
            AwayBonus(save.saveTime);
            MultiplyerOn = DateTime.UtcNow < save.doubleStart.AddMinutes(save.doubleDuration);
        }
        else
        {
            MultiplyerOn = false;
            _DoubleDuration = 0f;
        }

        // Same rule for the event window, which has no away bonus.
        if (save.saveTime < DateTime.UtcNow && save.eventStart < DateTime.UtcNow && save.eventStart < save.saveTime)
        {
            _EventStart = save.eventStart;
            _EventDuration = save.eventDuration;
            EventOn = DateTime.UtcNow < save.eventStart.AddMinutes(save.eventDuration);
        }
        else
        {
            EventOn = false;
            _EventDuration = 0f;
        }

        if (EventOn)
        {
            var em = EventParticules.emission;
            em.rateOverTime = 5;
        }

        UpdatePushNotifs();

        // A popup already open, such as the away bonus just shown, gets its buttons refreshed.
        if (PopupLayer.activeSelf && !string.IsNullOrEmpty(_currentAdPacement))
        {
            RefreshBonusButtons(_currentAdPacement);
            _lastAdCheck = DateTime.UtcNow;
        }

        return true;
    }

    /// <summary>
    /// The event button path always plays a rewarded ad. The bubble path in CollectBonusButton
    /// skips it when ads are off.
    /// </summary>
    public void OnStartEvent()
    {
        GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
        AdsManagerScript.Instance.ShowRewarded("Event", (success) =>
        {
            if (success)
            {
                StartEvent();
                LogAppEvent("Event_shown", "Ads");
            }
        });
    }

    /// <summary>
    /// No effect while an event runs. Otherwise it starts an eventPowerDuration-minute window with
    /// particles, refreshes the buttons and saves.
    /// </summary>
    void StartEvent()
    {
        if (!EventOn)
        {
            EventOn = true;
            var em = EventParticules.emission;
            em.rateOverTime = 5;
            _EventStart = DateTime.UtcNow;
            _EventDuration = ConfigManager.Panel.eventPowerDuration;
            RefreshUnlockWithAds();
            SaveGame();
        }
    }

    /// <summary>
    /// Starts the multiplier, free when ads are off and otherwise after an ad. When it is already
    /// on, an AddTime ad extends it: the remaining time plus doubleBonusExtend becomes the new
    /// duration from now. For example, 8 minutes left with an extension of 20 gives 28 minutes.
    /// </summary>
    public void StartMultiplyer()
    {
        GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
        if (!MultiplyerOn)
        {
            if (NoAds)
            {
                StartMultiplier();
                LogAppEvent("X2Multiplier_skip", "Ads");
            }
            else
            {
                AdsManagerScript.Instance.ShowRewarded("Double", (success) =>
                {
                    if (success)
                    {
                        StartMultiplier();
                        LogAppEvent("X2Multiplier_shown", "Ads");
                    }
                });
            }
        }
        else
        {
            AdsManagerScript.Instance.ShowRewarded("AddTime", (success) =>
            {
                if (success)
                {
                    MultiplyerOn = true;
                    var span = DateTime.UtcNow - _MultiplyerStart;
                    float time = _DoubleDuration - (float)span.TotalMinutes;
                    _DoubleDuration = ConfigManager.Panel.doubleBonusExtend + time;
                    _MultiplyerStart = DateTime.UtcNow;
                    LogAppEvent("AddTime_shown", "Ads");
                    UpdatePushNotifs();
                    RefreshUnlockWithAds();
                    SaveGame();
                }
            });
        }
    }

    [CommandHandler]
    void ShowXP(bool value = true)
    {
        XPText.gameObject.SetActive(value);
    }

    /// <summary>
    /// A fresh full window. Notifications and buttons are refreshed before saving.
    /// </summary>
    void StartMultiplier()
    {
        MultiplyerOn = true;
        _MultiplyerStart = DateTime.UtcNow;
        _DoubleDuration = ConfigManager.Panel.doubleBonusDuration;
        UpdatePushNotifs();
        RefreshUnlockWithAds();
        SaveGame();
    }

    /// <summary>
    /// Schedules only when the player allowed notifications or config forces them. The delay is
    /// measured from local now, so callers pass local times; repeating notifications recur every 24
    /// hours.
    /// </summary>
    static void ScheduleNotification(string body, DateTime time, int id, bool repeatEveryDay = false)
    {
        var s = GameScript.Instance.Settings;
        if (s.allowNotifications || ConfigManager.Panel.forcePushNotifications)
        {
            var span = time - DateTime.Now;
            if (repeatEveryDay)
            {
                Debug.Log("Notif> repeat id:" + id + " scheduled in " + span.TotalMinutes + " min");
                LocalNotification.SendRepeatingNotification(id, span, new TimeSpan(1, 0, 0, 0, 0), "Emoji Craft !", body, new Color32(255, 68, 68, 255), true, true, false, "notify_icon_small", null, "default", new LocalNotification.Action[0]);
            }
            else
            {
                Debug.Log("Notif> id:" + id + " scheduled in " + span.TotalMinutes + " min");
                LocalNotification.SendNotification(id, span, "Emoji Craft !", body, new Color32(255, 68, 68, 255), true, true, false, "notify_icon_small", null, "default", new LocalNotification.Action[0]);
            }
        }
    }

    /// <summary>
    /// Cancels ids 1 to 5, then schedules at most one progress reminder (1 line affordable, 2 level
    /// ready, 3 multiplier ended) plus two daily reminders (4 and 5).
    /// </summary>
    void UpdatePushNotifs()
    {
        Debug.Log("Notif> Rescheduling Notifs.");
        LocalNotification.CancelNotification(1);
        LocalNotification.CancelNotification(2);
        LocalNotification.CancelNotification(3);
        LocalNotification.CancelNotification(4);
        LocalNotification.CancelNotification(5);
        var plat = "_android";

        // Income over 30 minutes. The projections below step in 30-minute blocks.
        var baseProd = CurrentOfflineThroughput(30);
        bool scheduled = false;
        // When one block earns 1000 or less, no line or level reminder is scheduled.
        if (baseProd > (HugeNumber)1000.0)
        {
            if (_currentFactoryLevel < Levels.Count - 1 && _currentXPLevel >= Levels[_currentFactoryLevel + 1].UnlockLevel
            && CurrentBalance < NextLevelUnlockCost)
            {
                var gap = NextLevelUnlockCost - CurrentBalance;
                var date = DateTime.Now;
                HugeNumber current = (HugeNumber)0d;
                // Simulates up to 24 blocks. For example, a gap of 5000 at 2000 per block takes
                // three steps, landing 90 minutes out.
                int loopit = 24;
                while (current < gap)
                {
                    date = date.AddMinutes(30);
                    current += baseProd;
                    if (--loopit <= 0)
                        break;
                }
                // Sent only if the time falls between 08:00 and 22:59 local and within 5 hours.
                // Goals the 24-block cap cuts off fail the 5-hour test.
                if (date.Hour >= 8 && date.Hour < 23 && date < DateTime.Now.AddHours(5))
                {
                    ScheduleNotification(LocalizationManager.Instance.Localize("notif_line" + plat), date, 1);
                    scheduled = true;
                }
            }
            if (!scheduled && CurrentXP < NextLevelXpNeeded)
            {
                var gap = NextLevelXpNeeded - CurrentXP;
                var date = DateTime.Now;
                HugeNumber current = (HugeNumber)0d;
                int loopit = 24;
                while (current < gap)
                {
                    date = date.AddMinutes(30);
                    current += baseProd;
                    if (--loopit <= 0)
                        break;
                }
                if (date.Hour >= 8 && date.Hour < 23 && date < DateTime.Now.AddHours(5))
                {
                    ScheduleNotification(LocalizationManager.Instance.Localize("notif_level" + plat), date, 2);
                    scheduled = true;
                }
            }
        }
        else
            Debug.Log("Notif> Insufficient min gain for notif.");
        if (!scheduled && MultiplyerOn)
        {
            // The multiplier-ended reminder goes at the window end plus doubleNotifDelay, if that
            // is still ahead.
            var date = _MultiplyerStart.ToLocalTime().AddMinutes(_DoubleDuration + ConfigManager.Panel.doubleNotifDelay);
            if (date > DateTime.Now)
            {
                ScheduleNotification(LocalizationManager.Instance.Localize("notif_x2" + plat), date, 3);
            }
        }

        // Local midnight today plus 35 h 18 min is tomorrow at 11:18, and plus 43 h is tomorrow at
        // 19:00. Both repeat daily only for non-members.
        var date1 = DateTime.Now.Date.AddHours(35 + 18.0 / 60);
        ScheduleNotification(LocalizationManager.Instance.Localize("notif_nag1" + plat), date1, 4, !IsVIP);

        var date2 = DateTime.Now.Date.AddHours(43);
        ScheduleNotification(LocalizationManager.Instance.Localize("notif_nag2" + plat), date2, 5, !IsVIP);

    }

    public static GameScript Instance
    {
        get { return _intance; }
    }

    /// <summary>
    /// Restores consent from the marker file and shows the loading mask, then defers Initialize
    /// until the config loads. Initialize hides the mask at its end.
    /// </summary>
    void Start()
    {
        UpdatePostProcessing();
        if (File.Exists(Path.Combine(Application.persistentDataPath, "gdpr.txt")))
        {
            _GDPRConsentGiven = true;
        }
        Input.multiTouchEnabled = false;
        LoadingMask.SetActive(true);
        StartCoroutine(waitForConfig());
        ResetBadges();
    }

    /// <summary>
    /// After Initialize, a consent region without stored consent shows the consent popup. Otherwise
    /// consent is granted, which starts ads, and VIP status is checked right away.
    /// </summary>
    IEnumerator waitForConfig()
    {
        yield return new WaitUntil(() => ConfigManager.IsLoaded);
        Initialize();
        DevBuildIndicator.text = "v" + Application.version + "." + ConfigManager.Instance.CurrentPanel.ToLower();
        if (!_GDPRConsentGiven && GameScript.IsGDPRRegion())
        {
            Debug.LogWarning("GDPR is applicable");
            PopupLayerGDPR.SetActive(true);
        }
        else
        {
            GiveConsent();
            CheckVIPStatus();
        }
    }

    /// <summary>
    /// True once Initialize has finished, which includes loading any save.
    /// </summary>
    public static bool IsSaveLoaded
    {
        get
        {
            if (_intance == null)
                return false;
            return _intance._initialized;
        }
    }


    public static bool IsGDPRRegion()
    {
        var zone = PreciseLocale.GetRegion();
        return Array.IndexOf(gdpr_zones, zone) >= 0;
    }

    /// <summary>
    /// Stores consent with a marker file and starts ad initialisation. When called from the consent
    /// popup, it also closes the popup and may offer VIP.
    /// </summary>
    public void GiveConsent()
    {
        _GDPRConsentGiven = true;
        string path = Path.Combine(Application.persistentDataPath, "gdpr.txt");
        if(!File.Exists(path))
            File.WriteAllText(path, "OK");
        AdsManagerScript.Instance.initMopub();
        if (PopupLayerGDPR.activeSelf)
        {
            PopupLayerGDPR.SetActive(false);
            VIPPopupTentativeDisplay();
        }
    }


    /// <summary>
    /// Opens only when not already open, VIP is enabled in config, and the store has initialised
    /// with the subscription product available. The banner pauses until CloseVIPPopup resumes it.
    /// </summary>
    public void OpenVIPPopup()
    {
        if (!VIPPopupLayer.activeSelf == true && ConfigManager.Panel.vipMembershipActive && StoreManager.Instance.Initialized && StoreManager.Instance.ProducAvailable("com.gpg.emojicraftandroid.weeklyvipsubscription"))
        {
            LogAppEvent("OpenVIPPopup", "VIP");
            string price = StoreManager.Instance.GetPrice("com.gpg.emojicraftandroid.weeklyvipsubscription");
            string trialconfig = "viptrial";
            string fullconfig = "vipfullterms";
            VIPButtonText.SetLocText(trialconfig, price);
            VIPDescriptionText.SetLocText(fullconfig, price);
            VIPPopupLayer.SetActive(true);
            SettingsPopup.SetActive(false);
            AdsManagerScript.Instance.PauseBanner();
        }
    }

    public void OpenVIPTerms()
    {
        LogAppEvent("OpenVIPPopupTerms", "VIP");
        Application.OpenURL("https://studio.example/fr/terms_EC");
    }

    public void CloseVIPPopup()
    {
        if (VIPPopupLayer.activeSelf == true)
        {
            VIPPopupLayer.SetActive(false);
            AdsManagerScript.Instance.ResumeBanner();
        }
    }

    /// <summary>
    /// Yes/no popup. The "question" placement makes the click handlers and RefreshBonusButtons skip
    /// ad logic, and an empty option text hides its button. It replaces any pending callback.
    /// </summary>
    public void ShowQuestion(string caption, string noOption, string yesOption, Sprite picto, BonusCollectCallback callback, string yesCaption = null)
    {
        _currentAdPacement = "question";
        SimpleBubble.SetActive(false);
        DoubleBubble.SetActive(false);
        DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
        SimpleBonusButton.gameObject.SetActive(!string.IsNullOrEmpty(noOption));
        SimpleBonusButton.sprite = GreyButton;
        DoubleBonusButton.sprite = GreenButton;
        DoubleBonusButton.material = ShineUIMaterial;
        DoubleBonusButton.color = Color.white;
        DoubleBonusButton.gameObject.SetActive(!string.IsNullOrEmpty(yesOption));
        DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
        BonusInternetNeeded.SetActive(false);

        _bonusCallback = callback;

        PopupText.SetLocText(caption);
        PopupBasicOptionText.SetLocText(string.Empty);
        PopupDoubleOptionText.SetLocText(string.Empty);
        PopupBasicButtonText.SetLocText(noOption);
        PopupDoubleButtonText.SetLocText(yesOption);
        PopupBonusAdPicto.SetActive(false);

        if (!string.IsNullOrEmpty(yesCaption))
        {
            DoubleBubble.SetActive(true);
            PopupDoubleOptionText.SetLocText(yesCaption);
        }

        CloseBonusPopupButton.SetActive(false);
        PopupPicto.sprite = picto;

        PopupLayer.SetActive(true);
    }

    /// <summary>
    /// With ForceAd, the ad comes first and the reward shows as a one-button question with the
    /// double text, so the callback gets true. If that ad fails, no popup appears and the callback
    /// is never called. Without ForceAd, a two-option popup lets the player pick simple or double.
    /// </summary>
    public void ShowBonus(string caption, string basicOption, string doubleOption, Sprite picto, BonusCollectCallback callback, string adPlacement, string doubleAction = null, bool ForceAd = false)
    {
        if (string.IsNullOrEmpty(doubleAction))
            doubleAction = "double";
        // VIP members see the VIP tag above the localized double label.
        if (IsVIP)
            doubleAction = LocalizationManager.Instance.Localize("viptag") + "\n" + LocalizationManager.Instance.Localize(doubleAction);

        if (ForceAd)
        {
            if (NoAds)
            {
                ShowQuestion(caption, string.Empty, "great", picto, callback, doubleOption);
            }
            else
            {
                AdsManagerScript.Instance.ShowRewarded(adPlacement, (success) =>
                {
                    if (success)
                    {
                        ShowQuestion(caption, string.Empty, "great", picto, callback, doubleOption);
                    }
                });
            }
        }
        else
        {
            SimpleBubble.SetActive(true);
            DoubleBubble.SetActive(true);
            _currentAdPacement = adPlacement;

            _bonusCallback = callback;

            PopupText.SetLocText(caption);
            PopupBasicOptionText.SetLocText(basicOption);
            PopupDoubleOptionText.SetLocText(doubleOption);
            PopupPicto.sprite = picto;
            PopupBasicButtonText.SetLocText("ok");
            PopupDoubleButtonText.SetLocText(doubleAction);
            RefreshBonusButtons(adPlacement);

            PopupLayer.SetActive(true);
        }
    }

    /// <summary>
    /// Sets the popup buttons for a placement. The double option works only from
    /// xpLevelsBeforDouble and only when ads are off or one is ready. Single-option mode gives
    /// early levels a lone "great" button and later levels a disabled grey double. Two-option mode
    /// shows a disabled double with the offline hint when there is no network, and otherwise hides
    /// the double.
    /// </summary>
    void RefreshBonusButtons(string adPlacement)
    {
        if (!ConfigManager.IsLoaded || adPlacement == "question")
        {
            return;
        }
        PopupBonusAdPicto.SetActive(!NoAds);
        if (ConfigManager.Panel.singleOptionPopups)
        {
            CloseBonusPopupButton.SetActive(true);
            DoubleBonusButton.gameObject.SetActive(true);
            SimpleBonusButton.gameObject.SetActive(false);
            if ((NoAds || AdsManagerScript.Instance.IsRewardedAdAvailable(adPlacement))
                && _currentXPLevel >= ConfigManager.Panel.xpLevelsBeforDouble)
            {
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                DoubleBonusButton.color = Color.white;
                SimpleBonusButton.sprite = GreyButton;
                DoubleBonusButton.sprite = YellowButton;
                DoubleBonusButton.material = ShineUIMaterial;
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                BonusInternetNeeded.SetActive(false);
            }
            else
            {
                if (_currentXPLevel < ConfigManager.Panel.xpLevelsBeforDouble)
                {
                    DoubleBonusButton.gameObject.SetActive(false);
                    SimpleBonusButton.gameObject.SetActive(true);
                    SimpleBonusButton.sprite = GreenButton;
                    PopupBasicOptionText.SetLocText(string.Empty);
                    PopupBasicButtonText.SetLocText("great");
                    SimpleBubble.gameObject.SetActive(false);
                }
                else
                {
                    BonusInternetNeeded.SetActive(Application.internetReachability == NetworkReachability.NotReachable);
                    DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                    DoubleBonusButton.color = new Color32(0x9C, 0x9C, 0x9C, 0xFF);
                    SimpleBonusButton.sprite = GreyButton;
                    DoubleBonusButton.sprite = GreyButton;
                    DoubleBonusButton.material = null;
                    DoubleBonusButton.gameObject.SetActive(true);
                    DoubleBonusButton.GetComponent<EventTrigger>().enabled = false;
                }
            }
        }
        else
        {
            CloseBonusPopupButton.SetActive(false);
            SimpleBonusButton.gameObject.SetActive(true);
            if ((NoAds || AdsManagerScript.Instance.IsRewardedAdAvailable(adPlacement))
                && _currentXPLevel >= ConfigManager.Panel.xpLevelsBeforDouble)
            {
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                DoubleBonusButton.color = Color.white;
                SimpleBonusButton.sprite = GreyButton;
                DoubleBonusButton.sprite = YellowButton;
                DoubleBonusButton.material = ShineUIMaterial;
                DoubleBonusButton.gameObject.SetActive(true);
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                BonusInternetNeeded.SetActive(false);
            }
            else
            {
                if (Application.internetReachability == NetworkReachability.NotReachable)
                {
                    DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                    DoubleBonusButton.color = new Color32(0x9C, 0x9C, 0x9C, 0xFF);
                    SimpleBonusButton.sprite = GreyButton;
                    DoubleBonusButton.sprite = GreyButton;
                    DoubleBonusButton.material = null;
                    DoubleBonusButton.gameObject.SetActive(true);
                    DoubleBonusButton.GetComponent<EventTrigger>().enabled = false;
                    BonusInternetNeeded.SetActive(true);
                }
                else
                {
                    SimpleBonusButton.sprite = GreenButton;
                    DoubleBonusButton.gameObject.SetActive(false);
                    BonusInternetNeeded.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// A question popup answers yes. A bonus popup pays the double at once when ads are off, and
    /// otherwise after the rewarded ad, passing the ad result so a failed ad gives the simple
    /// reward.
    /// </summary>
    public void DoubleBonusClick()
    {
        GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
        PopupLayer.SetActive(false);
        if (_currentAdPacement == "question")
        {
            _bonusCallback.Invoke(true);
        }
        else
        {
            if (!NoAds)
            {
                LogAppEvent("BonusDouble", "Bonus", null, new Dictionary<string, object>() { { "bonus", _currentAdPacement } });

                LogAppEvent("BonusCollect", "Bonus", null, new Dictionary<string, object>() { { "bonus", _currentAdPacement }, { "double", true } });
                AdsManagerScript.Instance.ShowRewarded(_currentAdPacement, (success) =>
                {
                    _bonusCallback.Invoke(success);
                    SaveGame();
                });
            }
            else
            {
                LogAppEvent("BonusSkip", "Bonus", null, new Dictionary<string, object>() { { "bonus", _currentAdPacement } });
                _bonusCallback.Invoke(true);
            }
        }
    }

    /// <summary>
    /// Pays the simple option at once. For bonus popups it then saves, logs and, from
    /// xpLevelsBeforDouble with ads on, shows an interstitial.
    /// </summary>
    public void SimpleBonusClick()
    {
        GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
        PopupLayer.SetActive(false);
        _bonusCallback.Invoke(false);
        if (_currentAdPacement != "question")
        {
            SaveGame();
            LogAppEvent("BonusSimple", "Bonus", null, new Dictionary<string, object>() { { "bonus", _currentAdPacement } });
            LogAppEvent("BonusCollect", "Bonus", null, new Dictionary<string, object>() { { "bonus", _currentAdPacement }, { "double", false } });
            if (!NoAds && _currentXPLevel >= ConfigManager.Panel.xpLevelsBeforDouble)
            {
                AdsManagerScript.Instance.ShowInstertitial(_currentAdPacement, (success) =>
               {
               }, false);
            }
        }
    }
    /// <summary>
    /// The store is initialised first, so the purchase rows can see product availability.
    /// </summary>
    public void OpenSetting()
    {
        StoreManager.Instance.Initialize();
        SettingsPopup.SetActive(true);
        RefreshSettingsPopup();
        LogAppEvent("OpenSetting", "Settings");
    }

    public void CloseSettings()
    {
        SettingsPopup.SetActive(false);
        SaveGame();
    }

    /// <summary>
    /// Not saved here. CloseSettings saves.
    /// </summary>
    public void ToggleVibrations()
    {
        _settings.vibrations = !_settings.vibrations;
        LogAppEvent("ToggleVibrations", "Settings", null, new Dictionary<string, object>() { { "active", _settings.vibrations } });
        RefreshSettingsPopup();
    }

    /// <summary>
    /// Frame rate follows the setting: 30 with battery saving, 60 without.
    /// </summary>
    public void ToggleBatterySaving()
    {
        _settings.batterySaving = !_settings.batterySaving;
        Application.targetFrameRate = _settings.batterySaving ? 30 : 60;
        LogAppEvent("ToggleBatterySaving", "Settings", null, new Dictionary<string, object>() { { "active", _settings.batterySaving } });
        RefreshSettingsPopup();
    }

    public void VisitRating()
    {
        Application.OpenURL(ConfigManager.Common.androidReviewUrl);
        LogAppEvent("StoreRate", "Settings");
        // Closing the settings also saves the game.
        CloseSettings();
    }

    public void VisitEmojiOne()
    {
        Application.OpenURL("https://emojione.com");
        LogAppEvent("EmojiOneLink", "Settings");
    }

    public void VisitPrivacy()
    {
        Application.OpenURL("https://studio.example/en/privacy_policy");
    }

    /// <summary>
    /// Only when not already ad-free and the store is ready. The purchase mask blocks input until
    /// the callback. Success shows a welcome popup whose confirmation starts VIP; failures map to
    /// error popups, and a user cancel shows none.
    /// </summary>
    public void BuyVIPMembership()
    {
        if (!NoAds && StoreManager.Instance.Initialized)
        {
            PurchaseMask.SetActive(true);
            LogAppEvent("StartPurchase", "IAP", null, new Dictionary<string, object> { { "iap", "VIP" } });
            StoreManager.Instance.Purchase("com.gpg.emojicraftandroid.weeklyvipsubscription", (success, product, reason) =>
            {
                if (success)
                {
                    ShowQuestion("welcometovip", string.Empty, "great", VIPPopupPicto, (ps) =>
                    {
                        LogAppEvent("StartVIP", "VIP");
                        StartVIP();
                    });
                }
                else
                {
                    if (reason == PurchaseFailureReason.UserCancelled)
                    {

                    }
                    else if (reason == PurchaseFailureReason.PaymentDeclined)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("paymentdeclined", (s) => { });
                    }
                    else if (reason == PurchaseFailureReason.ExistingPurchasePending)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("purchasepending", (s) => { });
                    }
                    else if (reason == PurchaseFailureReason.DuplicateTransaction)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("alreadypurchased", (s) => { });
                    }
                    else
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("purchasefailed", (s) => { });
                    }
                }
                PurchaseMask.SetActive(false);
            });
        }
    }

    /// <summary>
    /// Same flow for the ad-removal product. Success removes ads and reports a fixed revenue value
    /// of 5.99.
    /// </summary>
    public void BuyNoAds()
    {
        if (!NoAds && StoreManager.Instance.Initialized)
        {
            PurchaseMask.SetActive(true);
            LogAppEvent("StartPurchase", "IAP", null, new Dictionary<string, object> { { "iap", "NoAds" } });
            StoreManager.Instance.Purchase("com.gpp.emojicraft.remove.ads", (success, product, reason) =>
            {
                if (success)
                {
                    RemoveAds();
                    LogAppEvent("RemoveAds", "IAP", 5.99f);
                    LogRevenue(product, 5.99f);
                }
                else
                {
                    if (reason == PurchaseFailureReason.UserCancelled)
                    {

                    }
                    else if (reason == PurchaseFailureReason.PaymentDeclined)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("paymentdeclined", (s) => { });
                    }
                    else if (reason == PurchaseFailureReason.ExistingPurchasePending)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("purchasepending", (s) => { });
                    }
                    else if (reason == PurchaseFailureReason.DuplicateTransaction)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("alreadypurchased", (s) => { });
                    }
                    else
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("purchasefailed", (s) => { });
                    }
                }
                PurchaseMask.SetActive(false);
            });
        }
    }
    
    /// <summary>
    /// When VIP is neither set nor active in the store, restores through the store and forces a
    /// failure callback 7 s later. The callback acts only while the mask is up, so once a result
    /// hides the mask the later timeout does nothing.
    /// </summary>
    public void RestorePurchases()
    {
        PurchaseMask.SetActive(true);
        LogAppEvent("RestorePurchases", "IAP");
        if (!_settings.vipMember && !CheckVIPStatus())
        {
            StoreManager.Instance.RestorePurchases(restorePurchasesCallback);
            DOVirtual.DelayedCall(7, () =>
            {
                restorePurchasesCallback(false, null, PurchaseFailureReason.Unknown);
            });
        }
        else
        {
            PurchaseMask.SetActive(false);
            ShowQuestion("youarevip", string.Empty, "great", VIPPopupPicto, (ps) => { });
        }
    }

    /// <summary>
    /// On success, only the ad-removal product is handled. On failure, it shows "restore failed"
    /// when purchasing is unavailable, otherwise "nothing to restore" unless ads are already off.
    /// </summary>
    void restorePurchasesCallback(bool success, UnityEngine.Purchasing.Product product, PurchaseFailureReason reason)
    {
        if (PurchaseMask.activeSelf)
        {
            if (success)
            {
                Debug.Log("Restoring product : " + product.definition.id);
                if (product.definition.id == "com.gpp.emojicraft.remove.ads")
                {
                    LogAppEvent("RestorePurchase", "IAP", null, new Dictionary<string, object> { { "iap", "NoAds" } });
                    RemoveAds();
                    PurchaseMask.SetActive(false);
                }
            }
            else
            {
                PurchaseMask.SetActive(false);
                if (reason == PurchaseFailureReason.PurchasingUnavailable)
                {
                    AdsManagerScript.Instance.ShowErrorPopup("restorefailed", (s) => { });
                }
                else if (!NoAds)
                {
                    AdsManagerScript.Instance.ShowErrorPopup("nothingtorestore", (s) => { });
                }
            }
        }
    }

    /// <summary>
    /// Idempotent. Saving, refreshing the settings and stopping the banner happen only the first
    /// time.
    /// </summary>
    void RemoveAds()
    {
        if (!_settings.noAds)
        {
            _settings.noAds = true;
            SaveGame();
            RefreshSettingsPopup();
            AdsManagerScript.Instance.StopBanner();
        }
    }


    /// <summary>
    /// When both store and config are ready, an active subscription starts VIP and an inactive one
    /// ends it. It returns true only when the subscription is active. When either is not ready,
    /// nothing changes and it returns false.
    /// </summary>
    public bool CheckVIPStatus()
    {
        if (StoreManager.Instance.Initialized && ConfigManager.IsLoaded)
        {
            bool vipActive = StoreManager.Instance.isSubscriptionActive("com.gpg.emojicraftandroid.weeklyvipsubscription");
            if (vipActive)
            {
                LogAppEvent("ReactivateVIP", "VIP");
                GameScript.Instance.StartVIP();
                return true;
            }
            else
            {
                GameScript.Instance.StopVIP();
            }
        }
        return false;
    }

    /// <summary>
    /// No effect for members. Otherwise it grants power mode 4 immediately, then saves, refreshes
    /// settings, stops the banner and closes the VIP popup.
    /// </summary>
    public void StartVIP()
    {
        if (!_settings.vipMember)
        {
            _PowerBoostMode = 4;
            _settings.vipMember = true;
            SaveGame();
            RefreshSettingsPopup();
            AdsManagerScript.Instance.StopBanner();
            CloseVIPPopup();
        }
    }
    /// <summary>
    /// No effect for non-members. Otherwise it drops the power mode to 0 and saves the change.
    /// </summary>
    public void StopVIP()
    {
        if (_settings.vipMember)
        {
            LogAppEvent("CancelVIP", "VIP");
            _PowerBoostMode = 0;
            _settings.vipMember = false;
            SaveGame();
            RefreshSettingsPopup();
        }
    }

    /// <summary>
    /// Picks which purchase rows show: member, ad-free, a VIP offer, an ad-removal offer when VIP
    /// is disabled in config, or none.
    /// </summary>
    public void RefreshSettingsPopup()
    {
        SettingsBatteryText.SetLocText("battsaving", _settings.batterySaving ? "on" : "off");
        SettingsBatteryToggle.sprite = _settings.batterySaving ? ToggleOn : ToggleOff;
        SettingsVibrationText.SetLocText("vibrations", _settings.vibrations ? "on" : "off");
        SettingsVibrationToggle.sprite = _settings.vibrations ? ToggleOn : ToggleOff;
        SettingsVibration.SetActive(false);

        if (_settings.vipMember)
        {
            SettingsVIPMembership.SetActive(true);
            SettingsRemoveAds.SetActive(false);
            SettingsRetrievePurchases.SetActive(false);

            SettingsVIPBtn.SetActive(false);
            SettingsVIPChecked.SetActive(true);
            SettingsVIPMembershipEvtTrigger.enabled = false;
        }
        else if (_settings.noAds)
        {
            SettingsVIPMembership.SetActive(false);
            SettingsRemoveAds.SetActive(true);
            SettingsRetrievePurchases.SetActive(false);

            SettingsRemoveAdsBtn.SetActive(false);
            SettingsRemoveAdsChecked.SetActive(true);
            SettingsRemoveAdsEvtTrigger.enabled = false;
        }
        else if (ConfigManager.Panel.vipMembershipActive && StoreManager.Instance.Initialized && StoreManager.Instance.ProducAvailable("com.gpg.emojicraftandroid.weeklyvipsubscription"))
        {
            SettingsRemoveAds.SetActive(false);
            SettingsVIPMembership.SetActive(true);
            SettingsRetrievePurchases.SetActive(true);

            SettingsVIPBtn.SetActive(true);
            SettingsVIPChecked.SetActive(false);
            SettingsVIPMembershipEvtTrigger.enabled = true;
        }
        else if (!ConfigManager.Panel.vipMembershipActive && StoreManager.Instance.Initialized && StoreManager.Instance.ProducAvailable("com.gpp.emojicraft.remove.ads"))
        {
            SettingsRemoveAds.SetActive(true);
            SettingsVIPMembership.SetActive(false);
            SettingsRetrievePurchases.SetActive(true);

            SettingsRemoveAdsBtn.SetActive(true);
            SettingsRemoveAdsChecked.SetActive(false);
            SettingsRemoveAdsCost.text = StoreManager.Instance.GetPrice("com.gpp.emojicraft.remove.ads");
            SettingsRemoveAdsEvtTrigger.enabled = true;
        }
        else
        {
            SettingsRemoveAds.SetActive(false);
            SettingsVIPMembership.SetActive(false);
            SettingsRetrievePurchases.SetActive(false);
        }
        SettingsRetrievePurchases.SetActive(false);
    }

    public void ConsoleActivate(bool right)
    {

    }

    public static void UpdateProgress(string kind, int step)
    {
        try
        {
            GameAnalytics.NewProgressionEvent(GAProgressionStatus.Complete, kind, (step - 1).ToString());
            GameAnalytics.NewProgressionEvent(GAProgressionStatus.Start, kind, step.ToString());
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Facebook receives the localized price and currency, and Amplitude receives the dollar value
    /// passed in. Errors are logged, not thrown.
    /// </summary>
    public static void LogRevenue(Product product, float dollarConversion)
    {
        try
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["item"] = product.definition.id;
            d["panel"] = ConfigManager.Instance.CurrentPanel;
            FB.LogPurchase((float)product.metadata.localizedPrice, product.metadata.isoCurrencyCode, d);
            Amplitude.Instance.logRevenue(dollarConversion);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Always adds a "panel" dimension. It sends the event to Facebook when initialized, to
    /// Amplitude when asked (also gated on Facebook init), and to GameAnalytics as a design event.
    /// The design event name joins the trimmed event name with one part per dimension, separated by
    /// ":".
    /// </summary>
    public static void LogAppEvent(string eventName, string category, float? value = null, Dictionary<string, object> dimensions = null, bool LogToAmplitude = false)
    {
        try
        {
            if (dimensions == null)
                dimensions = new Dictionary<string, object>();
            dimensions["panel"] = ConfigManager.Instance.CurrentPanel;
            try
            {
                if (FB.IsInitialized)
                    FB.LogAppEvent(eventName, value, dimensions);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(ex.Message);
            }

            if (LogToAmplitude)
            {
                try
                {
                    if (FB.IsInitialized)
                        Amplitude.Instance.logEvent(eventName, dimensions);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(ex.Message);
                }
            }

            var name = trim16(eventName);
            String specificCategory = null;
            foreach (var dim in dimensions)
            {
                string combineString;
                // Keys in labelsToIgnore contribute only their value. Other keys contribute
                // "key-value", for example "double-True".
                if (labelsToIgnore.Contains(dim.Key))
                {
                    combineString = dim.Value.ToString();
                    specificCategory = combineString;
                }
                else
                {
                    combineString = dim.Key + "-" + dim.Value.ToString();
                }

                if (specificCategory == null && dim.Key != "panel")
                {
                    specificCategory = combineString;
                }
                name = name + ":" + trim16(combineString);
            }

            // The design event is sent only while an instance exists.
            if (_intance != null)
            {
                try
                {
                    if (value.HasValue)
                        GameAnalytics.NewDesignEvent(name, value.Value);
                    else
                        GameAnalytics.NewDesignEvent(name);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Dimension keys whose value alone is used in the design event name.
    /// </summary>
    static HashSet<string> labelsToIgnore = new HashSet<string>(new[] { "placement", "bonus" });

    /// <summary>
    /// Cuts each design event name part to its first 16 characters.
    /// </summary>
    static string trim16(string eventName)
    {
        if (eventName.Length <= 16)
            return eventName;
        return eventName.Substring(0, 16);
    }
}
