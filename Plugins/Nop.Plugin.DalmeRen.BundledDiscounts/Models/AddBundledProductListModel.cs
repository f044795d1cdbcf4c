using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// One grid page of the products that can be added to a bundle
    /// </summary>
    public class AddBundledProductListModel : BasePagedListModel<ProductModel>
    {
    }
}
