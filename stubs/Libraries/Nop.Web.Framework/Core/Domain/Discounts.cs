// Stand-in for the host's Nop.Core.Domain.Discounts types: written from the plug-ins' callers.
using System;
using Nop.Core;

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity
    {
        public string Name { get; set; }
        public int DiscountTypeId { get; set; }
        public bool UsePercentage { get; set; }
        public decimal DiscountPercentage { get; set; }
        public decimal DiscountAmount { get; set; }
        public DateTime? StartDateUtc { get; set; }
        public DateTime? EndDateUtc { get; set; }
        public string CouponCode { get; set; }
    }

    public class DiscountRequirement : BaseEntity
    {
        public int DiscountId { get; set; }
        public string DiscountRequirementRuleSystemName { get; set; }
        public int? ParentId { get; set; }
        public bool IsGroup { get; set; }
    }
}
