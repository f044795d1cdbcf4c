/*
 * Exercises the plug-in's storefront actions and their effect on the host's own cart, checkout,
 * login and admin pages, with the plug-in installed on a new HostFactory per test. Bundles and
 * their product mappings are saved straight through the plug-in's service, reached by type name
 * through dynamic. The results are read back from the cart, the customer bundle table and the JSON
 * answers. Storefront posts carry no antiforgery token and must get a success status. The last two
 * tests check that, while the licence is refused, the widget, popups and admin tab answer nothing,
 * and the cart, totals and order stay as the host computes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Xunit;

namespace Nop.Plugins.Tests
{
    /// <summary>
    /// Bundled discounts (003): the storefront ajax actions, and the licence-gated widget, cart, login, order and admin hooks
    /// on the host's pages (seed: 1 Laptop $1200, 2 Mouse $25 with a required Color, White +$2, 3 Keyboard $45, 4 USB cable $5)
    /// </summary>
    public class BundledDiscountsStorefrontTests
    {
        private const string Service = "Nop.Plugin.DalmeRen.BundledDiscounts.Services.IBundledDiscountsService";

        /// <summary>
        /// Returns a host with the plug-in installed; the caller owns and disposes it.
        /// </summary>
        private static async Task<HostFactory> Host()
        {
            var host = new HostFactory();
            await host.Install(await host.AdminClient(), "DalmeRen.BundledDiscounts");
            return host;
        }

        private static void Set<T>(HostFactory host, string key, T value) =>
            host.Query(sp => { sp.GetRequiredService<ISettingService>().SetSetting(key, value); return 0; });

        //as the admin's CreateBundle and add-products actions save them (their views come with issue 6)
        private static int Bundle(HostFactory host, string name, decimal discount, bool usePercentage, int baseProductId, params int[] productIds) => host.Query(sp =>
        {
            // The plug-in's types are created by name at run time; each bundle is active, and each
            // of its mappings gets display order 1.
            dynamic service = host.Resolve(sp, Service);
            dynamic bundle = Activator.CreateInstance(HostFactory.PluginType("Nop.Plugin.DalmeRen.BundledDiscounts.Domain.BundleMaster"));
            bundle.Name = name;
            bundle.BaseProductId = baseProductId;
            bundle.DiscountAmount = discount;
            bundle.UsePercentage = usePercentage;
            bundle.IsActive = true;
            bundle.CreatedOnUtc = DateTime.UtcNow;
            // SaveBundle must fill in the bundle's Id, since the mappings below take it.
            service.SaveBundle(bundle);
            foreach (var productId in productIds)
            {
                dynamic mapping = Activator.CreateInstance(HostFactory.PluginType("Nop.Plugin.DalmeRen.BundledDiscounts.Domain.BundledProductMapping"));
                mapping.BundleId = bundle.Id;
                mapping.ReferenceProductId = productId;
                mapping.DisplayOrder = 1;
                mapping.CreatedOnUtc = DateTime.UtcNow;
                service.SaveBundledProduct(mapping);
            }
            return (int)bundle.Id;
        });

        //bundle id, count and customer guid of every customer's bundle
        private static List<(int BundleId, int Quantity, Guid Customer)> CustomerBundles(HostFactory host) => host.Query(sp =>
        {
            // The repository type is closed over the plug-in's mapping type at run time, and its
            // Table is walked dynamically.
            var repository = sp.GetRequiredService(typeof(IRepository<>).MakeGenericType(HostFactory.PluginType("Nop.Plugin.DalmeRen.BundledDiscounts.Domain.CustomerBundleMapping")));
            var rows = new List<(int, int, Guid)>();
            foreach (dynamic row in (System.Collections.IEnumerable)((dynamic)repository).Table)
                rows.Add(((int)row.BundleId, (int)row.Quantity, (Guid)row.CustomerId));
            return rows;
        });

        /// <summary>
        /// Rows are read first as anonymous objects and turned into tuples in memory, because
        /// expression trees cannot hold tuple literals; ordering by Id gives the order in which
        /// lines were added.
        /// </summary>
        private static List<(int ProductId, int Quantity)> Cart(HostFactory host) => host.Query(sp =>
            sp.GetRequiredService<IRepository<ShoppingCartItem>>().Table.OrderBy(i => i.Id).Select(i => new { i.ProductId, i.Quantity }).ToList()
                .Select(i => (i.ProductId, i.Quantity)).ToList());

        /// <summary>
        /// The seed has one White value, and Single fails the test otherwise; its attribute mapping
        /// id and value id name the posted option field.
        /// </summary>
        private static (int MappingId, int ValueId) White(HostFactory host) => host.Query(sp =>
            sp.GetRequiredService<IRepository<ProductAttributeValue>>().Table.Where(v => v.Name == "White")
                .Select(v => new { v.ProductAttributeMappingId, v.Id }).ToList().Select(v => (v.ProductAttributeMappingId, v.Id)).Single());

        private static async Task<string> Post(HttpClient client, string url, params (string Key, string Value)[] fields)
        {
            // No antiforgery token is added, and any non-success status throws, so a refused post
            // fails the test.
            var response = await client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        private static async Task<JObject> AddBundle(HttpClient client, int bundleId, params (string Key, string Value)[] fields) =>
            JObject.Parse(await Post(client, "/BundledDiscounts/UpdateBundleCart", fields.Prepend(("bundleId", bundleId.ToString())).ToArray()));

        /// <summary>
        /// One field per product, bundled_product_qty_{id}, each set to 1.
        /// </summary>
        private static (string, string)[] Quantities(params int[] productIds) =>
            productIds.Select(id => ($"bundled_product_qty_{id}", "1")).ToArray();

        [Fact]
        public async Task UpdateBundleCartPutsEveryProductInTheCartAndCountsTheBundle()
        {
            using var host = await Host();
            // Desk set: 10 percent off, base laptop 1, keyboard 3 and USB cable 4.
            var bundleId = Bundle(host, "Desk set", 10, true, 1, 3, 4);
            var guest = host.Client();

            // Quantities are sent for the base product and both bundled ones.
            var json = await AddBundle(guest, bundleId, Quantities(1, 3, 4));
            Assert.True((bool)json["success"]);
            Assert.Equal("(3)", (string)json["updatetopcartsectionhtml"]);
            Assert.Contains("href=\"/cart\"", (string)json["message"]);
            var flyout = (string)json["updateflyoutcartsectionhtml"];
            // The subtotal is 1200 + 45 + 5 = $1,250.00, shown without the bundle discount.
            Assert.All(new[] { "Keyboard", "USB cable", "Laptop", "There are 3 item(s)", "Sub-Total: $1,250.00" }, text => Assert.Contains(text, flyout));
            // The bundled products are added before the base product.
            Assert.Equal(new[] { (3, 1), (4, 1), (1, 1) }, Cart(host));
            // One customer bundle row is written, with quantity 1.
            Assert.Equal(1, Assert.Single(CustomerBundles(host)).Quantity);

            json = await AddBundle(guest, bundleId, Quantities(1, 3, 4));
            // A second add doubles the cart to six items and raises the same row's quantity to 2
            // rather than adding a row.
            Assert.Equal("(6)", (string)json["updatetopcartsectionhtml"]);
            Assert.Equal(2, Assert.Single(CustomerBundles(host)).Quantity);

            //a disabled plug-in answers empty content and adds nothing
            Set(host, "BundledDiscountsSetting.BundledDiscountsEnabled", false);
            // The disabled plug-in answers an empty body with a success status, since Post would
            // throw otherwise.
            Assert.Equal("", await Post(guest, "/BundledDiscounts/UpdateBundleCart", ("bundleId", bundleId.ToString())));
            Assert.Equal(6, Cart(host).Sum(i => i.Quantity));
        }

        [Fact]
        public async Task BundleWithAttributesAsksOnABareClickAndAddsThePostedForm()
        {
            using var host = await Host();
            // Mouse set: a fixed 5 off, base laptop 1 and the mouse 2, whose Color must be chosen.
            var bundleId = Bundle(host, "Mouse set", 5, false, 1, 2);
            var (mappingId, whiteId) = White(host);
            var guest = host.Client();

            // With no fields at all, the answer asks for attributes, and nothing reaches the cart
            // or the bundle table.
            var json = await AddBundle(guest, bundleId);
            Assert.True((bool)json["showProductAttributeError"]);
            Assert.False((bool)json["success"]);
            Assert.Empty(Cart(host));
            Assert.Empty(CustomerBundles(host));

            //the form without the required colour: the cart's warning, nothing added
            json = await AddBundle(guest, bundleId, Quantities(1, 2));
            Assert.False((bool)json["success"]);
            // The cart's own warning comes back as the single entry of a message array.
            Assert.Equal("Please select Color", (string)json["message"].Single());
            Assert.Empty(Cart(host));

            // The option field is named bundled_product_option_{productId}_{mappingId} and holds
            // the chosen value id.
            json = await AddBundle(guest, bundleId, Quantities(1, 2).Append(($"bundled_product_option_2_{mappingId}", whiteId.ToString())).ToArray());
            Assert.True((bool)json["success"]);
            Assert.Contains("Color: White", (string)json["updateflyoutcartsectionhtml"]);
            Assert.Equal(new[] { (2, 1), (1, 1) }, Cart(host));
            // The mouse goes in before the base laptop, and the bundle is counted once, since the
            // failed attempts left no row.
            Assert.Equal(1, Assert.Single(CustomerBundles(host)).Quantity);
        }

        [Fact]
        public async Task BundleAddTakesNoQuantityForACartLineAndReportsTheCartsWarnings()
        {
            using var host = await Host();
            var bundleId = Bundle(host, "Desk set", 10, true, 1, 3, 4);
            Set(host, "ShoppingCartSettings.AllowCartItemEditing", true);
            var guest = host.Client();

            //with cart editing on, a quantity of 1 is no cart line id: line 1 (the keyboard) is not rewritten
            await AddBundle(guest, bundleId, Quantities(1, 3, 4));
            await AddBundle(guest, bundleId, Quantities(1, 3, 4));
            // Two adds merge into the same three lines, each at quantity 2.
            Assert.Equal(new[] { (3, 2), (4, 2), (1, 2) }, Cart(host));

            //the cart refuses a third keyboard past its stock: no success, the bundle not counted again
            host.Query(sp =>
            {
                var products = sp.GetRequiredService<IRepository<Product>>();
                var keyboard = products.GetById(3);
                // With inventory managed and 2 in stock, which is what the cart already holds, a
                // third keyboard is refused.
                keyboard.ManageInventoryMethodId = 1;
                keyboard.StockQuantity = 2;
                products.Update(keyboard);
                return 0;
            });
            var json = await AddBundle(guest, bundleId, Quantities(1, 3, 4));
            Assert.False((bool)json["success"]);
            Assert.Equal("Your quantity exceeds stock on hand. The maximum quantity that can be added is 2.", (string)json["message"].Single());
            // The failed add leaves the bundle count at 2.
            Assert.Equal(2, Assert.Single(CustomerBundles(host)).Quantity);
        }

        [Fact]
        public async Task AttributeChangeAnswersSkuPriceStockAndMappings()
        {
            using var host = await Host();
            host.Query(sp =>
            {
                var products = sp.GetRequiredService<IRepository<Product>>();
                var mouse = products.GetById(2);
                // Inventory is managed for the mouse, so the answer reports its stock.
                mouse.ManageInventoryMethodId = 1;
                products.Update(mouse);
                return 0;
            });
            var (mappingId, whiteId) = White(host);
            var guest = host.Client();

            // White is chosen through the same option field naming the bundle add uses.
            var json = JObject.Parse(await Post(guest, "/BundledDiscounts/ProductDetails_AttributeChange",
                ("productId", "2"), ($"bundled_product_option_2_{mappingId}", whiteId.ToString())));
            Assert.Equal("MS-1", (string)json["sku"]);
            // The price is the mouse's $25 plus White's $2.
            Assert.Equal("$27.00", (string)json["price"]);
            Assert.Equal("100 in stock", (string)json["stockAvailability"]);
            // The seed has no conditional attributes, so both mapping lists are empty.
            Assert.Empty(json["enabledattributemapping"]);
            Assert.Empty(json["disabledattributemapping"]);

            json = JObject.Parse(await Post(guest, "/BundledDiscounts/ProductDetails_AttributeChange", ("productId", "2")));
            Assert.Equal("$25.00", (string)json["price"]);

            // An unknown product gives a JSON null body.
            Assert.Equal("null", await Post(guest, "/BundledDiscounts/ProductDetails_AttributeChange", ("productId", "99")));
        }

        [Fact]
        public async Task OnePageCheckoutSummaryAnswersTotalsOnlyWithItsSetting()
        {
            using var host = await Host();
            var bundleId = Bundle(host, "Desk set", 10, true, 1, 3, 4);
            var guest = host.Client();
            await AddBundle(guest, bundleId, Quantities(1, 3, 4));

            // Without the checkout setting, the answer holds only updateflag, set to false.
            var json = JObject.Parse(await Post(guest, "/BundledDiscounts/UpdateRealOnePageCheckoutOrderSummary"));
            Assert.False((bool)json["updateflag"]);
            Assert.Single(json.Properties());

            Set(host, "ONEPAGECHECKOUTSETTINGS.UPDATEPROMOTIONPLUGINERROR", true);
            json = JObject.Parse(await Post(guest, "/BundledDiscounts/UpdateRealOnePageCheckoutOrderSummary"));
            // Once that setting is on, the totals are sent as well.
            Assert.True((bool)json["updateflag"]);
            // 10 percent of the $1,250.00 cart is $125.00, which leaves a total of $1,125.00.
            Assert.Equal("$125.00", (string)json["bundledProductDiscountAmount"]);
            Assert.Equal("$1,125.00", (string)json["orderTotalTaxAmount"]);

            //a discount above the cart total leaves the total as it is
            var other = host.Client();
            // A second guest's cart of keyboard 3 and USB cable 4 costs 45 + 5 = $50.00, far below
            // the fixed discount of 5000.
            await AddBundle(other, Bundle(host, "Over the total", 5000, false, 3, 4), Quantities(3, 4));
            json = JObject.Parse(await Post(other, "/BundledDiscounts/UpdateRealOnePageCheckoutOrderSummary"));
            Assert.Equal("$50.00", (string)json["orderTotalTaxAmount"]);
        }

        [Fact]
        public async Task LicenceGateKeepsWidgetPopupsAndAdminTabOffWhileThePagesWork()
        {
            using var host = await Host();
            var bundleId = Bundle(host, "Desk set", 10, true, 1, 3, 4);
            var guest = host.Client();

            // The product page renders, but no bundle widget appears on it.
            var page = await guest.GetStringAsync("/product/1");
            Assert.Contains("<h1>Laptop</h1>", page);
            Assert.Contains("$1,200.00", page);
            Assert.DoesNotContain("Desk set", page);
            // Each widget and popup action answers an empty body with a success status, since
            // GetStringAsync throws otherwise.
            foreach (var url in new[] { "/BundledDiscounts/BaseProductBundles?productid=1", $"/BundledDiscounts/QuickViewPopup?bundleId={bundleId}", $"/BundledDiscounts/AttributePopup?bundleId={bundleId}" })
                Assert.Equal("", await guest.GetStringAsync(url));

            var admin = await host.AdminClient();
            var edit = await admin.GetStringAsync("/Admin/Product/Edit/1");
            Assert.Contains("Edit product details - Laptop", edit);
            Assert.DoesNotContain("DalmeRen Bundle", edit);
            // No bundle tab or text in any case appears on the host's product edit page.
            Assert.DoesNotContain("bundle", edit, StringComparison.InvariantCultureIgnoreCase);
        }

        [Fact]
        public async Task LicenceGateLeavesBundlesCartTotalsAndOrderAsTheHostMadeThem()
        {
            using var host = await Host();
            var bundleId = Bundle(host, "Desk set", 10, true, 1, 3, 4);
            //with this setting an ungated cart hook would follow the cart's quantities
            Set(host, "BundledDiscountsSetting.UpdateBundleDiscountOnQunatityChange", true);
            var guest = host.Client();
            await AddBundle(guest, bundleId, Quantities(1, 3, 4));
            // The guest's customer guid is kept to check later that the bundle stays with the
            // guest.
            var guestGuid = Assert.Single(CustomerBundles(host)).Customer;

            // One more of each product is added through the host's own add-to-cart route, outside
            // the bundle action.
            foreach (var productId in new[] { 1, 3, 4 })
                Assert.True((bool)JObject.Parse(await Post(guest, $"/addproducttocart/details/{productId}/1", ($"addtocart_{productId}.EnteredQuantity", "1")))["success"]);
            Assert.Equal(new[] { (3, 2), (4, 2), (1, 2) }, Cart(host));
            // Each cart line is now 2, but the bundle row keeps quantity 1 and its guest.
            Assert.Equal((bundleId, 1, guestGuid), Assert.Single(CustomerBundles(host)));

            var cart = await guest.GetStringAsync("/cart");
            // Twice 1250 is $2,500.00, with no bundle discount taken off the subtotal or the
            // total.
            Assert.Contains("<td class=\"sub-total\">$2,500.00</td>", cart);
            Assert.Contains("<td class=\"order-total\">$2,500.00</td>", cart);

            // PostForm takes the cart page as the form's source and posts to place the order.
            var response = await HostFactory.PostForm(guest, "/cart", "/Checkout/PlaceOrder", new Dictionary<string, string>());
            Assert.Contains("Order total: $2,500.00", await response.Content.ReadAsStringAsync());
            // The one order stored has the undiscounted total, the cart is emptied, and the bundle
            // row stays.
            Assert.Equal(2500m, host.Query(sp => sp.GetRequiredService<IRepository<Order>>().Table.Select(o => o.OrderTotal).ToList().Single()));
            Assert.Empty(Cart(host));
            Assert.Equal((bundleId, 1, guestGuid), Assert.Single(CustomerBundles(host)));

            //signing in from the guest's browser leaves the guest's bundles with the guest
            await HostFactory.PostForm(guest, "/login", "/login", new Dictionary<string, string> { ["Email"] = "admin@yourstore.com", ["Password"] = "admin" });
            // The guest's browser is now signed in as the admin.
            Assert.Contains("Administration", await guest.GetStringAsync("/Admin"));
            Assert.Equal((bundleId, 1, guestGuid), Assert.Single(CustomerBundles(host)));
            // The bundle row keeps the guest's guid, which differs from the admin's.
            Assert.NotEqual(guestGuid, host.Query(sp => sp.GetRequiredService<IRepository<Customer>>().Table.Single(c => c.Email == "admin@yourstore.com").CustomerGuid));
        }
    }
}
