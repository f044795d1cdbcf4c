/*
 * Builds the admin grid models for bundle management from the bundle service. Each method fetches
 * its rows, pages them with the incoming search model, and maps them to view models inside the
 * PrepareToGrid callback. The first lists the bundles of one base product, with store name and
 * reference-product count. The second lists the reference products of one bundle. The third
 * searches for products that can be added to a bundle, excluding the base product and products
 * already in it, and limits a vendor user to their own products.
 */
using System.Collections.Generic;
using System.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Nop.Plugin.DalmeRen.BundledDiscounts.Models;
using Nop.Plugin.DalmeRen.BundledDiscounts.Services;
using Nop.Services.Catalog;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Models.Extensions;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Factories
{
    /// <summary>
    /// Dependencies are constructor-injected; the work context is used only to detect a vendor
    /// user.
    /// </summary>
    public class BundledDiscountFactory : IBundledDiscountFactory
    {
        #region Fields

        private readonly IBundledDiscountsService _bundledDiscountsService;
        private readonly IStoreService _storeService;
        private readonly IProductService _productService;
        private readonly IWorkContext _workContext;

        #endregion

        #region Methods

        public BundledDiscountFactory(IBundledDiscountsService bundledDiscountsService, IStoreService storeService, IProductService productService, IWorkContext workContext)
        {
            _bundledDiscountsService = bundledDiscountsService;
            _storeService = storeService;
            _productService = productService;
            _workContext = workContext;
        }

        #endregion


        #region Manage Bundles (Search)

        /// <summary>
        /// Rows are mapped in the callback, after paging, so the per-row store and
        /// reference-product lookups run only for the current page.
        /// </summary>
        public ManageBundlesListModel PrepareManageBundleListModel(ManageBundlesSearchModel searchModel)
        {
            //get bundles
            var bundles = _bundledDiscountsService.GetBundlesByProductId(searchModel.ProductId).ToPagedList(searchModel);
            var viewModel = new ManageBundlesListModel().PrepareToGrid(searchModel, bundles, () =>
            {
                return bundles.Select(x =>
                {
                    var model = new ManageBundlesModel()
                    {
                        Id = x.Id,
                        BaseProductId = x.BaseProductId,
                        Discount = x.DiscountAmount,
                        BundleDisplayOrder = x.DisplayOrder,
                        IsActive = x.IsActive,
                        BundleName = x.Name,
                        StoreId = x.StoreId
                    };
                    // A StoreId of 0 means the bundle applies to all stores and is shown as "All";
                    // any other id is resolved to the store's name.
                    model.StoreName = x.StoreId == 0 ? "All" : _storeService.GetStoreById(x.StoreId).Name;
                    model.IgnoreBaseProduct = x.IgnoreBaseProduct;
                    model.UsePercentage = x.UsePercentage;
                    // The grid shows the number of reference products as text, from a full fetch
                    // of the bundle's reference products.
                    model.ReferenceProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(x.Id).Count.ToString();
                    return model;
                });
            });
            // The page-size settings on the search model are set after the rows were already paged
            // with the incoming values.
            searchModel.SetGridPageSize();
            return viewModel;
        }
        #endregion

        #region Bundled Products

        public BundledListProductsModel PrepareBundledProductsListModel(BundledProductsSearchModel searchModel)
        {
            //get bundled products
            var bundledProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(searchModel.BundleId).ToPagedList(searchModel);
            // Paging is done in memory over the full list of the bundle's reference products.
            var viewModel = new BundledListProductsModel().PrepareToGrid(searchModel, bundledProducts, () =>
            {
                return bundledProducts.Select(x =>
                {
                    var model = new BundledProductsModel
                    {
                        Id = x.Id,
                        BundleId = x.BundleId,
                        DisplayOrder = x.DisplayOrder,
                        ProductName = _productService.GetProductById(x.ReferenceProductId).Name,
                        ReferenceProductId = x.ReferenceProductId
                    };
                    return model;
                });
            });
            searchModel.SetGridPageSize();
            return viewModel;
        }

        #endregion

        #region Bundle List Products
        //Add
        public AddBundledProductListModel PrepareBundledProductAddPopupList(AddBundledProductSearchModel searchModel)
        {
            // The full, unpaged list of reference products becomes the exclusion list, so products
            // already in the bundle are not offered again.
            var bundledProducts = _bundledDiscountsService.GetAllReferenceProductsByBundleId(searchModel.BundleId);
            List<int> alreadyAddedIds = bundledProducts.Select(k => k.ReferenceProductId).ToList();

            // A vendor user's own id replaces any vendor filter sent in the search model, so
            // vendors only see their own products.
            if (_workContext.CurrentVendor != null)
            {
                searchModel.SearchVendorId = _workContext.CurrentVendor.Id;
            }

            //get products
            var baseProductId = _bundledDiscountsService.GetBundleById(searchModel.BundleId).BaseProductId;
            // The search also receives the bundle's base product id. The grid's Page is 1-based
            // and the service index is 0-based, so Page 1 becomes pageIndex 0. The single selected
            // category is passed as a one-item list.
            var products = _bundledDiscountsService.SearchProducts(baseProductId, alreadyAddedIds, categoryIds: new List<int> { searchModel.SearchCategoryId },
                manufacturerId: searchModel.SearchManufacturerId, storeId: searchModel.SearchStoreId,
                vendorId: searchModel.SearchVendorId, keywords: searchModel.SearchProductName,
                pageIndex: searchModel.Page - 1, pageSize: searchModel.PageSize);


            // Products are mapped with the admin ToModel mapping, so the popup grid reuses the
            // standard product model columns.
            return new AddBundledProductListModel().PrepareToGrid(searchModel, products, () =>
            {
                return products.Select(product => product.ToModel<ProductModel>());
            });
        }

        #endregion
    }
}
