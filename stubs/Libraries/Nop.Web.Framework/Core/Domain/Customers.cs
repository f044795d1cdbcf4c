// Stand-in for the host's Nop.Core.Domain.Customers types: written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public int VendorId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime LastActivityDateUtc { get; set; }

        public ICollection<CustomerCustomerRoleMapping> CustomerCustomerRoleMappings { get; set; } = new List<CustomerCustomerRoleMapping>();

        public ICollection<ShoppingCartItem> ShoppingCartItems { get; set; } = new List<ShoppingCartItem>();

        // Filled only from the mappings (and their CustomerRole) that were loaded with the customer.
        [NotMapped]
        public IList<CustomerRole> CustomerRoles => CustomerCustomerRoleMappings.Select(m => m.CustomerRole).Where(r => r != null).ToList();

        // Reflects only the cart items that were loaded with the customer.
        [NotMapped]
        public bool HasShoppingCartItems => ShoppingCartItems.Any();

        // A guest is a customer holding the role whose system name is "Guests".
        public bool IsGuest()
        {
            // This counts the Guests role even when that role is inactive, whereas nopCommerce's
            // IsGuest by default looks only at active roles.
            return CustomerRoles.Any(r => r.SystemName == NopCustomerDefaults.GuestsRoleName);
        }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public bool Active { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public Customer Customer { get; set; }
        public int CustomerRoleId { get; set; }
        public CustomerRole CustomerRole { get; set; }
    }

    public class CustomerPassword : BaseEntity
    {
        public int CustomerId { get; set; }
        public string Password { get; set; }
        public int PasswordFormatId { get; set; }
        public string PasswordSalt { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CustomerAttribute : BaseEntity
    {
        public string Name { get; set; }
        public bool IsRequired { get; set; }
        public int AttributeControlTypeId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class CustomerAttributeValue : BaseEntity
    {
        public int CustomerAttributeId { get; set; }
        public string Name { get; set; }
        public bool IsPreSelected { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class RewardPointsHistory : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int Points { get; set; }
        public int? PointsBalance { get; set; }
        public decimal UsedAmount { get; set; }
        public string Message { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CustomerSettings : ISettings
    {
        public bool RequireRegistrationForDownloadableProducts { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public const string AdministratorsRoleName = "Administrators";

        public const string RegisteredRoleName = "Registered";

        public const string GuestsRoleName = "Guests";
    }
}
