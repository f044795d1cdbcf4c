/*
 * Renders a product-page widget that lists the active bundles containing a given product. It also
 * provides cart-side helpers that validate a bundle, add each of its products to the current
 * customer's shopping cart, build the flyout cart model, and build attribute and price models for
 * a bundle's products. Bundles become product ids by loading their reference-product mappings and
 * appending the base product id last. All products of a bundle read their fields from one shared
 * posted form, told apart by the product id in each key. AddBundleToCart runs ValidateBundle
 * before adding anything, and both reuse ParseProductAttributes and ParseRentalDates to turn form
 * fields into attribute XML and rental dates. Product and unit prices go through price
 * calculation, tax adjustment, conversion from primary store currency to the working currency, and
 * formatting; the bundle totals in Invoke skip the tax step.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;
using Nop.Plugin.DalmeRen.BundledDiscounts.Models;
using Nop.Plugin.DalmeRen.BundledDiscounts.Services;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Shipping.Date;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Vendors;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc;
using Nop.Web.Models.Catalog;
using Nop.Web.Models.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nop.Web.Framework.Themes;
using Nop.Web.Infrastructure.Cache;
using Nop.Web.Models.ShoppingCart;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Components
{
    /// <summary>
    /// View component registered as "WidgetsBundledDiscounts". Invoke is the method a widget zone
    /// renders. The [NonAction] methods take their input as plain arguments, mostly a bundle or
    /// product id plus a FormCollection passed in by the caller, rather than from routing.
    /// </summary>
    [ViewComponent(Name = "WidgetsBundledDiscounts")]
    public class WidgetsBundledDiscountsViewComponent : NopViewComponent
    {
        #region ctor
        /// <summary>
        /// Services and settings arrive once through the constructor and are held in readonly
        /// fields, so they cannot be reassigned after construction. Several settings objects are
        /// read below for picture sizes, cart editing, mini-cart options, checkout-button rules and
        /// tax display.
        /// </summary>
        private readonly IBundledDiscountsService _bundledDiscountsService;
        private readonly ISettingService _settingService;
        private readonly IStoreService _storeService;
        private readonly ICategoryService _categoryService;
        private readonly IManufacturerService _manufacturerService;
        private readonly IVendorService _vendorService;
        private readonly IMeasureService _measureService;
        private readonly IProductService _productService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IPictureService _pictureService;
        private readonly ILocalizationService _localizationService;
        private readonly IProductAttributeService _productAttributeService;
        private readonly IProductAttributeFormatter _productAttributeFormatter;
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly ITaxService _taxService;
        private readonly ICurrencyService _currencyService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ICheckoutAttributeService _checkoutAttributeService;
        private readonly IPermissionService _permissionService;
        private readonly IDownloadService _downloadService;
        private readonly ICacheManager _cacheManager;
        private readonly IWebHelper _webHelper;
        private readonly ICustomerActivityService _customerActivityService;
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the picture sizes used here: mini-cart thumbnails, product-details thumbnails
        /// for the attribute panel, cart thumbnails for the widget's product images, and the
        /// image-square size for attribute values.
        /// </summary>
        private readonly MediaSettings _mediaSettings;
        /// <summary>
        /// AllowCartItemEditing gates the update-existing-line path in AddProductToCart.
        /// ShowProductImagesInMiniShoppingCart and MiniShoppingCartProductNumber shape the flyout
        /// cart.
        /// </summary>
        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly CatalogSettings _catalogSettings;
        private readonly OrderSettings _orderSettings;
        private readonly TaxSettings _taxSettings;
        private readonly CustomerSettings _customerSettings;
        private readonly WidgetSettings _widgetSettings;
        private readonly IDateRangeService _dateRangeService;
        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly IThemeContext _themeContext;
        private readonly IUrlRecordService _urlRecordService;

        /// <summary>
        /// Receives every dependency by injection and only stores it. Nothing is checked or
        /// computed here, so a missing dependency shows up only when a method that uses it runs.
        /// </summary>
        public WidgetsBundledDiscountsViewComponent(IBundledDiscountsService bundledDiscountsService,
            ISettingService settingService,
            IStoreService storeService,
            ICategoryService categoryService,
            IManufacturerService manufacturerService,
            IVendorService vendorService,
            IMeasureService measureService,
            IProductService productService,
            IStoreContext storeContext,
            IWorkContext workContext,
            IShoppingCartService shoppingCartService,
            IPictureService pictureService,
            ILocalizationService localizationService,
            IProductAttributeService productAttributeService,
            IProductAttributeFormatter productAttributeFormatter,
            IProductAttributeParser productAttributeParser,
            ITaxService taxService,
            ICurrencyService currencyService,
            IPriceCalculationService priceCalculationService,
            IPriceFormatter priceFormatter,
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ICheckoutAttributeService checkoutAttributeService,
            IPermissionService permissionService,
            IDownloadService downloadService,
            ICacheManager cacheManager,
            IWebHelper webHelper,
            ICustomerActivityService customerActivityService,
            ILogger logger,
            MediaSettings mediaSettings,
            ShoppingCartSettings shoppingCartSettings,
            CatalogSettings catalogSettings,
            OrderSettings orderSettings,
            TaxSettings taxSettings,
            CustomerSettings customerSettings,
            WidgetSettings widgetSettings,
            IDateRangeService dateRangeService,
            IThemeContext themeContext,
            IHostingEnvironment hostingEnvironment,
            IUrlRecordService urlRecordService)
        {
            this._bundledDiscountsService = bundledDiscountsService;
            this._settingService = settingService;
            this._storeService = storeService;
            this._categoryService = categoryService;
            this._manufacturerService = manufacturerService;
            this._vendorService = vendorService;
            this._measureService = measureService;
            this._productService = productService;
            this._workContext = workContext;
            this._storeContext = storeContext;
            this._shoppingCartService = shoppingCartService;
            this._pictureService = pictureService;
            this._localizationService = localizationService;
            this._productAttributeService = productAttributeService;
            this._productAttributeFormatter = productAttributeFormatter;
            this._productAttributeParser = productAttributeParser;
            this._taxService = taxService;
            this._currencyService = currencyService;
            this._priceCalculationService = priceCalculationService;
            this._priceFormatter = priceFormatter;
            this._orderProcessingService = orderProcessingService;
            this._orderTotalCalculationService = orderTotalCalculationService;
            this._checkoutAttributeService = checkoutAttributeService;
            this._permissionService = permissionService;
            this._downloadService = downloadService;
            this._cacheManager = cacheManager;
            this._webHelper = webHelper;
            this._customerActivityService = customerActivityService;
            this._logger = logger;
            this._mediaSettings = mediaSettings;
            this._shoppingCartSettings = shoppingCartSettings;
            this._catalogSettings = catalogSettings;
            this._orderSettings = orderSettings;
            this._taxSettings = taxSettings;
            this._customerSettings = customerSettings;
            this._widgetSettings = widgetSettings;
            this._dateRangeService = dateRangeService;
            this._themeContext = themeContext;
            this._hostingEnvironment = hostingEnvironment;
            this._urlRecordService = urlRecordService;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Recomputes SKU, MPN, GTIN, unit price and stock text for a product after its attribute
        /// selection changes, and returns them as JSON. The form is parsed by the same
        /// ParseProductAttributes used for adding to the cart, so the same product_attribute keys
        /// drive both. An unknown product id returns a NullJsonResult instead of an error.
        /// </summary>
        [HttpPost]
        public IActionResult ProductDetails_AttributeChange(int productId,
            FormCollection form)
        {
            var product = _productService.GetProductById(productId);
            if (product == null)
                return new NullJsonResult();

            // Attribute XML from the form feeds every formatter below, so identifiers, price and
            // stock all reflect the combination the customer picked. Attributes whose condition is
            // not met have already been removed from it.
            var attributeXml = ParseProductAttributes(product, form);

            string sku, mpn, gtin, unitPriceWithDiscountBase, message, stockAvailability, unitPrice;
            List<int> disabledAttributeMappingIds, disabledAttributeValueIds;

            DateTime? startDate = null;
            DateTime? endDate = null;
            // Rental dates only affect the unit price. For a non-rental product both stay null,
            // and GetUnitPrice receives no rental period.
            if (product.IsRental)
                ParseRentalDates(product, form, out startDate, out endDate);

            //sku, mpn, gtin
            sku = _productService.FormatSku(product, attributeXml);
            mpn = _productService.FormatMpn(product, attributeXml);
            gtin = _productService.FormatGtin(product, attributeXml);

            //price
            unitPrice = string.Empty;
            // Without the DisplayPrices permission, or for a product where the customer types the
            // price, unitPrice stays an empty string in the JSON.
            if (_permissionService.Authorize(StandardPermissionProvider.DisplayPrices))
            {
                if (!product.CustomerEntersPrice)
                {
                    // Unit price for a quantity of 1, with the selected attributes, the rental
                    // dates and discounts included. The discount amount and applied-discount list
                    // that the call also returns are discarded.
                    decimal finalPrice = _priceCalculationService.GetUnitPrice(product,
                        _workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, 1, attributeXml,
                        decimal.Zero, startDate, endDate, true,
                        out decimal _, out List<DiscountForCaching> _);
                    //use calculated (with discount) price for unit price
                    var finalPriceWithDiscountBase = _taxService.GetProductPrice(product, finalPrice, out _);
                    // Tax is applied while the price is still in primary store currency. Only then
                    // is it converted into the customer's working currency and formatted, so the
                    // shown text matches the currency the customer browses in.
                    var finalPriceInCustomerCurrency = _currencyService.ConvertFromPrimaryStoreCurrency(finalPriceWithDiscountBase, _workContext.WorkingCurrency);
                    unitPrice = _priceFormatter.FormatPrice(finalPriceInCustomerCurrency);
                }
            }

            //stock
            stockAvailability = _productService.FormatStockMessage(product, attributeXml);

            //conditional attributes
            disabledAttributeMappingIds = new List<int>();
            disabledAttributeValueIds = new List<int>();

            unitPriceWithDiscountBase = "";
            message = "";

            // The property names of this anonymous object become the JSON keys, so renaming one
            // changes what the page receives.
            return new JsonResult(new
            {
                gtin = gtin,
                mpn = mpn,
                sku = sku,
                price = unitPrice,
                stockAvailability = stockAvailability,
                enabledattributemappingids = disabledAttributeMappingIds.ToArray(),
                disabledattributevalueids = disabledAttributeValueIds.ToArray(),
                unitPriceWithDiscount = unitPriceWithDiscountBase,
                message = message
            });
        }

        /// <summary>
        /// Adds every product of a bundle to the current customer's cart. ValidateBundle checks all
        /// products first. If any product yields a warning, nothing from the bundle is added and
        /// those warnings are returned instead. A bundle id of zero or below throws before any
        /// lookup.
        /// </summary>
        [NonAction]
        public IList<string> AddBundleToCart(int bundleId, FormCollection form)
        {
            if (bundleId <= 0)
                throw new ArgumentNullException("BundleId can not be negative or zero.");

            var errors = ValidateBundle(bundleId, form);

            //don't add bundle if there are errors
            if (errors.Any())
                return errors;

            // Reference products come first and the base product id is appended last, so the base
            // product is added after its companions. ValidateBundle, BundleHasAttributes and
            // PrepareProductAttributes build the list in the same order.
            List<BundledProductMapping> referenceProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleId);
            List<int> productIds = referenceProducts.Select(a => a.ReferenceProductId).ToList();
            productIds.Add(_bundledDiscountsService.GetBundleById(bundleId).BaseProductId);
            // The cart's warnings are gathered and returned; a product that is not simple (null)
            // is skipped.
            var warnings = new List<string>();
            // Each product is added on its own. If one returns warnings, products added earlier in
            // the loop stay in the cart and the loop continues with the rest. An empty result
            // means no product reported a warning.
            foreach (var productId in productIds)
            {
                warnings.AddRange(AddProductToCart(productId, form) ?? new List<string>());
            }
            return warnings;
        }

        /// <summary>
        /// Adds one product to the cart, or updates an existing cart line, from the fields posted
        /// for that product. It returns null when the product is not a simple product or when the
        /// line named for update holds another product. It returns an empty list on success and the
        /// cart service's warnings otherwise. A non-positive id throws, and an id with no product
        /// throws KeyNotFoundException.
        /// </summary>
        [NonAction]
        public IList<string> AddProductToCart(int productId, FormCollection form)
        {
            if (productId <= 0)
                throw new ArgumentNullException("ProductId can not be negative or zero.");

            //try to get product
            var product = _productService.GetProductById(productId);
            if (product == null)
                throw new KeyNotFoundException("No product found with the specified id");

            // Any product type other than simple adds nothing and returns null. AddBundleToCart
            // turns that null into an empty warning list.
            if (product.ProductType != ProductType.SimpleProduct)
                return null;

            //cart item to update
            var updateCartItemId = 0;
            // The loop stops at the first matching key, so only one update id is read even if the
            // form repeats the field.
            foreach (var formKey in form.Keys)
            {
                // All bundle products post in one form, so every key carries the product id, e.g.
                // "addtocart_7.UpdatedShoppingCartItemId". Keys are matched without regard to case.
                if (formKey.Equals($"addtocart_{productId}.UpdatedShoppingCartItemId", StringComparison.InvariantCultureIgnoreCase))
                {
                    // If the key is missing, the id stays 0 and no existing cart item is looked
                    // up below.
                    int.TryParse(form[formKey], out updateCartItemId);
                    break;
                }
            }

            //product to update
            ShoppingCartItem cartItemForUpdate = null;
            // Editing is tried only when the store allows cart item editing and a positive id was
            // posted. Otherwise cartItemForUpdate stays null and the product goes in as a new
            // line. It also stays null, with the same outcome, when the id matches no item in this
            // customer's cart for the current store.
            if (_shoppingCartSettings.AllowCartItemEditing && updateCartItemId > 0)
            {
                //search with the same cart type as specified
                cartItemForUpdate = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id)
                    .FirstOrDefault(item => item.Id == updateCartItemId);

                //check whether product is the same
                if (cartItemForUpdate != null && product.Id != cartItemForUpdate.ProductId)
                    return null;
            }


            //customer entered price
            decimal customerEnteredPriceConverted = decimal.Zero;
            // The customer types the price in the working currency, and it is converted to primary
            // store currency before it reaches the cart service. A missing or unparsable value
            // leaves it at zero.
            if (product.CustomerEntersPrice)
            {
                foreach (var formKey in form.Keys)
                {
                    if (formKey.Equals($"addtocart_{productId}.CustomerEnteredPrice", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (decimal.TryParse(form[formKey], out decimal customerEnteredPrice))
                            customerEnteredPriceConverted = _currencyService.ConvertToPrimaryStoreCurrency(customerEnteredPrice, _workContext.WorkingCurrency);
                        break;
                    }
                }
            }

            //entered quantity
            var quantity = product.OrderMinimumQuantity > 1 ? product.OrderMinimumQuantity : 1; //give the minimum quantity as the default value
            // The default quantity is the product's order minimum when that is above 1 (3 for a
            // minimum of 3), otherwise 1. A posted EnteredQuantity replaces it. If that value is
            // not a whole number, int.TryParse sets quantity to 0, and 0 is what gets passed on to
            // the cart service.
            foreach (var formKey in form.Keys)
                if (formKey.Equals($"addtocart_{productId}.EnteredQuantity", StringComparison.InvariantCultureIgnoreCase))
                {
                    int.TryParse(form[formKey], out quantity);
                    break;
                }

            // Attributes and rental dates are parsed exactly as in ValidateBundle, so the line
            // added here matches what was validated.
            var attributeXml = ParseProductAttributes(product, form);

            DateTime? startDate = null;
            DateTime? endDate = null;
            if (product.IsRental)
                ParseRentalDates(product, form, out startDate, out endDate);

            // Only the shopping cart type is used in this method; there is no wishlist path.
            var shoppingCartType = ShoppingCartType.ShoppingCart;

            var addToCartWarnings = new List<string>();

            // When no existing line is being edited, a new line is requested with the parsed
            // attributes, entered price, rental dates and quantity.
            if (cartItemForUpdate == null)
            {
                //add to the cart
                addToCartWarnings.AddRange(_shoppingCartService.AddToCart(_workContext.CurrentCustomer,
                    product, shoppingCartType, _storeContext.CurrentStore.Id, attributeXml,
                    customerEnteredPriceConverted, startDate, endDate,
                    quantity, true));
            }
            else
            {
                //update existing item
                var currentCart = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id);

                // Looks for another line that already has the same product, attributes, entered
                // price and rental dates as the edited values. If the only match is the line being
                // edited, it is cleared so it is not deleted below.
                var otherCartItemWithSameParameters = _shoppingCartService.FindShoppingCartItemInTheCart(
                    currentCart, cartItemForUpdate.ShoppingCartType, product, attributeXml,
                    customerEnteredPriceConverted, startDate, endDate);
                if (otherCartItemWithSameParameters != null &&
                    otherCartItemWithSameParameters.Id == cartItemForUpdate.Id)
                {
                    //the found item is the one being updated
                    otherCartItemWithSameParameters = null;
                }

                //update the item
                addToCartWarnings.AddRange(_shoppingCartService.UpdateShoppingCartItem(_workContext.CurrentCustomer,
                    cartItemForUpdate.Id, attributeXml, customerEnteredPriceConverted,
                    startDate, endDate, quantity, true));

                //let's remove the item after successfully updating the current one
                if (otherCartItemWithSameParameters != null && !addToCartWarnings.Any())
                {
                    // After a warning-free update, the other identical line is removed so the cart
                    // does not hold two lines with the same parameters. When the update produced
                    // warnings, that line is left in place.
                    _shoppingCartService.DeleteShoppingCartItem(otherCartItemWithSameParameters, true, false);
                }
            }

            // Warnings return before the activity log, so only a successful add or update is
            // recorded.
            if (addToCartWarnings.Any())
            {
                //cannot be added to the cart
                return addToCartWarnings;
            }

            _customerActivityService.InsertActivity("PublicStore.AddToShoppingCart",
                _localizationService.GetResource("ActivityLog.PublicStore.AddToShoppingCart"), product);

            //no errors
            return new List<string>();
        }

        /// <summary>
        /// Builds the attribute XML for one product from the posted form. For each attribute
        /// mapping of the product it reads the field named
        /// product_attribute_{productId}_{mappingId}; for product 7 and mapping 3 that is
        /// product_attribute_7_3. Because the key carries the product id, several bundle products
        /// can post in one form without clashing. The XML starts empty and grows by one
        /// AddProductAttribute call per selected value.
        /// </summary>
        [NonAction]
        protected virtual string ParseProductAttributes(Product product, FormCollection form)
        {
            if (product == null)
                throw new ArgumentNullException(nameof(product));

            string attributeXml = string.Empty;

            var productAttributes = _productAttributeService.GetProductAttributeMappingsByProductId(product.Id);

            foreach (var attribute in productAttributes)
            {
                var formKeyPrefix = $"product_attribute_{product.Id}_{attribute.Id}";
                string controlId = formKeyPrefix;
                var attributeControlType = attribute.AttributeControlType;
                switch (attributeControlType)
                {
                    case AttributeControlType.DropdownList:
                    case AttributeControlType.RadioList:
                    case AttributeControlType.ColorSquares:
                    case AttributeControlType.ImageSquares:
                        // Single-choice controls post one value id. A value of 0 or below counts
                        // as no choice. A non-numeric value makes int.Parse throw, and nothing in
                        // this method catches it.
                        var ddlControlStringValue = form[controlId];
                        if (!string.IsNullOrEmpty(ddlControlStringValue))
                        {
                            var selectedAttributeId = int.Parse(ddlControlStringValue.ToString());
                            if (selectedAttributeId > 0)
                                attributeXml = _productAttributeParser.AddProductAttribute(attributeXml,
                                    attribute, selectedAttributeId.ToString());
                        }

                        break;
                    case AttributeControlType.Checkboxes:
                        // Checkboxes post the selected value ids joined by commas. "4,9" adds
                        // values 4 and 9 as two entries of the same attribute, and empty segments
                        // such as the middle of "4,,9" are dropped by RemoveEmptyEntries.
                        var checkboxesControlValues = form[controlId];
                        if (!string.IsNullOrEmpty(checkboxesControlValues))
                        {
                            //values are comma separated
                            var cblControlValues = checkboxesControlValues
                                .ToString()
                                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            for (var i = 0; i < cblControlValues.Length; i++)
                            {
                                var selectedAttributeId = int.Parse(cblControlValues[i]);
                                if (selectedAttributeId > 0)
                                    attributeXml = _productAttributeParser.AddProductAttribute(attributeXml,
                                        attribute, selectedAttributeId.ToString());
                            }
                        }

                        break;
                    case AttributeControlType.ReadonlyCheckboxes:
                        {
                            //load read-only (already server-side selected) values
                            var attributeValues = _productAttributeService.GetProductAttributeValues(attribute.Id);
                            // The form is ignored for this control. Every value flagged as
                            // preselected is added, so the customer cannot change the selection.
                            foreach (var selectedAttributeId in attributeValues
                                .Where(v => v.IsPreSelected)
                                .Select(v => v.Id)
                                .ToList())
                            {
                                attributeXml = _productAttributeParser.AddProductAttribute(attributeXml,
                                    attribute, selectedAttributeId.ToString());
                            }
                        }
                        break;
                    case AttributeControlType.TextBox:
                    case AttributeControlType.MultilineTextbox:
                        var ctrlAttributes = form[controlId];
                        // Text is trimmed. A missing or empty field adds nothing, but
                        // whitespace-only text passes the empty check and is stored as an empty
                        // string after trimming.
                        if (!string.IsNullOrEmpty(ctrlAttributes))
                        {
                            var enteredText = ctrlAttributes.ToString().Trim();
                            attributeXml = _productAttributeParser.AddProductAttribute(attributeXml,
                                attribute, enteredText);
                        }

                        break;
                    case AttributeControlType.Datepicker:
                        // A datepicker posts three fields, with _day, _month and _year appended to
                        // the control id. A missing, non-numeric or impossible part, such as day
                        // 31 in month 2, makes parsing or the DateTime constructor throw. The
                        // empty catch swallows it, and the attribute is skipped.
                        var day = form[controlId + "_day"];
                        var month = form[controlId + "_month"];
                        var year = form[controlId + "_year"];
                        DateTime? selectedDate = null;
                        try
                        {
                            selectedDate = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
                        }
                        catch { }
                        if (selectedDate.HasValue)
                        {
                            // The date is stored as text in the long date pattern ("D") of the
                            // current culture, so the stored text depends on the culture active
                            // for the request.
                            attributeXml = _productAttributeParser.AddProductAttribute(attributeXml,
                                attribute, selectedDate.Value.ToString("D"));
                        }

                        break;
                    case AttributeControlType.FileUpload:
                        {
                            // The field holds the GUID of an earlier upload. The attribute is
                            // added only when a download record exists for the parsed GUID.
                            Guid.TryParse(form[controlId], out var downloadGuid);
                            var download = _downloadService.GetDownloadByGuid(downloadGuid);
                            if (download != null)
                            {
                                attributeXml = _productAttributeParser.AddProductAttribute(attributeXml,
                                    attribute, download.DownloadGuid.ToString());
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            //validate conditional attributes (if specified)
            foreach (var attribute in productAttributes)
            {
                // Conditions are checked in a second pass, after every attribute has been read,
                // because a condition refers to the selections of other attributes. A null result
                // means the attribute has no condition and is kept. False removes the attribute,
                // so a hidden dependent attribute contributes nothing even if the form posted a
                // value for it.
                var conditionMet = _productAttributeParser.IsConditionMet(attribute, attributeXml);
                if (conditionMet.HasValue && !conditionMet.Value)
                {
                    attributeXml = _productAttributeParser.RemoveProductAttribute(attributeXml, attribute);
                }
            }

            //gift cards
            if (product.IsGiftCard)
            {
                // Gift card fields use keys such as giftcard_{productId}.RecipientName, matched
                // without regard to case. Any field not posted stays an empty string, and the gift
                // card element is added for every gift card product whether or not its fields were
                // filled.
                var recipientName = string.Empty;
                var recipientEmail = string.Empty;
                var senderName = string.Empty;
                var senderEmail = string.Empty;
                var giftCardMessage = string.Empty;
                foreach (var key in form.Keys)
                {
                    if (key.Equals($"giftcard_{product.Id}.RecipientName", StringComparison.InvariantCultureIgnoreCase))
                    {
                        recipientName = form[key];
                        continue;
                    }
                    if (key.Equals($"giftcard_{product.Id}.RecipientEmail", StringComparison.InvariantCultureIgnoreCase))
                    {
                        recipientEmail = form[key];
                        continue;
                    }
                    if (key.Equals($"giftcard_{product.Id}.SenderName", StringComparison.InvariantCultureIgnoreCase))
                    {
                        senderName = form[key];
                        continue;
                    }
                    if (key.Equals($"giftcard_{product.Id}.SenderEmail", StringComparison.InvariantCultureIgnoreCase))
                    {
                        senderEmail = form[key];
                        continue;
                    }
                    if (key.Equals($"giftcard_{product.Id}.Message", StringComparison.InvariantCultureIgnoreCase))
                    {
                        giftCardMessage = form[key];
                        continue;
                    }
                }

                attributeXml = _productAttributeParser.AddGiftCardAttribute(attributeXml, recipientName, recipientEmail, senderName, senderEmail, giftCardMessage);
            }

            return attributeXml;
        }

        /// <summary>
        /// Reads the rental period from rental_start_date_{productId} and
        /// rental_end_date_{productId}. Both are parsed with the invariant culture's short date
        /// pattern "d", a two-digit month, a two-digit day and a four-digit year separated by
        /// slashes. Any other layout fails to parse.
        /// </summary>
        [NonAction]
        protected virtual void ParseRentalDates(Product product, FormCollection form,
            out DateTime? startDate, out DateTime? endDate)
        {
            if (product == null)
                throw new ArgumentNullException(nameof(product));

            startDate = null;
            endDate = null;

            var ctrlStartDateId = $"rental_start_date_{product.Id}";
            var ctrlEndDateId = $"rental_end_date_{product.Id}";
            var ctrlStartDateValue = form[ctrlStartDateId];
            var ctrlEndDateValue = form[ctrlEndDateId];

            // Start is parsed before end. If only the end is missing or malformed, startDate keeps
            // its parsed value while endDate stays null. If the start fails, both stay null. Any
            // failure is logged by message only and not rethrown, so callers continue with
            // whatever dates were set.
            try
            {
                const string datePickerFormat = "d";
                startDate = DateTime.ParseExact(ctrlStartDateValue, datePickerFormat, CultureInfo.InvariantCulture);
                endDate = DateTime.ParseExact(ctrlEndDateValue, datePickerFormat, CultureInfo.InvariantCulture);
            }
            catch (Exception exc)
            {
                _logger.Error(exc.Message);
            }
        }

        /// <summary>
        /// Checks every product of a bundle against the cart rules without adding anything. It asks
        /// the cart service for the warnings it would give for the same attributes, entered price,
        /// rental dates and quantity that AddProductToCart would pass, and concatenates them in
        /// product order. If GetProductById yields null for an id, ParseProductAttributes throws
        /// ArgumentNullException.
        /// </summary>
        [NonAction]
        public IList<string> ValidateBundle(int bundleId, FormCollection form)
        {
            if (bundleId <= 0)
                throw new ArgumentNullException("BundleId can not be negative or zero.");

            var errors = new List<string>();

            List<BundledProductMapping> referenceProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleId);
            List<int> productIds = referenceProducts.Select(a => a.ReferenceProductId).ToList();
            productIds.Add(_bundledDiscountsService.GetBundleById(bundleId).BaseProductId);
            foreach (var productId in productIds)
            {

                //try to get product
                var product = _productService.GetProductById(productId);
                var attributeXml = ParseProductAttributes(product, form);

                //customer entered price
                decimal customerEnteredPriceConverted = decimal.Zero;
                if (product.CustomerEntersPrice)
                {
                    foreach (var formKey in form.Keys)
                    {
                        if (formKey.Equals($"addtocart_{productId}.CustomerEnteredPrice", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (decimal.TryParse(form[formKey], out decimal customerEnteredPrice))
                                customerEnteredPriceConverted = _currencyService.ConvertToPrimaryStoreCurrency(customerEnteredPrice, _workContext.WorkingCurrency);
                            break;
                        }
                    }
                }

                DateTime? rentalStartDate = null;
                DateTime? rentalEndDate = null;
                if (product.IsRental)
                    ParseRentalDates(product, form, out rentalStartDate, out rentalEndDate);

                // Same default and override as in AddProductToCart: the order minimum when above
                // 1, otherwise 1, then any posted EnteredQuantity, which becomes 0 if not a whole
                // number.
                var quantity = product.OrderMinimumQuantity > 1 ? product.OrderMinimumQuantity : 1; //give the minimum quantity as the default value
                foreach (var formKey in form.Keys)
                    if (formKey.Equals($"addtocart_{productId}.EnteredQuantity", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int.TryParse(form[formKey], out quantity);
                        break;
                    }
                // Warnings are computed for a line that is not yet in the cart. The last argument
                // is the same true value that AddProductToCart passes to AddToCart and
                // UpdateShoppingCartItem.
                errors.AddRange(_shoppingCartService.GetShoppingCartItemWarnings(_workContext.CurrentCustomer,
                    ShoppingCartType.ShoppingCart,
                    product, _storeContext.CurrentStore.Id, attributeXml, customerEnteredPriceConverted,
                    rentalStartDate, rentalEndDate, quantity, true));
            }



            // Both branches return a list, empty when there are no warnings, so callers can test
            // it with Any() and never receive null.
            return errors.Any() ? errors : new List<string>();
        }

        /// <summary>
        /// Builds the flyout cart model for the current customer and store: total units, formatted
        /// subtotal, whether checkout may start from the flyout, and the newest cart lines with
        /// prices and optional thumbnails. A customer with no cart items gets a model with only its
        /// flags set and no items.
        /// </summary>
        [NonAction]
        protected virtual MiniShoppingCartModel PrepareMiniShoppingCartModel()
        {
            var model = new MiniShoppingCartModel
            {
                ShowProductImages = _shoppingCartSettings.ShowProductImagesInMiniShoppingCart,
                //let's always display it
                DisplayShoppingCartButton = true,
                CurrentCustomerIsGuest = _workContext.CurrentCustomer.IsGuest(),
                AnonymousCheckoutAllowed = _orderSettings.AnonymousCheckoutAllowed
            };

            if (_workContext.CurrentCustomer.HasShoppingCartItems)
            {
                var cart = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id);
                // TotalProducts counts units, not lines. Two lines with quantities 2 and 3 give 5.
                model.TotalProducts = cart.Sum(item => item.Quantity);

                if (cart.Any())
                {
                    //subtotal
                    var includeTax = _workContext.TaxDisplayType == TaxDisplayType.IncludingTax && !_taxSettings.ForceTaxExclusionFromOrderSubtotal;
                    // The subtotal includes tax only when the customer sees prices including tax
                    // and the store does not force tax exclusion from subtotals. Only the third
                    // out value is kept; the other outputs are discarded.
                    _orderTotalCalculationService.GetShoppingCartSubTotal(cart, includeTax, out var _, out var _, out decimal subtotalBase, out var _);
                    var subtotal = _currencyService.ConvertFromPrimaryStoreCurrency(subtotalBase, _workContext.WorkingCurrency);
                    model.SubTotal = _priceFormatter.FormatPrice(subtotal);

                    //a customer should visit the shopping cart page (hide checkout button) before going to checkout if:
                    //1. "terms of service" are enabled
                    //2. min order sub-total is OK
                    //3. we have at least one checkout attribute
                    var requiresShipping = _shoppingCartService.ShoppingCartRequiresShipping(cart);
                    // Whether checkout attributes exist is cached per store and per shipping
                    // requirement, so the attribute list is not queried on every render. The flag
                    // passed to GetAllCheckoutAttributes is the negation of requiresShipping.
                    var checkoutAttributesExist = _cacheManager.Get(string.Format(NopModelCacheDefaults.CheckoutAttributesExistKey, _storeContext.CurrentStore.Id,
                        requiresShipping), () =>
                        {
                            return _checkoutAttributeService.GetAllCheckoutAttributes(_storeContext.CurrentStore.Id,
                                !requiresShipping).Any();
                        });
                    var minOrderSubtotalAmountOk = _orderProcessingService.ValidateMinOrderSubtotalAmount(cart);
                    // The flyout checkout button shows only if all of these hold: terms of service
                    // are not on the cart page, the minimum subtotal is met, no checkout
                    // attributes exist, and downloads do not block this customer. Downloads do not
                    // block when registration is not required, the customer is not a guest, or the
                    // cart has no downloadable item. If any condition fails, the customer goes
                    // through the cart page first.
                    model.DisplayCheckoutButton = !_orderSettings.TermsOfServiceOnShoppingCartPage &&
                        minOrderSubtotalAmountOk &&
                        !checkoutAttributesExist &&
                        (!_customerSettings.RequireRegistrationForDownloadableProducts || !_workContext.CurrentCustomer.IsGuest() || cart.All(item => !item.Product.IsDownload));

                    // Lines are ordered by descending id and cut to MiniShoppingCartProductNumber.
                    // A limit of 5 on a 7-line cart shows the 5 lines with the highest ids.
                    foreach (var sci in cart.OrderByDescending(x => x.Id).Take(_shoppingCartSettings.MiniShoppingCartProductNumber))
                    {
                        var cartItemModel = new MiniShoppingCartModel.ShoppingCartItemModel
                        {
                            Id = sci.Id,
                            ProductId = sci.Product.Id,
                            ProductName = _localizationService.GetLocalized(sci.Product, x => x.Name),
                            ProductSeName = _urlRecordService.GetSeName(sci.Product),
                            Quantity = sci.Quantity,
                            AttributeInfo = _productAttributeFormatter.FormatAttributes(sci.Product, sci.AttributesXml)
                        };

                        //unit prices
                        if (sci.Product.CallForPrice)
                        {
                            cartItemModel.UnitPrice = _localizationService.GetResource("Products.CallForPrice");
                        }
                        else
                        {
                            // Call-for-price products show the localized text instead of a price.
                            // Otherwise the unit price is computed for the cart line with
                            // discounts included, then tax-adjusted, then converted to the working
                            // currency.
                            var shoppingCartUnitPriceWithDiscountBase = _taxService.GetProductPrice(sci.Product,
                                _priceCalculationService.GetUnitPrice(sci, true), out var _);
                            var shoppingCartUnitPriceWithDiscount = _currencyService.ConvertFromPrimaryStoreCurrency(shoppingCartUnitPriceWithDiscountBase, _workContext.WorkingCurrency);
                            cartItemModel.UnitPrice = _priceFormatter.FormatPrice(shoppingCartUnitPriceWithDiscount);
                        }

                        //picture
                        if (_shoppingCartSettings.ShowProductImagesInMiniShoppingCart)
                        {
                            cartItemModel.Picture = PrepareCartItemPictureModel(sci,
                                _mediaSettings.MiniCartThumbPictureSize, true, cartItemModel.ProductName);
                        }

                        model.Items.Add(cartItemModel);
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Returns the thumbnail for a cart line, chosen by GetProductPicture from the product and
        /// the line's attribute XML. The model is cached under a key built from the cart item id,
        /// size, working language, connection security and store. Different languages or schemes
        /// therefore get separate entries with their own localized title, alt text and URL.
        /// </summary>
        [NonAction]
        protected virtual PictureModel PrepareCartItemPictureModel(ShoppingCartItem sci,
            int pictureSize, bool showDefaultPicture, string productName)
        {
            var cacheKey = string.Format(NopModelCacheDefaults.CartPictureModelKey,
                sci.Id,
                pictureSize,
                true,
                _workContext.WorkingLanguage.Id,
                _webHelper.IsCurrentConnectionSecured(),
                _storeContext.CurrentStore.Id);
            var model = _cacheManager.Get(cacheKey, () =>
            {
                var picture = _pictureService.GetProductPicture(sci.Product, sci.AttributesXml);
                var pictureModel = new PictureModel
                {
                    ImageUrl = _pictureService.GetPictureUrl(picture, pictureSize, showDefaultPicture),
                    Title = string.Format(_localizationService.GetResource("Media.Product.ImageLinkTitleFormat.Details"), productName),
                    AlternateText = string.Format(_localizationService.GetResource("Media.Product.ImageAlternateTextFormat.Details"), productName)
                };

                return pictureModel;
            }, 3);

            return model;
        }

        /// <summary>
        /// Tells whether any bundle product needs customer input before adding. It returns true at
        /// the first product that is a rental or has any attribute mapping, checking reference
        /// products first and the base product last, and returns false when none does.
        /// </summary>
        [NonAction]
        public bool BundleHasAttributes(int bundleId)
        {
            if (bundleId <= 0)
                throw new ArgumentNullException("BundleId can not be negative or zero.");

            List<BundledProductMapping> referenceProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleId);
            List<int> productIds = referenceProducts.Select(a => a.ReferenceProductId).ToList();
            productIds.Add(_bundledDiscountsService.GetBundleById(bundleId).BaseProductId);
            foreach (var productId in productIds)
            {
                //is rental?
                if (_productService.GetProductById(productId).IsRental)
                    return true;

                //if product has attributes
                if (_productAttributeService.GetProductAttributeMappingsByProductId(productId).Any())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the attribute-selection model for a bundle: its name and discount settings, then
        /// for each product a default picture, price block and attribute controls with their
        /// values. Each attribute model carries ProductId and the mapping Id, the two numbers that
        /// appear in the product_attribute_{productId}_{mappingId} keys that ParseProductAttributes
        /// reads back.
        /// </summary>
        [NonAction]
        public BundleProductAttributeModel PrepareProductAttributes(int bundleId)
        {
            if (bundleId <= 0)
                throw new ArgumentNullException("BundleId can not be negative or zero.");

            BundleProductAttributeModel bundleProductAttributeModel = new BundleProductAttributeModel();
            BundleMaster bundleMaster = _bundledDiscountsService.GetBundleById(bundleId);

            bundleProductAttributeModel.BundleId = bundleId;
            bundleProductAttributeModel.BundleName = bundleMaster.Name;
            bundleProductAttributeModel.DiscountAmount = bundleMaster.DiscountAmount;
            bundleProductAttributeModel.UsePercentage = bundleMaster.UsePercentage;

            List<BundledProductMapping> referenceProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleId);
            List<int> productIds = referenceProducts.Select(a => a.ReferenceProductId).ToList();
            productIds.Add(_bundledDiscountsService.GetBundleById(bundleId).BaseProductId);
            foreach (var productId in productIds)
            {
                ProductAttributeOverview productAttributeOverview = new ProductAttributeOverview();


                productAttributeOverview.ProductId = productId;
                var product = _productService.GetProductById(productId);
                productAttributeOverview.ProductName = product.Name;
                // HasSampleDownload is taken from the product only when it is downloadable;
                // otherwise it is false.
                productAttributeOverview.HasSampleDownload = product.IsDownload ? product.HasSampleDownload : false;


                //image settings
                int pictureSize = _mediaSettings.ProductThumbPictureSizeOnProductDetailsPage;
                // The default picture model is cached per product, size, language, connection
                // security and store. Title and alt text use the picture's own attributes when
                // set, else localized formats filled with the product name.
                var defaultPictureCacheKey = string.Format(NopModelCacheDefaults.ProductDefaultPictureModelKey, productId, pictureSize, true, _workContext.WorkingLanguage.Id, _webHelper.IsCurrentConnectionSecured(), _storeContext.CurrentStore.Id);
                productAttributeOverview.DefaultPictureModel = _cacheManager.Get(defaultPictureCacheKey, () =>
                {
                    var picture = _pictureService.GetPicturesByProductId(productId, 1).FirstOrDefault();
                    return new PictureModel
                    {
                        ImageUrl = _pictureService.GetPictureUrl(picture, pictureSize),
                        FullSizeImageUrl = _pictureService.GetPictureUrl(picture, 0),
                        Title = picture != null && !string.IsNullOrEmpty(picture.TitleAttribute) ? picture.TitleAttribute : string.Format(_localizationService.GetResource("Media.Product.ImageLinkTitleFormat.Details"), productAttributeOverview.ProductName),
                        AlternateText = picture != null && !string.IsNullOrEmpty(picture.AltAttribute) ? picture.AltAttribute : string.Format(_localizationService.GetResource("Media.Product.ImageAlternateTextFormat.Details"), productAttributeOverview.ProductName)
                    };
                });

                //price
                productAttributeOverview.ProductPrice.ProductId = productId;
                if (_permissionService.Authorize(StandardPermissionProvider.DisplayPrices))
                {
                    productAttributeOverview.ProductPrice.HidePrices = false;
                    if (product.CallForPrice)
                    {
                        //call for price
                        productAttributeOverview.ProductPrice.CallForPrice = true;
                    }
                    else
                    {
                        // Three prices are taken in primary store currency with tax applied: the
                        // stored old price, the final price without discounts, and the final price
                        // with discounts. Each is then converted to the working currency for
                        // display.
                        var oldPriceBase = _taxService.GetProductPrice(product, product.OldPrice, out _);
                        var finalPriceWithoutDiscountBase = _taxService.GetProductPrice(product, _priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer, decimal.Zero, false), out _);
                        var finalPriceWithDiscountBase = _taxService.GetProductPrice(product, _priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer, decimal.Zero, true), out _);

                        var oldPrice = _currencyService.ConvertFromPrimaryStoreCurrency(oldPriceBase, _workContext.WorkingCurrency);
                        var finalPriceWithoutDiscount = _currencyService.ConvertFromPrimaryStoreCurrency(finalPriceWithoutDiscountBase, _workContext.WorkingCurrency);
                        var finalPriceWithDiscount = _currencyService.ConvertFromPrimaryStoreCurrency(finalPriceWithDiscountBase, _workContext.WorkingCurrency);

                        // The old price is shown only when it is above zero and differs from the
                        // undiscounted final price. Old 50 with final 40 shows both; old 40 with
                        // final 40 shows no old price.
                        if (finalPriceWithoutDiscountBase != oldPriceBase && oldPriceBase > decimal.Zero)
                            productAttributeOverview.ProductPrice.OldPrice = _priceFormatter.FormatPrice(oldPrice);

                        productAttributeOverview.ProductPrice.Price = _priceFormatter.FormatPrice(finalPriceWithoutDiscount);

                        // A separate discounted price is shown only when discounts change the
                        // price, and PriceValue takes the discounted figure. With 40 without
                        // discount and 36 with it, Price is 40, PriceWithDiscount 36 and
                        // PriceValue 36.
                        if (finalPriceWithoutDiscountBase != finalPriceWithDiscountBase)
                            productAttributeOverview.ProductPrice.PriceWithDiscount = _priceFormatter.FormatPrice(finalPriceWithDiscount);

                        productAttributeOverview.ProductPrice.PriceValue = finalPriceWithDiscount;

                        productAttributeOverview.ProductPrice.DisplayTaxShippingInfo = _catalogSettings.DisplayTaxShippingInfoProductDetailsPage
                            && product.IsShipEnabled && !product.IsFreeShipping;

                        // The per-unit base price is computed from the discounted price in primary
                        // store currency, before conversion to the working currency.
                        productAttributeOverview.ProductPrice.BasePricePAngV = _priceFormatter.FormatBasePrice(product, finalPriceWithDiscountBase);

                        productAttributeOverview.ProductPrice.CurrencyCode = _workContext.WorkingCurrency.CurrencyCode;

                        // Rental products also get the discounted price wrapped in the product's
                        // rental period text.
                        if (product.IsRental)
                        {
                            //rental product
                            productAttributeOverview.ProductPrice.IsRental = true;
                            var priceStr = _priceFormatter.FormatPrice(finalPriceWithDiscount);
                            productAttributeOverview.ProductPrice.RentalPrice = _priceFormatter.FormatRentalProductPeriod(product, priceStr);
                        }
                    }

                }
                else
                {
                    //hide prices
                    productAttributeOverview.ProductPrice.HidePrices = true;
                    productAttributeOverview.ProductPrice.OldPrice = null;
                    productAttributeOverview.ProductPrice.Price = null;
                }


                //product attributes
                var productAttributeMapping = _productAttributeService.GetProductAttributeMappingsByProductId(product.Id);

                // A null mapping list is replaced with an empty one, so the loop below adds no
                // attributes.
                if (productAttributeMapping == null)
                    productAttributeMapping = new List<ProductAttributeMapping>();

                foreach (var attribute in productAttributeMapping)
                {
                    var productAttributeModel = new ProductDetailsModel.ProductAttributeModel
                    {
                        Id = attribute.Id,
                        ProductId = product.Id,
                        ProductAttributeId = attribute.ProductAttributeId,
                        Name = _localizationService.GetLocalized(attribute.ProductAttribute, x => x.Name),
                        Description = _localizationService.GetLocalized(attribute.ProductAttribute, x => x.Description),
                        TextPrompt = attribute.TextPrompt,
                        IsRequired = attribute.IsRequired,
                        AttributeControlType = attribute.AttributeControlType,
                        DefaultValue = attribute.DefaultValue,
                        HasCondition = !string.IsNullOrEmpty(attribute.ConditionAttributeXml)
                    };

                    // Allowed upload extensions are stored comma separated. "jpg,png" becomes two
                    // entries, and blank segments are dropped.
                    if (!string.IsNullOrEmpty(attribute.ValidationFileAllowedExtensions))
                    {
                        productAttributeModel.AllowedFileExtensions = attribute.ValidationFileAllowedExtensions
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .ToList();
                    }


                    // Only control types for which ShouldHaveValues is true get value models; for
                    // the others Values stays empty.
                    if (attribute.ShouldHaveValues())
                    {
                        //values
                        var attributeValues = _productAttributeService.GetProductAttributeValues(attribute.Id);
                        foreach (var value in attributeValues)
                        {
                            var valueModel = new ProductDetailsModel.ProductAttributeValueModel
                            {
                                Id = value.Id,
                                Name = _localizationService.GetLocalized(value, x => x.Name),
                                ColorSquaresRgb = value.ColorSquaresRgb, //used with "Color squares" attribute type
                                IsPreSelected = value.IsPreSelected,
                            };
                            productAttributeModel.Values.Add(valueModel);

                            //display price if allowed
                            if (_permissionService.Authorize(StandardPermissionProvider.DisplayPrices))
                            {
                                // Each value's price adjustment is tax-adjusted and converted to
                                // the working currency. The sign is written first and the
                                // magnitude formatted after it, so -2.5 becomes "-" followed by
                                // the formatted 2.5. A zero adjustment sets no text, but
                                // PriceAdjustmentValue still records 0.
                                var attributeValuePriceAdjustment = _priceCalculationService.GetProductAttributeValuePriceAdjustment(value, _workContext.CurrentCustomer);
                                var priceAdjustmentBase = _taxService.GetProductPrice(product, attributeValuePriceAdjustment, out var _);
                                var priceAdjustment = _currencyService.ConvertFromPrimaryStoreCurrency(priceAdjustmentBase, _workContext.WorkingCurrency);
                                if (priceAdjustmentBase > decimal.Zero)
                                    valueModel.PriceAdjustment = "+" + _priceFormatter.FormatPrice(priceAdjustment, false, false);
                                else if (priceAdjustmentBase < decimal.Zero)
                                    valueModel.PriceAdjustment = "-" + _priceFormatter.FormatPrice(-priceAdjustment, false, false);

                                valueModel.PriceAdjustmentValue = priceAdjustment;
                            }

                            // The image-square picture model is cached by picture id, connection
                            // security and store. An id that finds no picture caches an empty
                            // PictureModel.
                            if (value.ImageSquaresPictureId > 0)
                            {
                                //image squares are used with "Image squares" attribute type
                                var pictureCacheKey = string.Format(NopModelCacheDefaults.ProductAttributeImageSquarePictureModelKey
                                    , value.ImageSquaresPictureId
                                    , _webHelper.IsCurrentConnectionSecured()
                                    , _storeContext.CurrentStore.Id);

                                valueModel.ImageSquaresPictureModel = _cacheManager.Get(pictureCacheKey, () =>
                                {
                                    var imageSquaresPicture = _pictureService.GetPictureById(value.ImageSquaresPictureId);
                                    if (imageSquaresPicture != null)
                                    {
                                        return new PictureModel
                                        {
                                            FullSizeImageUrl = _pictureService.GetPictureUrl(imageSquaresPicture),
                                            ImageUrl = _pictureService.GetPictureUrl(imageSquaresPicture,
                                                _mediaSettings.ImageSquarePictureSize)
                                        };
                                    }
                                    return new PictureModel();
                                });
                            }

                            valueModel.PictureId = value.PictureId;
                        }

                    }

                    productAttributeOverview.ProductAttributes.Add(productAttributeModel);
                }

                if (product.IsRental)
                {
                    productAttributeOverview.IsRental = true;
                }

                bundleProductAttributeModel.Products.Add(productAttributeOverview);

            }

            return bundleProductAttributeModel;

        }

        /// <summary>
        /// Renders the bundle list for the product shown in the widget zone. It returns empty
        /// content when the license check on the stored license settings fails or the feature is
        /// disabled for the current store. Otherwise it builds one overview per active bundle of
        /// that product in the current store and passes the list to the view.
        /// </summary>
        public IViewComponentResult Invoke(string widgetZone, object additionalData)
        {
            var bundledDiscountsSetting =
            _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);

            #region License

            var licenseImplementer = new global::DalmeRen.Core.LicenseImplementer();
            var licenseActive = licenseImplementer.IsLicenseActive(bundledDiscountsSetting.LicenseKey, bundledDiscountsSetting.OtherLicenseSettings);
            if (!licenseActive)
                return Content("");

            #endregion License

            if (!bundledDiscountsSetting.BundledDiscountsEnabled)
                return Content("");

            var bundleOverviewList = new BundleOverviewListModel();

            // The product id is read by reflection from a property named productId on
            // additionalData and converted with Convert.ToInt32. A value of zero or below throws.
            int productId = Convert.ToInt32(additionalData.GetType().GetProperty("productId").GetValue(additionalData, null));
            if (productId <= 0)
                throw new ArgumentNullException("No product found with the specified id");

            bundleOverviewList = new BundleOverviewListModel();
            List<BundleMaster> activeBundles = _bundledDiscountsService.GetActiveStoreBundlesByProductId(productId, _storeContext.CurrentStore.Id);

            bundleOverviewList.BundleTitle = bundledDiscountsSetting.BundleTitle;
            bundleOverviewList.HasReferenceProducts = false;

            foreach (BundleMaster bundle in activeBundles)
            {

                BundleOverviewModel bundleOverview = new BundleOverviewModel();
                bundleOverview.BundleId = bundle.Id;
                bundleOverview.BundleName = bundle.Name;
                decimal discountAmount = bundle.DiscountAmount; //Used later in multiple places.
                bundleOverview.BundleDiscountAmount = discountAmount; // Used in Ajax grid where we need decimal value directly without store conversion

                #region Discount Amount on PD Page

                // A fixed discount is converted to the working currency, shown as a formatted
                // price, and BundleDiscountAmount is replaced with the converted number. A
                // percentage discount keeps the raw number and displays it with a percent sign, so
                // 15 becomes "15%".
                if (!bundle.UsePercentage)
                {
                    decimal discountAmountConverted = _currencyService.ConvertFromPrimaryStoreCurrency(discountAmount, _workContext.WorkingCurrency);
                    bundleOverview.BundleDiscountAmount = discountAmountConverted;
                    bundleOverview.DiscountAmount = _priceFormatter.FormatPrice(discountAmountConverted, true, false);//In viewing we need formatted price

                }
                else
                {
                    bundleOverview.DiscountAmount = discountAmount.ToString() + "%";
                }

                #endregion Discount Amount on PD Page

                //add reference products
                List<BundledProductMapping> referenceProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundle.Id);
                // HasReferenceProducts becomes true as soon as any bundle has a reference product
                // and is not reset for later bundles in this call.
                if (referenceProducts.Any())
                {
                    bundleOverviewList.HasReferenceProducts = true;
                }

                var bundleProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundle.Id);
                // Products for the price total: the reference products fetched by id, plus the
                // base product appended afterwards.
                var productsListByIds = _productService.GetProductsByIds(bundleProducts.Select(_ => _.ReferenceProductId).ToArray());
                productsListByIds.Add(_productService.GetProductById(bundle.BaseProductId));

                decimal bundleTotal = decimal.Zero;

                // The bundle total is each product's discounted final price times its order
                // minimum quantity, before tax and in primary store currency. Products at 20
                // (minimum 1) and 30 (minimum 2) give 20 + 60 = 80.
                foreach (var product in productsListByIds)
                    bundleTotal += (_priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer, decimal.Zero, true)
                                           * product.OrderMinimumQuantity);

                bundleTotal = _currencyService.ConvertFromPrimaryStoreCurrency(bundleTotal, _workContext.WorkingCurrency);
                // The bundle total comes back in primary store currency and is converted so it
                // matches bundleTotal.
                decimal totalCost = _currencyService.ConvertFromPrimaryStoreCurrency(_bundledDiscountsService.CalculateBundleTotalCost(bundle.Id), _workContext.WorkingCurrency);
                // The shown amount is the converted bundle total minus the converted value from
                // CalculateBundleTotalCost. Totals of 80 and 70 show 10, formatted in the working
                // currency.
                bundleOverview.TotalDiscountCost = _priceFormatter.FormatPrice(bundleTotal - totalCost, true, false);

                // Reference products are listed in mapping order, each with name, search-engine
                // name and a default picture at cart thumbnail size. The product is fetched twice
                // per reference, once for the name and once for the search-engine name.
                foreach (BundledProductMapping productMapping in referenceProducts)
                {
                    ProductOverview productOverview = new ProductOverview();
                    productOverview.ProductId = productMapping.ReferenceProductId;
                    productOverview.ProductName = _productService.GetProductById(productOverview.ProductId).Name;
                    productOverview.SeName = _urlRecordService.GetSeName(_productService.GetProductById(productOverview.ProductId));

                    //picture
                    var pictureSize = _mediaSettings.CartThumbPictureSize;
                    var defaultPictureCacheKey = string.Format(NopModelCacheDefaults.ProductDefaultPictureModelKey, productOverview.ProductId, pictureSize, true, _workContext.WorkingLanguage.Id, _webHelper.IsCurrentConnectionSecured(), _storeContext.CurrentStore.Id);
                    productOverview.DefaultPictureModel = _cacheManager.Get(defaultPictureCacheKey, () =>
                    {
                        var picture = _pictureService.GetPicturesByProductId(productOverview.ProductId, 1).FirstOrDefault();
                        return new PictureModel
                        {
                            ImageUrl = _pictureService.GetPictureUrl(picture, pictureSize),
                            FullSizeImageUrl = _pictureService.GetPictureUrl(picture, 0),
                            Title = picture != null && !string.IsNullOrEmpty(picture.TitleAttribute) ? picture.TitleAttribute : string.Format(_localizationService.GetResource("Media.Product.ImageLinkTitleFormat.Details"), productOverview.ProductName),
                            AlternateText = picture != null && !string.IsNullOrEmpty(picture.AltAttribute) ? picture.AltAttribute : string.Format(_localizationService.GetResource("Media.Product.ImageAlternateTextFormat.Details"), productOverview.ProductName)
                        };
                    });

                    bundleOverview.ReferenceProducts.Add(productOverview);
                }

                //add base product
                Product baseProduct = _productService.GetProductById(_bundledDiscountsService.GetBundleById(bundleOverview.BundleId).BaseProductId);
                bundleOverview.BaseProduct.ProductId = baseProduct.Id;
                bundleOverview.BaseProduct.ProductName = baseProduct.Name;
                bundleOverview.BaseProduct.SeName = _urlRecordService.GetSeName(baseProduct);

                //picture
                var baseProductPictureSize = _mediaSettings.CartThumbPictureSize;
                var baseProductPictureCacheKey = string.Format(NopModelCacheDefaults.ProductDefaultPictureModelKey, baseProduct.Id, baseProductPictureSize, true, _workContext.WorkingLanguage.Id, _webHelper.IsCurrentConnectionSecured(), _storeContext.CurrentStore.Id);
                bundleOverview.BaseProduct.DefaultPictureModel = _cacheManager.Get(baseProductPictureCacheKey, () =>
                {
                    var picture = _pictureService.GetPicturesByProductId(baseProduct.Id, 1).FirstOrDefault();
                    return new PictureModel
                    {
                        ImageUrl = _pictureService.GetPictureUrl(picture, baseProductPictureSize),
                        FullSizeImageUrl = _pictureService.GetPictureUrl(picture, 0),
                        Title = picture != null && !string.IsNullOrEmpty(picture.TitleAttribute) ? picture.TitleAttribute : string.Format(_localizationService.GetResource("Media.Product.ImageLinkTitleFormat.Details"), baseProduct.Name),
                        AlternateText = picture != null && !string.IsNullOrEmpty(picture.AltAttribute) ? picture.AltAttribute : string.Format(_localizationService.GetResource("Media.Product.ImageAlternateTextFormat.Details"), baseProduct.Name)
                    };
                });

                bundleOverviewList.BundleList.Add(bundleOverview);

            }
            // With no active bundles the view still renders, receiving an empty BundleList and
            // HasReferenceProducts false.
            return View("~jalnenix-bundle-discount/Views/_WidgetsBundledDiscounts.cshtml", bundleOverviewList);
        }
        #endregion

    }
}
