using System;

namespace Nop.Plugin.Misc.OData.Utilities
{
    /// <summary>
    /// Compares strings ordinally, ignoring case; two nulls count as equal, and null against a
    /// string does not.
    /// </summary>
    public static class Extensions
    {
        public static bool IsCaseInsensitiveEqual(this string value, string comparing)
        {
            return String.Compare(value, comparing, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
