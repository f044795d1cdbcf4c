/*
 * Declares the service contract for bundled discounts, built around three entity types: bundles
 * (BundleMaster), products mapped into a bundle (BundledProductMapping), and a customer's chosen
 * bundles keyed by customer Guid (CustomerBundleMapping). Besides save, get and delete operations
 * for each, it offers product search and parameterless discount and cart calculations.
 */
using System;
using System.Collections.Generic;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Services
{
    public interface IBundledDiscountsService
    {
        BundleMaster SaveBundle(BundleMaster bundle);

        void DeleteBundle(int bundleId);

        BundleMaster GetBundleById(int id);

        List<BundleMaster> GetBundlesByProductId(int productId);

        List<BundleMaster> GetActiveStoreBundlesByProductId(int productId, int storeId);

        /// <summary>
        /// pageSize defaults to int.MaxValue, so a caller that omits paging asks for one page
        /// holding every match.
        /// </summary>
        IPagedList<Product> SearchProducts(int baseProductId, List<int> existingProductIds, int pageIndex = 0, int pageSize = int.MaxValue, IList<int> categoryIds = null,
            int manufacturerId = 0, int storeId = 0, int vendorId = 0,
            string keywords = null);

        List<BundledProductMapping> GetAllReferenceProductsByBundleId(int bundleId);

        BundledProductMapping SaveBundledProduct(BundledProductMapping bundledProduct);

        void DeleteBundledProduct(int id);

        BundledProductMapping FindBundledProduct(IList<BundledProductMapping> source, int productId);

        BundledProductMapping GetReferenceProductById(int id);

        CustomerBundleMapping SaveCustomerBundle(CustomerBundleMapping selectedBundle);

        void DeleteCustomerBundle(int id);

        void DeleteCustomerBundleByCustomerGuid(Guid customerGuid);

        CustomerBundleMapping GetCustomerBundleByBundleId(int bundleId, Guid customerGuid);

        CustomerBundleMapping UpdateBundledProduct(CustomerBundleMapping bundleProduct);

        List<CustomerBundleMapping> GetCustomerBundlesByCustomerId(Guid customerId);

        /// <summary>
        /// Takes no arguments, so whose discount is computed comes from state the implementation
        /// holds, not from the caller.
        /// </summary>
        decimal CalculateTotalBundleDiscount();

        decimal CalculateBundleTotalCost(int bundleId);

        void UpdateCartBundle();
    }
}
