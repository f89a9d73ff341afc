/*
 * Serves the campaign_filter tool. Once the guard admits the caller, it reads the campaigns
 * directly under the campaign root and narrows them by the optional active flag, markets and date
 * bounds. The access evaluator then splits the matches into readable campaigns and a count of
 * withheld ones. Each readable campaign becomes an anonymous object that carries the caller's
 * rights on it. A 404 problem comes back only when nothing matched at all, readable or not, and
 * any exception while loading or filtering becomes a 500 problem carrying the exception message.
 */
namespace Dalnonix.Commerce.Opal.Tools.Promotion;

using Core.Model.Security;
using Core.Security;
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;

[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class CampaignFilterTool(
    CommerceToolGuard guard,
    IContentLoader contentLoader,
    ICommerceContentAccessEvaluator accessEvaluator)
{
    [OpalTool(Name = "campaign_filter")]
    [Description(
        "Filters and searches campaign data in Commerce Connect using optional criteria. " +
        "All filter parameters are optional and can be combined. Supports filtering by: active status, target markets, " +
        "valid from date, and valid until date. Returns campaigns with their details including ID, name, description, dates, and market targeting. " +
        "Campaigns the signed-in user cannot read are omitted from the list and counted in WithheldCount; each returned campaign carries an AccessRights object saying what the user may do with it.")]
    [OpalAuthorization(IdentityProviderName.OptiID)]
    public async Task<object> ExecuteAsync(CampaignFilterParameters parameters, OpalToolContext context)
    {
        // The guard runs before any content is loaded. A non-null refusal is handed back unchanged
        // as the tool result, and the first tuple element is not used here.
        var (_, refusal) = await guard.AuthorizeAsync<CampaignFilterTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        try
        {
            var result = GetMatchingCampaigns(parameters);

            // Both counts must be zero for a 404. If every match was withheld, the caller still
            // gets a 200 with an empty list, so it can report that hidden campaigns exist.
            if (result.Items.Count == 0 && result.WithheldCount == 0)
            {
                return Microsoft.AspNetCore.Http.Results.Problem(
                    detail: "No campaigns found matching the criteria",
                    statusCode: 404);
            }

            // Example: three matches of which two are unreadable give "Found 1 campaign(s). 2
            // further match(es) were withheld…", with TotalCount 1 and WithheldCount 2.
            var message = result.WithheldCount > 0
                ? $"Found {result.Items.Count} campaign(s). {result.WithheldCount} further match(es) " +
                  "were withheld because you do not have read access to them."
                : $"Found {result.Items.Count} campaign(s).";

            return new CampaignFilterResponse
            {
                StatusCode = 200,
                Message = message,
                Campaigns = result.Items.ToList(),
                TotalCount = result.Items.Count,
                WithheldCount = result.WithheldCount,
            };
        }
        catch (Exception ex)
        {
            return Microsoft.AspNetCore.Http.Results.Problem(
                detail: ex.Message,
                statusCode: 500,
                title: "Filters and searches campaign data from Commerce Connect failed");
        }
    }

    /// <summary>
    /// Each supplied filter wraps the sequence in another Where, so the criteria combine with AND.
    /// The access check comes last, so the withheld count only includes campaigns that passed every
    /// filter.
    /// </summary>
    private FilteredResult<object> GetMatchingCampaigns(CampaignFilterParameters parameters)
    {
        // GetChildren returns only the SalesCampaign children directly under the campaign root, so
        // campaigns nested deeper are not searched.
        var campaigns = contentLoader.GetChildren<SalesCampaign>(GetCampaignFolderRoot());

        if (parameters.IsActive.HasValue)
        {
            campaigns = campaigns.Where(c => c.IsActive == parameters.IsActive.Value);
        }

        // A null or empty market list applies no filter. When markets are given, a campaign with
        // null TargetMarkets is excluded, and one market in common, compared ignoring case, is
        // enough: ["us"] matches a campaign targeting ["US", "SE"].
        if (parameters.Markets is { Count: > 0 })
        {
            campaigns = campaigns.Where(c => c.TargetMarkets is not null && c.TargetMarkets.Intersect(
                        parameters.Markets,
                        StringComparer.OrdinalIgnoreCase).Any());
        }

        // TryParse uses the current culture, and a null or unparseable string leaves this filter
        // off rather than failing. A date-only value parses to midnight, so "2024-01-01" keeps
        // campaigns starting on or after that midnight and drops one that began in December and
        // runs into January.
        if (DateTime.TryParse(parameters.ValidFrom, out var validFrom))
        {
            campaigns = campaigns.Where(c => c.ValidFrom >= validFrom);
        }

        if (DateTime.TryParse(parameters.ValidUntil, out var validUntil))
        {
            // The upper bound is inclusive, and a bare date covers the whole day: ValidUntil
            // "2024-12-31" keeps a campaign that ends at 18:00 on that day.
            if (validUntil.TimeOfDay == TimeSpan.Zero) validUntil = validUntil.AddDays(1).AddTicks(-1);
            campaigns = campaigns.Where(c => c.ValidUntil <= validUntil);
        }

        // The whole filtered sequence goes to the evaluator, which returns the readable campaigns
        // together with how many it held back.
        var readable = accessEvaluator.FilterReadable(campaigns);
        // Each projection is cast to object because the response list is List<object>. Rights are
        // looked up once per returned campaign.
        var items = readable.Items.Select(c => (object)new
        {
            Name = c.Name,
            Id = c.ContentLink.ID,
            IsActive = c.IsActive,
            Code = c.Code,
            Created = c.Created,
            TargetMarkets = c.TargetMarkets,
            ValidFrom = c.ValidFrom,
            ValidUntil = c.ValidUntil,
            Description = c.Description,
            AccessRights = accessEvaluator.GetRights(c),
        }).ToList();

        return new FilteredResult<object>(items, readable.WithheldCount);
    }

    /// <summary>
    /// The create tool places new campaigns under this same root, so they show up in later searches
    /// here.
    /// </summary>
    private static ContentReference GetCampaignFolderRoot()
    {
        return SalesCampaignFolder.CampaignRoot;
    }
}

[Description("Response containing the campaigns that matched the filter, plus how many matches were withheld.")]
internal class CampaignFilterResponse
{
    [Description("The HTTP status code. 200 = success.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// Equals Campaigns.Count. Adding WithheldCount gives the number of campaigns that matched the
    /// filters.
    /// </summary>
    [Description("How many campaigns are in the Campaigns list. Withheld matches are not counted here.")]
    public int TotalCount { get; set; }

    [Description("How many matching campaigns were withheld because the signed-in user does not have read " +
        "access to them. Zero means nothing was hidden. The withheld campaigns are not identified.")]
    public int WithheldCount { get; set; }

    [Description("A message describing the result, including any withheld matches.")]
    public string Message { get; set; } = string.Empty;

    [Description("The matching campaigns the signed-in user has read access to. Each carries an " +
        "AccessRights object saying what the user may do with it.")]
    public List<object> Campaigns { get; set; } = [];
}

[Description("Optional filter parameters for searching campaigns. All filters are optional and can be combined.")]
internal class CampaignFilterParameters
{
    [Description("Optional. Filter by active status. True = active campaigns only, False = inactive only, null/omit = all campaigns.")]
    public bool? IsActive { get; set; }

    [Description("Optional. List of market identifiers to filter campaigns by target markets. Use the get-markets tool to retrieve available market IDs.")]
    public List<string>? Markets { get; set; }

    [Description("Optional. Filter campaigns starting on or after this date. Format: yyyy-MM-dd or ISO 8601 (e.g., '2024-01-01').")]
    public string? ValidFrom { get; set; }

    [Description("Optional. Filter campaigns ending on or before this date. Format: yyyy-MM-dd or ISO 8601 (e.g., '2024-12-31').")]
    public string? ValidUntil { get; set; }
}
