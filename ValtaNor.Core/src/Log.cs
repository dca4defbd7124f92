using System;
using System.Text.RegularExpressions;

namespace ValtaNor.Core
{
    /// <summary>
    /// A static logging front end that forwards each call to the settable Logger and drops messages
    /// while it is null. CreateLogTag builds short per-type tags meant to fit within 23 characters.
    /// </summary>
    public static class Log
    {
        private const int AndroidLogTagMaxLength = 23;
        static Regex LogTagRegex = new Regex("(\\w)(\\w*)\\.");

        public static ILogger Logger { get; set; }

        public static string CreateLogTag(Type type)
        {
            // Each namespace segment shrinks to its first character, e.g.
            // "ValtaNor.Core.FacebookClient" becomes "V.C.FacebookClient".
            var tag = LogTagRegex.Replace(type.FullName, "$1.");
            if (tag.Length > AndroidLogTagMaxLength)
            {
                var name = type.Name;
                // Drops only the lowercase ASCII letters, so "FacebookClient" becomes "FC", and
                // the shortened tag replaces the type name wherever it appears in the tag.
                var initials = Regex.Replace(name, "[a-z]", string.Empty);
                tag = tag.Replace(name, initials);

                if (tag.Length > AndroidLogTagMaxLength)
                {
                    // If the tag is still longer than 23 characters, the initials alone become the
                    // tag, and they can themselves exceed the limit.
                    tag = initials;
                }
            }
            return tag;
        }

        public static void Debug(string component, string message)
        {
            Logger?.Debug(component, message);
        }

        public static void Info(string component, string message)
        {
            Logger?.Info(component, message);
        }

        public static void Warn(string component, string message)
        {
            Logger?.Warn(component, message);
        }

        public static void Error(string component, string message)
        {
            Logger?.Error(component, message);
        }
    }
}
