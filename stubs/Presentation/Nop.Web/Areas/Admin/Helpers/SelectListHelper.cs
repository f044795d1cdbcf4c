// Stand-in for the host's admin select-list helper: category choices, cached per visibility.
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Caching;
using Nop.Services.Catalog;

namespace Nop.Web.Areas.Admin.Helpers
{
    public static class SelectListHelper
    {
        public const string CategoriesListKey = "Nop.pres.admin.categories.list-{0}";

        public static List<SelectListItem> GetCategoryList(ICategoryService categoryService, ICacheManager cacheManager, bool showHidden = false)
        {
            var categories = cacheManager.Get(string.Format(CategoriesListKey, showHidden),
                () => categoryService.GetAllCategories(showHidden).Select(c => new SelectListItem { Text = c.Name, Value = c.Id.ToString() }).ToList());
            //copies: callers may change the items
            return categories.Select(c => new SelectListItem { Text = c.Text, Value = c.Value }).ToList();
        }
    }
}
