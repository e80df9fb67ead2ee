using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Assets;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// A fresh launch of the game in its own data folder, played through the host's scene and
/// player loop. Fails the test when the game logged an exception.
/// </summary>
public abstract class Play : IDisposable
{
    readonly StringWriter _log = new StringWriter();
    readonly StringWriter _errors = new StringWriter();
    readonly TextWriter _out = Console.Out;
    readonly TextWriter _err = Console.Error;
    protected readonly string Data = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString());
    protected HostScene Host;

    protected Play()
    {
        Directory.CreateDirectory(Data);
        Application.persistentDataPath = Data;
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
        LocalNotification.Notifications.Clear();
        Console.SetOut(_log);
        Console.SetError(_errors);
    }

    protected GameScript Game
    {
        get { return Host.Game; }
    }

    protected string Log
    {
        get { return _log.ToString(); }
    }

    /// <summary>
    /// Launches the game as a new process would: static state back to its start.
    /// </summary>
    protected void Launch(float seconds = 0.1f)
    {
        GameScript.CurrentBalance = default;
        GameScript.CurrentXP = default;
        GameScript.MultiplyerOn = GameScript.EventOn = GameScript.NextIsBonus = false;
        Time.timeScale = 1;
        Host = new HostScene();
        Host.Run(seconds);
    }

    protected void Run(float seconds)
    {
        Host.Run(seconds);
    }

    /// <summary>
    /// Runs a frame in which the game's once-a-second polls of ads and buttons are due: they
    /// go by the wall clock, which frames run faster than.
    /// </summary>
    protected void Poll()
    {
        SetField(Game, "_lastAdCheck", default(DateTime));
        SetField(Game, "_lastUnlockAdsCheck", default(DateTime));
        Run(0.01f);
    }

    /// <summary>
    /// Lets a frame show the next line's unlock button, then clicks it.
    /// </summary>
    protected void UnlockNext()
    {
        Run(0.1f);
        Tap("UnlockNextLevel");
    }

    protected void Command(string line)
    {
        Assert.True(Host.Execute("console " + line));
    }

    protected void Tap(string method)
    {
        Assert.True(Host.Tap(method), "no active button for " + method);
    }

    /// <summary>
    /// Clicks the button of a purchase and returns the product id that the game asked the store for.
    /// </summary>
    protected string RequestedProduct(string method)
    {
        Tap(method);
        var requests = Regex.Matches(Log, @"^Purchase (\S+)", RegexOptions.Multiline);
        Assert.NotEmpty(requests);
        return requests[requests.Count - 1].Groups[1].Value;
    }

    protected static double Balance
    {
        get { return GameScript.CurrentBalance.Ratio((HugeNumber)1d); }
    }

    protected static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    protected static void SetField(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    protected JObject Save
    {
        get { return JObject.Parse(File.ReadAllText(Path.Combine(Data, "save.json"))); }
    }

    protected string Popup
    {
        get { return Game.PopupLayer.activeSelf ? Game.PopupText.text : null; }
    }

    protected static int Level(LevelScript line, string kind)
    {
        return (int)JObject.FromObject(line.GetSaveData())[kind + "Level"];
    }

    public void Dispose()
    {
        Console.SetOut(_out);
        Console.SetError(_err);
        Directory.Delete(Data, true);
        Assert.Equal(string.Empty, _errors.ToString());
    }
}
