using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// Public Model for List of Bundles to Show on Nop Front End
    /// </summary>
    public class BundleOverviewListModel : BaseNopModel
    {
        public BundleOverviewListModel()
        {
            // A new model always starts with an empty bundle list rather than null, so a product
            // with no bundles can still be looped over. The setter is public, so this holds only
            // until a caller assigns the list.
            BundleList = new List<BundleOverviewModel>();
        }

        /// <summary>
        /// List of Objects of type BundleOverViewModel
        /// </summary>
        public IList<BundleOverviewModel> BundleList { get; set; }
        /// <summary>
        /// Reference Product for this Bundle, This is the Main Product for which we are Creating Bundles
        /// </summary>
        public int BaseProductId { get; set; }

        /// <summary>
        /// To Show the Title for the Bundle List Section
        /// </summary>
        public string BundleTitle { get; set; }


        /// <summary>
        /// Check if the reference product has any bundle attributes
        /// </summary>
        public bool HasReferenceProducts { get; set; }
    }


}
