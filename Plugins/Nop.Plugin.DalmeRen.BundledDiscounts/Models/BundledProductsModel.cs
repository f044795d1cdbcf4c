/*
 * Row model for one product listed in a bundle, where BundleId links the row to its bundle and
 * ReferenceProductId to the catalog product.
 */
using System;
using Nop.Web.Framework.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    public class BundledProductsModel : BaseNopEntityModel
    {
        public int BundleId { get; set; }

        public int ReferenceProductId { get; set; }

        public string ProductName { get; set; }

        public int DisplayOrder { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }
}
