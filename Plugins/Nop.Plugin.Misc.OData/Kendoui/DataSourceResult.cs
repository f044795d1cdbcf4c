using System.Collections;
using System.Collections.Generic;

namespace Nop.Plugin.Misc.OData.Kendoui
{
    public class DataSourceResult
    {
        public object ExtraData { get; set; }
        //
        // Summary:
        //     Gets or sets the result DataSourceResult.Data.
        //
        // Value:
        //     The result DataSourceResult.Data.
        public IEnumerable Data { get; set; }
        //
        // Summary:
        //     Gets or sets the result DataSourceResult.Errors.
        //
        // Value:
        //     The result DataSourceResult.Errors.
        public object Errors { get; set; }
        //
        // Summary:
        //     Gets or sets the result DataSourceResult.Total.
        //
        // Value:
        //     The result DataSourceResult.Total.
        public int Total { get; set; }
    }
}
