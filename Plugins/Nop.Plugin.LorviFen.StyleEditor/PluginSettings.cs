/*
 * A settings class with no properties, loaded per store by PluginConfigurations.
 */
using Nop.Core;
using Nop.Core.Configuration;

namespace Nop.Plugin.LorviFen.StyleEditor
{
    public class PluginSettings : ISettings
    {
        public PluginSettings()
        {

        }
    }
}
