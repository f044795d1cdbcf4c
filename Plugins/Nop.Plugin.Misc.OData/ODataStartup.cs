/*
 * Publishes an OData endpoint over the store's domain entities and guards it with JWT bearer
 * authentication. ConfigureServices registers the bearer scheme, whose validation rules come from
 * ODataSettings, and the OData services. Configure builds one EDM model through GetEdmModel and
 * maps it under the "odata" prefix. Each validated token raises the static ODataTrial.Counter, and
 * past a threshold it throws instead. Otherwise the Email claim is used to look up a customer, who
 * becomes the work context's current customer. Controllers serving the entity sets run after this
 * step and see that customer.
 */
using System;
using System.Linq;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OData.Edm;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Topics;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Plugin.Misc.OData.Models;
using Nop.Services.Customers;
using System.Threading.Tasks;
using Microsoft.AspNet.OData.Formatter;
using Nop.Core.Domain.Logging;
using Nop.Plugin.Misc.OData.Utilities;
using Nop.Services.Logging;

namespace Nop.Plugin.Misc.OData
{
    /// <summary>
    /// Registered with the engine as an INopStartup, so both methods run during application startup
    /// and Configure relies on the OData services added in ConfigureServices.
    /// </summary>
    public class ODataStartup : INopStartup
    {
        /// <summary>
        /// The engine sorts startups by Order. Changing -1 moves where these authentication and
        /// OData registrations happen relative to other startups.
        /// </summary>
        public int Order => -1;

        public void Configure(IApplicationBuilder application)
        {
            // The model is built once, when the pipeline is configured. Entity sets or actions
            // added in GetEdmModel take effect only after a restart.
            var model = GetEdmModel(application.ApplicationServices);

            application.UseMvc(routeBuilder =>
            {
                // Turns on $count, $filter, $orderby, $expand and $select for every OData route.
                // MaxTop(null) sets no cap on $top, so a client can ask for any number of rows.
                routeBuilder.Count().Filter().OrderBy().Expand().Select().MaxTop(null);

                // Route name "ODataRoute" with prefix "odata", so an entity set named "Product" in
                // the model is reached at /odata/Product.
                routeBuilder.MapODataServiceRoute("ODataRoute", "odata", model);

                // Makes OData's services available to ordinary MVC routes as well, so non-OData
                // controllers can also take OData query options.
                routeBuilder.EnableDependencyInjection();
            });
        }

        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // "Bearer" becomes the default authentication scheme, so requests are authenticated
            // with the JWT handler configured below.
            services.AddAuthentication("Bearer")
            .AddJwtBearer(options =>
            {

                // Resolved inside the options callback, so the settings are read when the bearer
                // options are built, not when this method runs.
                var settings = EngineContext.Current.Resolve<ODataSettings>();

                // Lifetime and signing-key checks are always on. Issuer and audience checks follow
                // the settings, and ValidIssuer or ValidAudience matters only when its matching
                // flag is true. The signing key is derived from the configured secret through
                // JwtSecurityKey.Create.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = settings.ValidateIssuer,
                    ValidateAudience = settings.ValidateAudience,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,

                    ValidIssuer = settings.Issuer,
                    ValidAudience = settings.Audience,
                    IssuerSigningKey = JwtSecurityKey.Create(settings.SecretKey)
                };
                // The two handlers below are where failed and successful tokens leave the default
                // bearer flow.
                options.Events = new JwtBearerEvents
                {
                    OnAuthenticationFailed = context =>
                    {
                        // The exception message is logged at Error level, so rejected tokens leave
                        // a trace in the store log as well as in the response.
                        var log = EngineContext.Current.Resolve<ILogger>();
                        log.InsertLog(LogLevel.Error, "OData - OnAuthenticationFailed", context.Exception.Message);
                        // A 401 with a plain-text body is set before Fail, and Fail marks the
                        // authentication result as failed with the same message.
                        context.Response.StatusCode = 401;
                        context.Response.ContentType = "text/plain";
                        context.Fail(context.Exception.Message);
                        // Returns an already completed task, because the handler has no
                        // asynchronous work.
                        return Task.FromResult(0);
                    },
                    OnTokenValidated = context =>
                    {
                        // The check comes before the increment. For example, a counter at 20 lets
                        // the request through and becomes 21, and every later validated token then
                        // hits this branch. Nothing in this file lowers the counter again.
                        if (ODataTrial.Counter > 20)
                        {
                            var log = EngineContext.Current.Resolve<ILogger>();
                            log.InsertLog(LogLevel.Error, "OData - Trial version - Too many request, please restart application.");
                            // Throwing here stops the request from reaching the controller, after
                            // the condition has been written to the log.
                            throw new Exception("OData - Trial version - Too many request, please restart application");
                        }

                        // Only tokens that passed validation are counted; requests rejected in
                        // OnAuthenticationFailed never reach this line.
                        ODataTrial.Counter = ODataTrial.Counter + 1;
                        // Writes the whole validated token to the console on every successful
                        // authentication.
                        Console.WriteLine($"OnTokenValidated: {context.SecurityToken}");

                        // The claim type must equal "Email" exactly, because string == is a
                        // case-sensitive comparison. If several such claims exist, the first is
                        // used.
                        var email = context.Principal.Claims.ToList().FirstOrDefault(x => x.Type == "Email").Value;
                        var customerService = EngineContext.Current.Resolve<ICustomerService>();
                        var customer = customerService.GetCustomerByEmail(email);
                        // Assigning the customer here means later code that reads
                        // IWorkContext.CurrentCustomer during this request works with the customer
                        // named in the token.
                        var workContext = EngineContext.Current.Resolve<IWorkContext>();
                        workContext.CurrentCustomer = customer;
                        return Task.CompletedTask;
                    }
                };
            });

            // Registers the OData services that MapODataServiceRoute in Configure depends on.
            services.AddOData();
            // Adds a global query filter, so actions that return query results get the request's
            // OData query options applied to them.
            services.AddODataQueryFilter();
        }

        /// <summary>
        /// Builds the EDM model by convention. Each EntitySet call names a URL segment, and the
        /// chained calls enable the query options and paging at model level. The Namespace
        /// "Default" qualifies bound operations unless they set their own namespace, as the three
        /// product actions do.
        /// </summary>
        private static IEdmModel GetEdmModel(IServiceProvider serviceProvider)
        {
            var builder = new ODataConventionModelBuilder(serviceProvider) { Namespace = "Default" };

            // The same Count/Filter/OrderBy/Expand/Select chain as the route settings, plus Page,
            // is repeated for every set below. An entity type without it would not carry these
            // model-level query settings.
            builder.EntitySet<Category>("Category").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<CategoryTemplate>("CategoryTemplate").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Manufacturer>("Manufacturer").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ManufacturerTemplate>("ManufacturerTemplate").EntityType.Count().Filter().OrderBy().Expand().Select().Page();

            // Kept in a variable so the product actions further down can be bound to the Product
            // collection.
            var product = builder.EntitySet<Product>("Product").EntityType;
            product.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductTemplate>("ProductTemplate").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductCategory>("ProductCategory").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductManufacturer>("ProductManufacturer").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductPicture>("ProductPicture").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductAttributeMapping>("ProductAttributeMapping").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductTag>("ProductTag").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductSpecificationAttribute>("ProductSpecificationAttribute").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductAttribute>("ProductAttribute").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductReviewHelpfulness>("ProductReviewHelpfulness").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductAttributeCombination>("ProductAttributeCombination").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<ProductAttributeValue>("ProductAttributeValue").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            // Orders types are written as Core.Domain.Orders because that namespace is not
            // imported. Core resolves to Nop.Core from inside the Nop namespace.
            builder.EntitySet<Core.Domain.Orders.CheckoutAttribute>("CheckoutAttribute").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Orders.CheckoutAttributeValue>("CheckoutAttributeValue").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Country>("Country").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<CrossSellProduct>("CrossSellProduct").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Currency>("Currency").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<CustomerRole>("CustomerRole").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<CustomerAttribute>("CustomerAttribute").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<CustomerAttributeValue>("CustomerAttributeValue").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Shipping.DeliveryDate>("DeliveryDate").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Discount>("Discount").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<DiscountRequirement>("DiscountRequirement").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<EmailAccount>("EmailAccount").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<GenericAttribute>("GenericAttribute").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Orders.GiftCard>("GiftCard").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Orders.GiftCardUsageHistory>("GiftCardUsageHistory").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<LocaleStringResource>("LocaleStringResource").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<LocalizedProperty>("LocalizedProperty").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<MeasureDimension>("MeasureDimension").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<MeasureWeight>("MeasureWeight").EntityType.Count().Filter().OrderBy().Expand().Select().Page();

            var order = builder.EntitySet<Core.Domain.Orders.Order>("Order").EntityType;
            order.Count().Filter().OrderBy().Expand().Select().Page();

            builder.EntitySet<Core.Domain.Orders.OrderItem>("OrderItem").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Orders.OrderNote>("OrderNote").EntityType.Count().Filter().OrderBy().Expand().Select().Page();

            // The "Picture" set is typed on PictureModel, not on the domain Picture type.
            var picture = builder.EntitySet<PictureModel>("Picture").EntityType;
            picture.Count().Filter().OrderBy().Expand().Select().Page();
            // The domain Picture type is still added to the model, and ignoring PictureBinary
            // keeps the binary content out of its schema wherever Picture appears.
            builder.EntityType<Picture>().Ignore(x => x.PictureBinary);

            builder.EntitySet<QueuedEmail>("QueuedEmail").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<RelatedProduct>("RelatedProduct").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Orders.ReturnRequest>("ReturnRequest").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Configuration.Setting>("Setting").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Shipping.Shipment>("Shipment").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Shipping.ShipmentItem>("ShipmentItem").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Shipping.ShippingMethod>("ShippingMethod").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Orders.ShoppingCartItem>("ShoppingCartItem").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Catalog.SpecificationAttribute>("SpecificationAttribute").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Catalog.SpecificationAttributeOption>("SpecificationAttributeOption").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Directory.StateProvince>("StateProvince").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Stores.Store>("Store").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Stores.StoreMapping>("StoreMapping").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Tax.TaxCategory>("TaxCategory").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Catalog.TierPrice>("TierPrice").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Seo.UrlRecord>("UrlRecord").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Vendors.Vendor>("Vendor").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Shipping.Warehouse>("Warehouse").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Customers.RewardPointsHistory>("RewardPointsHistory").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Common.Address>("Address").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            // The set name is plural, so this set is reached at /odata/PermissionRecords rather
            // than at the type name.
            builder.EntitySet<Core.Domain.Security.PermissionRecord>("PermissionRecords").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Security.AclRecord>("AclRecord").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            // NewsItem is exposed under the shorter set name "News".
            builder.EntitySet<Core.Domain.News.NewsItem>("News").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Blogs.BlogPost>("BlogPost").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Blogs.BlogComment>("BlogComment").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Topic>("Topic").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<TopicTemplate>("TopicTemplate").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<MessageTemplate>("MessageTemplate").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Download>("Download").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<NewsLetterSubscription>("NewsLetterSubscription").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            // The same Customer entity type is fetched again further down through
            // EntityType<Customer>() to bind the role actions.
            builder.EntitySet<Core.Domain.Customers.Customer>("Customer").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Core.Domain.Customers.CustomerPassword>("CustomerPassword").EntityType.Count().Filter().OrderBy().Expand().Select().Page();
            builder.EntitySet<Language>("Language").EntityType.Count().Filter().OrderBy().Expand().Select().Page();

            // Collection-bound action with an int productId that returns bool. Setting Namespace
            // to the Catalog namespace replaces "Default" in its qualified name, so it is called
            // as POST /odata/Product/Nop.Core.Domain.Catalog.ClearProductCategoryLinks with a body
            // like {"productId": 5}.
            var actionClearProductCategoryLinks = product.Collection.Action("ClearProductCategoryLinks");
            actionClearProductCategoryLinks.Parameter<int>("productId");
            actionClearProductCategoryLinks.Returns<bool>();
            actionClearProductCategoryLinks.Namespace = typeof(ProductCategory).Namespace;

            // Same shape and namespace as the action above. ProductPicture sits in the same
            // Catalog namespace as ProductCategory.
            var actionClearProductPicturesLinks = product.Collection.Action("ClearProductPicturesLinks");
            actionClearProductPicturesLinks.Parameter<int>("productId");
            actionClearProductPicturesLinks.Returns<bool>();
            actionClearProductPicturesLinks.Namespace = typeof(ProductPicture).Namespace;

            // Third product action. Again the namespace comes from a Catalog type, so all three
            // share one qualifier.
            var actionClearProductSpecificationAttributeLinks = product.Collection.Action("ClearProductSpecificationAttributeLinks");
            actionClearProductSpecificationAttributeLinks.Parameter<int>("productId");
            actionClearProductSpecificationAttributeLinks.Returns<bool>();
            actionClearProductSpecificationAttributeLinks.Namespace = typeof(ProductSpecificationAttribute).Namespace;

            // Admin comes from this plugin's Models namespace and backs an extra entity set.
            // ClearCache is bound to that collection as a function, not an action.
            var admin = builder.EntitySet<Admin>("Admin").EntityType;
            // A function is invoked with GET. With the builder namespace this is
            // /odata/Admin/Default.ClearCache().
            var function = admin.Collection.Function("ClearCache");
            function.Returns<bool>();

            var customer = builder.EntityType<Core.Domain.Customers.Customer>();
            // Both role actions take a customerId and a customerRoleId and return bool. They keep
            // the "Default" namespace, as in POST /odata/Customer/Default.CustomerRoleInsert.
            var actionCustomerRoleInsert = customer.Collection.Action("CustomerRoleInsert");
            actionCustomerRoleInsert.Parameter<int>("customerId");
            actionCustomerRoleInsert.Parameter<int>("customerRoleId");
            actionCustomerRoleInsert.Returns<bool>();

            var actionCustomerRoleDelete = customer.Collection.Action("CustomerRoleDelete");
            actionCustomerRoleDelete.Parameter<int>("customerId");
            actionCustomerRoleDelete.Parameter<int>("customerRoleId");
            actionCustomerRoleDelete.Returns<bool>();

            // Collects every type from loaded assemblies whose names start with the listed
            // prefixes. Only assemblies already loaded into the AppDomain at this point are seen.
            // This plugin's own assemblies are excluded, so PictureModel and Admin stay in the
            // model.
            var allTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(x => x.FullName.StartsWith("SevenSpikes") ||
                            x.FullName.StartsWith("Nop4you") ||
                            x.FullName.StartsWith("Nop.Services.") ||
                            (x.FullName.StartsWith("Nop.Plugin.") && !x.FullName.StartsWith("Nop.Plugin.Misc.OData"))
                )
                .SelectMany(a => a.GetTypes());


            // Ignoring these types stops the convention builder from pulling them into the model,
            // for example through properties of the registered entities. ToArray forces the
            // reflection query to run once, here.
            builder.Ignore(allTypes.ToArray());

            // Produces the finished model from all registrations above. Configure calls this once
            // and passes the result to MapODataServiceRoute.
            return builder.GetEdmModel();
        }
    }
}
