/*
 * Holds shared values used across the core: message-type names, an avatar base URL, an
 * authorization error marker and jabber-related strings.
 */
using Gem.Core;

namespace Gem.Core
{
    public static class Constants
    {
        public const string chat = "chat";
        public const string chathistory = "chathistory";
        public const string groupchat = "groupchat";
        public const string groupchathistory = "groupchathistory";
        public const string subject = "subject";
        public const string composing = "composing";
		/// <summary>
		/// These are static fields rather than const, so they can be changed at run time;
		/// InsightsMode starts as true.
		/// </summary>
		public static bool InsightsMode = true;
		public static string ServiceBaseUrl = "http://avatarhost.example/Content/Avatars/";
        public static string NotAutorized = "not-authorized";
        public static string JabberPrefix = "@gemjabber";
        public static string Spam = "gemjabber";
    }
}
