/*
 * A link into Order Management for one order. ReturnUrl is null when no link could be made, and
 * Message then says why; the order-detail link travels in ReturnUrl too.
 */
namespace Dalnonix.Commerce.Opal.Core.Model.Orders;

public class OrderManagementLinkModel
{
    public int OrderGroupId { get; set; }

    public string OrderNumber { get; set; } = string.Empty;

    public string? ReturnUrl { get; set; }

    public string? Message { get; set; }
}
