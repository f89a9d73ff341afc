/*
 * Answers an assistant's request for the editable fields of one promotion type, given as a short
 * or namespace-qualified type name. ExecuteAsync first asks CommerceToolGuard for permission. It
 * then fetches the type's property descriptions from IPromotionService and copies each into a
 * PromotionPropertyItem inside a GetPromotionPropertiesResponse. Nested members arrive flattened
 * into underscore paths such as Condition_RequiredQuantity, which the tool's description tells the
 * assistant to pass to the dynamic promotion update tool. Failures are returned as small objects
 * with a status code and message rather than thrown, so every outcome reaches the assistant as
 * data.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

/// <summary>
/// Response containing promotion type properties.
/// </summary>
[Description("Response containing promotion type properties.")]
internal class GetPromotionPropertiesResponse
{
    /// <summary>
    /// The HTTP status code (200 for success).
    /// </summary>
    [Description("The HTTP status code (200 for success).")]
    public int StatusCode { get; set; }

    /// <summary>
    /// The response message.
    /// </summary>
    [Description("The response message.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// The promotion type that was queried.
    /// </summary>
    [Description("The promotion type that was queried.")]
    public string PromotionType { get; set; } = string.Empty;

    /// <summary>
    /// The list of properties for this promotion type.
    /// </summary>
    [Description("The list of properties for this promotion type.")]
    public List<PromotionPropertyItem> Properties { get; set; } = [];
}

/// <summary>
/// A property of a promotion type.
/// </summary>
[Description("A property of a promotion type.")]
internal class PromotionPropertyItem
{
    /// <summary>
    /// The property name.
    /// </summary>
    [Description("The property name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The property path. Uses underscore notation for nested properties (e.g., "Condition_RequiredQuantity", "Discount_Percentage").
    /// </summary>
    [Description("The property path. Uses underscore notation for nested properties (e.g., 'Condition_RequiredQuantity', 'Discount_Percentage').")]
    public string PropertyPath { get; set; } = string.Empty;

    /// <summary>
    /// The property type (e.g., "Int32", "String", "Decimal", "Boolean", "IEnumerable&lt;ContentReference&gt;").
    /// </summary>
    [Description("The property type (e.g., 'Int32', 'String', 'Decimal', 'Boolean', 'IEnumerable<ContentReference>').")]
    public string PropertyType { get; set; } = string.Empty;

    /// <summary>
    /// The full type name including namespace (e.g., "System.String", "EPiServer.Core.ContentReference").
    /// </summary>
    [Description("The full type name including namespace (e.g., 'System.String', 'EPiServer.Core.ContentReference').")]
    public string FullTypeName { get; set; } = string.Empty;

    /// <summary>
    /// The display name if available from the Display attribute.
    /// </summary>
    [Description("The display name if available from the Display attribute.")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// The property description if available from the Description or Display attribute.
    /// </summary>
    [Description("The property description if available from the Description or Display attribute.")]
    public string? Description { get; set; }

    /// <summary>
    /// The group name for organizing properties in the UI.
    /// </summary>
    [Description("The group name for organizing properties in the UI.")]
    public string? GroupName { get; set; }

    /// <summary>
    /// The display order for this property.
    /// </summary>
    [Description("The display order for this property.")]
    public int? Order { get; set; }

    /// <summary>
    /// The prompt or placeholder text for this property.
    /// </summary>
    [Description("The prompt or placeholder text for this property.")]
    public string? Prompt { get; set; }

    /// <summary>
    /// True if the property is marked with RequiredAttribute.
    /// </summary>
    [Description("True if the property is marked with RequiredAttribute.")]
    public bool IsRequired { get; set; }

    /// <summary>
    /// True if the property is a collection type.
    /// </summary>
    [Description("True if the property is a collection type.")]
    public bool IsCollection { get; set; }

    /// <summary>
    /// True if this property is nested within a complex type.
    /// </summary>
    [Description("True if this property is nested within a complex type.")]
    public bool IsNested { get; set; }

    /// <summary>
    /// The minimum allowed value for numeric properties.
    /// </summary>
    [Description("The minimum allowed value for numeric properties.")]
    public object? MinValue { get; set; }

    /// <summary>
    /// The maximum allowed value for numeric properties.
    /// </summary>
    [Description("The maximum allowed value for numeric properties.")]
    public object? MaxValue { get; set; }

    /// <summary>
    /// The maximum length for string properties.
    /// </summary>
    [Description("The maximum length for string properties.")]
    public int? MaxLength { get; set; }

    /// <summary>
    /// The default value for this property.
    /// </summary>
    [Description("The default value for this property.")]
    public object? DefaultValue { get; set; }

    /// <summary>
    /// The UI hint indicating how this property should be rendered.
    /// </summary>
    [Description("The UI hint indicating how this property should be rendered.")]
    public string? UIHint { get; set; }

    /// <summary>
    /// List of attribute names applied to this property (e.g., "Required", "Display", "Range").
    /// </summary>
    [Description("List of attribute names applied to this property (e.g., 'Required', 'Display', 'Range').")]
    public List<string> Attributes { get; set; } = [];
}

/// <summary>
/// Parameters for retrieving promotion type properties.
/// </summary>
[Description("Parameters for retrieving promotion type properties.")]
internal class GetPromotionPropertiesParameters
{
    /// <summary>
    /// Required. The promotion type name (e.g., "BuyQuantityGetFreeItems") or full type name
    /// (e.g., "EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems").
    /// </summary>
    [Required]
    [Description("Required. The promotion type name (e.g., 'BuyQuantityGetFreeItems') or full type name (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems').")]
    public required string PromotionType { get; set; }
}

/// <summary>
/// Gets the properties of a promotion type, including nested properties.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class GetPromotionPropertiesTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    /// <summary>
    /// Returns object rather than the response type because the refusal, not-found and error paths
    /// each produce a different shape.
    /// </summary>
    [OpalTool(Name = "promotion_properties")]
    [Description(
        "Gets all properties of a promotion type including nested properties. " +
        "Use this tool before creating or updating a promotion to understand available properties. " +
        "1. Provide the promotion type name (e.g., 'BuyQuantityGetFreeItems' or full name). " +
        "2. Returns all property paths with types. Nested properties use underscore notation (e.g., 'Condition_RequiredQuantity', 'Condition_Items', 'Discount_Percentage'). " +
        "3. Use these property paths with the dynamic promotion update tool.")]
    [OpalAuthorization("OptiID")]
    public async Task<object> ExecuteAsync(GetPromotionPropertiesParameters parameters, OpalToolContext context)
    {
        // Authorization runs before any lookup, so a refused caller gets no information about
        // which promotion types exist. Only the second tuple item is used here, and the code
        // treats any non-null value as a refusal.
        var (_, refusal) = await guard.AuthorizeAsync<GetPromotionPropertiesTool>(context);
        if (refusal is not null)
        {
            // The refusal object is passed back unchanged, so its shape is whatever the guard
            // builds, not GetPromotionPropertiesResponse.
            return refusal;
        }

        try
        {
            // The type name is forwarded exactly as the caller typed it, so any resolving of a
            // short name to its full type happens inside the service. An ArgumentException raised
            // during this lookup becomes a 400 below.
            var properties = await promotionService.GetPromotionPropertiesAsync(parameters.PromotionType);

            // A null result and an empty sequence are treated alike as an unknown type. For
            // example, a misspelt name that yields no properties ends here with 404 rather than a
            // 200 holding an empty list.
            if (properties == null || !properties.Any())
            {
                // This reply carries only StatusCode and Message, with no PromotionType or
                // Properties fields, so consumers cannot expect the success shape on a 404.
                return new
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Message = $"No properties found for promotion type '{parameters.PromotionType}'. Make sure the type name is correct."
                };
            }

            // The sequence is walked again for the count and again for the mapping. With 12
            // properties for BuyQuantityGetFreeItems, the message reads "Found 12 properties for
            // promotion type 'BuyQuantityGetFreeItems'." PromotionType echoes the input unchanged,
            // not a resolved full name. Fields are copied one to one, except that Path becomes
            // PropertyPath, TypeName becomes PropertyType and IsNestedType becomes IsNested.
            // MinValue, MaxValue and DefaultValue stay as object so that one item class can carry
            // values of any property type.
            return new GetPromotionPropertiesResponse
            {
                StatusCode = StatusCodes.Status200OK,
                Message = $"Found {properties.Count()} properties for promotion type '{parameters.PromotionType}'.",
                PromotionType = parameters.PromotionType,
                Properties = properties.Select(p => new PromotionPropertyItem
                {
                    Name = p.Name,
                    PropertyPath = p.Path,
                    PropertyType = p.TypeName,
                    FullTypeName = p.FullTypeName,
                    DisplayName = p.DisplayName,
                    Description = p.Description,
                    GroupName = p.GroupName,
                    Order = p.Order,
                    Prompt = p.Prompt,
                    IsRequired = p.IsRequired,
                    IsCollection = p.IsCollection,
                    IsNested = p.IsNestedType,
                    MinValue = p.MinValue,
                    MaxValue = p.MaxValue,
                    MaxLength = p.MaxLength,
                    DefaultValue = p.DefaultValue,
                    UIHint = p.UIHint,
                    Attributes = p.Attributes
                }).ToList()
            };
        }
        catch (ArgumentException ex)
        {
            // ArgumentException must be caught ahead of the general handler, because C# rejects a
            // specific catch placed after a more general one. Its message is returned verbatim as
            // a 400, so bad input is reported as a bad request rather than a server fault.
            return new
            {
                StatusCode = StatusCodes.Status400BadRequest,
                Message = ex.Message
            };
        }
        catch (Exception ex)
        {
            // Any other exception becomes a 500 whose message is prefixed with "Error retrieving
            // properties: ". Only the exception text is passed back; the stack trace never is.
            return new
            {
                StatusCode = StatusCodes.Status500InternalServerError,
                Message = $"Error retrieving properties: {ex.Message}"
            };
        }
    }
}
