using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// Model to Hold the Bundle Attributes
    /// Stores the Bundle Products along with Price, Discount Percentage
    /// </summary>
    public class BundleProductAttributeModel : BaseNopModel
    {
        /// <summary>
        /// A bundle created here holds no products until some are added.
        /// </summary>
        public BundleProductAttributeModel()
        {
            // Products starts as an empty list, never null, so code can loop over or count a new
            // bundle's products without a null check.
            Products = new List<ProductAttributeOverview>();
        }

        /// <summary>
        /// Bundle Id
        /// </summary>
        public int BundleId { get; set; }

        /// <summary>
        /// List of Bundle's Products, along with quantity
        /// </summary>
        public IList<ProductAttributeOverview> Products { get; set; }

        /// <summary>
        /// Name of the Bundle
        /// </summary>
        public string BundleName { get; set; }

        /// <summary>
        /// Amount for the Discount, Percent Discount or Absolute Discount Amount
        /// </summary>
        public decimal DiscountAmount { get; set; }

        /// <summary>
        /// Discount Type.  True if Discount need to be applied in Percnetage, False if we need to deduce Absolute Amount
        /// </summary>
        public bool UsePercentage { get; set; }
    }
}
