// Stand-in for Unity.Notifications.iOS (Mobile Notifications package, iOS side), written from the game's calls.
// The notification centre keeps the scheduled notifications in a list; nothing is shown and none is delivered.
using System;
using System.Collections.Generic;

namespace Unity.Notifications.iOS
{
    public interface iOSNotificationTrigger { }

    public struct iOSNotificationTimeIntervalTrigger : iOSNotificationTrigger
    {
        public TimeSpan TimeInterval { get; set; }
        public bool Repeats { get; set; }
    }

    public class iOSNotification
    {
        public iOSNotification(string identifier) { Identifier = identifier; }

        public string Identifier { get; }
        public string Title { get; set; }
        public string Body { get; set; }
        public iOSNotificationTrigger Trigger { get; set; }
    }

    public static class iOSNotificationCenter
    {
        private static readonly List<iOSNotification> scheduled = new List<iOSNotification>();

        public static void ScheduleNotification(iOSNotification notification)
        {
            lock (scheduled) scheduled.Add(notification);
        }

        public static void RemoveScheduledNotification(string identifier)
        {
            lock (scheduled) scheduled.RemoveAll(n => n.Identifier == identifier);
        }

        public static void RemoveAllScheduledNotifications()
        {
            lock (scheduled) scheduled.Clear();
        }

        // Nothing is ever delivered here.
        public static void RemoveDeliveredNotification(string identifier) { }
    }
}
