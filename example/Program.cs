// The host's start: builds the scene, runs frames in real time and takes the player's typed
// commands from standard input, one a line. End of input quits.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Application.persistentDataPath = Environment.GetEnvironmentVariable("GAME_DATA") ?? Path.Combine(Environment.CurrentDirectory, "save");
        Directory.CreateDirectory(Application.persistentDataPath);
        var host = new HostScene { RealTime = true };
        while (!GameScript.IsSaveLoaded)
            host.Frame();
        host.Frame();
        Console.Write(host.ScreenText());

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!commands.IsCompleted)
        {
            if (!commands.TryTake(out var command))
                host.Frame();
            else if (!host.Execute(command))
                break;
        }
        // Leaving the app pauses it, which saves the game.
        PlayerLoop.SendMessage("OnApplicationPause", true);
    }
}
