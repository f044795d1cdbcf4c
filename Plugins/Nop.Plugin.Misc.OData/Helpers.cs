using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Nop.Plugin.Misc.OData
{
    /// <summary>
    /// Shared helpers for OData request handling.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Extracts the key (Id column value) from either Edm request or normal web request.
        /// </summary>
        /// <param name="uri">Uri to extract the key from.</param>
        /// <returns>An id.</returns>
        public static int GetKeyFromUri(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            // LastOrDefault returns null for a URI without segments, and Regex.Match then throws
            // ArgumentNullException.
            string lastSegment = uri.Segments.LastOrDefault();

            // Iff this is an Edm request, then the last segment will look like "Customers(10248)", else "10248"
            var match = Regex.Match(lastSegment, @"\((\w+)\)");
            // For "Customers(10248)" the group yields "10248"; otherwise the whole segment, e.g.
            // "10248", is used.
            string id = match.Success ? match.Groups[1].Value : lastSegment;

            // Throws FormatException for a non-numeric key and OverflowException past Int32 range.
            return int.Parse(id);
        }
    }
}
