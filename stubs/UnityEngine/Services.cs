// Stand-in for the Unity engine, which is not rebuilt here: time, screen, input, application,
// log and the global render and physics settings that the game's scripts call. The host
// (example/) sets the pointer, the data folder and the network state.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }

        internal static void Advance(float unscaledSeconds)
        {
            unscaledDeltaTime = unscaledSeconds;
            unscaledTime += unscaledSeconds;
            deltaTime = unscaledSeconds * timeScale;
        }
    }

    /// <summary>
    /// A phone held upright.
    /// </summary>
    public static class Screen
    {
        public static int width
        {
            get { return 1080; }
        }

        public static int height
        {
            get { return 1920; }
        }

        public static float dpi
        {
            get { return 420; }
        }
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    public static class Input
    {
        static bool _mouseDown;

        public static Vector3 mousePosition { get; set; }
        public static Touch[] touches { get; } = new Touch[0];
        public static bool multiTouchEnabled { get; set; } = true;

        public static bool GetMouseButton(int button)
        {
            return button == 0 && _mouseDown;
        }

        /// <summary>
        /// The host presses or releases the pointer.
        /// </summary>
        public static void SetMouseButton(bool down)
        {
            _mouseDown = down;
        }
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; }
        public static string version { get; } = "1.0";
        public static int targetFrameRate { get; set; } = 60;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
        }

        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL " + url);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    public static class Shader
    {
        internal static readonly Dictionary<string, float> GlobalFloats = new Dictionary<string, float>();

        public static void SetGlobalFloat(string name, float value)
        {
            GlobalFloats[name] = value;
        }
    }

    public static class Physics2D
    {
        static readonly HashSet<(int, int)> _ignored = new HashSet<(int, int)>();

        public static void IgnoreLayerCollision(int layer1, int layer2)
        {
            _ignored.Add((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));
        }
    }
}
