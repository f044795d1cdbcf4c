// Stand-in for the host's storefront home page.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers
{
    public partial class HomeController : BaseController
    {
        public virtual IActionResult Index()
        {
            return Content("Your store name");
        }
    }
}
