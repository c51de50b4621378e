/*
 * Extension methods that test one key of a property dictionary against a set of allowed values,
 * one exact value, or a prefix.
 */
using System.Collections.Generic;
using System.Linq;

namespace BRIVABEX.Installer.Engine
{
    /// <summary>
    /// Matching helpers for device properties; a missing key matches nothing.
    /// </summary>
    public static class PropertyExtensions
    {
        /// <summary>
        /// Matching is exact and case-sensitive through Contains. For example, with values "a" and
        /// "b", a stored "b" matches and a stored "B" does not.
        /// </summary>
        public static bool MatchesKeyValues(this IDictionary<string, string> properties, string key, params string[] values)
        {
            string value;
            return properties.TryGetValue(key, out value) && values.Contains(value);
        }

        public static bool PropertyEquals(this IDictionary<string, string> properties, string key, string value)
        {
            return properties.MatchesKeyValues(key, value);
        }

        public static bool PropertyStartsWith(this IDictionary<string, string> properties, string key, string prefix)
        {
            string value;
            // StartsWith here uses the current culture's comparison, not an ordinal one.
            return properties.TryGetValue(key, out value) && value.StartsWith(prefix);
        }
    }
}
