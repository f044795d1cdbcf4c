// Stand-in for the host's Nop.Core base types: written from the plug-ins' callers.
namespace Nop.Core
{
    /// <summary>
    /// Base class for entities
    /// </summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>
    /// Marks a settings class that ISettingService loads and saves
    /// </summary>
    public interface ISettings
    {
    }
}
