/*
 * Adds a bundle tab to the admin product edit page by handling the AdminTabStripCreated event.
 * HandleEvent stops unless the plugin setting is enabled for the current store, the license check
 * passes, the tab strip is the product edit strip with an id route value, and the product is not
 * grouped, not a gift card and not priced by the customer. It then appends a script block to
 * BlocksToRender. In the browser, that script either highlights a tab already labelled with the
 * tab name or title, or inserts a new Kendo tab item near the end of the strip and colours it. The
 * file also declares an assembly attribute that parses a build date from a string.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;
using Nop.Plugin.DalmeRen.BundledDiscounts.Services;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.UI;
using System;
using System.Security;
using DalmeRen.Core;

namespace Nop.Plugin.DalmeRen.BundledDiscounts
{
    public class AdminTabStripConsumer : IConsumer<AdminTabStripCreated>
    {
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly IProductService _productService;
        private readonly ILogger _logger;
        private readonly IActionContextAccessor _actionContextAccessor;
        private readonly IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// Setting, store, product and logger services are resolved from the engine container,
        /// while the two accessors are injected; the action context accessor supplies the route
        /// data holding the product id.
        /// </summary>
        public AdminTabStripConsumer(IActionContextAccessor actionContextAccessor, IHttpContextAccessor httpContextAccessor)
        {
            _settingService = EngineContext.Current.Resolve<ISettingService>();
            _storeContext = EngineContext.Current.Resolve<IStoreContext>();
            _productService = EngineContext.Current.Resolve<IProductService>();
            _logger = EngineContext.Current.Resolve<ILogger>();
            _actionContextAccessor = actionContextAccessor;
            _httpContextAccessor = httpContextAccessor;
        }

        public void HandleEvent(AdminTabStripCreated tabEventInfo)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return;
            if (!(new LicenseImplementer().IsLicenseActive(setting.LicenseKey, setting.OtherLicenseSettings)))
                return;
            // Only the product edit tab strip, with its product "id" route value, goes on; other
            // admin tab strips raise the same event with another id or none.
            var id = _actionContextAccessor.ActionContext.RouteData.Values["id"]?.ToString();
            if (tabEventInfo?.TabStripName != "manageproductsettings-edit" || String.IsNullOrEmpty(id))
                return;

            // Convert.ToInt32 throws FormatException on a non-numeric id, and this runs before the
            // try block, so such an exception is not caught here. The conditions are checked left
            // to right and stop at the first true one.
            if (_productService.GetProductById(Convert.ToInt32(id)).ProductType == ProductType.GroupedProduct ||
                _productService.GetProductById(Convert.ToInt32(id)).IsGiftCard ||
                _productService.GetProductById(Convert.ToInt32(id)).CustomerEntersPrice)
            {
                return;
            }

            try
            {
                if (tabEventInfo != null)
                {
                    if (!String.IsNullOrEmpty(tabEventInfo.TabStripName) &&
                        tabEventInfo.TabStripName == "manageproductsettings-edit" &&
                        !String.IsNullOrEmpty(id))
                    {
                        // The script builds the selector
                        // '#productsettings-edit-productSetting{id}-button' from these values to
                        // find, restyle and relabel the inserted tab's button.
                        var tabControllerName = "productSetting" + id;
                        var tabName = "manageproductsettings-edit";
                        var tabStripId = "productsettings-edit";
                        var title = "DalmeRen Bundle";
                        // Doubled braces in the interpolated string emit literal JavaScript
                        // braces. Each existing tab's trimmed, lower-cased text is compared with
                        // the tab name and title, and a match colours that tab and sets isNew to
                        // false. Otherwise a new item goes after items()[length - 3]; with 10 tabs
                        // that is index 7, so the new item sits at index 8, which is
                        // items()[length - 3] among the 11 tabs. That is why the data-tab-name
                        // attribute targets length - 3 and the hover class targets the item before
                        // it at length - 4. Finally, a URL hash longer than "#" selects the
                        // matching tab.
                        tabEventInfo.BlocksToRender.Add(new HtmlString(
                                $@" <script type='text/javascript'>
                                $(document).ready(function () {{
                                var tabName = '{tabName}';
                                var tabStrip = $('#{tabStripId}').data('kendoTabStrip');
                                var tabItems = $('#{tabStripId} ul li');
                                var strDiscount = '{title}';
                                var isNew = true;
                                tabItems.each(function () {{
                                var currentTab = $(this).text();
                                if (currentTab.toLowerCase().trim() == tabName.toLowerCase() || currentTab.toLowerCase().trim() == strDiscount.toLowerCase()) {{
                                $(this).css('background-color', 'rgba(238, 128, 26, 0.33)');
                                $(this).css('color', 'black');
                                isNew = false;
                                }}
                                }});
                                if (isNew) {{
                                var item = {{ text: strDiscount }};
                                tabStrip.insertAfter(item, tabStrip.items()[tabStrip.items().length -3]);
                                $(tabStrip.items()[tabStrip.items().length - 3]).attr('data-tab-name', '{tabName}');
                                var tab = $('#{tabStripId}-{tabControllerName}-button');
                                tab.css('background-color', 'rgba(238, 128, 26, 0.33)');
                                $('#{tabStripId}-{tabControllerName}-button').text(strDiscount).css('color', 'black');
                                tabStrip.items()[tabStrip.items().length - 4].className += ' k-state-hover';
                                }}
                                $(function () {{
                                if (window.location.hash.length > 1) {{
                                $('#{tabStripId}').data('kendoTabStrip').select(window.location.hash);
                                }}
                                }})}});
                                </script>"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the page renders without the added tab.
                _logger.Error(ex.Message);
            }
        }
    }

    public class AssemblyAttributes
    {
        /// <summary>
        /// The constructor uses Convert.ToDateTime, which parses with the current culture and
        /// throws FormatException on unparsable text when the attribute is instantiated through
        /// reflection.
        /// </summary>
        [global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
        public sealed class BuildDateAttribute : global::System.Attribute
        {
            private readonly global::System.DateTime _DateTime;

            public BuildDateAttribute(string value)
            {
                _DateTime = global::System.Convert.ToDateTime(value);
            }

            /// <summary>
            /// Gets the date and time of the build.
            /// </summary>
            public global::System.DateTime DateTime
            {
                get { return _DateTime; }
            }
        }
    }
}
