/*
 * The assistant's order search request: paging and the optional filters that order_filter passes to
 * the order service. Every filter is optional; dates are yyyy-MM-dd.
 */
using System.ComponentModel;

namespace Dalnonix.Commerce.Opal.Core.Model.Orders;

/// <summary>
/// The Description texts are what the assistant is given for each parameter, so rewording one
/// changes how the assistant fills the search.
/// </summary>
[Description("Optional filters and paging for an order search.")]
public class OrderFilterModel
{
    /// <summary>
    /// Nullable ints, so an omitted value arrives as null rather than 0 and the consumer chooses
    /// the default.
    /// </summary>
    [Description("Optional. Zero-based index of the first order to return; use the previous response's 'nextStartIndex' to page.")]
    public int? StartIndex { get; set; }

    [Description("Optional. How many orders to return in one page.")]
    public int? MaxResults { get; set; }

    [Description("Optional. Order status, e.g. 'InProgress', 'OnHold', 'PartiallyShipped', 'Completed', 'Cancelled'.")]
    public string? Status { get; set; }

    [Description("Optional. Market id, e.g. 'US'.")]
    public string? MarketId { get; set; }

    /// <summary>
    /// Dates arrive as strings, not DateTime, so the yyyy-MM-dd text is parsed wherever the filter
    /// is used, not here.
    /// </summary>
    [Description("Optional. Orders created on or after this date (yyyy-MM-dd).")]
    public string? StartDate { get; set; }

    [Description("Optional. Orders created on or before this date (yyyy-MM-dd).")]
    public string? EndDate { get; set; }

    [Description("Optional. Site id the order was placed on.")]
    public string? SiteId { get; set; }

    /// <summary>
    /// A string, not a Guid, so this model does not reject malformed ids.
    /// </summary>
    [Description("Optional. Customer id (a GUID).")]
    public string? CustomerId { get; set; }

    [Description("Optional. Order number, or part of it, e.g. 'PO-2024-001'.")]
    public string? OrderNumber { get; set; }

    [Description("Optional. Customer name, or part of it.")]
    public string? CustomerName { get; set; }

    [Description("Optional. Customer email, or part of it.")]
    public string? Email { get; set; }
}
