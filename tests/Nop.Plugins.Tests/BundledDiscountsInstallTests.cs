/*
 * Checks the plug-in's lifecycle and wiring on a new HostFactory per test. It covers what install
 * writes (settings, active widget, resource, tables), what uninstall removes and keeps, and that
 * reinstalling keeps earlier bundle rows. It also covers the admin menu and configure links, the
 * filter and view location expander the startup registers, the refused licence key, and the
 * product search of the plug-in's service. State is read back through host.Query with services
 * from the host, and rows are written with raw SQL, so no plug-in page is needed. Install called
 * with false as its third argument serves as the uninstall step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace Nop.Plugins.Tests
{
    /// <summary>
    /// Bundled discounts (003): install, uninstall, reinstall, the admin menu and configure link, the startup's registrations
    /// </summary>
    public class BundledDiscountsInstallTests
    {
        private const string SystemName = "DalmeRen.BundledDiscounts";
        /// <summary>
        /// The three tables install creates; uninstall keeps them unless asked to drop them.
        /// </summary>
        private static readonly string[] Tables = { "BundleMaster", "BundledProductMapping", "CustomerBundleMapping" };

        private static T Setting<T>(HostFactory host, string key) =>
            host.Query(sp => sp.GetRequiredService<ISettingService>().GetSettingByKey<T>(key));

        /// <summary>
        /// Loads the host's widget settings and returns the list of active widget system names.
        /// </summary>
        private static List<string> ActiveWidgets(HostFactory host) =>
            host.Query(sp => sp.GetRequiredService<ISettingService>().LoadSetting<WidgetSettings>().ActiveWidgetSystemNames);

        /// <summary>
        /// Runs raw SQL on the host's context and returns the count of affected rows.
        /// </summary>
        private static int Sql(HostFactory host, string sql) =>
            host.Query(sp => sp.GetRequiredService<NopObjectContext>().Database.ExecuteSqlRaw(sql));

        /// <summary>
        /// Counts bundle rows with a plain command. The connection is opened here because the
        /// context hands it over unopened. SQLite answers COUNT(*) as a 64-bit integer, hence the
        /// cast to long.
        /// </summary>
        private static long BundleCount(HostFactory host) => host.Query(sp =>
        {
            var connection = sp.GetRequiredService<NopObjectContext>().Database.GetDbConnection();
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM BundleMaster";
            return (long)command.ExecuteScalar();
        });

        [Fact]
        public async Task InstallsUninstallsAndReinstallsKeepingBundles()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, SystemName);

            // Install writes these defaults: enabled, zone 3, the title and a link to the help
            // document.
            Assert.True(Setting<bool>(host, "BundledDiscountsSetting.BundledDiscountsEnabled"));
            Assert.Equal(3, Setting<int>(host, "BundledDiscountsSetting.SelectedWidgetZoneId"));
            Assert.Equal("Bundle Title", Setting<string>(host, "BundledDiscountsSetting.BundleTitle"));
            Assert.EndsWith("BundledDiscountsDocumentation.pdf", Setting<string>(host, "BundledDiscountsSetting.HelpDocumentUrl"));
            Assert.Contains(SystemName, ActiveWidgets(host));
            // Once installed, the plug-in's Help resource key resolves to its text.
            Assert.Equal("Help", host.Query(sp => sp.GetRequiredService<ILocalizationService>().GetResource("Nop.Plugin.DalmeRen.BundledDiscounts.Help")));
            Assert.All(Tables, table => Assert.True(host.TableExists(table)));
            // Inserted straight into the table so that its survival through uninstall and
            // reinstall can be counted later.
            Sql(host, "INSERT INTO BundleMaster (Name, BaseProductId, IgnoreBaseProduct, DiscountAmount, UsePercentage, DisplayOrder, StoreId, IsActive, CreatedOnUtc) VALUES ('Desk set', 1, 0, '10', 1, 1, 0, 1, '2024-01-01')");

            await host.Install(admin, SystemName, false);
            // Uninstall deletes the settings, so the title reads as null.
            Assert.Null(Setting<string>(host, "BundledDiscountsSetting.BundleTitle"));
            Assert.DoesNotContain(SystemName, ActiveWidgets(host));
            // With the resource removed, the lookup returns the key itself.
            Assert.Equal("Nop.Plugin.DalmeRen.BundledDiscounts.Help", host.Query(sp => sp.GetRequiredService<ILocalizationService>().GetResource("Nop.Plugin.DalmeRen.BundledDiscounts.Help")));
            // The plug-in's group is gone from the admin menu.
            Assert.DoesNotContain("DalmeRen", await admin.GetStringAsync("/Admin"));
            //tables stay unless EnableDropPluginUninstall is set
            Assert.All(Tables, table => Assert.True(host.TableExists(table)));

            await host.Install(admin, SystemName);
            // The lazy match stops at the first "Installed" after the plug-in's entry in the list.
            Assert.Matches("data-systemname=\"DalmeRen.BundledDiscounts\"[\\s\\S]*?>Installed<", await admin.GetStringAsync("/Admin/Plugin/List"));
            // The row inserted before uninstall is still the only bundle.
            Assert.Equal(1, BundleCount(host));
            // Exactly one active widget name, so reinstalling did not add it twice.
            Assert.Equal(new[] { SystemName }, ActiveWidgets(host));
        }

        [Fact]
        public async Task UninstallDropsTablesWhenAsked()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, SystemName);
            // The drop flag is set through the setting service before uninstalling, and uninstall
            // then removes all three tables.
            host.Query(sp => { sp.GetRequiredService<ISettingService>().SetSetting("BundledDiscountsSetting.EnableDropPluginUninstall", true); return 0; });

            await host.Install(admin, SystemName, false);
            Assert.All(Tables, table => Assert.False(host.TableExists(table)));
        }

        [Fact]
        public async Task AdminMenuAndConfigureLinkReachTheConfigureAction()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, SystemName);

            var menu = await admin.GetStringAsync("/Admin");
            // The menu must show, in this order, the group, the plug-in's title, the link to the
            // configure route, and a help link opening in a new tab.
            Assert.Matches("<span>DalmeRen</span>[\\s\\S]*?<span>Bundled Discounts</span>[\\s\\S]*?href=\"/Admin/AdminEmail/ManageBundledDiscounts[^\"]*\">ManageBundledDiscounts<[\\s\\S]*?BundledDiscountsDocumentation.pdf\" target=\"_blank\">Help<", menu);
            var list = await admin.GetStringAsync("/Admin/Plugin/List");
            // Captures the href of the first configure link after the plug-in's entry in the list.
            var configureUrl = Regex.Match(list, "data-systemname=\"DalmeRen.BundledDiscounts\"[\\s\\S]*?class=\"configure\" href=\"([^\"]+)\"").Groups[1].Value;
            Assert.EndsWith("/Admin/AdminEmail/ManageBundledDiscounts", configureUrl);

            //the Configure action puts the widget back in the active list when it is missing
            host.Query(sp => { sp.GetRequiredService<ISettingService>().SetSetting("WidgetSettings.ActiveWidgetSystemNames", ""); return 0; });
            // With the active widget list emptied first, opening the configure page puts the
            // plug-in's name back.
            await admin.GetStringAsync(configureUrl);
            Assert.Contains(SystemName, ActiveWidgets(host));
        }

        [Fact]
        public async Task StartupRegistersFilterAndViewLocationExpanderAndLoginStillWorks()
        {
            using var host = new HostFactory();
            // Checked before the plug-in is installed, so the startup registers the global filter
            // and the view location expander regardless; both are matched by full type name.
            Assert.Contains(host.Services.GetRequiredService<IOptions<MvcOptions>>().Value.Filters,
                f => f.GetType().FullName == "Nop.Plugin.DalmeRen.BundledDiscounts.ActionFilters.BundledDiscountsActionFilters");
            Assert.Contains(host.Services.GetRequiredService<IOptions<RazorViewEngineOptions>>().Value.ViewLocationExpanders,
                e => e.GetType().FullName == "Nop.Plugin.DalmeRen.BundledDiscounts.CustomViewEngine.BundledDiscountsViewEngine");

            //the global filter watches the login post; with no licence it leaves the login alone
            await host.Install(await host.AdminClient(), SystemName);
            // A new admin client is taken after install, and the admin page must still open for
            // it.
            Assert.Contains("Administration", await (await host.AdminClient()).GetStringAsync("/Admin"));
        }

        [Fact]
        public async Task LicenceKeyIsRefusedAndNotSaved()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, SystemName);

            // PostForm gets the plug-in list as the page the form comes from and the validate
            // action as its target; any key is refused.
            var response = await HostFactory.PostForm(admin, "/Admin/Plugin/List", "/Admin/BundledDiscounts/ValidateLicense",
                new Dictionary<string, string> { ["licenseKey"] = "ANY-KEY-1234" });
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.False((bool)json["statusResult"]);
            Assert.Contains("could not be validated", (string)json["result"]);
            // The refused key is not stored: the setting is null or empty.
            Assert.True(string.IsNullOrEmpty(Setting<string>(host, "BundledDiscountsSetting.LicenseKey")));
        }

        [Fact]
        public void SearchProductsLeavesOutBaseListedAndDeletedProducts()
        {
            using var host = new HostFactory();
            //seed: 1 Laptop (category, manufacturer), 2 Mouse (category), 3 Keyboard, 4 USB cable
            Sql(host, "UPDATE Product SET VendorId = 1 WHERE Id = 3");
            host.Query(sp =>
            {
                // The service is resolved by its interface's full name and called through dynamic,
                // so results are cast back to the host's IPagedList.
                dynamic service = host.Resolve(sp, "Nop.Plugin.DalmeRen.BundledDiscounts.Services.IBundledDiscountsService");
                IList<int> Ids(IPagedList<Product> products) => products.Select(p => p.Id).ToList();

                // The first argument is the base product and the list holds ids to leave out, so 1
                // and 2 go and 3 and 4 remain.
                Assert.Equal(new[] { 3, 4 }, Ids(service.SearchProducts(1, new List<int> { 2 })));
                // Category 1 holds the laptop and the mouse, and the laptop is left out as the
                // base.
                Assert.Equal(new[] { 2 }, Ids(service.SearchProducts(1, new List<int>(), categoryIds: new List<int> { 1 })));
                // Only the laptop has a manufacturer, and it is the base, so nothing matches.
                Assert.Empty(Ids(service.SearchProducts(1, new List<int>(), manufacturerId: 1)));
                // Product 3 was given vendor 1 by the update above.
                Assert.Equal(new[] { 3 }, Ids(service.SearchProducts(1, new List<int>(), vendorId: 1)));
                Assert.Equal(new[] { 4 }, Ids(service.SearchProducts(1, new List<int>(), keywords: "usb")));
                // pageIndex counts from 0: of the three matches 2, 3 and 4, page 1 of size 2 skips
                // two and holds only 4, while TotalCount still gives 3.
                IPagedList<Product> page = service.SearchProducts(1, new List<int>(), pageIndex: 1, pageSize: 2);
                Assert.Equal(3, page.TotalCount);
                Assert.Equal(new[] { 4 }, Ids(page));
                return 0;
            });
            Sql(host, "UPDATE Product SET Deleted = 1 WHERE Id = 4");
            host.Query(sp =>
            {
                dynamic service = host.Resolve(sp, "Nop.Plugin.DalmeRen.BundledDiscounts.Services.IBundledDiscountsService");
                // A new Query scope reads the products after product 4 was marked deleted, and the
                // search now leaves it out.
                Assert.Equal(new[] { 2, 3 }, ((IPagedList<Product>)service.SearchProducts(1, new List<int>())).Select(p => p.Id));
                return 0;
            });
        }
    }
}
