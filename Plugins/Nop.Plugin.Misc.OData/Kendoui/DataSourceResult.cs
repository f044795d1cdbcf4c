using System.Collections;
using System.Collections.Generic;

namespace Nop.Plugin.Misc.OData.Kendoui
{
    /// <summary>
    /// JSON shape read by the grid. Total counts all rows, not only those in Data. Errors carries a
    /// message when an insert is rejected.
    /// </summary>
    public class DataSourceResult
    {
        public object ExtraData { get; set; }
        /// <summary>
        /// Gets or sets the result data
        /// </summary>
        public IEnumerable Data { get; set; }
        /// <summary>
        /// Gets or sets the result errors
        /// </summary>
        public object Errors { get; set; }
        /// <summary>
        /// Gets or sets the result total
        /// </summary>
        public int Total { get; set; }
    }
}
