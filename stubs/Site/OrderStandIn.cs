/*
 * Sets up the host's order stand-in for the site from the data file's "orders" section: the purchase
 * orders in the in-memory order store and the order services over it, plus the shipping methods, return
 * reasons, customer contacts and tax rates the order code reads.
 */
using System.Collections;
using System.Text.Json;
using EPiServer.Commerce.Catalog;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using Mediachase.Commerce;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.InventoryService.BusinessLogic;
using Mediachase.Commerce.Orders;
using Mediachase.Commerce.Orders.Dto;
using Mediachase.Commerce.Orders.Managers;

namespace Dalnonix.Stubs.Site;

/// <summary>
/// Deserializes the orders section once and pushes its parts into static seed points: tax rates
/// matched without regard to case, the shipping and return-reason managers, and the current
/// customer context. It then builds the OrderStore singleton from the purchase orders and registers
/// the order services as singletons over it. Each seed record converts itself. OrderSeed appends
/// the site id property, which is empty when absent. FormSeed looks up each shipment's method name
/// among the seeded methods, giving null when none matches, and needs the shipment status to name
/// exactly one registered status. Line-item tracking and payment type go through Enum.Parse, which
/// throws on unknown names.
/// </summary>
internal static class OrderStandIn
{
    public static IServiceCollection AddOrderStandIn(this IServiceCollection services, JsonElement orders)
    {
        var seed = orders.Deserialize<OrdersSeed>(HostStandIn.SeedJson)!;
        OrderCalculation.TaxRates = new Dictionary<string, decimal>(seed.TaxRates, StringComparer.OrdinalIgnoreCase);
        var methods = seed.ShippingMethods.Select(m => new ShippingMethodDto.ShippingMethodRow
        {
            ShippingMethodId = m.Id, Name = m.Name, DisplayName = m.DisplayName, BasePrice = m.BasePrice, IsHandoff = m.Handoff
        }).ToList();
        ShippingManager.Seed(methods, seed.HandoffLocations);
        ReturnReasonsManager.Seed(seed.ReturnReasons.Select(r => new ReturnReasonsDto.ReturnReasonDictionaryRow { ReturnReasonText = r }));
        CustomerContext.Current.Seed(seed.Customers.Select(c => new CustomerContact
        {
            PrimaryKeyId = c.Id, FirstName = c.FirstName, LastName = c.LastName, Email = c.Email
        }));

        var store = new OrderStore(seed.PurchaseOrders.Select(o => o.ToOrder(methods)));
        services.AddSingleton(store);
        services.AddSingleton<IOrderRepository, OrderRepository>();
        services.AddSingleton<IOrderSearchAsyncService, OrderSearchService>();
        services.AddSingleton<IPurchaseOrderProcessor, PurchaseOrderProcessor>();
        services.AddSingleton<IShipmentProcessor, ShipmentProcessor>();
        services.AddSingleton<IOrderGroupFactory, OrderGroupFactory>();
        services.AddSingleton<IPurchaseOrderFactory, PurchaseOrderFactory>();
        services.AddSingleton<IReturnOrderService, ReturnOrderService>();
        services.AddSingleton<IOrderFormCalculator, OrderFormCalculator>();
        services.AddSingleton<IShippingCalculator, ShippingCalculator>();
        services.AddSingleton<OperationKeySerializer>();
        services.AddSingleton<ThumbnailUrlResolver>();
        return services;
    }

    private sealed record OrdersSeed(
        Dictionary<string, decimal> TaxRates, List<ShippingMethodSeed> ShippingMethods, List<string> HandoffLocations,
        List<string> ReturnReasons, List<CustomerSeed> Customers, List<OrderSeed> PurchaseOrders);

    private sealed record ShippingMethodSeed(Guid Id, string Name, string DisplayName, decimal BasePrice, bool Handoff);

    private sealed record CustomerSeed(Guid Id, string FirstName, string LastName, string Email);

    private sealed record OrderSeed(
        int Id, string OrderNumber, string Status, Guid CustomerId, string? CustomerName, string? CustomerEmail,
        string Market, string Currency, bool PricesIncludeTax, string? SiteId, DateTime Created, DateTime? Modified,
        DateTime ExpirationDate, List<FormSeed> Forms, int ParentOrderGroupId = 0,
        Dictionary<string, string>? Properties = null, List<OrderNote>? Notes = null)
    {
        public PurchaseOrder ToOrder(List<ShippingMethodDto.ShippingMethodRow> methods)
        {
            OrderStatus.TryParse(Status, out var status);
            var properties = new Hashtable();
            foreach (var (key, value) in (Properties ?? []).Append(new(OrderCalculation.SiteIdProperty, SiteId ?? "")))
            {
                properties[key] = value;
            }

            return new PurchaseOrder
            {
                OrderLink = new OrderReference(Id),
                OrderNumber = OrderNumber,
                OrderStatus = status,
                ParentOrderGroupId = ParentOrderGroupId,
                CustomerId = CustomerId,
                CustomerName = CustomerName,
                CustomerEmail = CustomerEmail,
                MarketId = new MarketId(Market),
                Currency = new Currency(Currency),
                PricesIncludeTax = PricesIncludeTax,
                Created = Created,
                Modified = Modified,
                ExpirationDate = ExpirationDate,
                Properties = properties,
                Notes = [.. Notes ?? []],
                Forms = [.. Forms.Select(f => (IOrderForm)f.ToForm(methods))],
            };
        }
    }

    private sealed record FormSeed(
        int Id, string Name, List<ShipmentSeed> Shipments, List<PaymentSeed> Payments, decimal HandlingTotal = 0,
        List<string>? CouponCodes = null, List<PromotionInformation>? Promotions = null)
    {
        public OrderForm ToForm(List<ShippingMethodDto.ShippingMethodRow> methods) => new()
        {
            OrderFormId = Id,
            Name = Name,
            HandlingTotal = HandlingTotal,
            CouponCodes = CouponCodes ?? [],
            Promotions = Promotions ?? [],
            Payments = [.. Payments.Select(p => (IPayment)p.ToPayment())],
            Shipments = [.. Shipments.Select(s => (IShipment)new Shipment
            {
                ShipmentId = s.Id,
                OrderShipmentStatus = OrderShipmentStatus.RegisteredStatuses.Single(r => r.Name == s.Status),
                ShippingMethodId = s.ShippingMethodId,
                ShippingMethodName = methods.FirstOrDefault(m => m.ShippingMethodId == s.ShippingMethodId)?.Name,
                WarehouseCode = s.Warehouse,
                ShipmentTrackingNumber = s.TrackingNumber,
                PickListId = s.PickListId,
                ShippingAddress = s.Address,
                OperationKeys = s.OperationKeys ?? [],
                LineItems = [.. s.LineItems.Select(l => (ILineItem)new LineItem
                {
                    LineItemId = l.Id,
                    Code = l.Code,
                    DisplayName = l.DisplayName,
                    Quantity = l.Quantity,
                    PlacedPrice = l.PlacedPrice,
                    EntryDiscountAmount = l.Discount,
                    InventoryTrackingStatus = Enum.Parse<InventoryTrackingStatus>(l.Tracking),
                    IsInventoryAllocated = l.Allocated,
                    IsGift = l.Gift,
                    DynamicPackageCodes = l.PackageCodes,
                })],
            })],
        };
    }

    private sealed record ShipmentSeed(
        int Id, string Status, Guid ShippingMethodId, string? Warehouse, OrderAddress? Address, List<LineItemSeed> LineItems,
        string? TrackingNumber = null, int? PickListId = null, Dictionary<int, List<string>>? OperationKeys = null);

    private sealed record LineItemSeed(
        int Id, string Code, string DisplayName, decimal Quantity, decimal PlacedPrice, decimal Discount = 0,
        string Tracking = "Enabled", bool Allocated = false, bool Gift = false,
        List<string>? PackageCodes = null);

    private sealed record PaymentSeed(
        int Id, Guid MethodId, string MethodName, string Type, string TransactionId, string ProviderTransactionId,
        string Status, decimal Amount, string TransactionType, string AuthorizationCode, OrderAddress? BillingAddress,
        string CustomerName, string ImplementationClass, string ValidationCode)
    {
        public Payment ToPayment() => new()
        {
            PaymentId = Id, PaymentMethodId = MethodId, PaymentMethodName = MethodName, PaymentType = Enum.Parse<PaymentType>(Type),
            TransactionID = TransactionId, ProviderTransactionID = ProviderTransactionId, Status = Status, Amount = Amount,
            TransactionType = TransactionType, AuthorizationCode = AuthorizationCode, BillingAddress = BillingAddress,
            CustomerName = CustomerName, ImplementationClass = ImplementationClass, ValidationCode = ValidationCode,
        };
    }
}
