// Stand-in for the host's Nop.Core.Domain.Catalog types: written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Nop.Core;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    public enum ProductType
    {
        /// <summary>
        /// SimpleProduct is 1 and GroupedProduct is 2 here, but nopCommerce numbers them 5 and 10.
        /// A ProductTypeId taken from nopCommerce data therefore casts to no named member of this
        /// enum.
        /// </summary>
        SimpleProduct = 1,
        GroupedProduct = 2
    }

    public enum AttributeControlType
    {
        DropdownList = 1,
        RadioList = 2,
        Checkboxes = 3,
        TextBox = 4,
        /// <summary>
        /// The first four values match nopCommerce. From MultilineTextbox onward they differ:
        /// nopCommerce uses 10, 20, 30, 40, 45 and 50 for MultilineTextbox through
        /// ReadonlyCheckboxes.
        /// </summary>
        MultilineTextbox = 5,
        Datepicker = 6,
        FileUpload = 7,
        ColorSquares = 8,
        ImageSquares = 9,
        ReadonlyCheckboxes = 10
    }

    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string FullDescription { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public string Gtin { get; set; }
        public int ProductTypeId { get; set; }

        [NotMapped]
        public ProductType ProductType
        {
            get => (ProductType)ProductTypeId;
            set => ProductTypeId = (int)value;
        }

        public decimal Price { get; set; }
        public decimal OldPrice { get; set; }
        public decimal ProductCost { get; set; }
        public bool CustomerEntersPrice { get; set; }
        public bool CallForPrice { get; set; }
        public int StockQuantity { get; set; }
        public int ManageInventoryMethodId { get; set; }
        public int OrderMinimumQuantity { get; set; }
        public bool IsGiftCard { get; set; }
        public bool IsDownload { get; set; }
        public bool HasSampleDownload { get; set; }
        public bool IsRental { get; set; }
        public bool IsShipEnabled { get; set; }
        public bool IsFreeShipping { get; set; }
        public int VendorId { get; set; }
        public bool LimitedToStores { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public int DisplayOrder { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }

        public ICollection<ProductCategory> ProductCategories { get; set; } = new List<ProductCategory>();

        public ICollection<ProductManufacturer> ProductManufacturers { get; set; } = new List<ProductManufacturer>();
    }

    public class Category : BaseEntity
    {
        public string Name { get; set; }
        public int ParentCategoryId { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class CategoryTemplate : BaseEntity
    {
        public string Name { get; set; }
        public string ViewPath { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class Manufacturer : BaseEntity
    {
        public string Name { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ManufacturerTemplate : BaseEntity
    {
        public string Name { get; set; }
        public string ViewPath { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductTemplate : BaseEntity
    {
        public string Name { get; set; }
        public string ViewPath { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public int ManufacturerId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductPicture : BaseEntity
    {
        public int ProductId { get; set; }
        public int PictureId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductTag : BaseEntity
    {
        public string Name { get; set; }
    }

    public class SpecificationAttribute : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class SpecificationAttributeOption : BaseEntity
    {
        public int SpecificationAttributeId { get; set; }
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductSpecificationAttribute : BaseEntity
    {
        public int ProductId { get; set; }
        public int SpecificationAttributeOptionId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductAttribute : BaseEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class ProductAttributeMapping : BaseEntity
    {
        public int ProductId { get; set; }
        public int ProductAttributeId { get; set; }
        public ProductAttribute ProductAttribute { get; set; }
        public string TextPrompt { get; set; }
        public bool IsRequired { get; set; }
        public int AttributeControlTypeId { get; set; }

        [NotMapped]
        public AttributeControlType AttributeControlType
        {
            get => (AttributeControlType)AttributeControlTypeId;
            set => AttributeControlTypeId = (int)value;
        }

        public string DefaultValue { get; set; }
        public string ValidationFileAllowedExtensions { get; set; }
        public string ConditionAttributeXml { get; set; }
        public int DisplayOrder { get; set; }

        // False for the free-input controls (text boxes, date picker, file upload): no predefined values.
        public bool ShouldHaveValues()
        {
            return AttributeControlType != AttributeControlType.TextBox
                && AttributeControlType != AttributeControlType.MultilineTextbox
                && AttributeControlType != AttributeControlType.Datepicker
                && AttributeControlType != AttributeControlType.FileUpload;
        }
    }

    public class ProductAttributeValue : BaseEntity
    {
        public int ProductAttributeMappingId { get; set; }
        public string Name { get; set; }
        public string ColorSquaresRgb { get; set; }
        public int ImageSquaresPictureId { get; set; }
        public decimal PriceAdjustment { get; set; }
        public bool IsPreSelected { get; set; }
        public int PictureId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class ProductAttributeCombination : BaseEntity
    {
        public int ProductId { get; set; }
        public string AttributesXml { get; set; }
        public string Sku { get; set; }
        public int StockQuantity { get; set; }
        public decimal? OverriddenPrice { get; set; }
    }

    public class ProductReviewHelpfulness : BaseEntity
    {
        public int ProductReviewId { get; set; }
        public int CustomerId { get; set; }
        public bool WasHelpful { get; set; }
    }

    public class CrossSellProduct : BaseEntity
    {
        public int ProductId1 { get; set; }
        public int ProductId2 { get; set; }
    }

    public class RelatedProduct : BaseEntity
    {
        public int ProductId1 { get; set; }
        public int ProductId2 { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class TierPrice : BaseEntity
    {
        public int ProductId { get; set; }
        public int StoreId { get; set; }
        public int? CustomerRoleId { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
    }

    public class CatalogSettings : ISettings
    {
        public bool DisplayTaxShippingInfoProductDetailsPage { get; set; }
    }
}
