/*
 * Filter values for searching products inside a bundle, with paging fields inherited from the
 * search model base.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    public class BundledProductsSearchModel : BaseSearchModel
    {
        public int BundleId { get; set; }

        public string BundleName { get; set; }

        public int ProductId { get; set; }

        public string ProductName { get; set; }
    }
}
