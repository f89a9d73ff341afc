/*
 * Stand-in for the host's order services (implementations in EPiServer.Commerce.Order.Internal): an
 * in-memory order store with the repository and search over it, the purchase-order and shipment
 * processors, the factories, the return-order service and the calculators. Totals are computed from the
 * order's lines, the shipping methods' base prices and a tax rate per market.
 */
using Mediachase.Commerce;
using Mediachase.Commerce.Orders;
using Mediachase.Commerce.Orders.Managers;

namespace EPiServer.Commerce.Order.Internal;

/// <summary>The seeded purchase orders by order group id, and the id sequence for new forms, shipments, lines and notes.</summary>
public sealed class OrderStore
{
    private readonly Dictionary<int, PurchaseOrder> _orders;
    private int _lastId;

    public OrderStore(IEnumerable<PurchaseOrder> orders)
    {
        _orders = orders.ToDictionary(o => o.OrderLink!.OrderGroupId);
        _lastId = _orders.Values.SelectMany(o => o.Forms.Cast<OrderForm>())
            .SelectMany(f => f.Shipments.SelectMany(s => s.LineItems.Select(l => l.LineItemId).Append(s.ShipmentId))
                .Concat(f.Payments.Select(p => p.PaymentId)).Append(f.OrderFormId))
            .Concat(_orders.Keys).DefaultIfEmpty().Max();
    }

    public int NextId() => Interlocked.Increment(ref _lastId);

    public PurchaseOrder? Get(int orderGroupId)
    {
        lock (_orders)
        {
            return _orders.TryGetValue(orderGroupId, out var order) ? order.Copy() : null;
        }
    }

    public List<PurchaseOrder> All()
    {
        lock (_orders)
        {
            return [.. _orders.Values.Select(o => o.Copy())];
        }
    }

    public void Put(PurchaseOrder order)
    {
        lock (_orders)
        {
            _orders[order.OrderLink!.OrderGroupId] = order.Copy();
        }
    }
}

public class OrderRepository(OrderStore store) : IOrderRepository
{
    public T? Load<T>(int orderGroupId) where T : class, IOrderGroup => store.Get(orderGroupId) as T;

    public Task<T?> LoadAsync<T>(int orderGroupId) where T : class, IOrderGroup => Task.FromResult(Load<T>(orderGroupId));

    public Task<OrderReference> SaveAsync(IOrderGroup order)
    {
        var purchaseOrder = (PurchaseOrder)order;
        purchaseOrder.Modified = DateTime.UtcNow;
        store.Put(purchaseOrder);
        return Task.FromResult(purchaseOrder.OrderLink!);
    }
}

/// <summary>Newest orders first; every filter that is set must match.</summary>
public class OrderSearchService(OrderStore store) : IOrderSearchAsyncService
{
    public Task<OrderSearchResults<T>> SearchAsync<T>(string query, OrderSearchFilter filter) where T : class, IOrderGroup
    {
        var (page, total) = Find(query, filter);
        return Task.FromResult(new OrderSearchResults<T>(page.OfType<T>().ToList(), total));
    }

    public Task<OrderFilterResults> FilterAsync<T>(string query, OrderSearchFilter filter) where T : class, IOrderGroup
    {
        var (page, _) = Find(query, filter);
        return Task.FromResult(new OrderFilterResults(page.OfType<T>().Select(o => o.OrderLink!.OrderGroupId).ToList()));
    }

    private (List<PurchaseOrder> Page, int Total) Find(string query, OrderSearchFilter filter)
    {
        var matches = store.All()
            .Where(o => string.IsNullOrWhiteSpace(query) || Contains(o.OrderNumber, query) || Contains(o.CustomerName, query) || Contains(o.CustomerEmail, query))
            .Where(o => filter.Statuses.Count == 0 || filter.Statuses.Contains(o.OrderStatus!))
            .Where(o => filter.MarketIds.Count == 0 || filter.MarketIds.Contains(o.MarketId.Value, StringComparer.OrdinalIgnoreCase))
            .Where(o => filter.CreatedFrom is null || o.Created >= filter.CreatedFrom)
            .Where(o => filter.CreatedTo is null || o.Created <= filter.CreatedTo)
            .Where(o => filter.SiteId is null || string.Equals(o.GetSiteId(), filter.SiteId, StringComparison.OrdinalIgnoreCase))
            .Where(o => filter.CustomerId is null || o.CustomerId == filter.CustomerId)
            .OrderByDescending(o => o.Created)
            .ToList();
        var page = matches.Skip(filter.StartingIndex).Take(filter.RecordsToRetrieve).ToList();
        return (page, filter.ReturnTotalCount ? matches.Count : 0);
    }

    private static bool Contains(string? value, string query) => value?.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) == true;
}

public class PurchaseOrderProcessor : IPurchaseOrderProcessor
{
    /// <summary>Cancels the order and every shipment that has not shipped.</summary>
    public void CancelOrder(IPurchaseOrder purchaseOrder)
    {
        purchaseOrder.OrderStatus = OrderStatus.Cancelled;
        foreach (var shipment in purchaseOrder.Forms.SelectMany(f => f.Shipments).Cast<Shipment>()
                     .Where(s => !OrderShipmentStatus.Shipped.Equals(s.OrderShipmentStatus)))
        {
            shipment.OrderShipmentStatus = OrderShipmentStatus.Cancelled;
        }
    }

    public void HoldOrder(IPurchaseOrder purchaseOrder) => purchaseOrder.OrderStatus = OrderStatus.OnHold;

    public void ReleaseOrder(IPurchaseOrder purchaseOrder) => purchaseOrder.OrderStatus = OrderStatus.InProgress;
}

public class ShipmentProcessor : IShipmentProcessor
{
    public void ReleaseShipment(IPurchaseOrder purchaseOrder, IEnumerable<IShipment> shipments) =>
        Set(shipments, OrderShipmentStatus.Released);

    public void AddShipmentToPicklist(IPurchaseOrder purchaseOrder, IShipment shipment, int pickListId)
    {
        ((Shipment)shipment).PickListId = pickListId;
        Set([shipment], OrderShipmentStatus.Packing);
    }

    public void CompleteShipment(IPurchaseOrder purchaseOrder, IEnumerable<IShipment> shipments) =>
        Set(shipments, OrderShipmentStatus.Shipped);

    public void CancelShipment(IPurchaseOrder purchaseOrder, IShipment shipment) => Set([shipment], OrderShipmentStatus.Cancelled);

    private static void Set(IEnumerable<IShipment> shipments, OrderShipmentStatus status)
    {
        foreach (var shipment in shipments.Cast<Shipment>())
        {
            shipment.OrderShipmentStatus = status;
        }
    }
}

public class OrderGroupFactory : IOrderGroupFactory
{
    /// <summary>
    /// The order group argument is ignored and a plain order note is always returned, whereas the
    /// host's factory creates the note type that fits the given order group; in both, the note is
    /// not yet added to the order's notes.
    /// </summary>
    public IOrderNote CreateOrderNote(IOrderGroup orderGroup) => new OrderNote();
}

public class PurchaseOrderFactory(OrderStore store) : IPurchaseOrderFactory
{
    public IReturnOrderForm CreateReturnOrderForm(IPurchaseOrder purchaseOrder) => new ReturnOrderForm { OrderFormId = store.NextId() };

    public IShipment CreateReturnShipment(IShipment originalShipment) => new Shipment
    {
        ShipmentId = store.NextId(),
        ShipmentTrackingNumber = originalShipment.ShipmentId.ToString(),
    };

    public IReturnLineItem CreateReturnLineItem(ILineItem originalLineItem, decimal returnQuantity, string? reason) => new ReturnLineItem
    {
        LineItemId = store.NextId(),
        OriginalLineItemId = originalLineItem.LineItemId,
        Code = originalLineItem.Code,
        Quantity = returnQuantity,
        ReturnQuantity = returnQuantity,
    };
}

public class ReturnOrderService : IReturnOrderService
{
    /// <summary>A return earns no promotions of its own; they are worked out again when the return is processed.</summary>
    public void InvalidatePromotions(IPurchaseOrder purchaseOrder, IReturnOrderForm returnOrderForm) => returnOrderForm.Promotions.Clear();
}

public class OrderFormCalculator : IOrderFormCalculator
{
    public Money GetSubTotal(IOrderForm orderForm, Currency currency) => new(OrderCalculation.ItemsTotal(orderForm), currency);

    /// <summary>
    /// The market argument is not used in this stub: shipping is each shipment's method base price
    /// summed over the form, whereas the host works out the shipping cost per shipment for the
    /// given market.
    /// </summary>
    public Money GetShippingSubTotal(IOrderForm orderForm, IMarket market, Currency currency) =>
        new(OrderCalculation.ShippingCost(orderForm), currency);

    public Money GetTotal(IOrderForm orderForm, IMarket market, Currency currency) =>
        new(OrderCalculation.Total(orderForm, market.MarketId, market.PricesIncludeTax), currency);
}

public class ShippingCalculator : IShippingCalculator
{
    public ShippingTotals GetShippingTotals(IShipment shipment, IMarket market, Currency currency)
    {
        var shippingCost = OrderCalculation.ShippingCost(shipment);
        return new ShippingTotals(
            new Money(OrderCalculation.ItemsTotal(shipment), currency),
            new Money(shippingCost, currency),
            new Money(OrderCalculation.Tax(shippingCost, market.MarketId, market.PricesIncludeTax), currency));
    }
}

/// <summary>
/// How the stand-in prices an order: a line costs quantity times placed price less its entry discount; a
/// shipment's shipping costs its method's base price; tax is the market's rate on lines and shipping,
/// added on top when prices exclude tax and contained in them when they include it.
/// </summary>
public static class OrderCalculation
{
    public const string SiteIdProperty = "SiteId";

    /// <summary>Tax rate by market id; seeded by the site.</summary>
    public static IReadOnlyDictionary<string, decimal> TaxRates { get; set; } = new Dictionary<string, decimal>();

    public static decimal DiscountedPrice(ILineItem lineItem) =>
        lineItem.Quantity * lineItem.PlacedPrice - lineItem.GetEntryDiscountValue();

    public static decimal ItemsTotal(IShipment shipment) => shipment.LineItems.Sum(DiscountedPrice);

    public static decimal ItemsTotal(IOrderForm form) => form.Shipments.Sum(ItemsTotal);

    public static decimal ShippingCost(IShipment shipment) =>
        ShippingManager.GetShippingMethod(shipment.ShippingMethodId).ShippingMethod.FirstOrDefault()?.BasePrice ?? 0m;

    public static decimal ShippingCost(IOrderForm form) => form.Shipments.Sum(ShippingCost);

    public static decimal Tax(decimal amount, MarketId marketId, bool pricesIncludeTax)
    {
        var rate = TaxRates.GetValueOrDefault(marketId.Value);
        return Math.Round(pricesIncludeTax ? amount - amount / (1 + rate) : amount * rate, 2, MidpointRounding.AwayFromZero);
    }

    public static decimal TaxTotal(IOrderForm form, MarketId marketId, bool pricesIncludeTax) =>
        form.Shipments.Sum(s => Tax(ItemsTotal(s) + ShippingCost(s), marketId, pricesIncludeTax));

    public static decimal Total(IOrderForm form, MarketId marketId, bool pricesIncludeTax) =>
        ItemsTotal(form) + ShippingCost(form) + form.HandlingTotal + (pricesIncludeTax ? 0m : TaxTotal(form, marketId, pricesIncludeTax));
}
