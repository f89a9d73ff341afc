/*
 * Passes a caller-supplied GraphQL query to the Dalnonix Graph client and returns its result,
 * once the access guard has allowed the call. The query text is forwarded exactly as given. Errors
 * from the client become a 500 problem result whose detail is the exception message. Two helpers
 * escape strings for GraphQL literals and narrow a content type name to a known set.
 */
using System.ComponentModel;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Others;

[Obsolete("This tool is deprecated and will be removed in future versions. Use <see cref=\"GraphQueryTool\"/> instead.")]
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class SearchGraphTool(CommerceToolGuard guard, GraphApiClient graphApiClient)
{

    [OpalTool(name: "commerce_search_graph")]

    [Description("""

        - Fulltext search in Commerce Connect using the Dalnonix Graph service. Uses semantic search with keywords to find content.
        - Returns a JSON response, including the content key, display name, text and URL.
        - The '_fulltext' property that is returned contains text that matched the query.
        - ACCESS NOTE: results come from the Dalnonix Graph index and are gated by the management-area role only. They are
          NOT filtered by per-item access rights, and no AccessRights are reported. A user may therefore see an item here that
          they cannot open, change, or delete. Use the catalog or marketing tools when per-item rights matter.
        """)]
    [OpalAuthorization("OptiID")]
    public async Task<object> ExecuteAsync(
        GraphQLQueryParameters parameters,
        OpalToolContext context)
    {
        (_, CommerceToolRefusal? refusal) = await guard.AuthorizeAsync<SearchGraphTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        try
        {
            // The tool context's cancellation token is handed on, so the Graph call can stop if
            // the request is cancelled.
            return await graphApiClient.ExecuteGraphQueryAsync(parameters.Query, context.CancellationToken);
        }
        catch (Exception ex)
        {
            return Results.Problem(
                ex.Message,
                statusCode: 500,
                title: "Graph API search failed");
        }
    }

    /// <summary>
    /// Escapes quotes, backslashes, newline, carriage return, tab, backspace and form feed with a
    /// backslash, so a"b becomes a\"b. Null or empty input gives an empty string.
    /// </summary>
    private static string EscapeGraphQLString(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        // Capacity starts at the input length, and each escaped character adds one more.
        var escaped = new System.Text.StringBuilder(input.Length);

        foreach (var c in input)
        {
            switch (c)
            {
                case '"':
                    escaped.Append("\\\"");
                    break;
                case '\\':
                    escaped.Append("\\\\");
                    break;
                case '\n':
                    escaped.Append("\\n");
                    break;
                case '\r':
                    escaped.Append("\\r");
                    break;
                case '\t':
                    escaped.Append("\\t");
                    break;
                case '\b':  // backspace
                    escaped.Append("\\b");
                    break;
                case '\f':  // form feed
                    escaped.Append("\\f");
                    break;
                default:
                    escaped.Append(c);
                    break;
            }
        }

        return escaped.ToString();
    }

    /// <summary>
    /// Returns the name unchanged when it is in the set of catalog content types, and "Content" for
    /// empty or unknown names. The set uses the default comparer, so case must match exactly.
    /// </summary>
    private string GetContentTypeFilter(string contentType)
    {
        if (string.IsNullOrEmpty(contentType))
        {
            return "Content";
        }

        var validTypes = new HashSet<string>
        {
            "ProductContent", "VariationContent", "CatalogContent", "BundleContent", "PackageContent", "DymamicPackageContent", "NodeContent"
        };

        return validTypes.Contains(contentType) ? contentType : "Content";
    }
}

/// <summary>
/// Parameters for the Graph query tool
/// </summary>
internal class GraphQLQueryParameters
{
    [Description("The GraphQL query to execute")]
    public string Query { get; set; } = string.Empty;
}
