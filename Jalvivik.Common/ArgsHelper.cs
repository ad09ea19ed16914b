using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalvivik.Common
{
    /// <summary>
    /// Command-line switches. The arguments are a string[] (or any IEnumerable&lt;string&gt;) or
    /// one command-line string. A switch matches a token equal to it, ignoring case and one leading
    /// '/' or '-'; a switch that ends in '=' matches a token starting with it and carries its value
    /// in that token, any other switch has its value in the next token.
    /// </summary>
    public class ArgsHelper
    {
        /// <summary>
        /// A string is split as a command line, and any other sequence of strings is copied with
        /// null entries dropped. Every other type gives an empty list.
        /// </summary>
        protected static List<string> ToList<T>(T args)
        {
            if (args is string line)
            {
                return Split(line);
            }

            if (args is IEnumerable<string> list)
            {
                return list.Where(a => a != null).ToList();
            }

            return new List<string>();
        }

        /// <summary>
        /// Quote characters only switch quoting on and off and are dropped, so whitespace inside
        /// quotes stays in the token. For example, x "a b" gives "x" and "a b", and a"b c"d gives
        /// the single token "ab cd".
        /// </summary>
        private static List<string> Split(string line)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            bool any = false;
            foreach (char c in line ?? string.Empty)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    // A quote marks a token as started, so "" on its own yields an empty token
                    // rather than nothing.
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                        any = false;
                    }
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }

            if (any)
            {
                tokens.Add(current.ToString());
            }

            return tokens;
        }

        private static string Join(IEnumerable<string> tokens)
        {
            // Tokens that contain whitespace are wrapped in quotes so that Split reads each of
            // them back as one token.
            return string.Join(" ", tokens.Select(t => t.Any(char.IsWhiteSpace) ? "\"" + t + "\"" : t));
        }

        private static bool IsMatch(string token, string arg)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(arg))
            {
                return false;
            }

            // The prefix form ignores no leading '/' or '-': "key=" matches "key=5" but not
            // "/key=5".
            if (arg.EndsWith("="))
            {
                return token.StartsWith(arg, StringComparison.OrdinalIgnoreCase);
            }

            // At most one leading '/' or '-' is ignored: "/Silent" and "-silent" match "silent",
            // but "--silent" does not.
            return token.Equals(arg, StringComparison.OrdinalIgnoreCase) ||
                   ((token[0] == '/' || token[0] == '-') && token.Substring(1).Equals(arg, StringComparison.OrdinalIgnoreCase));
        }

        protected static bool _Contains<T>(T args, string arg)
        {
            return ToList(args).Any(t => IsMatch(t, arg));
        }

        /// <summary>The switch's value; null when the switch or its value is missing.</summary>
        protected static string _GetArgValue<T>(T args, string arg)
        {
            List<string> tokens = ToList(args);
            // Only the first matching token counts.
            int at = tokens.FindIndex(t => IsMatch(t, arg));
            if (at < 0)
            {
                return null;
            }

            if (arg.EndsWith("="))
            {
                // With "key=", the token "key=5" gives "5", and "key=" on its own gives an empty
                // string, not null.
                return tokens[at].Substring(arg.Length);
            }

            // The next token is taken as the value even when it is itself a switch.
            return at + 1 < tokens.Count ? tokens[at + 1] : null;
        }

        /// <summary>
        /// defaultValue is used only for null, so an empty "key=" value comes back as an empty
        /// string.
        /// </summary>
        public static string GetStringArgValue<T>(T args, string arg, string defaultValue)
        {
            return _GetArgValue(args, arg) ?? defaultValue;
        }

        /// <summary>
        /// The arguments with every token of the switch replaced by newArg, or removed when newArg
        /// is null; of the same kind (string or string[]) as given.
        /// </summary>
        public static T ReplaceArg<T>(T args, string arg, string newArg)
        {
            // Every matching token is replaced, not only the first. A value held in the following
            // token stays in place.
            List<string> tokens = ToList(args).SelectMany(t => IsMatch(t, arg)
                ? (newArg == null ? Enumerable.Empty<string>() : new[] { newArg })
                : new[] { t }).ToList();
            // T must be string or a type that string[] can be cast to. Any other T, such as
            // List<string>, makes the cast throw InvalidCastException.
            object result = typeof(T) == typeof(string) ? (object)Join(tokens) : tokens.ToArray();
            return (T)result;
        }

        /// <summary>A command-line string in normal form: one space between tokens, tokens with spaces quoted.</summary>
        public static string ProcessArgs(string args)
        {
            // For example, '  a   "b c"  ' becomes 'a "b c"'.
            return Join(Split(args));
        }
    }
}
