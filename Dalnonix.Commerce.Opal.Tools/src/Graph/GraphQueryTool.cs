/*
 * Runs a GraphQL query written by the assistant against the Dalnonix Graph service and returns
 * the raw result. After the catalog-scope permission check, the query text is passed unchanged to
 * GraphApiClient together with the request's cancellation token. Any exception is turned into a
 * 500 problem carrying its message. Access is decided by that one permission check, not item by
 * item, as the tool description tells the model.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Graph;

/// <summary>
/// Search tool for Dalnonix Graph Query
/// Queries content from the Dalnonix Graph service
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class GraphQueryTool
{
    private readonly CommerceToolGuard _guard;
    private readonly GraphApiClient _graphApiClient;

    public GraphQueryTool(
        CommerceToolGuard guard, GraphApiClient graphApiClient)
    {
        _guard = guard;
        _graphApiClient = graphApiClient;
    }

    /// <summary>
    /// Parameters for Graph API search
    /// </summary>
    internal class GraphQueryExecutorToolParameters
    {
        /// <summary>
        /// The required modifier forces object initializers to set the property, while [Required]
        /// marks it for data-annotation validation.
        /// </summary>
        [Required]
        [Description("The GraphQL query to execute")]
        public required string GraphQLQuery { get; set; }
    }

    /// <summary>
    /// Each of the two Graph descriptions names the other tool, so renaming either tool means
    /// updating both texts.
    /// </summary>
    [OpalTool(Name = "com_graph_query_executor")]
    [Description(@"⚠️IMPORTANT: Use this tool together with the tool 'com_graph_schema' to get content from Commerce using GraphQL queries.
Executes a GraphQL query to get content from Commerce using the Dalnonix Graph service.
ACCESS NOTE: results come from the Dalnonix Graph index and are gated by the management-area role only.
They are NOT filtered by per-item access rights, and no AccessRights are reported. A user may therefore
see an item here that they cannot open, change, or delete. Use the catalog or marketing tools when
per-item rights matter.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(GraphQueryExecutorToolParameters parameters, OpalToolContext context)
    {
        // Keyed on GraphQueryTool, whose attribute puts it under the catalog scope rather than
        // orders.
        var refusal = (await _guard.AuthorizeAsync<GraphQueryTool>(context)).Refusal;
        if (refusal is not null) return refusal;

        // Execute direct GraphQL query
        try
        {
            // The result is returned exactly as the client produced it, with no reshaping.
            return await _graphApiClient.ExecuteGraphQueryAsync(parameters.GraphQLQuery, context.CancellationToken);
        }
        catch (Exception ex)
        {
            // If a cancellation surfaces as an exception, it also lands here and is reported as a
            // 500.
            return Results.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Graph API search failed");
        }
    }
}
