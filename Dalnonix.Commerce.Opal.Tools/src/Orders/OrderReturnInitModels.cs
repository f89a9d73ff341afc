/*
 * Defines the two data shapes for starting a return: the request the assistant fills in, and a
 * confirmation payload that carries the chosen line items as one serialized JSON string instead of
 * a typed list.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;

/// <summary>
/// Parameters for initializing a return against a source order.
/// </summary>
[Description("Request model for initializing a return.")]
internal class OrderReturnInitParameters
{
    /// <summary>
    /// Defaults to an empty string, not null, so readers never see null; [Required] still rejects
    /// an empty value when data-annotation validation runs.
    /// </summary>
    [Description("Required. The source (completed) order number (e.g., 'PO-2024-001').")]
    [Required]
    public string OrderNumber { get; set; } = string.Empty;

    /// <summary>
    /// A null list is the case the description tells the model means every returnable item; an
    /// empty list, or one of blank codes only, is treated the same way.
    /// </summary>
    [Description("Optional. The catalog entry codes (SKUs) to return, e.g. ['SKU-001', 'SKU-002']. EACH named item is returned at its FULL remaining returnable quantity — a partial quantity CANNOT be requested here; for a partial return use 'order_return_link' instead. Omit this to return EVERY returnable item in the order.")]
    public List<string>? LineItemCodes { get; set; }

    /// <summary>
    /// Not required and defaulting to an empty string, so "omitted" arrives as an empty string
    /// rather than null.
    /// </summary>
    [Description("Optional. The reason for the return; must match one of the return reasons configured in Commerce. When omitted, the first configured return reason is used.")]
    public string ReturnReason { get; set; } = string.Empty;
}

/// <summary>
/// Confirmation request model for initializing a return.
/// </summary>
[Description("Confirmation request model for initializing a return.")]
internal class OrderReturnInitConfirmModel
{
    [Description("The source order number.")]
    public string OrderNumber { get; set; } = string.Empty;

    [Description("The reason for the return.")]
    public string ReturnReason { get; set; } = string.Empty;

    /// <summary>
    /// Items travel as JSON text, so whoever consumes this must deserialize it; the default empty
    /// string is not valid JSON.
    /// </summary>
    [Description("The serialized line items to return (JSON).")]
    public string LineItemsJson { get; set; } = string.Empty;
}
