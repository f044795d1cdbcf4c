/*
 * Drives the bundled-discount admin pages over HTTP, each test on a new HostFactory with the
 * plug-in installed through an admin client. Form posts go through Post, which adds an antiforgery
 * token read from the login page. List actions go through Grid, which asks for the first fifteen
 * rows and checks that they are all the rows there are. Bundles are made through the admin's own
 * create action, and stored settings are read back through the setting service to confirm what the
 * pages saved. The last test signs in a registered customer without the admin role and checks that
 * each tried page and post refuses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Data;
using Nop.Core.Domain.Customers;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Web.Infrastructure;
using Xunit;

namespace Nop.Plugins.Tests
{
    /// <summary>
    /// Bundled discounts (003) admin: configure page, bundles of a product, products of a bundle, refusals
    /// </summary>
    public class BundledDiscountsAdminTests
    {
        private const string SystemName = "DalmeRen.BundledDiscounts";
        private const string ConfigureUrl = "/Admin/AdminEmail/ManageBundledDiscounts";
        /// <summary>
        /// Prefix of the bundle actions; action names are appended directly, so it keeps its
        /// trailing slash.
        /// </summary>
        private const string Admin = "/Admin/BundledDiscounts/";

        /// <summary>
        /// Gets the factory's admin client, installs the plug-in by its system name and returns
        /// that client for the calls that follow.
        /// </summary>
        private static async Task<HttpClient> Installed(HostFactory host)
        {
            var admin = await host.AdminClient();
            await host.Install(admin, SystemName);
            return admin;
        }

        //a posted form with the client's antiforgery token; keys may repeat
        private static async Task<string> Post(HttpClient client, string url, params (string Key, string Value)[] fields)
        {
            // The token is read from a login page fetched with this same client, so it matches
            // that client's antiforgery cookie; the last test shows a post without it is answered
            // with 400.
            var token = HostFactory.Token(await client.GetStringAsync("/login"));
            // Building a sequence of pairs instead of a dictionary is what lets a key such as
            // SelectedProductIds be sent more than once.
            var values = fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)).Append(new KeyValuePair<string, string>("__RequestVerificationToken", token));
            var response = await client.PostAsync(url, new FormUrlEncodedContent(values));
            // The body is returned whatever the status, so refusals such as "Access denied" can be
            // compared as text.
            return await response.Content.ReadAsStringAsync();
        }

        private static async Task<JArray> Grid(HttpClient client, string action, params (string, string)[] fields)
        {
            // Page 1 with 15 rows is appended after the caller's fields; the paging check posts
            // directly instead to ask for another page.
            var json = JObject.Parse(await Post(client, Admin + action, fields.Append(("Page", "1")).Append(("PageSize", "15")).ToArray()));
            // RecordsTotal counts every matching row, not only this page's, so equal counts prove
            // the rows returned are the whole list; a list of more than 15 rows would fail here.
            Assert.Equal(((JArray)json["Data"]).Count, (int)json["RecordsTotal"]);
            return (JArray)json["Data"];
        }

        /// <summary>
        /// Always for base product 1, the seeded Laptop, with the base product counted and the
        /// bundle active; storeId 0 means all stores and order sets the list position.
        /// </summary>
        private static Task<string> CreateBundle(HttpClient admin, string name, string discount, bool percentage, int storeId, int order) =>
            Post(admin, Admin + "CreateBundle", ("BaseProductId", "1"), ("BundleName", name), ("Discount", discount), ("UsePercentage", percentage.ToString()),
                ("IgnoreBaseProduct", "false"), ("StoreId", storeId.ToString()), ("BundleDisplayOrder", order.ToString()), ("IsActive", "true"), ("save", ""));

        /// <summary>
        /// Settings live under the BundledDiscountsSetting prefix and are read as raw strings, so
        /// booleans come back as "True" or "False".
        /// </summary>
        private static string Setting(HostFactory host, string key) =>
            host.Query(sp => sp.GetRequiredService<ISettingService>().GetSettingByKey<string>("BundledDiscountsSetting." + key));

        [Fact]
        public async Task ConfigureShowsAndSavesSettingsZonesAndLicenceForm()
        {
            using var host = new HostFactory();
            var admin = await Installed(host);

            // Defaults right after install: the title, the enabled box ticked, and zone 3
            // selected, with option 0 used to add a new zone.
            var page = await admin.GetStringAsync(ConfigureUrl);
            Assert.Contains("id=\"BundleTitle\" name=\"BundleTitle\" value=\"Bundle Title\"", page);
            Assert.Matches("checked=\"checked\"[^>]*id=\"BundledDiscountsEnabled\"", page);
            Assert.Contains("<option value=\"0\">Add new zone</option>", page);
            Assert.Contains("<option selected=\"selected\" value=\"3\">productdetails_overview_bottom</option>", page);
            Assert.Contains("<option value=\"6\">productdetails_bottom</option>", page);
            //the licence stand-in refuses: its registration form, sent by the page's script to ValidateLicense
            Assert.Contains("<form class=\"license-registration\"", page);
            Assert.Contains("/Admin/BundledDiscounts/ValidateLicense", page);

            // The unticked checkbox is posted as the literal false; zone 5 should come back
            // selected as productdetails_essential_bottom.
            var saved = await Post(admin, ConfigureUrl, ("BundleTitle", "Buy together"), ("BundledDiscountsEnabled", "false"), ("SelectedWidgetZoneId", "5"), ("save", ""));
            Assert.Contains("class=\"notification success\">The settings have been saved.<", saved);
            page = await admin.GetStringAsync(ConfigureUrl);
            Assert.Contains("value=\"Buy together\"", page);
            Assert.DoesNotMatch("checked=\"checked\"[^>]*id=\"BundledDiscountsEnabled\"", page);
            Assert.Contains("<option selected=\"selected\" value=\"5\">productdetails_essential_bottom</option>", page);
            // The stored values changed too, not only the page, with the boolean kept as its .NET
            // text.
            Assert.Equal(("Buy together", "False", "5"), (Setting(host, "BundleTitle"), Setting(host, "BundledDiscountsEnabled"), Setting(host, "SelectedWidgetZoneId")));

            //disabled: the bundle pages answer that the module is off
            Assert.Equal("BundledDiscounts Module Not Activated", await admin.GetStringAsync(Admin + "CreateBundle?productId=1"));
        }

        [Fact]
        public async Task BundlesOfAProductAreCreatedListedEditedAndDeleted()
        {
            using var host = new HostFactory();
            var admin = await Installed(host);

            // The store list offers 0 for all stores, selected by default, beside the seeded store
            // 1.
            var page = await admin.GetStringAsync(Admin + "CreateBundle?productId=1");
            Assert.Contains("<option selected=\"selected\" value=\"0\">All stores</option>", page);
            Assert.Contains("<option value=\"1\">Your store name</option>", page);
            // Both bundles belong to product 1: 10 percent for all stores at order 1, and a fixed
            // 5 for store 1 at order 2.
            Assert.Contains("has been saved", await CreateBundle(admin, "Desk set", "10", true, 0, 1));
            await CreateBundle(admin, "Travel kit", "5", false, 1, 2);

            var bundles = await Grid(admin, "BundlesList", ("ProductId", "1"));
            // Rows come back in display order, and the grid names store 0 "All" rather than the
            // dropdown's "All stores".
            Assert.Equal(new[] { "Desk set|10|True|All|1", "Travel kit|5|False|Your store name|2" },
                bundles.Select(b => $"{b["BundleName"]}|{b["Discount"]}|{b["UsePercentage"]}|{b["StoreName"]}|{b["BundleDisplayOrder"]}"));
            // Bundles are listed per base product, so product 2 has none.
            Assert.Empty(await Grid(admin, "BundlesList", ("ProductId", "2")));
            // Page 2 of size 1 holds only the second bundle, while RecordsTotal still counts both.
            var secondPage = JObject.Parse(await Post(admin, Admin + "BundlesList", ("ProductId", "1"), ("Page", "2"), ("PageSize", "1")));
            Assert.Equal(("Travel kit", 2), ((string)secondPage["Data"][0]["BundleName"], (int)secondPage["RecordsTotal"]));

            // The second row is the travel kit; its id drives the edit and delete calls.
            var id = (string)bundles[1]["Id"];
            Assert.Contains("value=\"Travel kit\"", await admin.GetStringAsync(Admin + "Edit/" + id));
            // Every field changes: the decimal 7.5, percentage on, all stores, order 0 and
            // inactive.
            Assert.Contains("has been saved", await Post(admin, Admin + "Edit/" + id, ("Id", id), ("BaseProductId", "1"), ("BundleName", "Travel kit XL"),
                ("Discount", "7.5"), ("UsePercentage", "true"), ("StoreId", "0"), ("BundleDisplayOrder", "0"), ("IsActive", "false"), ("save", "")));
            bundles = await Grid(admin, "BundlesList", ("ProductId", "1"));
            // At order 0 the edited bundle now sorts ahead of the desk set at 1, and inactive
            // bundles stay in the admin list.
            Assert.Equal("Travel kit XL|7.5|True|All|False", $"{bundles[0]["BundleName"]}|{bundles[0]["Discount"]}|{bundles[0]["UsePercentage"]}|{bundles[0]["StoreName"]}|{bundles[0]["IsActive"]}");

            // The delete action answers a JSON string, hence the quotes around the word.
            Assert.Equal("\"Successfull\"", await Post(admin, Admin + "DeleteBundle", ("id", id)));
            Assert.Equal(new[] { "Desk set" }, (await Grid(admin, "BundlesList", ("ProductId", "1"))).Select(b => (string)b["BundleName"]));
        }

        [Fact]
        public async Task ProductsOfABundleAreSearchedAddedReorderedAndRemoved()
        {
            using var host = new HostFactory();
            var admin = await Installed(host);
            await CreateBundle(admin, "Desk set", "10", true, 0, 1);
            // This is the only bundle of product 1, so its id is the first row's.
            var id = (string)(await Grid(admin, "BundlesList", ("ProductId", "1")))[0]["Id"];

            // The bundle's product page shows its name and the name of its base product.
            var page = await admin.GetStringAsync(Admin + "BundledProducts/" + id);
            Assert.Contains("Desk set", page);
            Assert.Contains("Base product: Laptop", page);
            // The add popup takes the bundle, the id of a button and a form id; its filters list
            // the seeded category, manufacturer, store and vendor choices.
            page = await admin.GetStringAsync(Admin + $"BundledProductAddPopup?bundleId={id}&btnId=refresh&formId=products");
            Assert.All(new[] { ">All<", ">Computers<", ">Apple<", ">Your store name<", ">Vendor 1<" }, text => Assert.Contains(text, page));

            //seed: 1 Laptop (the base product; category 1), 2 Mouse (category 1), 3 Keyboard, 4 USB cable
            async Task<IEnumerable<int>> Search(params (string, string)[] filters) =>
                (await Grid(admin, "BundledProductAddPopupList", filters.Append(("BundleId", id)).ToArray())).Select(p => (int)p["Id"]);
            // Without filters the base product 1 is left out, giving 2, 3 and 4; the name filter
            // matches a lower-case part of Mouse, and category 1 gives only the mouse because the
            // laptop in it is the base.
            Assert.Equal(new[] { 2, 3, 4 }, await Search());
            Assert.Equal(new[] { 2 }, await Search(("SearchProductName", "mou")));
            Assert.Equal(new[] { 2 }, await Search(("SearchCategoryId", "1")));

            // Product 2 is posted twice, yet the listing shows it once, so a repeated id adds one
            // mapping.
            var added = await Post(admin, Admin + "BundledProductAddPopup", ("BundleId", id), ("btnId", "refresh"), ("formId", "products"),
                ("SelectedProductIds", "2"), ("SelectedProductIds", "4"), ("SelectedProductIds", "2"), ("save", ""));
            Assert.Contains("The products have been added.", added);
            // The answer carries a script naming the button id that was posted.
            Assert.Contains("getElementById('refresh')", added);
            var products = await Grid(admin, "BundledProductsList", ("BundleId", id));
            Assert.Equal(new[] { "Mouse", "USB cable" }, products.Select(p => (string)p["ProductName"]));
            // Products already in the bundle drop out of the search, leaving only the keyboard.
            Assert.Equal(new[] { 3 }, await Search());

            // products[1] is the USB cable; at order 0 it moves ahead of the mouse, which lists
            // order 1 as added.
            Assert.Equal("\"Successfull\"", await Post(admin, Admin + "UpdateBundledProduct", ("Id", (string)products[1]["Id"]), ("DisplayOrder", "0")));
            Assert.Equal(new[] { "USB cable:0", "Mouse:1" }, (await Grid(admin, "BundledProductsList", ("BundleId", id))).Select(p => $"{p["ProductName"]}:{p["DisplayOrder"]}"));
            // products[0], still from the listing taken before the reorder, is the mouse.
            Assert.Equal("\"Successfull\"", await Post(admin, Admin + "DeleteBundledProduct", ("Id", (string)products[0]["Id"])));
            Assert.Equal(new[] { "USB cable" }, (await Grid(admin, "BundledProductsList", ("BundleId", id))).Select(p => (string)p["ProductName"]));
            // The bundle list reports how many products the bundle now holds.
            Assert.Equal("1", (string)(await Grid(admin, "BundlesList", ("ProductId", "1")))[0]["ReferenceProducts"]);
        }

        [Fact]
        public async Task UsersWithoutTheAdminRoleAndPostsWithoutTokenAreRefused()
        {
            using var host = new HostFactory();
            var admin = await Installed(host);
            // Gives the refused deletes and the token check a bundle; the ids of 1 below take it
            // to be the first one made.
            await CreateBundle(admin, "Desk set", "10", true, 0, 1);
            host.Query(sp =>
            {
                // A registered customer is written straight into the repositories: the customer, a
                // mapping to the Registered role, and a password hashed with the install's routine
                // so the login form accepts it.
                var customer = new Customer { CustomerGuid = Guid.NewGuid(), Email = "jane@yourstore.com", Username = "jane@yourstore.com", Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow };
                sp.GetRequiredService<IRepository<Customer>>().Insert(customer);
                var role = sp.GetRequiredService<ICustomerService>().GetCustomerRoleBySystemName(NopCustomerDefaults.RegisteredRoleName);
                sp.GetRequiredService<IRepository<CustomerCustomerRoleMapping>>().Insert(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = role.Id });
                sp.GetRequiredService<IRepository<CustomerPassword>>().Insert(new CustomerPassword { CustomerId = customer.Id, PasswordSalt = "salt", Password = InstallationService.HashPassword("secret", "salt"), PasswordFormatId = 1, CreatedOnUtc = DateTime.UtcNow });
                return 0;
            });
            var user = host.Client(false);
            var login = await HostFactory.PostForm(user, "/login", "/login", new Dictionary<string, string> { ["Email"] = "jane@yourstore.com", ["Password"] = "secret" });
            // The test takes the redirect as the sign-in having succeeded.
            Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);

            // Post fetches this user's own token, so the refusals that follow come from the
            // missing admin role, not from antiforgery.
            Assert.Equal("Access denied", await user.GetStringAsync(ConfigureUrl));
            Assert.Equal("Access denied", await Post(user, ConfigureUrl, ("BundleTitle", "Taken"), ("BundledDiscountsEnabled", "false")));
            foreach (var get in new[] { "CreateBundle?productId=1", "BundledProducts/1", "BundledProductAddPopup?bundleId=1" })
                Assert.Equal("Access denied", await user.GetStringAsync(Admin + get));
            // The edit page refuses with a 403 status instead of the "Access denied" text the
            // other actions return.
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync(Admin + "Edit/1")).StatusCode);
            Assert.Equal("Access denied", await Post(user, Admin + "CreateBundle", ("BaseProductId", "1"), ("BundleName", "Mine"), ("Discount", "50")));
            Assert.Equal("Access denied", await Post(user, Admin + "BundlesList", ("ProductId", "1")));
            Assert.Equal("Access denied", await Post(user, Admin + "BundledProductAddPopup", ("BundleId", "1"), ("SelectedProductIds", "2"), ("save", "")));
            Assert.Equal("Access denied", await Post(user, Admin + "DeleteBundle", ("id", "1")));
            // The refused configure post left the install defaults in place.
            Assert.Equal(("Bundle Title", "True"), (Setting(host, "BundleTitle"), Setting(host, "BundledDiscountsEnabled")));

            //the admin without the form's token
            var noToken = await admin.PostAsync(Admin + "DeleteBundle", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = "1" }));
            Assert.Equal(HttpStatusCode.BadRequest, noToken.StatusCode);
            // The refused post is answered before anything is deleted, so the bundle is still
            // listed.
            Assert.Equal(new[] { "Desk set" }, (await Grid(admin, "BundlesList", ("ProductId", "1"))).Select(b => (string)b["BundleName"]));
            // The bundle's product list still answers, empty since no products were added.
            Assert.Empty(await Grid(admin, "BundledProductsList", ("BundleId", "1")));
        }
    }
}
