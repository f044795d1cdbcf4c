/*
 * When a new order row is inserted, this applies the bundle discount to the stored order and then
 * clears the current customer's bundle records. It does nothing unless the feature is enabled for
 * the current store and IsLicenseActive passes. The discount comes from the same service call the
 * cart display uses, so checkout and cart agree as long as the bundle data is unchanged between
 * them. Any exception during the update or cleanup is logged by message and swallowed, so order
 * placement is not interrupted.
 */
using System;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Plugin.DalmeRen.BundledDiscounts.Services;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Events
{
    public class PlaceOrderEvent : IConsumer<EntityInsertedEvent<Order>>
    {
        #region Fields
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly IBundledDiscountsService _bundledDiscountsService;
        private readonly IWorkContext _workContext;
        private readonly IOrderService _orderService;
        private readonly ILogger _logger;

        public PlaceOrderEvent(ISettingService settingService,
            IStoreContext storeContext,
            IBundledDiscountsService bundledDiscountsService,
            IWorkContext workContext,
            IOrderService orderService,
            ILogger logger)
        {
            _settingService = settingService;
            _storeContext = storeContext;
            _bundledDiscountsService = bundledDiscountsService;
            _workContext = workContext;
            _orderService = orderService;
            _logger = logger;
        }
        #endregion

        #region Methods



        /// <summary>
        /// Runs after the order has been inserted, so the changes below need an explicit
        /// UpdateOrder to persist.
        /// </summary>
        public void HandleEvent(EntityInsertedEvent<Order> eventMessage)
        {
            var bundledDiscountSettings = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!bundledDiscountSettings.BundledDiscountsEnabled)
                return;
            if (!new global::DalmeRen.Core.LicenseImplementer().IsLicenseActive(bundledDiscountSettings.LicenseKey, bundledDiscountSettings.OtherLicenseSettings))
                return;
            var order = eventMessage.Entity;
            if (order == null)
                return;
            try
            {
                decimal bundleDiscount = _bundledDiscountsService.CalculateTotalBundleDiscount();
                // A discount exactly equal to the total is allowed and leaves a total of zero; for
                // example, a total of 100 and a discount of 15 give 85, with both subtotal
                // discounts raised by 15.
                if (bundleDiscount != decimal.Zero && bundleDiscount <= order.OrderTotal)
                {
                    // The amount is in primary store currency; it is subtracted from the order
                    // total and added to both subtotal discount fields, so they stay consistent
                    // with each other. A discount above the order total is not applied, as the
                    // cart then shows the total without it.
                    order.OrderTotal -= bundleDiscount;
                    order.OrderSubTotalDiscountInclTax += bundleDiscount;
                    order.OrderSubTotalDiscountExclTax += bundleDiscount;
                }
                // The order is saved even when no discount was applied.
                _orderService.UpdateOrder(order);
                // Bundles are deleted by the current customer's GUID, not by the order's customer.
                // Because this follows UpdateOrder, a failed update skips the deletion.
                _bundledDiscountsService.DeleteCustomerBundleByCustomerGuid(_workContext.CurrentCustomer.CustomerGuid);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }
        #endregion
    }
}
