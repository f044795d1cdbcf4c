/*
 * Registers the plugin's services and data access in Autofac and hooks a global action filter and
 * a view location expander into MVC. Register binds the service and factory per lifetime scope and
 * registers the plugin's own data context under a name. It then binds the repositories for the
 * plugin's three entities to that named context. ConfigureServices changes the MVC and Razor
 * options, so the filter and the expander take part in every request.
 */
using Autofac;
using Autofac.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Nop.Core.Configuration;
using Nop.Core.Data;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Data;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Plugin.DalmeRen.BundledDiscounts.Data;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;
using Nop.Plugin.DalmeRen.BundledDiscounts.Services;
using System;
using Nop.Plugin.DalmeRen.BundledDiscounts.Factories;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using System.Reflection;
using Nop.Plugin.DalmeRen.BundledDiscounts.ActionFilters;
using Nop.Plugin.DalmeRen.BundledDiscounts.CustomViewEngine;



namespace Nop.Plugin.DalmeRen.BundledDiscounts
{
    public class DependencyRegistrar : IDependencyRegistrar
    {
        public void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config)
        {

            // One instance per lifetime scope, so within a request every consumer shares the same
            // service.
            builder.RegisterType<BundledDiscountsService>().As<IBundledDiscountsService>().InstancePerLifetimeScope();
            builder.RegisterType<BundledDiscountFactory>().As<IBundledDiscountFactory>().InstancePerLifetimeScope();

            //data context
            builder.RegisterPluginDataContext<BundledDiscountsObjectContext>("nop_object_context_bundled_product_discounts");

            //override required repository with our custom context
            builder.RegisterType<EfRepository<BundleMaster>>().As<IRepository<BundleMaster>>()
                .WithParameter(ResolvedParameter.ForNamed<IDbContext>("nop_object_context_bundled_product_discounts"))
                .InstancePerLifetimeScope();
            // The name passed to ResolvedParameter must match the one given to
            // RegisterPluginDataContext exactly. Otherwise Autofac cannot find a named IDbContext
            // to pass into the repository.
            builder.RegisterType<EfRepository<BundledProductMapping>>().As<IRepository<BundledProductMapping>>()
                .WithParameter(ResolvedParameter.ForNamed<IDbContext>("nop_object_context_bundled_product_discounts"))
                .InstancePerLifetimeScope();
            builder.RegisterType<EfRepository<CustomerBundleMapping>>().As<IRepository<CustomerBundleMapping>>()
                .WithParameter(ResolvedParameter.ForNamed<IDbContext>("nop_object_context_bundled_product_discounts"))
                .InstancePerLifetimeScope();

        }
        /// <summary>
        /// Resolver to load the embedded assembly
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="args">argument</param>
        /// <returns>Loaded assembly</returns>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return EmbeddedAssembly.Get(args.Name);
        }

        /// <summary>
        /// Configure MVC Services
        /// </summary>
        /// <param name="services">Service Collection</param>
        /// <param name="configuration">Configuration</param>
        public void ConfigureServices(IServiceCollection services, IConfigurationRoot configuration)
        {
            //Adding custom action filter
            services.Configure<MvcOptions>(mvcOptions =>
            {
                // A filter added to MvcOptions.Filters is global, so it runs for every controller
                // action, not only for the plugin's own actions.
                mvcOptions.Filters.Add(new BundledDiscountsActionFilters());
            });
            services.Configure<RazorViewEngineOptions>(options =>
            {
                    // Razor asks every registered expander on each view lookup. This expander adds
                    // the plugin's paths only for the PromotionsBundled view outside any area, so
                    // other views still resolve to their usual locations.
                    options.ViewLocationExpanders.Add(new BundledDiscountsViewEngine());//Adding our View engine to change the paths
            });
        }

        /// <summary>
        /// Gets order of this dependency registrar implementation
        /// </summary>
        public int Order
        {
            // A high Order places this registrar after the ones with lower values. Autofac's last
            // registration wins, so these bindings take precedence for the same service.
            get { return 1001; }

        }
    }
}
