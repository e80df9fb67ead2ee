/*
 * Runs one unlockable production line. While unlocked and not paused, each frame spawns an item at
 * the belt's left end once the newest item has moved one spacing away, moves every item by belt
 * speed plus its swipe push, and sells each item that reaches MachineX through Earn, which adds
 * the gain to both balance and XP. A line the camera does not see destroys its items and instead
 * earns its per-minute throughput scaled by frame time. Three levels, indexed by Speed, Frequency
 * and Gain, set belt speed, spacing, item gain and upgrade costs; Awake wires them to the buttons,
 * and LoadData and GetSaveData carry them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/// <summary>
/// One production line. Items enter at the belt's left end, ride right into the line's
/// machine and are sold there for cash and XP. Upgrades raise the belt speed, the item
/// frequency and the gain per item.
/// </summary>
public class LevelScript : MonoBehaviour
{
    const float BeltStartX = -3.5f;
    const float MachineX = 2.5f;
    const float BaseSpeed = 1f;
    const float BaseSpacing = 1.5f;
    // Each level adds 10% to the belt speed, and 10% to the item frequency.
    const float LevelStep = 0.1f;
    const int MaxLevel = 50;
    // A swipe's force turns into extra speed, which fades by half in about a third of a second.
    const float PushPerForce = 0.02f;
    const float PushDecay = 2f;
    /// <summary>
    /// Indices into _levels, UpgradeButtons and the Costs array, which must all keep this order.
    /// </summary>
    const int Speed = 0, Frequency = 1, Gain = 2;

    /// <summary>
    /// Shared by all lines, as is _lastTick, so the haptic tick is rate-limited across every line
    /// together.
    /// </summary>
    public static float TickInterval = 0.1f;
    static float _lastTick;

    public Text UnlockCostText;
    public Text UnlockLevelText;
    public Text UnlockWithAdsCostText;
    public Text AdUpgradeText;
    public Image ButtonLocked;
    public Image ButtonUnlock;
    public Image ButtonUnlockWithAds;
    public Image AdUpgradeButton;
    public List<GameObject> Processors = new List<GameObject>();
    // Speed, frequency and gain, in this order.
    public UpgradeButton[] UpgradeButtons;

    public GameObject InputPrefab;
    public HugeSequencePolynomial ItemGains;
    public HugeSequencePolynomial UpgradeSpeedCosts;
    public HugeSequencePolynomial UpgradeFrequencyCosts;
    public HugeSequencePolynomial UpgradeGainCosts;
    public int UnlockLevel;
    public bool SeenByCamera;
    public DateTime LastUpgradeWithAds;

    readonly int[] _levels = new int[3];
    readonly List<Item> _items = new List<Item>();
    bool _unlocked;
    bool _paused;
    int _layer;

    /// <summary>
    /// Push is extra speed added by Boost that decays each frame; Bonus is taken from
    /// GameScript.NextIsBonus when the item spawns.
    /// </summary>
    class Item
    {
        public GameObject Object;
        public float Push;
        public bool Bonus;
    }

    public bool CanUpgrade
    {
        get { return Enumerable.Range(0, 3).Any(CanBuy); }
    }

    public bool HasBeenUpgraded
    {
        get { return _levels.Any(l => l > 0); }
    }

    public bool IsMaxed
    {
        get { return _levels.All(l => l >= MaxLevel); }
    }

    float BeltSpeed
    {
        // Example: speed level 10 gives 1 * (1 + 10 * 0.1) = 2 units per second.
        get { return BaseSpeed * (1 + _levels[Speed] * LevelStep); }
    }

    float ItemSpacing
    {
        // Example: frequency level 10 gives 1.5 / 2 = 0.75, so items arrive twice as often.
        get { return BaseSpacing / (1 + _levels[Frequency] * LevelStep); }
    }

    HugeSequencePolynomial[] Costs
    {
        // Builds a new array on each read, in Speed, Frequency, Gain order.
        get { return new[] { UpgradeSpeedCosts, UpgradeFrequencyCosts, UpgradeGainCosts }; }
    }

    void Awake()
    {
        // UpgradeButtons must hold three buttons in index order; each press calls the matching
        // upgrade.
        UpgradeButtons[Speed].Buy = NexSpeedLevel;
        UpgradeButtons[Frequency].Buy = NexFrequencyLevel;
        UpgradeButtons[Gain].Buy = NexGainLevel;
        // Lines start locked, with only the locked image shown and the upgrade buttons hidden,
        // until Unlock runs.
        ShowLocked(true);
        AdUpgradeButton.gameObject.SetActive(false);
    }

    void ShowLocked(bool locked)
    {
        ButtonLocked.gameObject.SetActive(locked);
        ButtonUnlock.gameObject.SetActive(false);
        ButtonUnlockWithAds.gameObject.SetActive(false);
        foreach (var button in UpgradeButtons)
            button.gameObject.SetActive(!locked);
    }

    public void Unlock()
    {
        _unlocked = true;
        ShowLocked(false);
    }

    public void SetProcessor(int index)
    {
        for (int i = 0; i < Processors.Count; i++)
            Processors[i].SetActive(i == index);
    }

    public void SetLayer(int index)
    {
        // Only items spawned after this call get the new layer; items already on the belt keep
        // theirs.
        _layer = index + 5;
    }

    public void SetPaused(bool paused)
    {
        _paused = paused;
    }

    void Update()
    {
        // A locked or paused line neither moves items nor earns, and its items stay where they
        // are.
        if (!_unlocked || _paused)
            return;

        float dt = Time.deltaTime;
        // Out of sight nothing is shown: the line earns its nominal output over time.
        if (!SeenByCamera)
        {
            ClearObjects();
            // Throughput is per minute, hence dt / 60: a 0.02 s frame earns 1/3000 of a minute's
            // output.
            Earn(CurrentOfflineThroughput() * (HugeNumber)(dt / 60.0));
            return;
        }

        // The newest item is the last in the list. With spacing 1.5, a spawn happens once it
        // reaches x = -2.0. At most one item spawns per frame, so a long frame can leave a wider
        // gap.
        if (_items.Count == 0 || _items[_items.Count - 1].Object.transform.localPosition.x >= BeltStartX + ItemSpacing)
            Spawn();

        // Iterates over a copy because Sell removes items from _items during the loop.
        foreach (var item in _items.ToArray())
        {
            var position = item.Object.transform.localPosition;
            position.x += (BeltSpeed + item.Push) * dt;
            item.Object.transform.localPosition = position;
            // Example: at dt = 0.02 the push is multiplied by 0.96. The clamp at 0 stops a frame
            // of 0.5 s or more from reversing the push's sign.
            item.Push *= Math.Max(0, 1 - PushDecay * dt);
            // Tested after the move, so an item is sold on the frame it reaches the machine.
            if (position.x >= MachineX)
                Sell(item);
        }
    }

    void Spawn()
    {
        var item = new Item { Object = Instantiate(GameScript.EventOn ? GameScript.Instance.EventTransformable : InputPrefab), Bonus = GameScript.NextIsBonus };
        // Reset here so only one spawned item carries the bonus flag.
        GameScript.NextIsBonus = false;
        item.Object.layer = _layer;
        // The parent is set before localPosition, so the start position is relative to the line.
        item.Object.transform.parent = transform;
        item.Object.transform.localPosition = new Vector3(BeltStartX, 0, 0);
        _items.Add(item);
    }

    void Sell(Item item)
    {
        _items.Remove(item);
        Destroy(item.Object);
        Earn(ItemGains.GetValue(_levels[Gain]));
        // Uses unscaled time, so the tick rate does not change with the time scale.
        if (Time.unscaledTime - _lastTick >= TickInterval)
        {
            _lastTick = Time.unscaledTime;
            GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.SelectionChange);
        }
        if (item.Bonus)
            GameScript.Instance.ShowBonusButton(PickBonus());
    }

    static void Earn(HugeNumber gain)
    {
        // The multiplier applies equally to the balance and the XP gain.
        if (GameScript.MultiplyerOn)
            gain *= (HugeNumber)ConfigManager.Panel.gainMultiplierFactor;
        GameScript.CurrentBalance += gain;
        GameScript.CurrentXP += gain;
    }

    /// <summary>
    /// A bonus at random among those that can run now.
    /// </summary>
    static string PickBonus()
    {
        var game = GameScript.Instance;
        var kinds = new List<string> { "cashBonus", "frenzyBonus" };
        if (DateTime.UtcNow >= game.LastMushroomFinish)
            kinds.Add("speedBonus");
        if (DateTime.UtcNow >= game.LastPowerswipeFinish)
            kinds.Add("powerBonus");
        if (ConfigManager.Panel.eventIsActive && ConfigManager.Panel.eventIsPowerItem && !GameScript.EventOn)
            kinds.Add("eventBonus");
        // Random.Range on ints excludes the upper bound, so each listed bonus is equally likely;
        // cash and frenzy are always candidates.
        return kinds[Random.Range(0, kinds.Count)];
    }

    /// <summary>
    /// Pushes the items from fromX rightward.
    /// </summary>
    public void Boost(float force, float fromX)
    {
        foreach (var item in _items)
        {
            // Compares world-space x with fromX, while the belt moves items in local space.
            if (item.Object.transform.position.x >= fromX)
                item.Push += force * PushPerForce;
        }
    }

    public void ClearObjects()
    {
        foreach (var item in _items)
            Destroy(item.Object);
        _items.Clear();
    }

    /// <summary>
    /// Output per minute at the current levels.
    /// </summary>
    public HugeNumber CurrentOfflineThroughput()
    {
        // Items per second are BeltSpeed / ItemSpacing: at level 0 that is 1 / 1.5, or 40 items a
        // minute, times the gain at the current gain level. Push and the gain multiplier are not
        // included.
        return ItemGains.GetValue(_levels[Gain]) * (HugeNumber)(60.0 * BeltSpeed / ItemSpacing);
    }

    public HugeNumber CurrentNominalThroughput(double minutes)
    {
        return CurrentOfflineThroughput() * (HugeNumber)minutes;
    }

    bool CanBuy(int kind)
    {
        // The cost at the current level is the price of the next level; locked and maxed kinds
        // cannot be bought.
        return _unlocked && _levels[kind] < MaxLevel && GameScript.CurrentBalance >= Costs[kind].GetValue(_levels[kind]);
    }

    bool Upgrade(int kind)
    {
        if (!CanBuy(kind))
            return false;
        // The price is deducted before the level rises, so it is the price of the current level.
        GameScript.CurrentBalance -= Costs[kind].GetValue(_levels[kind]);
        _levels[kind]++;
        // Saves after every purchase, including each repeat while a button is held.
        GameScript.Instance.SaveGame();
        return true;
    }

    public bool NexSpeedLevel()
    {
        return Upgrade(Speed);
    }

    public bool NexFrequencyLevel()
    {
        return Upgrade(Frequency);
    }

    public bool NexGainLevel()
    {
        return Upgrade(Gain);
    }

    /// <summary>
    /// Takes its parameters in gain, frequency, speed order, the reverse of the index order.
    /// </summary>
    public void SetLevel(int gain, int frequency, int speed)
    {
        _levels[Gain] = gain;
        _levels[Frequency] = frequency;
        _levels[Speed] = speed;
    }

    /// <summary>
    /// The ad upgrade button: after the ad, one free level of the cheapest upgrade.
    /// </summary>
    public void UpgradeWithAds()
    {
        // The cheapest kind is picked when the callback runs. Because the comparison is strict,
        // the earlier kind wins a tie. The level is free: nothing is deducted. If all kinds are
        // maxed, or the ad fails, nothing changes.
        AdsManagerScript.Instance.ShowRewarded("Upgrade", (success) =>
        {
            int cheapest = -1;
            for (int kind = 0; kind < 3; kind++)
            {
                if (_levels[kind] < MaxLevel && (cheapest < 0 || Costs[kind].GetValue(_levels[kind]) < Costs[cheapest].GetValue(_levels[cheapest])))
                    cheapest = kind;
            }
            if (success && cheapest >= 0)
            {
                _levels[cheapest]++;
                LastUpgradeWithAds = DateTime.UtcNow;
                GameScript.Instance.SaveGame();
            }
        });
    }

    public void UpdateButtons()
    {
        for (int kind = 0; kind < 3; kind++)
            UpgradeButtons[kind].Show(_levels[kind], Costs[kind].GetValue(_levels[kind]), _levels[kind] >= MaxLevel, CanBuy(kind));
    }

    public FactorySaveData GetSaveData()
    {
        return new FactorySaveData { speedLevel = _levels[Speed], frequencyLevel = _levels[Frequency], gainLevel = _levels[Gain], lastUpgradeWithAds = LastUpgradeWithAds };
    }

    public void LoadData(FactorySaveData data)
    {
        SetLevel(data.gainLevel, data.frequencyLevel, data.speedLevel);
        LastUpgradeWithAds = data.lastUpgradeWithAds;
    }
}
