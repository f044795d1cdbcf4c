using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// Shopping Cart Product for Bundle
    /// To Add Bundle Products to the Shopping Cart
    /// </summary>    
    public class BundleShoppingCartItemModel : BaseNopModel
    {
        /// <summary>
        /// Product Id of the Product to Add 
        /// </summary>
        public int ProductId { get; set; }
        /// <summary>
        /// Quantity
        /// </summary>
        public int Qty { get; set; }
    }
}
