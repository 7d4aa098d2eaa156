/*
 * Text and time helpers, leaving message display and the GMT offset to subclasses; times are
 * milliseconds since the UTC Unix epoch.
 */
using System;

namespace Gem.Core
{
    public abstract class TextAndDateUtils
    {
        public string NormilezeAvatarImageUrl(string url)
        {
            // Keeps URLs that start with https; any other value, null included, gets
            // ServiceBaseUrl prepended.
            return (url != null && url.StartsWith("https")) ?url:Constants.ServiceBaseUrl+url;
        }

        public string[] GetAnimatedSmiles(string input)
        {
            // "a)(b" becomes "a);(b", then splits into "a)" and "(b".
            return input.Replace(")(",");(").Split(';');
        }
		
        public abstract double GetGMT();

        public DateTime FromUnixTime(long unixTimeMillis)
        {
            return _epoch.AddMilliseconds(unixTimeMillis);
        }

        public abstract void ShowMessage(string message);

        public long CurrentTimeMillis()
        {
            return (long)(DateTime.UtcNow - _epoch).TotalMilliseconds;
        }

        protected TextAndDateUtils()
        {
        }

        static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    }
}
