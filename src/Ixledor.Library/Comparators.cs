using System;

namespace Ixledor.Library
{
    public static class Comparators
    {
        /// <summary>
        /// Whether two interface ids are the same, ignoring case and surrounding braces, so that
        /// "{AB12...}" equals "ab12...".
        /// </summary>
        public static bool CompareGuidStrings(string a, string b)
        {
            return string.Equals(a.Trim('{', '}'), b.Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
