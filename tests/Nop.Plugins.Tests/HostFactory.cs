/*
 * Runs the web host in-process for tests, with each factory instance on its own temporary content
 * root. The constructor copies the host's Plugins and Themes folders and its top-level JSON files
 * into that root, and ConfigureWebHost points the host at the copy. Installs done in one test
 * therefore leave the repository and other factories untouched. Client, PostForm and AdminClient
 * drive the site over HTTP with cookies and antiforgery tokens, while Query and TableExists read
 * state through fresh DI scopes. The assembly attribute makes the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nop.Plugins.Tests
{
    /// <summary>
    /// The host program in-process, on a temporary copy of its content root (plug-ins, themes) and a new database
    /// </summary>
    public class HostFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Found by walking up from the test output folder until a directory holds Plugins.sln. If
        /// no ancestor does, Parent becomes null and the loop throws.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string HostRoot = Path.Combine(RepoRoot, "stubs", "Presentation", "Nop.Web");
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) keeps each factory's folder distinct.
        /// </summary>
        public readonly string ContentRoot = Path.Combine(Path.GetTempPath(), "nop-tests-" + Guid.NewGuid().ToString("N"));

        public HostFactory()
        {
            foreach (var folder in new[] { "Plugins", "Themes" })
                Copy(Path.Combine(HostRoot, folder), Path.Combine(ContentRoot, folder));
            // JSON files are taken only from the top level of the host folder, not from its
            // subfolders.
            foreach (var file in Directory.GetFiles(HostRoot, "*.json"))
                File.Copy(file, Path.Combine(ContentRoot, Path.GetFileName(file)));
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Plugins.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static void Copy(string from, string to)
        {
            // Only files are enumerated, so empty subfolders are not recreated. A missing source
            // folder makes GetFiles throw.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Each file keeps its path relative to from, so from/A/b.dll lands at to/A/b.dll.
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Copy without overwrite would throw on an existing file; the target is a
                // fresh GUID folder.
                File.Copy(file, target);
            }
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseContentRoot(ContentRoot);
        }

        protected override void Dispose(bool disposing)
        {
            // The host is shut down first. The delete is only registered, one ProcessExit handler
            // per disposed factory, and each handler captures its own ContentRoot.
            base.Dispose(disposing);
            //the plug-in assemblies stay loaded from the first copy (views compile against it): removed at exit
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(ContentRoot, true);
        }

        /// <summary>
        /// A plug-in's type, from the assembly that the host loaded
        /// </summary>
        public static Type PluginType(string fullName)
        {
            // Assembly.GetType gives null where the name is absent, so the first loaded assembly
            // that defines it wins. First throws InvalidOperationException when none does, so the
            // host must already have loaded the plug-ins.
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).First(t => t != null);
        }

        public object Resolve(IServiceProvider services, string typeName, params string[] genericArguments)
        {
            // Without generic arguments, typeName is a plug-in type's full name. With them, it is
            // an assembly-qualified open generic, loaded with throwOnError and closed over plug-in
            // types. For example, "Nop.Core.Data.IRepository`1, Nop.Web.Framework" with one record
            // name gives IRepository of that record.
            var type = genericArguments.Length == 0 ? PluginType(typeName)
                : Type.GetType(typeName, true).MakeGenericType(genericArguments.Select(PluginType).ToArray());
            return services.GetRequiredService(type);
        }

        public HttpClient Client(bool redirects = true)
        {
            // Each call returns a new client with its own cookie store. Turning redirects off lets
            // a test see a 302 and its Location.
            return CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = redirects, HandleCookies = true });
        }

        public static string Token(string html)
        {
            // Expects the attributes in exactly this order. With no match, Groups[1].Value is
            // empty.
            return Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        }

        /// <summary>
        /// Posts a form as a browser would: the page's antiforgery token with the given fields
        /// </summary>
        public static async Task<HttpResponseMessage> PostForm(HttpClient client, string pageUrl, string postUrl, IDictionary<string, string> fields)
        {
            // The page is fetched by the same client, so its cookie store holds the antiforgery
            // cookie that pairs with the token read from the page.
            var page = await client.GetStringAsync(pageUrl);
            // The fields are copied, so the caller's dictionary is unchanged. A caller field with
            // the token's name is overwritten.
            var values = new Dictionary<string, string>(fields) { ["__RequestVerificationToken"] = Token(page) };
            return await client.PostAsync(postUrl, new FormUrlEncodedContent(values));
        }

        public async Task<HttpClient> AdminClient()
        {
            var client = Client();
            var response = await PostForm(client, "/login", "/login", new Dictionary<string, string>
            {
                ["Email"] = "admin@yourstore.com",
                ["Password"] = "admin"
            });
            // Redirects are followed, so this checks the page reached after login, not the login
            // POST itself.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return client;
        }

        public async Task Install(HttpClient admin, string systemName, bool install = true)
        {
            // The token comes from the plug-in list page. The flag only picks the Install or
            // Uninstall endpoint; the body is the same.
            var response = await PostForm(admin, "/Admin/Plugin/List", install ? "/Admin/Plugin/Install" : "/Admin/Plugin/Uninstall",
                new Dictionary<string, string> { ["systemName"] = systemName });
            response.EnsureSuccessStatusCode();
        }

        public T Query<T>(Func<IServiceProvider, T> query)
        {
            // A new scope per call gives scoped services, such as the data context, a fresh
            // instance that is disposed on return. The result must be materialised inside query.
            using var scope = Services.CreateScope();
            return query(scope.ServiceProvider);
        }

        public bool TableExists(string table)
        {
            // The is var pattern always matches; it only binds the connection inside the
            // expression lambda.
            return Query(sp => sp.GetRequiredService<NopObjectContext>().Database.GetDbConnection() is var connection
                && ScalarCount(connection, table) > 0);
        }

        private static long ScalarCount(System.Data.Common.DbConnection connection, string table)
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The table name is bound as a parameter, not spliced into the SQL.
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
            var parameter = command.CreateParameter();
            parameter.ParameterName = "$name";
            parameter.Value = table;
            command.Parameters.Add(parameter);
            // SQLite returns COUNT(*) as a 64-bit integer, hence the cast; the result is 0 when
            // the table is absent.
            return (long)command.ExecuteScalar();
        }
    }
}
