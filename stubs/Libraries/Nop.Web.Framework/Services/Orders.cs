// Stand-in for the host's order services: the cart (rows of ShoppingCartItem), its totals (no shipping, tax 0, no discounts), orders.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Core.Events;
using Nop.Services.Discounts;
using Nop.Services.Events;

namespace Nop.Services.Orders
{
    public interface IShoppingCartService
    {
        IList<ShoppingCartItem> GetShoppingCart(Customer customer, ShoppingCartType? shoppingCartType, int storeId);

        IList<string> GetShoppingCartItemWarnings(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity, bool addRequiredProducts);

        IList<string> AddToCart(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, string attributesXml,
            decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity, bool addRequiredProducts = true);

        IList<string> UpdateShoppingCartItem(Customer customer, int shoppingCartItemId, string attributesXml, decimal customerEnteredPrice,
            DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity, bool resetCheckoutData = true);

        void DeleteShoppingCartItem(ShoppingCartItem shoppingCartItem, bool resetCheckoutData = true, bool ensureOnlyActiveCheckoutAttributes = false);

        ShoppingCartItem FindShoppingCartItemInTheCart(IList<ShoppingCartItem> shoppingCart, ShoppingCartType shoppingCartType, Product product,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate);

        bool ShoppingCartRequiresShipping(IList<ShoppingCartItem> shoppingCart);
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IRepository<ShoppingCartItem> _cartRepository;
        private readonly IProductAttributeService _productAttributeService;
        private readonly IProductAttributeParser _productAttributeParser;

        public ShoppingCartService(IRepository<ShoppingCartItem> cartRepository, IProductAttributeService productAttributeService, IProductAttributeParser productAttributeParser)
        {
            _cartRepository = cartRepository;
            _productAttributeService = productAttributeService;
            _productAttributeParser = productAttributeParser;
        }

        public virtual IList<ShoppingCartItem> GetShoppingCart(Customer customer, ShoppingCartType? shoppingCartType, int storeId)
        {
            if (customer == null)
                return new List<ShoppingCartItem>();
            var typeId = (int?)shoppingCartType;
            return _cartRepository.Table.Include(i => i.Product)
                .Where(i => i.CustomerId == customer.Id && (typeId == null || i.ShoppingCartTypeId == typeId) && (storeId == 0 || i.StoreId == storeId))
                .OrderBy(i => i.Id).ToList();
        }

        /// <summary>
        /// Only availability, quantity against stock, rental dates and required attributes are
        /// checked here, in fixed English text; nopCommerce also checks minimum and maximum
        /// quantities, the customer-entered price range and more, and takes its warning texts from
        /// localized resources.
        /// </summary>
        public virtual IList<string> GetShoppingCartItemWarnings(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity, bool addRequiredProducts)
        {
            var warnings = new List<string>();
            if (product.Deleted || !product.Published)
                warnings.Add($"Product '{product.Name}' is not available");
            if (quantity <= 0)
                warnings.Add("Quantity should be positive");
            else if (product.ManageInventoryMethodId == 1 && quantity > product.StockQuantity)
                warnings.Add($"Your quantity exceeds stock on hand. The maximum quantity that can be added is {Math.Max(product.StockQuantity, 0)}.");
            if (product.IsRental && (!rentalStartDate.HasValue || !rentalEndDate.HasValue || rentalStartDate > rentalEndDate))
                warnings.Add("Enter rental dates");
            foreach (var mapping in _productAttributeService.GetProductAttributeMappingsByProductId(product.Id).Where(m => m.IsRequired))
            {
                var values = _productAttributeParser.ParseValues(attributesXml, mapping.Id);
                if (_productAttributeParser.IsConditionMet(mapping, attributesXml) != false && !values.Any(v => !string.IsNullOrWhiteSpace(v)))
                    warnings.Add($"Please select {mapping.TextPrompt ?? mapping.ProductAttribute?.Name}");
            }
            return warnings;
        }

        /// <summary>
        /// No check here that the cart or wishlist is enabled or that the cart's maximum item count
        /// is reached, unlike nopCommerce, which returns warnings for those.
        /// </summary>
        public virtual IList<string> AddToCart(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, string attributesXml,
            decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity, bool addRequiredProducts = true)
        {
            var cart = GetShoppingCart(customer, shoppingCartType, storeId);
            var item = FindShoppingCartItemInTheCart(cart, shoppingCartType, product, attributesXml, customerEnteredPrice, rentalStartDate, rentalEndDate);
            var warnings = GetShoppingCartItemWarnings(customer, shoppingCartType, product, storeId, attributesXml, customerEnteredPrice,
                rentalStartDate, rentalEndDate, (item?.Quantity ?? 0) + quantity, addRequiredProducts);
            if (warnings.Any())
                return warnings;

            if (item != null)
            {
                item.Quantity += quantity;
                item.UpdatedOnUtc = DateTime.UtcNow;
                _cartRepository.Update(item);
            }
            else
                _cartRepository.Insert(new ShoppingCartItem
                {
                    CustomerId = customer.Id, ProductId = product.Id, StoreId = storeId, ShoppingCartType = shoppingCartType,
                    AttributesXml = attributesXml, CustomerEnteredPrice = customerEnteredPrice, Quantity = quantity,
                    RentalStartDateUtc = rentalStartDate, RentalEndDateUtc = rentalEndDate,
                    CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
                });
            return warnings;
        }

        public virtual IList<string> UpdateShoppingCartItem(Customer customer, int shoppingCartItemId, string attributesXml, decimal customerEnteredPrice,
            DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity, bool resetCheckoutData = true)
        {
            var item = GetShoppingCart(customer, null, 0).FirstOrDefault(i => i.Id == shoppingCartItemId);
            if (item == null)
                return new List<string>();
            if (quantity <= 0)
            {
                DeleteShoppingCartItem(item);
                return new List<string>();
            }
            var warnings = GetShoppingCartItemWarnings(customer, item.ShoppingCartType, item.Product, item.StoreId, attributesXml, customerEnteredPrice,
                rentalStartDate, rentalEndDate, quantity, true);
            if (warnings.Any())
                return warnings;
            item.AttributesXml = attributesXml;
            item.CustomerEnteredPrice = customerEnteredPrice;
            item.RentalStartDateUtc = rentalStartDate;
            item.RentalEndDateUtc = rentalEndDate;
            item.Quantity = quantity;
            item.UpdatedOnUtc = DateTime.UtcNow;
            _cartRepository.Update(item);
            return warnings;
        }

        //no checkout data is kept here to reset
        public virtual void DeleteShoppingCartItem(ShoppingCartItem shoppingCartItem, bool resetCheckoutData = true, bool ensureOnlyActiveCheckoutAttributes = false)
        {
            _cartRepository.Delete(shoppingCartItem);
        }

        public virtual ShoppingCartItem FindShoppingCartItemInTheCart(IList<ShoppingCartItem> shoppingCart, ShoppingCartType shoppingCartType, Product product,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate)
        {
            // Attributes match only as identical XML text (null counts as empty), unlike
            // nopCommerce, which compares the parsed attribute values; the same selection written
            // in another order gives a new cart line here.
            return shoppingCart.FirstOrDefault(i => i.ShoppingCartType == shoppingCartType && i.ProductId == product.Id
                && (i.AttributesXml ?? "") == (attributesXml ?? "")
                && (!product.CustomerEntersPrice || Math.Round(i.CustomerEnteredPrice, 2) == Math.Round(customerEnteredPrice, 2))
                && (!product.IsRental || (i.RentalStartDateUtc == rentalStartDate && i.RentalEndDateUtc == rentalEndDate)));
        }

        public virtual bool ShoppingCartRequiresShipping(IList<ShoppingCartItem> shoppingCart)
        {
            return shoppingCart.Any(i => i.Product?.IsShipEnabled == true);
        }
    }

    /// <summary>
    /// Holds nothing in this stub, unlike nopCommerce, where it carries the gift card and the
    /// amount that can be used from it.
    /// </summary>
    public class AppliedGiftCard
    {
    }

    public interface IOrderTotalCalculationService
    {
        void GetShoppingCartSubTotal(IList<ShoppingCartItem> cart, bool includingTax, out decimal discountAmount, out List<DiscountForCaching> appliedDiscounts,
            out decimal subTotalWithDiscount, out decimal subTotalWithoutDiscount);

        decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, out decimal discountAmount, out List<DiscountForCaching> appliedDiscounts,
            out List<AppliedGiftCard> appliedGiftCards, out int redeemedRewardPoints, out decimal redeemedRewardPointsAmount);

        decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
    }

    /// <summary>
    /// Sub-total = sum of unit price x quantity; total = sub-total (no shipping, tax, discounts, gift cards or reward points)
    /// </summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly IPriceCalculationService _priceCalculationService;

        public OrderTotalCalculationService(IPriceCalculationService priceCalculationService)
        {
            _priceCalculationService = priceCalculationService;
        }

        public virtual void GetShoppingCartSubTotal(IList<ShoppingCartItem> cart, bool includingTax, out decimal discountAmount, out List<DiscountForCaching> appliedDiscounts,
            out decimal subTotalWithDiscount, out decimal subTotalWithoutDiscount)
        {
            discountAmount = decimal.Zero;
            appliedDiscounts = new List<DiscountForCaching>();
            subTotalWithoutDiscount = cart.Sum(i => _priceCalculationService.GetUnitPrice(i) * i.Quantity);
            subTotalWithDiscount = subTotalWithoutDiscount;
        }

        public virtual decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, out decimal discountAmount, out List<DiscountForCaching> appliedDiscounts,
            out List<AppliedGiftCard> appliedGiftCards, out int redeemedRewardPoints, out decimal redeemedRewardPointsAmount)
        {
            appliedGiftCards = new List<AppliedGiftCard>();
            redeemedRewardPoints = 0;
            redeemedRewardPointsAmount = decimal.Zero;
            GetShoppingCartSubTotal(cart, false, out discountAmount, out appliedDiscounts, out var subTotal, out _);
            return subTotal;
        }

        //no payment method fees here
        public virtual decimal? GetShoppingCartTotal(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true)
        {
            return GetShoppingCartTotal(cart, out _, out _, out _, out _, out _);
        }
    }

    public interface IOrderProcessingService
    {
        bool ValidateMinOrderSubtotalAmount(IList<ShoppingCartItem> cart);

        Order PlaceOrder(Customer customer, int storeId);
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly OrderSettings _orderSettings;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IOrderService _orderService;
        private readonly IRepository<OrderItem> _orderItemRepository;

        public OrderProcessingService(IOrderTotalCalculationService orderTotalCalculationService, OrderSettings orderSettings,
            IShoppingCartService shoppingCartService, IPriceCalculationService priceCalculationService,
            IOrderService orderService, IRepository<OrderItem> orderItemRepository)
        {
            _orderTotalCalculationService = orderTotalCalculationService;
            _orderSettings = orderSettings;
            _shoppingCartService = shoppingCartService;
            _priceCalculationService = priceCalculationService;
            _orderService = orderService;
            _orderItemRepository = orderItemRepository;
        }

        /// <summary>
        /// The customer's cart as an order (no payment or shipping here): the order, then its items; the cart is emptied
        /// </summary>
        public virtual Order PlaceOrder(Customer customer, int storeId)
        {
            var cart = _shoppingCartService.GetShoppingCart(customer, ShoppingCartType.ShoppingCart, storeId);
            // An empty cart throws here, unlike nopCommerce, whose PlaceOrder reports such
            // problems as errors in its result.
            if (!cart.Any())
                throw new InvalidOperationException("The cart is empty");
            _orderTotalCalculationService.GetShoppingCartSubTotal(cart, false, out var discountAmount, out _, out _, out var subTotal);
            var order = new Order
            {
                OrderGuid = Guid.NewGuid(), CustomerId = customer.Id, StoreId = storeId, OrderStatusId = 10,
                OrderSubtotalInclTax = subTotal, OrderSubtotalExclTax = subTotal,
                OrderSubTotalDiscountInclTax = discountAmount, OrderSubTotalDiscountExclTax = discountAmount,
                OrderTotal = _orderTotalCalculationService.GetShoppingCartTotal(cart) ?? subTotal, CreatedOnUtc = DateTime.UtcNow
            };
            _orderService.InsertOrder(order);
            foreach (var item in cart)
            {
                var unitPrice = _priceCalculationService.GetUnitPrice(item);
                _orderItemRepository.Insert(new OrderItem
                {
                    OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity, UnitPriceInclTax = unitPrice, UnitPriceExclTax = unitPrice,
                    PriceInclTax = unitPrice * item.Quantity, PriceExclTax = unitPrice * item.Quantity
                });
            }
            foreach (var item in cart)
                _shoppingCartService.DeleteShoppingCartItem(item);
            return order;
        }

        public virtual bool ValidateMinOrderSubtotalAmount(IList<ShoppingCartItem> cart)
        {
            // An empty cart fails here, unlike nopCommerce, which lets an empty cart pass, and
            // also any cart when the minimum is zero or less.
            if (!cart.Any())
                return false;
            _orderTotalCalculationService.GetShoppingCartSubTotal(cart, false, out _, out _, out _, out var subTotal);
            return subTotal >= _orderSettings.MinOrderSubtotalAmount;
        }
    }

    public interface IOrderService
    {
        void UpdateOrder(Order order);

        void InsertOrder(Order order);

        Order GetOrderById(int orderId);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IEventPublisher _eventPublisher;

        public OrderService(IRepository<Order> orderRepository, IEventPublisher eventPublisher)
        {
            _orderRepository = orderRepository;
            _eventPublisher = eventPublisher;
        }

        public virtual void InsertOrder(Order order)
        {
            _orderRepository.Insert(order ?? throw new ArgumentNullException(nameof(order)));
            _eventPublisher.Publish(new EntityInsertedEvent<Order>(order));
        }

        public virtual Order GetOrderById(int orderId)
        {
            return orderId == 0 ? null : _orderRepository.GetById(orderId);
        }

        /// <summary>
        /// No update event is published here, unlike nopCommerce, which publishes one after saving
        /// the order.
        /// </summary>
        public virtual void UpdateOrder(Order order)
        {
            _orderRepository.Update(order ?? throw new ArgumentNullException(nameof(order)));
        }
    }

    public interface ICheckoutAttributeService
    {
        IList<CheckoutAttribute> GetAllCheckoutAttributes(int storeId = 0, bool excludeShippableAttributes = false);
    }

    public class CheckoutAttributeService : ICheckoutAttributeService
    {
        private readonly IRepository<CheckoutAttribute> _checkoutAttributeRepository;

        public CheckoutAttributeService(IRepository<CheckoutAttribute> checkoutAttributeRepository)
        {
            _checkoutAttributeRepository = checkoutAttributeRepository;
        }

        //one store, and the stand-in's checkout attributes are never tied to shippable products
        public virtual IList<CheckoutAttribute> GetAllCheckoutAttributes(int storeId = 0, bool excludeShippableAttributes = false)
        {
            return _checkoutAttributeRepository.Table.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Id).ToList();
        }
    }
}
