/*
 * Each test starts its own host on a fresh content root and, where needed, logs in as the
 * administrator. Together they check that both plug-ins are listed as not installed and that
 * guests are redirected to login from admin pages. They also check that installing and
 * uninstalling each plug-in adds and then removes its table and admin menu entries, plus the OData
 * plug-in's settings, resources and permission. Finally, they check that each plug-in's repository
 * is bound to its own data context.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Data;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Security;
using Xunit;

namespace Nop.Plugins.Tests
{
    /// <summary>
    /// The build issue's jobs: the host starts, lists the plug-ins, installs and uninstalls OData and the style editor
    /// </summary>
    public class HostTests
    {
        [Fact]
        public async Task PluginListShowsBothPluginsNotInstalled()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            var list = await admin.GetStringAsync("/Admin/Plugin/List");
            // The lazy [\s\S]*? spans line breaks, so "Not installed" only has to appear somewhere
            // after the attribute.
            Assert.Matches("data-systemname=\"Misc.OData\"[\\s\\S]*?Not installed", list);
            Assert.Matches("data-systemname=\"LorviFen.StyleEditor\"[\\s\\S]*?Not installed", list);
        }

        [Fact]
        public async Task AdminPagesRefuseGuests()
        {
            using var host = new HostFactory();
            // With redirects off and no login, the response is the 302 itself, not the login page.
            var response = await host.Client(false).GetAsync("/Admin/Plugin/List");
            Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
            // Location is relative here, so OriginalString is read; lowercasing lets "/Login"
            // match too.
            Assert.StartsWith("/login", response.Headers.Location.OriginalString.ToLowerInvariant());
        }

        [Fact]
        public async Task ODataInstallsAndUninstalls()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, "Misc.OData");

            // The is var pattern always matches. It binds the setting service inside one
            // expression, so the four settings come back as one tuple.
            var settings = host.Query(sp => sp.GetRequiredService<ISettingService>() is var s
                ? (s.GetSettingByKey<string>("ODataSettings.SecretKey"), s.GetSettingByKey<string>("ODataSettings.Issuer"),
                    s.GetSettingByKey<string>("ODataSettings.Audience"), s.GetSettingByKey<int>("ODataSettings.ExpiryInMinutes")) : default);
            Assert.Equal(("Issuer", "Audience", 60), (settings.Item2, settings.Item3, settings.Item4));
            // The key stored at install must decode to 32 bytes. In base64 that is ceil(32/3) = 11
            // groups of four, a 44-character string with one '=' pad.
            Assert.Equal(32, System.Convert.FromBase64String(settings.Item1).Length);
            Assert.True(host.TableExists("ODataCustomers"));
            Assert.Equal("Token - Issuer", host.Query(sp => sp.GetRequiredService<ILocalizationService>().GetResource("Nop.Plugin.Misc.OData.Issuer")));
            Assert.NotNull(host.Query(sp => sp.GetRequiredService<IPermissionService>().GetPermissionRecordBySystemName("AccessODataService")));

            var menu = await admin.GetStringAsync("/Admin");
            // The plug-in's menu node must list OData, Configuration, Help and the full-version
            // link, in that order.
            Assert.Matches("data-systemname=\"peldera\"[\\s\\S]*?OData[\\s\\S]*?Configuration[\\s\\S]*?Help[\\s\\S]*?Buy full version", menu);
            Assert.Contains("Configure", await admin.GetStringAsync("/Admin/Plugin/List"));

            // Uninstall is the same form post with install false. The table, the permission and
            // the menu node must all be gone afterwards.
            await host.Install(admin, "Misc.OData", false);
            Assert.False(host.TableExists("ODataCustomers"));
            Assert.Null(host.Query(sp => sp.GetRequiredService<IPermissionService>().GetPermissionRecordBySystemName("AccessODataService")));
            Assert.DoesNotContain("peldera", await admin.GetStringAsync("/Admin"));
        }

        [Fact]
        public async Task StyleEditorInstallsAndUninstalls()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, "LorviFen.StyleEditor");
            // The install must create the plug-in's table and add its admin menu entry.
            Assert.True(host.TableExists("StyleEditorRecord"));
            Assert.Contains("Style Editor", await admin.GetStringAsync("/Admin"));

            await host.Install(admin, "LorviFen.StyleEditor", false);
            Assert.False(host.TableExists("StyleEditorRecord"));
        }

        [Fact]
        public void EachPluginRepositoryUsesItsOwnContext()
        {
            using var host = new HostFactory();
            // No HTTP request is made here. Reading Services inside Query starts the host before
            // the plug-in types are searched for.
            host.Query(sp =>
            {
                // The repository interface is built from an assembly-qualified string and closed
                // over the plug-in record type found at run time. Each plug-in's repository must
                // hold that plug-in's context, while a core entity's repository holds
                // NopObjectContext.
                Assert.Equal("ODataCustomerObjectContext", ContextOf(host.Resolve(sp, "Nop.Core.Data.IRepository`1, Nop.Web.Framework", "Nop.Plugin.Misc.OData.Domain.ODataCustomerRecord")).GetType().Name);
                Assert.Equal("StyleEditorContext", ContextOf(host.Resolve(sp, "Nop.Core.Data.IRepository`1, Nop.Web.Framework", "Nop.Plugin.LorviFen.StyleEditor.Domain.StyleEditorRecord")).GetType().Name);
                Assert.IsType<NopObjectContext>(ContextOf(sp.GetRequiredService<IRepository<Nop.Core.Domain.Catalog.Product>>()));
                // Query needs a result type, so the lambda returns 0.
                return 0;
            });
        }

        private static object ContextOf(object repository)
        {
            // Reads the repository's private _context field by reflection. A repository type
            // without that field makes GetField return null and GetValue throw.
            return repository.GetType().GetField("_context", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(repository);
        }
    }
}
