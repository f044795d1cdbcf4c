// Stand-in for the host's directory, tax, store, vendor and delivery-date services: written from the plug-ins' callers.
using System.Collections.Generic;
using System.Linq;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        decimal ConvertFromPrimaryStoreCurrency(decimal amount, Currency targetCurrencyCode);

        decimal ConvertToPrimaryStoreCurrency(decimal amount, Currency sourceCurrencyCode);
    }

    /// <summary>
    /// Rates are relative to the primary store currency, whose rate is 1
    /// </summary>
    public class CurrencyService : ICurrencyService
    {
        public virtual decimal ConvertFromPrimaryStoreCurrency(decimal amount, Currency targetCurrencyCode)
        {
            // A null target currency gives the amount back unchanged in this stub, whereas the
            // host's service throws on a null currency.
            return targetCurrencyCode == null || targetCurrencyCode.Rate == 0 ? amount : amount * targetCurrencyCode.Rate;
        }

        public virtual decimal ConvertToPrimaryStoreCurrency(decimal amount, Currency sourceCurrencyCode)
        {
            // A zero rate gives the amount back unchanged here, while the host's service throws
            // when the source currency has no exchange rate.
            return sourceCurrencyCode == null || sourceCurrencyCode.Rate == 0 ? amount : amount / sourceCurrencyCode.Rate;
        }
    }

    /// <summary>
    /// Injected by the plug-in, none of its members called
    /// </summary>
    public interface IMeasureService
    {
    }

    public class MeasureService : IMeasureService
    {
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        decimal GetProductPrice(Product product, decimal price, out decimal taxRate);
    }

    /// <summary>
    /// Tax rate 0: prices are the same with and without tax
    /// </summary>
    public class TaxService : ITaxService
    {
        public virtual decimal GetProductPrice(Product product, decimal price, out decimal taxRate)
        {
            taxRate = decimal.Zero;
            return price;
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        IList<Store> GetAllStores(bool loadCacheableCopy = true);

        Store GetStoreById(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public virtual IList<Store> GetAllStores(bool loadCacheableCopy = true)
        {
            return _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToList();
        }

        public virtual Store GetStoreById(int storeId)
        {
            return storeId == 0 ? null : _storeRepository.GetById(storeId);
        }
    }
}

namespace Nop.Services.Vendors
{
    public interface IVendorService
    {
        IList<Vendor> GetAllVendors(bool showHidden = false);
    }

    public class VendorService : IVendorService
    {
        private readonly IRepository<Vendor> _vendorRepository;

        public VendorService(IRepository<Vendor> vendorRepository)
        {
            _vendorRepository = vendorRepository;
        }

        public virtual IList<Vendor> GetAllVendors(bool showHidden = false)
        {
            return _vendorRepository.Table.Where(v => !v.Deleted && (showHidden || v.Active)).OrderBy(v => v.Name).ToList();
        }
    }
}

namespace Nop.Services.Shipping.Date
{
    /// <summary>
    /// Injected by the plug-in, none of its members called
    /// </summary>
    public interface IDateRangeService
    {
    }

    public class DateRangeService : IDateRangeService
    {
    }
}
