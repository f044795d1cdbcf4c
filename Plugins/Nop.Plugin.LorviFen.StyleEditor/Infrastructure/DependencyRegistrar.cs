/*
 * Wires the plugin's data access into the two containers. Autofac gets StyleEditorContext as a
 * named data context, and IRepository<StyleEditorRecord> is bound to an EfRepository built with
 * that named context, so repository calls for this entity go through the plugin context.
 * PluginDbStartup also registers the context with the ASP.NET Core service collection, scoped, on
 * SQL Server with lazy loading.
 */
using Autofac;
using Autofac.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Data;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Data;
using Nop.Plugin.LorviFen.StyleEditor.Data;
using Nop.Plugin.LorviFen.StyleEditor.Domain;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace Nop.Plugin.LorviFen.StyleEditor.Infrastructure
{
    #region DependencyRegistrar
    public class DependencyRegistrar : IDependencyRegistrar
    {
        /// <summary>
        /// Register services and interfaces
        /// </summary>
        /// <param name="builder">Container builder</param>
        /// <param name="typeFinder">Type finder</param>
        /// <param name="config">Config</param>
        public void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config)
        {


            //data context
            builder.RegisterPluginDataContext<StyleEditorContext>(CONTEXT_NAME);

            //override required repository with our custom context 
            builder.RegisterType<EfRepository<StyleEditorRecord>>().As<IRepository<StyleEditorRecord>>()
                .WithParameter(ResolvedParameter.ForNamed<IDbContext>(CONTEXT_NAME)).InstancePerLifetimeScope();
        }

        /// <summary>
        /// Sets where this registrar runs relative to other registrars.
        /// </summary>
        public int Order => 1;

        /// <summary>
        /// The key that joins the context registration to the repository's ResolvedParameter; both
        /// read it from this one constant.
        /// </summary>
        private const string CONTEXT_NAME = "nop_object_context_product_StyleEditorRecord_Context";
    }
    #endregion

    #region PluginDbStartup
    public class PluginDbStartup : Nop.Core.Infrastructure.INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // Scoped lifetime gives one context instance per request scope.
            services.AddDbContext<StyleEditorContext>(optionsBuilder =>
            {
                // Builds the context's options from the platform's SQL Server and lazy-loading
                // setup.
                optionsBuilder.UseSqlServerWithLazyLoading(services);
            }, ServiceLifetime.Scoped);
        }

        public void Configure(Microsoft.AspNetCore.Builder.IApplicationBuilder application)
        {

        }

        /// <summary>
        /// Sets where this startup class runs among other startup classes.
        /// </summary>
        public int Order => 11;
    }
    #endregion
}
