using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Globalization;
using System.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    /// <summary>
    /// String extensions.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Check if string is null or empty.
        /// </summary>
        /// <param name = "s">String to check.</param>
        /// <returns>True if null or empty.</returns>
        public static bool IsNullOrEmpty(this string s)
        {
            if (s != null) s = s.Trim();
            return string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Check if string is null, empty or whitespace
        /// </summary>
        /// <param name = "s">String to check.</param>
        /// <returns>True if null, empty or whitespace.</returns>
        public static bool IsNullOrWhiteSpace(this string s)
        {
            if (s != null) s = s.Trim(); 
            return string.IsNullOrWhiteSpace(s);
        }

        public static bool IsTrue(this string value)
        {
            return value == "1";
        }

        /// <summary>
        /// Splices the string into even chunks.
        /// </summary>
        /// <param name="s">Th string to slice.</param>
        /// <param name="spliceLength">Length of the spliced pieces.</param>
        /// <returns></returns>
        public static IEnumerable<string> Splice(this string s, int spliceLength)
        {
            if (s == null)
                throw new ArgumentNullException("input is null");
            if (spliceLength < 1)
                throw new ArgumentOutOfRangeException("invalid splice length: " + spliceLength.ToString());

            if (s.Length == 0)
                yield break;

            int startIndex = 0;
            const int postTranslationFactor = 0;
            int endIndex = spliceLength + postTranslationFactor;

            while (endIndex < s.Length)
            {
                yield return s.Substring(startIndex, spliceLength);
                startIndex = endIndex;
                endIndex += spliceLength;
            }

            yield return s.Substring(startIndex);
        }

        /// <summary>
        /// String parsing to type supported by IConvertible interface.
        /// Parsing uses the given culture, or the current thread culture when none is given.
        /// </summary>
        /// <typeparam name="T">A type of structure that supports IConvertible.</typeparam>
        /// <param name="s">The string to parse.</param>
        /// <param name="culture">The format provider.</param>
        /// <returns>The parsed value if string was valid, null otherwise.</returns>
        public static T? ParseTo<T>(this string s, CultureInfo culture)
        where T : struct
        {
            if (culture == null) culture = CultureInfo.CurrentCulture;
            if (culture.IsNeutralCulture) throw new ArgumentException("Neutral culture can't be used for parsing.", "culture");

            T? value = null;

            if (!string.IsNullOrEmpty(s))
            {
                if (typeof(T).IsEnum)
                {
                    if (Enum.GetNames(typeof(T)).Any((n) =>
                        n.Equals(s, StringComparison.InvariantCultureIgnoreCase)
                    ))
                    {
                        value = (T)Enum.Parse(typeof(T), s, true);
                    }
                }
                else
                {
                    IConvertible convertible = s;
                    try
                    {
                        value = (T)convertible.ToType(typeof(T), culture);
                    }
                    catch (Exception)
                    {
                        value = null;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// String parsing to type supported by IConvertible interface.
        /// Parsing uses the current thread culture.
        /// </summary>
        /// <typeparam name="T">A type of structure that supports</typeparam>
        /// <param name="s">The string to parse.</param>
        /// <returns>The parsed value if string was valid, null otherwise.</returns>
        public static T? ParseTo<T>(this string s)
        where T : struct
        {
            return ParseTo<T>(s, null);
        }

        public static object ParseTo(this string s, Type type, CultureInfo culture)
        {
            object  value = null;


            if (culture == null) culture = CultureInfo.CurrentCulture;
            if (culture.IsNeutralCulture) throw new ArgumentException("Neutral culture can't be used for parsing.", "culture");

            IConvertible convertible = s;
            try
            {
                value = convertible.ToType(type, culture);
            }
            catch (Exception)
            {
                value = null;
            }

            return value;
        }

        /// <summary>
        /// String parsing to type supported by IConvertible interface.
        /// </summary>
        /// <param name="s">The string to parse.</param>
        /// <param name="type">Parse to Type</param>
        /// <returns>Returns null if string was not in correct format</returns>
        public static object ParseTo(this string s, Type type)
        {
            return ParseTo(s, type, null);
        }

        /// <summary>
        /// Parse the string to integer using the current thread culture.
        /// </summary>
        /// <param name="s">The string to parse.</param>
        /// <returns>Integer if string was in correct format, otherwise null.</returns>
        public static int? TryToInteger(this string s)
        {
            return ParseTo<int>(s);
        }

        /// <summary>
        /// Parses the string to integer.
        /// </summary>
        /// <param name="s">The string to parse.</param>
        /// <param name="withInvariantCulture">If set to <c>true</c> then a invariant culture is used, otherwise current culture.</param>
        /// <returns>Integer if string was in correct format, otherwise null.</returns>
        public static int? TryToInteger(this string s, bool withInvariantCulture)
        {
            return s.ParseTo<int>(withInvariantCulture ? CultureInfo.InvariantCulture : null);
        }

        public static string GetResource(this string name, ResourceManager resourceManager, string prefix = "", string defaultValue = null)
        {
            var text = resourceManager.GetString(prefix + name);
            if (text.IsNullOrEmpty() && defaultValue != null)
            {
                return defaultValue;
            }
            return text;
        }
    }
}
