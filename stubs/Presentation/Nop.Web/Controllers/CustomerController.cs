// Stand-in for the host's storefront customer controller: cookie sign-in of a customer with a password.
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Data;
using Nop.Core.Domain.Customers;
using Nop.Services.Authentication;
using Nop.Services.Customers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Infrastructure;
using Nop.Web.Models.Customer;

namespace Nop.Web.Controllers
{
    public partial class CustomerController : BaseController
    {
        private readonly ICustomerService _customerService;
        private readonly IRepository<CustomerPassword> _customerPasswordRepository;
        private readonly IAuthenticationService _authenticationService;

        public CustomerController(ICustomerService customerService,
            IRepository<CustomerPassword> customerPasswordRepository,
            IAuthenticationService authenticationService)
        {
            _customerService = customerService;
            _customerPasswordRepository = customerPasswordRepository;
            _authenticationService = authenticationService;
        }

        public virtual IActionResult Login(string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View(new LoginModel());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public virtual IActionResult Login(LoginModel model, string returnUrl, bool captchaValid)
        {
            // The captchaValid argument is ignored and failed attempts are not counted here,
            // unlike nopCommerce, which checks an enabled captcha and locks an account after
            // repeated failures.
            var customer = _customerService.GetCustomerByEmail(model.Email);
            var password = customer == null ? null : _customerPasswordRepository.Table
                .Where(p => p.CustomerId == customer.Id).OrderByDescending(p => p.Id).FirstOrDefault();
            if (customer == null || !customer.Active || password == null
                || password.Password != InstallationService.HashPassword(model.Password ?? "", password.PasswordSalt))
            {
                ModelState.AddModelError("", "Login was unsuccessful.");
                ViewBag.ReturnUrl = returnUrl;
                return View(model);
            }

            _authenticationService.SignIn(customer, model.RememberMe);
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            // nopCommerce goes to the storefront home page at this point, while this stub goes to
            // the admin area.
            return RedirectToAction("Index", "Home", new { area = "Admin" });
        }

        public virtual IActionResult Logout()
        {
            _authenticationService.SignOut();
            return Redirect("~/");
        }
    }
}
