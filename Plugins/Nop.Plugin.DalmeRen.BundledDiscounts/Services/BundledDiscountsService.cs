/*
 * Keeps bundle definitions (a base product plus mapped reference products) and each customer's
 * bundle selections, and derives discounts from them. All reads and writes go through the injected
 * repositories. CalculateBundleTotalCost prices bundle products from the catalog, while
 * CalculateBundleDiscount prices them from the current customer's cart lines in the current store.
 * CalculateTotalBundleDiscount multiplies each selected bundle's discount by the selection
 * quantity. UpdateCartBundle reconciles the current customer's selections against the cart: it
 * drops selections whose products are missing and subtracts each kept bundle's quantity from the
 * cart counts, so the same units cannot satisfy two bundles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Plugin.DalmeRen.BundledDiscounts.Models;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;
using Nop.Services.Configuration;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Services
{
    /// <summary>
    /// Bundled discounts service
    /// </summary>
    public class BundledDiscountsService : IBundledDiscountsService
    {
        #region Fields
        /// <summary>
        /// Bundle definitions, their product mappings, and per-customer bundle selections, the
        /// latter keyed by customer GUID rather than numeric id.
        /// </summary>
        private readonly IRepository<BundleMaster> _bundlesRepository;
        private readonly IRepository<BundledProductMapping> _bundledProductsRepository;
        private readonly IRepository<CustomerBundleMapping> _customerBundlesRepository;
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
        private readonly IRepository<AclRecord> _aclRepository;
        private readonly IRepository<StoreMapping> _storeMappingRepository;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IProductService _productService;
        private readonly IWorkContext _workContext;
        private readonly CatalogSettings _catalogSettings;
        private readonly IStoreContext _storeContext;
        private readonly ISettingService _settingService;
        private readonly ILogger _logger;
        private readonly IShoppingCartService _shoppingCartService;
        #endregion Fields

        #region Ctor
        /// <summary>
        /// Every dependency is stored as given, with no null checks, so a missing registration
        /// fails later at first use.
        /// </summary>
        public BundledDiscountsService(IRepository<BundleMaster> bundlesRepository, IRepository<BundledProductMapping> bundledProductsRepository, IRepository<CustomerBundleMapping> customerBundlesRepository, IRepository<Product> productRepository, IRepository<LocalizedProperty> localizedPropertyRepository, IRepository<AclRecord> aclRepository, IRepository<StoreMapping> storeMappingRepository, IPriceCalculationService priceCalculationService, IProductService productService, IWorkContext workContext, CatalogSettings catalogSettings, IStoreContext storeContext, ISettingService settingService, ILogger logger, IShoppingCartService shoppingCartService)
        {
            #region Fields
            this._bundlesRepository = bundlesRepository;
            this._bundledProductsRepository = bundledProductsRepository;
            this._customerBundlesRepository = customerBundlesRepository;
            this._productRepository = productRepository;
            this._localizedPropertyRepository = localizedPropertyRepository;
            this._aclRepository = aclRepository;
            this._storeMappingRepository = storeMappingRepository;
            this._priceCalculationService = priceCalculationService;
            this._productService = productService;
            this._workContext = workContext;
            this._catalogSettings = catalogSettings;
            this._storeContext = storeContext;
            this._settingService = settingService;
            this._logger = logger;
            this._shoppingCartService = shoppingCartService;
            #endregion Fields
        }
        #endregion Ctor

        #region Methods
        #region Calculate method
        /// <summary>
        /// Returns the bundle's discount based on catalog prices. It is the flat DiscountAmount, or
        /// that percentage of the summed prices when UsePercentage is set. Each product counts at
        /// its OrderMinimumQuantity. For example, 10 percent over prices 20 (minimum 1) and 30
        /// (minimum 2) gives 10 * 80 / 100 = 8.
        /// </summary>
        public decimal CalculateBundleTotalCost(int bundleId)
        {
            // Ids of zero or below are rejected, with ArgumentNullException as the thrown type.
            if (bundleId <= 0)
                throw new ArgumentNullException("bundleId");

            decimal cost = 0M, bundleProductsCost = 0M;

            BundleMaster bundle = GetBundleById(bundleId);

            List<BundledProductMapping> bundledProductMappings = GetAllReferenceProductsByBundleId(bundleId);

            var productIds = bundledProductMappings.Select(x => x.ReferenceProductId).ToList();


            // The base product joins the priced set unless the bundle is marked to ignore it.
            if (!bundle.IgnoreBaseProduct)
                productIds.Add(bundle.BaseProductId);

            foreach (int id in productIds)
            {
                var product = _productService.GetProductById(id);

                // Final price for the current customer with no extra charge, scaled to the
                // product's minimum order quantity.
                decimal individualProductCost = _priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer, decimal.Zero) * product.OrderMinimumQuantity;

                bundleProductsCost = bundleProductsCost + individualProductCost;
            }
            // For a flat discount the summed price is computed but not used; the stored amount is
            // returned unchanged.
            cost = bundle.DiscountAmount;

            if (bundle.UsePercentage)
            {
                cost = cost * bundleProductsCost / 100;
            }

            return cost;
        }

        /// <summary>
        /// Same result rule as CalculateBundleTotalCost, but each product is priced from the
        /// current customer's shopping-cart line in the current store instead of the catalog.
        /// </summary>
        public decimal CalculateBundleDiscount(int bundleId)
        {

            if (bundleId <= 0)
                throw new ArgumentNullException("bundleId");

            BundleMaster bundle = GetBundleById(bundleId);
            decimal cost = 0M;
            decimal bundleProductsCost = 0M;

            List<BundledProductMapping> bundledProductMappings = GetAllReferenceProductsByBundleId(bundleId);

            var productIds = bundledProductMappings.Select(a => a.ReferenceProductId).ToList();

            if (!bundle.IgnoreBaseProduct)
                productIds.Add(bundle.BaseProductId);

            foreach (var id in productIds)
            {
                // Every priced product must already have a shopping-cart line in the current
                // store, because First throws when no line matches; with several lines for one
                // product, only the first is priced.
                var shoppingCartItem = _workContext.CurrentCustomer.ShoppingCartItems.Where(a => a.ProductId == id && a.ShoppingCartType == ShoppingCartType.ShoppingCart && a.StoreId == _storeContext.CurrentStore.Id).First();

                // The cart line's unit price is scaled by the product's minimum order quantity,
                // not by the line's own quantity.
                decimal individualProductCost = _priceCalculationService.GetUnitPrice(shoppingCartItem, true) * _productService.GetProductById(id).OrderMinimumQuantity;

                bundleProductsCost = bundleProductsCost + individualProductCost;

            }
            cost = bundle.DiscountAmount;

            if (bundle.UsePercentage)
            {
                cost = cost * bundleProductsCost / 100;
            }

            return cost;
        }

        /// <summary>
        /// Sums discount times selection quantity over the current customer's stored selections.
        /// For example, a selection of quantity 2 on a bundle with discount 8 adds 16.
        /// </summary>
        public decimal CalculateTotalBundleDiscount()
        {
            decimal totalDiscount = 0M;
            // This query stays deferred, so it is enumerated once for the id list and again for
            // each quantity lookup.
            var customerBundles = _customerBundlesRepository.Table.Where(a => a.CustomerId == _workContext.CurrentCustomer.CustomerGuid);
            var bundles = customerBundles.Select(a => a.BundleId).ToList();
            foreach (int bundleId in bundles)
            {
                // If two selections share a bundle id, both iterations read the first one's
                // quantity.
                var bundleQty = customerBundles.Where(a => a.BundleId == bundleId).Select(a => a.Quantity).FirstOrDefault();
                var discount = CalculateBundleDiscount(bundleId);
                totalDiscount = totalDiscount + (discount * bundleQty);
            }
            return totalDiscount;
        }
        #endregion Calculate method

        #region Extra methods
        /// <summary>
        /// Returns null when the customer has no selection for that bundle.
        /// </summary>
        public CustomerBundleMapping GetCustomerBundleByBundleId(int bundleId, Guid customerGuid)
        {
            if (bundleId <= 0)
                throw new ArgumentNullException("bundleId");
            return _customerBundlesRepository.Table.Where(a => a.BundleId == bundleId).Where(a => a.CustomerId == customerGuid).FirstOrDefault();
        }
        /// <summary>
        /// Scans in list order and returns the first mapping whose reference product matches, or
        /// null when none does.
        /// </summary>
        public BundledProductMapping FindBundledProduct(IList<BundledProductMapping> source, int productId)
        {
            if (source == null)
                throw new ArgumentNullException("Source Cannot be empty");

            if (productId <= 0)
                throw new ArgumentNullException("ProductId Cannot be empty");

            foreach (var product in source)
            {

                if (product.ReferenceProductId == productId)
                {
                    return product;
                }
            }
            return null;
        }
        #endregion Extra methods

        #region Reference products
        public BundledProductMapping GetReferenceProductById(int id)
        {
            if (id <= 0)
                throw new ArgumentNullException("Id");

            // Returns null when no mapping has that id.
            var query = from b in _bundledProductsRepository.Table
                        where b.Id == id
                        orderby b.DisplayOrder
                        select b;

            return query.FirstOrDefault();

        }

        /// <summary>
        /// No argument check; an unknown GUID yields an empty list.
        /// </summary>
        public List<CustomerBundleMapping> GetCustomerBundlesByCustomerId(Guid customerId)
        {
            var query = from b in _customerBundlesRepository.Table
                        where b.CustomerId == customerId
                        select b;

            return query.ToList();

        }
        #endregion Reference products

        #region Bundles
        /// <summary>
        /// Returns null when the id is unknown, so callers must check before using the bundle.
        /// </summary>
        public BundleMaster GetBundleById(int id)
        {
            if (id <= 0)
                throw new ArgumentNullException("Id");

            var query = from b in _bundlesRepository.Table
                        where b.Id == id
                        select b;

            return query.FirstOrDefault();

        }

        /// <summary>
        /// Includes inactive bundles and those of any store, ordered by display order.
        /// </summary>
        public List<BundleMaster> GetBundlesByProductId(int productId)
        {
            if (productId <= 0)
                throw new ArgumentNullException("productId");

            var query = from b in _bundlesRepository.Table
                        where b.BaseProductId == productId
                        orderby b.DisplayOrder
                        select b;

            return query.ToList();
        }

        /// <summary>
        /// Only active bundles built on the product are returned. A storeId of 0 skips the store
        /// filter.
        /// </summary>
        public List<BundleMaster> GetActiveStoreBundlesByProductId(int productId, int storeId)
        {
            if (productId <= 0)
                throw new ArgumentNullException("productId");

            var query = from b in _bundlesRepository.Table
                        where b.BaseProductId == productId
                        where b.IsActive
                        select b;
            // Bundles with StoreId 0 count as belonging to every store and pass this filter
            // alongside the requested store's bundles.
            if (storeId != 0)
                query = query.Where(a => a.StoreId == storeId || a.StoreId == 0);

            return query.OrderBy(a => a.DisplayOrder).ToList();

        }

        /// <summary>
        /// Returns an empty list when the bundle has no reference products.
        /// </summary>
        public List<BundledProductMapping> GetAllReferenceProductsByBundleId(int bundleId)
        {
            if (bundleId <= 0)
                throw new ArgumentNullException("bundleId");

            var query = from b in _bundledProductsRepository.Table
                        where b.BundleId == bundleId
                        orderby b.DisplayOrder
                        select b;
            return query.ToList();
        }

        /// <summary>
        /// Products that can still join a bundle: not deleted, neither the base product nor one
        /// already listed, narrowed by each filter given. Ids of 0 and empty keywords do not
        /// narrow the list.
        /// </summary>
        public IPagedList<Product> SearchProducts(int baseProductId, List<int> existingProductIds, int pageIndex = 0, int pageSize = int.MaxValue, IList<int> categoryIds = null,
            int manufacturerId = 0, int storeId = 0, int vendorId = 0,
            string keywords = null)
        {
            // The base product is always excluded, even when existingProductIds is null.
            var excludedIds = new List<int>(existingProductIds ?? new List<int>()) { baseProductId };
            var query = from p in _productRepository.Table
                        where !p.Deleted && !excludedIds.Contains(p.Id)
                        select p;

            // Non-positive category ids are dropped; if none remain, no category filter applies.
            var categories = categoryIds?.Where(id => id > 0).ToList() ?? new List<int>();
            if (categories.Any())
                query = query.Where(p => p.ProductCategories.Any(pc => categories.Contains(pc.CategoryId)));

            if (manufacturerId > 0)
                query = query.Where(p => p.ProductManufacturers.Any(pm => pm.ManufacturerId == manufacturerId));

            // A product not limited to stores is sold in every store.
            if (storeId > 0)
                query = query.Where(p => !p.LimitedToStores || _storeMappingRepository.Table
                    .Any(sm => sm.EntityName == nameof(Product) && sm.EntityId == p.Id && sm.StoreId == storeId));

            if (vendorId > 0)
                query = query.Where(p => p.VendorId == vendorId);

            // Keywords match the name or a localized name, ignoring case.
            if (!string.IsNullOrWhiteSpace(keywords))
            {
                // Only the surrounding whitespace is trimmed, so % or _ typed inside the keywords
                // act as LIKE wildcards.
                var pattern = $"%{keywords.Trim()}%";
                query = query.Where(p => EF.Functions.Like(p.Name, pattern) || _localizedPropertyRepository.Table
                    .Any(lp => lp.EntityId == p.Id && lp.LocaleKeyGroup == nameof(Product) && lp.LocaleKey == nameof(Product.Name) && EF.Functions.Like(lp.LocaleValue, pattern)));
            }

            // Sorting by id after display order makes page boundaries repeatable when display
            // orders tie.
            query = query.OrderBy(p => p.DisplayOrder).ThenBy(p => p.Id);
            return new PagedList<Product>(query, pageIndex, pageSize);
        }

        /// <summary>
        /// An Id of 0 marks a new bundle to insert; any other Id updates the existing row.
        /// </summary>
        public BundleMaster SaveBundle(BundleMaster bundle)
        {
            if (bundle.Id == 0)
                this._bundlesRepository.Insert(bundle);
            else
                _bundlesRepository.Update(bundle);
            return bundle;
        }

        /// <summary>
        /// An unknown id is a silent no-op. Mappings and selections that point to the bundle are
        /// not removed here.
        /// </summary>
        public void DeleteBundle(int bundleId)
        {
            var query = from b in _bundlesRepository.Table
                        where b.Id == bundleId
                        select b;

            if (query.Any())
            {
                _bundlesRepository.Delete(query.First());
            }
        }

        /// <summary>
        /// Insert-or-update by Id, following the same rule as SaveBundle.
        /// </summary>
        public BundledProductMapping SaveBundledProduct(BundledProductMapping bundledProduct)
        {
            if (bundledProduct.Id == 0)
                this._bundledProductsRepository.Insert(bundledProduct);
            else
                _bundledProductsRepository.Update(bundledProduct);
            return bundledProduct;
        }
        /// <summary>
        /// Deletes a single product mapping by its own id, not by bundle id; an unknown id does
        /// nothing.
        /// </summary>
        public void DeleteBundledProduct(int id)
        {
            var query = from b in _bundledProductsRepository.Table
                        where b.Id == id
                        select b;

            if (query.Any())
            {
                _bundledProductsRepository.Delete(query.First());
            }
        }
        /// <summary>
        /// Insert-or-update by Id, following the same rule as SaveBundle.
        /// </summary>
        public CustomerBundleMapping SaveCustomerBundle(CustomerBundleMapping selectedBundle)
        {

            if (selectedBundle.Id == 0)
                this._customerBundlesRepository.Insert(selectedBundle);
            else
                _customerBundlesRepository.Update(selectedBundle);
            return selectedBundle;

        }

        /// <summary>
        /// An unknown id does nothing.
        /// </summary>
        public void DeleteCustomerBundle(int id)
        {
            var query = from b in _customerBundlesRepository.Table
                        where b.Id == id
                        select b;

            if (query.Any())
            {
                _customerBundlesRepository.Delete(query.First());
            }
        }

        public void DeleteCustomerBundleByCustomerGuid(Guid customerGuid)
        {
            // Only the first matching selection is deleted, even if the customer has several.
            var query = from b in _customerBundlesRepository.Table
                        where b.CustomerId == customerGuid
                        select b;

            if (query.Any())
            {
                _customerBundlesRepository.Delete(query.First());
            }
        }

        /// <summary>
        /// Despite its name, this method updates a customer bundle selection.
        /// </summary>
        public CustomerBundleMapping UpdateBundledProduct(CustomerBundleMapping bundleProduct)
        {
            try
            {
                if (bundleProduct == null)
                {
                    throw new ArgumentNullException("Cannot be empty");
                }

                _customerBundlesRepository.Update(bundleProduct);
                return bundleProduct;
            }
            catch (Exception e)
            {
                // Any failure, including the null argument, surfaces as a plain Exception carrying
                // only the original message.
                throw new Exception(e.Message);
            }

        }
        #endregion Bundles

        /// <summary>
        /// Runs against the current customer and store. Any exception is logged by message only and
        /// swallowed, so callers never see a failure.
        /// </summary>
        public void UpdateCartBundle()
        {

            try
            {
                // Settings are loaded per store, so the quantity-update switch can differ between
                // stores.
                var settings = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);

                var cart = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id);
                if (cart == null)
                    return;

                // Cart lines are merged by product id with summed quantities. For example, two
                // lines of product 5 with quantities 1 and 2 become one entry with quantity 3.
                List<BundleShoppingCartItemModel> cartItems = new List<BundleShoppingCartItemModel>();
                foreach (var item in cart)
                {
                    BundleShoppingCartItemModel newItem = new BundleShoppingCartItemModel();

                    var existingItem = cartItems.Where(a => a.ProductId == item.ProductId);
                    if (existingItem.Count() > 0)
                    {
                        existingItem.FirstOrDefault().Qty += item.Quantity;
                        continue;
                    }
                    else
                    {
                        newItem.ProductId = item.ProductId;
                        newItem.Qty = item.Quantity;
                    }
                    cartItems.Add(newItem);
                }
                // The newest selections come first, so they claim cart quantities before older
                // ones.
                var customerBundles = GetCustomerBundlesByCustomerId(_workContext.CurrentCustomer.CustomerGuid).OrderByDescending(x => x.Id).ToList();

                if (customerBundles != null)
                {
                    foreach (var customerBundle in customerBundles)
                    {
                        var bundleDetail = GetBundleById(customerBundle.BundleId);

                        // A selection whose bundle no longer exists is deleted and skipped.
                        if (bundleDetail == null)
                        {
                            DeleteCustomerBundle(customerBundle.Id);
                            continue;
                        }

                        var productIds = GetAllReferenceProductsByBundleId(customerBundle.BundleId).Select(x => x.ReferenceProductId).ToList();

                        // The base product is always required in the cart here.
                        productIds.Add(bundleDetail.BaseProductId);

                        List<int> cartIds = new List<int>();
                        List<BundleShoppingCartItemModel> bundleCartItems = new List<BundleShoppingCartItemModel>();
                        // The bundle's products are collected from the remaining cart counts,
                        // which earlier bundles in this loop may already have reduced.
                        foreach (var item in cartItems)
                        {
                            if (productIds.Contains(item.ProductId))
                            {
                                cartIds.Add(item.ProductId);
                                BundleShoppingCartItemModel bundleCartItem = new BundleShoppingCartItemModel();
                                bundleCartItem.ProductId = item.ProductId;
                                bundleCartItem.Qty = item.Qty;
                                bundleCartItems.Add(bundleCartItem);                                
                            }
                        }

                        // If any bundle product has no remaining cart entry, the counts differ and
                        // the selection is deleted.
                        if (cartIds.Count() != productIds.Count() || cartIds.Except(productIds).Any())                                                     
                            DeleteCustomerBundle(customerBundle.Id);

                        else
                        {
                            var quantity = 0;
                            // With the setting on, the selection quantity becomes the smallest
                            // cart quantity among its products and is saved. For example,
                            // quantities 3 and 2 give a bundle quantity of 2.
                            if (settings.UpdateBundleDiscountOnQunatityChange)
                            {
                                quantity = bundleCartItems.Min(a => a.Qty);
                                customerBundle.Quantity = quantity;
                                SaveCustomerBundle(customerBundle);
                            }
                            else
                                quantity = customerBundle.Quantity;

                            // The bundle quantity is subtracted from each of its products'
                            // remaining counts. For example, counts 3 and 2 with bundle quantity 2
                            // leave 1 of the first product and remove the second, so an older
                            // bundle needing the second product is deleted.
                            foreach (BundleShoppingCartItemModel bundleProd in bundleCartItems)
                            {
                                var cartItem = cartItems.Where(a => a.ProductId == bundleProd.ProductId).FirstOrDefault();
                                var diffQty = cartItem.Qty - quantity;
                                if (diffQty <= 0)
                                {
                                    cartItems.Remove(cartItem);
                                    continue;
                                }
                                cartItems.Where(a => a.ProductId == bundleProd.ProductId).FirstOrDefault().Qty = diffQty;
                            }
                        }

                    }
                }

            }           
            catch (Exception ex)
            {                
                _logger.Error(ex.Message);
            }
        }
        #endregion Methods
    }
}
