// Stand-in for the host's Nop.Core.Domain.Security types: written from the plug-ins' callers.
using System.Collections.Generic;
using Nop.Core;
using Nop.Core.Domain.Customers;

namespace Nop.Core.Domain.Security
{
    public class PermissionRecord : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public string Category { get; set; }

        public ICollection<PermissionRecordCustomerRoleMapping> PermissionRecordCustomerRoleMappings { get; set; } = new List<PermissionRecordCustomerRoleMapping>();
    }

    public class PermissionRecordCustomerRoleMapping : BaseEntity
    {
        public int PermissionRecordId { get; set; }
        public PermissionRecord PermissionRecord { get; set; }
        public int CustomerRoleId { get; set; }
        public CustomerRole CustomerRole { get; set; }
    }

    public class AclRecord : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int CustomerRoleId { get; set; }
    }
}
