// Stand-in for the host's grid models: search models with paging, paged list models and the helpers that fill them.
using System;
using System.Collections.Generic;
using System.Linq;
using Nop.Core;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Models
{
    /// <summary>
    /// A grid's search: Page (1-based) and PageSize come with the grid's request
    /// </summary>
    public abstract partial class BaseSearchModel : BaseNopModel
    {
        public int Page { get; set; } = 1;

        public int PageSize { get; set; } = 15;

        public string AvailablePageSizes { get; set; }

        public int Draw { get; set; }

        public void SetGridPageSize(int pageSize = 15, string availablePageSizes = "10, 15, 20, 50, 100")
        {
            PageSize = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }

    /// <summary>
    /// One page of a grid's rows and the count of all rows
    /// </summary>
    public abstract partial class BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }

        public int Draw { get; set; }

        public int RecordsFiltered { get; set; }

        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel searchModel)
        {
            return new PagedList<T>(list, Math.Max(searchModel.Page - 1, 0), searchModel.PageSize);
        }

        public static TListModel PrepareToGrid<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
            IPagedList<TObject> objectList, Func<IEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = dataFillFunction?.Invoke()?.ToList() ?? new List<TModel>();
            listModel.Draw = searchModel?.Draw ?? 0;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}
