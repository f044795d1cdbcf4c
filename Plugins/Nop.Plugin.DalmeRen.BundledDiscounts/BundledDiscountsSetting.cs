using Nop.Core.Configuration;
namespace Nop.Plugin.DalmeRen.BundledDiscounts
{
    /// <summary>
    /// Implementing ISettings lets the nopCommerce setting service load and save each public
    /// property as a stored setting keyed by class and property name. Renaming this class or a
    /// property means values already saved under the old key are no longer read.
    /// </summary>
    public class BundledDiscountsSetting : ISettings
    {
        /// <summary>
        /// Gets or sets value indicating whether Bundled Discounts is enabled.
        /// </summary>
        public bool BundledDiscountsEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to update bundle discount on qunatity change
        /// </summary>
        public bool UpdateBundleDiscountOnQunatityChange { get; set; }

        /// <summary>
        /// Gets or sets SelectedWidgetZoneId.
        /// </summary>
        public int SelectedWidgetZoneId { get; set; }

        /// <summary>
        /// Gets or sets a BundleTitle.
        /// </summary>
        public string BundleTitle { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether EnableDropPluginUninstall
        /// </summary>
        public bool EnableDropPluginUninstall { get; set; }

        /// <summary>
        /// Gets or sets LicenseKey.
        /// </summary>     
		public string LicenseKey { get; set; }

        /// <summary>
        /// Other License Settings
        /// </summary>  
        public string OtherLicenseSettings { get; set; }

        /// <summary>
        /// Gets or sets HelpDocumentUrl.
        /// </summary>
        public string HelpDocumentUrl { get; set; }
    }
}
