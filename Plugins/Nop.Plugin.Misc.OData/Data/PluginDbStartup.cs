/*
 * Registers the plugin's context with the service container as scoped, using SQL Server with lazy
 * loading. Order sets where this runs among other startup classes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace Nop.Plugin.Misc.OData.Data
{
    public class PluginDbStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddDbContext<ODataCustomerObjectContext>(optionsBuilder =>
            {
                optionsBuilder.UseSqlServerWithLazyLoading(services);
            }, ServiceLifetime.Scoped);
        }

        public void Configure(IApplicationBuilder application)
        {
        }

        public int Order => 11;
    }
}
