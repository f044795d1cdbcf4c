/*
 * Holds the filters and dropdown choices of the popup that searches products to add to a bundle.
 * The Available* lists hold the options a view renders. The Search* values and BundleId come back
 * with the paging fields inherited from BaseSearchModel.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// Filters of the popup that adds products to a bundle; each Search*Id of 0 means all.
    /// </summary>
    public class AddBundledProductSearchModel : BaseSearchModel
    {
        public AddBundledProductSearchModel()
        {
            // Each Available* list starts empty rather than null, so a view can enumerate it
            // before anything fills it.
            AvailableCategories = new List<SelectListItem>();
            AvailableManufacturers = new List<SelectListItem>();
            AvailableStores = new List<SelectListItem>();
            AvailableVendors = new List<SelectListItem>();
        }

        public int BundleId { get; set; }

        public string SearchProductName { get; set; }

        public int SearchCategoryId { get; set; }

        public int SearchManufacturerId { get; set; }

        public int SearchStoreId { get; set; }

        public int SearchVendorId { get; set; }

        public IList<SelectListItem> AvailableCategories { get; set; }

        public IList<SelectListItem> AvailableManufacturers { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }

        public IList<SelectListItem> AvailableVendors { get; set; }

        public bool IsLoggedInAsVendor { get; set; }
    }
}
