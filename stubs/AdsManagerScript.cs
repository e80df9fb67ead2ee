// Stand-in for the ad service, which is not rebuilt: once started, a rewarded ad is available
// while the device is online and "plays" at once, written to the log; interstitials and the
// banner are logged and the banner's state kept.
using System;
using UnityEngine;

public class AdsManagerScript : MonoBehaviour
{
    bool _started;

    public static AdsManagerScript Instance { get; private set; }

    public bool IsInRewarded { get; private set; }
    public bool BannerShown { get; private set; }
    public bool BannerStopped { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    public void initMopub()
    {
        if (!_started)
        {
            _started = true;
            BannerShown = !BannerStopped;
            Debug.Log("Ads started");
        }
    }

    public bool IsRewardedAdAvailable(string placement)
    {
        return _started && Application.internetReachability != NetworkReachability.NotReachable;
    }

    public void ShowRewarded(string placement, Action<bool> callback)
    {
        if (!IsRewardedAdAvailable(placement))
        {
            callback(false);
            return;
        }
        IsInRewarded = true;
        Debug.Log("Rewarded ad watched: " + placement);
        callback(true);
        IsInRewarded = false;
    }

    public void ShowInstertitial(string placement, Action<bool> callback, bool force)
    {
        Debug.Log("Interstitial ad: " + placement);
        callback(true);
    }

    public void ResetInterstitialCoolDown(bool value)
    {
        Debug.Log("Interstitial cooldown reset");
    }

    public void StopBanner()
    {
        BannerStopped = true;
        BannerShown = false;
        Debug.Log("Banner stopped");
    }

    public void PauseBanner()
    {
        BannerShown = false;
        Debug.Log("Banner paused");
    }

    public void ResumeBanner()
    {
        BannerShown = _started && !BannerStopped;
        Debug.Log("Banner resumed");
    }

    /// <summary>
    /// Shows the message through the game's question popup, with an "ok" button.
    /// </summary>
    public void ShowErrorPopup(string messageKey, Action<bool> callback)
    {
        GameScript.Instance.ShowQuestion(messageKey, string.Empty, "ok", null, success => callback(success));
    }
}
