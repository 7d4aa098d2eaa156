/*
 * Abstract base for notifications that holds a static Instance, a string-keyed dictionary of
 * DataCointainer entries and counters, and leaves creation and per-phone cleanup to subclasses.
 */
using System.Collections.Generic;
using Gem.SQLite.BL;

namespace Gem.Core
{
    public abstract class NotificationUtils
    {
        public string Sender { get; set; }
        public static NotificationUtils Instance;
        public int lastId = 0;
        public Dictionary<string, DataCointainer> notifications;

        public NotificationUtils()
        {
        }
       
        public abstract int CreateInfoNotification(Message message, string owner, string name);

        public abstract void CleanNotificationByPnone(string phone);

        public virtual void CleanNotifications()
        {
            // Nothing here creates notifications, so a subclass must assign it before this runs.
            notifications.Clear();
        }

        public int timeout = 10;
    }
}
