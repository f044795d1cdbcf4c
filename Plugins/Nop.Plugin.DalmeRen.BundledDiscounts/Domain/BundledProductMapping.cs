/*
 * Plain record linking a bundle id to a reference product id with an ordering value; its Id comes
 * from BaseEntity.
 */
using System;
using Nop.Core;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Domain
{
    public class BundledProductMapping : BaseEntity
    {
        #region Properties

        public int BundleId { get; set; }

        public int ReferenceProductId { get; set; }

        public int DisplayOrder { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        #endregion
    }
}
