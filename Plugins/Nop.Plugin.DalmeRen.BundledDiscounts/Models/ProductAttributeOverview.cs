using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Catalog;
using Nop.Web.Models.Media;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    /// <summary>
    /// One product of a bundle with its price and the attributes to choose before adding it to the cart
    /// </summary>
    public class ProductAttributeOverview : BaseNopModel
    {
        public ProductAttributeOverview()
        {
            DefaultPictureModel = new PictureModel();
            ProductPrice = new ProductDetailsModel.ProductPriceModel();
            ProductAttributes = new List<ProductDetailsModel.ProductAttributeModel>();
        }

        public int ProductId { get; set; }

        public string ProductName { get; set; }

        public bool HasSampleDownload { get; set; }

        public bool IsRental { get; set; }

        public PictureModel DefaultPictureModel { get; set; }

        public ProductDetailsModel.ProductPriceModel ProductPrice { get; set; }

        public IList<ProductDetailsModel.ProductAttributeModel> ProductAttributes { get; set; }

        /// <summary>
        /// The attributes chosen for the product's line in the cart, formatted
        /// </summary>
        public string AttributeInfo { get; set; }
    }
}
