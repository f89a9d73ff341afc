/*
 * Tells the assistant which properties of a campaign or promotion type carry validation rules,
 * returning only their names. ExecuteAsync checks permission with CommerceToolGuard, asks
 * IPromotionService for the validated properties of the given type name, and wraps the names in a
 * ValidatorPropertiesResponse. Every outcome, including a refusal, uses this one response shape.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

/// <summary>
/// Parameters for retrieving validator properties of a campaign or promotion type.
/// </summary>
[Description("Parameters for retrieving validator properties of a campaign or promotion type.")]
internal class GetValidatorPropertiesParameters
{
    /// <summary>
    /// Required. The full type name of the campaign or promotion type (e.g., "EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems").
    /// </summary>
    [Required]
    [Description("Required. The full type name of the campaign or promotion type (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems').")]
    public required string PromotionType { get; set; }
}

/// <summary>
/// Response containing the list of properties with validation requirements.
/// </summary>
[Description("Response containing the list of properties with validation requirements.")]
internal class ValidatorPropertiesResponse
{
    /// <summary>
    /// The HTTP status code. 200 = success, 401 = unauthorized, 404 = type not found or no properties.
    /// </summary>
    [Description("The HTTP status code. 200 = success, 401 = unauthorized, 404 = type not found or no properties.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// A message describing the result of the operation.
    /// </summary>
    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// The list of property names that have validation requirements.
    /// </summary>
    [Description("The list of property names that have validation requirements.")]
    public List<string> Properties { get; set; } = [];
}

/// <summary>
/// Gets the properties of a campaign or promotion type that have validation requirements.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class GetValidatorPropertiesTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    [OpalTool(Name = "get_validator_properties")]
    [Description(
        "Retrieves all properties that have EPiServer.Validation.IValidator implementations for a " +
        "specific campaign or promotion type. Use this tool to discover which properties are required " +
        "or have validation rules before creating or updating a promotion. " +
        "Pass the full type name (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems') " +
        "to get its validated properties.")]
    [OpalAuthorization("OptiID")]
    public async Task<object> ExecuteAsync(GetValidatorPropertiesParameters parameters, OpalToolContext context)
    {
        var (_, refusal) = await guard.AuthorizeAsync<GetValidatorPropertiesTool>(context);
        if (refusal is not null)
        {
            // The refusal is converted into ValidatorPropertiesResponse, copying the guard's
            // status code and using its Detail text as Message, so callers always receive the same
            // three fields.
            return new ValidatorPropertiesResponse { StatusCode = refusal.StatusCode, Message = refusal.Detail };
        }

        // The type name is percent-encoded before the call. Letters, digits, dots, hyphens,
        // underscores and tildes are left alone, so
        // 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems' passes through
        // unchanged. Characters such as '`' or '[' in a generic type name would become %-escapes.
        // An exception from the service is not caught in this method.
        var properties = await promotionService.GetRequiredPropertiesAsync(Uri.EscapeDataString(parameters.PromotionType));

        // Null and empty results both give 404. The message uses the caller's original, unencoded
        // type name, and Properties stays as its empty default list.
        if (properties == null || !properties.Any())
            return new ValidatorPropertiesResponse
            {
                StatusCode = StatusCodes.Status404NotFound,
                Message = "No validator properties found for type: " + parameters.PromotionType
            };

        // Only each property's Name is kept, in the order the service returned them.
        return new ValidatorPropertiesResponse
        {
            StatusCode = StatusCodes.Status200OK,
            Message = "Validator properties retrieved successfully.",
            Properties = properties.Select(p => p.Name).ToList()
        };
    }
}
