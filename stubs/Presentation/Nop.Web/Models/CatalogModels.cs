// Stand-in for the host's storefront models (Nop.Web.Models.Catalog, .Media, .ShoppingCart): written from the plug-ins' callers.
using System.Collections.Generic;
using Nop.Core.Domain.Catalog;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Media;

namespace Nop.Web.Models.Media
{
    public partial class PictureModel : BaseNopModel
    {
        /// <summary>
        /// nopCommerce's picture model also has a thumbnail URL.
        /// </summary>
        public string ImageUrl { get; set; }
        public string FullSizeImageUrl { get; set; }
        public string Title { get; set; }
        public string AlternateText { get; set; }
    }
}

namespace Nop.Web.Models.Catalog
{
    public partial class ProductDetailsModel : BaseNopEntityModel
    {
        /// <summary>
        /// nopCommerce's details model has many more members, such as pictures, breadcrumb, stock
        /// availability and review overview; only these are kept here.
        /// </summary>
        public string Name { get; set; }
        public string Sku { get; set; }
        public ProductPriceModel ProductPrice { get; set; } = new ProductPriceModel();
        public IList<ProductAttributeModel> ProductAttributes { get; set; } = new List<ProductAttributeModel>();

        public partial class ProductPriceModel : BaseNopModel
        {
            public int ProductId { get; set; }
            public string OldPrice { get; set; }
            public string Price { get; set; }
            public string PriceWithDiscount { get; set; }
            public decimal PriceValue { get; set; }
            public bool HidePrices { get; set; }
            public bool CallForPrice { get; set; }
            public string CurrencyCode { get; set; }
            public bool DisplayTaxShippingInfo { get; set; }
            public string BasePricePAngV { get; set; }
            public bool IsRental { get; set; }
            public string RentalPrice { get; set; }
        }

        public partial class ProductAttributeModel : BaseNopEntityModel
        {
            public int ProductId { get; set; }
            public int ProductAttributeId { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string TextPrompt { get; set; }
            public bool IsRequired { get; set; }
            public string DefaultValue { get; set; }
            public IList<string> AllowedFileExtensions { get; set; } = new List<string>();
            public AttributeControlType AttributeControlType { get; set; }
            public IList<ProductAttributeValueModel> Values { get; set; } = new List<ProductAttributeValueModel>();
            public bool HasCondition { get; set; }
        }

        public partial class ProductAttributeValueModel : BaseNopEntityModel
        {
            public string Name { get; set; }
            public string ColorSquaresRgb { get; set; }
            public PictureModel ImageSquaresPictureModel { get; set; } = new PictureModel();
            public string PriceAdjustment { get; set; }
            public decimal PriceAdjustmentValue { get; set; }
            public bool IsPreSelected { get; set; }
            public int PictureId { get; set; }
        }
    }
}

namespace Nop.Web.Models.ShoppingCart
{
    public partial class MiniShoppingCartModel : BaseNopModel
    {
        public IList<ShoppingCartItemModel> Items { get; set; } = new List<ShoppingCartItemModel>();
        public int TotalProducts { get; set; }
        public string SubTotal { get; set; }
        public bool DisplayShoppingCartButton { get; set; }
        public bool DisplayCheckoutButton { get; set; }
        public bool CurrentCustomerIsGuest { get; set; }
        public bool AnonymousCheckoutAllowed { get; set; }
        public bool ShowProductImages { get; set; }

        public partial class ShoppingCartItemModel : BaseNopEntityModel
        {
            public int ProductId { get; set; }
            public string ProductName { get; set; }
            public string ProductSeName { get; set; }
            public int Quantity { get; set; }
            public string UnitPrice { get; set; }
            public string AttributeInfo { get; set; }
            public PictureModel Picture { get; set; } = new PictureModel();
        }
    }

    public partial class OrderTotalsModel : BaseNopModel
    {
        /// <summary>
        /// nopCommerce's order totals model also carries shipping, tax, discount, gift card and
        /// reward point values; only these two totals are kept here.
        /// </summary>
        public string SubTotal { get; set; }
        public string OrderTotal { get; set; }
    }
}
