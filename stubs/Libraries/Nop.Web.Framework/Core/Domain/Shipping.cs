// Stand-in for the host's Nop.Core.Domain.Shipping types: written from the plug-ins' callers.
using System;
using Nop.Core;

namespace Nop.Core.Domain.Shipping
{
    public class DeliveryDate : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
        public string TrackingNumber { get; set; }
        public decimal? TotalWeight { get; set; }
        public DateTime? ShippedDateUtc { get; set; }
        public DateTime? DeliveryDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShipmentItem : BaseEntity
    {
        public int ShipmentId { get; set; }
        public int OrderItemId { get; set; }
        public int Quantity { get; set; }
        public int WarehouseId { get; set; }
    }

    public class ShippingMethod : BaseEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class Warehouse : BaseEntity
    {
        public string Name { get; set; }
        public int AddressId { get; set; }
    }
}
