// Stand-in for the host's Nop.Core contexts and helpers: written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;

namespace Nop.Core
{
    public interface IWorkContext
    {
        Customer CurrentCustomer { get; set; }

        Language WorkingLanguage { get; set; }

        Currency WorkingCurrency { get; set; }

        Vendor CurrentVendor { get; }

        TaxDisplayType TaxDisplayType { get; }
    }

    public interface IStoreContext
    {
        Store CurrentStore { get; }

        int ActiveStoreScopeConfiguration { get; }
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);

        string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false);

        bool IsCurrentConnectionSecured();

        string GetCurrentIpAddress();
    }

    public partial class CommonHelper
    {
        private static readonly Random _random = new Random();

        public static string GenerateRandomDigitCode(int length)
        {
            lock (_random)
                return new string(Enumerable.Range(0, length).Select(_ => (char)('0' + _random.Next(10))).ToArray());
        }

        public static T To<T>(object value)
        {
            return (T)To(value, typeof(T));
        }

        public static object To(object value, Type destinationType)
        {
            //a list from its comma-separated text
            if (value is string text && destinationType.IsGenericType && destinationType.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(destinationType);
                foreach (var item in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    list.Add(To(item.Trim(), destinationType.GetGenericArguments()[0]));
                return list;
            }
            if (value == null || value is string s && s.Length == 0 && destinationType != typeof(string))
                return destinationType.IsValueType ? Activator.CreateInstance(destinationType) : null;
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(destinationType);
            return converter.CanConvertFrom(value.GetType())
                ? converter.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, value)
                : Convert.ChangeType(value, destinationType, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Lacks the TotalPages, HasPreviousPage and HasNextPage members of the host's IPagedList.
    /// </summary>
    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
        {
            var all = source as IQueryable<T> ?? source.AsQueryable();
            TotalCount = all.Count();
            PageSize = Math.Max(pageSize, 1);
            PageIndex = pageIndex;
            AddRange(all.Skip(pageIndex * PageSize).Take(PageSize).ToList());
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
    }
}

namespace Nop.Core.Http.Extensions
{
    /// <summary>
    /// The plug-ins import this namespace (and Nop.Core.Http); none of its members are called
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
