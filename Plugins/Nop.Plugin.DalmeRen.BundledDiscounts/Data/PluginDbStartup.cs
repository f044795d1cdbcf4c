using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Data
{
    /// <summary>
    /// Registers the plugin's object context, then the MVC services of the dependency registrar
    /// (global action filter, view location expander).
    /// </summary>
    public class PluginDbStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddDbContext<BundledDiscountsObjectContext>(optionsBuilder =>
            {
                optionsBuilder.UseSqlServerWithLazyLoading(services);
            }, ServiceLifetime.Scoped);

            new DependencyRegistrar().ConfigureServices(services, configuration as IConfigurationRoot);
        }

        public void Configure(IApplicationBuilder application)
        {
        }

        public int Order => 11;
    }
}
