// Stand-in for the host's cart view components: the flyout cart and the order totals, prepared from the customer's cart.
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Models.ShoppingCart;

namespace Nop.Web.Components
{
    public class FlyoutShoppingCartViewComponent : NopViewComponent
    {
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IProductAttributeFormatter _productAttributeFormatter;
        private readonly IPriceFormatter _priceFormatter;

        public FlyoutShoppingCartViewComponent(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
            IPriceCalculationService priceCalculationService, IOrderTotalCalculationService orderTotalCalculationService,
            IProductAttributeFormatter productAttributeFormatter, IPriceFormatter priceFormatter)
        {
            _workContext = workContext;
            _storeContext = storeContext;
            _shoppingCartService = shoppingCartService;
            _priceCalculationService = priceCalculationService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _productAttributeFormatter = productAttributeFormatter;
            _priceFormatter = priceFormatter;
        }

        public IViewComponentResult Invoke()
        {
            // No check of the mini-cart setting or the EnableShoppingCart permission here;
            // nopCommerce's flyout cart returns empty content when either is off.
            var cart = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id);
            // The subtotal is always taken excluding tax and with no currency conversion;
            // nopCommerce picks tax inclusion from the customer's tax display type and converts to
            // the working currency.
            _orderTotalCalculationService.GetShoppingCartSubTotal(cart, false, out _, out _, out var subTotal, out _);
            var model = new MiniShoppingCartModel { TotalProducts = cart.Sum(i => i.Quantity), SubTotal = _priceFormatter.FormatPrice(subTotal) };
            foreach (var item in cart)
                model.Items.Add(new MiniShoppingCartModel.ShoppingCartItemModel
                {
                    Id = item.Id, ProductId = item.ProductId, ProductName = item.Product.Name, Quantity = item.Quantity,
                    UnitPrice = _priceFormatter.FormatPrice(_priceCalculationService.GetUnitPrice(item)),
                    AttributeInfo = _productAttributeFormatter.FormatAttributes(item.Product, item.AttributesXml)
                });
            return View(model);
        }
    }

    public class OrderTotalsViewComponent : NopViewComponent
    {
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPriceFormatter _priceFormatter;

        public OrderTotalsViewComponent(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService, IPriceFormatter priceFormatter)
        {
            _workContext = workContext;
            _storeContext = storeContext;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _priceFormatter = priceFormatter;
        }

        public IViewComponentResult Invoke()
        {
            var cart = _shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id);
            _orderTotalCalculationService.GetShoppingCartSubTotal(cart, false, out _, out _, out var subTotal, out _);
            var total = _orderTotalCalculationService.GetShoppingCartTotal(cart);
            var model = new OrderTotalsModel
            {
                SubTotal = _priceFormatter.FormatPrice(subTotal),
                OrderTotal = total.HasValue ? _priceFormatter.FormatPrice(total.Value) : null
            };
            return View(model);
        }
    }
}
