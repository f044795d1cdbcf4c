using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// One bundle as the storefront shows it: the base product, the other products and the discount
    /// </summary>
    public class BundleOverviewModel : BaseNopModel
    {
        public BundleOverviewModel()
        {
            BaseProduct = new ProductOverview();
            ReferenceProducts = new List<ProductOverview>();
        }

        public int BundleId { get; set; }

        public string BundleName { get; set; }

        /// <summary>
        /// The discount as a number: an amount in the working currency, or a percentage
        /// </summary>
        public decimal BundleDiscountAmount { get; set; }

        /// <summary>
        /// The discount as shown: a formatted amount, or the percentage with "%"
        /// </summary>
        public string DiscountAmount { get; set; }

        /// <summary>
        /// What the bundle saves, formatted
        /// </summary>
        public string TotalDiscountCost { get; set; }

        public ProductOverview BaseProduct { get; set; }

        public IList<ProductOverview> ReferenceProducts { get; set; }
    }
}
