/*
 * Holds paging input bound from grid posts. Page is 1-based and defaults to 1, and PageSize
 * defaults to 10.
 */
namespace Nop.Plugin.Misc.OData.Kendoui
{
    public class DataSourceRequest
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public DataSourceRequest()
        {
            this.Page = 1;
            this.PageSize = 10;
        }

        public int Page { get; set; }

        public int PageSize { get; set; }
    }
}
