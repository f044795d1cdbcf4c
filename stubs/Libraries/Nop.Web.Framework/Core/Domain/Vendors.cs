// Stand-in for the host's Nop.Core.Domain.Vendors types: written from the plug-ins' callers.
using Nop.Core;

namespace Nop.Core.Domain.Vendors
{
    public class Vendor : BaseEntity
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
    }
}
