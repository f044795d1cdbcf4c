// Stand-in for the host's customer, logging and authentication services: written from the plug-ins' callers.
using System;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Services.Customers;

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Customer GetCustomerById(int customerId);

        Customer GetCustomerByGuid(Guid customerGuid);

        Customer GetCustomerByEmail(string email);

        CustomerRole GetCustomerRoleBySystemName(string systemName);

        Customer InsertGuestCustomer();
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;

        public CustomerService(IRepository<Customer> customerRepository,
            IRepository<CustomerRole> customerRoleRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository)
        {
            _customerRepository = customerRepository;
            _customerRoleRepository = customerRoleRepository;
            _customerRoleMappingRepository = customerRoleMappingRepository;
        }

        //with the roles and the cart items (the customer's lazily loaded collections)
        protected IQueryable<Customer> Customers => _customerRepository.Table
            .Include(c => c.CustomerCustomerRoleMappings).ThenInclude(m => m.CustomerRole)
            .Include(c => c.ShoppingCartItems);

        public virtual Customer GetCustomerById(int customerId)
        {
            return customerId == 0 ? null : Customers.FirstOrDefault(c => c.Id == customerId);
        }

        /// <summary>
        /// Guid.Empty is queried like any other value here, whereas the host's service returns null
        /// for it at once.
        /// </summary>
        public virtual Customer GetCustomerByGuid(Guid customerGuid)
        {
            return Customers.FirstOrDefault(c => c.CustomerGuid == customerGuid);
        }

        public virtual Customer GetCustomerByEmail(string email)
        {
            return string.IsNullOrWhiteSpace(email) ? null : Customers.FirstOrDefault(c => c.Email == email);
        }

        public virtual CustomerRole GetCustomerRoleBySystemName(string systemName)
        {
            return _customerRoleRepository.Table.FirstOrDefault(r => r.SystemName == systemName);
        }

        public virtual Customer InsertGuestCustomer()
        {
            var customer = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow };
            _customerRepository.Insert(customer);
            var guests = GetCustomerRoleBySystemName(NopCustomerDefaults.GuestsRoleName);
            if (guests != null)
                _customerRoleMappingRepository.Insert(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = guests.Id });
            return GetCustomerById(customer.Id);
        }
    }

    /// <summary>
    /// Injected by the plug-in, none of its members called
    /// </summary>
    public interface ICustomerRegistrationService
    {
    }

    public class CustomerRegistrationService : ICustomerRegistrationService
    {
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Log InsertLog(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);

        void Error(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        public virtual Log InsertLog(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            // Unlike the host's logger, this stub records no IP address, page URL or referrer and
            // filters out no ignored messages.
            var log = new Log { LogLevelId = (int)logLevel, ShortMessage = shortMessage, FullMessage = fullMessage, CustomerId = customer?.Id, CreatedOnUtc = DateTime.UtcNow };
            _logRepository.Insert(log);
            return log;
        }

        public virtual void Error(string message, Exception exception = null, Customer customer = null)
        {
            InsertLog(LogLevel.Error, message, exception?.ToString() ?? "", customer);
        }
    }
}

namespace Nop.Services.Authentication
{
    /// <summary>
    /// Cookie sign-in of the host's customers
    /// </summary>
    public interface IAuthenticationService
    {
        void SignIn(Customer customer, bool isPersistent);

        void SignOut();

        Customer GetAuthenticatedCustomer();
    }

    public class CookieAuthenticationService : IAuthenticationService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ICustomerService _customerService;
        private Customer _cachedCustomer;

        public CookieAuthenticationService(IHttpContextAccessor httpContextAccessor, ICustomerService customerService)
        {
            _httpContextAccessor = httpContextAccessor;
            _customerService = customerService;
        }

        public virtual void SignIn(Customer customer, bool isPersistent)
        {
            _cachedCustomer = customer;
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Email, customer.Email), new Claim(ClaimTypes.NameIdentifier, customer.CustomerGuid.ToString()) },
                CookieAuthenticationDefaults.AuthenticationScheme);
            _httpContextAccessor.HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity),
                new AuthenticationProperties { IsPersistent = isPersistent }).Wait();
        }

        public virtual void SignOut()
        {
            _cachedCustomer = null;
            _httpContextAccessor.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme).Wait();
        }

        /// <summary>
        /// The customer signed in during this request, else the one the sign-in cookie names (active, not deleted)
        /// </summary>
        public virtual Customer GetAuthenticatedCustomer()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;
            var context = _httpContextAccessor.HttpContext;
            var result = context?.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme).Result;
            if (result?.Succeeded != true)
                return null;
            var customer = _customerService.GetCustomerByEmail(result.Principal.FindFirst(ClaimTypes.Email)?.Value);
            // Only Active and Deleted are checked here, and the lookup always uses the email
            // claim; the host's service also turns away customers who must log in again or are not
            // registered, and reads the username claim when usernames are enabled.
            return customer != null && customer.Active && !customer.Deleted ? _cachedCustomer = customer : null;
        }
    }
}
