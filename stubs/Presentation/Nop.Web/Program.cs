// Stand-in for the host program: loads the plug-ins from Plugins/*/plugin.json and runs them as the host would.
using System;
using System.IO;
using System.Linq;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Serialization;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Data;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

// Builds and runs the web app in a fixed order. It sets a SQLite connection string (from
// configuration, else App_Data/Nop.db) and loads plug-in assemblies ahead of the type scans. It
// then adds services and MVC parts, runs each INopStartup's ConfigureServices by Order, and adds
// cookie authentication and the Autofac registrars. After the build it hands the provider to the
// engine, ensures the database, and adds middleware and routes, with route providers registered by
// descending Priority before the fixed routes.
var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;
NopFileProvider.Root = contentRoot;
Directory.CreateDirectory(Path.Combine(contentRoot, "App_Data"));
DataSettingsManager.ConnectionString = builder.Configuration["ConnectionString"]
    ?? $"Data Source={Path.Combine(contentRoot, "App_Data", "Nop.db")}";

var pluginAssemblies = PluginLoader.LoadPlugins(contentRoot);
var typeFinder = new AppDomainTypeFinder();
var startups = typeFinder.FindClassesOfType<INopStartup>().Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();

var services = builder.Services;
services.AddHttpContextAccessor();
services.AddSingleton<ITypeFinder>(typeFinder);
services.AddSingleton(new NopConfig());
services.AddDbContext<NopObjectContext>(o => o.UseSqlite(DataSettingsManager.ConnectionString));
HostServices.Register(services, typeFinder);

var mvc = services.AddControllersWithViews(o => o.EnableEndpointRouting = false)
    .AddNewtonsoftJson(o => o.SerializerSettings.ContractResolver = new DefaultContractResolver())
    .AddRazorRuntimeCompilation(o => o.FileProviders.Add(new PhysicalFileProvider(contentRoot)));
foreach (var assembly in pluginAssemblies)
    mvc.AddApplicationPart(assembly);
services.AddFluentValidation();

foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

//the host's own cookie sign-in stays the default scheme, set up after the plug-ins
services.AddAuthentication(o =>
{
    o.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
    o.DefaultChallengeScheme = CookieAuthenticationDefaults.AuthenticationScheme;
}).AddCookie(o => o.LoginPath = "/login");

builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(containerBuilder =>
{
    foreach (var registrar in typeFinder.FindClassesOfType<IDependencyRegistrar>()
        .Select(t => (IDependencyRegistrar)Activator.CreateInstance(t)).OrderBy(r => r.Order))
        registrar.Register(containerBuilder, typeFinder, new NopConfig());
});

var app = builder.Build();
((NopEngine)EngineContext.Current).ServiceProvider = app.Services;
InstallationService.EnsureDatabase(app.Services);

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(contentRoot), ServeUnknownFileTypes = false });
app.UseAuthentication();
foreach (var startup in startups)
    startup.Configure(app);
app.UseMvc(routes =>
{
    foreach (var provider in typeFinder.FindClassesOfType<IRouteProvider>()
        .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
        provider.RegisterRoutes(routes);
    routes.MapRoute("Login", "login", new { controller = "Customer", action = "Login" });
    routes.MapRoute("ShoppingCart", "cart", new { controller = "ShoppingCart", action = "Cart" });
    routes.MapRoute("ProductDetails", "product/{productId:int}", new { controller = "Product", action = "ProductDetails" });
    routes.MapRoute("AddProductToCart-Details", "addproducttocart/details/{productId:int}/{shoppingCartTypeId:int}",
        new { controller = "ShoppingCart", action = "AddProductToCart_Details" });
    routes.MapRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
    routes.MapRoute("default", "{controller=Home}/{action=Index}/{id?}");
});

app.Run();

public partial class Program
{
}
