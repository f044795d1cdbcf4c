// Stand-in for the host's storefront shopping cart controller, whose actions plug-in filters watch.
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers
{
    public partial class ShoppingCartController : BaseController
    {
        private readonly IProductService _productService;
        private readonly IProductAttributeService _productAttributeService;
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly ILocalizationService _localizationService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;

        public ShoppingCartController(IProductService productService, IProductAttributeService productAttributeService,
            IProductAttributeParser productAttributeParser, IShoppingCartService shoppingCartService,
            ILocalizationService localizationService, IWorkContext workContext, IStoreContext storeContext)
        {
            _productService = productService;
            _productAttributeService = productAttributeService;
            _productAttributeParser = productAttributeParser;
            _shoppingCartService = shoppingCartService;
            _localizationService = localizationService;
            _workContext = workContext;
            _storeContext = storeContext;
        }

        /// <summary>
        /// Adds the product with the quantity and attributes posted from its details page
        /// (addtocart_{productId}.EnteredQuantity, product_attribute_{mappingId})
        /// </summary>
        [HttpPost]
        public virtual IActionResult AddProductToCart_Details(int productId, int shoppingCartTypeId, IFormCollection form)
        {
            var product = _productService.GetProductById(productId);
            if (product == null)
                return Json(new { redirect = Url.RouteUrl("ShoppingCart") });

            if (!int.TryParse(form[$"addtocart_{productId}.EnteredQuantity"], out var quantity))
                quantity = 1;
            var attributesXml = string.Empty;
            // Each posted value is added as one value of its mapping whatever the control type,
            // unlike nopCommerce, which reads the form by each mapping's control type.
            foreach (var mapping in _productAttributeService.GetProductAttributeMappingsByProductId(productId))
            {
                var value = form[$"product_attribute_{mapping.Id}"];
                if (!StringValues.IsNullOrEmpty(value) && value != "0")
                    attributesXml = _productAttributeParser.AddProductAttribute(attributesXml, mapping, value.ToString().Trim());
            }

            var customer = _workContext.CurrentCustomer;
            var warnings = _shoppingCartService.AddToCart(customer, product, (ShoppingCartType)shoppingCartTypeId, _storeContext.CurrentStore.Id,
                attributesXml, decimal.Zero, null, null, quantity);
            if (warnings.Any())
                return Json(new { success = false, message = warnings.ToArray() });

            var cart = _shoppingCartService.GetShoppingCart(customer, ShoppingCartType.ShoppingCart, _storeContext.CurrentStore.Id);
            // A wishlist addition also gets this cart message and no flyout cart HTML is returned,
            // unlike nopCommerce, which answers a wishlist addition with a wishlist message and
            // count and renders the flyout cart when it is enabled.
            return Json(new
            {
                success = true,
                message = string.Format(_localizationService.GetResource("ShoppingCart.ProductHasBeenAddedToTheCart.Link"), Url.RouteUrl("ShoppingCart")),
                updatetopcartsectionhtml = string.Format(_localizationService.GetResource("ShoppingCart.HeaderQuantity"), cart.Sum(i => i.Quantity))
            });
        }

        public virtual IActionResult Cart()
        {
            return View();
        }
    }
}
