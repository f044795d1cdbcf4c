namespace Nop.Plugin.DalmeRen.BundledDiscounts
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public class BundledDiscountDefaults
    {
        /// <summary>
        /// The plugin's system name, as in plugin.json; also its entry in the active widget list
        /// </summary>
        public const string SYSTEM_NAME = "DalmeRen.BundledDiscounts";

        /// <summary>
        /// The name of the view component to manage the bundle list in the admin panel
        /// </summary>
        public const string MANAGE_BUNDLE_VIEW_COMPONENT_NAME = "ManageBundleList";

        /// <summary>
        /// Route for the request that hides the general notice block; unlike a const, this static
        /// field is read at run time, not inlined into callers.
        /// </summary>
        public static string HideGeneralBlock = "user/mu/hide-general-block";

        /// <summary>
        /// The name of the view component display plugin widget for product detail page in the admin panel
        /// </summary>
        public const string PRODUCT_DETAILPAGE_VIEW_COMPONENT_NAME = "WidgetsBundledDiscounts";
    }
}
