using Autofac;
using Autofac.Core;
using Nop.Core.Configuration;
using Nop.Core.Data;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Data;
using Nop.Plugin.Misc.OData.Data;
using Nop.Plugin.Misc.OData.Domain;
using Nop.Plugin.Misc.OData.Services;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace Nop.Plugin.Misc.OData
{
    /// <summary>
    /// Dependency registrar
    /// </summary>
    public class DependencyRegistrar : IDependencyRegistrar
    {
        /// <summary>
        /// Name shared by the data context registration and the repository's named parameter; both
        /// must use the same string or the repository cannot resolve its context.
        /// </summary>
        private const string CONTEXT_NAME = "nop_object_context_odata";

        /// <summary>
        /// Register services and interfaces
        /// </summary>
        /// <param name="builder">Container builder</param>
        /// <param name="typeFinder">Type finder</param>
        /// <param name="config">Config</param>
        public virtual void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config)
        {
            // One instance per lifetime scope, so a single request shares the same customer
            // service.
            builder.RegisterType<ODataCustomerService>().As<IODataCustomerService>().InstancePerLifetimeScope();

            //data context
            builder.RegisterPluginDataContext<ODataCustomerObjectContext>(CONTEXT_NAME);

            //override required repository with our custom context
            builder.RegisterType<EfRepository<ODataCustomerRecord>>()
                .As<IRepository<ODataCustomerRecord>>()
                .WithParameter(ResolvedParameter.ForNamed<IDbContext>(CONTEXT_NAME))
                .InstancePerLifetimeScope();
        }

        /// <summary>
        /// Order of this dependency registrar implementation
        /// </summary>
        public int Order => 0;
    }
}
