// Stand-in for the host's storefront login model.
using Nop.Web.Framework.Models;

namespace Nop.Web.Models.Customer
{
    public partial class LoginModel : BaseNopModel
    {
        public string Email { get; set; }

        public string Password { get; set; }

        public bool RememberMe { get; set; }
    }
}
