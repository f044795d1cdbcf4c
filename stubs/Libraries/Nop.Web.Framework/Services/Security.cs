// Stand-in for the host's security services: permissions mapped to customer roles, password hashes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;

namespace Nop.Services.Security
{
    public interface IPermissionProvider
    {
        IEnumerable<PermissionRecord> GetPermissions();

        IEnumerable<DefaultPermissionRecord> GetDefaultPermissions();
    }

    public class DefaultPermissionRecord
    {
        public string CustomerRoleSystemName { get; set; }

        public IEnumerable<PermissionRecord> PermissionRecords { get; set; }
    }

    public class StandardPermissionProvider : IPermissionProvider
    {
        public static readonly PermissionRecord AccessAdminPanel = new PermissionRecord { Name = "Access admin area", SystemName = "AccessAdminPanel", Category = "Standard" };
        public static readonly PermissionRecord ManagePlugins = new PermissionRecord { Name = "Admin area. Manage Plugins", SystemName = "ManagePlugins", Category = "Configuration" };
        public static readonly PermissionRecord ManageProducts = new PermissionRecord { Name = "Admin area. Manage Products", SystemName = "ManageProducts", Category = "Catalog" };
        public static readonly PermissionRecord ManageWidgets = new PermissionRecord { Name = "Admin area. Manage Widgets", SystemName = "ManageWidgets", Category = "Content Management" };
        public static readonly PermissionRecord ManageSettings = new PermissionRecord { Name = "Admin area. Manage Settings", SystemName = "ManageSettings", Category = "Configuration" };
        public static readonly PermissionRecord PublicStoreAllowNavigation = new PermissionRecord { Name = "Public store. Allow navigation", SystemName = "PublicStoreAllowNavigation", Category = "PublicStore" };
        public static readonly PermissionRecord EnableShoppingCart = new PermissionRecord { Name = "Public store. Enable shopping cart", SystemName = "EnableShoppingCart", Category = "PublicStore" };
        public static readonly PermissionRecord DisplayPrices = new PermissionRecord { Name = "Public store. Display Prices", SystemName = "DisplayPrices", Category = "PublicStore" };
        public static readonly PermissionRecord ManageShippingSettings = new PermissionRecord { Name = "Admin area. Manage Shipping Settings", SystemName = "ManageShippingSettings", Category = "Configuration" };

        public virtual IEnumerable<PermissionRecord> GetPermissions()
        {
            // Nine records only; nopCommerce's StandardPermissionProvider defines many more, so
            // any other standard permission name has no record here.
            return new[] { AccessAdminPanel, ManagePlugins, ManageProducts, ManageWidgets, ManageSettings, ManageShippingSettings, PublicStoreAllowNavigation, EnableShoppingCart, DisplayPrices };
        }

        public virtual IEnumerable<DefaultPermissionRecord> GetDefaultPermissions()
        {
            // Defaults cover three roles only; the real provider also sets defaults for further
            // roles such as vendors and forum moderators.
            return new[]
            {
                new DefaultPermissionRecord { CustomerRoleSystemName = NopCustomerDefaults.AdministratorsRoleName, PermissionRecords = GetPermissions() },
                new DefaultPermissionRecord { CustomerRoleSystemName = NopCustomerDefaults.RegisteredRoleName, PermissionRecords = new[] { PublicStoreAllowNavigation, EnableShoppingCart, DisplayPrices } },
                new DefaultPermissionRecord { CustomerRoleSystemName = NopCustomerDefaults.GuestsRoleName, PermissionRecords = new[] { PublicStoreAllowNavigation, EnableShoppingCart, DisplayPrices } }
            };
        }
    }

    public interface IPermissionService
    {
        bool Authorize(PermissionRecord permission);

        bool Authorize(PermissionRecord permission, Customer customer);

        bool Authorize(string permissionRecordSystemName);

        bool Authorize(string permissionRecordSystemName, Customer customer);

        void InstallPermissions(IPermissionProvider permissionProvider);

        void UninstallPermissions(IPermissionProvider permissionProvider);

        PermissionRecord GetPermissionRecordBySystemName(string systemName);

        IList<PermissionRecord> GetAllPermissionRecords();

        void InsertPermissionRecord(PermissionRecord permission);

        void UpdatePermissionRecord(PermissionRecord permission);

        void DeletePermissionRecord(PermissionRecord permission);
    }

    public class PermissionService : IPermissionService
    {
        private readonly IRepository<PermissionRecord> _permissionRecordRepository;
        private readonly IRepository<PermissionRecordCustomerRoleMapping> _mappingRepository;
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
        private readonly IWorkContext _workContext;

        public PermissionService(IRepository<PermissionRecord> permissionRecordRepository,
            IRepository<PermissionRecordCustomerRoleMapping> mappingRepository,
            IRepository<CustomerRole> customerRoleRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
            IWorkContext workContext)
        {
            _permissionRecordRepository = permissionRecordRepository;
            _mappingRepository = mappingRepository;
            _customerRoleRepository = customerRoleRepository;
            _customerRoleMappingRepository = customerRoleMappingRepository;
            _workContext = workContext;
        }

        public virtual bool Authorize(PermissionRecord permission)
        {
            return Authorize(permission, _workContext.CurrentCustomer);
        }

        public virtual bool Authorize(PermissionRecord permission, Customer customer)
        {
            return permission != null && Authorize(permission.SystemName, customer);
        }

        public virtual bool Authorize(string permissionRecordSystemName)
        {
            return Authorize(permissionRecordSystemName, _workContext.CurrentCustomer);
        }

        public virtual bool Authorize(string permissionRecordSystemName, Customer customer)
        {
            if (customer == null || string.IsNullOrEmpty(permissionRecordSystemName))
                return false;
            // Queries the customer's active roles and their permission mappings on every call with
            // no cache, while nopCommerce's PermissionService caches each check per role.
            var roleIds = _customerRoleMappingRepository.Table.Where(m => m.CustomerId == customer.Id)
                .Join(_customerRoleRepository.Table.Where(r => r.Active), m => m.CustomerRoleId, r => r.Id, (m, r) => r.Id);
            return _mappingRepository.Table.Where(m => roleIds.Contains(m.CustomerRoleId))
                .Join(_permissionRecordRepository.Table, m => m.PermissionRecordId, p => p.Id, (m, p) => p.SystemName)
                .Any(name => name == permissionRecordSystemName);
        }

        public virtual void InstallPermissions(IPermissionProvider permissionProvider)
        {
            var defaults = permissionProvider.GetDefaultPermissions().ToList();
            foreach (var permission in permissionProvider.GetPermissions())
            {
                var record = GetPermissionRecordBySystemName(permission.SystemName);
                if (record != null)
                    continue;
                record = new PermissionRecord { Name = permission.Name, SystemName = permission.SystemName, Category = permission.Category };
                InsertPermissionRecord(record);
                foreach (var roleName in defaults.Where(d => d.PermissionRecords.Any(p => p.SystemName == permission.SystemName)).Select(d => d.CustomerRoleSystemName))
                {
                    // A default role that does not exist is skipped here, so that mapping is never
                    // made; nopCommerce's InstallPermissions creates the missing role as active
                    // and then maps it.
                    var role = _customerRoleRepository.Table.FirstOrDefault(r => r.SystemName == roleName);
                    if (role != null)
                        _mappingRepository.Insert(new PermissionRecordCustomerRoleMapping { PermissionRecordId = record.Id, CustomerRoleId = role.Id });
                }
            }
        }

        public virtual void UninstallPermissions(IPermissionProvider permissionProvider)
        {
            foreach (var permission in permissionProvider.GetPermissions())
            {
                var record = GetPermissionRecordBySystemName(permission.SystemName);
                if (record != null)
                    DeletePermissionRecord(record);
            }
        }

        public virtual PermissionRecord GetPermissionRecordBySystemName(string systemName)
        {
            return _permissionRecordRepository.Table.Include(p => p.PermissionRecordCustomerRoleMappings)
                .FirstOrDefault(p => p.SystemName == systemName);
        }

        public virtual IList<PermissionRecord> GetAllPermissionRecords()
        {
            return _permissionRecordRepository.Table.OrderBy(p => p.Name).ToList();
        }

        public virtual void InsertPermissionRecord(PermissionRecord permission)
        {
            _permissionRecordRepository.Insert(permission);
        }

        public virtual void UpdatePermissionRecord(PermissionRecord permission)
        {
            _permissionRecordRepository.Update(permission);
        }

        public virtual void DeletePermissionRecord(PermissionRecord permission)
        {
            _mappingRepository.Delete(_mappingRepository.Table.Where(m => m.PermissionRecordId == permission.Id).ToList());
            _permissionRecordRepository.Delete(permission);
        }
    }

    public interface IEncryptionService
    {
        string CreatePasswordHash(string password, string saltkey, string passwordFormat);
    }

    public class EncryptionService : IEncryptionService
    {
        /// <summary>
        /// One-way hash of the password and salt with the named algorithm (e.g. "SHA512"), as hex
        /// </summary>
        public virtual string CreatePasswordHash(string password, string saltkey, string passwordFormat)
        {
            using var hash = IncrementalHash.CreateHash(new HashAlgorithmName(passwordFormat));
            hash.AppendData(Encoding.UTF8.GetBytes(string.Concat(password, saltkey)));
            return Convert.ToHexString(hash.GetHashAndReset());
        }
    }
}
