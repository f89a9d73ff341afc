/*
 * Serves the campaign_types_list tool. Once the guard admits the caller, it asks the promotion
 * service for the campaign types and maps each one to a simple name, a full name and an
 * assembly-qualified name for use when creating campaigns. A null or empty result becomes a 404
 * problem. There is no try block, so a failure in the service call reaches the caller as an
 * exception rather than as a problem response.
 */
namespace Dalnonix.Commerce.Opal.Tools.Promotion;

using Core;

[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class CampaignTypesTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    [OpalTool(Name = "campaign_types_list")]
    [Description("Lists all available campaign types in Commerce Connect. Returns type names, full names, and assembly-qualified names that can be used when creating new campaigns.")]
    [OpalAuthorization(IdentityProviderName.OptiID)]
    public async Task<object> ExecuteAsync(CampaignTypesParameters parameters, OpalToolContext context)
    {
        // A refusal from the guard is returned as-is, before the promotion service is called.
        var (_, refusal) = await guard.AuthorizeAsync<CampaignTypesTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        var campaignTypes = await promotionService.GetCampaignTypesAsync();

        // Null and an empty sequence both produce the 404, so Types is never empty in a 200
        // response.
        if (campaignTypes == null || !campaignTypes.Any())
        {
            return Microsoft.AspNetCore.Http.Results.Problem(
                detail: "No campaign types found",
                statusCode: 404);
        }

        // FullName falls back to the simple name and AssemblyQualifiedName to an empty string when
        // the type reports null, so neither is null in the response.
        return new CampaignTypesResponse
        {
            StatusCode = 200,
            Message = "Campaign types retrieved successfully.",
            Types = campaignTypes.Select(ct => new CampaignTypeInfo
            {
                Name = ct.Name,
                FullName = ct.FullName ?? ct.Name,
                AssemblyQualifiedName = ct.AssemblyQualifiedName ?? "",
            }).ToList(),
        };
    }
}

/// <summary>
/// Carries no values; it exists because ExecuteAsync takes a parameter object.
/// </summary>
[Description("Parameters for listing campaign types. No parameters required.")]
internal class CampaignTypesParameters
{
    // No parameters needed for this tool
}

[Description("Response containing all available campaign types in Commerce Connect.")]
internal class CampaignTypesResponse
{
    [Description("The HTTP status code. 200 = success, 404 = no types found.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    [Description("The list of available campaign types.")]
    public List<CampaignTypeInfo> Types { get; set; } = [];
}

[Description("Information about a campaign type including its name and type identifiers.")]
internal class CampaignTypeInfo
{
    [Description("The simple type name (e.g., 'SalesCampaign').")]
    public string Name { get; set; } = string.Empty;

    [Description("The full type name including namespace (e.g., 'EPiServer.Commerce.Marketing.SalesCampaign').")]
    public string FullName { get; set; } = string.Empty;

    [Description("The assembly-qualified type name for programmatic use.")]
    public string AssemblyQualifiedName { get; set; } = string.Empty;
}
