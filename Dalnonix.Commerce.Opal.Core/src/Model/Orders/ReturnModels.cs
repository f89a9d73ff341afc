/*
 * The return workflow's shapes: what a completed order still has to return, the request to start a
 * return for some of it, and the outcome. A line item's null Quantity means all that is left of it.
 */
namespace Dalnonix.Commerce.Opal.Core.Model.Orders;

public class ReturnInitModel
{
    public string OrderNumber { get; set; } = string.Empty;

    public string? ReturnReason { get; set; }

    public List<ReturnLineItemModel>? LineItems { get; set; }

    public string? RequestedBy { get; set; }
}

public class ReturnLineItemModel
{
    public string LineItemCode { get; set; } = string.Empty;

    public decimal? Quantity { get; set; }
}

public class ReturnInitResult
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    public int SourceOrderId { get; set; }

    public string? AddressUrl { get; set; }

    public int ReturnOrderId { get; set; }

    public string? Status { get; set; }

    public string? Reason { get; set; }

    public List<ReturnLineItemModel> ReturnedItems { get; set; } = [];
}

public class ReturnableItemsResult
{
    public bool Success { get; set; }

    public string? OrderNumber { get; set; }

    public string? Message { get; set; }

    public int SourceOrderId { get; set; }

    public List<ReturnableItemModel> Items { get; set; } = [];

    public IReadOnlyList<string> ReturnReasons { get; set; } = [];
}

/// <summary>One code of an order with how much of it was ordered, returned and can still be returned.</summary>
public class ReturnableItemModel
{
    public string LineItemCode { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public decimal OrderedQuantity { get; set; }

    public decimal ReturnedQuantity { get; set; }

    public decimal ReturnableQuantity { get; set; }
}
