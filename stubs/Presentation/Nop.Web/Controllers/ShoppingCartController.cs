// Stand-in for the host's storefront shopping cart controller, whose actions plug-in filters watch.
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers
{
    public partial class ShoppingCartController : BaseController
    {
    }
}
