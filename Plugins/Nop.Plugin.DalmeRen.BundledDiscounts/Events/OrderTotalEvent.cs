/*
 * Rewrites the cart's order-total model so that the displayed total has the plugin's bundle
 * discount subtracted. It reacts to every prepared model, but acts only on OrderTotalsModel, and
 * only when the feature is enabled for the current store and IsLicenseActive passes. Services are
 * resolved from EngineContext on each call rather than injected. The cart total and the bundle
 * discount are both converted from the primary store currency to the working currency before they
 * are subtracted. Failures inside the calculation are logged by message and never rethrown, so the
 * page still renders with its original totals.
 */
using System;

using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Plugin.DalmeRen.BundledDiscounts.Services;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Core;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;
using Nop.Web.Models.ShoppingCart;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Events
{
    public class OrderTotalEvent : IConsumer<ModelPreparedEvent<BaseNopModel>>
    {
        public void HandleEvent(ModelPreparedEvent<BaseNopModel> eventMessage)
        {
            // A null message or any other model type ends the handler here; the pattern also binds
            // the typed model used below.
            if (!(eventMessage?.Model is OrderTotalsModel model))
                return;
            var bundledDiscountsService = EngineContext.Current.Resolve<IBundledDiscountsService>();
            var priceFormatter = EngineContext.Current.Resolve<IPriceFormatter>();
            var workContext = EngineContext.Current.Resolve<IWorkContext>();
            var logger = EngineContext.Current.Resolve<ILogger>();
            var currencyService = EngineContext.Current.Resolve<ICurrencyService>();
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var storeContext = EngineContext.Current.Resolve<IStoreContext>();
            var shoppingCartService = EngineContext.Current.Resolve<IShoppingCartService>();
            var orderTotalCalculationService = EngineContext.Current.Resolve<IOrderTotalCalculationService>();
            // Settings are per store, so the enabled flag and license data come from the current
            // store's record.
            var bundledDiscountsSetting = settingService.LoadSetting<BundledDiscountsSetting>(storeContext.CurrentStore.Id);
            if (!bundledDiscountsSetting.BundledDiscountsEnabled)
                return;
            if (!new global::DalmeRen.Core.LicenseImplementer().IsLicenseActive(bundledDiscountsSetting.LicenseKey, bundledDiscountsSetting.OtherLicenseSettings))
                return;
            try
            {
                if (model == null)
                    return;

                // The discount is applied only when the model already carries a subtotal string.
                if (model.SubTotal != string.Empty)
                {
                    var cart = shoppingCartService.GetShoppingCart(workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, storeContext.CurrentStore.Id);
                    decimal orderTotalWithoutDiscount = decimal.Zero;
                    // The nullable total already includes other discounts, gift cards and reward
                    // points; the out values are unused, and a null total leaves the base at zero.
                    var cartTotal = orderTotalCalculationService.GetShoppingCartTotal(cart, out decimal discountAmount, out var appliedDiscounts, out var appliedGiftCards, out var redeemedRewardPoints, out var redeemedRewardPointsAmount);
                    if (cartTotal.HasValue)
                    {
                        orderTotalWithoutDiscount = currencyService.ConvertFromPrimaryStoreCurrency(cartTotal.Value, workContext.WorkingCurrency);
                    }
                    decimal bundleDiscount = bundledDiscountsService.CalculateTotalBundleDiscount();
                    // Both amounts are in the working currency from here on, so the subtraction
                    // below compares like with like.
                    bundleDiscount = currencyService.ConvertFromPrimaryStoreCurrency(bundleDiscount, workContext.WorkingCurrency);
                    if (bundleDiscount != decimal.Zero)
                    {
                        // Example: a total of 50 and a discount of 10 display 40. With a discount
                        // of 60 the result is -10, so the original total string is kept, but the
                        // discount is still shown.
                        orderTotalWithoutDiscount = orderTotalWithoutDiscount - bundleDiscount;
                        model.OrderTotal = orderTotalWithoutDiscount < decimal.Zero ? model.OrderTotal : priceFormatter.FormatPrice(orderTotalWithoutDiscount, true, false);
                        var bundleDiscountStr = priceFormatter.FormatPrice(bundleDiscount, true, false);
                        model.CustomProperties["BundleDiscount"] = bundleDiscountStr;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace is dropped.
                logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Keeps only digits and '.', and returns "0" for null; for example "$1,234.50" becomes
        /// "1234.50". An empty string stays empty.
        /// </summary>
        private string RemoveCharacter(string input)
        {
            string str = string.Empty;
            if (input != null)
            {
                foreach (char c in input.ToCharArray())
                    if (c == '.' || char.IsDigit(c))
                        str += c.ToString();
            }
            else
                str = "0";
            return str;
        }
    }
}
