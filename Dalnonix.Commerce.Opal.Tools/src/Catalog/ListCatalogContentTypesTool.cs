/*
 * Backs the tool that lists the catalog content types an assistant can create. Once the access
 * guard passes, the call reads every type once to confirm that any exist. It then swaps in the
 * narrower list for the requested BaseType and maps each type to a ContentTypeInfo holding Name
 * and FullName. A BaseType outside the three known values falls back to returning every type.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using EPiServer.DataAbstraction;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Opal.Tools;
using EPiServer.Logging;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Parameters for listing concrete content types.
/// </summary>
[Description("Parameters for listing concrete content types.")]
internal class ListContentTypesParameters
{
    /// <summary>
    /// Base type to filter content types. Valid values: "Catalog", "Node", "Entry".
    /// - "Catalog": Returns CatalogContent type only
    /// - "Node": Returns NodeContent type
    /// - "Entry": Returns ProductContent and VariationContent types
    /// </summary>
    /// <example>
    /// Catalog
    /// </example>
    [Description("The base type to filter. Must be one of: 'Catalog', 'Node', or 'Entry'.")]
    [Required]
    public required string BaseType { get; set; }
}

/// <summary>
/// The permission attribute ties this tool to the catalog scope that CommerceToolGuard checks
/// before any work is done.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class ListCatalogContentTypesTool(IContentTypesService contentTypesService, CommerceToolGuard guard)
{
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(ListCatalogContentTypesTool));

    private readonly IContentTypesService _contentTypesService = contentTypesService;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// Lists available catalog content types for creating new content
    /// </summary>
    [OpalTool(Name = "catalog_content_types_list")]
    [Description("Lists all available catalog content types for creating new content. " +
                 "USE THIS TOOL WHEN: (1) User wants to create content but you don't know what types are available " +
                 "(2) User asks 'what product types can I create?' or 'what types are available?' (3) Before calling catalog_content_create to discover available ContentType values " +
                 "\nREQUIRED PARAMETER: BaseType - Must be EXACTLY one of: 'Catalog', 'Node', or 'Entry' - " +
                 "'Catalog' = List catalog types (CatalogContent) - " +
                 "'Node' = List category/node types (NodeContent, custom node types) - " +
                 "'Entry' = List product/variant types (ProductContent, VariationContent, FashionProduct, FashionVariant, etc.) " +
                 "\nRETURNS: List of types with Name and FullName. Use FullName as ContentType parameter when calling catalog_content_create. " +
                 "\nEXAMPLES: " +
                 "- Before creating product: {BaseType: 'Entry'} → Returns FashionProduct, FashionVariant, etc. " +
                 "- Before creating category: {BaseType: 'Node'} → Returns NodeContent, FashionNode, etc. " +
                 "- Before creating catalog: {BaseType: 'Catalog'} → Returns CatalogContent")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        ListContentTypesParameters parameters,
        OpalToolContext context)
    {
        // Authorization runs before logging or any type lookup, so a refused call leaves no
        // invocation entry.
        var (_, refusal) = await _guard.AuthorizeAsync<ListCatalogContentTypesTool>(context);
        if (refusal is not null)
        {
            // The refusal from the guard is returned as it stands.
            return refusal;
        }

        _logger.Invoked(TypesToolName, parameters);

        // The full list serves only the emptiness check and the default branch; each recognised
        // BaseType replaces it with its own list.
        var types = _contentTypesService.GetAllTypes();

        // Only the full list is checked here, so a recognised BaseType whose own list is empty
        // still returns 200 with no Types.
        if (types is null || !types.Any())
        {
            _logger.Rejected(TypesToolName, StatusCodes.Status404NotFound, "No types found");
            return Results.Problem(
                detail: "No types found",
                statusCode: StatusCodes.Status404NotFound
            );
        }

        // Filter based on BaseType parameter
        switch (parameters.BaseType)
        {
            // Matching is exact and case-sensitive: 'entry' or 'catalog' falls through to the
            // default branch.
            case "Catalog":
                types = _contentTypesService.GetCustomCatalogTypes();
                break;
            case "Node":
                types = _contentTypesService.GetAllNodeTypes();
                break;
            case "Entry":
                types = _contentTypesService.GetAllEntryTypes();
                break;
            default:
                // Default: return all types (no filtering)
                _logger.Succeeded(TypesToolName,
                    $"BaseType '{parameters.BaseType}' is not one of Catalog/Node/Entry; returned all {types.Count()} type(s) unfiltered");
                // This branch returns the type objects themselves, not a ListContentTypesResponse
                // of ContentTypeInfo entries, so its result has a different shape.
                return types;
        }

        // FullName falls back to Name when it is null, so every entry has a value to pass on as a
        // ContentType.
        var result = types.Select(ct => new ContentTypeInfo
        {
            Name = ct.Name,
            FullName = ct.FullName ?? ct.Name
        }).ToList();
        _logger.Succeeded(TypesToolName, $"returned {result.Count} '{parameters.BaseType}' type(s)");

        return new ListContentTypesResponse
        {
            StatusCode = StatusCodes.Status200OK,
            Message = "Catalog content types retrieved successfully.",
            Types = result
        };
    }

    private const string TypesToolName = "catalog_content_types_list";
}
