// Stand-in for the host's catalog services: products, categories, attributes (XML), prices (no discounts) and their formatting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Discounts;

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Product GetProductById(int productId);

        IList<Product> GetProductsByIds(int[] productIds);

        string FormatSku(Product product, string attributesXml);

        string FormatMpn(Product product, string attributesXml);

        string FormatGtin(Product product, string attributesXml);

        string FormatStockMessage(Product product, string attributesXml);
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;

        public ProductService(IRepository<Product> productRepository)
        {
            _productRepository = productRepository;
        }

        public virtual Product GetProductById(int productId)
        {
            return productId == 0 ? null : _productRepository.GetById(productId);
        }

        public virtual IList<Product> GetProductsByIds(int[] productIds)
        {
            // A null productIds throws here, and rows come back in table order; the host's service
            // returns an empty list for null or empty ids and sorts the products in the order of
            // the ids passed.
            return _productRepository.Table.Where(p => productIds.Contains(p.Id)).ToList();
        }

        //attribute combinations carry no SKU, MPN or GTIN of their own here
        public virtual string FormatSku(Product product, string attributesXml) => product.Sku;

        public virtual string FormatMpn(Product product, string attributesXml) => product.ManufacturerPartNumber;

        public virtual string FormatGtin(Product product, string attributesXml) => product.Gtin;

        //inventory is tracked when ManageInventoryMethodId is 1
        public virtual string FormatStockMessage(Product product, string attributesXml)
        {
            if (product.ManageInventoryMethodId != 1)
                return string.Empty;
            // The text is fixed English and always shows the quantity; the host's message comes
            // from localized resources and follows the product's stock-display and backorder
            // settings.
            return product.StockQuantity > 0 ? $"{product.StockQuantity} in stock" : "Out of stock";
        }
    }

    public interface ICategoryService
    {
        IList<Category> GetAllCategories(bool showHidden = false);
    }

    public class CategoryService : ICategoryService
    {
        private readonly IRepository<Category> _categoryRepository;

        public CategoryService(IRepository<Category> categoryRepository)
        {
            _categoryRepository = categoryRepository;
        }

        public virtual IList<Category> GetAllCategories(bool showHidden = false)
        {
            // Sorts flat by DisplayOrder then Id, with no store mapping or access control; the
            // host's service also filters on those and orders the categories as a parent-child
            // tree.
            return _categoryRepository.Table.Where(c => !c.Deleted && (showHidden || c.Published))
                .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToList();
        }
    }

    public interface IManufacturerService
    {
        IList<Manufacturer> GetAllManufacturers(bool showHidden = false);
    }

    public class ManufacturerService : IManufacturerService
    {
        private readonly IRepository<Manufacturer> _manufacturerRepository;

        public ManufacturerService(IRepository<Manufacturer> manufacturerRepository)
        {
            _manufacturerRepository = manufacturerRepository;
        }

        public virtual IList<Manufacturer> GetAllManufacturers(bool showHidden = false)
        {
            return _manufacturerRepository.Table.Where(m => !m.Deleted && (showHidden || m.Published))
                .OrderBy(m => m.DisplayOrder).ThenBy(m => m.Id).ToList();
        }
    }

    public interface IProductAttributeService
    {
        IList<ProductAttributeMapping> GetProductAttributeMappingsByProductId(int productId);

        IList<ProductAttributeValue> GetProductAttributeValues(int productAttributeMappingId);
    }

    public class ProductAttributeService : IProductAttributeService
    {
        private readonly IRepository<ProductAttributeMapping> _mappingRepository;
        private readonly IRepository<ProductAttributeValue> _valueRepository;

        public ProductAttributeService(IRepository<ProductAttributeMapping> mappingRepository, IRepository<ProductAttributeValue> valueRepository)
        {
            _mappingRepository = mappingRepository;
            _valueRepository = valueRepository;
        }

        public virtual IList<ProductAttributeMapping> GetProductAttributeMappingsByProductId(int productId)
        {
            return _mappingRepository.Table.Include(m => m.ProductAttribute).Where(m => m.ProductId == productId)
                .OrderBy(m => m.DisplayOrder).ThenBy(m => m.Id).ToList();
        }

        public virtual IList<ProductAttributeValue> GetProductAttributeValues(int productAttributeMappingId)
        {
            return _valueRepository.Table.Where(v => v.ProductAttributeMappingId == productAttributeMappingId)
                .OrderBy(v => v.DisplayOrder).ThenBy(v => v.Id).ToList();
        }
    }

    /// <summary>
    /// Selected attributes as XML: Attributes/ProductAttribute[@ID = mapping id]/ProductAttributeValue/Value
    /// (a value id for the controls with values, else the entered text), and Attributes/GiftCardInfo
    /// </summary>
    public interface IProductAttributeParser
    {
        string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value);

        string RemoveProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping);

        bool? IsConditionMet(ProductAttributeMapping pam, string selectedAttributesXml);

        string AddGiftCardAttribute(string attributesXml, string recipientName, string recipientEmail, string senderName, string senderEmail, string giftCardMessage);

        IList<string> ParseValues(string attributesXml, int productAttributeMappingId);
    }

    public class ProductAttributeParser : IProductAttributeParser
    {
        private static XElement Root(string attributesXml)
        {
            // Malformed XML makes XElement.Parse throw, whereas the host's parser catches parse
            // errors and carries on.
            return string.IsNullOrEmpty(attributesXml) ? new XElement("Attributes") : XElement.Parse(attributesXml);
        }

        private static XElement FindAttribute(XElement root, int mappingId)
        {
            return root.Elements("ProductAttribute").FirstOrDefault(e => (int?)e.Attribute("ID") == mappingId);
        }

        public virtual string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value)
        {
            var root = Root(attributesXml);
            var attribute = FindAttribute(root, productAttributeMapping.Id);
            if (attribute == null)
                root.Add(attribute = new XElement("ProductAttribute", new XAttribute("ID", productAttributeMapping.Id)));
            attribute.Add(new XElement("ProductAttributeValue", new XElement("Value", value)));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        public virtual string RemoveProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping)
        {
            var root = Root(attributesXml);
            FindAttribute(root, productAttributeMapping.Id)?.Remove();
            return root.ToString(SaveOptions.DisableFormatting);
        }

        public virtual IList<string> ParseValues(string attributesXml, int productAttributeMappingId)
        {
            var attribute = FindAttribute(Root(attributesXml), productAttributeMappingId);
            return attribute == null ? new List<string>()
                : attribute.Elements("ProductAttributeValue").Select(v => (string)v.Element("Value")).ToList();
        }

        //the condition names another mapping and its values; it is met when one of them is selected
        public virtual bool? IsConditionMet(ProductAttributeMapping pam, string selectedAttributesXml)
        {
            if (string.IsNullOrEmpty(pam?.ConditionAttributeXml))
                return null;
            var condition = Root(pam.ConditionAttributeXml).Elements("ProductAttribute").FirstOrDefault();
            if (condition == null)
                return null;
            var conditionMappingId = (int)condition.Attribute("ID");
            var required = ParseValues(pam.ConditionAttributeXml, conditionMappingId);
            var selected = ParseValues(selectedAttributesXml, conditionMappingId);
            return required.Count == 0 ? selected.Count == 0 : required.Intersect(selected).Any();
        }

        public virtual string AddGiftCardAttribute(string attributesXml, string recipientName, string recipientEmail, string senderName, string senderEmail, string giftCardMessage)
        {
            var root = Root(attributesXml);
            root.Elements("GiftCardInfo").Remove();
            root.Add(new XElement("GiftCardInfo",
                new XElement("RecipientName", recipientName), new XElement("RecipientEmail", recipientEmail),
                new XElement("SenderName", senderName), new XElement("SenderEmail", senderEmail),
                new XElement("Message", giftCardMessage)));
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }

    public interface IProductAttributeFormatter
    {
        string FormatAttributes(Product product, string attributesXml);
    }

    /// <summary>
    /// "Prompt: value" per selected attribute, one a line (HTML-encoded, joined by br)
    /// </summary>
    public class ProductAttributeFormatter : IProductAttributeFormatter
    {
        private readonly IProductAttributeService _productAttributeService;
        private readonly IProductAttributeParser _productAttributeParser;

        public ProductAttributeFormatter(IProductAttributeService productAttributeService, IProductAttributeParser productAttributeParser)
        {
            _productAttributeService = productAttributeService;
            _productAttributeParser = productAttributeParser;
        }

        public virtual string FormatAttributes(Product product, string attributesXml)
        {
            var lines = new List<string>();
            foreach (var mapping in _productAttributeService.GetProductAttributeMappingsByProductId(product.Id))
            {
                var values = _productAttributeService.GetProductAttributeValues(mapping.Id);
                foreach (var value in _productAttributeParser.ParseValues(attributesXml, mapping.Id))
                {
                    var text = mapping.ShouldHaveValues()
                        ? values.FirstOrDefault(v => v.Id.ToString() == value)?.Name ?? value
                        : value;
                    // Only attribute lines are written; the host's two-argument overload also
                    // renders gift card details and value price adjustments by default.
                    lines.Add(WebUtility.HtmlEncode($"{mapping.TextPrompt ?? mapping.ProductAttribute?.Name}: {text}"));
                }
            }
            return string.Join("<br />", lines);
        }
    }

    public interface IPriceCalculationService
    {
        decimal GetFinalPrice(Product product, Customer customer, decimal additionalCharge = decimal.Zero, bool includeDiscounts = true, int quantity = 1);

        decimal GetUnitPrice(ShoppingCartItem shoppingCartItem, bool includeDiscounts = true);

        decimal GetUnitPrice(Product product, Customer customer, ShoppingCartType shoppingCartType, int quantity, string attributesXml,
            decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, bool includeDiscounts,
            out decimal discountAmount, out List<DiscountForCaching> appliedDiscounts);

        decimal GetProductAttributeValuePriceAdjustment(ProductAttributeValue value, Customer customer);
    }

    /// <summary>
    /// Price = product price (or the price the customer entered) plus the chosen attribute values' adjustments; no discounts
    /// </summary>
    public class PriceCalculationService : IPriceCalculationService
    {
        private readonly IProductService _productService;
        private readonly IProductAttributeService _productAttributeService;
        private readonly IProductAttributeParser _productAttributeParser;

        public PriceCalculationService(IProductService productService, IProductAttributeService productAttributeService, IProductAttributeParser productAttributeParser)
        {
            _productService = productService;
            _productAttributeService = productAttributeService;
            _productAttributeParser = productAttributeParser;
        }

        public virtual decimal GetFinalPrice(Product product, Customer customer, decimal additionalCharge = decimal.Zero, bool includeDiscounts = true, int quantity = 1)
        {
            // Customer, includeDiscounts and quantity are ignored, so a price of 10.00 plus a 2.50
            // charge gives 12.50 at any quantity; the host's service also applies special prices,
            // tier prices and discounts.
            return product.Price + additionalCharge;
        }

        public virtual decimal GetUnitPrice(ShoppingCartItem shoppingCartItem, bool includeDiscounts = true)
        {
            var product = shoppingCartItem.Product ?? _productService.GetProductById(shoppingCartItem.ProductId);
            // Passes a null customer, where the host's service uses the cart item's own customer.
            return GetUnitPrice(product, null, shoppingCartItem.ShoppingCartType, shoppingCartItem.Quantity, shoppingCartItem.AttributesXml,
                shoppingCartItem.CustomerEnteredPrice, shoppingCartItem.RentalStartDateUtc, shoppingCartItem.RentalEndDateUtc, includeDiscounts, out _, out _);
        }

        public virtual decimal GetUnitPrice(Product product, Customer customer, ShoppingCartType shoppingCartType, int quantity, string attributesXml,
            decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, bool includeDiscounts,
            out decimal discountAmount, out List<DiscountForCaching> appliedDiscounts)
        {
            discountAmount = decimal.Zero;
            appliedDiscounts = new List<DiscountForCaching>();
            if (product.CustomerEntersPrice)
                return customerEnteredPrice;
            // Rental dates are ignored, and no attribute combination can override the price; the
            // host's service multiplies a rental product's price by its period count and uses a
            // combination's overridden price.
            var adjustments = decimal.Zero;
            foreach (var mapping in _productAttributeService.GetProductAttributeMappingsByProductId(product.Id).Where(m => m.ShouldHaveValues()))
            {
                var selected = _productAttributeParser.ParseValues(attributesXml, mapping.Id);
                adjustments += _productAttributeService.GetProductAttributeValues(mapping.Id)
                    .Where(v => selected.Contains(v.Id.ToString())).Sum(v => GetProductAttributeValuePriceAdjustment(v, customer));
            }
            return GetFinalPrice(product, customer, adjustments, includeDiscounts, quantity);
        }

        public virtual decimal GetProductAttributeValuePriceAdjustment(ProductAttributeValue value, Customer customer)
        {
            // Returns the stored adjustment as is; the host's service also turns percentage
            // adjustments, and values tied to another product, into an amount.
            return value.PriceAdjustment;
        }
    }

    public interface IPriceFormatter
    {
        string FormatPrice(decimal price);

        string FormatPrice(decimal price, bool showCurrency, bool showTax);

        string FormatPrice(decimal price, bool showCurrency, Currency targetCurrency, Language language, bool priceIncludesTax);

        string FormatBasePrice(Product product, decimal? productPrice);

        string FormatRentalProductPeriod(Product product, string price);
    }

    /// <summary>
    /// Amounts in the working currency's display locale (tax rate 0: no tax suffix)
    /// </summary>
    public class PriceFormatter : IPriceFormatter
    {
        private readonly IWorkContext _workContext;

        public PriceFormatter(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        public virtual string FormatPrice(decimal price) => FormatPrice(price, true, false);

        public virtual string FormatPrice(decimal price, bool showCurrency, bool showTax)
        {
            return FormatPrice(price, showCurrency, _workContext.WorkingCurrency, _workContext.WorkingLanguage, false);
        }

        public virtual string FormatPrice(decimal price, bool showCurrency, Currency targetCurrency, Language language, bool priceIncludesTax)
        {
            // Math.Round(decimal, 2) rounds half to even, so 2.345 gives 2.34. The language and
            // priceIncludesTax arguments are ignored. The host's formatter also honours a
            // currency's custom format string and can append a tax suffix.
            price = Math.Round(price, 2);
            return showCurrency && !string.IsNullOrEmpty(targetCurrency?.DisplayLocale)
                ? price.ToString("C", new CultureInfo(targetCurrency.DisplayLocale))
                : price.ToString("N2", CultureInfo.InvariantCulture);
        }

        //the stand-in's products carry no base price (per unit) data
        public virtual string FormatBasePrice(Product product, decimal? productPrice) => null;

        //the stand-in's products carry no rental period: the price alone
        public virtual string FormatRentalProductPeriod(Product product, string price) => price;
    }
}
