/*
 * Search filter for listing bundles, adding only ProductId to the inherited paging fields.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    public class ManageBundlesSearchModel : BaseSearchModel
    {
        public int ProductId { get; set; }
    }
}
