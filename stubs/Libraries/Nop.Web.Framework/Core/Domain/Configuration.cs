// Stand-in for the host's Nop.Core.Domain.Configuration types: written from the plug-ins' callers.
using Nop.Core;

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}
