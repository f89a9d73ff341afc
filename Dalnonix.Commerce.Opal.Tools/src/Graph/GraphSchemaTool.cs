/*
 * Returns the Graph service's type schema so the assistant can write queries for
 * com_graph_query_executor. The schema is fetched with a fixed GraphQL introspection query and
 * kept in the shared memory cache under a single key for four hours, so only the first call in
 * each window reaches the service. On a miss the fetch is timed and written to the console, and
 * the text is cached and also saved to a JSON file. Any failure on that path, other than an I/O or
 * access error while writing the file, becomes a 500 problem. The permission check runs before the
 * cache is read, on hits as well as misses.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Graph;


/// <summary>
/// Gets the GraphQL schema from the Dalnonix Graph service.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class GraphSchemaTool
{
    private readonly CommerceToolGuard _guard;
    private readonly GraphApiClient _graphApiClient;
    /// <summary>
    /// Injected cache; because the key below is a plain string, any other code using the same cache
    /// and key shares this entry.
    /// </summary>
    private readonly IMemoryCache _cache;
    private const string SchemaCacheKey = "GraphQLSchema";
    /// <summary>
    /// Set as an expiry four hours after the entry is stored, so a schema change in the index
    /// appears only after expiry or a restart.
    /// </summary>
    private static readonly TimeSpan SchemaCacheDuration = TimeSpan.FromHours(4);

    public GraphSchemaTool(
        CommerceToolGuard guard, GraphApiClient graphApiClient, IMemoryCache cache)
    {
        _guard= guard;
        _graphApiClient= graphApiClient;
        _cache= cache;
    }

    /// <summary>
    /// Parameters for the Graph schema tool; it takes none.
    /// </summary>
    internal class GraphSchemaToolParameters
    {
    }

    /// <summary>
    /// The description doubles as query-writing guidance for the model; its example combines where,
    /// match, facets and total in one query.
    /// </summary>
    [OpalTool(Name = "com_graph_schema")]
    [Description(@"⚠️IMPORTANT: Use this tool together with the tool 'com_graph_query_executor' to get content from Commerce using GraphQL queries.
Gets the GraphQL schema from the Dalnonix Graph service.
Use 'where' when filtering content.
Use the operator 'match' for searches
Use the operator 'eq' for exact matches
Use '_fulltext' to search in all searchable fields
Create the GraphQL query with parameters, and remember them for similar requests in the future.
Use 'facets' for getting aggregated result for a field, together with name and count for the field.
Use 'filters' input for the field inside facets, to filter content outside the actual facet.
Use 'total(all:true)' to get the total items matching the query.
Use 'items' to get result for several items
Use 'item' instead of 'items' when you only expect one result back.
ACCESS NOTE: content fetched with the schema this tool describes comes from the Dalnonix Graph index and is
gated by the management-area role only. It is NOT filtered by per-item access rights, and no AccessRights are
reported. A user may therefore see an item there that they cannot open, change, or delete. Use the catalog or
marketing tools when per-item rights matter.

Example query:
    query ExampleQuery($searchPhrase: String, $contentTypes: [String!]) {
      _Content(where: { _fulltext: { match: $searchPhrase } }) {
        total(all: true)
        facets {
          ContentType(filters: $contentTypes) {
            name
            count
          }
        }
        items {
          Name
          Language
          Status
          _fulltext
        }
      }
    }")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(GraphSchemaToolParameters parameters, OpalToolContext context)
    {
        // Checked before the cache lookup, so a refused caller gets the refusal even when the
        // schema is already cached.
        var refusal = (await _guard.AuthorizeAsync<GraphSchemaTool>(context)).Refusal;
        if (refusal is not null) return refusal;

        // A miss, or a cached value that is not a string, enters the block; after it schema is
        // definitely assigned, because the only other way out is the return in the catch.
        if (_cache.Get<string>(SchemaCacheKey) is not string schema)
        {
            // GetSchemaQuery only builds the query text; nothing is sent until the next step.
            var query = GetSchemaQuery();

            try
            {
                // Execute direct GraphQL query
                Stopwatch stopwatch = Stopwatch.StartNew();
                // Uses the request's cancellation token; two calls that miss at the same time both
                // fetch, and the later Set replaces the earlier entry.
                schema = await _graphApiClient.ExecuteGraphQueryAsync(query, context.CancellationToken);
                stopwatch.Stop();
                // Goes to standard output rather than a logger, and only on cache misses.
                Console.WriteLine($"GraphQL schema request time: {stopwatch.ElapsedMilliseconds} ms");

                // Stored before the file write, so the next call is served from the cache even if
                // the write throws.
                _cache.Set(SchemaCacheKey, schema, SchemaCacheDuration);
                // The relative path resolves against the process working directory, and each miss
                // overwrites the file. A copy that cannot be written does not discard the schema.
                try { await File.WriteAllTextAsync($"GraphSchemaResult.json", schema); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            catch (Exception ex)
            {
                // A failure in the fetch ends here with the exception text.
                return Results.Problem(
                    detail: ex.Message,
                    statusCode: StatusCodes.Status500InternalServerError,
                    title: "Graph API search failed");
            }
        }
        // Returned as the string the client produced, whether it came from the cache or from the
        // fetch just made.
        return schema;
    }

    /// <summary>
    /// Builds a GraphQL introspection query over __schema: for each type it asks for the fields and
    /// their arguments, input fields, interfaces, enum values and possible types. Type references
    /// unwrap only one ofType level, so for [String!]! the result shows NON_NULL wrapping LIST but
    /// never reaches the innermost String name.
    /// </summary>
    private static string GetSchemaQuery()
    {
        return @"
        {
            __schema {
            types {
              name
              kind
              description
              fields {
                name
                description
                args {
                  name
                  description
                  type {
                    name
                    kind
                    ofType {
                      name
                      kind
                    }
                  }
                  defaultValue
                }
                type {
                  name
                  kind
                  ofType {
                    name
                    kind
                  }
                }
                isDeprecated
                deprecationReason
              }
              inputFields {
                name
                description
                type {
                  name
                  kind
                  ofType {
                    name
                    kind
                  }
                }
                defaultValue
              }
              interfaces {
                name
                kind
              }
              enumValues {
                name
                description
                isDeprecated
                deprecationReason
              }
              possibleTypes {
                name
                kind
              }
            }
          }
        }";
    }
}
