/*
 * Declares a single permission, AccessODataService, in the Plugin category, for the platform's
 * permission system to register. GetDefaultPermissions returns nothing, so this permission starts
 * out mapped to no customer role. It has to be granted explicitly before anyone holds it.
 */
using Nop.Core.Domain.Security;
using Nop.Services.Security;
using System.Collections.Generic;
using System.Linq;

namespace Nop.Plugin.Misc.OData.Security
{
    public class ODataPermissionProvider : IPermissionProvider
    {
        #region Permissions
        public static readonly PermissionRecord AccessODataService = new PermissionRecord
        {
            Name = "Plugins. Access OData service",
            SystemName = "AccessODataService",
            Category = "Plugin"
        };
        #endregion

        #region Methods
        public virtual IEnumerable<PermissionRecord> GetPermissions()
        {
            return new[]
            {
                AccessODataService
            };
        }

        public virtual IEnumerable<DefaultPermissionRecord> GetDefaultPermissions()
        {
            // An empty set means no role gets this permission at install time.
            return Enumerable.Empty<DefaultPermissionRecord>();
        }
        #endregion
    }
}
