using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// The products chosen in the popup to add to a bundle
    /// </summary>
    public class AddBundledProductModel : BaseNopModel
    {
        public AddBundledProductModel()
        {
            SelectedProductIds = new List<int>();
        }

        public int BundleId { get; set; }

        public IList<int> SelectedProductIds { get; set; }

        public bool IsLoggedInAsVendor { get; set; }
    }
}
