/*
 * Groups a notification id, a count and a time into one plain record with public mutable fields.
 */
using System;

namespace Gem.Core
{
    public class DataCointainer
    {
        public DateTime Time;
        public int NotificationId;
        public int Count;

        public DataCointainer(int notificationId, int count, DateTime time)
        {
            NotificationId = notificationId;
            Time = time;
            Count = count;
        }
    }
}
