// Stand-in for the host's product details page and checkout: the pages where plug-in widgets and order events hook in.
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.Catalog;

namespace Nop.Web.Controllers
{
    public partial class ProductController : BaseController
    {
        private readonly IProductService _productService;
        private readonly IProductAttributeService _productAttributeService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IWorkContext _workContext;

        public ProductController(IProductService productService, IProductAttributeService productAttributeService,
            IPriceCalculationService priceCalculationService, IPriceFormatter priceFormatter, IWorkContext workContext)
        {
            _productService = productService;
            _productAttributeService = productAttributeService;
            _priceCalculationService = priceCalculationService;
            _priceFormatter = priceFormatter;
            _workContext = workContext;
        }

        public virtual IActionResult ProductDetails(int productId)
        {
            var product = _productService.GetProductById(productId);
            // Unpublished products give 404 for everyone here; nopCommerce also checks access
            // lists and store mappings, and lets users with ManageProducts preview unpublished
            // ones.
            if (product == null || product.Deleted || !product.Published)
                return NotFound();

            var model = new ProductDetailsModel { Id = product.Id, Name = product.Name, Sku = product.Sku };
            model.ProductPrice.ProductId = product.Id;
            // No DisplayPrices permission check, tax or currency handling; the final price is
            // formatted as returned.
            model.ProductPrice.Price = _priceFormatter.FormatPrice(_priceCalculationService.GetFinalPrice(product, _workContext.CurrentCustomer));
            foreach (var mapping in _productAttributeService.GetProductAttributeMappingsByProductId(product.Id))
            {
                var attribute = new ProductDetailsModel.ProductAttributeModel
                {
                    Id = mapping.Id, ProductId = product.Id, ProductAttributeId = mapping.ProductAttributeId,
                    Name = mapping.TextPrompt ?? mapping.ProductAttribute?.Name, IsRequired = mapping.IsRequired, AttributeControlType = mapping.AttributeControlType
                };
                foreach (var value in _productAttributeService.GetProductAttributeValues(mapping.Id))
                    attribute.Values.Add(new ProductDetailsModel.ProductAttributeValueModel
                    {
                        Id = value.Id, Name = value.Name, IsPreSelected = value.IsPreSelected, PriceAdjustmentValue = value.PriceAdjustment,
                        PriceAdjustment = value.PriceAdjustment == decimal.Zero ? null : "+" + _priceFormatter.FormatPrice(value.PriceAdjustment)
                    });
                model.ProductAttributes.Add(attribute);
            }
            return View(model);
        }
    }

    public partial class CheckoutController : BaseController
    {
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderService _orderService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;

        public CheckoutController(IOrderProcessingService orderProcessingService, IOrderService orderService, IShoppingCartService shoppingCartService,
            IPriceFormatter priceFormatter, IWorkContext workContext, IStoreContext storeContext)
        {
            _orderProcessingService = orderProcessingService;
            _orderService = orderService;
            _shoppingCartService = shoppingCartService;
            _priceFormatter = priceFormatter;
            _workContext = workContext;
            _storeContext = storeContext;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public virtual IActionResult PlaceOrder()
        {
            if (!_shoppingCartService.GetShoppingCart(_workContext.CurrentCustomer, Nop.Core.Domain.Orders.ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id).Any())
                return RedirectToRoute("ShoppingCart");
            var order = _orderProcessingService.PlaceOrder(_workContext.CurrentCustomer, _storeContext.CurrentStore.Id);
            return RedirectToAction("Completed", new { orderId = order.Id });
        }

        public virtual IActionResult Completed(int orderId)
        {
            var order = _orderService.GetOrderById(orderId);
            if (order == null || order.CustomerId != _workContext.CurrentCustomer.Id)
                return RedirectToRoute("ShoppingCart");
            // Plain text instead of the completed-order view that nopCommerce renders.
            return Content($"Your order has been placed. Order number: {order.Id}. Order total: {_priceFormatter.FormatPrice(order.OrderTotal)}");
        }
    }
}
