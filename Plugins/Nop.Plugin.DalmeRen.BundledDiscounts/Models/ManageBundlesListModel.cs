using Nop.Web.Framework.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// One grid page of a product's bundles
    /// </summary>
    public class ManageBundlesListModel : BasePagedListModel<ManageBundlesModel>
    {
    }
}
