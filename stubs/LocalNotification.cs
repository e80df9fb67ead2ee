// Stand-in for the device's local notification plug-in, which is not rebuilt: it keeps the
// scheduled notifications by id, so they can be listed, and writes each change to the log.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class LocalNotification
{
    public class Action
    {
    }

    public class Scheduled
    {
        public string Title;
        public string Body;
        public DateTime FireTime;
        public TimeSpan? Repeat;
    }

    public static readonly Dictionary<int, Scheduled> Notifications = new Dictionary<int, Scheduled>();

    public static void SendNotification(int id, TimeSpan delay, string title, string message, Color32 bgColor, bool sound = true, bool vibrate = true, bool lights = true, string bigIcon = "", string soundName = null, string channel = "default", params Action[] actions)
    {
        Schedule(id, delay, null, title, message);
    }

    public static void SendRepeatingNotification(int id, TimeSpan delay, TimeSpan timeout, string title, string message, Color32 bgColor, bool sound = true, bool vibrate = true, bool lights = true, string bigIcon = "", string soundName = null, string channel = "default", params Action[] actions)
    {
        Schedule(id, delay, timeout, title, message);
    }

    static void Schedule(int id, TimeSpan delay, TimeSpan? repeat, string title, string message)
    {
        Notifications[id] = new Scheduled { Title = title, Body = message, FireTime = DateTime.Now + delay, Repeat = repeat };
        Debug.Log("Notification " + id + " at " + Notifications[id].FireTime + (repeat.HasValue ? " every " + repeat : "") + ": " + message);
    }

    public static void CancelNotification(int id)
    {
        if (Notifications.Remove(id))
            Debug.Log("Notification " + id + " cancelled");
    }

    /// <summary>
    /// Clears the notifications already shown: those whose time has passed and that do not
    /// repeat.
    /// </summary>
    public static void ClearNotifications()
    {
        foreach (var id in Notifications.Where(n => n.Value.Repeat == null && n.Value.FireTime <= DateTime.Now).Select(n => n.Key).ToArray())
        {
            Notifications.Remove(id);
            Debug.Log("Notification " + id + " cleared");
        }
    }
}
