// Stand-in for the host's Nop.Core infrastructure (engine, startups, registrars, type finder, file provider).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;

namespace Nop.Core.Configuration
{
    /// <summary>
    /// Host configuration handed to dependency registrars
    /// </summary>
    public class NopConfig
    {
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// A startup class that the host runs: ConfigureServices, then Configure, by Order
    /// </summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);

        void Configure(IApplicationBuilder application);

        int Order { get; }
    }

    /// <summary>
    /// Finds types across the loaded host and plug-in assemblies, non-public classes too
    /// </summary>
    public interface ITypeFinder
    {
        IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true);

        IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, bool onlyConcreteClasses = true);

        IList<Assembly> GetAssemblies();
    }

    public class AppDomainTypeFinder : ITypeFinder
    {
        public virtual IList<Assembly> GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.FullName.StartsWith("Nop.")).ToList();
        }

        public IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true)
        {
            return FindClassesOfType(typeof(T), onlyConcreteClasses);
        }

        public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, bool onlyConcreteClasses = true)
        {
            return GetAssemblies().SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            }).Where(t => t.IsClass && (!onlyConcreteClasses || !t.IsAbstract) &&
                (assignTypeFrom.IsAssignableFrom(t) || (assignTypeFrom.IsGenericTypeDefinition &&
                    t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == assignTypeFrom))));
        }
    }

    public interface IEngine
    {
        T Resolve<T>() where T : class;

        object Resolve(Type type);
    }

    /// <summary>
    /// Resolves from the current request's scope when there is one, else from the root provider
    /// </summary>
    public class NopEngine : IEngine
    {
        public IServiceProvider ServiceProvider { get; set; }

        protected IServiceProvider GetServiceProvider()
        {
            var accessor = ServiceProvider?.GetService<IHttpContextAccessor>();
            return accessor?.HttpContext?.RequestServices ?? ServiceProvider;
        }

        public T Resolve<T>() where T : class
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            return GetServiceProvider().GetService(type);
        }
    }

    public class EngineContext
    {
        public static IEngine Current { get; set; } = new NopEngine();
    }

    /// <summary>
    /// Maps virtual paths ("~/Plugins/...") onto the host's content root
    /// </summary>
    public interface INopFileProvider
    {
        string MapPath(string path);
    }

    public class NopFileProvider : INopFileProvider
    {
        public static string Root { get; set; } = AppContext.BaseDirectory;

        public virtual string MapPath(string path)
        {
            path = path.Replace("~/", "").TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(Root, path);
        }
    }
}

namespace Nop.Core.Infrastructure.DependencyManagement
{
    public interface IDependencyRegistrar
    {
        void Register(ContainerBuilder builder, Nop.Core.Infrastructure.ITypeFinder typeFinder, NopConfig config);

        int Order { get; }
    }
}
