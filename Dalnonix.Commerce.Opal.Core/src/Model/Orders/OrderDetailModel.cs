/*
 * The full record of one order as order_detail returns it: header and totals, and per order form its
 * shipments, line items, payments, discounts and coupons. The flat lists repeat those of every form.
 */
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;

namespace Dalnonix.Commerce.Opal.Core.Model.Orders;

public class OrderDetailModel
{
    public int OrderGroupId { get; set; }

    public string OrderNumber { get; set; } = string.Empty;

    public string? Status { get; set; }

    public DateTime Created { get; set; }

    public DateTime Modified { get; set; }

    /// <summary>
    /// ExpirationDate is the only nullable date here, so Created and Modified read as
    /// DateTime.MinValue when the filler never sets them, rather than as missing.
    /// </summary>
    public DateTime? ExpirationDate { get; set; }

    public string Currency { get; set; } = string.Empty;

    public string Market { get; set; } = string.Empty;

    /// <summary>
    /// CustomerId defaults to Guid.Empty when not assigned, while CustomerName and CustomerEmail
    /// stay null, so an unset customer shows differently in each field.
    /// </summary>
    public Guid CustomerId { get; set; }

    public string? CustomerName { get; set; }

    public string? CustomerEmail { get; set; }

    public string? SiteId { get; set; }

    public string AddressUrl { get; set; } = string.Empty;

    /// <summary>
    /// None of the totals is worked out in this class; each holds whatever was assigned, so keeping
    /// OrderTotal in step with its parts is the filler's job.
    /// </summary>
    public decimal TotalExcludingShippingAndTax { get; set; }

    public decimal TaxTotal { get; set; }

    public decimal ShippingTotal { get; set; }

    public decimal HandlingTotal { get; set; }

    public decimal OrderTotal { get; set; }

    /// <summary>
    /// Every list starts as an empty list rather than null, so an order with no forms, items,
    /// shipments, payments or discounts serializes as [] and can be enumerated without a null
    /// check.
    /// </summary>
    public List<OrderFormModel> OrderForms { get; set; } = [];

    public List<OrderLineItemModel> LineItems { get; set; } = [];

    public List<ShipmentModel> Shipments { get; set; } = [];

    public List<PaymentModel> Payments { get; set; } = [];

    public List<OrderDiscountModel> Discounts { get; set; } = [];
}

public class OrderFormModel
{
    public int OrderFormId { get; set; }

    public string Name { get; set; } = string.Empty;

    public decimal ItemsTotal { get; set; }

    public decimal ShippingTotal { get; set; }

    public decimal HandlingTotal { get; set; }

    public decimal Total { get; set; }

    /// <summary>
    /// Authorized and captured payment totals are kept apart from Total, so a form can show how
    /// much was only authorised against how much was actually taken.
    /// </summary>
    public decimal AuthorizedPaymentTotal { get; set; }

    public decimal CapturedPaymentTotal { get; set; }

    public List<ShipmentModel> Shipments { get; set; } = [];

    public List<PaymentModel> Payments { get; set; } = [];

    public List<OrderDiscountModel> Discounts { get; set; } = [];

    public List<OrderCouponModel> Coupons { get; set; } = [];

    public List<OrderLineItemModel> LineItems { get; set; } = [];
}

public class ShipmentModel
{
    public int ShipmentId { get; set; }

    public string? Status { get; set; }

    /// <summary>
    /// StatusId sits beside the Status text and neither is derived from the other here, so both
    /// must be set when a shipment is mapped.
    /// </summary>
    public int StatusId { get; set; }

    public string? TrackingNumber { get; set; }

    public Guid ShippingMethodId { get; set; }

    public string? ShippingMethodName { get; set; }

    /// <summary>
    /// ShippingAddress and ShippingAddressName are plain text, while ShippingAddressDetails is the
    /// structured copy and may be null even when the text is present.
    /// </summary>
    public string? ShippingAddress { get; set; }

    public string? ShippingAddressName { get; set; }

    public OrderAddressModel? ShippingAddressDetails { get; set; }

    public int? PickListId { get; set; }

    public string? WarehouseCode { get; set; }

    public List<OrderLineItemModel> LineItems { get; set; } = [];

    public decimal ItemsTotal { get; set; }

    public decimal ShippingCost { get; set; }

    public decimal ShippingTax { get; set; }

    public decimal ShipmentTotal { get; set; }
}

public class OrderLineItemModel
{
    public int LineItemId { get; set; }

    public string Code { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    /// <summary>
    /// Quantities are decimal, so fractional amounts pass through unchanged.
    /// </summary>
    public decimal Quantity { get; set; }

    public decimal PlacedPrice { get; set; }

    public decimal DiscountTotal { get; set; }

    public decimal ItemTotal { get; set; }

    /// <summary>
    /// ReturnQuantity and ReturnableQuantity are stored as given; nothing here subtracts one from
    /// the other or from Quantity.
    /// </summary>
    public decimal ReturnQuantity { get; set; }

    public decimal ReturnableQuantity { get; set; }

    public string InventoryTrackingStatus { get; set; } = string.Empty;

    public bool IsInventoryAllocated { get; set; }

    public bool IsGift { get; set; }

    public bool IsEntryAvailable { get; set; }

    public string? ThumbnailUrl { get; set; }

    public List<string> SelectedOptions { get; set; } = [];

    /// <summary>
    /// Nullable, so consumers must handle a line item that carries no manual discount.
    /// </summary>
    public ManualDiscountModel? ManualDiscount { get; set; }
}

/// <summary>A discount an operator set by hand on a line item, as a percentage or a value per unit.</summary>
public class ManualDiscountModel
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    public string DiscountType { get; set; } = string.Empty;

    public decimal DiscountValue { get; set; }

    public decimal SavedAmount { get; set; }
}

/// <summary>
/// Every value is copied once, when the constructor runs; later changes to the source address are
/// not seen, and passing null throws at construction because each initializer reads from it.
/// </summary>
public class OrderAddressModel(IOrderAddress address)
{
    /// <summary>
    /// Get-only, so after construction these values cannot be changed.
    /// </summary>
    public string? Id { get; } = address.Id;

    public string? FirstName { get; } = address.FirstName;

    public string? LastName { get; } = address.LastName;

    public string? Line1 { get; } = address.Line1;

    public string? City { get; } = address.City;

    public string? PostalCode { get; } = address.PostalCode;

    public string? CountryCode { get; } = address.CountryCode;

    public string? Email { get; } = address.Email;
}

/// <summary>A promotion applied to an order form.</summary>
public class OrderDiscountModel(PromotionInformation promotion)
{
    public string? Name { get; } = promotion.Name;

    public string? Description { get; } = promotion.Description;

    public string? CouponCode { get; } = promotion.CouponCode;

    public decimal SavedAmount { get; } = promotion.SavedAmount;
}

public class OrderCouponModel
{
    public string Code { get; set; } = string.Empty;

    public bool Applied { get; set; }
}

public class PaymentModel
{
    public int PaymentId { get; set; }

    public Guid PaymentMethodId { get; set; }

    public string PaymentMethodName { get; set; } = string.Empty;

    public string PaymentType { get; set; } = string.Empty;

    public string TransactionId { get; set; } = string.Empty;

    public string ProviderTransactionId { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public string TransactionType { get; set; } = string.Empty;

    public string AuthorizationCode { get; set; } = string.Empty;

    /// <summary>
    /// Reuses OrderAddressModel, so the billing address is a copy taken when the model is built.
    /// </summary>
    public OrderAddressModel? BillingAddress { get; set; }

    public string CustomerName { get; set; } = string.Empty;

    public string ImplementationClass { get; set; } = string.Empty;

    public string ValidationCode { get; set; } = string.Empty;
}
