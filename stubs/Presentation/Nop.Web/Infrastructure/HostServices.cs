// Stand-in for the host's service registration and its web contexts (customer, store, theme, URLs).
using System;
using System.Linq;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Data;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Authentication;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Themes;

namespace Nop.Web.Infrastructure
{
    public static class HostServices
    {
        public static void Register(IServiceCollection services, ITypeFinder typeFinder)
        {
            services.AddScoped<IDbContext>(sp => sp.GetRequiredService<NopObjectContext>());
            services.AddScoped(typeof(IRepository<>), typeof(EfRepository<>));
            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<IThemeContext, ThemeContext>();
            services.AddSingleton<INopFileProvider, NopFileProvider>();
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<ICacheManager>(sp => sp.GetRequiredService<IStaticCacheManager>());
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddSingleton<IEncryptionService, EncryptionService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddScoped<IAuthenticationService, CookieAuthenticationService>();
            services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();

            //the library's other services, each for its interface I{class name}
            foreach (var serviceType in typeof(SettingService).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.Namespace?.StartsWith("Nop.Services") == true))
                foreach (var serviceInterface in serviceType.GetInterfaces().Where(i => i.Name == "I" + serviceType.Name))
                    services.TryAddScoped(serviceInterface, serviceType);

            //event consumers of every loaded assembly
            foreach (var consumerType in typeFinder.FindClassesOfType(typeof(IConsumer<>)))
                foreach (var consumerInterface in consumerType.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumerInterface, consumerType);

            //settings: loaded for the current store through the setting service
            foreach (var settingsType in typeFinder.FindClassesOfType<ISettings>())
                services.AddScoped(settingsType, sp => sp.GetRequiredService<ISettingService>()
                    .LoadSetting(settingsType, sp.GetRequiredService<IStoreContext>().CurrentStore?.Id ?? 0));

            //validators of every loaded assembly
            foreach (var validatorType in typeFinder.FindClassesOfType(typeof(IValidator<>)))
                foreach (var validatorInterface in validatorType.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>)))
                    services.AddTransient(validatorInterface, validatorType);
        }
    }

    /// <summary>
    /// The signed-in customer (cookie), else a guest kept by a cookie of its own
    /// </summary>
    public class WebWorkContext : IWorkContext
    {
        private const string GuestCookie = ".Nop.Customer";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ICustomerService _customerService;
        private readonly IRepository<Language> _languageRepository;
        private readonly IRepository<Currency> _currencyRepository;
        private readonly IRepository<Vendor> _vendorRepository;
        private readonly TaxSettings _taxSettings;
        private Customer _cachedCustomer;
        private Language _cachedLanguage;
        private Currency _cachedCurrency;

        public WebWorkContext(IHttpContextAccessor httpContextAccessor, ICustomerService customerService,
            IRepository<Language> languageRepository, IRepository<Currency> currencyRepository,
            IRepository<Vendor> vendorRepository, TaxSettings taxSettings)
        {
            _vendorRepository = vendorRepository;
            _taxSettings = taxSettings;
            _httpContextAccessor = httpContextAccessor;
            _customerService = customerService;
            _languageRepository = languageRepository;
            _currencyRepository = currencyRepository;
        }

        public virtual Customer CurrentCustomer
        {
            get
            {
                if (_cachedCustomer != null)
                    return _cachedCustomer;
                var context = _httpContextAccessor.HttpContext;
                if (context == null)
                    return null;
                Customer customer = null;
                if (context.User?.Identity?.IsAuthenticated == true)
                {
                    var email = context.User.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value;
                    // A customer found by the email claim is used even if inactive or deleted, and
                    // there is no impersonation or search-engine customer, unlike nopCommerce,
                    // which skips such customers and handles both cases.
                    customer = _customerService.GetCustomerByEmail(email);
                }
                if (customer == null && Guid.TryParse(context.Request.Cookies[GuestCookie], out var guid))
                {
                    customer = _customerService.GetCustomerByGuid(guid);
                    if (customer != null && !string.IsNullOrEmpty(customer.Email))
                        customer = null;
                }
                if (customer == null)
                {
                    customer = _customerService.InsertGuestCustomer();
                    if (!context.Response.HasStarted)
                        context.Response.Cookies.Append(GuestCookie, customer.CustomerGuid.ToString(), new CookieOptions { HttpOnly = true, Expires = DateTime.Now.AddYears(1) });
                }
                return _cachedCustomer = customer;
            }
            set => _cachedCustomer = value;
        }

        public virtual Language WorkingLanguage
        {
            // This is always the first published language, and the setter keeps a choice for this
            // scope only, unlike nopCommerce, which starts from the customer's saved choice and
            // saves a new one for the customer. The currency below works the same way.
            get => _cachedLanguage ??= _languageRepository.Table.Where(l => l.Published).OrderBy(l => l.DisplayOrder).FirstOrDefault();
            set => _cachedLanguage = value;
        }

        public virtual Currency WorkingCurrency
        {
            get => _cachedCurrency ??= _currencyRepository.Table.Where(c => c.Published).OrderBy(c => c.DisplayOrder).FirstOrDefault();
            set => _cachedCurrency = value;
        }

        //the vendor account that the customer manages, if any
        public virtual Vendor CurrentVendor
        {
            get
            {
                var vendorId = CurrentCustomer?.VendorId ?? 0;
                return vendorId == 0 ? null : _vendorRepository.Table.FirstOrDefault(v => v.Id == vendorId && v.Active && !v.Deleted);
            }
        }

        /// <summary>
        /// Only the store setting is used, unlike nopCommerce, which takes the customer's own
        /// choice when customers may select it.
        /// </summary>
        public virtual TaxDisplayType TaxDisplayType => _taxSettings.TaxDisplayType;
    }

    public class WebStoreContext : IStoreContext
    {
        private readonly IRepository<Store> _storeRepository;
        private Store _cachedStore;

        public WebStoreContext(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        /// <summary>
        /// The first store by display order is used, unlike nopCommerce, which matches the request
        /// host against each store's hosts before falling back to the first store.
        /// </summary>
        public virtual Store CurrentStore => _cachedStore ??= _storeRepository.Table.OrderBy(s => s.DisplayOrder).FirstOrDefault();

        //one store: settings are edited for all stores
        public virtual int ActiveStoreScopeConfiguration => _storeRepository.Table.Count() < 2 ? 0 : CurrentStore.Id;
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// useSsl is ignored here and in GetThisPageUrl, and the location comes from the request,
        /// unlike nopCommerce, which builds it from the store and switches to HTTPS when asked.
        /// </summary>
        public virtual string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            return request == null ? "/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }

        public virtual string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null)
                return string.Empty;
            var url = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{(includeQueryString ? request.QueryString.ToString() : "")}";
            return lowercaseUrl ? url.ToLowerInvariant() : url;
        }

        public virtual bool IsCurrentConnectionSecured()
        {
            return _httpContextAccessor.HttpContext?.Request.IsHttps == true;
        }

        public virtual string GetCurrentIpAddress()
        {
            return _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// The working theme: the store's theme setting
    /// </summary>
    public class ThemeContext : IThemeContext
    {
        private readonly ISettingService _settingService;
        private string _cachedThemeName;

        public ThemeContext(ISettingService settingService)
        {
            _settingService = settingService;
        }

        public virtual string WorkingThemeName
        {
            // Only the store setting is read, unlike nopCommerce, which can use a customer's
            // selected theme and checks that the theme exists.
            get => _cachedThemeName ??= _settingService.GetSettingByKey("storeinformationsettings.defaultstoretheme", "DefaultClean");
            set => _cachedThemeName = value;
        }
    }
}
