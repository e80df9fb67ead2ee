using System;
using Assets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The button of one upgrade of one line. Pressing it buys once; held, it keeps buying every
/// tenth of a second, one level more per repeat for each second it has been held.
/// </summary>
public class UpgradeButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    const float RepeatDelay = 0.4f;
    const float RepeatInterval = 0.1f;

    static UpgradeButton _held;
    static float _heldSince;
    static float _nextRepeat;

    public Text LevelText;
    public Text CostText;
    // The purchase, set by the line that owns the button.
    public Func<bool> Buy;

    public void OnPointerDown(PointerEventData eventData)
    {
        Buy();
        _held = this;
        _heldSince = Time.unscaledTime;
        _nextRepeat = _heldSince + RepeatDelay;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (_held == this)
            _held = null;
    }

    public static void UpdateBigIncrements()
    {
        if (_held == null || Time.unscaledTime < _nextRepeat)
            return;
        _nextRepeat = Time.unscaledTime + RepeatInterval;
        for (int steps = 1 + (int)(Time.unscaledTime - _heldSince); steps > 0; steps--)
        {
            if (!_held.Buy())
                break;
        }
    }

    /// <summary>
    /// Shows the level and the cost, greyed when the upgrade can't be bought.
    /// </summary>
    public void Show(int level, HugeNumber cost, bool maxed, bool canBuy)
    {
        LevelText.SetLocText("lvlformat", (level + 1).ToString());
        if (maxed)
            CostText.SetLocText("max");
        else
            CostText.text = "$" + cost.ToString();
        GetComponent<Image>().color = canBuy ? Color.white : new Color(0.61f, 0.61f, 0.61f);
    }
}
