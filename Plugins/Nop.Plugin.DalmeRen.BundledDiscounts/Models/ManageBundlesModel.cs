/*
 * Edit and list model for one bundle tied to a base product, holding its discount, store, display
 * order and active flag. The Id inherited from the entity model base identifies the bundle itself,
 * while BaseProductId names the product it is attached to. The constructor starts AvailableStores
 * empty so the store dropdown can be filled without a null check.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    public class ManageBundlesModel : BaseNopEntityModel
    {
        public ManageBundlesModel()
        {
            AvailableStores = new List<SelectListItem>();
        }

        public int BaseProductId { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Bundles.Fields.Name")]
        public string BundleName { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Bundles.Fields.DiscountAmount")]
        public decimal Discount { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Bundles.Fields.UsePercentage")]
        public bool UsePercentage { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Bundles.Fields.IgnoreBaseProduct")]
        public bool IgnoreBaseProduct { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Bundles.Fields.StoreId")]
        public int StoreId { get; set; }

        /// <summary>
        /// Display text only; the bound value for the store is StoreId.
        /// </summary>
        public string StoreName { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Bundles.Fields.DisplayOrder")]
        public int BundleDisplayOrder { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Bundles.Fields.IsActive")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Kept as one string rather than a list, so any splitting into product ids happens outside
        /// this model.
        /// </summary>
        public string ReferenceProducts { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }
    }
}
