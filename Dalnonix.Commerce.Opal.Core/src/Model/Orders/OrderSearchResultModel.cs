/*
 * One page of an order search: the order summaries of the page, the total number of matches and the
 * paging facts order_filter's description teaches the assistant to read.
 */
namespace Dalnonix.Commerce.Opal.Core.Model.Orders;

public class OrderSearchResultModel
{
    public List<OrderSummaryModel> Orders { get; set; } = [];

    public int TotalCount { get; set; }

    public int ReturnedCount { get; set; }

    public int StartIndex { get; set; }

    public int PageSize { get; set; }

    public bool HasMore { get; set; }

    public int? NextStartIndex { get; set; }

    /// <summary>More remain when the page ends before the total; the next page then starts right after it.</summary>
    public static OrderSearchResultModel Create(List<OrderSummaryModel> orders, int totalCount, int startIndex, int pageSize)
    {
        var hasMore = startIndex + orders.Count < totalCount;
        return new OrderSearchResultModel
        {
            Orders = orders,
            TotalCount = totalCount,
            ReturnedCount = orders.Count,
            StartIndex = startIndex,
            PageSize = pageSize,
            HasMore = hasMore,
            NextStartIndex = hasMore ? startIndex + orders.Count : null,
        };
    }
}

/// <summary>A lightweight order summary, one per order in a search page.</summary>
public class OrderSummaryModel
{
    public int OrderGroupId { get; set; }

    public string OrderNumber { get; set; } = string.Empty;

    public string? Status { get; set; }

    public DateTime Created { get; set; }

    public string Currency { get; set; } = string.Empty;

    public decimal Total { get; set; }

    public string MarketId { get; set; } = string.Empty;

    public string? CustomerName { get; set; }

    public string? CustomerEmail { get; set; }

    public string AddressUrl { get; set; } = string.Empty;
}
