using Nop.Web.Framework.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// One grid page of the products in a bundle
    /// </summary>
    public class BundledListProductsModel : BasePagedListModel<BundledProductsModel>
    {
    }
}
