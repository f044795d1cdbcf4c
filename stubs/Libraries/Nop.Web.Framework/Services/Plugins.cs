// Stand-in for the host's plug-in services: descriptors read from plugin.json, the installed list in App_Data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Infrastructure;

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        string GetConfigurationPageUrl();

        PluginDescriptor PluginDescriptor { get; set; }

        void Install();

        void Uninstall();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl()
        {
            return null;
        }

        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual void Install()
        {
        }

        public virtual void Uninstall()
        {
        }
    }

    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10,
        NotInstalledOnly = 20
    }

    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Read from the installed list on every access, so it follows MarkPluginInstalled at once,
        /// unlike nopCommerce, where Installed is a stored flag on the descriptor.
        /// </summary>
        [JsonIgnore]
        public bool Installed => PluginService.InstalledSystemNames().Contains(SystemName);

        [JsonIgnore]
        public Type PluginType { get; set; }

        [JsonIgnore]
        public System.Reflection.Assembly ReferencedAssembly { get; set; }

        public virtual T Instance<T>() where T : class, IPlugin
        {
            var provider = EngineContext.Current.Resolve<IServiceProvider>();
            var instance = ActivatorUtilities.CreateInstance(provider, PluginType) as T;
            if (instance != null)
                instance.PluginDescriptor = this;
            return instance;
        }
    }

    public interface IPluginService
    {
        IEnumerable<PluginDescriptor> GetPluginDescriptors<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, string group = null) where TPlugin : class, IPlugin;

        PluginDescriptor GetPluginDescriptorBySystemName<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;

        IEnumerable<TPlugin> GetPlugins<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, string group = null) where TPlugin : class, IPlugin;

        void MarkPluginInstalled(string systemName, bool installed);
    }

    public class PluginService : IPluginService
    {
        /// <summary>
        /// The descriptors that the host loaded at start
        /// </summary>
        public static List<PluginDescriptor> Descriptors { get; } = new List<PluginDescriptor>();

        private static string InstalledFile => new NopFileProvider().MapPath("~/App_Data/installedPlugins.json");

        public static IList<string> InstalledSystemNames()
        {
            return File.Exists(InstalledFile) ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(InstalledFile)) : new List<string>();
        }

        public virtual void MarkPluginInstalled(string systemName, bool installed)
        {
            var names = InstalledSystemNames().Where(n => n != systemName).ToList();
            if (installed)
                names.Add(systemName);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(InstalledFile));
            File.WriteAllText(InstalledFile, JsonConvert.SerializeObject(names));
        }

        public virtual IEnumerable<PluginDescriptor> GetPluginDescriptors<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, string group = null) where TPlugin : class, IPlugin
        {
            var installed = InstalledSystemNames();
            return Descriptors.Where(d => typeof(TPlugin).IsAssignableFrom(d.PluginType)
                    && (group == null || d.Group == group)
                    && (loadMode == LoadPluginsMode.All || installed.Contains(d.SystemName) == (loadMode == LoadPluginsMode.InstalledOnly)))
                .OrderBy(d => d.Group).ThenBy(d => d.DisplayOrder).ToList();
        }

        public virtual PluginDescriptor GetPluginDescriptorBySystemName<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
        {
            return GetPluginDescriptors<TPlugin>(loadMode).FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));
        }

        public virtual IEnumerable<TPlugin> GetPlugins<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, string group = null) where TPlugin : class, IPlugin
        {
            return GetPluginDescriptors<TPlugin>(loadMode, group).Select(d => d.Instance<TPlugin>()).Where(p => p != null).ToList();
        }
    }
}

namespace Nop.Services.Common
{
    /// <summary>
    /// A plug-in of the "Misc" group
    /// </summary>
    public interface IMiscPlugin : Nop.Services.Plugins.IPlugin
    {
    }
}
