// Stand-in for the host's admin product edit page: the product's details, its tab strip and its details block widget zone.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Catalog;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.Admin)]
    [AuthorizeAdmin]
    public partial class ProductController : BaseController
    {
        private readonly IProductService _productService;
        private readonly IPermissionService _permissionService;

        public ProductController(IProductService productService, IPermissionService permissionService)
        {
            _productService = productService;
            _permissionService = permissionService;
        }

        public virtual IActionResult Edit(int id)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                return AccessDeniedView();
            var product = _productService.GetProductById(id);
            // A missing or deleted product goes to the admin home page here; nopCommerce's product
            // Edit redirects to the product List instead.
            if (product == null || product.Deleted)
                return RedirectToAction("Index", "Home");
            return View(product.ToModel<ProductModel>());
        }
    }
}
