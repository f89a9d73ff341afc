/*
 * Stand-in for the host's order data (Mediachase.Commerce.Orders): the order and shipment statuses (one
 * instance each), and the in-memory purchase order with its forms, shipments, line items, payments,
 * addresses and notes. Copy() gives an independent copy, so a loaded order changes the stored one only
 * when it is saved.
 */
using System.Collections;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;
using Mediachase.Commerce.Inventory;

namespace Mediachase.Commerce.Orders;

/// <summary>An order status; there is one instance per status, so statuses compare by reference.</summary>
public sealed class OrderStatus
{
    public static readonly OrderStatus AwaitingExchange = new("AwaitingExchange");
    public static readonly OrderStatus Cancelled = new("Cancelled");
    public static readonly OrderStatus Completed = new("Completed");
    public static readonly OrderStatus InProgress = new("InProgress");
    public static readonly OrderStatus OnHold = new("OnHold");
    public static readonly OrderStatus PartiallyShipped = new("PartiallyShipped");

    private static readonly OrderStatus[] All = [AwaitingExchange, Cancelled, Completed, InProgress, OnHold, PartiallyShipped];

    private OrderStatus(string name) => Name = name;

    public string Name { get; }

    public static bool TryParse(string name, out OrderStatus status)
    {
        status = All.FirstOrDefault(s => string.Equals(s.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))!;
        return status is not null;
    }
}

/// <summary>A shipment status; there is one instance per status, so statuses compare by reference.</summary>
public sealed class OrderShipmentStatus
{
    public static readonly OrderShipmentStatus AwaitingInventory = new(1, "AwaitingInventory");
    public static readonly OrderShipmentStatus Cancelled = new(2, "Cancelled");
    public static readonly OrderShipmentStatus InventoryAssigned = new(3, "InventoryAssigned");
    public static readonly OrderShipmentStatus Packing = new(4, "Packing");
    public static readonly OrderShipmentStatus Released = new(5, "Released");
    public static readonly OrderShipmentStatus Shipped = new(6, "Shipped");

    private OrderShipmentStatus(int id, string name) => (Id, Name) = (id, name);

    public int Id { get; }

    public string Name { get; }

    public static IEnumerable<OrderShipmentStatus> RegisteredStatuses { get; } =
        [AwaitingInventory, Cancelled, InventoryAssigned, Packing, Released, Shipped];
}

/// <summary>
/// Only CreditCard is defined in this stub, while the Commerce PaymentType enum defines further
/// kinds of payment.
/// </summary>
public enum PaymentType
{
    CreditCard
}

public class PurchaseOrder : IPurchaseOrder
{
    public OrderReference? OrderLink { get; set; }
    public string OrderNumber { get; set; } = "";
    public OrderStatus? OrderStatus { get; set; }
    public int ParentOrderGroupId { get; set; }
    public Guid CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public Hashtable Properties { get; set; } = [];
    public ICollection<IOrderNote> Notes { get; set; } = new List<IOrderNote>();
    public ICollection<IOrderForm> Forms { get; set; } = new List<IOrderForm>();
    public ICollection<IReturnOrderForm> ReturnForms { get; set; } = new List<IReturnOrderForm>();
    public Currency Currency { get; set; }
    public MarketId MarketId { get; set; }
    public bool PricesIncludeTax { get; set; }
    public DateTime Created { get; set; }
    public DateTime? Modified { get; set; }
    public DateTime ExpirationDate { get; set; }

    public PurchaseOrder Copy()
    {
        var copy = (PurchaseOrder)MemberwiseClone();
        copy.Properties = (Hashtable)Properties.Clone();
        copy.Notes = Notes.Cast<OrderNote>().Select(n => (IOrderNote)n.Copy()).ToList();
        copy.Forms = Forms.Cast<OrderForm>().Select(f => (IOrderForm)f.Copy()).ToList();
        copy.ReturnForms = ReturnForms.Cast<ReturnOrderForm>().Select(f => (IReturnOrderForm)f.Copy()).ToList();
        return copy;
    }
}

public class OrderForm : IOrderForm
{
    public int OrderFormId { get; set; }
    public string Name { get; set; } = "";
    public decimal HandlingTotal { get; set; }
    public ICollection<IShipment> Shipments { get; set; } = new List<IShipment>();
    public ICollection<IPayment> Payments { get; set; } = new List<IPayment>();
    public IList<PromotionInformation> Promotions { get; set; } = new List<PromotionInformation>();
    public ICollection<string> CouponCodes { get; set; } = new List<string>();

    /// <summary>Processed authorizations.</summary>
    public decimal AuthorizedPaymentTotal => ProcessedTotal("Authorization");

    /// <summary>Processed captures and sales.</summary>
    public decimal CapturedPaymentTotal => ProcessedTotal("Capture") + ProcessedTotal("Sale");

    public OrderForm Copy()
    {
        var copy = (OrderForm)MemberwiseClone();
        copy.Shipments = Shipments.Cast<Shipment>().Select(s => (IShipment)s.Copy()).ToList();
        copy.Payments = [.. Payments];
        copy.Promotions = [.. Promotions];
        copy.CouponCodes = [.. CouponCodes];
        return copy;
    }

    /// <summary>
    /// Only payments whose Status is exactly "Processed" count, compared case-sensitively. These
    /// totals are summed on each read in this stub, whereas the Commerce order form keeps its
    /// authorized and captured totals as settable stored values.
    /// </summary>
    private decimal ProcessedTotal(string transactionType) =>
        Payments.Where(p => p.TransactionType == transactionType && p.Status == "Processed").Sum(p => p.Amount);
}

public class ReturnOrderForm : OrderForm, IReturnOrderForm
{
    public string? ReturnComment { get; set; }
    public ReturnFormStatus Status { get; set; }

    public new ReturnOrderForm Copy() => (ReturnOrderForm)base.Copy();
}

public class Shipment : IShipment, IShipmentInventory
{
    public int ShipmentId { get; set; }
    public OrderShipmentStatus? OrderShipmentStatus { get; set; }
    public ICollection<ILineItem> LineItems { get; set; } = new List<ILineItem>();
    public string? ShippingMethodName { get; set; }
    public Guid ShippingMethodId { get; set; }
    public IOrderAddress? ShippingAddress { get; set; }
    public string? WarehouseCode { get; set; }
    public string? ShipmentTrackingNumber { get; set; }
    public int? PickListId { get; set; }

    /// <summary>Inventory operation keys by line item id.</summary>
    public Dictionary<int, List<string>> OperationKeys { get; set; } = [];

    public IEnumerable<string> GetOperationKeys(ILineItem lineItem) =>
        OperationKeys.TryGetValue(lineItem.LineItemId, out var keys) ? keys : [];

    public Shipment Copy()
    {
        var copy = (Shipment)MemberwiseClone();
        copy.LineItems = LineItems.Cast<LineItem>().Select(l => (ILineItem)l.Copy()).ToList();
        copy.OperationKeys = OperationKeys.ToDictionary(k => k.Key, k => k.Value.ToList());
        return copy;
    }
}

public class LineItem : ILineItem
{
    public int LineItemId { get; set; }
    public string Code { get; set; } = "";
    public string? DisplayName { get; set; }
    public decimal Quantity { get; set; }
    public decimal PlacedPrice { get; set; }
    public decimal ReturnQuantity { get; set; }
    public InventoryTrackingStatus InventoryTrackingStatus { get; set; }
    public bool IsInventoryAllocated { get; set; }
    public bool IsGift { get; set; }

    /// <summary>The entry-level discount on the whole line.</summary>
    public decimal EntryDiscountAmount { get; set; }

    /// <summary>The option codes of a dynamic package line item; null when it is none.</summary>
    public List<string>? DynamicPackageCodes { get; set; }

    public LineItem Copy()
    {
        var copy = (LineItem)MemberwiseClone();
        copy.DynamicPackageCodes = DynamicPackageCodes?.ToList();
        return copy;
    }
}

public class ReturnLineItem : LineItem, IReturnLineItem
{
    public int? OriginalLineItemId { get; set; }
}

public class Payment : IPayment
{
    public int PaymentId { get; set; }
    public Guid PaymentMethodId { get; set; }
    public string PaymentMethodName { get; set; } = "";
    public PaymentType PaymentType { get; set; }
    public string TransactionID { get; set; } = "";
    public string ProviderTransactionID { get; set; } = "";
    public string Status { get; set; } = "";
    public decimal Amount { get; set; }
    public string TransactionType { get; set; } = "";
    public string AuthorizationCode { get; set; } = "";
    public IOrderAddress? BillingAddress { get; set; }
    public string CustomerName { get; set; } = "";
    public string ImplementationClass { get; set; } = "";
    public string ValidationCode { get; set; } = "";
}

/// <summary>
/// Only a few address fields are kept here; the Commerce order address also carries a second street
/// line, region, country name, organization and phone numbers.
/// </summary>
public class OrderAddress : IOrderAddress
{
    public string Id { get; set; } = "";
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Line1 { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    public string? CountryCode { get; set; }
    public string? Email { get; set; }
}

/// <summary>
/// Only title, detail, type and customer are kept here; the Commerce order note also carries its
/// creation time.
/// </summary>
public class OrderNote : IOrderNote
{
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Type { get; set; } = "";
    public Guid CustomerId { get; set; }

    public OrderNote Copy() => (OrderNote)MemberwiseClone();
}
