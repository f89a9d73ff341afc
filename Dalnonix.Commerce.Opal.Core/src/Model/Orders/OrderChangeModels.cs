/*
 * Requests and results of the order changes: cancelling an order, holding or resuming it, and moving
 * its shipments. RequestedBy is set by the confirming callback from the signed-in caller, never by the
 * assistant, so it is left out of the parameters the assistant sees.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Dalnonix.Commerce.Opal.Core.Model.Orders;

[Description("Request to cancel an order.")]
public class OrderCancelModel
{
    [Description("Required. The order number of the order to cancel (e.g. 'PO-2024-001').")]
    [Required]
    public string OrderNumber { get; set; } = string.Empty;

    [Description("Optional. Why the order is cancelled; recorded in the order's audit trail.")]
    public string? Reason { get; set; }

    [JsonIgnore]
    public string? RequestedBy { get; set; }
}

[Description("Request to hold or resume an order.")]
public class OrderStatusUpdateModel
{
    [Description("Required. The order number (e.g. 'PO-2024-001').")]
    [Required]
    public string OrderNumber { get; set; } = string.Empty;

    [Description("Required. 'OnHold' to hold; 'InProgress' or 'PartiallyShipped' (the pre-hold status) to resume.")]
    [Required]
    public string NewStatus { get; set; } = string.Empty;

    [Description("Optional. A note recorded in the order's audit trail.")]
    public string? Note { get; set; }

    [JsonIgnore]
    public string? RequestedBy { get; set; }
}

[Description("Request to move shipments of an order to a new status.")]
public class ShipmentStatusUpdateModel
{
    [Description("Required. The parent order's order number (e.g. 'PO-2024-001').")]
    [Required]
    public string OrderNumber { get; set; } = string.Empty;

    [Description("Optional. Comma-separated shipment ids from order_detail, e.g. '12,13'; omit to update every shipment of the order.")]
    public string? ShipmentIds { get; set; }

    [Description("Required. 'Released', 'Packing', 'Shipped' or 'Cancelled'.")]
    [Required]
    public string NewStatus { get; set; } = string.Empty;

    [JsonIgnore]
    public string? RequestedBy { get; set; }
}

/// <summary>The outcome of an order-level change.</summary>
public class OrderActionResult
{
    public bool Success { get; set; }

    public int OrderGroupId { get; set; }

    public string? OrderNumber { get; set; }

    public string? PreviousStatus { get; set; }

    public string? NewStatus { get; set; }

    public string? Message { get; set; }

    public string? AddressUrl { get; set; }
}

/// <summary>The outcome of a shipment update: one outcome per shipment, and the order's status when it followed.</summary>
public class ShipmentActionResult
{
    public bool Success { get; set; }

    public string? OrderNumber { get; set; }

    public int? ShipmentId { get; set; }

    public string? PreviousStatus { get; set; }

    public string? NewStatus { get; set; }

    public List<ShipmentUpdateOutcome> Shipments { get; set; } = [];

    public bool OrderAutoCompleted { get; set; }

    public string? OrderPreviousStatus { get; set; }

    public string? OrderNewStatus { get; set; }

    public string? Message { get; set; }
}

public class ShipmentUpdateOutcome
{
    public int ShipmentId { get; set; }

    public string? PreviousStatus { get; set; }

    public string? NewStatus { get; set; }

    public bool Applied { get; set; }

    public string? Message { get; set; }
}
