// Stand-in for the host's installation: on first start creates the SQLite schema and seeds a plain store.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Security;

namespace Nop.Web.Infrastructure
{
    public static class InstallationService
    {
        public const string AdminEmail = "admin@yourstore.com";
        public const string AdminPassword = "admin";

        public static string HashPassword(string password, string salt)
        {
            // This stub hashes the password followed by the salt with SHA-256 into Base64, unlike
            // nopCommerce, whose encryption service hashes the same concatenation with the
            // configured algorithm (SHA512 by default) into upper-case hex, so the stored hashes
            // differ.
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        }

        public static void EnsureDatabase(IServiceProvider services)
        {
            using var scope = services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<NopObjectContext>();
            // Seeding runs at startup only when this call creates the database, unlike
            // nopCommerce, which installs from its installation page.
            if (!context.Database.EnsureCreated())
                return;

            context.AddRange(
                new Store { Name = "Your store name", Url = "http://localhost:5000/", Hosts = "localhost", DisplayOrder = 1 },
                new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 },
                new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US", Published = true, DisplayOrder = 1 },
                new Setting { Name = "storeinformationsettings.defaultstoretheme", Value = "DefaultClean", StoreId = 0 });
            // Only three roles are created here, unlike nopCommerce, which also installs forum
            // moderator and vendor roles.
            foreach (var (name, systemName) in new[] { ("Administrators", NopCustomerDefaults.AdministratorsRoleName), ("Registered", NopCustomerDefaults.RegisteredRoleName), ("Guests", NopCustomerDefaults.GuestsRoleName) })
                context.Add(new CustomerRole { Name = name, SystemName = systemName, Active = true });
            context.SaveChanges();
            //the host's own resources that the admin pages and the storefront cart read
            var languageId = ((IQueryable<Language>)context.Set<Language>()).First().Id;
            foreach (var (name, value) in new[]
            {
                ("Admin.Common.All", "All"),
                ("Admin.Configuration.Stores.ApplicabilityInAllStores", "All stores"),
                ("ShoppingCart.HeaderQuantity", "({0})"),
                ("ShoppingCart.ProductHasBeenAddedToTheCart.Link", "The product has been added to your <a href=\"{0}\">shopping cart</a>"),
                ("ActivityLog.PublicStore.AddToShoppingCart", "Added a product to the shopping cart ('{0}')")
            })
                context.Add(new LocaleStringResource { LanguageId = languageId, ResourceName = name.ToLowerInvariant(), ResourceValue = value });

            var admin = new Customer { CustomerGuid = Guid.NewGuid(), Email = AdminEmail, Username = AdminEmail, Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow };
            context.Add(admin);
            context.SaveChanges();
            foreach (var role in ((IQueryable<CustomerRole>)context.Set<CustomerRole>()).Where(r => r.SystemName != NopCustomerDefaults.GuestsRoleName).ToList())
                context.Add(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = role.Id });
            var salt = Guid.NewGuid().ToString("N");
            context.Add(new CustomerPassword { CustomerId = admin.Id, PasswordSalt = salt, Password = HashPassword(AdminPassword, salt), PasswordFormatId = 1, CreatedOnUtc = DateTime.UtcNow });

            var category = new Category { Name = "Computers", Published = true, DisplayOrder = 1 };
            var manufacturer = new Manufacturer { Name = "Apple", Published = true, DisplayOrder = 1 };
            var vendor = new Vendor { Name = "Vendor 1", Email = "vendor1@yourstore.com", Active = true };
            context.AddRange(category, manufacturer, vendor);
            var products = new[]
            {
                new Product { Name = "Laptop", Sku = "LP-1", Price = 1200m, StockQuantity = 100, Published = true, DisplayOrder = 1 },
                new Product { Name = "Mouse", Sku = "MS-1", Price = 25m, StockQuantity = 100, Published = true, DisplayOrder = 2 },
                new Product { Name = "Keyboard", Sku = "KB-1", Price = 45m, StockQuantity = 100, Published = true, DisplayOrder = 3 },
                new Product { Name = "USB cable", Sku = "UC-1", Price = 5m, StockQuantity = 100, Published = true, DisplayOrder = 4 }
            };
            foreach (var product in products)
            {
                product.CreatedOnUtc = product.UpdatedOnUtc = DateTime.UtcNow;
                product.ProductType = ProductType.SimpleProduct;
                product.OrderMinimumQuantity = 1;
            }
            context.AddRange(products);
            context.SaveChanges();
            context.AddRange(
                new ProductCategory { ProductId = products[0].Id, CategoryId = category.Id, DisplayOrder = 1 },
                new ProductCategory { ProductId = products[1].Id, CategoryId = category.Id, DisplayOrder = 2 },
                new ProductManufacturer { ProductId = products[0].Id, ManufacturerId = manufacturer.Id, DisplayOrder = 1 });
            var color = new ProductAttribute { Name = "Color" };
            context.Add(color);
            context.SaveChanges();
            var mapping = new ProductAttributeMapping { ProductId = products[1].Id, ProductAttributeId = color.Id, TextPrompt = "Color", IsRequired = true, AttributeControlTypeId = 1, DisplayOrder = 1 };
            context.Add(mapping);
            context.SaveChanges();
            context.AddRange(
                new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = "Black", PriceAdjustment = 0, DisplayOrder = 1 },
                new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = "White", PriceAdjustment = 2m, DisplayOrder = 2 });
            context.SaveChanges();

            //the storefront cart: the flyout cart is shown
            context.AddRange(
                new Setting { Name = "shoppingcartsettings.minishoppingcartenabled", Value = "True", StoreId = 0 },
                new Setting { Name = "shoppingcartsettings.minishoppingcartproductnumber", Value = "5", StoreId = 0 });
            context.SaveChanges();

            var permissionService = scope.ServiceProvider.GetRequiredService<IPermissionService>();
            permissionService.InstallPermissions(new StandardPermissionProvider());
        }
    }
}
