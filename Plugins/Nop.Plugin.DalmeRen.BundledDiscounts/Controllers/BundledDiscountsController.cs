using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;
using Nop.Plugin.DalmeRen.BundledDiscounts.Factories;
using Nop.Plugin.DalmeRen.BundledDiscounts.Models;
using Nop.Plugin.DalmeRen.BundledDiscounts.Services;
using Nop.Plugin.DalmeRen.BundledDiscounts.Validators;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Shipping.Date;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Vendors;
using Nop.Web.Areas.Admin.Helpers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Extensions;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Themes;
using Nop.Web.Framework.UI;
using Nop.Web.Infrastructure.Cache;
using Nop.Web.Models.Catalog;
using Nop.Web.Models.Media;
using Nop.Web.Models.ShoppingCart;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DalmeRen.Core;
using DalmeRen.Core.Enums;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Controllers
{
    public class BundledDiscountsController : BasePluginController
    {
        #region Fields Init

        /// <summary>
        /// Services resolved by dependency injection; each field is set once in the constructor and
        /// only read afterwards by the actions of the current request.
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
        private readonly IPluginService _pluginService;

        /// <summary>
        /// Settings objects are injected already loaded and read directly, while the plugin's own
        /// BundledDiscountsSetting is loaded through the setting service on each request, for the
        /// store or scope that action needs.
        /// </summary>
        private readonly MediaSettings _mediaSettings;
        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly CatalogSettings _catalogSettings;
        private readonly OrderSettings _orderSettings;
        private readonly TaxSettings _taxSettings;
        private readonly CustomerSettings _customerSettings;
        /// <summary>
        /// Widget settings are the one injected settings object the controller changes: Configure
        /// adds the plugin's system name to its active widget list and saves it.
        /// </summary>
        private readonly WidgetSettings _widgetSettings;
        private readonly IDateRangeService _dateRangeService;
        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IUrlRecordService _urlRecordService;
        private readonly IThemeContext _themeContext;
        private readonly INotificationService _notificationService;
        private readonly IGenericAttributeService _genericAttributeService;
        /// <summary>
        /// The factory builds the JSON grid models for the bundle list, the bundled products list
        /// and the add-product popup list.
        /// </summary>
        private readonly IBundledDiscountFactory _bundledDiscountFactory;

        #endregion

        #region Ctor

        /// <summary>
        /// Stores every injected dependency in its matching field and does nothing else, so no
        /// service is called while the controller is being constructed.
        /// </summary>
        public BundledDiscountsController(IBundledDiscountsService bundledDiscountsService,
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
            IPluginService pluginService,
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
            IHttpContextAccessor httpContextAccessor,
            IUrlRecordService urlRecordService,
            INotificationService notificationService,
            IGenericAttributeService genericAttributeService,
            IBundledDiscountFactory bundledDiscountFactory)
        {
            _bundledDiscountsService = bundledDiscountsService;
            _settingService = settingService;
            _storeService = storeService;
            _categoryService = categoryService;
            _manufacturerService = manufacturerService;
            _vendorService = vendorService;
            _measureService = measureService;
            _productService = productService;
            _workContext = workContext;
            _storeContext = storeContext;
            _shoppingCartService = shoppingCartService;
            _pictureService = pictureService;
            _localizationService = localizationService;
            _productAttributeService = productAttributeService;
            _productAttributeFormatter = productAttributeFormatter;
            _productAttributeParser = productAttributeParser;
            _taxService = taxService;
            _currencyService = currencyService;
            _priceCalculationService = priceCalculationService;
            _priceFormatter = priceFormatter;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _checkoutAttributeService = checkoutAttributeService;
            _permissionService = permissionService;
            _downloadService = downloadService;
            _cacheManager = cacheManager;
            _webHelper = webHelper;
            _customerActivityService = customerActivityService;
            _logger = logger;
            _pluginService = pluginService;
            _mediaSettings = mediaSettings;
            _shoppingCartSettings = shoppingCartSettings;
            _catalogSettings = catalogSettings;
            _orderSettings = orderSettings;
            _taxSettings = taxSettings;
            _customerSettings = customerSettings;
            _widgetSettings = widgetSettings;
            _dateRangeService = dateRangeService;
            _themeContext = themeContext;
            _hostingEnvironment = hostingEnvironment;
            _httpContextAccessor = httpContextAccessor;
            _urlRecordService = urlRecordService;
            _notificationService = notificationService;
            _genericAttributeService = genericAttributeService;
            _bundledDiscountFactory = bundledDiscountFactory;
        }

        #endregion
        #region Methods to ajax action Product detail page

        /// <summary>
        /// Answers an AJAX post made when a bundled product's attribute inputs change: it rebuilds
        /// the attribute XML from the bundle form names, then returns that combination's SKU, MPN,
        /// GTIN, stock message and, when allowed, its formatted unit price as JSON.
        /// </summary>
        [HttpPost]
        public ActionResult ProductDetails_AttributeChange(int productId, IFormCollection form)
        {
            var product = _productService.GetProductById(productId);
            // An unknown product id returns a NullJsonResult rather than throwing.
            if (product == null)
                return new NullJsonResult();

            //attributes
            var attributesXml = ParseProductAttributes(product, form);

            //rental attributes
            DateTime? rentalStartDate = null;
            DateTime? rentalEndDate = null;
            // Rental dates are read only for rental products; for every other product both stay
            // null when passed to the price calculation.
            if (product.IsRental)
            {
               ParseRentalDates(product, form, out rentalStartDate, out rentalEndDate);
            }

            //sku, mpn and gtin
            var sku = _productService.FormatSku(product, attributesXml);
            var mpn = _productService.FormatMpn(product, attributesXml);
            var gtin = _productService.FormatGtin(product, attributesXml);

            // The price stays an empty string when the customer lacks the DisplayPrices permission
            // or when the product takes a customer-entered price.
            string price = string.Empty;
            if (_permissionService.Authorize(StandardPermissionProvider.DisplayPrices))
            {
                if (!product.CustomerEntersPrice)
                {
                    //we do not calculate price of "customer enters price" option is enabled
                    var finalPrice = _priceCalculationService.GetUnitPrice(product, _workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, 1, attributesXml, 0, rentalStartDate, rentalEndDate, true, out _, out _);
                    // The unit price above is for quantity 1, with a customer-entered price of 0
                    // and discounts included; the tax service adjusts it to the customer's tax
                    // display, and only then is it converted from the primary store currency into
                    // the working currency and formatted.
                    var finalPriceWithDiscountBase = _taxService.GetProductPrice(product, finalPrice, out _);
                    var finalPriceWithDiscount = _currencyService.ConvertFromPrimaryStoreCurrency(finalPriceWithDiscountBase, _workContext.WorkingCurrency);
                    price = _priceFormatter.FormatPrice(finalPriceWithDiscount);
                }
            }

            // Stock text is computed from the parsed attribute XML, just as the SKU, MPN and GTIN
            // above are.
            var stockAvailability = _productService.FormatStockMessage(product, attributesXml);

            // These two id lists and the two value strings below are never filled, so the JSON
            // always carries empty arrays and empty strings under those keys.
            var enabledAttributeIds = new List<int>();
            var disabledAttributeIds = new List<int>();

            var gtinValue = string.Empty;
            var mpnValue = string.Empty;

            // The anonymous type's property names become the JSON keys, so renaming a property
            // changes the response the page receives.
            return Json(new
            {
                gtin = gtin,
                mpn = mpn,
                sku = sku,
                price = price,
                stockAvailability = stockAvailability,
                enabledattributemapping = enabledAttributeIds.ToArray(),
                disabledattributemapping = disabledAttributeIds.ToArray(),
                gtinValue = gtinValue,
                mpnValue = mpnValue
            });
        }

        #endregion

        #region Cart related ajax methods (add to cart functionality)

        /// <summary>
        /// This Methods executes Bundle Products in cart (Valid from v. Version 1.0) 
        /// Homepage, Product list page, PRoduct Detail Page, Shopping Cart pages
        /// </summary>
        /// <param name="bundleId">Get BundleId</param>
        /// <param name="form">Form as per different pages are generate</param>
        /// <returns>Returns model </returns>
        [NonAction]
        public IList<string> AddBundleToCart(int bundleId, IFormCollection form)
        {
            // A zero or negative bundle id is rejected with ArgumentNullException before any
            // lookup is made.
            if (bundleId <= 0)
                throw new ArgumentNullException(nameof(bundleId));

            //validate bundle
            var validateAttributeWarnings = ValidateBundle(bundleId, form);
            // Validation covers every product before anything is added, so a warning on any
            // product leaves the cart untouched and all the warnings are returned together.
            if (validateAttributeWarnings.Any())
                return validateAttributeWarnings;

            //get bundle attributes
            var bundle = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleId);

            //get products
            var products = bundle.Select(a => a.ReferenceProductId).ToList();

            //add base product to cart in bundle
            products.Add(_bundledDiscountsService.GetBundleById(bundleId).BaseProductId);

            //add all product to cart from bundle
            var warnings = new List<string>();
            foreach (var productId in products)
            {
                // The base product was appended last, so it is added after the reference products.
                // A product listed twice in the bundle is added twice. The cart's warnings are
                // gathered and returned; a product that is not simple (null) is skipped.
                warnings.AddRange(AddProductToCart(productId, form) ?? new List<string>());
            }
            // A warning for one product does not stop the loop, so products added before and after
            // it stay in the cart and the caller receives all the collected warnings.
            return warnings;
        }

        /// <summary>
        /// This Methods executes Product(s) inside Bundle or Base Product in cart (Valid from v. Version 1.0) 
        /// Homepage, Product list page, PRoduct Detail Page, Shopping Cart Page
        /// </summary>
        /// <param name="productId">Get ProductId</param>
        /// <param name="form">Form as per different pages are generate</param>
        /// <returns>Returns model</returns>
        [NonAction]
        public IList<string> AddProductToCart(int productId, IFormCollection form)
        {
            // A non-positive id throws ArgumentNullException and an id with no product throws
            // KeyNotFoundException, so callers get an exception, not a warning, for a bad id.
            if (productId <= 0)
                throw new ArgumentNullException(nameof(productId));
            var warnings = new List<string>();

            var product = _productService.GetProductById(productId);
            if (product == null)
                throw new KeyNotFoundException("Product Could Not Be found");

            //only simple products
            if (product.ProductType != ProductType.SimpleProduct)
                return null;

            // The id of a cart item being edited comes from a form key matched case-insensitively
            // against addtocart_{productId}.UpdatedShoppingCartItemId; a missing key or a
            // non-numeric value leaves 0, which means a new item is added.
            var updatecartitemid = 0;
            foreach (var key in form.Keys)
                if (key.Equals($"addtocart_{productId}.UpdatedShoppingCartItemId", StringComparison.InvariantCultureIgnoreCase))
                {
                    int.TryParse(form[key], out updatecartitemid);
                    break;
                }

            //allow editing?
            //1. setting enabled
            //2. simple product
            //3. has ShoppingCartItemId
            ShoppingCartItem updatecartitem = null;
            // Editing applies only when the store allows cart item editing and a positive id was
            // posted; the item is then searched for in the current customer's shopping cart for
            // the current store.
            if (_shoppingCartSettings.AllowCartItemEditing && updatecartitemid > 0)
            {
                    updatecartitem = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer,
                        ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id)
                        .FirstOrDefault(x => x.Id == updatecartitemid);
                    //not found?
                    if (updatecartitem != null && product.Id != updatecartitem.ProductId)
                    {
                        // A cart item that belongs to a different product ends the call with null,
                        // which AddBundleToCart treats as no warnings; an id that matches no item
                        // leaves updatecartitem null, so the product is added as a new item
                        // instead.
                        return null;
                    }
            }

            // The customer-entered price stays 0 unless the product takes one and the form holds
            // bundled_product_price_{productId}; a value that does not parse under the current
            // culture also leaves 0.
            decimal customerEnteredPriceConverted = 0;
            if (product.CustomerEntersPrice)
            {
                foreach (var key in form.Keys)
                    if (key.Equals($"bundled_product_price_{productId}", StringComparison.InvariantCultureIgnoreCase))
                    {

                        if (!decimal.TryParse(form[key], out var customerEnteredPrice))
                            break;
                        // The entered amount is in the working currency and is converted to the
                        // primary store currency before it is passed to the cart service.
                        customerEnteredPriceConverted = _currencyService.ConvertToPrimaryStoreCurrency(customerEnteredPrice, _workContext.WorkingCurrency);
                        break;
                    }
            }

            // The default quantity is the product's minimum order quantity when that is above 1,
            // otherwise 1: a minimum of 3 gives 3, while a minimum of 0 or 1 gives 1.
            int quantityToAdd = product.OrderMinimumQuantity > 1 ? product.OrderMinimumQuantity : 1;
    
            foreach (var key in form.Keys)
                if (key.Equals($"bundled_product_qty_{productId}", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A posted bundled_product_qty_{productId} replaces the default; because
                    // TryParse writes 0 on failure, a non-numeric value sends a quantity of 0
                    // rather than the default.
                    int.TryParse(form[key], out quantityToAdd);
                    break;
                }

            // Attributes are parsed from the bundled_product_ input names, so each product of the
            // bundle reads only its own inputs from the shared form.
            var attributesXml = ParseProductAttributes(product, form);

            //rental attributes
            DateTime? rentalStartDate = null;
            DateTime? rentalEndDate = null;
            if (product.IsRental)
            {
                ParseRentalDates(product, form, out rentalStartDate, out rentalEndDate);
            }

            // Bundle products are always added to the shopping cart, never to a wishlist.
            var cartType = ShoppingCartType.ShoppingCart;

            // With no item to edit, the product goes through AddToCart; otherwise the existing
            // item is updated in place.
            if (updatecartitem == null)
            {
                warnings.AddRange(_shoppingCartService.AddToCart(_workContext.CurrentCustomer, product,
                    cartType, _storeContext.CurrentStore.Id,
                    attributesXml, customerEnteredPriceConverted,
                    rentalStartDate, rentalEndDate, quantityToAdd));
            }
            else
            {
                //get existing shopping cart
                var cart = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id);

                // Looks for another item in the same cart with the same product, attribute XML,
                // entered price and rental dates, which would become a duplicate once the edited
                // item takes these values.
                var otherCartItemWithSameParameters = _shoppingCartService.FindShoppingCartItemInTheCart(
                    cart, updatecartitem.ShoppingCartType, product, attributesXml, customerEnteredPriceConverted,
                    rentalStartDate, rentalEndDate);
                // If the match is the edited item itself there is no duplicate, so the variable is
                // cleared to keep the edited item from being deleted below.
                if (otherCartItemWithSameParameters != null &&
                    otherCartItemWithSameParameters.Id == updatecartitem.Id)
                {
                    //the same shopping cart item found (the same item). update it
                    otherCartItemWithSameParameters = null;
                }

                // The edited item receives the new attributes, price, rental dates and quantity in
                // one update, and this update's warnings decide whether the duplicate is removed.
                warnings.AddRange(_shoppingCartService.UpdateShoppingCartItem(_workContext.CurrentCustomer,
                    updatecartitem.Id, attributesXml, customerEnteredPriceConverted,
                    rentalStartDate, rentalEndDate, quantityToAdd));

                // The duplicate is deleted only after a warning-free update; its quantity is not
                // added to the edited item, so the cart keeps only the posted quantity.
                if (otherCartItemWithSameParameters != null && !warnings.Any())
                {
                    //delete the same shopping cart item (the other one)
                    _shoppingCartService.DeleteShoppingCartItem(otherCartItemWithSameParameters);
                }
            }

            // On warnings the method returns before logging, so the activity log records only
            // successful additions and updates.
            if (warnings.Any())
                return warnings;

            //activity log
            _customerActivityService.InsertActivity("PublicStore.AddToShoppingCart", string.Format(_localizationService.GetResource("ActivityLog.PublicStore.AddToShoppingCart"), product.Name));

            // An empty list means success; the null returned for non-simple products or for a cart
            // item of another product is a separate outcome that callers have to allow for.
            return new List<string>();
        }

        #endregion

        #region AttributesParse

        /// <summary>
        /// Parse product attributes on the product details page
        /// </summary>
        /// <param name="product">Product</param>
        /// <param name="form">Form</param>
        /// <returns>Parsed attributes</returns>
        [NonAction]
        protected virtual string ParseProductAttributes(Product product, IFormCollection form)
        {
            //product attributes  
            if (product is null)
                throw new ArgumentNullException(nameof(product));
            
            // Each AddProductAttribute call returns a new XML string built on the previous one, so
            // the result accumulates across all mappings, starting from an empty string that means
            // no attributes.
            var attributesXml = string.Empty;
            
            // Mappings of the product; form inputs are keyed by mapping id, not by the shared
            // product attribute id.
            var productAttributes = _productAttributeService.GetProductAttributeMappingsByProductId(product.Id);
            foreach (var attribute in productAttributes)
            {
                // The input name joins the product id and the mapping id, so product 12 with
                // mapping 5 gives bundled_product_option_12_5, which keeps each bundle product's
                // inputs apart in one form.
                var controlId = $"bundled_product_option_{product.Id}_{attribute.Id}";
                StringValues ctrlAttributes;

                switch (attribute.AttributeControlType)
                {
                    // Single-choice controls post one value id. It is read with int.Parse, so a
                    // non-numeric value throws FormatException out of the method, and a value of 0
                    // or less adds nothing.
                    case AttributeControlType.DropdownList:
                    case AttributeControlType.RadioList:
                    case AttributeControlType.ColorSquares:
                    case AttributeControlType.ImageSquares:


                        ctrlAttributes = form[controlId];
                        if (!StringValues.IsNullOrEmpty(ctrlAttributes))
                        {
                            var selectedAttributeId = int.Parse(ctrlAttributes);
                            if (selectedAttributeId > 0)
                                //save attribute
                                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                    attribute, selectedAttributeId.ToString());
                        }

                        break;
                    // Checkboxes post a comma-separated list of value ids, so 3,7 adds two entries
                    // for this mapping; the split drops empty pieces, and each remaining piece
                    // must parse as an integer or int.Parse throws.
                    case AttributeControlType.Checkboxes:
                        {
                            ctrlAttributes = form[controlId];
                            if (!StringValues.IsNullOrEmpty(ctrlAttributes))
                            {
                                var cblAttributes = ctrlAttributes.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var item in cblAttributes)
                                {
                                    var selectedAttributeId = int.Parse(item);
                                    if (selectedAttributeId > 0)
                                        //save attribute
                                        attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                            attribute, selectedAttributeId.ToString());
                                }
                            }
                            break;
                        }
                    // Read-only checkboxes ignore the form and take every value marked as
                    // pre-selected in the database.
                    case AttributeControlType.ReadonlyCheckboxes:
                        {
                            //load read-only (already server-side selected) values
                            var attributeValues = _productAttributeService.GetProductAttributeValues(attribute.Id);
                            foreach (var selectedAttributeId in attributeValues.Where(v => v.IsPreSelected).Select(v => v.Id).ToList())
                            {
                                //save attribute
                                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                    attribute, selectedAttributeId.ToString());
                            }

                            break;
                        }
                    // Text is trimmed before it is stored, and a value of only spaces passes the
                    // empty check and is stored as an empty string.
                    case AttributeControlType.TextBox:
                    case AttributeControlType.MultilineTextbox:
                        {
                            ctrlAttributes = form[controlId];
                            if (!StringValues.IsNullOrEmpty(ctrlAttributes))
                            {
                                var enteredText = ctrlAttributes.ToString().Trim();
                                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                    attribute, enteredText);
                            }

                            break;
                        }

                    // A date arrives as three inputs with the suffixes _day, _month and _year. Any
                    // missing, non-numeric or impossible part, such as day 31 with month 2, throws
                    // inside the try below, and the attribute is then left out.
                    case AttributeControlType.Datepicker:
                        {
                            var dayControlId = $"{controlId}_day";
                            var monthControlId = $"{controlId}_month";
                            var yearControlId = $"{controlId}_year";

                            var day = form[dayControlId];
                            var month = form[monthControlId];
                            var year = form[yearControlId];

                            DateTime? selectedDate = null;
                            try
                            {
                                selectedDate = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
                            }
                            catch
                            {
                                // ignored
                            }

                            if (selectedDate.HasValue)
                            {
                                // The date is stored with the D format, the long date pattern of
                                // the current culture, so the stored text depends on the culture
                                // of the request.
                                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                    attribute, selectedDate.Value.ToString("D"));
                            }

                            break;
                        }

                    // A file upload posts the GUID of a download that was uploaded earlier; the
                    // attribute is added only when the GUID parses and a download with that GUID
                    // exists.
                    case AttributeControlType.FileUpload:
                        {
                            if (Guid.TryParse(form[controlId], out var downloadGuid))
                            {
                                var download = _downloadService.GetDownloadByGuid(downloadGuid);
                                if (download != null)
                                {
                                    attributesXml = _productAttributeParser.AddProductAttribute(attributesXml,
                                        attribute, download.DownloadGuid.ToString());
                                }
                            }

                            break;
                        }
                    // Any other control type adds nothing.
                    default:
                        break;
                }

            }

            //validate conditional attributes (if specified)
            foreach (var attribute in productAttributes)
            {
                // This pass runs after every mapping is parsed because a condition can depend on
                // another attribute's selection. Attributes whose condition is not met are
                // removed, and a null result means the attribute has no condition. Later
                // attributes in the loop are checked against the XML with earlier removals
                // applied, but attributes checked earlier are not checked again.
                var conditionMet = _productAttributeParser.IsConditionMet(attribute, attributesXml);
                if (conditionMet.HasValue && !conditionMet.Value)
                {
                    attributesXml = _productAttributeParser.RemoveProductAttribute(attributesXml, attribute);
                }
            }

            //gift cards
            if (product.IsGiftCard)
            {
                    // Gift card fields default to empty strings, and the gift card attribute is
                    // added even when none of the five bundled_product_giftcard_{productId} keys
                    // were posted.
                    var recipientName = string.Empty;
                    var recipientEmail = string.Empty;
                    var senderName = string.Empty;
                    var senderEmail = string.Empty;
                    var giftCardMessage = string.Empty;
                    foreach (var formKey in form.Keys)
                    {
                        if (formKey.Equals($"bundled_product_giftcard_{product.Id}.RecipientName",
                            StringComparison.InvariantCultureIgnoreCase))
                            recipientName = form[formKey];

                        if (formKey.Equals($"bundled_product_giftcard_{product.Id}.RecipientEmail",
                            StringComparison.InvariantCultureIgnoreCase))
                            recipientEmail = form[formKey];

                        if (formKey.Equals($"bundled_product_giftcard_{product.Id}.SenderName",
                            StringComparison.InvariantCultureIgnoreCase))
                            senderName = form[formKey];

                        if (formKey.Equals($"bundled_product_giftcard_{product.Id}.SenderEmail",
                            StringComparison.InvariantCultureIgnoreCase))
                            senderEmail = form[formKey];

                        if (formKey.Equals($"bundled_product_giftcard_{product.Id}.Message",
                            StringComparison.InvariantCultureIgnoreCase))
                            giftCardMessage = form[formKey];
                    }
                    // Recipient and sender details are added to the same XML string that holds the
                    // attributes.
                    attributesXml = _productAttributeParser.AddGiftCardAttribute(attributesXml,
                        recipientName, recipientEmail, senderName, senderEmail, giftCardMessage);
            }
            // The result is an empty string when the product is not a gift card and no mapping
            // produced a value.
            return attributesXml;
        }
        /// <summary>
        /// Parse rental dates on the product details page
        /// </summary>
        /// <param name="product">Product</param>
        /// <param name="form">Form</param>
        [NonAction]
        protected virtual void ParseRentalDates(Product product, IFormCollection form, out DateTime? startDate,out DateTime? endDate)
        {
            if (product is null)
                throw new ArgumentNullException(nameof(product));

            // Both outputs start as null; if the start date parses and the end date fails,
            // startDate keeps its value while endDate stays null.
            startDate = null;
            endDate = null;

            // Input names carry the product id, so several rental products in one bundle form keep
            // separate dates.
            var startDateControlId = "bundled_product_rental_start_date_" + product.Id;
            var endDateControlId = "bundled_product_rental_end_date_" + product.Id;

            var ctrlStartDate = form[startDateControlId];
            var ctrlEndDate = form[endDateControlId];

            try
            {
                // Both dates must match the invariant culture's short date pattern, in month, day,
                // year order. A missing input reaches ParseExact as null and throws just as a
                // malformed one does.
                startDate = DateTime.ParseExact(ctrlStartDate, "d", CultureInfo.InvariantCulture);
                endDate = DateTime.ParseExact(ctrlEndDate, "d", CultureInfo.InvariantCulture);
            }
            catch (Exception exc)
            {
                // Only the exception message is logged, and the caller continues with whatever
                // dates were set before the failure.
                _logger.Error(exc.Message);
            }
        }

        #endregion

        #region Bundle Quantity Validation

        /// <summary>
        /// This Methods executes ValidateBundle and validate bundle for product before add all product in cart (Valid from v. Version 1.2) 
        /// </summary>
        /// <param name="bundleId">Get BundleId</param>
        /// <param name="form">Get Form Values</param>
        /// <returns>Returns model</returns>
        [NonAction]
        public IList<string> ValidateBundle(int bundleId, IFormCollection form)
        {
            // Same bundle id rule as AddBundleToCart: a zero or negative id throws
            // ArgumentNullException.
            if (bundleId <= 0)
                throw new ArgumentNullException(nameof(bundleId));
            var warnings = new List<string>();

            //get bundle attributes
            var bundle = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleId);
 
            //get products
            var products = bundle.Select(a => a.ReferenceProductId).ToList();

            //add base product to cart in bundle
            products.Add(_bundledDiscountsService.GetBundleById(bundleId).BaseProductId);

            //validate all product to cart from bundle
            foreach (var productId in products)
            {
                // A product id with no product makes ParseProductAttributes throw
                // ArgumentNullException, so a bundle that maps a missing product fails here.
                var product = _productService.GetProductById(productId);
                //attributes
                var attributesXml = ParseProductAttributes(product, form);

                // The price, rental and quantity reading below repeats AddProductToCart step by
                // step, so the values checked here are the values added later; a change to one has
                // to be made in the other as well.
                var customerEnteredPriceConverted = 0.0M;
                if (product.CustomerEntersPrice)
                {
                    foreach (var key in form.Keys)
                        if (key.Equals($"bundled_product_price_{productId}", StringComparison.InvariantCultureIgnoreCase))
                        {

                            if (!decimal.TryParse(form[key], out var customerEnteredPrice))
                                break;
                            customerEnteredPriceConverted = _currencyService.ConvertToPrimaryStoreCurrency(customerEnteredPrice, _workContext.WorkingCurrency);
                            break;
                        }
                }

                //rental attributes
                DateTime? rentalStartDate = null;
                DateTime? rentalEndDate = null;
                if (product.IsRental)
                {
                    ParseRentalDates(product, form, out rentalStartDate, out rentalEndDate);
                }

                // The quantity defaults to 1 or the minimum order quantity and is then overridden
                // by bundled_product_qty_{productId}; a non-numeric value gives 0 here too.
                int quantityToAdd = product.OrderMinimumQuantity > 1 ? product.OrderMinimumQuantity : 1;

                foreach (var key in form.Keys)
                    if (key.Equals($"bundled_product_qty_{productId}", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int.TryParse(form[key], out quantityToAdd);
                        break;
                    }

                // Every product of the bundle is checked and its warnings are appended, so the
                // customer sees the problems of all products at once; a product listed twice is
                // checked twice.
                warnings.AddRange(_shoppingCartService.GetShoppingCartItemWarnings(_workContext.CurrentCustomer,
                                ShoppingCartType.ShoppingCart, product, _storeContext.CurrentStore.Id, attributesXml,
                                customerEnteredPriceConverted, rentalStartDate, rentalEndDate, quantityToAdd, true));

            }
            // Both branches return a list, which is empty when every product passed.
            if (warnings.Any())
            {
                return warnings;
            }
            return new List<string>();
        }

        #endregion
        #region Cart Items
        /// <summary>
        /// This Methods executes Preapation of Mini ShoppingCart Item(Valid from v. Version 1.0) 
        /// Homepage, Product list page, PRoduct Detail Page, Shopping Cart Page
        /// </summary>
        /// <returns>Returns model</returns>
        [NonAction]
        protected virtual MiniShoppingCartModel PrepareMiniShoppingCartModel()
        {
            //minishopping cart
            var model = new MiniShoppingCartModel
            {
                ShowProductImages = _shoppingCartSettings.ShowProductImagesInMiniShoppingCart,
                DisplayShoppingCartButton = true,
                CurrentCustomerIsGuest = _workContext.CurrentCustomer.IsGuest(),
                AnonymousCheckoutAllowed = _orderSettings.AnonymousCheckoutAllowed,
            };
            // The cart is loaded only when the customer has cart items; otherwise the model keeps
            // its defaults with no items listed.
            if (_workContext.CurrentCustomer.HasShoppingCartItems)
            {
                var cart = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart,
                    _storeContext.CurrentStore.Id);

                // TotalProducts counts units, not lines: items with quantities 3 and 1 give 4.
                model.TotalProducts = cart.Sum(item => item.Quantity);

                if (cart.Any())
                {

                    //order totals
                    var subTotalIncludingTax = _workContext.TaxDisplayType == TaxDisplayType.IncludingTax && !_taxSettings.ForceTaxExclusionFromOrderSubtotal;
                    // The subtotal includes tax only when the customer sees prices including tax
                    // and the store does not force tax exclusion from the subtotal; the subtotal
                    // with discounts is the value shown.
                    _orderTotalCalculationService.GetShoppingCartSubTotal(cart, subTotalIncludingTax, out _, out _, out var subTotalWithDiscountBase, out _);
                    var subTotalWithDiscount = _currencyService.ConvertFromPrimaryStoreCurrency(subTotalWithDiscountBase, _workContext.WorkingCurrency);
                    model.SubTotal = _priceFormatter.FormatPrice(subTotalWithDiscount, false, _workContext.WorkingCurrency, _workContext.WorkingLanguage, subTotalIncludingTax);

                    var requiresShipping = _shoppingCartService.ShoppingCartRequiresShipping(cart);
                    // Whether checkout attributes exist is cached per store and per shipping flag;
                    // when the cart needs no shipping, attributes that require shipping are
                    // excluded from that check.
                    var checkoutAttributesCacheKey = string.Format(NopModelCacheDefaults.CheckoutAttributesExistKey, _storeContext.CurrentStore.Id, requiresShipping);
                    var hasCheckoutAttributes = _cacheManager.Get(checkoutAttributesCacheKey, () => _checkoutAttributeService.GetAllCheckoutAttributes(_storeContext.CurrentStore.Id, !requiresShipping).Any());

                    var validateMinOrderSubtotalAmount = _orderProcessingService.ValidateMinOrderSubtotalAmount(cart);

                    var downloadableProductsRequireRegistration = (_customerSettings.RequireRegistrationForDownloadableProducts
                        && cart.Any(c => c.Product.IsDownload));
                    // The checkout button shows only when terms of service are not on the cart
                    // page, the minimum order subtotal is met, no checkout attributes exist, and
                    // either no downloadable product requires registration or the customer is not
                    // a guest; failing any one of these hides it.
                    model.DisplayCheckoutButton = !_orderSettings.TermsOfServiceOnShoppingCartPage && validateMinOrderSubtotalAmount && !hasCheckoutAttributes && (!downloadableProductsRequireRegistration || !_workContext.CurrentCustomer.IsGuest());

                    //products. sort descending (recently added products)
                    foreach (var sci in cart.OrderByDescending(x => x.Id).Take(_shoppingCartSettings.MiniShoppingCartProductNumber).ToList())
                    {
                        // Items are listed newest first by cart item id and cut to the configured
                        // mini cart count, so with a count of 5 and 8 items in the cart, the 5
                        // highest ids appear.
                        var cartItemModel = new MiniShoppingCartModel.ShoppingCartItemModel
                        {
                            Id = sci.Id,
                            ProductId = sci.Product.Id,
                            ProductName = _localizationService.GetLocalized(sci.Product, x => x.Name),
                            ProductSeName = _urlRecordService.GetSeName(sci.Product),
                            Quantity = sci.Quantity,
                            AttributeInfo = _productAttributeFormatter.FormatAttributes(sci.Product, sci.AttributesXml)
                        };

                        // Call-for-price products show the localized text in place of a number.
                        if (sci.Product.CallForPrice)
                            cartItemModel.UnitPrice = _localizationService.GetResource("Products.CallForPrice");
                        else
                        {
                            // The unit price includes discounts, goes through the tax service and
                            // is converted to the working currency before formatting, the same
                            // order used for the price in ProductDetails_AttributeChange.
                            var subTotalBase = _taxService.GetProductPrice(sci.Product, _priceCalculationService.GetUnitPrice(sci, true), out _);
                            var subTotal = _currencyService.ConvertFromPrimaryStoreCurrency(subTotalBase, _workContext.WorkingCurrency);
                            cartItemModel.UnitPrice = _priceFormatter.FormatPrice(subTotal);
                        }

                        //picture
                        if (_shoppingCartSettings.ShowProductImagesInMiniShoppingCart)
                        {
                            // Pictures are built only when the mini cart is set to show images.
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
        /// This Methods executes Preapation of Custom ShoppingCart Item(Valid from v. Version 1.0) 
        /// Homepage, Product list page, PRoduct Detail Page, Shopping Cart Page
        /// </summary>
        /// <param name="sci">ShoppingCart Item</param>
        /// <param name="pictureSize">Picture Size</param>
        /// <param name="showDefaultPicture">should show default picture</param>
        /// <param name="productName">Product Name</param>
        /// <returns></returns>
        [NonAction]
        protected virtual PictureModel PrepareCartItemPictureModel(ShoppingCartItem sci, int pictureSize, bool showDefaultPicture, string productName)
        {
            // The cache key holds true where showDefaultPicture would go, so calls that differ
            // only in that flag share one cached model; the key also carries the item id, size,
            // language, connection security and store.
            var key = string.Format(NopModelCacheDefaults.CartPictureModelKey, sci.Id, pictureSize, true, _workContext.WorkingLanguage.Id, _webHelper.IsCurrentConnectionSecured(), _storeContext.CurrentStore.Id);
            // The 3 is passed as the cache time for this entry; the factory below runs only when
            // the key is not cached.
            var model = _cacheManager.Get(key, () =>
            {
                // The picture is chosen from the product together with the cart item's attribute
                // XML.
                var picture = _pictureService.GetProductPicture(sci.Product, sci.AttributesXml);

                return new PictureModel
                {
                    ImageUrl = _pictureService.GetPictureUrl(picture, pictureSize, showDefaultPicture),
                    Title = string.Format(_localizationService.GetResource("Media.Product.ImageLinkTitleFormat"), productName),
                    AlternateText = string.Format(_localizationService.GetResource("Media.Product.ImageAlternateTextFormat"), productName)
                };
            }, 3);

            return model;
        }

        /// <summary>
        /// This Methods executes Check if bundle attributes are available and selected(Valid from v. Version 1.1) 
        /// Homepage, Product list page, PRoduct Detail Page, Shopping Cart Page
        /// </summary>
        /// <param name="bundleId">BundleId</param>
        /// <returns>Returns Boolean</returns>
        [NonAction]
        public bool BundleHasAttributes(int bundleId)
        {
            // Same bundle id rule as the other bundle helpers.
            if (bundleId <= 0)
                throw new ArgumentNullException(nameof(bundleId));

            //check bundle products for rentals and attributes
            var bundle = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleId);

            var products = bundle.Select(a => a.ReferenceProductId).ToList();

            products.Add(_bundledDiscountsService.GetBundleById(bundleId).BaseProductId);
            foreach (var productId in products)
            {
                // Returns true at the first rental product or the first product with any attribute
                // mapping, checking reference products before the base product; an id with no
                // product throws NullReferenceException.
                if (_productService.GetProductById(productId).IsRental)
                    return true;
                if (_productAttributeService.GetProductAttributeMappingsByProductId(productId).Any())
                    return true;
            }

            // UpdateBundleCart uses false to add the bundle directly, without asking for attribute
            // input.
            return false;
        }
        #endregion
        #region Attributes Parse
        /// <summary>
        /// This Methods prepares product attributes like books attributes, gift wrap, similar to product page widget(Valid from v. Version 1.1) 
        /// Homepage, Product list page, PRoduct Detail Page, Shopping Cart Page
        /// </summary>
        /// <param name="bundleId">BundleId</param>
        /// <returns>Model</returns>
        [NonAction]
        public BundleProductAttributeModel PrepareProductAttributes(int bundleId)
        {
            // Builds the attribute popup model: the bundle's name and discount, then one entry for
            // each reference product and the base product, with picture, prices and attribute
            // inputs. The bundle id follows the same rule as the other helpers.
            if (bundleId <= 0)
                throw new ArgumentNullException(nameof(bundleId));
            
            var bundle = _bundledDiscountsService.GetBundleById(bundleId);
            var model = new BundleProductAttributeModel
            {
                BundleId = bundleId,
                BundleName = bundle.Name,
                DiscountAmount = bundle.DiscountAmount,
                UsePercentage = bundle.UsePercentage
            };

            //get bundle attributes
            var bundleEntities = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleId);
            // Reference product ids in mapping order, with the base product added last, the same
            // order used when the bundle is added to the cart.
            var bundleAttributeIds = bundleEntities.Select(a => a.ReferenceProductId).ToList();

            //add base product
            bundleAttributeIds.Add(_bundledDiscountsService.GetBundleById(bundleId).BaseProductId);

            //iterate products
            foreach (var productId in bundleAttributeIds)
            {
                var productAttributeOverview = new ProductAttributeOverview
                {

                    //product
                    ProductId = productId
                };

                var product = _productService.GetProductById(productId);
                productAttributeOverview.ProductName = product.Name;
                // A sample download is reported only for downloadable products.
                productAttributeOverview.HasSampleDownload = product.IsDownload ? product.HasSampleDownload : false;


                //default picture
                var defaultProductPictureSize = _mediaSettings.ProductThumbPictureSizeOnProductDetailsPage;

                // Cached per product, picture size, language, connection security and store;
                // PrepareQuickViewProductsData builds the same key with the same size, so both
                // popups share these entries.
                var defaultPictureCacheKey = string.Format(NopModelCacheDefaults.ProductDefaultPictureModelKey,
                    productId, defaultProductPictureSize, true, _workContext.WorkingLanguage.Id,
                    _webHelper.IsCurrentConnectionSecured(), _storeContext.CurrentStore.Id);

                productAttributeOverview.DefaultPictureModel = _cacheManager.Get(defaultPictureCacheKey, () =>
                {
                    var defaultPictureModel = new PictureModel();

                    var defaultPicture = _pictureService.GetPicturesByProductId(productId, 1).FirstOrDefault();

                    defaultPictureModel.ImageUrl = _pictureService.GetPictureUrl(defaultPicture, defaultProductPictureSize);
                    defaultPictureModel.FullSizeImageUrl = _pictureService.GetPictureUrl(defaultPicture);

                    // Title and alt text come from the picture when they are set; otherwise,
                    // including when the product has no picture at all, they fall back to
                    // localized format strings filled with the product name.
                    defaultPictureModel.Title = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.TitleAttribute) ? defaultPicture.TitleAttribute :
                        string.Format(_localizationService.GetResource("Media.Product.ImageLinkTitleFormat"), productAttributeOverview.ProductName);

                    defaultPictureModel.AlternateText = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.AltAttribute) ? defaultPicture.AltAttribute :
                        string.Format(_localizationService.GetResource("Media.Product.ImageAlternateTextFormat"), productAttributeOverview.ProductName);

                    return defaultPictureModel;
                });


                //product price
                productAttributeOverview.ProductPrice.ProductId = productId;
                // Prices are filled only for a customer with the DisplayPrices permission;
                // otherwise HidePrices is set and the price strings are cleared.
                if (_permissionService.Authorize(StandardPermissionProvider.DisplayPrices))
                {

                    productAttributeOverview.ProductPrice.HidePrices = false;

                    //Current Price
                    if (product.CallForPrice)
                    {
                        productAttributeOverview.ProductPrice.CallForPrice = true;
                    }
                    else
                    {
                        //unit price
                        var oldPriceBase = _taxService.GetProductPrice(product, product.OldPrice, out var _);

                        // Three prices go through the tax service: the old price, the final price
                        // without discounts and the final price with discounts, the last two
                        // calculated with no additional charge.
                        var finalPriceWithoutDiscountBase = _taxService.GetProductPrice(product,
                            _priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer, decimal.Zero, false), out _);

                        var finalPriceWithDiscountBase = _taxService.GetProductPrice(product,
                            _priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer, decimal.Zero, true), out _);

                        var oldPrice = _currencyService.ConvertFromPrimaryStoreCurrency(oldPriceBase, _workContext.WorkingCurrency);
                        var finalPriceWithoutDiscount = _currencyService.ConvertFromPrimaryStoreCurrency(finalPriceWithoutDiscountBase, _workContext.WorkingCurrency);
                        var finalPriceWithDiscount = _currencyService.ConvertFromPrimaryStoreCurrency(finalPriceWithDiscountBase, _workContext.WorkingCurrency);

                        // The old price is shown only when it is positive and differs from the
                        // final price without discounts: an old price of 120 with a final price of
                        // 100 shows 120, while an old price of 0 shows nothing.
                        if (finalPriceWithoutDiscountBase != oldPriceBase && oldPriceBase > decimal.Zero)
                            productAttributeOverview.ProductPrice.OldPrice = _priceFormatter.FormatPrice(oldPrice);

                        productAttributeOverview.ProductPrice.Price = _priceFormatter.FormatPrice(finalPriceWithoutDiscount);

                        // A discounted price string is set only when discounts change the price,
                        // while PriceValue below always holds the discounted amount in the working
                        // currency.
                        if (finalPriceWithoutDiscountBase != finalPriceWithDiscountBase)
                            productAttributeOverview.ProductPrice.PriceWithDiscount = _priceFormatter.FormatPrice(finalPriceWithDiscount);

                        // The numeric value is the discounted price after tax and currency
                        // conversion.
                        productAttributeOverview.ProductPrice.PriceValue = finalPriceWithDiscount;

                        //property for German market
                        //we display tax/shipping info only with "shipping enabled" for this product
                        //we also ensure this product is not free shipping
                        productAttributeOverview.ProductPrice.DisplayTaxShippingInfo = _catalogSettings.DisplayTaxShippingInfoProductDetailsPage
                            && product.IsShipEnabled &&
                            !product.IsFreeShipping;
                        // PAngV
                        productAttributeOverview.ProductPrice.BasePricePAngV = _priceFormatter.FormatBasePrice(product, finalPriceWithDiscount);
                        productAttributeOverview.ProductPrice.CurrencyCode = _workContext.WorkingCurrency.CurrencyCode;

                        //rental
                        if (product.IsRental)
                        {
                            productAttributeOverview.ProductPrice.IsRental = true;
                            var rentalPrice = _priceFormatter.FormatPrice(finalPriceWithDiscount);
                            // Rental products show the discounted price combined with the
                            // product's rental period text.
                            productAttributeOverview.ProductPrice.RentalPrice = _priceFormatter.FormatRentalProductPeriod(product, rentalPrice);
                        }
                    }
                }
                else
                {
                    // With prices hidden, no price is calculated and the price strings are
                    // cleared.
                    productAttributeOverview.ProductPrice.HidePrices = true;
                    productAttributeOverview.ProductPrice.OldPrice = null;
                    productAttributeOverview.ProductPrice.Price = null;
                }

                //product attributes
                var productAttributeMappings = _productAttributeService.GetProductAttributeMappingsByProductId(product.Id) ?? new List<ProductAttributeMapping>();
                foreach (var pam in productAttributeMappings)
                {
                    // Model ids use the mapping id, which is also the id ParseProductAttributes
                    // expects in bundled_product_option_{productId}_{id}; HasCondition is true
                    // whenever the mapping holds condition XML.
                    var pamModel = new ProductDetailsModel.ProductAttributeModel
                    {
                        Id = pam.Id,
                        ProductId = product.Id,
                        ProductAttributeId = pam.ProductAttributeId,
                        Name = _localizationService.GetLocalized(pam.ProductAttribute, x => x.Name),
                        Description = _localizationService.GetLocalized(pam.ProductAttribute, x => x.Description),
                        TextPrompt = pam.TextPrompt,
                        IsRequired = pam.IsRequired,
                        AttributeControlType = pam.AttributeControlType,
                        DefaultValue = pam.DefaultValue,
                        HasCondition = !string.IsNullOrEmpty(pam.ConditionAttributeXml)
                    };

                    //set allowed file extensions for FileUpload control type
                    if (!string.IsNullOrEmpty(pam.ValidationFileAllowedExtensions))
                    {
                        // Allowed file extensions are split on commas, dropping empty pieces.
                        pamModel.AllowedFileExtensions = pam.ValidationFileAllowedExtensions
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }

                    //attribute values
                    if (pam.ShouldHaveValues())
                    {
                        // Values are listed only for control types that carry predefined values.
                        foreach (var pav in _productAttributeService.GetProductAttributeValues(pam.Id))
                        {
                            var pavModel = new ProductDetailsModel.ProductAttributeValueModel
                            {
                                Id = pav.Id,
                                Name = _localizationService.GetLocalized(pav, x => x.Name),
                                ColorSquaresRgb = pav.ColorSquaresRgb,
                                IsPreSelected = pav.IsPreSelected
                            };
                            pamModel.Values.Add(pavModel);

                            //display price if allowed
                            if (_permissionService.Authorize(StandardPermissionProvider.DisplayPrices))
                            {
                                // The price adjustment goes through the tax service and currency
                                // conversion, and its sign picks the prefix: 2.50 is shown with a
                                // plus, -1.00 is negated and shown with a minus, and 0 leaves the
                                // text empty while PriceAdjustmentValue still holds 0.
                                var priceAdjustmentBase = _priceCalculationService.GetProductAttributeValuePriceAdjustment(pav, _workContext.CurrentCustomer);
                                var priceAdjustment = _taxService.GetProductPrice(product, priceAdjustmentBase, out _);
                                var priceAdjustmentConverted = _currencyService.ConvertFromPrimaryStoreCurrency(priceAdjustment, _workContext.WorkingCurrency);

                                if (priceAdjustment > decimal.Zero)
                                    pavModel.PriceAdjustment = "+" + _priceFormatter.FormatPrice(priceAdjustmentConverted, false, false);
                                else
                                    if (priceAdjustment < decimal.Zero)
                                    pavModel.PriceAdjustment = "-" + _priceFormatter.FormatPrice(-priceAdjustmentConverted, false, false);

                                pavModel.PriceAdjustmentValue = priceAdjustmentConverted;
                            }

                            //picture
                            if (pav.ImageSquaresPictureId > 0)
                            {
                                var valuePictureCacheKey = string.Format(NopModelCacheDefaults.ProductAttributeImageSquarePictureModelKey,
                                    pav.ImageSquaresPictureId, _webHelper.IsCurrentConnectionSecured(), _storeContext.CurrentStore.Id);
                                // Image square pictures are cached per picture id, connection
                                // security and store; a picture id with no picture yields an empty
                                // PictureModel.
                                pavModel.ImageSquaresPictureModel = _cacheManager.Get(valuePictureCacheKey, () =>
                                {
                                    var valuePicture = _pictureService.GetPictureById(pav.ImageSquaresPictureId);
                                    return valuePicture != null ? new PictureModel
                                    {
                                        FullSizeImageUrl = _pictureService.GetPictureUrl(valuePicture),
                                        ImageUrl = _pictureService.GetPictureUrl(valuePicture, _mediaSettings.ImageSquarePictureSize)
                                    } : new PictureModel();
                                });
                            }

                            pavModel.PictureId = pav.PictureId;
                        }
                    }
                    productAttributeOverview.ProductAttributes.Add(pamModel);
                }

                // The rental flag is also set on the overview itself, outside the price block, so
                // it is present even when prices are hidden.
                if(product.IsRental){
                    productAttributeOverview.IsRental = true;

                }
                model.Products.Add(productAttributeOverview);
            }

            return model;
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Gets AssemblyAttributes.BuildDateAttribute Attribute for the given assembly
        /// </summary>
        /// <param name="assembly">Input Assembly to get attribute from</param>
        /// <returns></returns>
        protected DateTime GetBuildDate(System.Reflection.Assembly assembly)
        {
#pragma warning disable KICS0031
            // Reads the build date attribute from the given assembly; ValidateLicense passes the
            // executing assembly.
            var attribute = assembly.GetCustomAttribute<AssemblyAttributes.BuildDateAttribute>();
#pragma warning restore KICS0031
            // Returns default(DateTime), which is DateTime.MinValue, when the assembly has no
            // build date attribute.
            return attribute?.DateTime ?? default;
        }

        #endregion

        #region Actions

        #region Configuration
        [AreaAttribute(AreaNames.Admin)]
        public IActionResult Configure()
        {
            // The model is created before the permission check, and a denied request gets plain
            // text rather than a view.
            var model = new BundledDiscountsConfigurationModel();

            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
                return Content("Access denied");

            // A store scope of 0 means the settings shared by all stores; for a positive scope,
            // LoadSetting returns the store's own values where they exist.
            var storeScope = _storeContext.ActiveStoreScopeConfiguration;
            var settings = _settingService.LoadSetting<BundledDiscountsSetting>(storeScope);

            //Check if the Widget is installed and Register If it Does not contain
            // Opening this page activates the plugin's widget if it is not active yet, so even a
            // GET request saves a widget setting.
            if (_widgetSettings.ActiveWidgetSystemNames.Contains(BundledDiscountDefaults.SYSTEM_NAME) == false)
            { 
                _widgetSettings.ActiveWidgetSystemNames.Add(BundledDiscountDefaults.SYSTEM_NAME);
                _settingService.SaveSetting(_widgetSettings);
            }

            //Check Validate License
            LicenseImplementer licenseImplementer = new LicenseImplementer();
            // The license check uses the key and extra license data saved by ValidateLicense; an
            // active license shows its details, otherwise a registration form is built.
            model.IsLicenseActive = licenseImplementer.IsLicenseActive(settings.LicenseKey, settings.OtherLicenseSettings);

            if (model.IsLicenseActive)
            {
                model.LicenseInformation = licenseImplementer.GetLicenseInformation(settings.LicenseKey, settings.OtherLicenseSettings, ProductName.BundledDiscount);
            }
            else
            {
                // The store location is made to end in a slash before the callback path is
                // appended, whether or not it already had one.
                string redirectUrl = string.Empty;
                redirectUrl = _webHelper.GetStoreLocation();
                if(_webHelper.GetStoreLocation().EndsWith("/")== false)
                {
                    redirectUrl += "/";
                }
                redirectUrl = redirectUrl + CallBackUrlforLicense.CallBackURL;

                // The registration form carries the URL of this page and the callback URL built
                // above, using the POST method.
                model.RegistrationForm = licenseImplementer.GetRegistrationForm(ProductName.BundledDiscount, LicenseApiVersion.ApiVersion, NopVersion.CurrentVersion,
                                _webHelper.GetThisPageUrl(false), redirectUrl, FormMethod.Post.ToString());
            }
            

            #region Custom

            //try to get information from plugin
            try
            {
                string fileName = "plugins.json";
                // The file is loaded as XML from the content root; a missing file or content that
                // is not XML throws and is caught below, leaving the zone list empty, without even
                // the add-new entry.
                var doc = XDocument.Load(Path.Combine(_hostingEnvironment.ContentRootPath, fileName));
                // Each WidgetZone element supplies its Name as the option text and its Id as the
                // value; an element without an Id makes the int cast throw, which also ends up in
                // the catch.
                var widgetZones = doc.Descendants("WidgetZone").Select(r =>  new { element = r, id = (int)r.Element("Id") }).Select(a =>
                    new SelectListItem() { Text = (string)a.element.Element("Name"), Value = a.id.ToString() })
                    .ToList();
                // Value 0 is the add-new-zone choice and always comes first in the list.
                model.AvailableWidgetZones.Add(new SelectListItem {Text = _localizationService.GetResource("Admin.Plugins.Widget.AddNewZone"), Value = "0" });
                foreach (var widgetZone in widgetZones)
                {
                    model.AvailableWidgetZones.Add(new SelectListItem { Text = widgetZone.Text, Value = widgetZone.Value });
                }

            }
            catch (Exception exc)
            {
                // Only the message is logged, and the page still renders without zones.
                _logger.Error(exc.Message);
            }

            model.ActiveStoreScopeConfiguration = storeScope;
            model.BundledDiscountsEnabled = settings.BundledDiscountsEnabled;
            model.SelectedWidgetZoneId = settings.SelectedWidgetZoneId;
            model.BundleTitle = settings.BundleTitle;
            model.EnableDropPluginUninstall = settings.EnableDropPluginUninstall;
            model.UpdateBundleDiscountOnQunatityChange = settings.UpdateBundleDiscountOnQunatityChange;
            // HideGeneralBlock is read from a generic attribute of the current customer, not from
            // the store settings.
            model.HideGeneralBlock = _genericAttributeService.GetAttribute<bool>(_workContext.CurrentCustomer, BundledDiscountDefaults.HideGeneralBlock);

            // In a store scope, each override flag shows whether the store has its own value for
            // that setting.
            if (storeScope > 0)
            {
                model.BundledDiscountsEnabled_OverrideForStore = _settingService.SettingExists(settings, x => x.BundledDiscountsEnabled, storeScope);
                model.SelectedWidgetZoneId_OverrideForStore = _settingService.SettingExists(settings, x => x.SelectedWidgetZoneId, storeScope);
                model.BundleTitle_OverrideForStore = _settingService.SettingExists(settings, x => x.BundleTitle, storeScope);
                model.EnableDropPluginUninstall_OverrideForStore = _settingService.SettingExists(settings, x => x.EnableDropPluginUninstall, storeScope);
                model.UpdateBundleDiscountOnQunatityChange_OverrideForStore = _settingService.SettingExists(settings, x => x.UpdateBundleDiscountOnQunatityChange, storeScope);
            }

            #endregion

            return View("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/Configure.cshtml", model);
        }

        [HttpPost]
        [AreaAttribute(AreaNames.Admin)]
        public IActionResult Configure(BundledDiscountsConfigurationModel model)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
                return Content("Access denied");

            // An invalid model falls back to the GET action, which reloads the stored settings, so
            // the posted values are not shown again.
            if (!ModelState.IsValid)
                return Configure();


            var storeScope = _storeContext.ActiveStoreScopeConfiguration;
            var settings = _settingService.LoadSetting<BundledDiscountsSetting>(storeScope);

            #region Custom

            // All posted values are copied first; the blocks below then decide, setting by
            // setting, whether to save or delete it in the current scope.
            settings.BundledDiscountsEnabled = model.BundledDiscountsEnabled;

            settings.BundleTitle = model.BundleTitle;

            settings.SelectedWidgetZoneId = model.SelectedWidgetZoneId;

            settings.EnableDropPluginUninstall = model.EnableDropPluginUninstall;

            settings.UpdateBundleDiscountOnQunatityChange = model.UpdateBundleDiscountOnQunatityChange;

            // At scope 0 the value is always saved as the shared setting. In a store scope it is
            // saved for that store when its override box is ticked and otherwise deleted, so the
            // store falls back to the shared value. Each save skips cache clearing, which happens
            // once at the end.
            if (model.BundledDiscountsEnabled_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(settings, x => x.BundledDiscountsEnabled, storeScope, false);
            else if (storeScope > 0)
                _settingService.DeleteSetting(settings, x => x.BundledDiscountsEnabled, storeScope);

            if (model.BundleTitle_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(settings, x => x.BundleTitle, storeScope, false);
            else if (storeScope > 0)
                _settingService.DeleteSetting(settings, x => x.BundleTitle, storeScope);

            if (model.SelectedWidgetZoneId_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(settings, x => x.SelectedWidgetZoneId, storeScope, false);
            else if (storeScope > 0)
                _settingService.DeleteSetting(settings, x => x.SelectedWidgetZoneId, storeScope);


            if (model.EnableDropPluginUninstall_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(settings, x => x.EnableDropPluginUninstall, storeScope, false);
            else if (storeScope > 0)
                _settingService.DeleteSetting(settings, x => x.EnableDropPluginUninstall, storeScope);


            if (model.UpdateBundleDiscountOnQunatityChange_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(settings, x => x.UpdateBundleDiscountOnQunatityChange, storeScope, false);
            else if (storeScope > 0)
                _settingService.DeleteSetting(settings, x => x.UpdateBundleDiscountOnQunatityChange, storeScope);

            model.HideGeneralBlock = _genericAttributeService.GetAttribute<bool>(_workContext.CurrentCustomer, BundledDiscountDefaults.HideGeneralBlock);

            #endregion

            // Clears the settings cache once, after all the saves and deletions.
            _settingService.ClearCache();

            _notificationService.SuccessNotification(_localizationService.GetResource("Plugins.Widgets.BundledDiscounts.Saved"));

            // Returns the GET action, so the page shows the values as they were stored.
            return Configure();
        }

        /// <summary>
        /// This Methods executes License validation(Valid from v. Version 2.0) 
        /// Configuration page
        /// </summary>
        /// <param name="licenseKey">Get License Key</param>
        /// <returns>Returns Json</returns>
        [Area(AreaNames.Admin)]
        [ValidateAntiForgeryToken]
        [HttpPost]
        public JsonResult ValidateLicense(string licenseKey)
        {
            try
            {
                // Only an installed plugin is looked up; if none is found the descriptor is null,
                // and reading its properties below throws, which the catch turns into a new
                // exception.
                var currentWidgetDescriptor = _pluginService.GetPluginDescriptorBySystemName<Nop.Services.Plugins.IPlugin>(BundledDiscountDefaults.SYSTEM_NAME, LoadPluginsMode.InstalledOnly);

                // The registration request carries the client IP, the platform version, the
                // plugin's system name and version, the key entered and this assembly's build
                // date.
                var licenseDetails = new LicenseDetails()
                {
                    IpAddress = _webHelper.GetCurrentIpAddress(),
                    NopVersion = NopVersion.CurrentVersion,
                    SystemName = currentWidgetDescriptor.SystemName,
                    ProductName = ProductName.BundledDiscount,
                    ProductVersion = currentWidgetDescriptor.Version,
                    Hours = 24,
                    CurrentApiVersion = LicenseApiVersion.ApiVersion2,
                    LicenseKey = licenseKey,
                    BuildDate = GetBuildDate(System.Reflection.Assembly.GetExecutingAssembly())
                };

                var licenseRegistrationStatus = new LicenseImplementer().RegisterLicenseKey(licenseDetails);
                if (licenseRegistrationStatus.ActiveStatus)
                {
                    // License data is saved with store id 0, so one license applies across all
                    // stores, and each save clears the settings cache.
                    var settings = _settingService.LoadSetting<BundledDiscountsSetting>();
                    settings.LicenseKey = licenseRegistrationStatus.LicenseKey;
                    settings.OtherLicenseSettings = licenseRegistrationStatus.OtherLicenseSetting;
                    _settingService.SaveSetting(settings, x => x.LicenseKey, storeId: 0, clearCache: true);
                    _settingService.SaveSetting(settings, x => x.OtherLicenseSettings, storeId: 0, clearCache: true);
                    return Json(new { statusResult = true, result = licenseRegistrationStatus.StatusMessage + Environment.NewLine + "Description : " + licenseRegistrationStatus.StatusDescription });
                }
                else
                {
                    // The description is appended to the message only when the registration result
                    // includes one.
                    if (string.IsNullOrEmpty(licenseRegistrationStatus.StatusDescription))
                    {
                        return Json(new { statusResult = false, result = licenseRegistrationStatus.StatusMessage });
                    }
                    else
                    {
                        return Json(new { statusResult = false, result = licenseRegistrationStatus.StatusMessage + Environment.NewLine + "Description : " + licenseRegistrationStatus.StatusDescription });
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        }

        #endregion
        #region Bundles(Manage Bundles)(Valid from v. Version 1.0)

        /// <summary>
        /// List - Bundles - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <returns>Returns model</returns>
        [HttpPost]
        [AdminAntiForgery(false)]
        [AreaAttribute(AreaNames.Admin)]
        public virtual IActionResult BundlesList(ManageBundlesSearchModel manageBundlesSearchModel)
        {
            // Settings are read for the current store rather than for the admin store scope; a
            // disabled module returns plain text in place of grid JSON.
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");

            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");

            // A grid request without a positive product id throws ArgumentNullException.
            if (manageBundlesSearchModel.ProductId <= 0)
                throw new ArgumentNullException(nameof(manageBundlesSearchModel.ProductId));
            return Json(_bundledDiscountFactory.PrepareManageBundleListModel(manageBundlesSearchModel));
        }

        /// <summary>
        /// Render Page - Create New Bundle - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="productId">Get ProductId</param>
        /// <returns>Returns model</returns>
        [AreaAttribute(AreaNames.Admin)]
        public IActionResult CreateBundle(int productId)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");


            if (productId <= 0)
                throw new ArgumentNullException(nameof(productId));

            var model = new ManageBundlesModel();
            var availableStores = new List<SelectListItem>();
            // The store choices begin with value 0, for all stores, followed by every store.
            availableStores.Add(new SelectListItem
            {
                Text = _localizationService.GetResource("Admin.Configuration.Stores.ApplicabilityInAllStores"),
                Value = 0.ToString()
            });
            var stores = _storeService.GetAllStores(true);
            foreach (var store in stores)
            {
                availableStores.Add(new SelectListItem
                {
                    Text = store.Name,
                    Value = store.Id.ToString()
                });
            }

            model.AvailableStores = availableStores;
            // The base product id is carried in the model so the POST creates the bundle for this
            // product.
            model.BaseProductId = productId;
            return View("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/CreateBundle.cshtml", model);
        }

        /// <summary>
        /// Render Page - Create New Bundle - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="model">Get Model</param>
        /// <returns>Returns View</returns>
        [HttpPost]
        [AdminAntiForgery]
        [AreaAttribute(AreaNames.Admin)]
        public IActionResult CreateBundle(ManageBundlesModel model)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");

            if (model.BaseProductId <= 0)
                throw new ArgumentNullException(nameof(model.BaseProductId));
            // The entity is built from the posted model; an id of 0 creates a new bundle, and any
            // other id is passed to SaveBundle as it is.
            var bundle = new BundleMaster();
            bundle.Id = model.Id;
            bundle.BaseProductId = model.BaseProductId;
            bundle.DiscountAmount = model.Discount;
            bundle.DisplayOrder = model.BundleDisplayOrder;
            bundle.IgnoreBaseProduct = model.IgnoreBaseProduct;
            bundle.IsActive = model.IsActive;
            bundle.Name = model.BundleName;
            bundle.StoreId = model.StoreId;
            bundle.UsePercentage = model.UsePercentage;
            // A new bundle gets the current UTC time; any other keeps the creation date that was
            // posted.
            bundle.CreatedOnUtc = model.Id == 0 ? DateTime.UtcNow : model.CreatedOnUtc;
            _bundledDiscountsService.SaveBundle(bundle);
            // RefreshPage tells the view the save has happened, and the posted model is returned
            // unchanged.
            ViewBag.RefreshPage = true;
            return View("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/CreateBundle.cshtml", model);
        }

        /// <summary>
        /// Render Page - Edit Bundle - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="id">Get BundleId</param>
        /// <returns>Returns model</returns>
        [AreaAttribute(AreaNames.Admin)]
        public IActionResult Edit(int id)
        {
            //denied access
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageShippingSettings))
                return AccessDeniedView();

            //get bundle
            var bundle = _bundledDiscountsService.GetBundleById(id);

            // This GET action is gated by ManageShippingSettings, returns the standard
            // access-denied view, and does not check whether the module is enabled; a missing
            // bundle redirects to CreateBundle without a product id.
            if (bundle == null)
                return RedirectToAction("CreateBundle");

            //prepare stores
            var availableStores = new List<SelectListItem>();
            availableStores.Add(new SelectListItem
            {
                Text = _localizationService.GetResource("Admin.Configuration.Stores.ApplicabilityInAllStores"),
                Value = 0.ToString()
            });
            var stores = _storeService.GetAllStores(true);
            foreach (var store in stores)
            {
                availableStores.Add(new SelectListItem
                {
                    Text = store.Name,
                    Value = store.Id.ToString()
                });
            }

            //initialize model
            var model = new ManageBundlesModel
            {
                Id = bundle.Id,
                BundleName = bundle.Name,
                Discount = bundle.DiscountAmount,
                UsePercentage = bundle.UsePercentage,
                IgnoreBaseProduct = bundle.IgnoreBaseProduct,
                BundleDisplayOrder = bundle.DisplayOrder,
                StoreId = bundle.StoreId,
                IsActive = bundle.IsActive,
                BaseProductId = bundle.BaseProductId,
                AvailableStores = availableStores
            };
            return View("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/Edit.cshtml", model);
        }

        /// <summary>
        /// Edit Bundle - Bundle - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="model">Get Model</param>
        /// <returns>Returns View</returns>
        [HttpPost]
        [AreaAttribute(AreaNames.Admin)]
        [AdminAntiForgery]
        public ActionResult Edit(ManageBundlesModel model)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");

            if (model.BaseProductId <= 0)
                throw new ArgumentNullException(nameof(model.BaseProductId));
            // Only the editable fields are overwritten, so the base product and creation date keep
            // their stored values; an id with no bundle makes the first assignment throw
            // NullReferenceException.
            var bundle = _bundledDiscountsService.GetBundleById(model.Id);
            bundle.DiscountAmount = model.Discount;
            bundle.DisplayOrder = model.BundleDisplayOrder;
            bundle.IgnoreBaseProduct = model.IgnoreBaseProduct;
            bundle.IsActive = model.IsActive;
            bundle.Name = model.BundleName;
            bundle.StoreId = model.StoreId;
            bundle.UsePercentage = model.UsePercentage;
            _bundledDiscountsService.SaveBundle(bundle);
            ViewBag.RefreshPage = true;
            return View("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/Edit.cshtml", model);
        }

        /// <summary>
        /// Delete Bundle - Bundle - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="id">Get BundleId</param>
        /// <returns>Returns Json</returns>
        [HttpPost]
        [AreaAttribute(AreaNames.Admin)]
        [AdminAntiForgery]
        public ActionResult DeleteBundle(int id)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");

            // Only an id of exactly 0 is rejected here.
            if (id == 0)
                throw new ArgumentNullException("Bundle was not Found");

            _bundledDiscountsService.DeleteBundle(id);
            return Json("Successfull");
        }

        #endregion
        #region Bundled Products (Reference Products)(Available From v. Version 1.0) 

        /// <summary>
        /// Render Page - List - BundledProducts - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="id">Get BundleId</param>
        /// <returns>Returns model</returns>
        [AreaAttribute(AreaNames.Admin)]
        public IActionResult BundledProducts(int id)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");

            if (id <= 0)
                throw new ArgumentNullException(nameof(id));
            var searchModel = new BundledProductsSearchModel();
            searchModel.BundleId = id;
            // The bundle is fetched once for its name and again for its base product id, whose
            // product name is then added to the search model.
            searchModel.BundleName = _bundledDiscountsService.GetBundleById(id).Name;
            searchModel.ProductId = _bundledDiscountsService.GetBundleById(id).BaseProductId;
            searchModel.ProductName = _productService.GetProductById(searchModel.ProductId).Name;

            // Applies the grid page size to the search model before the view renders.
            searchModel.SetGridPageSize();

            return View("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/BundledProducts.cshtml", searchModel);
        }

        /// <summary>
        /// Prepare List - BundledProducts - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="bundledProductsSearchModel">Get Model</param>
        /// <returns>Returns View</returns>
        [AreaAttribute(AreaNames.Admin)]
        [HttpPost]
        [AdminAntiForgery(false)]
        public IActionResult BundledProductsList(BundledProductsSearchModel bundledProductsSearchModel)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");

            if (bundledProductsSearchModel.BundleId <= 0)
                throw new ArgumentNullException(nameof(bundledProductsSearchModel.BundleId));
            return Json(_bundledDiscountFactory.PrepareBundledProductsListModel(bundledProductsSearchModel));

        }

        /// <summary>
        /// Update Bundled products - BundledProducts - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="model">Get Model</param>
        /// <returns>Returns Json</returns>
        [AreaAttribute(AreaNames.Admin)]
        [HttpPost]
        [AdminAntiForgery]
        public IActionResult UpdateBundledProduct(BundledProductsModel model)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");

            // Only the display order is updated; an id with no mapping throws
            // NullReferenceException.
            var bundledProductMapping = _bundledDiscountsService.GetReferenceProductById(model.Id);
            bundledProductMapping.DisplayOrder = model.DisplayOrder;
            _bundledDiscountsService.SaveBundledProduct(bundledProductMapping);
            return Json("Successfull");
        }

        /// <summary>
        /// Delete Bundled Products - BundledProducts - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="model">Get Model</param>
        /// <returns>Returns Json</returns>
        [HttpPost]
        [AreaAttribute(AreaNames.Admin)]
        [AdminAntiForgery]
        public IActionResult DeleteBundledProduct(BundledProductsModel model)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");
            if (model == null)
                throw new ArgumentNullException(nameof(model));
            // Deletes the mapping by its own id, not by the product id.
            _bundledDiscountsService.DeleteBundledProduct(model.Id);
            return Json("Successfull");
        }

        /// <summary>
        /// Render Page - Add Bundled Product - BundledProducts - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="bundleId">Get BundleId</param>
        /// <returns>Returns View</returns>
        [AreaAttribute(AreaNames.Admin)]
        public ActionResult BundledProductAddPopup(int bundleId)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");

            if (bundleId <= 0)
                throw new ArgumentNullException(nameof(bundleId));
            // Builds the product search popup for one bundle; each filter list starts with value
            // 0, meaning all.
            var searchModel = new AddBundledProductSearchModel();
            //a vendor should have access only to his products
            searchModel.IsLoggedInAsVendor = _workContext.CurrentVendor != null;

            //prepare available categories
            searchModel.AvailableCategories.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            // Categories come from the admin SelectListHelper, which is passed the cache manager.
            foreach (var c in SelectListHelper.GetCategoryList(_categoryService, _cacheManager, true))
                searchModel.AvailableCategories.Add(c);

            //prepare available manufacturers
            searchModel.AvailableManufacturers.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var m in _manufacturerService.GetAllManufacturers(showHidden: true))
                searchModel.AvailableManufacturers.Add(new SelectListItem { Text = m.Name, Value = m.Id.ToString() });

            //prepare available stores
            searchModel.AvailableStores.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var s in _storeService.GetAllStores())
                searchModel.AvailableStores.Add(new SelectListItem { Text = s.Name, Value = s.Id.ToString() });
            //prepare available vendors
            searchModel.AvailableVendors.Add(new SelectListItem { Text = _localizationService.GetResource("Admin.Common.All"), Value = "0" });
            foreach (var v in _vendorService.GetAllVendors(showHidden: true))
                searchModel.AvailableVendors.Add(new SelectListItem { Text = v.Name, Value = v.Id.ToString() });

            // The bundle id is kept in the search model so the save post knows which bundle to add
            // to.
            searchModel.BundleId = bundleId;

            return View("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/BundledProductAddPopup.cshtml",searchModel);
        }

        /// <summary>
        /// List - Bundled Products - BundledProducts - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="addBundledProductSearchModel">Get Model</param>
        /// <returns>Returns Json</returns>
        [AreaAttribute(AreaNames.Admin)]
        [HttpPost]
        public virtual IActionResult BundledProductAddPopupList(AddBundledProductSearchModel addBundledProductSearchModel)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");
            if (addBundledProductSearchModel == null)
                throw new ArgumentNullException(nameof(addBundledProductSearchModel));
            return Json(_bundledDiscountFactory.PrepareBundledProductAddPopupList(addBundledProductSearchModel));
        }

        /// <summary>
        /// Add Bundled Product - BundledProducts - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="btnId">Get btnId</param>
        /// <param name="formId"> Get form Id</param>
        /// <param name="model"> Get Model</param>
        /// <returns>Returns View</returns>
        [AreaAttribute(AreaNames.Admin)]
        [HttpPost]
        [AdminAntiForgery]
        [FormValueRequired("save")]
        public ActionResult BundledProductAddPopup(string btnId, string formId,
            AddBundledProductModel model)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("BundledDiscounts Module Not Activated");
            //check permission
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return Content("Access denied");
            if (model == null)
                throw new ArgumentNullException(nameof(model));
            // A post with no selected ids adds nothing and still returns the refreshed popup.
            if (model.SelectedProductIds != null)
            {
                foreach (var id in model.SelectedProductIds)
                {
                    var product = _productService.GetProductById(id);
                    if (product != null)
                    {
                        // A vendor can add only their own products, and ids with no product are
                        // skipped without a message.
                        if (_workContext.CurrentVendor == null || product.VendorId == _workContext.CurrentVendor.Id)
                        {
                            // The mappings are loaded again for each selected id.
                            var mapping = _bundledDiscountsService.GetAllReferenceProductsByBundleId(model.BundleId);
                            // A product already mapped to the bundle is not added again.
                            if (_bundledDiscountsService.FindBundledProduct(mapping, id) == null)
                            {
                                // While the bundle's base product is among its own reference
                                // products, nothing is added, and every selected id is skipped.
                                if (_bundledDiscountsService.FindBundledProduct(mapping, _bundledDiscountsService.GetBundleById(model.BundleId).BaseProductId) == null)
                                {
                                    var bundledProductMapping = new BundledProductMapping();

                                    bundledProductMapping.Id = 0;
                                    bundledProductMapping.BundleId = model.BundleId;
                                    // New mappings get local time, not UTC, and a display order of
                                    // 1.
                                    bundledProductMapping.CreatedOnUtc = DateTime.Now;
                                    bundledProductMapping.DisplayOrder = 1;
                                    bundledProductMapping.ReferenceProductId = id;
                                    _bundledDiscountsService.SaveBundledProduct(bundledProductMapping);
                                }
                            }
                        }
                    }
                }
            }

            model.IsLoggedInAsVendor = _workContext.CurrentVendor != null;
            // RefreshPage, btnId and formId go to the view for the popup's return step, and a
            // fresh, empty search model is rendered.
            ViewBag.RefreshPage = true;
            ViewBag.btnId = btnId;
            ViewBag.formId = formId;

            return View("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/BundledProductAddPopup.cshtml", new AddBundledProductSearchModel());
        }
        #endregion

        #region Web Load

        /// <summary>
        /// Get Bundle - Load the Base Product Bundles - BundledProducts - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="widgetZone">Get WidgetZone</param>
        /// <param name="productid">Get Product Id</param>
        /// <returns>Returns View</returns>
        public ActionResult BaseProductBundles(string widgetZone, int productid = 0)
        {
            // These locals are declared once outside the loop and reassigned for each bundle.
            BundleOverviewModel bundle = null;
            Product baseProduct;
            decimal bundleDiscountAmount;
            List<BundledProductMapping> bundleProducts;
            //check if licensed
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            LicenseImplementer licenseImplementer = new LicenseImplementer();
            // Without an active license, or with the module disabled, the widget returns empty
            // content.
            if (!licenseImplementer.IsLicenseActive(setting.LicenseKey, setting.OtherLicenseSettings))
            {
                return Content("");
            }
            if (!setting.BundledDiscountsEnabled)
                return Content("");

            // A request without productid uses the default 0 and throws ArgumentNullException.
            if (productid <= 0)
                throw new ArgumentNullException(nameof(productid));

            BundleOverviewListModel model = new BundleOverviewListModel();

            //get bundles
            var bundles = _bundledDiscountsService.GetActiveStoreBundlesByProductId(productid, _storeContext.CurrentStore.Id);
            model.BundleTitle = setting.BundleTitle;
            // HasReferenceProducts becomes true as soon as any bundle has at least one reference
            // product.
            model.HasReferenceProducts = false;
            foreach (var bundleMaster in bundles)
            {
                bundle = new BundleOverviewModel();

                bundle.BundleId = bundleMaster.Id;
                bundle.BundleName = bundleMaster.Name;
                bundleDiscountAmount = bundleMaster.DiscountAmount;
                bundle.BundleDiscountAmount = bundleDiscountAmount;


                // A fixed discount is converted to the working currency and formatted; a
                // percentage is shown as its raw number followed by a percent sign, so 10 becomes
                // 10%, using the current culture's decimal separator.
                if (!bundleMaster.UsePercentage)
                {
                    decimal discountAmountConverted = _currencyService.ConvertFromPrimaryStoreCurrency(bundleDiscountAmount, _workContext.WorkingCurrency);
                    bundle.BundleDiscountAmount = discountAmountConverted;
                    bundle.DiscountAmount = _priceFormatter.FormatPrice(discountAmountConverted, true, false);
                }
                else
                    bundle.DiscountAmount = bundleDiscountAmount.ToString() + "%";

                //common properties
                var reference = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleMaster.Id);

                // Reference mappings are read here for this flag and read again below for pricing.
                if (reference.Any())
                {
                    model.HasReferenceProducts = true;
                }

                //reference
                bundleProducts = _bundledDiscountsService
                    .GetAllReferenceProductsByBundleId(bundleMaster.Id);

                // Reference products are loaded in one call, and the base product is appended to
                // that list.
                IList<Product> products = _productService.GetProductsByIds(bundleProducts
                    .Select(a => a.ReferenceProductId).ToArray());


                products.Add(_productService.GetProductById(bundleMaster.BaseProductId));
                var bundleTotal = 0.0M;
                foreach (var product in products)
                {
                    // The bundle's total before the bundle discount sums each product's discounted
                    // final price for one unit times its minimum order quantity: prices 40 and 60
                    // with a minimum of 1 give 100, and a product with a minimum of 0 adds
                    // nothing.
                    bundleTotal += _priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer, decimal.Zero, true, 1) * product.OrderMinimumQuantity;

                }
                bundleTotal = _currencyService.ConvertFromPrimaryStoreCurrency(bundleTotal, _workContext.WorkingCurrency);
                // The bundle service supplies the bundle's own cost; both totals are converted to
                // the working currency before the subtraction.
                var priceOfBundle = _currencyService.ConvertFromPrimaryStoreCurrency(_bundledDiscountsService.CalculateBundleTotalCost(bundleMaster.Id), _workContext.WorkingCurrency);
                // The saving shown is the difference between the two totals: a total of 100 and a
                // bundle cost of 85 show 15.
                bundle.TotalDiscountCost = _priceFormatter.FormatPrice(bundleTotal - priceOfBundle, true, false);
                foreach (var referenceProduct in reference)
                {
                    //reference product
                    var productModel = new ProductOverview();

                    //product
                    productModel.ProductId = referenceProduct.ReferenceProductId;
                    // Each reference product is loaded by id for its name and loaded again for its
                    // SEO name.
                    productModel.ProductName = _productService.GetProductById(referenceProduct.ReferenceProductId).Name;
                    productModel.SeName = _urlRecordService.GetSeName(_productService.GetProductById(productModel.ProductId));

                    //default picture
                    var defaultPictureSize = _mediaSettings.CartThumbPictureSize;
                    var defaultPictureCacheKey = string.Format(NopModelCacheDefaults.ProductDefaultPictureModelKey,
                        productModel.ProductId, defaultPictureSize, true, _workContext.WorkingLanguage.Id, _webHelper.IsCurrentConnectionSecured(), _storeContext.CurrentStore.Id);
                    // Same cache key format as the popup pictures but with the cart thumbnail
                    // size, so these entries stay apart from the popup ones.
                    productModel.DefaultPictureModel = _cacheManager.Get(defaultPictureCacheKey, () =>
                    {
                        var defaultPictureModel = new PictureModel();

                        var defaultPicture = _pictureService.GetPicturesByProductId(productModel.ProductId, 1).FirstOrDefault();

                        defaultPictureModel.ImageUrl = _pictureService.GetPictureUrl(defaultPicture, defaultPictureSize);
                        defaultPictureModel.FullSizeImageUrl = _pictureService.GetPictureUrl(defaultPicture);

                        defaultPictureModel.Title = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.TitleAttribute) ? defaultPicture.TitleAttribute :
                            string.Format(_localizationService.GetResource("Media.Product.ImageLinkTitleFormat"), productModel.ProductName);

                        defaultPictureModel.AlternateText = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.AltAttribute) ? defaultPicture.AltAttribute :
                            string.Format(_localizationService.GetResource("Media.Product.ImageAlternateTextFormat"), productModel.ProductName);

                        return defaultPictureModel;
                    });

                    //reference products list
                    bundle.ReferenceProducts.Add(productModel);
                }

                //base product
                baseProduct = _productService.GetProductById(_bundledDiscountsService.GetBundleById(bundle.BundleId).BaseProductId);
                // The base product is found again through the bundle service instead of from the
                // bundleMaster already in hand.
                bundle.BaseProduct.ProductId = baseProduct.Id;
                bundle.BaseProduct.ProductName = baseProduct.Name;

                bundle.BaseProduct.SeName = _urlRecordService.GetSeName(baseProduct);

                //default picture
                var baseProductPictureSize = _mediaSettings.CartThumbPictureSize;
                var basePictureCacheKey = string.Format(NopModelCacheDefaults.ProductDefaultPictureModelKey,
                    baseProduct.Id, baseProductPictureSize, true, _workContext.WorkingLanguage.Id, _webHelper.IsCurrentConnectionSecured(), _storeContext.CurrentStore.Id);
                // A local copy is captured so the picture factory refers to this bundle's base
                // product, even though baseProduct is reassigned on each iteration.
                var currentBaseProduct = baseProduct;
                bundle.BaseProduct.DefaultPictureModel = _cacheManager.Get(basePictureCacheKey, () =>
                {
                    var defaultPictureModel = new PictureModel();

                    var defaultPicture = _pictureService.GetPicturesByProductId(currentBaseProduct.Id, 1).FirstOrDefault();

                    defaultPictureModel.ImageUrl = _pictureService.GetPictureUrl(defaultPicture, baseProductPictureSize);
                    defaultPictureModel.FullSizeImageUrl = _pictureService.GetPictureUrl(defaultPicture);

                    defaultPictureModel.Title = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.TitleAttribute) ? defaultPicture.TitleAttribute :
                        string.Format(_localizationService.GetResource("Media.Product.ImageLinkTitleFormat"), currentBaseProduct.Name);

                    defaultPictureModel.AlternateText = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.AltAttribute) ? defaultPicture.AltAttribute :
                        string.Format(_localizationService.GetResource("Media.Product.ImageAlternateTextFormat"), currentBaseProduct.Name);

                    return defaultPictureModel;
                });

                //bundles list
                model.BundleList.Add(bundle);
            }

            // A product with no active bundles in this store renders the view with an empty bundle
            // list.
            return View("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/BaseProductBundles.cshtml", model);

        }

        /// <summary>
        /// Attribute Pop up open
        /// </summary>
        /// <param name="bundleId">Get BundleId</param>
        /// <returns>Returns View</returns>
        public ActionResult AttributePopup(int bundleId)
        {
            //check if licensed
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            LicenseImplementer licenseImplementer = new LicenseImplementer();
            // Same license and enabled checks as the bundles widget, returning empty content when
            // either fails.
            if (!licenseImplementer.IsLicenseActive(setting.LicenseKey, setting.OtherLicenseSettings))
            {
                return Content("");
            }
            if (!setting.BundledDiscountsEnabled)
                return Content("");

            if (bundleId <= 0)
                throw new ArgumentNullException(nameof(bundleId));
            // Renders the popup with the model built by PrepareProductAttributes.
            return PartialView("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/_AttributePopup.cshtml", PrepareProductAttributes(bundleId));
        }

        /// <summary>
        /// Update Bundle Cart - BundledProducts - BundledDiscounts(Available From V1.0)
        /// </summary>
        /// <param name="bundleId">Get BundleId</param>
        /// <param name="form">Get Form</param>
        /// <returns>Returns model</returns>
        [HttpPost]
        public ActionResult UpdateBundleCart(int bundleId, IFormCollection form)
        {
            // This action checks the enabled flag but not the license.
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return Content("");

            if (bundleId <= 0)
                throw new ArgumentNullException(nameof(bundleId));

            // The customer's bundle record is keyed by the customer GUID, not the numeric customer
            // id.
            var customerBundle =
                _bundledDiscountsService.GetCustomerBundleByBundleId(bundleId,
                    _workContext.CurrentCustomer.CustomerGuid);
            bool showProductAttributeError = false;
            // An empty or missing bundled_product_qty_{baseProductId} value marks a request posted
            // without per-product inputs.
            var baseProductKey = string.Format("bundled_product_qty_{0}", _bundledDiscountsService.GetBundleById(bundleId).BaseProductId);
            if (string.IsNullOrEmpty(form[baseProductKey]))
            {
                showProductAttributeError = true;
            }
            // Such a request, for a bundle that has rental products or attributes, is answered
            // with showProductAttributeError so input can be collected first; bundles with neither
            // are added directly with default quantities.
            if (BundleHasAttributes(bundleId) && showProductAttributeError)
            {
                return Json(new
                {

                    showProductAttributeError = true,
                    bundleID = bundleId,
                    success = false
                });
            }
            
            // Validation and adding both happen inside AddBundleToCart, and a missing product or
            // bundle throws from there instead of producing a warning.
            var warnings = AddBundleToCart(bundleId, form);

            if (!warnings.Any())
            {
                if (customerBundle != null)
                {
                    // Each successful add raises the stored count by one, counting bundle adds,
                    // not product units.
                    customerBundle.Quantity += 1;
                    _bundledDiscountsService.SaveCustomerBundle(customerBundle);
                }
                else
                {
                    // The first add for this customer creates a record with a quantity of 1.
                    var customerBundleMapping = new CustomerBundleMapping();
                    customerBundleMapping.BundleId = bundleId;
                    customerBundleMapping.CreatedOnUtc = DateTime.UtcNow;
                    customerBundleMapping.CustomerId = _workContext.CurrentCustomer.CustomerGuid;
                    customerBundleMapping.Id = 0;
                    customerBundleMapping.Quantity = 1;
                    _bundledDiscountsService.SaveCustomerBundle(customerBundleMapping);
                }

                // When the store shows the cart after adding, the JSON carries only the cart route
                // URL for the redirect.
                if (_shoppingCartSettings.DisplayCartAfterAddingProduct)
                {
                    //display the added to the cart message
                    var returnUrl = Url.RouteUrl("ShoppingCart");

                    //redirect
                    return Json(new
                    {

                        redirect = returnUrl

                    });
                }
                else
                {
                    //display notification message and update appropriate blocks
                    var shoppingCarts = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id);
                    // The header text is filled with the total unit count of the cart.
                    var updatetopcartsectionhtml = string.Format(_localizationService.GetResource("ShoppingCart.HeaderQuantity"), shoppingCarts.Sum(a => a.Quantity));
                    var updateflyoutcartsectionhtml = string.Empty;

                    // The flyout cart HTML is rendered only when the mini cart is enabled;
                    // otherwise an empty string is sent.
                    if (_shoppingCartSettings.MiniShoppingCartEnabled)
                        updateflyoutcartsectionhtml = RenderViewComponentToString("FlyoutShoppingCart", PrepareMiniShoppingCartModel());

                    return Json(new
                    {
                        bundleID = bundleId,
                        success = true,
                        message = string.Format(_localizationService.GetResource("ShoppingCart.ProductHasBeenAddedToTheCart.Link"), Url.RouteUrl("ShoppingCart")),
                        updatetopcartsectionhtml = updatetopcartsectionhtml,
                        updateflyoutcartsectionhtml = updateflyoutcartsectionhtml
                    });

                }

            }

            // On warnings the customer's bundle count is not changed, but products added before a
            // failing one remain in the cart.
            return Json(new
            {
                success = false,
                message = warnings.ToArray()
            });

        }

        /// <summary>
        /// Quick View pop up open
        /// </summary>
        /// <param name="bundleId">Get BundleId</param>
        /// <returns>Returns View</returns>
        public ActionResult QuickViewPopup(int bundleId)
        {
            //check if licensed
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            LicenseImplementer licenseImplementer = new LicenseImplementer();
            // Same license and enabled checks as the other storefront popups.
            if (!licenseImplementer.IsLicenseActive(setting.LicenseKey, setting.OtherLicenseSettings))
            {
                return Content("");
            }
            if (!setting.BundledDiscountsEnabled)
                return Content("");

            if (bundleId <= 0)
                throw new ArgumentNullException(nameof(bundleId));
            // Renders the quick view with the model from PrepareQuickViewProductsData.
            return PartialView("~/Plugins/DalmeRen.BundledDiscounts/Views/BundledDiscounts/_QuickViewPopup.cshtml", PrepareQuickViewProductsData(bundleId));
        }

        /// <summary>
        /// This Methods Prepare Products or Base Products which to be shown in QuickviePopup (Valid from v. Version 1.5)
        /// </summary>
        /// <param name="bundleId">Get BundleId</param>
        /// <returns>Returns Model</returns>
        [NonAction]
        public BundleProductAttributeModel PrepareQuickViewProductsData(int bundleId)
        {
            // Same bundle id rule; builds the same per-product picture and price data as the
            // attribute popup, but without attribute inputs, adding the attribute text of matching
            // cart items instead.
            if (bundleId <= 0)
                throw new ArgumentNullException(nameof(bundleId));

            Product product;
            var bundle = _bundledDiscountsService.GetBundleById(bundleId);
            var model = new BundleProductAttributeModel();
            model.BundleId = bundleId;
            model.BundleName = bundle.Name;
            model.DiscountAmount = bundle.DiscountAmount;
            model.UsePercentage = bundle.UsePercentage;
            // Cart items are taken from the customer's own item collection, filtered to the
            // shopping cart of the current store.
            var cartItems = _workContext.CurrentCustomer.ShoppingCartItems.Where(a => a.ShoppingCartType == ShoppingCartType.ShoppingCart)
                    .Where(a => a.StoreId == _storeContext.CurrentStore.Id).ToList();

            //get bundle attributes
            List<BundledProductMapping> bundleProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(bundleId);

            //get products
            List<int> products = bundleProducts.Select(a => a.ReferenceProductId).ToList();

            //add base product
            products.Add(_bundledDiscountsService.GetBundleById(bundleId).BaseProductId);
            foreach (var productId in products)
            {
                var productAttributeOverview = new ProductAttributeOverview();
                productAttributeOverview.ProductId = productId;
                product = _productService.GetProductById(productId);
                productAttributeOverview.ProductName = product.Name;
                productAttributeOverview.HasSampleDownload = product.IsDownload
                    ? product.HasSampleDownload
                    : false;

                //default picture
                var defaultProductPictureSize = _mediaSettings.ProductThumbPictureSizeOnProductDetailsPage;

                // Uses the same key format and size as PrepareProductAttributes, so the two popups
                // share cached pictures.
                var defaultPictureCacheKey = string.Format(NopModelCacheDefaults.ProductDefaultPictureModelKey,
                productId, defaultProductPictureSize, true, _workContext.WorkingLanguage.Id,
                    _webHelper.IsCurrentConnectionSecured(), _storeContext.CurrentStore.Id);
                productAttributeOverview.DefaultPictureModel = _cacheManager.Get(defaultPictureCacheKey, () =>
                {
                    var defaultPictureModel = new PictureModel();

                    var defaultPicture = _pictureService.GetPicturesByProductId(productId, 1).FirstOrDefault();

                    defaultPictureModel.ImageUrl = _pictureService.GetPictureUrl(defaultPicture, defaultProductPictureSize);
                    defaultPictureModel.FullSizeImageUrl = _pictureService.GetPictureUrl(defaultPicture);

                    defaultPictureModel.Title = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.TitleAttribute) ? defaultPicture.TitleAttribute :
                        string.Format(_localizationService.GetResource("Media.Product.ImageLinkTitleFormat"), productAttributeOverview.ProductName);

                    defaultPictureModel.AlternateText = defaultPicture != null && !string.IsNullOrEmpty(defaultPicture.AltAttribute) ? defaultPicture.AltAttribute :
                        string.Format(_localizationService.GetResource("Media.Product.ImageAlternateTextFormat"), productAttributeOverview.ProductName);

                    return defaultPictureModel;
                });

                productAttributeOverview.ProductPrice.ProductId = productId;
                // The price fields follow the same rules as in PrepareProductAttributes.
                if (_permissionService.Authorize(StandardPermissionProvider.DisplayPrices))
                {

                    productAttributeOverview.ProductPrice.HidePrices = false;
                    if (product.CallForPrice)
                    {
                        productAttributeOverview.ProductPrice.CallForPrice = true;
                    }
                    else
                    {
                        //unit price
                        var oldPriceBase = _taxService.GetProductPrice(product, product.OldPrice, out _);
                        var finalPriceWithoutDiscountBase = _taxService.GetProductPrice(product,
                            _priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer, decimal.Zero, false), out _);
                        var finalPriceWithDiscountBase = _taxService.GetProductPrice(product,
                            _priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer, decimal.Zero, true), out _);

                        var oldPrice = _currencyService.ConvertFromPrimaryStoreCurrency(oldPriceBase, _workContext.WorkingCurrency);
                        var finalPriceWithoutDiscount = _currencyService.ConvertFromPrimaryStoreCurrency(finalPriceWithoutDiscountBase, _workContext.WorkingCurrency);
                        var finalPriceWithDiscount = _currencyService.ConvertFromPrimaryStoreCurrency(finalPriceWithDiscountBase, _workContext.WorkingCurrency);
                        if (finalPriceWithoutDiscountBase != oldPriceBase && oldPriceBase > decimal.Zero)
                            productAttributeOverview.ProductPrice.OldPrice = _priceFormatter.FormatPrice(oldPrice);

                        productAttributeOverview.ProductPrice.Price = _priceFormatter.FormatPrice(finalPriceWithoutDiscount);

                        if (finalPriceWithoutDiscountBase != finalPriceWithDiscountBase)
                            productAttributeOverview.ProductPrice.PriceWithDiscount = _priceFormatter.FormatPrice(finalPriceWithDiscount);

                        productAttributeOverview.ProductPrice.PriceValue = finalPriceWithDiscount;

                        //property for German market
                        //we display tax/shipping info only with "shipping enabled" for this product
                        //we also ensure this product is not free shipping
                        productAttributeOverview.ProductPrice.DisplayTaxShippingInfo = _catalogSettings.DisplayTaxShippingInfoProductDetailsPage
                            && product.IsShipEnabled &&
                            !product.IsFreeShipping;
                        // PAngV
                        productAttributeOverview.ProductPrice.BasePricePAngV = _priceFormatter.FormatBasePrice(product, finalPriceWithDiscount);
                        productAttributeOverview.ProductPrice.CurrencyCode = _workContext.WorkingCurrency.CurrencyCode;

                        //rental
                        if (product.IsRental)
                        {
                            productAttributeOverview.ProductPrice.IsRental = true;
                            var rentalPrice = _priceFormatter.FormatPrice(finalPriceWithDiscount);
                            productAttributeOverview.ProductPrice.RentalPrice = _priceFormatter.FormatRentalProductPeriod(product, rentalPrice);
                        }
                    }
                }
                else
                {
                    productAttributeOverview.ProductPrice.HidePrices = true;
                    productAttributeOverview.ProductPrice.OldPrice = null;
                    productAttributeOverview.ProductPrice.Price = null;
                }

                //attributes
                if (cartItems != null)
                {
                    // When the product is in the cart more than once, the most recently updated
                    // item supplies the attribute description.
                    var cartItem = cartItems.Where(a => a.ProductId == productId).OrderByDescending(a => a.UpdatedOnUtc).FirstOrDefault();
                    if (cartItem != null)
                    {
                        productAttributeOverview.AttributeInfo = _productAttributeFormatter.FormatAttributes(cartItem.Product, cartItem.AttributesXml);
                    }

                }

                model.Products.Add(productAttributeOverview);
            }
        
            return model;
        }

        /// <summary>
        /// Update cart order summary on change of quantity for onepage checkout (Available from version v. 1.9)
        /// </summary>
        /// <returns>Returns Json</returns>
        [HttpPost]
        public ActionResult UpdateRealOnePageCheckoutOrderSummary()
        { 
            var storeSetting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            // The summary is recalculated only when this setting key holds true and the module is
            // enabled for the store; otherwise updateflag is false.
            var realOnePageCheckoutSetting = _settingService.GetSettingByKey<bool>("ONEPAGECHECKOUTSETTINGS.UPDATEPROMOTIONPLUGINERROR", false);
            if (realOnePageCheckoutSetting == true)
            {
                if (storeSetting.BundledDiscountsEnabled)
                {
                    // The cart bundles are updated before the total bundle discount is read.
                    _bundledDiscountsService.UpdateCartBundle();
                    var bundledProductDiscountAmountValue = _bundledDiscountsService.CalculateTotalBundleDiscount();
                    bundledProductDiscountAmountValue = _currencyService.ConvertFromPrimaryStoreCurrency(bundledProductDiscountAmountValue, _workContext.WorkingCurrency);
                    var bundledProductDiscountAmount = string.Empty;
                    // A zero discount leaves the formatted text empty.
                    if (bundledProductDiscountAmountValue != 0.0M)
                        bundledProductDiscountAmount = _priceFormatter.FormatPrice(bundledProductDiscountAmountValue, true, false);

                    var shoppingCarts = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id);

                    // A discount above the cart total is not taken off, as on the cart page and the order.
                    var cartTotal = _orderTotalCalculationService.GetShoppingCartTotal(shoppingCarts, usePaymentMethodAdditionalFee: true);
                    // A cart total of 100 with a discount of 15 gives 85, while 50 with a discount
                    // of 60 stays 50. A null cart total makes total null, which Convert.ToDecimal
                    // turns into 0.
                    var total = cartTotal - bundledProductDiscountAmountValue < decimal.Zero ? cartTotal : cartTotal - bundledProductDiscountAmountValue;

                    // The total is formatted with the currency shown and no currency code.
                    var orderTotalTaxAmount = _priceFormatter.FormatPrice(Convert.ToDecimal(total), true, false);


                    return Json(new
                    {
                        updateflag = true,
                        bundledProductDiscountAmount = bundledProductDiscountAmount,
                        orderTotalTaxAmount = orderTotalTaxAmount
                    });
                }
            }

            // Returned when the setting key is false or missing, or when the module is disabled.
            return Json(new
            {
                updateflag = false
            });
        }

        #endregion

        #endregion
    }
}
