/*
 * Declares the factory contract: each of its three methods takes a search model and returns the
 * matching list model for an admin grid.
 */
using Nop.Plugin.DalmeRen.BundledDiscounts.Models;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Factories
{
    public interface IBundledDiscountFactory
    {
        ManageBundlesListModel PrepareManageBundleListModel(ManageBundlesSearchModel searchModel);

        BundledListProductsModel PrepareBundledProductsListModel(BundledProductsSearchModel searchModel);

        AddBundledProductListModel PrepareBundledProductAddPopupList(AddBundledProductSearchModel searchModel);
    }
}
