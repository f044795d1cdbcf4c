// Stand-in for the host's Nop.Core.Domain.Tax types: written from the plug-ins' callers.
using Nop.Core;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax
{
    public enum TaxDisplayType
    {
        IncludingTax = 1,
        ExcludingTax = 2
    }

    public class TaxCategory : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class TaxSettings : ISettings
    {
        /// <summary>
        /// Starts as ExcludingTax here; nopCommerce's class has no initializer.
        /// </summary>
        public TaxDisplayType TaxDisplayType { get; set; } = TaxDisplayType.ExcludingTax;
        public bool ForceTaxExclusionFromOrderSubtotal { get; set; }
    }
}
