/*
 * Holds one bundle-discount record as settable properties with no logic; the inherited BaseEntity
 * supplies its Id, and nothing here checks the amount, store or product values.
 */
using System;
using Nop.Core;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Domain
{
    public class BundleMaster : BaseEntity
    {
        #region Properties

        public string Name { get; set; }

        public int BaseProductId { get; set; }

        public bool IgnoreBaseProduct { get; set; }

        public decimal DiscountAmount { get; set; }

        public bool UsePercentage { get; set; }

        public int DisplayOrder { get; set; }

        public int StoreId { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Stays at DateTime.MinValue unless whoever creates the record sets it.
        /// </summary>
        public DateTime CreatedOnUtc { get; set; }

        #endregion
    }
}
