/*
 * Stand-in for the host's order abstractions (EPiServer.Commerce.Order): the order group, purchase order,
 * forms, shipments, line items, payments, addresses and notes as interfaces; the order services the
 * add-on injects (repository, search, processors, factories, calculators, return service); and the
 * extension methods that compute totals and answer the can-do checks from the order's own data.
 */
using System.Collections;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order.Internal;
using Mediachase.Commerce;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.Orders;

namespace EPiServer.Commerce.Order;

public sealed class OrderReference(int orderGroupId)
{
    public int OrderGroupId { get; } = orderGroupId;
}

public interface IOrderGroup
{
    OrderReference? OrderLink { get; }
    Guid CustomerId { get; }
    Hashtable Properties { get; }
    ICollection<IOrderNote> Notes { get; }
    ICollection<IOrderForm> Forms { get; }
    Currency Currency { get; }
    MarketId MarketId { get; }
    bool PricesIncludeTax { get; }
    DateTime Created { get; }
    DateTime? Modified { get; }
}

public interface IPurchaseOrder : IOrderGroup
{
    string OrderNumber { get; }
    OrderStatus? OrderStatus { get; set; }
    ICollection<IReturnOrderForm> ReturnForms { get; }
    DateTime ExpirationDate { get; }
}

public interface IOrderForm
{
    int OrderFormId { get; }
    string Name { get; }
    decimal HandlingTotal { get; }
    decimal AuthorizedPaymentTotal { get; }
    decimal CapturedPaymentTotal { get; }
    ICollection<IShipment> Shipments { get; }
    ICollection<IPayment> Payments { get; }
    IList<PromotionInformation> Promotions { get; }
    ICollection<string> CouponCodes { get; }
}

public enum ReturnFormStatus
{
    New,
    Canceled
}

public interface IReturnOrderForm : IOrderForm
{
    string? ReturnComment { get; set; }
    ReturnFormStatus Status { get; set; }
}

public interface IShipment
{
    int ShipmentId { get; }
    OrderShipmentStatus? OrderShipmentStatus { get; }
    ICollection<ILineItem> LineItems { get; }
    string? ShippingMethodName { get; }
    Guid ShippingMethodId { get; }
    IOrderAddress? ShippingAddress { get; }
    string? WarehouseCode { get; }
    string? ShipmentTrackingNumber { get; }
    int? PickListId { get; }
}

/// <summary>The inventory operations a shipment made for its line items, as serialized operation keys.</summary>
public interface IShipmentInventory
{
    IEnumerable<string> GetOperationKeys(ILineItem lineItem);
}

public interface ILineItem
{
    int LineItemId { get; }
    string Code { get; }
    string? DisplayName { get; }
    decimal Quantity { get; }
    decimal PlacedPrice { get; }
    decimal ReturnQuantity { get; }
    InventoryTrackingStatus InventoryTrackingStatus { get; }
    bool IsInventoryAllocated { get; }
    bool IsGift { get; }
}

public interface IReturnLineItem : ILineItem
{
    int? OriginalLineItemId { get; }
}

public interface IPayment
{
    int PaymentId { get; }
    Guid PaymentMethodId { get; }
    string PaymentMethodName { get; }
    PaymentType PaymentType { get; }
    string TransactionID { get; }
    string ProviderTransactionID { get; }
    string Status { get; }
    decimal Amount { get; }
    string TransactionType { get; }
    string AuthorizationCode { get; }
    IOrderAddress? BillingAddress { get; }
    string CustomerName { get; }
    string ImplementationClass { get; }
    string ValidationCode { get; }
}

public interface IOrderAddress
{
    string Id { get; }
    string? FirstName { get; }
    string? LastName { get; }
    string? Line1 { get; }
    string? City { get; }
    string? PostalCode { get; }
    string? CountryCode { get; }
    string? Email { get; }
}

public interface IOrderNote
{
    string Title { get; set; }
    string Detail { get; set; }
    string Type { get; set; }
    Guid CustomerId { get; set; }
}

public interface IOrderRepository
{
    T? Load<T>(int orderGroupId) where T : class, IOrderGroup;

    Task<T?> LoadAsync<T>(int orderGroupId) where T : class, IOrderGroup;

    Task<OrderReference> SaveAsync(IOrderGroup order);
}

/// <summary>What an order search narrows by and which page it returns.</summary>
public class OrderSearchFilter
{
    public int StartingIndex { get; set; }
    public int RecordsToRetrieve { get; set; }
    public bool ReturnTotalCount { get; set; }
    public IList<OrderStatus> Statuses { get; set; } = [];
    public IList<string> MarketIds { get; set; } = [];
    public DateTime? CreatedFrom { get; set; }
    public DateTime? CreatedTo { get; set; }
    public string? SiteId { get; set; }
    public Guid? CustomerId { get; set; }
}

public class OrderSearchResults<T>(IEnumerable<T> orders, int totalRecords)
{
    public IEnumerable<T> Orders { get; } = orders;
    public int TotalRecords { get; } = totalRecords;
}

public class OrderFilterResults(IEnumerable<int> orderIds)
{
    public IEnumerable<int> OrderIds { get; } = orderIds;
}

/// <summary>Searches orders; the query matches order number, customer name or email (contains, ignoring case).</summary>
public interface IOrderSearchAsyncService
{
    Task<OrderSearchResults<T>> SearchAsync<T>(string query, OrderSearchFilter filter) where T : class, IOrderGroup;

    Task<OrderFilterResults> FilterAsync<T>(string query, OrderSearchFilter filter) where T : class, IOrderGroup;
}

public interface IPurchaseOrderProcessor
{
    void CancelOrder(IPurchaseOrder purchaseOrder);
    void HoldOrder(IPurchaseOrder purchaseOrder);
    void ReleaseOrder(IPurchaseOrder purchaseOrder);
}

public interface IShipmentProcessor
{
    void ReleaseShipment(IPurchaseOrder purchaseOrder, IEnumerable<IShipment> shipments);
    void AddShipmentToPicklist(IPurchaseOrder purchaseOrder, IShipment shipment, int pickListId);
    void CompleteShipment(IPurchaseOrder purchaseOrder, IEnumerable<IShipment> shipments);
    void CancelShipment(IPurchaseOrder purchaseOrder, IShipment shipment);
}

public interface IOrderGroupFactory
{
    IOrderNote CreateOrderNote(IOrderGroup orderGroup);
}

public interface IPurchaseOrderFactory
{
    IReturnOrderForm CreateReturnOrderForm(IPurchaseOrder purchaseOrder);

    /// <summary>A return shipment for an original shipment; its tracking number carries the original shipment id.</summary>
    IShipment CreateReturnShipment(IShipment originalShipment);

    IReturnLineItem CreateReturnLineItem(ILineItem originalLineItem, decimal returnQuantity, string? reason);
}

public interface IReturnOrderService
{
    void InvalidatePromotions(IPurchaseOrder purchaseOrder, IReturnOrderForm returnOrderForm);
}

public interface IOrderFormCalculator
{
    Money GetSubTotal(IOrderForm orderForm, Currency currency);
    Money GetShippingSubTotal(IOrderForm orderForm, IMarket market, Currency currency);
    Money GetTotal(IOrderForm orderForm, IMarket market, Currency currency);
}

public class ShippingTotals(Money itemsTotal, Money shippingCost, Money shippingTax)
{
    public Money ItemsTotal { get; } = itemsTotal;
    public Money ShippingCost { get; } = shippingCost;
    public Money ShippingTax { get; } = shippingTax;
}

public interface IShippingCalculator
{
    ShippingTotals GetShippingTotals(IShipment shipment, IMarket market, Currency currency);
}

/// <summary>Totals of a whole order, summed over its forms by the stand-in's order calculation.</summary>
public static class IOrderGroupExtensions
{
    public static Money GetSubTotal(this IOrderGroup order) => Sum(order, f => OrderCalculation.ItemsTotal(f));

    public static Money GetShippingTotal(this IOrderGroup order) => Sum(order, f => OrderCalculation.ShippingCost(f));

    public static Money GetHandlingTotal(this IOrderGroup order) => Sum(order, f => f.HandlingTotal);

    public static Money GetTaxTotal(this IOrderGroup order) =>
        Sum(order, f => OrderCalculation.TaxTotal(f, order.MarketId, order.PricesIncludeTax));

    public static Money GetTotal(this IOrderGroup order) =>
        Sum(order, f => OrderCalculation.Total(f, order.MarketId, order.PricesIncludeTax));

    /// <summary>The site the order was placed on, kept in the order's properties.</summary>
    public static string? GetSiteId(this IOrderGroup order) => order.Properties[OrderCalculation.SiteIdProperty] as string;

    private static Money Sum(IOrderGroup order, Func<IOrderForm, decimal> amount) =>
        new(order.Forms.Sum(amount), order.Currency);
}

public static class IOrderFormExtensions
{
    public static Money GetSubTotal(this IOrderForm form, Currency currency, IOrderFormCalculator calculator) =>
        calculator.GetSubTotal(form, currency);

    public static Money GetTotal(this IOrderForm form, IMarket market, Currency currency, IOrderFormCalculator calculator) =>
        calculator.GetTotal(form, market, currency);

    /// <summary>The discount an operator set by hand on the line items of one code, if any.</summary>
    public static PromotionInformation? GetManualDiscount(this IOrderForm form, string code) =>
        form.Promotions.FirstOrDefault(p => p.IsManual && string.Equals(p.EntryCode, code, StringComparison.OrdinalIgnoreCase));
}

public static class ILineItemExtensions
{
    /// <summary>The option codes chosen for a dynamic package line item; null when it is no package.</summary>
    public static IEnumerable<string>? GetDynamicPackageInfo(this ILineItem lineItem) =>
        (lineItem as LineItem)?.DynamicPackageCodes;

    public static void SetDynamicPackageInfo(this ILineItem lineItem, IEnumerable<string> codes)
    {
        if (lineItem is LineItem item)
        {
            item.DynamicPackageCodes = [.. codes];
        }
    }

    public static decimal GetEntryDiscountValue(this ILineItem lineItem) => (lineItem as LineItem)?.EntryDiscountAmount ?? 0m;

    public static Money GetDiscountedPrice(this ILineItem lineItem, Currency currency) =>
        new(OrderCalculation.DiscountedPrice(lineItem), currency);
}

/// <summary>The can-do checks and return-form reads on a purchase order.</summary>
public static class IPurchaseOrderExtensions
{
    public static bool CanBeCancelled(this IPurchaseOrder order) =>
        !IsAny(order.OrderStatus, OrderStatus.Completed, OrderStatus.Cancelled, OrderStatus.AwaitingExchange);

    public static bool CanBePutOnHold(this IPurchaseOrder order) =>
        IsAny(order.OrderStatus, OrderStatus.InProgress, OrderStatus.PartiallyShipped);

    public static bool CanCancelShipment(this IPurchaseOrder order, IShipment shipment) =>
        !IsAny(shipment.OrderShipmentStatus, OrderShipmentStatus.Shipped, OrderShipmentStatus.Cancelled);

    /// <summary>A shipment is released from inventory assignment, while its order is being worked on.</summary>
    public static bool CanReleaseShipment(this IPurchaseOrder order, IShipment shipment) =>
        IsWorkedOn(order) && IsAny(shipment.OrderShipmentStatus, OrderShipmentStatus.InventoryAssigned, OrderShipmentStatus.AwaitingInventory);

    /// <summary>A shipment ships once it is packed, while its order is being worked on.</summary>
    public static bool CanCompleteShipment(this IPurchaseOrder order, IShipment shipment) =>
        IsWorkedOn(order) && IsAny(shipment.OrderShipmentStatus, OrderShipmentStatus.Packing);

    /// <summary>Paid when the captured payments cover the order total.</summary>
    public static bool IsPaid(this IPurchaseOrder order) =>
        order.Forms.Sum(f => f.CapturedPaymentTotal) >= order.GetTotal().Amount;

    /// <summary>The return forms that are not cancelled.</summary>
    public static IEnumerable<IReturnOrderForm> GetActiveReturnForms(this IPurchaseOrder order) =>
        order.ReturnForms.Where(r => r.Status != ReturnFormStatus.Canceled);

    private static bool IsWorkedOn(IPurchaseOrder order) =>
        IsAny(order.OrderStatus, OrderStatus.InProgress, OrderStatus.PartiallyShipped);

    private static bool IsAny<T>(T? value, params T[] candidates) where T : class => value is not null && candidates.Contains(value);
}
