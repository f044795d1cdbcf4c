/*
 * Each test starts a fresh host, installs the OData plug-in as the administrator and drives it
 * over HTTP. The tests cover the configure form, the JSON endpoints that manage API users, the
 * token endpoint, and OData queries, changes and operations. State is set up or checked directly
 * through HostFactory.Query, each time in a new DI scope. The helpers build form and JSON bodies,
 * assert the expected status and parse responses into JsonElement. ApiClient chains login,
 * install, API user creation and token retrieval into a client that sends a bearer token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Security;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Security;
using Xunit;

namespace Nop.Plugins.Tests
{
    /// <summary>
    /// The OData plug-in's jobs: configure page, API users, tokens, the OData API and its operations.
    /// The plug-in's trial allows 21 validated tokens per process: these tests send 15 requests with a token.
    /// </summary>
    public class ODataTests
    {
        /// <summary>
        /// The seeded administrator's login, reused as the API user name so that the API user
        /// matches an existing customer.
        /// </summary>
        private const string AdminEmail = "admin@yourstore.com";
        /// <summary>
        /// Serves both as the page read for the antiforgery token and as the target of the settings
        /// form.
        /// </summary>
        private const string Configure = "/Admin/ODataPlugin/Configure";

        [Fact]
        public async Task ConfigurePageSavesSettingsAndRefusesShortKey()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, "Misc.OData");
            var page = await admin.GetStringAsync(Configure);
            Assert.Contains("Token - Secret Key", page);
            var key = host.Query(sp => sp.GetRequiredService<ISettingService>().GetSettingByKey<string>("ODataSettings.SecretKey"));
            // Razor writes attribute values HTML-encoded, so the stored key is encoded the same
            // way before searching the page.
            Assert.Contains($"value=\"{System.Text.Encodings.Web.HtmlEncoder.Default.Encode(key)}\"", page);
            // The page gets the user grid's list, insert and delete endpoints through these data
            // attributes.
            Assert.Contains("data-list=\"/Admin/ODataPlugin/Users\" data-insert=\"/Admin/ODataPlugin/InsertUser\" data-delete=\"/Admin/ODataPlugin/DeleteUser\"", page);

            // A 20-character key meets the 16-character minimum, so the save goes through and the
            // page answers with the restart notice.
            var saved = await HostFactory.PostForm(admin, Configure, Configure, Settings("abcdefghij0123456789"));
            Assert.Contains("Changing the settings will be available after restarting the application", await saved.Content.ReadAsStringAsync());
            page = await admin.GetStringAsync(Configure);
            foreach (var value in new[] { "abcdefghij0123456789", "MyIssuer", "MyAudience", "30" })
                Assert.Contains($"value=\"{value}\"", page);

            // A 10-character key is below the minimum. The page shows the validation message
            // instead, and the stored key stays at the 20-character value saved before.
            var refused = await (await HostFactory.PostForm(admin, Configure, Configure, Settings("0123456789"))).Content.ReadAsStringAsync();
            Assert.Contains("Secret Key - The minimum length is 16 characters", refused);
            Assert.DoesNotContain("Changing the settings", refused);
            Assert.Equal("abcdefghij0123456789", host.Query(sp => sp.GetRequiredService<ISettingService>().GetSettingByKey<string>("ODataSettings.SecretKey")));
        }

        [Fact]
        public async Task ApiUsersAreAddedListedAndDeleted()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, "Misc.OData");

            // Validation failures come back as a JSON body with an Errors string. Post has already
            // checked that the status itself is a success.
            Assert.Equal("UserName is required!", (await InsertUser(admin, "", "x")).GetProperty("Errors").GetString());
            Assert.Equal("UserName not exists in table Customers!", (await InsertUser(admin, "nobody@yourstore.com", "x")).GetProperty("Errors").GetString());
            var added = await InsertUser(admin, AdminEmail, "secret1");
            Assert.Equal(1, added.GetProperty("Total").GetInt32());
            var user = added.GetProperty("Data")[0];
            Assert.Equal(AdminEmail, user.GetProperty("UserName").GetString());
            // The stored password must equal the host's SHA512 hash of the plain password salted
            // with the user's PrivateKey, so the test recomputes it with the same service.
            var hash = host.Query(sp => sp.GetRequiredService<IEncryptionService>().CreatePasswordHash("secret1", user.GetProperty("PrivateKey").GetString(), "SHA512"));
            Assert.Equal(hash, user.GetProperty("Password").GetString());
            // A user name that already has a key is refused.
            Assert.Equal("This UserName has Key!", (await InsertUser(admin, AdminEmail, "other")).GetProperty("Errors").GetString());

            var list = await Post(admin, "/Admin/ODataPlugin/Users", ("Page", "1"), ("PageSize", "10"));
            Assert.Equal(AdminEmail, Assert.Single(list.GetProperty("Data").EnumerateArray()).GetProperty("UserName").GetString());
            (await admin.PostAsync("/Admin/ODataPlugin/DeleteUser", Form(("Id", user.GetProperty("Id").ToString())))).EnsureSuccessStatusCode();
            // Without PageSize the list still answers; after the delete its total is 0.
            Assert.Equal(0, (await Post(admin, "/Admin/ODataPlugin/Users", ("Page", "1"))).GetProperty("Total").GetInt32());

            // The user is added again only to have a valid Id for the forbidden delete below.
            var id = (await InsertUser(admin, AdminEmail, "secret1")).GetProperty("Data")[0].GetProperty("Id").ToString();
            host.Query(sp =>
            {
                var mappings = sp.GetRequiredService<IRepository<PermissionRecordCustomerRoleMapping>>();
                var managePlugins = sp.GetRequiredService<IPermissionService>().GetPermissionRecordBySystemName("ManagePlugins").Id;
                // Removes the ManagePlugins grant from every role, so the administrator's
                // still-valid cookie no longer carries that permission.
                mappings.Delete(mappings.Table.Where(m => m.PermissionRecordId == managePlugins).ToList());
                return 0;
            });
            // Each action gets its one field, and all three must answer 403.
            foreach (var (action, field) in new[] { ("InsertUser", ("userName", AdminEmail)), ("Users", ("Page", "1")), ("DeleteUser", ("Id", id)) })
                Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsync("/Admin/ODataPlugin/" + action, Form(field))).StatusCode);
        }

        [Fact]
        public async Task TokenCarriesEmailClaimAndBadLoginsGet401()
        {
            using var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, "Misc.OData");
            await InsertUser(admin, AdminEmail, "secret1");

            // A new client without the admin cookie asks for the token. The body is JSON holding
            // the API user's own password.
            var response = await host.Client().PostAsync("/api/token", Json(new { UserName = AdminEmail, Password = "secret1" }));
            var token = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            // A JWT has three dot-separated base64url parts, and the second holds the claims.
            var payload = token.GetProperty("Value").GetString().Split('.')[1];
            // Base64url uses - and _ and drops padding, so they are mapped back and the length is
            // padded to a multiple of four. A 10-character payload becomes (10+3)/4*4 = 12
            // characters, with two '=' added.
            var claims = JsonDocument.Parse(Convert.FromBase64String(payload.Replace('-', '+').Replace('_', '/').PadRight((payload.Length + 3) / 4 * 4, '='))).RootElement;
            Assert.Equal(AdminEmail, claims.GetProperty("Email").GetString());
            Assert.Equal("Issuer", claims.GetProperty("iss").GetString());
            Assert.Equal("Audience", claims.GetProperty("aud").GetString());
            // The default expiry is 60 minutes, so ValidTo must fall between 59 and 60 minutes
            // from now, allowing for the time the request took.
            Assert.InRange(token.GetProperty("ValidTo").GetDateTime() - DateTime.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(60));

            // A wrong password, an unknown user and an empty password must each give 401.
            foreach (var (user, password) in new[] { (AdminEmail, "wrong"), ("nobody@yourstore.com", "secret1"), (AdminEmail, "") })
                Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().PostAsync("/api/token", Json(new { UserName = user, Password = password }))).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().GetAsync("/odata/Product")).StatusCode);

            // The key factory is found by reflection among the loaded assemblies, and its Key is
            // read through dynamic.
            var create = HostFactory.PluginType("Nop.Plugin.Misc.OData.Utilities.JwtSecurityKey").GetMethod("Create");
            byte[] Key(string secret) => (byte[])((dynamic)create.Invoke(null, new object[] { secret })).Key;
            // The two secrets have the same length and hyphen positions and differ only in
            // non-ASCII letters. A conversion that turned each such letter into '?' would make the
            // keys equal; they must differ.
            Assert.NotEqual(Key("ключ-для-подписи"), Key("слон-для-примера"));
        }

        [Fact]
        public async Task ODataApiQueriesAndChangesSets()
        {
            using var host = new HostFactory();
            var api = await ApiClient(host);
            Assert.Equal(4, (await Get(api, "/odata/Product")).GetProperty("value").GetArrayLength());
            Assert.Equal("Laptop", (await Get(api, "/odata/Product(1)")).GetProperty("Name").GetString());
            // $count is taken after $filter but before $skip and $top. Three products cost more
            // than 10; ordered by price descending, the first is skipped and the next two are
            // returned.
            var query = await Get(api, "/odata/Product?$filter=Price gt 10&$select=Name&$orderby=Price desc&$skip=1&$top=2&$count=true");
            Assert.Equal(3, query.GetProperty("@odata.count").GetInt32());
            // $select leaves only Name, so each row's raw JSON is exactly one property.
            Assert.Equal(new[] { "{\"Name\":\"Keyboard\"}", "{\"Name\":\"Mouse\"}" }, query.GetProperty("value").EnumerateArray().Select(x => x.GetRawText()));
            // $expand brings the administrator's role mappings inline with the customer.
            var customer = (await Get(api, $"/odata/Customer?$filter=Email eq '{AdminEmail}'&$expand=CustomerCustomerRoleMappings")).GetProperty("value")[0];
            Assert.Equal(2, customer.GetProperty("CustomerCustomerRoleMappings").GetArrayLength());

            // Create must answer 201, and update and delete 204. Each change is read back through
            // a new scope to confirm it reached the database.
            var created = await api.PostAsync("/odata/ProductCategory", Json(new { ProductId = 3, CategoryId = 1, DisplayOrder = 5 }));
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.True(host.Query(sp => sp.GetRequiredService<IRepository<ProductCategory>>().Table.Any(x => x.ProductId == 3 && x.DisplayOrder == 5)));
            var patched = await api.PatchAsync("/odata/Product(2)", Json(new { Name = "Mouse Pro" }));
            Assert.Equal(HttpStatusCode.NoContent, patched.StatusCode);
            Assert.Equal("Mouse Pro", host.Query(sp => sp.GetRequiredService<IRepository<Product>>().GetById(2).Name));
            Assert.Equal(HttpStatusCode.NoContent, (await api.DeleteAsync("/odata/Product(2)")).StatusCode);
            Assert.Null(host.Query(sp => sp.GetRequiredService<IRepository<Product>>().GetById(2)));

            var binary = Encoding.ASCII.GetBytes("picture bytes");
            var pictureId = host.Query(sp =>
            {
                // The bytes go into a separate PictureBinary entity. The insert fills picture.Id,
                // which is returned out of the scope.
                var picture = new Picture { MimeType = "image/png", PictureBinary = new PictureBinary { BinaryData = binary } };
                sp.GetRequiredService<IRepository<Picture>>().Insert(picture);
                return picture.Id;
            });
            // The picture must be the only one listed, and it must expose its bytes as a base64
            // Binary property.
            var row = Assert.Single((await Get(api, "/odata/Picture")).GetProperty("value").EnumerateArray());
            Assert.Equal(pictureId, row.GetProperty("Id").GetInt32());
            Assert.Equal(binary, row.GetProperty("Binary").GetBytesFromBase64());

            // $metadata is fetched without a token and must still succeed.
            var metadata = await host.Client().GetStringAsync("/odata/$metadata");
            // Pictures are published as PictureModel, a subtype that adds Binary, and the
            // PictureBinary entity is kept out of the model.
            Assert.Contains("<EntityType Name=\"PictureModel\" BaseType=\"Default.Picture\"><Property Name=\"Binary\" Type=\"Edm.Binary\" /></EntityType>", metadata);
            Assert.DoesNotContain("PictureBinary", metadata);
        }

        [Fact]
        public async Task OperationsChangeTheData()
        {
            using var host = new HostFactory();
            var api = await ApiClient(host);
            host.Query(sp =>
            {
                // Links are added for products 1 and 2, so the clear operations below have rows to
                // remove and rows to keep.
                sp.GetRequiredService<IRepository<ProductPicture>>().Insert(new[] { new ProductPicture { ProductId = 1, PictureId = 1 }, new ProductPicture { ProductId = 2, PictureId = 1 } });
                sp.GetRequiredService<IRepository<ProductSpecificationAttribute>>().Insert(new[] { new ProductSpecificationAttribute { ProductId = 1 }, new ProductSpecificationAttribute { ProductId = 2 } });
                // Get with a factory caches 1 under "odata.test", which gives ClearCache an entry
                // to remove.
                sp.GetRequiredService<IStaticCacheManager>().Get("odata.test", () => 1);
                return 0;
            });
            // Each operation is bound to the Product set, named with its namespace, and must
            // report true for product 1.
            foreach (var action in new[] { "ClearProductCategoryLinks", "ClearProductPicturesLinks", "ClearProductSpecificationAttributeLinks" })
                Assert.True(await Operation(api, "/odata/Product/Nop.Core.Domain.Catalog." + action, new { productId = 1 }));
            // ProductIds requires exactly one distinct ProductId per table. The result (2, 2, 2)
            // means product 1's links are gone and only product 2's remain in all three tables.
            Assert.Equal((2, 2, 2), host.Query(sp => (ProductIds<ProductCategory>(sp, x => x.ProductId), ProductIds<ProductPicture>(sp, x => x.ProductId),
                ProductIds<ProductSpecificationAttribute>(sp, x => x.ProductId))));

            // ClearCache is an unbound function under Admin, called by GET with empty parentheses.
            Assert.True((await Get(api, "/odata/Admin/Default.ClearCache()")).GetProperty("value").GetBoolean());
            Assert.False(host.Query(sp => sp.GetRequiredService<IStaticCacheManager>().IsSet("odata.test")));

            var (customerId, guestsId) = host.Query(sp => sp.GetRequiredService<ICustomerService>() is var s
                ? (s.GetCustomerByEmail(AdminEmail).Id, s.GetCustomerRoleBySystemName(NopCustomerDefaults.GuestsRoleName).Id) : default);
            var roles = new { customerId, customerRoleId = guestsId };
            Assert.True(await Operation(api, "/odata/Customer/Default.CustomerRoleInsert", roles));
            Assert.True(HasRole(host, customerId, guestsId));
            // A second insert of the same customer and role pair reports false.
            Assert.False(await Operation(api, "/odata/Customer/Default.CustomerRoleInsert", roles));
            Assert.True(await Operation(api, "/odata/Customer/Default.CustomerRoleDelete", roles));
            Assert.False(HasRole(host, customerId, guestsId));
        }

        #region Utilities

        /// <summary>
        /// The configure form's fields, with the secret key varied and issuer and audience
        /// validation turned off.
        /// </summary>
        private static Dictionary<string, string> Settings(string secretKey)
        {
            return new Dictionary<string, string>
            {
                ["SecretKey"] = secretKey, ["Issuer"] = "MyIssuer", ["Audience"] = "MyAudience", ["ExpiryInMinutes"] = "30",
                ["ValidateIssuer"] = "false", ["ValidateAudience"] = "false"
            };
        }

        private static FormUrlEncodedContent Form(params (string, string)[] fields)
        {
            // ToDictionary throws on a repeated field name, so each name may appear only once.
            return new FormUrlEncodedContent(fields.ToDictionary(f => f.Item1, f => f.Item2));
        }

        private static StringContent Json(object value)
        {
            // System.Text.Json keeps property names as written, so anonymous PascalCase members
            // are sent in PascalCase.
            return new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
        }

        private static async Task<JsonElement> Post(HttpClient client, string url, params (string, string)[] fields)
        {
            // Only a 2xx status is asserted, so errors the endpoint reports inside a successful
            // JSON body pass through to the caller.
            var response = await client.PostAsync(url, Form(fields));
            response.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private static Task<JsonElement> InsertUser(HttpClient admin, string userName, string password)
        {
            // The endpoint reads lowercase userName and password form fields.
            return Post(admin, "/Admin/ODataPlugin/InsertUser", ("userName", userName), ("password", password));
        }

        private static async Task<JsonElement> Get(HttpClient api, string url)
        {
            var response = await api.GetAsync(url);
            // Any status other than 200 fails the test before parsing.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private static async Task<bool> Operation(HttpClient api, string url, object parameters)
        {
            // Operations take their parameters as a JSON body and answer with a "value" property
            // holding a boolean.
            var response = await api.PostAsync(url, Json(parameters));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("value").GetBoolean();
        }

        /// <summary>
        /// The plug-in installed, the administrator as API user, and a client that sends that user's token
        /// </summary>
        private static async Task<HttpClient> ApiClient(HostFactory host)
        {
            var admin = await host.AdminClient();
            await host.Install(admin, "Misc.OData");
            await InsertUser(admin, AdminEmail, "secret1");
            // The token is requested from a separate client that has no admin cookie.
            var response = await host.Client().PostAsync("/api/token", Json(new { UserName = AdminEmail, Password = "secret1" }));
            // Another new client, so the API calls carry only the bearer token and no admin
            // session.
            var api = host.Client();
            api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
                JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("Value").GetString());
            return api;
        }

        private static int ProductIds<T>(IServiceProvider sp, Func<T, int> productId) where T : Nop.Core.BaseEntity
        {
            // AsEnumerable pulls the rows into memory so the Func can run. Single throws unless
            // exactly one distinct id is left.
            return sp.GetRequiredService<IRepository<T>>().Table.AsEnumerable().Select(productId).Distinct().Single();
        }

        private static bool HasRole(HostFactory host, int customerId, int roleId)
        {
            // Each call uses a new scope, so each check reads the database as it is at that
            // moment.
            return host.Query(sp => sp.GetRequiredService<IRepository<CustomerCustomerRoleMapping>>().Table.Any(x => x.CustomerId == customerId && x.CustomerRoleId == roleId));
        }

        #endregion
    }
}
