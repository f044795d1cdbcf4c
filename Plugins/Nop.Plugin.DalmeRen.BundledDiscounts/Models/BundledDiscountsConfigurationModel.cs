/*
 * Carries the plugin's settings between the admin configuration page and its handler, and inherits
 * the search model base so the same object also carries paging fields. Most settings are paired
 * with an _OverrideForStore flag, which follows the platform's multi-store settings convention of
 * marking whether a value is set for the store held in ActiveStoreScopeConfiguration.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    public class BundledDiscountsConfigurationModel : BaseSearchModel
    {
        public BundledDiscountsConfigurationModel()
        {
            // The list starts empty so widget zone options can be added without a null check
            // first.
            AvailableWidgetZones = new List<SelectListItem>();
        }

        /// <summary>
        /// Store whose settings the page shows; the _OverrideForStore flags are read against this
        /// scope.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Fields.BundledDiscountsEnabled")]
        public bool BundledDiscountsEnabled { get; set; }

        public bool BundledDiscountsEnabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Fields.BundleTitle")]
        public string BundleTitle { get; set; }

        public bool BundleTitle_OverrideForStore { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Fields.UpdateBundleDiscountOnQunatityChange")]
        public bool UpdateBundleDiscountOnQunatityChange { get; set; }

        public bool UpdateBundleDiscountOnQunatityChange_OverrideForStore { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Fields.SelectedWidgetZoneId")]
        public int SelectedWidgetZoneId { get; set; }

        public bool SelectedWidgetZoneId_OverrideForStore { get; set; }

        /// <summary>
        /// Options for the widget zone dropdown; SelectedWidgetZoneId is expected to match the
        /// Value of one of these items.
        /// </summary>
        public IList<SelectListItem> AvailableWidgetZones { get; set; }

        [NopResourceDisplayName("Nop.Plugin.DalmeRen.BundledDiscounts.Fields.EnableDropPlugininUninstall")]
        public bool EnableDropPluginUninstall { get; set; }

        public bool EnableDropPluginUninstall_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike the settings above, the remaining properties have neither a resource display name
        /// nor a store override flag.
        /// </summary>
        public bool HideGeneralBlock { get; set; }

        public string RegistrationForm { get; set; }

        public string LicenseInformation {get; set;}

        public bool IsLicenseActive { get; set; }
    }
}
