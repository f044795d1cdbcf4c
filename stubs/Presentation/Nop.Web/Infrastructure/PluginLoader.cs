// Stand-in for the host's plug-in manager: reads Plugins/*/plugin.json and loads each plug-in assembly once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Newtonsoft.Json;
using Nop.Services.Plugins;

namespace Nop.Web.Infrastructure
{
    public static class PluginLoader
    {
        private static string _pluginsPath;

        static PluginLoader()
        {
            //a plug-in's own dependencies (dlls beside it) load from its folder
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                var file = Directory.Exists(_pluginsPath)
                    ? Directory.EnumerateFiles(_pluginsPath, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault()
                    : null;
                return file == null ? null : context.LoadFromAssemblyPath(file);
            };
        }

        public static IList<Assembly> LoadPlugins(string contentRoot)
        {
            _pluginsPath = Path.Combine(contentRoot, "Plugins");
            PluginService.Descriptors.Clear();
            var assemblies = new List<Assembly>();
            if (!Directory.Exists(_pluginsPath))
                return assemblies;

            foreach (var descriptionFile in Directory.EnumerateFiles(_pluginsPath, "plugin.json", SearchOption.AllDirectories))
            {
                // Every plugin.json is used, with no check of supported versions, unlike
                // nopCommerce, which skips plug-ins made for other versions.
                var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(descriptionFile));
                var file = Path.Combine(Path.GetDirectoryName(descriptionFile), descriptor.FileName);
                if (!File.Exists(file))
                    continue;
                var name = AssemblyName.GetAssemblyName(file).Name;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(file);
                descriptor.ReferencedAssembly = assembly;
                descriptor.PluginType = assembly.GetTypes().FirstOrDefault(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsClass);
                PluginService.Descriptors.Add(descriptor);
                assemblies.Add(assembly);
            }
            return assemblies;
        }
    }
}
