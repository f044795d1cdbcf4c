/*
 * Plain record tying a bundle id to a customer Guid and a quantity, with no checks on either
 * value.
 */
using System;
using Nop.Core;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Domain
{
    public class CustomerBundleMapping : BaseEntity
    {
        #region Properties

        public int BundleId { get; set; }

        public Guid CustomerId { get; set; }

        public int Quantity { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        #endregion
    }
}
