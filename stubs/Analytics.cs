// Stand-ins for the analytics SDKs (GameAnalytics, Facebook, Amplitude, Google Analytics),
// which are not rebuilt: each event is written to the log with its name and values.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GameAnalyticsSDK
{
    public enum GAProgressionStatus
    {
        Undefined,
        Start,
        Complete,
        Fail
    }

    public static class GameAnalytics
    {
        public static void NewDesignEvent(string eventName)
        {
            Debug.Log("GameAnalytics design " + eventName);
        }

        public static void NewDesignEvent(string eventName, float eventValue)
        {
            Debug.Log("GameAnalytics design " + eventName + " = " + eventValue);
        }

        public static void NewProgressionEvent(GAProgressionStatus progressionStatus, string progression01, string progression02)
        {
            Debug.Log("GameAnalytics progression " + progressionStatus + " " + progression01 + ":" + progression02);
        }
    }
}

namespace Facebook.Unity
{
    public static class FB
    {
        /// <summary>
        /// The app's start-up initialises the SDK before the game runs.
        /// </summary>
        public static bool IsInitialized
        {
            // Always true in this stub, unlike the Facebook SDK, where it is true only after
            // FB.Init has finished.
            get { return true; }
        }

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
        {
            Debug.Log("Facebook event " + logEvent + " " + valueToSum + " " + Analytics.Format(parameters));
        }

        public static void LogPurchase(float logPurchase, string currency = null, Dictionary<string, object> parameters = null)
        {
            Debug.Log("Facebook purchase " + logPurchase + " " + currency + " " + Analytics.Format(parameters));
        }
    }
}

public class Amplitude
{
    public static Amplitude Instance { get; } = new Amplitude();

    public void logEvent(string eventName, IDictionary<string, object> eventProperties)
    {
        Debug.Log("Amplitude event " + eventName + " " + Analytics.Format(eventProperties));
    }

    public void logRevenue(double amount)
    {
        Debug.Log("Amplitude revenue " + amount);
    }
}

public class GoogleAnalyticsV4 : MonoBehaviour
{
}

static class Analytics
{
    internal static string Format(IEnumerable<KeyValuePair<string, object>> values)
    {
        return values == null ? string.Empty : string.Join(", ", values.Select(v => v.Key + "=" + v.Value));
    }
}
