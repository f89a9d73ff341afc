/*
 * Implements the order service of a commerce back office on the platform's order APIs: searching
 * and describing purchase orders, cancelling, holding and resuming them, moving or cancelling
 * shipments, and opening returns. Each write path resolves the order with
 * LoadPurchaseOrderByNumberAsync and runs a chain of checks that each return a failed result with
 * a message. When every check passes it calls a platform processor, adds an attributed note
 * through AddOrderNote and saves once. Hold and resume share a record kept in an order property
 * and a typed note. Returns and returnable-item queries use the same available-quantity
 * arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Applications;
using EPiServer.Commerce.Catalog;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using Mediachase.Commerce;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.InventoryService.BusinessLogic;
using Mediachase.Commerce.Orders;
using Mediachase.Commerce.Orders.Dto;
using Mediachase.Commerce.Orders.Managers;
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using ReferenceConverter = Mediachase.Commerce.Catalog.ReferenceConverter;

namespace Dalnonix.Commerce.Opal.Core.Internal
{
    /// <summary>
    /// Registered as transient, so each resolution builds a fresh instance. The class keeps no
    /// mutable state of its own beyond its injected services; all per-request data lives in locals.
    /// </summary>
    [ServiceConfiguration(typeof(IOrderService), Lifecycle = ServiceInstanceScope.Transient)]
    internal class DefaultOrderService : IOrderService
    {
        /// <summary>
        /// Page size that FilterOrdersAsync uses when the caller gives none or a non-positive
        /// value; MaxAllowedResults caps larger requests, so 250 becomes 100.
        /// </summary>
        private const int DefaultMaxResults = 50;
        private const int MaxAllowedResults = 100;
        /// <summary>
        /// Pick list id handed to AddShipmentToPicklist whenever a shipment is moved to Packing.
        /// </summary>
        private const int DefaultPickListId = 0;
        /// <summary>
        /// One text serves as both the property key and the note type that remember an order's
        /// status before a hold. ReadPreHoldStatus and ClearPreHoldStatus find the record only
        /// because they use the same constants that RecordPreHoldStatus writes.
        /// </summary>
        private const string PreHoldStatusPropertyKey = "OpalPreHoldStatus";
        private const string PreHoldStatusNoteType = "OpalPreHoldStatus";
        /// <summary>
        /// How many out-of-stock codes a release refusal names before it summarises the rest as
        /// "and N more".
        /// </summary>
        private const int ListedOutOfStockCodes = 5;
        /// <summary>
        /// Used only in error text, so it has to be kept in step with IsSupportedTarget by hand.
        /// </summary>
        private const string SupportedShipmentTargetsText = "Released, Packing, Shipped, Cancelled";
        /// <summary>
        /// How many returned codes DescribeReturnedItems names before it summarises the rest as
        /// "and N more".
        /// </summary>
        private const int ListedReturnedCodes = 5;
        /// <summary>
        /// AddOrderNote cuts longer titles to this many characters; the note detail is never
        /// shortened.
        /// </summary>
        private const int MaxNoteTitleLength = 100;

        /// <summary>
        /// Forward shipment path, in order. ApplyShipmentTarget walks this array by index, so a far
        /// target runs every step in between. A shipment that is not on the path (index -1) and is
        /// asked for Shipped is released, then packed, then completed.
        /// </summary>
        private static readonly OrderShipmentStatus[] ProgressionSteps =
        [
            OrderShipmentStatus.Released,
            OrderShipmentStatus.Packing,
            OrderShipmentStatus.Shipped
        ];


        private readonly IOrderSearchAsyncService _orderSearchService;
        private readonly IOrderRepository _orderRepository;
        private readonly IPurchaseOrderProcessor _purchaseOrderProcessor;
        private readonly IShipmentProcessor _shipmentProcessor;
        private readonly IOrderGroupFactory _orderGroupFactory;
        private readonly IPurchaseOrderFactory _purchaseOrderFactory;
        private readonly IReturnOrderService _returnOrderService;
        private readonly IApplicationResolver _applicationResolver;
        private readonly Mediachase.Commerce.Markets.IMarketService _marketService;
        private readonly IInventoryService _inventoryService;
        private readonly OperationKeySerializer _operationKeySerializer;
        private readonly IOrderFormCalculator _orderFormCalculator;
        private readonly IShippingCalculator _shippingCalculator;
        private readonly IContentLoader _contentLoader;
        private readonly ReferenceConverter _referenceConverter;
        private readonly ThumbnailUrlResolver _thumbnailUrlResolver;

        /// <summary>
        /// Name of the current principal, or a fixed fallback when the identity has no name.
        /// ResolveActor uses it when the request names nobody.
        /// </summary>
        private static string User =>
            PrincipalInfo.CurrentPrincipal.Identity?.Name ?? "Opal";

        // Prefers the requesting user's name so the note is attributed to the person rather than the service account.
        private static string ResolveActor(string requestedBy) =>
            string.IsNullOrWhiteSpace(requestedBy) ? User : requestedBy;

        public DefaultOrderService(
            IOrderSearchAsyncService orderSearchService,
            IOrderRepository orderRepository,
            IPurchaseOrderProcessor purchaseOrderProcessor,
            IShipmentProcessor shipmentProcessor,
            IOrderGroupFactory orderGroupFactory,
            IPurchaseOrderFactory purchaseOrderFactory,
            IReturnOrderService returnOrderService,
            IApplicationResolver applicationResolver,
            Mediachase.Commerce.Markets.IMarketService marketService,
            IInventoryService inventoryService,
            OperationKeySerializer operationKeySerializer,
            IOrderFormCalculator orderFormCalculator,
            IShippingCalculator shippingCalculator,
            IContentLoader contentLoader,
            ReferenceConverter referenceConverter,
            ThumbnailUrlResolver thumbnailUrlResolver)
        {
            _orderSearchService = orderSearchService;
            _orderRepository = orderRepository;
            _purchaseOrderProcessor = purchaseOrderProcessor;
            _shipmentProcessor = shipmentProcessor;
            _orderGroupFactory = orderGroupFactory;
            _purchaseOrderFactory = purchaseOrderFactory;
            _returnOrderService = returnOrderService;
            _applicationResolver = applicationResolver;
            _marketService = marketService;
            _inventoryService = inventoryService;
            _operationKeySerializer = operationKeySerializer;
            _orderFormCalculator = orderFormCalculator;
            _shippingCalculator = shippingCalculator;
            _contentLoader = contentLoader;
            _referenceConverter = referenceConverter;
            _thumbnailUrlResolver = thumbnailUrlResolver;
        }

        /// <summary>
        /// Builds a platform search filter from the caller's optional criteria and returns one page
        /// of summaries. Each criterion is applied only when it is present and parses. An
        /// unparseable status, customer id or date is dropped silently rather than rejected, so the
        /// search becomes wider instead of failing.
        /// </summary>
        public async Task<OrderSearchResultModel> FilterOrdersAsync(OrderFilterModel filter)
        {
            // Paging is normalised first so the same values reach both the search and the result
            // model.
            var startIndex = NormalizeStartIndex(filter.StartIndex);
            var pageSize = NormalizeMaxResults(filter.MaxResults);

            // ReturnTotalCount is requested because the page model reports the overall number of
            // matches next to the current page.
            var searchFilter = new OrderSearchFilter
            {
                StartingIndex = startIndex,
                RecordsToRetrieve = pageSize,
                ReturnTotalCount = true,
            };

            // The status is matched by platform name. A value that fails TryParse leaves Statuses
            // unset, so every status is searched.
            if (!string.IsNullOrWhiteSpace(filter.Status) &&
                OrderStatus.TryParse(filter.Status, out var status))
            {
                searchFilter.Statuses = new List<OrderStatus> { status };
            }

            if (!string.IsNullOrWhiteSpace(filter.MarketId))
            {
                searchFilter.MarketIds = new List<string> { filter.MarketId };
            }

            if (TryParseDate(filter.StartDate, isEndDate: false, out var createdFrom))
            {
                searchFilter.CreatedFrom = createdFrom;
            }

            // TryParseDate widens the end date to the last tick of its day, so orders created at
            // any time on that day are included.
            if (TryParseDate(filter.EndDate, isEndDate: true, out var createdTo))
            {
                searchFilter.CreatedTo = createdTo;
            }

            if (!string.IsNullOrWhiteSpace(filter.SiteId))
            {
                searchFilter.SiteId = filter.SiteId;
            }

            if (!string.IsNullOrWhiteSpace(filter.CustomerId) &&
                Guid.TryParse(filter.CustomerId, out var customerId))
            {
                searchFilter.CustomerId = customerId;
            }

            // Only one free-text term is sent. The order number wins over the customer name, which
            // wins over the email, so a request with both a number and an email searches by number
            // alone. With none given the query is an empty string.
            var query = FirstNonEmpty(filter.OrderNumber, filter.CustomerName, filter.Email) ?? string.Empty;

            var result = await _orderSearchService.SearchAsync<IPurchaseOrder>(query, searchFilter)
                .ConfigureAwait(false);

            // Resolved once per page and shared by every summary's link.
            var baseUrl = GetSiteBaseUrl();
            var summaries = result.Orders.Select(order => MapSummary(order, baseUrl)).ToList();

            return OrderSearchResultModel.Create(summaries, result.TotalRecords, startIndex, pageSize);
        }

        /// <summary>
        /// Returns null both when the number is blank and when no order matches it; callers cannot
        /// tell these two cases apart.
        /// </summary>
        public async Task<OrderDetailModel?> GetOrderDetailAsync(string orderNumber)
        {
            var order = await LoadPurchaseOrderByNumberAsync(orderNumber).ConfigureAwait(false);
            return order is null ? null : MapDetail(order);
        }

        /// <summary>
        /// Refusal checks run in a fixed order: missing group id, any Shipped shipment, then the
        /// platform's CanBeCancelled. The order is cancelled, noted and saved only after all of
        /// them pass, so a refused request writes nothing.
        /// </summary>
        public async Task<OrderActionResult> CancelOrderAsync(OrderCancelModel model)
        {
            var order = await LoadPurchaseOrderByNumberAsync(model.OrderNumber).ConfigureAwait(false);
            // Covers a missing order as well as one without a group id. In the missing-order case
            // the null-conditional reads leave OrderNumber and both statuses null.
            if (order?.OrderLink?.OrderGroupId is null)
                return new OrderActionResult { Success = false, OrderNumber = order?.OrderNumber, PreviousStatus = order?.OrderStatus?.Name, NewStatus = order?.OrderStatus?.Name, Message = "Order group ID is missing; cannot cancel." };

            var baseUrl = GetSiteBaseUrl();
            var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;
            var previousStatus = order.OrderStatus;
            var url = string.Empty;

            // A link is built only when a base URL and a positive group id both exist; otherwise
            // AddressUrl stays empty.
            if (!string.IsNullOrEmpty(baseUrl) && orderGroupId > 0)
            {
                url = $"{baseUrl}#/orders/{orderGroupId}?tab=details";
            }

            // One Shipped shipment in any form blocks the whole cancel, and the message names its
            // id.
            var shippedShipment = order.Forms
                .SelectMany(f => f.Shipments)
                .FirstOrDefault(s => s.OrderShipmentStatus == OrderShipmentStatus.Shipped);
            if (shippedShipment is not null)
            {
                return new OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = $"Cannot cancel: shipment {shippedShipment.ShipmentId} is already Shipped.",
                    AddressUrl = url,
                };
            }

            if (!order.CanBeCancelled())
            {
                // For an exchange order the result links to the parent order, where the return
                // that created it can be cancelled.
                var isExchangeOrder = TryGetExchangeParentId(order, out var parentOrderGroupId);
                return new OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = DescribeCancelRefusal(previousStatus?.Name, isExchangeOrder),
                    AddressUrl = isExchangeOrder && !string.IsNullOrEmpty(baseUrl)
                        ? $"{baseUrl}#/orders/{parentOrderGroupId}?tab=details"
                        : url,
                };
            }

            _purchaseOrderProcessor.CancelOrder(order);

            // The note is attributed to the requester when one is named, and a blank reason falls
            // back to a default detail text.
            var actor = ResolveActor(model.RequestedBy);
            var reason = string.IsNullOrWhiteSpace(model.Reason) ? "Order cancelled" : model.Reason!;
            AddOrderNote(order, actor, $"Order cancelled from Opal by {actor}", reason);
            await _orderRepository.SaveAsync(order).ConfigureAwait(false);

            // NewStatus reports the status the processor left on the order; Cancelled is used only
            // when the order reports no status.
            return new OrderActionResult
            {
                Success = true,
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                PreviousStatus = previousStatus?.Name,
                NewStatus = (order.OrderStatus ?? OrderStatus.Cancelled).Name,
                Message = "Order cancelled successfully",
                AddressUrl = url,
            };
        }

        /// <summary>
        /// Detects an exchange order: one whose <see cref="PurchaseOrder.ParentOrderGroupId"/> points at an existing
        /// purchase order. On success returns that parent's order group id.
        /// </summary>
        private bool TryGetExchangeParentId(IPurchaseOrder order, out int parentOrderGroupId)
        {
            // Assigned before any return, so the out value is 0 whenever the method answers false.
            parentOrderGroupId = 0;

            // Only the concrete PurchaseOrder exposes ParentOrderGroupId. Any other
            // implementation, and a zero or negative parent id, counts as not an exchange order.
            if (order is not PurchaseOrder purchaseOrder || purchaseOrder.ParentOrderGroupId <= 0)
                return false;

            // A parent id that no longer loads also counts as not an exchange, so the refusal
            // never links to an order that cannot be opened.
            if (_orderRepository.Load<IPurchaseOrder>(purchaseOrder.ParentOrderGroupId) is null)
                return false;

            parentOrderGroupId = purchaseOrder.ParentOrderGroupId;
            return true;
        }

        /// <summary>
        /// Explains why an order cannot be cancelled.
        /// </summary>
        internal static string DescribeCancelRefusal(string? currentStatus, bool isExchangeOrder)
        {
            // Example: ("Completed", true) gives "Order is already Completed and cannot be
            // cancelled." followed by the exchange advice. A null or blank status gives the
            // generic sentence.
            var statusPhrase = string.IsNullOrWhiteSpace(currentStatus)
                ? "Order is in a state that cannot be cancelled."
                : $"Order is already {currentStatus} and cannot be cancelled.";

            return isExchangeOrder
                ? statusPhrase + " This is an exchange order created from a return on another order, so cancel that return on the original order instead."
                : statusPhrase;
        }

        /// <summary>
        /// Resolves an order number to a single purchase order. The filter search can yield several
        /// candidates, so the ids are loaded in turn, and the first order whose number equals the
        /// request, ignoring case, wins. Only the first ten candidates are examined; if none of
        /// them matches, the result is null.
        /// </summary>
        private async Task<IPurchaseOrder?> LoadPurchaseOrderByNumberAsync(string? orderNumber)
        {
            if (string.IsNullOrWhiteSpace(orderNumber))
            {
                return null;
            }

            // No total count is requested, because only the returned ids matter for a single
            // lookup.
            var searchFilter = new OrderSearchFilter
            {
                StartingIndex = 0,
                RecordsToRetrieve = 10,
                ReturnTotalCount = false,
            };

            var filterResult = await _orderSearchService
                .FilterAsync<IPurchaseOrder>(orderNumber, searchFilter)
                .ConfigureAwait(false);

            foreach (var orderGroupId in filterResult.OrderIds)
            {
                var order = await _orderRepository.LoadAsync<IPurchaseOrder>(orderGroupId).ConfigureAwait(false);
                if (order is not null &&
                    string.Equals(order.OrderNumber, orderNumber, StringComparison.OrdinalIgnoreCase))
                {
                    return order;
                }
            }

            return null;
        }

        /// <summary>
        /// Supports only two moves: a hold (to OnHold) and a resume (to InProgress or
        /// PartiallyShipped). Every refusal reports the unchanged status as both previous and new,
        /// so callers can show it directly. Only a request that passes every check reaches a
        /// processor call, the notes and SaveAsync.
        /// </summary>
        public async Task<OrderActionResult> UpdateOrderStatusAsync(OrderStatusUpdateModel model)
        {
            var order = await LoadPurchaseOrderByNumberAsync(model.OrderNumber).ConfigureAwait(false);
            if (order is null)
            {
                return new OrderActionResult
                {
                    Success = false,
                    OrderNumber = model.OrderNumber,
                    Message = $"Order {model.OrderNumber} was not found.",
                };
            }

            var baseUrl = GetSiteBaseUrl();
            // A missing group id becomes 0, which suppresses the link below.
            var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;
            var previousStatus = order.OrderStatus;
            var url = string.Empty;

            if (!string.IsNullOrEmpty(baseUrl) && orderGroupId > 0)
            {
                url = $"{baseUrl}#/orders/{orderGroupId}?tab=details";
            }

            // Cancelled and Completed are terminal, so they are refused before the requested
            // status is even parsed.
            if (Equals(previousStatus, OrderStatus.Cancelled) ||
                Equals(previousStatus, OrderStatus.Completed))
            {
                return new OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = $"Order is in terminal state {previousStatus?.Name} and cannot change status.",
                    AddressUrl = url,
                };
            }

            // ResolveOrderStatus trims and parses the name; a blank or unknown name gives null and
            // the request is refused here.
            var target = ResolveOrderStatus(model.NewStatus);
            if (target is null)
            {
                return new OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = $"Unknown status '{model.NewStatus}'. Supported statuses: OnHold, InProgress, PartiallyShipped.",
                    AddressUrl = url,
                };
            }

            // From OnHold, only a resume to InProgress or PartiallyShipped is permitted.
            if (Equals(previousStatus, OrderStatus.OnHold) && !IsValidResumeTarget(target))
            {
                return new OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = $"Transition the order status from OnHold to {target?.Name} is not allowed.",
                    AddressUrl = url,
                };
            }

            // Completed is never settable through this tool; the order completes automatically.
            if (target.Equals(OrderStatus.Completed))
            {
                return new OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = $"Cannot transition from {previousStatus?.Name} to Completed: an order cannot be moved to Completed via order_status_update (it completes automatically when all shipments ship).",
                    AddressUrl = url,
                };
            }

            // Any other parsed target, such as Cancelled, ends here; Completed was refused just
            // above with a more specific message.
            if (!IsSupportedOrderTarget(target))
            {
                return new OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = $"Unsupported target status '{model.NewStatus}'. This tool only supports OnHold (hold) and InProgress or PartiallyShipped (resume).",
                    AddressUrl = url,
                };
            }

            // Assigned by exactly one of the two branches below, then used for the note and the
            // result.
            OrderStatus resultStatus;

            if (target.Equals(OrderStatus.OnHold))
            {
                // The platform decides whether a hold is allowed; the message describes the
                // statuses this service expects to be holdable.
                if (!order.CanBePutOnHold())
                {
                    return new OrderActionResult
                    {
                        Success = false,
                        OrderGroupId = orderGroupId,
                        OrderNumber = order.OrderNumber,
                        PreviousStatus = previousStatus?.Name,
                        NewStatus = previousStatus?.Name,
                        Message = $"Cannot place order OnHold from {previousStatus?.Name}: only InProgress or PartiallyShipped orders can be held.",
                        AddressUrl = url,
                    };
                }

                // Record the pre-hold state so Resume returns the order to exactly where it was, not a hardcoded InProgress
                RecordPreHoldStatus(order, previousStatus!, ResolveActor(model.RequestedBy));

                // The pre-hold record is written before the hold call, while previousStatus still
                // holds the status being left. A hold therefore adds two notes: the typed pre-hold
                // note and the final status-change note.
                _purchaseOrderProcessor.HoldOrder(order);
                // Falls back to OnHold only when the order reports no status after the processor
                // call.
                resultStatus = order.OrderStatus ?? OrderStatus.OnHold;
            }
            else
            {
                // A resume target is accepted only from OnHold. A direct switch such as InProgress
                // to PartiallyShipped is refused, because this service never moves between the two
                // active statuses.
                if (!Equals(previousStatus, OrderStatus.OnHold))
                {
                    return new OrderActionResult
                    {
                        Success = false,
                        OrderGroupId = orderGroupId,
                        OrderNumber = order.OrderNumber,
                        PreviousStatus = previousStatus?.Name,
                        NewStatus = previousStatus?.Name,
                        Message = $"Cannot transition from {previousStatus?.Name} to {target.Name}: an order can only be resumed from OnHold.",
                        AddressUrl = url,
                    };
                }
                // Validate requested target vs recorded pre-hold state, resume to exactly where order was before hold (InProgress vs PartiallyShipped)
                var preHold = ReadPreHoldStatus(order);
                // With no record, as for an order held by other means, any resume target passes.
                // With a record, for example a hold from PartiallyShipped, a request for
                // InProgress is refused.
                if (preHold is not null && !preHold.Equals(target))
                {
                    return new OrderActionResult
                    {
                        Success = false,
                        OrderGroupId = orderGroupId,
                        OrderNumber = order.OrderNumber,
                        PreviousStatus = previousStatus?.Name,
                        NewStatus = previousStatus?.Name,
                        Message = $"Cannot resume to {target.Name}: this order was placed OnHold from {preHold.Name}, so it must be resumed to {preHold.Name}.",
                        AddressUrl = url,
                    };
                }

                // ReleaseOrder does the platform's resume work; the status it leaves is then
                // compared with the requested target.
                _purchaseOrderProcessor.ReleaseOrder(order);
                // Enforce the resolved target if the release left the order in a different status
                if (!Equals(order.OrderStatus, target))
                {
                    order.OrderStatus = target;
                }
                // Resume succeeded: clear the recorded pre-hold state
                ClearPreHoldStatus(order);
                // The record is cleared only on a successful resume. Refused attempts return
                // before any save, so the stored record stays for the next attempt.
                resultStatus = order.OrderStatus ?? target;
            }

            var actor = ResolveActor(model.RequestedBy);
            // A note supplied by the caller becomes both the note detail and the result message.
            // Without one, the transition text is used, for example "Order status changed
            // InProgress → OnHold".
            var note = string.IsNullOrWhiteSpace(model.Note)
                ? $"Order status changed {previousStatus?.Name} → {resultStatus.Name}"
                : model.Note!;
            // This note keeps the default Custom type, so ClearPreHoldStatus does not remove it on
            // a later resume.
            AddOrderNote(order, actor, $"Order status changed {previousStatus?.Name} → {resultStatus.Name} from Opal by {actor}", note);
            await _orderRepository.SaveAsync(order).ConfigureAwait(false);

            return new OrderActionResult
            {
                Success = true,
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                PreviousStatus = previousStatus?.Name,
                NewStatus = resultStatus.Name,
                Message = note,
                AddressUrl = url,
            };
        }

        /// <summary>
        /// Records the order's status immediately before it was placed OnHold, in the order property bag and as a note,
        /// so the resume path can return to exactly that status (InProgress vs PartiallyShipped).
        /// </summary>
        private void RecordPreHoldStatus(IOrderGroup order, OrderStatus preHoldStatus, string actor)
        {
            // A null status is stored as InProgress, so the record always holds a name that
            // ResolveOrderStatus can parse.
            var name = preHoldStatus?.Name ?? OrderStatus.InProgress.Name;
            // The property is the primary record. The note written next is the fallback that
            // ReadPreHoldStatus consults when the property is missing, blank or not a string.
            order.Properties[PreHoldStatusPropertyKey] = name;
            AddOrderNote(order, actor, $"Opal pre-hold status recorded by {actor}", name, PreHoldStatusNoteType);
        }

        /// <summary>
        /// Reads the recorded pre-hold status from the order property bag, falling back to the pre-hold note.
        /// Returns null when nothing is recorded.
        /// </summary>
        private static OrderStatus? ReadPreHoldStatus(IOrderGroup order)
        {
            if (order.Properties[PreHoldStatusPropertyKey] is string stored && !string.IsNullOrWhiteSpace(stored))
            {
                return ResolveOrderStatus(stored);
            }

            // When several typed notes exist the last one wins; its Detail carries the status name
            // that RecordPreHoldStatus wrote.
            var note = order.Notes?.LastOrDefault(n =>
                string.Equals(n.Type, PreHoldStatusNoteType, StringComparison.OrdinalIgnoreCase));

            return note is null ? null : ResolveOrderStatus(note.Detail);
        }

        private static void ClearPreHoldStatus(IOrderGroup order)
        {
            order.Properties.Remove(PreHoldStatusPropertyKey);
            // Also remove any pre-hold note so future reads cannot pick up a stale record
            var notes = order.Notes;
            if (notes is null)
            {
                return;
            }

            // Matches are copied with ToList before removal, because removing items from the
            // collection while enumerating it would throw.
            foreach (var note in notes.Where(n =>
                         string.Equals(n.Type, PreHoldStatusNoteType, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                notes.Remove(note);
            }
        }

        /// <summary>
        /// Trims before parsing, so " OnHold " resolves; a blank or unknown name yields null.
        /// </summary>
        private static OrderStatus? ResolveOrderStatus(string? name)
            => string.IsNullOrWhiteSpace(name) || !OrderStatus.TryParse(name.Trim(), out var status)
                ? null
                : status;

        /// <summary>
        /// Allows a hold or either resume target; UpdateOrderStatusAsync refuses every other
        /// status.
        /// </summary>
        private static bool IsSupportedOrderTarget(OrderStatus target)
            => target.Equals(OrderStatus.OnHold) || IsValidResumeTarget(target);

        internal static bool IsValidResumeTarget(OrderStatus target)
            => target.Equals(OrderStatus.InProgress) || target.Equals(OrderStatus.PartiallyShipped);

        /// <summary>
        /// Moves one, several or all shipments of an order to Released, Packing, Shipped or
        /// Cancelled. The target is validated first and the shipments are selected next, and a bad
        /// id stops the request before anything moves. Each selected shipment is then attempted on
        /// its own. The order is resynchronised and saved only when at least one shipment actually
        /// moved.
        /// </summary>
        public async Task<ShipmentActionResult> UpdateShipmentStatusAsync(ShipmentStatusUpdateModel model)
        {
            var order = await LoadPurchaseOrderByNumberAsync(model.OrderNumber).ConfigureAwait(false);
            if (order is null)
            {
                // The id comes straight from the raw request, because there is no order to check
                // it against.
                return new ShipmentActionResult
                {
                    Success = false,
                    OrderNumber = model.OrderNumber,
                    ShipmentId = NamedShipmentId(model),
                    Message = $"Order {model.OrderNumber} was not found.",
                };
            }

            var orderPreviousStatus = order.OrderStatus;
            // Matched by name against every registered shipment status, ignoring case. A
            // registered status other than the four supported targets is still refused here.
            var target = ResolveShipmentStatus(model.NewStatus);
            if (target is null || !IsSupportedTarget(target))
            {
                return new ShipmentActionResult
                {
                    Success = false,
                    OrderNumber = order.OrderNumber,
                    ShipmentId = NamedShipmentId(model),
                    OrderPreviousStatus = orderPreviousStatus?.Name,
                    Message = $"Unknown or unsupported target status '{model.NewStatus}'. Supported statuses: {SupportedShipmentTargetsText}."
                };
            }

            // Select the targeted shipments before moving any of them.
            var selection = SelectTargetShipments(order, model);
            if (selection.Error is not null)
            {
                return new ShipmentActionResult
                {
                    Success = false,
                    OrderNumber = order.OrderNumber,
                    ShipmentId = selection.SingleShipmentId,
                    OrderPreviousStatus = orderPreviousStatus?.Name,
                    Message = selection.Error
                };
            }

            var shipments = selection.Shipments;
            // True only when exactly one distinct id was named; in that case the result also
            // carries that shipment's own previous and new status.
            var isSingle = selection.IsSingleShipmentRequest;

            // Attempt every shipment; applied ones stay applied after SaveAsync
            var outcomes = shipments.Select(shipment => ApplyShipmentTarget(order, shipment, target)).ToList();
            // Zero applied outcomes means nothing changed, so nothing is saved. A single-shipment
            // request returns its own message as it is; otherwise all outcome messages are joined.
            if (outcomes.Where(o => o.Applied).ToList().Count == 0)
            {
                return new ShipmentActionResult
                {
                    Success = false,
                    OrderNumber = order.OrderNumber,
                    ShipmentId = selection.SingleShipmentId,
                    PreviousStatus = isSingle ? outcomes[0].PreviousStatus : null,
                    NewStatus = isSingle ? outcomes[0].NewStatus : null,
                    Shipments = outcomes,
                    OrderPreviousStatus = orderPreviousStatus?.Name,
                    Message = isSingle
                        ? outcomes[0].Message
                        : $"No shipment in order {order.OrderNumber} could be moved to '{target.Name}'. {DescribeOutcomes(outcomes)}"
                };
            }

            // Keep order in line with its shipments and note it.
            var synchronization = SynchronizeOrderStatusWithShipments(order);
            // The order reaches Completed only here, through synchronisation, once every live
            // shipment has shipped.
            var orderAutoCompleted = synchronization.NewStatus is not null &&
                                     synchronization.NewStatus.Equals(OrderStatus.Completed);

            // The summary serves as both the note detail and the result message, for example
            // "Shipment 12 moved Packing → Shipped." followed by the auto-complete sentence when
            // the order completes.
            var summary = BuildShipmentUpdateSummary(order.OrderNumber, target, outcomes, synchronization);
            var actor = ResolveActor(model.RequestedBy);
            AddOrderNote(order, actor, $"Shipment status changed to {target.Name} from Opal by {actor}", summary);

            // Saved once, after synchronisation and the note, so the shipment moves, the order
            // status and the note are persisted together.
            await _orderRepository.SaveAsync(order).ConfigureAwait(false);

            return new ShipmentActionResult
            {
                Success = true,
                OrderNumber = order.OrderNumber,
                ShipmentId = selection.SingleShipmentId,
                PreviousStatus = isSingle ? outcomes[0].PreviousStatus : null,
                NewStatus = isSingle ? outcomes[0].NewStatus : null,
                Shipments = outcomes,
                OrderAutoCompleted = orderAutoCompleted,
                OrderPreviousStatus = orderPreviousStatus?.Name,
                OrderNewStatus = synchronization.NewStatus?.Name,
                Message = summary
            };
        }

        /// <summary> Shipment id named by the request; null when unnamed or when multiple ids. Used for an envelope that can refer
        /// to only one shipment. </summary>
        private static int? NamedShipmentId(ShipmentStatusUpdateModel model)
        {
            // "12" gives 12. "12,13", "12,12" and "abc" give null, because only one parseable
            // entry counts and duplicates are not merged here.
            var ids = SplitShipmentIds(model.ShipmentIds);
            return ids.Count == 1 && int.TryParse(ids[0], out var id) ? id : null;
        }

        /// <summary>
        /// Empty entries and surrounding spaces are dropped, so " 12, ,13 " becomes "12" and "13".
        /// </summary>
        private static IList<string> SplitShipmentIds(string? shipmentIds)
            => string.IsNullOrWhiteSpace(shipmentIds)
                ? new List<string>()
                : shipmentIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        /// <summary>
        /// Selects the shipments the request targets, validating the requested ids. When none are named, returns all of the order's shipments.
        /// </summary>
        internal static ShipmentSelection SelectTargetShipments(IPurchaseOrder order, ShipmentStatusUpdateModel model)
        {
            // Shipments from every form are pooled, so an id matches whichever form holds it.
            var allShipments = order.Forms.SelectMany(f => f.Shipments).ToList();
            var requested = SplitShipmentIds(model.ShipmentIds);
            if (requested.Count == 0)
            {
                return allShipments.Count == 0
                    ? new ShipmentSelection(new List<IShipment>(), null, $"Order {order.OrderNumber} has no shipments to update.")
                    : new ShipmentSelection(allShipments, null, null);
            }
            // Reject non-numeric references such as shipment codes.
            var nonNumeric = requested.Where(e => !int.TryParse(e, out _)).ToList();
            if (nonNumeric.Count > 0)
            {
                return new ShipmentSelection(new List<IShipment>(), null,
                    $"'{string.Join("', '", nonNumeric)}' {(nonNumeric.Count == 1 ? "is not a" : "are not")} shipment identifier{(nonNumeric.Count == 1 ? string.Empty : "s")}. Supply ShipmentIds as comma-separated numbers (e.g. '12,13'), which the 'order_detail' tool returns.");
            }
            // Duplicates collapse, so "12,12" targets shipment 12 once and still counts as a
            // single-shipment request.
            var ids = requested.Select(int.Parse).Distinct().ToList();
            // All unknown ids are reported together and the whole request is rejected. A typo in
            // one id therefore never leaves the other shipments half-updated.
            var unknown = ids.Where(id => allShipments.All(s => s.ShipmentId != id)).ToList();
            if (unknown.Count > 0)
            {
                return new ShipmentSelection(new List<IShipment>(), ids.Count == 1 ? ids[0] : null,
                    $"Shipment{(unknown.Count == 1 ? string.Empty : "s")} {string.Join(", ", unknown)} {(unknown.Count == 1 ? "was" : "were")} not found in order {order.OrderNumber}. Nothing was changed.");
            }

            // The result follows the order's own shipment sequence, not the sequence in which the
            // ids were given.
            return new ShipmentSelection(allShipments.Where(s => ids.Contains(s.ShipmentId)).ToList(), ids.Count == 1 ? ids[0] : null, null);
        }

        /// <summary> Index in forward status progression, or -1 when not on that progression. </summary>
        private static int ProgressionIndexOf(OrderShipmentStatus? status)
        {
            if (status is null) { return -1; }
            // Released is 0, Packing 1 and Shipped 2; every other status, Cancelled included,
            // gives -1.
            for (var i = 0; i < ProgressionSteps.Length; i++)
            {
                if (ProgressionSteps[i].Equals(status)) { return i; }
            }

            return -1;
        }

        /// <summary>
        /// Moves one shipment toward the target and records the result without throwing. The
        /// outcome starts unchanged, with equal previous and new status and Applied false. It is
        /// marked applied only when the shipment's status actually changed.
        /// </summary>
        private ShipmentUpdateOutcome ApplyShipmentTarget(IPurchaseOrder order, IShipment shipment, OrderShipmentStatus target)
        {
            var previousStatus = shipment.OrderShipmentStatus;
            var outcome = new ShipmentUpdateOutcome { ShipmentId = shipment.ShipmentId, PreviousStatus = previousStatus?.Name, NewStatus = previousStatus?.Name };

            // Asking for the current status gives a no-op outcome rather than an error.
            if (previousStatus is not null && previousStatus.Equals(target))
            {
                outcome.Message = $"Shipment {shipment.ShipmentId} is already '{target.Name}'.";
                return outcome;
            }

            // Cancellation skips the progression entirely and depends only on the platform's
            // CanCancelShipment check.
            if (target.Equals(OrderShipmentStatus.Cancelled))
            {
                if (!order.CanCancelShipment(shipment))
                {
                    outcome.Message = $"Shipment {shipment.ShipmentId} is '{previousStatus?.Name ?? "unknown"}' and cannot be cancelled.";
                    return outcome;
                }

                _shipmentProcessor.CancelShipment(order, shipment);
            }
            else
            {
                // Forward targets can advance a shipment through several stages, only safe in progression order.
                var currentIndex = ProgressionIndexOf(previousStatus);
                var targetIndex = ProgressionIndexOf(target);
                // Examples: Released (0) to Shipped (2) runs the Packing and Shipped steps.
                // Shipped (2) to Packing (1) is refused. A shipment at -1 asked for Released runs
                // only the release step.
                if (targetIndex <= currentIndex)
                {
                    // Current is not before target: refuse to move backwards
                    outcome.Message = $"Shipment {shipment.ShipmentId} is '{previousStatus?.Name ?? "unknown"}' and cannot move backwards to '{target.Name}'.";
                    return outcome;
                }

                // Steps run one at a time and stop at the first error. Earlier steps are not
                // undone, so a shipment can stop anywhere between its start and the target.
                for (var i = currentIndex + 1; i <= targetIndex; i++)
                {
                    var error = ApplyProgressionStep(order, shipment, ProgressionSteps[i]);
                    if (error is not null)
                    {
                        var newStatus = shipment.OrderShipmentStatus?.Name;
                        // Applied is decided by comparing status names. If Released to Packing
                        // succeeds and the Shipped step then fails, Applied is true and the
                        // message says the shipment stopped short.
                        var applied = newStatus is not null && !string.Equals(newStatus, outcome.PreviousStatus, StringComparison.Ordinal);

                        outcome.Applied = applied;
                        outcome.NewStatus = newStatus ?? outcome.NewStatus;
                        outcome.Message = applied
                            ? $"Shipment {shipment.ShipmentId} moved {previousStatus?.Name ?? "unknown"} → {newStatus} but stopped short of '{target.Name}': it {error}"
                            : $"Shipment {shipment.ShipmentId} {error}";

                        return outcome;
                    }
                }
            }

            outcome.Applied = true;
            outcome.NewStatus = shipment.OrderShipmentStatus?.Name ?? target.Name;
            outcome.Message = $"Shipment {shipment.ShipmentId} moved {previousStatus?.Name ?? "unknown"} → {outcome.NewStatus}.";
            return outcome;
        }

        /// <summary>
        /// Performs the single processor call that moves a shipment forwards by one step. Returns an error when the step
        /// cannot be applied, otherwise null.
        /// </summary>
        private string? ApplyProgressionStep(IPurchaseOrder order, IShipment shipment, OrderShipmentStatus step)
        {
            // The named checks run first so the caller learns a specific reason. When none of them
            // applies, the platform's CanReleaseShipment still decides.
            if (step.Equals(OrderShipmentStatus.Released))
            {
                // Name the reason a release would be refused before asking the platform.
                var refusal = RefuseShipmentRelease(order, shipment, GatherReleaseChecks(order, shipment));
                if (refusal is not null) { return refusal; }
                if (!order.CanReleaseShipment(shipment))
                {
                    return $"is '{shipment.OrderShipmentStatus?.Name ?? "unknown"}' and cannot be released.";
                }

                _shipmentProcessor.ReleaseShipment(order, new[] { shipment });
            }
            else if (step.Equals(OrderShipmentStatus.Packing))
            {
                // Packing is reached by adding the shipment to a pick list.
                _shipmentProcessor.AddShipmentToPicklist(order, shipment, DefaultPickListId);
            }
            else
            {
                // Any other step is Shipped, reached through CompleteShipment; only values taken
                // from ProgressionSteps arrive here.
                if (!order.CanCompleteShipment(shipment))
                {
                    return $"is '{shipment.OrderShipmentStatus?.Name ?? "unknown"}' and cannot be completed.";
                }

                _shipmentProcessor.CompleteShipment(order, new[] { shipment });
            }

            return null;
        }

        /// <summary>
        /// Facts about an order and shipment that decide which named reason, if any, a release is refused with.
        /// </summary>
        internal readonly record struct ShipmentReleaseChecks(
            bool OrderIsPaid,
            bool UsesHandoffShippingMethod,
            bool ShipsToHandoffLocation,
            IReadOnlyList<string> OutOfStockCodes);

        /// <summary>
        /// Names the reason a shipment cannot be released, or returns null when no named reason applies.
        /// </summary>
        internal static string? RefuseShipmentRelease(IPurchaseOrder order, IShipment shipment, ShipmentReleaseChecks checks)
        {
            // Checks run in a fixed order and only the first failure is reported. A shipment that
            // is both unpaid and out of stock is refused as unpaid. Checks on the shipment itself
            // come before the facts carried in checks.
            if (shipment.LineItems.Count == 0)
            {
                return "has no line items, so it cannot be released.";
            }

            if (string.IsNullOrEmpty(shipment.ShippingMethodName))
            {
                return "has no shipping method, so it cannot be released. Set one on the shipment in Order Management first.";
            }

            if (shipment.ShippingAddress is null)
            {
                return "has no shipping address, so it cannot be released. Set one on the shipment in Order Management first.";
            }

            if (checks.UsesHandoffShippingMethod)
            {
                return $"uses the handoff shipping method '{shipment.ShippingMethodName}', which is collected in store rather than shipped, so it cannot be released.";
            }

            if (checks.ShipsToHandoffLocation)
            {
                return "is addressed to a store handoff location, which is collected rather than shipped, so it cannot be released.";
            }

            if (!checks.OrderIsPaid)
            {
                return $"cannot be released because order {order.OrderNumber} is not fully paid.";
            }

            if (checks.OutOfStockCodes.Count > 0)
            {
                // Example: seven codes list the first five, then "and 2 more"; three codes are all
                // listed.
                var listed = string.Join(", ", checks.OutOfStockCodes.Take(ListedOutOfStockCodes));
                var extra = checks.OutOfStockCodes.Count - Math.Min(checks.OutOfStockCodes.Count, ListedOutOfStockCodes);
                var itemList = extra > 0 ? $"{listed} and {extra} more" : listed;
                return $"cannot be released because there is not enough inventory for {itemList}.";
            }

            return null;
        }

        /// <summary>
        /// Gathers the release checks for a shipment from the order, the shipping manager and the inventory service.
        /// </summary>
        private ShipmentReleaseChecks GatherReleaseChecks(IPurchaseOrder order, IShipment shipment)
        {
            // Each fact is computed once here and passed to RefuseShipmentRelease, which then
            // needs no service calls of its own. The handoff lookups are skipped when the method
            // name or the address id is blank.
            var shippingMethodName = shipment.ShippingMethodName;
            var shippingAddressId = shipment.ShippingAddress?.Id;

            return new ShipmentReleaseChecks(
                OrderIsPaid: order.IsPaid(),
                UsesHandoffShippingMethod: !string.IsNullOrEmpty(shippingMethodName) && ShippingManager.IsHandoffShippingMethod(shippingMethodName),
                ShipsToHandoffLocation: !string.IsNullOrEmpty(shippingAddressId) && ShippingManager.AddressIsHandoffLocation(shippingAddressId),
                OutOfStockCodes: OutOfStockCodesFor(shipment));
        }

        /// <summary>
        /// Codes of the shipment's line items that its warehouse cannot currently cover. A shipment that is already
        /// InventoryAssigned has had its inventory set aside, so the check is skipped.
        /// </summary>
        private IReadOnlyList<string> OutOfStockCodesFor(IShipment shipment)
        {
            // An InventoryAssigned shipment gets no stock recheck, and the empty list lets the
            // release go on.
            if (IsShipmentStatus(shipment, OrderShipmentStatus.InventoryAssigned))
            {
                return Array.Empty<string>();
            }

            // A code found on several line items is reported once, compared ignoring case.
            return shipment.LineItems
                .Where(lineItem => !HasInventoryToRelease(lineItem, shipment))
                .Select(lineItem => lineItem.Code)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Decides whether the shipment's warehouse can cover a line item's quantity. Untracked
        /// items pass and a missing inventory record fails. Otherwise available plus additional
        /// quantity is tried first, and only if that falls short is the shipment's own backorder
        /// claim counted.
        /// </summary>
        private bool HasInventoryToRelease(ILineItem lineItem, IShipment shipment)
        {
            // Items without inventory tracking can always be fulfilled.
            if (lineItem.InventoryTrackingStatus == InventoryTrackingStatus.Disabled)
            {
                return true;
            }

            // Looked up by code in the shipment's own warehouse, so one code can pass in one
            // warehouse and fail in another.
            var record = _inventoryService.Get(lineItem.Code, shipment.WarehouseCode);
            if (record is null)
            {
                return false;
            }

            // Example: quantity 5 with 3 available and 2 additional passes at this step.
            if (lineItem.Quantity <= record.PurchaseAvailableQuantity + record.AdditionalQuantity)
            {
                return true;
            }

            // Otherwise count only the backorder quantity this shipment's own operation keys already claimed.
            if (shipment is not IShipmentInventory inventory)
            {
                return false;
            }

            // Example: quantity 5, 3 available and 0 additional. Confirmation keys that claim 2
            // backordered give 5 − 2 = 3 ≤ 3, so the item passes. Keys of any other request type
            // are ignored.
            var ourBackorderCover = 0m;
            foreach (var operationKey in inventory.GetOperationKeys(lineItem))
            {
                if (_operationKeySerializer.TryDeserialize(operationKey, out var requestType, out var change)
                    && requestType == InventoryRequestType.Confirmation)
                {
                    ourBackorderCover += change.BackorderRequestedChange;
                }
            }

            // Unlike the first test, this comparison leaves AdditionalQuantity out.
            return lineItem.Quantity - ourBackorderCover <= record.PurchaseAvailableQuantity;
        }

        /// <summary>
        /// Derives parent order's status from its live shipments: all Shipped → Completed; some but not all → PartiallyShipped.
        /// Cancelled shipments are ignored. Applies only to orders that are InProgress or PartiallyShipped.
        /// </summary>
        internal static ShipmentSynchronizationResult SynchronizeOrderStatusWithShipments(IPurchaseOrder order)
        {
            // Cancelled shipments are dropped first. An order with one Shipped and one Cancelled
            // shipment counts 1 of 1 and becomes Completed.
            var liveShipments = order.Forms.SelectMany(f => f.Shipments)
                .Where(s => !IsShipmentStatus(s, OrderShipmentStatus.Cancelled))
                .ToList();
            var shippedCount = liveShipments.Count(s => IsShipmentStatus(s, OrderShipmentStatus.Shipped));

            // Orders in any other status are left untouched, but the counts are still returned so
            // the summary can use them.
            if (!Equals(order.OrderStatus, OrderStatus.InProgress) && !Equals(order.OrderStatus, OrderStatus.PartiallyShipped))
            {
                return new ShipmentSynchronizationResult(null, shippedCount, liveShipments.Count);
            }

            // When nothing has shipped yet the order keeps its status, even if that status is
            // PartiallyShipped.
            if (liveShipments.Count == 0 || shippedCount == 0)
            {
                return new ShipmentSynchronizationResult(null, shippedCount, liveShipments.Count);
            }

            // Example: 2 of 3 live shipments shipped gives PartiallyShipped; 3 of 3 gives
            // Completed.
            var desired = shippedCount == liveShipments.Count ? OrderStatus.Completed : OrderStatus.PartiallyShipped;
            if (Equals(order.OrderStatus, desired))
            {
                return new ShipmentSynchronizationResult(null, shippedCount, liveShipments.Count);
            }

            // NewStatus is non-null only when the status actually changed. Callers use it to
            // choose the auto-complete wording and to fill OrderNewStatus.
            order.OrderStatus = desired;
            return new ShipmentSynchronizationResult(desired, shippedCount, liveShipments.Count);
        }

        internal readonly record struct ShipmentSynchronizationResult(OrderStatus? NewStatus, int ShippedCount, int LiveCount);

        internal static string BuildShipmentUpdateSummary(string orderNumber, OrderShipmentStatus target, IReadOnlyCollection<ShipmentUpdateOutcome> outcomes, ShipmentSynchronizationResult synchronization)
        {
            // Without a status change the summary is just the per-shipment messages.
            var head = DescribeOutcomes(outcomes);
            if (synchronization.NewStatus is null)
            {
                return head;
            }

            return synchronization.NewStatus.Equals(OrderStatus.Completed)
                ? $"{head} All {synchronization.LiveCount} shipment(s) in order {orderNumber} have shipped, so the order was auto-completed to {OrderStatus.Completed.Name}."
                : $"{head} {synchronization.ShippedCount} of {synchronization.LiveCount} shipment(s) in order {orderNumber} have shipped, so the order was moved to {OrderStatus.PartiallyShipped.Name}.";
        }

        /// <summary>
        /// Joins the messages with single spaces and skips blank ones.
        /// </summary>
        private static string DescribeOutcomes(IReadOnlyCollection<ShipmentUpdateOutcome> outcomes)
            => string.Join(" ", outcomes.Select(o => o.Message).Where(m => !string.IsNullOrWhiteSpace(m)));

        /// <summary>
        /// Tolerates null, so a shipment with no status matches no status.
        /// </summary>
        private static bool IsShipmentStatus(IShipment shipment, OrderShipmentStatus status)
            => shipment.OrderShipmentStatus is not null && shipment.OrderShipmentStatus.Equals(status);

        private static OrderShipmentStatus? ResolveShipmentStatus(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Trims the name and matches it ignoring case against every registered status, not
            // only the supported ones.
            return OrderShipmentStatus.RegisteredStatuses
                .FirstOrDefault(status => string.Equals(status.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsSupportedTarget(OrderShipmentStatus target)
            => target.Equals(OrderShipmentStatus.Released)
               || target.Equals(OrderShipmentStatus.Packing)
               || target.Equals(OrderShipmentStatus.Shipped)
               || target.Equals(OrderShipmentStatus.Cancelled);

        /// <summary>
        /// Creates a return form on a Completed order for the requested line items. It checks the
        /// status, the request shape, the reason and the remaining quantities. It then allocates
        /// quantities across shipment rows and builds one return shipment per original shipment.
        /// Finally it invalidates promotions, adds a note and saves once.
        /// </summary>
        public async Task<ReturnInitResult> InitializeReturnAsync(ReturnInitModel model)
        {
            var order = await LoadPurchaseOrderByNumberAsync(model.OrderNumber).ConfigureAwait(false);
            if (order is null)
            {
                return new ReturnInitResult
                {
                    Success = false,
                    Message = $"Order {model.OrderNumber} was not found.",
                };
            }

            var baseUrl = GetSiteBaseUrl();
            var sourceOrderId = order.OrderLink?.OrderGroupId ?? 0;
            var addressUrl = string.Empty;
            if (!string.IsNullOrEmpty(baseUrl) && sourceOrderId > 0)
            {
                addressUrl = $"{baseUrl}#/orders/{sourceOrderId}?tab=details";
            }

            // Returns are accepted only from Completed orders, the same rule
            // GetReturnableItemsAsync applies.
            if (!Equals(order.OrderStatus, OrderStatus.Completed))
            {
                return new ReturnInitResult
                {
                    Success = false,
                    SourceOrderId = sourceOrderId,
                    Message = $"Order {order.OrderNumber} is {order.OrderStatus?.Name} and cannot be returned. Only Completed orders can be returned.",
                    AddressUrl = addressUrl,
                };
            }

            if (model.LineItems is null || model.LineItems.Count == 0)
            {
                return new ReturnInitResult
                {
                    Success = false,
                    SourceOrderId = sourceOrderId,
                    Message = "At least one line item is required to initialize a return.",
                    AddressUrl = addressUrl,
                };
            }
            // Reject unknown reasons; a valid reason is stored exactly as configured.
            var validReasons = GetConfiguredReturnReasons();
            // With no configured reasons, any text, null included, is stored as given. With
            // reasons configured, the stored value uses the configured spelling, so "damaged"
            // becomes "Damaged".
            var resolvedReason = model.ReturnReason;
            if (validReasons.Count > 0)
            {
                var matched = validReasons.FirstOrDefault(
                    r => string.Equals(r, model.ReturnReason?.Trim(), StringComparison.OrdinalIgnoreCase));

                if (matched is null)
                {
                    return new ReturnInitResult
                    {
                        Success = false,
                        SourceOrderId = sourceOrderId,
                        Message = $"Invalid return reason '{model.ReturnReason}'. Valid return reasons are: {string.Join(", ", validReasons)}.",
                        AddressUrl = addressUrl,
                    };
                }

                resolvedReason = matched;
            }

            // Catch the case where nothing is left to return before checking each requested line.
            var shipmentLines = order.Forms
                .SelectMany(f => f.Shipments)
                .SelectMany(s => s.LineItems.Select(li => (Shipment: s, LineItem: li))).ToList();

            // A row counts as available while its quantity exceeds what active return forms
            // already hold against the same shipment and line item.
            var anyAvailable = shipmentLines.Any(line => GetAvailableReturnQuantity(order, line.Shipment, line.LineItem) > decimal.Zero);

            if (!anyAvailable)
            {
                return new ReturnInitResult
                {
                    Success = false,
                    SourceOrderId = sourceOrderId,
                    Message = $"All line items in order {order.OrderNumber} have already been returned and cannot be returned again.",
                    AddressUrl = addressUrl,
                };
            }
            // Match each requested line by code and split its quantity across the shipment rows holding that item
            var allocations = new List<(IShipment Shipment, ILineItem LineItem, decimal Quantity, string Code)>();
            // A code listed more than once counts what its earlier entries already took off each row.
            decimal LeftToReturn(IShipment shipment, ILineItem lineItem) => GetAvailableReturnQuantity(order, shipment, lineItem)
                - allocations.Where(a => a.LineItem == lineItem).Sum(a => a.Quantity);
            // Requested entries are handled in turn. Any failure rejects the whole return before
            // anything is written to the order.
            foreach (var requested in model.LineItems)
            {
                // Codes are compared ignoring case, and one code may sit on several shipment rows.
                var rows = shipmentLines
                    .Where(x => string.Equals(x.LineItem.Code, requested.LineItemCode, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (rows.Count == 0)
                {
                    return new ReturnInitResult
                    {
                        Success = false,
                        SourceOrderId = sourceOrderId,
                        Message = $"Line item '{requested.LineItemCode}' was not found in order {order.OrderNumber}.",
                        AddressUrl = addressUrl,
                    };
                }

                // Sums what each row still has after the allocations made for earlier entries.
                var availableTotal = rows.Sum(x => LeftToReturn(x.Shipment, x.LineItem));
                if (availableTotal <= decimal.Zero)
                {
                    return new ReturnInitResult
                    {
                        Success = false,
                        SourceOrderId = sourceOrderId,
                        Message = $"Line item '{rows[0].LineItem.Code}' has already been fully returned in order {order.OrderNumber} and cannot be returned again.",
                        AddressUrl = addressUrl,
                    };
                }

                // A null quantity means return everything still available for that code.
                var quantity = requested.Quantity ?? availableTotal;
                if (quantity <= decimal.Zero)
                {
                    return new ReturnInitResult
                    {
                        Success = false,
                        SourceOrderId = sourceOrderId,
                        Message = $"Return quantity for '{rows[0].LineItem.Code}' must be greater than zero.",
                        AddressUrl = addressUrl,
                    };
                }

                // The limit is the available quantity summed over the shipment rows.
                if (quantity > availableTotal)
                {
                    return new ReturnInitResult
                    {
                        Success = false,
                        SourceOrderId = sourceOrderId,
                        Message = $"Return quantity {quantity} for '{rows[0].LineItem.Code}' exceeds the available return quantity {availableTotal} in order {order.OrderNumber}.",
                        AddressUrl = addressUrl,
                    };
                }

                // Take from each row up to its available quantity until the requested quantity is covered.
                var remaining = quantity;
                // Rows are drained in shipment order. Example: rows with 2 and 3 left and a
                // request for 4 take 2 from the first row and 2 from the second. remaining then
                // reaches zero and the loop stops.
                foreach (var row in rows)
                {
                    if (remaining <= decimal.Zero)
                    {
                        break;
                    }

                    var available = LeftToReturn(row.Shipment, row.LineItem);
                    if (available <= decimal.Zero)
                    {
                        continue;
                    }

                    var take = Math.Min(available, remaining);
                    // Stores the code of the first row, so the grouping below uses the order's
                    // spelling rather than the request's.
                    allocations.Add((row.Shipment, row.LineItem, take, rows[0].LineItem.Code));
                    remaining -= take;
                }
            }

            // The return covers the whole order when every row with quantity left is fully taken.
            var allocatedByLineItem = allocations.GroupBy(a => a.LineItem).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
            // Example: rows with 2 and 3 left, 5 allocated across both, and no other returnable
            // row give true. Allocating only 4 gives false.
            var coversWholeOrder = shipmentLines
                .Where(x => GetAvailableReturnQuantity(order, x.Shipment, x.LineItem) > decimal.Zero)
                .All(x => allocatedByLineItem.TryGetValue(x.LineItem, out var taken) && taken >= GetAvailableReturnQuantity(order, x.Shipment, x.LineItem));

            // One entry per code, summed across rows, feeding both the result and the note.
            var returnedItems = allocations
                .GroupBy(a => a.Code, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ReturnLineItemModel
                {
                    LineItemCode = g.Key,
                    Quantity = g.Sum(x => x.Quantity),
                })
                .ToList();

            var returnedWhat = DescribeReturnedItems(returnedItems, coversWholeOrder);
            // The return form is attached to the order before its shipments are filled.
            var returnForm = _purchaseOrderFactory.CreateReturnOrderForm(order);
            returnForm.ReturnComment = resolvedReason;
            order.ReturnForms.Add(returnForm);

            foreach (var allocation in allocations)
            {
                var originalShipment = allocation.Shipment;
                // Allocations from the same original shipment share one return shipment. It is
                // found by a tracking number equal to the original shipment's id, the same link
                // GetAvailableReturnQuantity follows.
                var returnShipment = returnForm.Shipments.FirstOrDefault(
                    s => s.ShipmentTrackingNumber == originalShipment.ShipmentId.ToString());

                if (returnShipment is null)
                {
                    returnShipment = _purchaseOrderFactory.CreateReturnShipment(originalShipment);
                    returnForm.Shipments.Add(returnShipment);
                }

                var returnLineItem = _purchaseOrderFactory.CreateReturnLineItem(allocation.LineItem, allocation.Quantity, resolvedReason);
                // Selected package options of the original line item are copied to the return line
                // item when there are any.
                var dynamicPackageInfo = allocation.LineItem.GetDynamicPackageInfo();
                if (dynamicPackageInfo is not null && dynamicPackageInfo.Any())
                {
                    returnLineItem.SetDynamicPackageInfo(dynamicPackageInfo);
                }

                returnShipment.LineItems.Add(returnLineItem);
            }

            // Runs after every return line item has been added, so promotions are invalidated
            // against the complete return.
            _returnOrderService.InvalidatePromotions(order, returnForm);
            // The return starts as New.
            returnForm.Status = ReturnFormStatus.New;

            var returnReason = string.IsNullOrWhiteSpace(resolvedReason) ? "Return initialized" : resolvedReason!;
            var actor = ResolveActor(model.RequestedBy);
            AddOrderNote(order, actor, $"Return initialized from Opal by {actor}", $"{returnReason}. Returned {returnedWhat}.");
            await _orderRepository.SaveAsync(order).ConfigureAwait(false);

            // Read from the form object after saving; on this path it is the New status set above.
            var statusName = returnForm.Status.ToString();

            return new ReturnInitResult
            {
                Success = true,
                ReturnOrderId = returnForm.OrderFormId,
                Status = statusName,
                SourceOrderId = sourceOrderId,
                Reason = resolvedReason,
                ReturnedItems = returnedItems,
                Message = $"Return initialized for order {order.OrderNumber} with status {statusName}. Returned {returnedWhat}.",
                AddressUrl = addressUrl,
            };
        }

        /// <summary> Plain summary of the returned items, flagging when they cover the whole order. </summary>
        internal static string DescribeReturnedItems(IReadOnlyList<ReturnLineItemModel> items, bool coversWholeOrder)
        {
            // Example: items A x 2.5000 and B x 1 give "A x 2.5, B x 1". When coversWholeOrder is
            // true the list is wrapped in "all returnable items in the order (...)". A null
            // quantity prints 0.
            var listed = string.Join(", ", items.Take(ListedReturnedCodes).Select(i => $"{i.LineItemCode} x {i.Quantity?.ToString("0.####") ?? "0"}"));
            var extra = items.Count - Math.Min(items.Count, ListedReturnedCodes);
            var itemList = extra > 0 ? $"{listed} and {extra} more" : listed;
            return coversWholeOrder ? $"all returnable items in the order ({itemList})" : itemList;
        }

        /// <summary>
        /// Reasons are read synchronously, and the task only wraps the finished list.
        /// </summary>
        public Task<IReadOnlyList<string>> GetReturnReasonsAsync()
            => Task.FromResult(GetConfiguredReturnReasons());

        /// <summary>
        /// Read-only counterpart of InitializeReturnAsync. It applies the same Completed check and
        /// available-quantity arithmetic, grouped by code, and adds the configured reasons so a
        /// caller can build a valid return request.
        /// </summary>
        public async Task<ReturnableItemsResult> GetReturnableItemsAsync(string? orderNumber)
        {
            var order = await LoadPurchaseOrderByNumberAsync(orderNumber).ConfigureAwait(false);
            if (order is null)
            {
                return new ReturnableItemsResult
                {
                    Success = false,
                    OrderNumber = orderNumber,
                    Message = $"Order {orderNumber} was not found.",
                };
            }

            var sourceOrderId = order.OrderLink?.OrderGroupId ?? 0;
            if (!Equals(order.OrderStatus, OrderStatus.Completed))
            {
                return new ReturnableItemsResult
                {
                    Success = false,
                    OrderNumber = order.OrderNumber,
                    SourceOrderId = sourceOrderId,
                    Message = $"Order {order.OrderNumber} is {order.OrderStatus?.Name} and cannot be returned. Only Completed orders can be returned.",
                };
            }

            // Per-line remaining return quantity, computed the same way as the return path
            var shipmentLines = order.Forms
                .SelectMany(f => f.Shipments)
                .SelectMany(s => s.LineItems.Select(li => (Shipment: s, LineItem: li))).ToList();

            // Example: code A on two rows of 3 each, with 1 already returned from the first row,
            // gives ordered 6, returned 1 and returnable 5. Codes with nothing returnable are
            // dropped.
            var items = shipmentLines
                .GroupBy(x => x.LineItem.Code, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ReturnableItemModel
                {
                    LineItemCode = g.Key,
                    DisplayName = g.Select(x => x.LineItem.DisplayName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
                    OrderedQuantity = g.Sum(x => x.LineItem.Quantity),
                    ReturnedQuantity = g.Sum(x => x.LineItem.Quantity) - g.Sum(x => GetAvailableReturnQuantity(order, x.Shipment, x.LineItem)),
                    ReturnableQuantity = g.Sum(x => GetAvailableReturnQuantity(order, x.Shipment, x.LineItem)),
                })
                .Where(i => i.ReturnableQuantity > decimal.Zero)
                .ToList();

            var reasons = GetConfiguredReturnReasons();

            // Nothing left to return: the order exists, but there is nothing to offer.
            if (items.Count == 0)
            {
                return new ReturnableItemsResult
                {
                    Success = false,
                    OrderNumber = order.OrderNumber,
                    SourceOrderId = sourceOrderId,
                    ReturnReasons = reasons,
                    Message = $"All line items in order {order.OrderNumber} have already been returned and cannot be returned again.",
                };
            }

            return new ReturnableItemsResult
            {
                Success = true,
                OrderNumber = order.OrderNumber,
                SourceOrderId = sourceOrderId,
                Items = items,
                ReturnReasons = reasons,
                Message = $"Order {order.OrderNumber} has {items.Count} line item(s) that can be returned.",
            };
        }

        /// <summary>
        /// Remaining quantity of a shipment's line item that can still be returned, after the active returns against
        /// the same shipment are counted off.
        /// </summary>
        private static decimal GetAvailableReturnQuantity(IPurchaseOrder order, IShipment parentShipment, ILineItem lineItem)
        {
            // Return shipments are matched to the original shipment by tracking number.
            var returnedQuantity = EPiServer.Commerce.Order.IPurchaseOrderExtensions.GetActiveReturnForms(order)
                .SelectMany(rf => rf.Shipments)
                .Where(s => s.ShipmentTrackingNumber == parentShipment.ShipmentId.ToString())
                .SelectMany(s => s.LineItems.OfType<IReturnLineItem>())
                .Where(rli => rli.OriginalLineItemId.HasValue && rli.OriginalLineItemId.Value == lineItem.LineItemId)
                .Sum(rli => rli.ReturnQuantity);

            // Example: 3 ordered, with active return lines of 1 and 1 against this shipment and
            // line item, leaves 1. Only forms yielded by GetActiveReturnForms are counted.
            return lineItem.Quantity - returnedQuantity;
        }

        private static IReadOnlyList<string> GetConfiguredReturnReasons()
        {
            var reasons = new List<string>();

            // Blank reason texts are skipped, so an empty list means no usable reasons rather than
            // an error.
            foreach (ReturnReasonsDto.ReturnReasonDictionaryRow row in Mediachase.Commerce.Orders.Managers.ReturnReasonsManager.GetReturnReasonsDto(false).ReturnReasonDictionary)
            {
                if (!string.IsNullOrWhiteSpace(row.ReturnReasonText))
                {
                    reasons.Add(row.ReturnReasonText);
                }
            }

            return reasons;
        }

        /// <summary>
        /// Builds a link to the return tab and processes nothing itself. A missing order gives
        /// null. An order with no forms, or an unresolved base URL, gives a model with a null
        /// ReturnUrl and an explanatory message.
        /// </summary>
        public Task<OrderManagementLinkModel?> GenerateReturnLinkAsync(int orderGroupId)
        {
            var order = _orderRepository.Load<IPurchaseOrder>(orderGroupId);
            if (order is null)
            {
                return Task.FromResult<OrderManagementLinkModel?>(null);
            }

            var orderNumber = order.OrderNumber;

            if (order.Forms.Count == 0)
            {
                return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
                {
                    OrderGroupId = orderGroupId,
                    OrderNumber = orderNumber,
                    ReturnUrl = null,
                    Message = "This order has no order forms. A refund link cannot be generated.",
                });
            }

            var baseUrl = GetSiteBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
                {
                    OrderGroupId = orderGroupId,
                    OrderNumber = orderNumber,
                    ReturnUrl = null,
                    Message = "Cannot generate a refund link because the site base URL could not be resolved.",
                });
            }

            var returnUrl = $"{baseUrl}#/orders/{orderGroupId}?tab=return";

            return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
            {
                OrderGroupId = orderGroupId,
                OrderNumber = orderNumber,
                ReturnUrl = returnUrl,
                Message = "Open this link in Order Management to process the refund.",
            });
        }

        /// <summary>
        /// Puts the details-tab link in the ReturnUrl field. A missing order gives null, and an
        /// unresolved base URL gives a null link with a message.
        /// </summary>
        public Task<OrderManagementLinkModel?> GenerateOrderDetailLinkAsync(int orderGroupId)
        {
            var order = _orderRepository.Load<IPurchaseOrder>(orderGroupId);
            if (order is null)
            {
                return Task.FromResult<OrderManagementLinkModel?>(null);
            }

            var orderNumber = order.OrderNumber;

            var baseUrl = GetSiteBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
                {
                    OrderGroupId = orderGroupId,
                    OrderNumber = orderNumber,
                    ReturnUrl = null,
                    Message = "Cannot generate an order-detail link because the site base URL could not be resolved.",
                });
            }

            var detailUrl = $"{baseUrl}#/orders/{orderGroupId}?tab=details";

            return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
            {
                OrderGroupId = orderGroupId,
                OrderNumber = orderNumber,
                ReturnUrl = detailUrl,
                Message = "Open this link in Order Management to change the address. Address changes affect delivery charges and must be completed there.",
            });
        }

        /// <summary>
        /// Resolves the application that owns the start page and appends the order management
        /// resource path, trimming a trailing slash first so no double slash appears. Callers read
        /// an empty string as "no link" and leave their URL fields empty.
        /// </summary>
        private string GetSiteBaseUrl()
        {
            if (_applicationResolver.GetByContent(ContentReference.StartPage, false) is IRoutableApplication application &&
                application.Url != null)
            {
                return application.Url.ToString().TrimEnd('/') + Paths.ToResource("Commerce", "OrderManagement");
            }

            return string.Empty;
        }

        // Adds a plain order note. 
        private void AddOrderNote(IOrderGroup order, string actor, string title, string detail, string type = "Custom")
        {
            // The actor is matched to a customer contact by email, full name or first name,
            // ignoring case. The first match's id is used for attribution.
            var contactId = CustomerContext.Current.GetContactsByPattern(actor)
                .Where(c => string.Equals(c.Email, actor, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(c.FullName, actor, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(c.FirstName, actor, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.PrimaryKeyId)
                .FirstOrDefault();

            // The contact key is converted to a Guid through its string form. No match leaves
            // Guid.Empty, and the note then falls back to the order's own customer id.
            var customerId = contactId.HasValue && !string.IsNullOrEmpty(contactId.Value.ToString()) ? Guid.Parse(contactId.Value.ToString()) : Guid.Empty;

            var note = _orderGroupFactory.CreateOrderNote(order);
            // Example: a 130-character title keeps its first 100 characters.
            note.Title = title.Length > MaxNoteTitleLength ? title[..MaxNoteTitleLength] : title;
            note.Detail = detail;
            note.Type = type;
            note.CustomerId = (customerId != Guid.Empty ? customerId : order.CustomerId);

            // Only attaches the note; it is persisted by the caller's later SaveAsync.
            order.Notes.Add(note);
        }

        /// <summary>
        /// Whitespace-only values count as empty, and the chosen value is returned untrimmed.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        private static bool TryParseDate(string? value, bool isEndDate, out DateTime result)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                result = default;
                return false;
            }

            // Tries the strict yyyy-MM-dd form first, then any invariant-culture date. A value
            // that neither form accepts is ignored by the caller.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out result) &&
                !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return false;
            }

            // A start date becomes midnight of its day and an end date the last tick of its day
            // (23:59:59.9999999), so both bounds take in whole days. Any time of day in the input
            // is discarded.
            result = isEndDate ? result.Date.AddDays(1).AddTicks(-1) : result.Date;
            return true;
        }

        private static int NormalizeMaxResults(int? requested)
        {
            // Null, zero or negative gives 50; 250 gives 100; 30 stays 30.
            if (requested is null or <= 0)
            {
                return DefaultMaxResults;
            }

            return requested > MaxAllowedResults ? MaxAllowedResults : requested.Value;
        }

        private static int NormalizeStartIndex(int? requested)
        {
            // Null or negative becomes 0; any other value passes through unchanged.
            if (requested is null or < 0)
            {
                return 0;
            }

            return requested.Value;
        }

        /// <summary>
        /// Static and given the base URL by the caller, so one resolution serves a whole page. A
        /// missing group id gives 0 and no link.
        /// </summary>
        private static OrderSummaryModel MapSummary(IPurchaseOrder order, string baseUrl)
        {
            // Use the real OrderLink id, which the Order Management route needs
            var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;
            var addressUrl = string.Empty;

            if (!string.IsNullOrEmpty(baseUrl) && orderGroupId > 0)
            {
                addressUrl = $"{baseUrl}#/orders/{orderGroupId}?tab=details";
            }

            return new OrderSummaryModel
            {
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                Status = order.OrderStatus?.Name,
                Created = order.Created,
                Currency = order.Currency.CurrencyCode,
                Total = order.GetTotal().Amount,
                MarketId = order.MarketId.Value,
                CustomerName = ResolveCustomerName(order),
                CustomerEmail = ResolveCustomerEmail(order),
                AddressUrl = addressUrl,

            };
        }

        /// <summary>
        /// Builds the full detail model. Order totals come from the order-level extensions. Each
        /// form gets its own totals, shipments, payments, discounts and coupons, and all of these
        /// are also flattened onto the order model.
        /// </summary>
        private OrderDetailModel MapDetail(IPurchaseOrder order)
        {
            var currency = order.Currency;
            // The market supplies the tax label and is passed on to the form and shipment
            // calculators.
            var market = _marketService.GetMarket(order.MarketId);

            var baseUrl = GetSiteBaseUrl();
            var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;
            // Use the real OrderLink id, which the Order Management route needs
            var addressUrl = string.Empty;
            if (!string.IsNullOrEmpty(baseUrl) && orderGroupId > 0)
            {
                addressUrl = $"{baseUrl}#/orders/{orderGroupId}?tab=details";
            }
            // Label the market with whether its prices include tax
            var marketInfo = string.Empty;

            // Example: a market whose prices include tax is labelled with its id followed by "
            // (price includes tax).".
            if (market.PricesIncludeTax)
                marketInfo = order.MarketId.Value + " (price includes tax).";
            else
                marketInfo = order.MarketId.Value + " (price excludes tax).";

            var model = new OrderDetailModel
            {
                OrderGroupId = order.OrderLink?.OrderGroupId ?? 0,
                OrderNumber = order.OrderNumber,
                Status = order.OrderStatus?.Name,
                Created = order.Created,
                Modified = order.Modified ?? order.Created,
                ExpirationDate = order.ExpirationDate,
                Currency = currency.CurrencyCode,
                Market = marketInfo,
                CustomerId = order.CustomerId,
                CustomerName = ResolveCustomerName(order),
                CustomerEmail = ResolveCustomerEmail(order),
                SiteId = order.GetSiteId(),
                AddressUrl = addressUrl,
                TotalExcludingShippingAndTax = order.GetSubTotal().Amount,
                TaxTotal = order.GetTaxTotal().Amount,
                ShippingTotal = order.GetShippingTotal().Amount,
                HandlingTotal = order.GetHandlingTotal().Amount,
                OrderTotal = order.GetTotal().Amount,
            };

            foreach (var form in order.Forms)
            {
                var formModel = new OrderFormModel
                {
                    OrderFormId = form.OrderFormId,
                    Name = form.Name,
                    ItemsTotal = form.GetSubTotal(currency, _orderFormCalculator).Amount,
                    ShippingTotal = _orderFormCalculator.GetShippingSubTotal(form, market, currency).Amount,
                    HandlingTotal = form.HandlingTotal,
                    Total = form.GetTotal(market, currency, _orderFormCalculator).Round().Amount,
                    AuthorizedPaymentTotal = form.AuthorizedPaymentTotal,
                    CapturedPaymentTotal = form.CapturedPaymentTotal,
                    Shipments = form.Shipments
                        .Select(shipment => MapShipment(shipment, order, form, market, currency))
                        .ToList(),
                    Payments = form.Payments.Select(MapPayment).ToList(),
                    Discounts = form.Promotions
                        .Select(promotion => new OrderDiscountModel(promotion))
                        .ToList(),
                    Coupons = MapCoupons(form),
                };

                // Form line items are collected from the mapped shipments. A line item therefore
                // appears once for each shipment holding it, and one held by no shipment is not
                // listed.
                formModel.LineItems = formModel.Shipments.SelectMany(shipment => shipment.LineItems).ToList();

                model.OrderForms.Add(formModel);
                model.LineItems.AddRange(formModel.LineItems);
                model.Shipments.AddRange(formModel.Shipments);
                model.Payments.AddRange(formModel.Payments);
                model.Discounts.AddRange(formModel.Discounts);
            }

            return model;
        }

        /// <summary>
        /// A coupon counts as applied when any promotion on the form carries the same code,
        /// ignoring case.
        /// </summary>
        private static List<OrderCouponModel> MapCoupons(IOrderForm form) =>
            form.CouponCodes.Select(code => new OrderCouponModel
            {
                Code = code,
                Applied = form.Promotions.Any(promotion =>
                    string.Equals(code, promotion.CouponCode, StringComparison.OrdinalIgnoreCase)),
            }).ToList();

        private OrderLineItemModel MapLineItem(ILineItem lineItem, IPurchaseOrder order, IOrderForm form, IShipment shipment, Currency currency)
        {
            // Drives both the thumbnail and the availability flag; each helper treats a null or
            // empty reference as absent.
            var contentLink = _referenceConverter.GetContentLink(lineItem.Code);

            var model = new OrderLineItemModel
            {
                LineItemId = lineItem.LineItemId,
                Code = lineItem.Code,
                DisplayName = lineItem.DisplayName,
                Quantity = lineItem.Quantity,
                PlacedPrice = lineItem.PlacedPrice,
                DiscountTotal = lineItem.GetEntryDiscountValue(),
                ItemTotal = lineItem.GetDiscountedPrice(currency).Amount,
                ReturnQuantity = lineItem.ReturnQuantity,
                ReturnableQuantity = Equals(shipment.OrderShipmentStatus, OrderShipmentStatus.Shipped)
                    ? GetAvailableReturnQuantity(order, shipment, lineItem)
                    : decimal.Zero,
                InventoryTrackingStatus = lineItem.InventoryTrackingStatus.ToString(),
                IsInventoryAllocated = lineItem.IsInventoryAllocated,
                IsGift = lineItem.IsGift,
                ThumbnailUrl = ResolveThumbnailUrl(contentLink),
                IsEntryAvailable = IsEntryAvailable(contentLink),
                SelectedOptions = ResolveSelectedOptions(lineItem),
            };

            // The manual discount is looked up by code on the form, so line items sharing a code
            // get the same promotion.
            var manualDiscount = form.GetManualDiscount(lineItem.Code);
            if (manualDiscount is not null)
            {
                model.ManualDiscount = MapManualDiscount(manualDiscount, lineItem);
            }

            return model;
        }

        private bool IsEntryAvailable(ContentReference entryLink)
        {
            if (ContentReference.IsNullOrEmpty(entryLink))
            {
                return false;
            }

            // An entry that cannot be loaded, or that is deleted, counts as unavailable.
            return _contentLoader.TryGet<IContent>(entryLink, out var content)
                   && content is not null
                   && !content.IsDeleted;
        }

        private string? ResolveThumbnailUrl(ContentReference entryLink)
        {
            if (ContentReference.IsNullOrEmpty(entryLink))
            {
                return null;
            }

            // Any failure while building the thumbnail URL yields null, so one bad entry does not
            // fail the whole detail view.
            try
            {
                return _thumbnailUrlResolver.GetAbsoluteThumbnailUrl(entryLink, "thumbnail");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each code in the package info becomes one display string. A code that resolves to a
        /// variation shows its name and code; any other code shows the code alone.
        /// </summary>
        private List<string> ResolveSelectedOptions(ILineItem lineItem)
        {
            var dynamicPackageInfo = lineItem.GetDynamicPackageInfo();
            if (dynamicPackageInfo is null)
            {
                return new List<string>();
            }

            var selectedOptions = new List<string>();
            foreach (var selectedOptionCode in dynamicPackageInfo)
            {
                var variationLink = _referenceConverter.GetContentLink(selectedOptionCode);
                var selectedOption = !ContentReference.IsNullOrEmpty(variationLink) &&
                    _contentLoader.TryGet<VariationContent>(variationLink, out var content) &&
                    content is not null
                    ? $"{content.DisplayName} Code: {content.Code}"
                    : $"Code: {selectedOptionCode}";
                selectedOptions.Add(selectedOption);
            }

            return selectedOptions;
        }

        private static ManualDiscountModel MapManualDiscount(PromotionInformation promotion, ILineItem lineItem)
        {
            // A percentage discount is recognised only when the promotion name contains
            // "PercentageBased", ignoring case.
            var isPercentageBased = promotion.Name?.Contains("PercentageBased", StringComparison.OrdinalIgnoreCase) ?? false;
            var discountPerUnit = lineItem.Quantity == decimal.Zero
                ? decimal.Zero
                : promotion.SavedAmount / lineItem.Quantity;

            // Example: 10 saved on quantity 2 is 5 per unit. With a placed price of 20, a
            // percentage promotion reports 25 and a value promotion reports 5. A zero quantity or
            // price gives 0 instead of dividing by zero.
            var discountValue = isPercentageBased
                ? lineItem.PlacedPrice == decimal.Zero
                    ? decimal.Zero
                    : discountPerUnit / lineItem.PlacedPrice * 100
                : discountPerUnit;

            return new ManualDiscountModel
            {
                Name = promotion.Name,
                Description = promotion.Description,
                DiscountType = isPercentageBased ? "Percentage" : "Value",
                DiscountValue = discountValue,
                SavedAmount = promotion.SavedAmount,
            };
        }

        private ShipmentModel MapShipment(IShipment shipment, IPurchaseOrder order, IOrderForm form, IMarket market, Currency currency)
        {
            string? shippingMethodName = shipment.ShippingMethodName;
            // The configured display name replaces the shipment's stored method name when the
            // method row exists and has one.
            var shippingMethodRow = ShippingManager.GetShippingMethod(shipment.ShippingMethodId)
                .ShippingMethod
                .FirstOrDefault();

            if (shippingMethodRow is not null && !string.IsNullOrWhiteSpace(shippingMethodRow.DisplayName))
            {
                shippingMethodName = shippingMethodRow.DisplayName;
            }

            var shippingTotals = _shippingCalculator.GetShippingTotals(shipment, market, currency);
            // Example: items 50 and shipping 5 give 55. For an order whose prices exclude tax, a
            // shipping tax of 1 makes it 56.
            var shipmentTotal = shippingTotals.ItemsTotal + shippingTotals.ShippingCost;
            if (!order.PricesIncludeTax)
            {
                // Prices exclude tax, so add the shipping tax.
                shipmentTotal += shippingTotals.ShippingTax;
            }

            return new ShipmentModel
            {
                ShipmentId = shipment.ShipmentId,
                Status = shipment.OrderShipmentStatus?.Name,
                StatusId = shipment.OrderShipmentStatus?.Id ?? 0,
                TrackingNumber = shipment.ShipmentTrackingNumber,
                ShippingMethodId = shipment.ShippingMethodId,
                ShippingMethodName = shippingMethodName,
                ShippingAddress = FormatAddress(shipment.ShippingAddress),
                ShippingAddressName = FormatAddressName(shipment.ShippingAddress),
                ShippingAddressDetails = shipment.ShippingAddress is null ? null : new OrderAddressModel(shipment.ShippingAddress),
                PickListId = shipment.PickListId,
                WarehouseCode = shipment.WarehouseCode,
                LineItems = shipment.LineItems
                    .Select(lineItem => MapLineItem(lineItem, order, form, shipment, currency))
                    .ToList(),
                ItemsTotal = shippingTotals.ItemsTotal.Amount,
                ShippingCost = shippingTotals.ShippingCost.Amount,
                ShippingTax = shippingTotals.ShippingTax.Amount,
                ShipmentTotal = shipmentTotal.Amount,
            };
        }

        /// <summary>
        /// Copies payment fields one for one, wrapping the billing address only when there is one.
        /// </summary>
        private static PaymentModel MapPayment(IPayment payment) =>
            new PaymentModel
            {
                PaymentId = payment.PaymentId,
                PaymentMethodId = payment.PaymentMethodId,
                PaymentMethodName = payment.PaymentMethodName,
                PaymentType = payment.PaymentType.ToString(),
                TransactionId = payment.TransactionID,
                ProviderTransactionId = payment.ProviderTransactionID,
                Status = payment.Status,
                Amount = payment.Amount,
                TransactionType = payment.TransactionType,
                AuthorizationCode = payment.AuthorizationCode,
                BillingAddress = payment.BillingAddress is null
                    ? null
                    : new OrderAddressModel(payment.BillingAddress),
                CustomerName = payment.CustomerName,
                ImplementationClass = payment.ImplementationClass,
                ValidationCode = payment.ValidationCode,
            };

        private static string? ResolveCustomerName(IOrderGroup order)
        {
            // Primary source: the customer name stored on the purchase order.
            if (order is PurchaseOrder purchaseOrder && !string.IsNullOrWhiteSpace(purchaseOrder.CustomerName))
            {
                return purchaseOrder.CustomerName;
            }

            // Fallback: customer name recorded on a payment
            var orderPayments = order.Forms?.SelectMany(f => f.Payments).ToList() ?? new List<IPayment>();
            var namedPayment = orderPayments.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.CustomerName));
            if (namedPayment is not null)
            {
                return namedPayment.CustomerName;
            }

            // Fallback: billing address name on any payment (last resort)
            var billing = orderPayments.Select(p => p.BillingAddress).FirstOrDefault(a => a is not null);
            if (billing is not null)
            {
                // Only the first billing address found is used. A first name "Ann" with a blank
                // last name gives "Ann"; both blank gives null without trying later payments.
                var fromParts = (billing.FirstName + " " + billing.LastName).Trim();
                return string.IsNullOrWhiteSpace(fromParts) ? null : fromParts;
            }

            // No source, decline to invent person's name.
            return null;
        }

        private static string? ResolveCustomerEmail(IOrderGroup order)
        {
            // Primary source: the customer email stored on the purchase order.
            if (order is PurchaseOrder purchaseOrder && !string.IsNullOrWhiteSpace(purchaseOrder.CustomerEmail))
            {
                return purchaseOrder.CustomerEmail;
            }

            // Fallback: email on a payment's billing address
            var payments = order.Forms?.SelectMany(f => f.Payments).ToList() ?? new List<IPayment>();
            // Only the first payment with a billing address is read. A blank email there gives
            // null even if a later payment has one.
            var billing = payments.Select(p => p.BillingAddress).FirstOrDefault(a => a is not null);
            if (billing is not null)
            {
                var email = billing.Email?.Trim();
                return string.IsNullOrWhiteSpace(email) ? null : email;
            }

            // No source, decline to invent address.
            return null;
        }

        private static string? FormatAddressName(IOrderAddress? address)
        {
            if (address is null) return null;
            // Example: a blank first name and "Lee" as last name give "Lee"; both blank give null.
            var name = (address.FirstName + " " + address.LastName).Trim();
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        private static string? FormatAddress(IOrderAddress? address)
        {
            if (address is null)
            {
                return null;
            }

            // Blank parts are skipped, so an address with only a city and a country code formats
            // as "City, CC". An address with every part blank gives null.
            var parts = new[]
            {
                (address.FirstName + " " + address.LastName).Trim(),
                address.Line1,
                address.City,
                address.PostalCode,
                address.CountryCode
            }.Where(p => !string.IsNullOrWhiteSpace(p));

            var formatted = string.Join(", ", parts);
            return string.IsNullOrWhiteSpace(formatted) ? null : formatted;
        }

        /// <summary>
        /// The shipments a status update targets, the single requested shipment id if any, and an error when the
        /// request cannot be served.
        /// </summary>
        internal readonly record struct ShipmentSelection(
            IList<IShipment> Shipments,
            int? SingleShipmentId,
            string? Error)
        {
            /// <summary>
            /// True when one distinct id was requested, even if that id was given twice.
            /// </summary>
            public bool IsSingleShipmentRequest => SingleShipmentId.HasValue;
        }
    }
}
