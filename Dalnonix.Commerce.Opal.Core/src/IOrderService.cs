/*
 * Declares the asynchronous order operations: searching and reading orders, cancelling, changing
 * order and shipment status, and the return workflow. Reads and returnable-item lookups take an
 * order number, while the two link generators take a numeric order group id instead.
 */
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalnonix.Commerce.Opal.Core;

internal interface IOrderService
{
    Task<OrderSearchResultModel> FilterOrdersAsync(OrderFilterModel filter);

    Task<OrderDetailModel?> GetOrderDetailAsync(string orderNumber);

    Task<OrderActionResult> CancelOrderAsync(OrderCancelModel model);

    Task<OrderActionResult> UpdateOrderStatusAsync(OrderStatusUpdateModel model);

    Task<ShipmentActionResult> UpdateShipmentStatusAsync(ShipmentStatusUpdateModel model);

    /// <summary>
    /// Return reasons and returnable items are read separately from initializing the return itself.
    /// </summary>
    Task<ReturnInitResult> InitializeReturnAsync(ReturnInitModel model);

    Task<IReadOnlyList<string>> GetReturnReasonsAsync();

    Task<ReturnableItemsResult> GetReturnableItemsAsync(string orderNumber);

    Task<OrderManagementLinkModel?> GenerateReturnLinkAsync(int orderGroupId);

    Task<OrderManagementLinkModel?> GenerateOrderDetailLinkAsync(int orderGroupId);
}
