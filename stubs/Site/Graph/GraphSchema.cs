/*
 * Stand-in for the Dalnonix Graph content-search service: the GraphQL schema it serves over its index
 * of the catalog content (GraphIndex). Two root fields search the index: Content, whose items are the
 * IContent interface (CatalogContent, NodeContent, ProductContent, VariationContent, ...), and _Content,
 * whose items are flat and carry the _fulltext text that matched. Both take (where, limit) and answer
 * with total, items, item (the first match) and facets. Introspection comes with the engine.
 */
using GraphQL;
using GraphQL.Conversion;
using GraphQL.Types;
using GraphQLParser.AST;

namespace Dalnonix.Stubs.Site.Graph;

/// <summary>
/// Builds its GraphQL types in the constructor and answers both root fields with one resolver,
/// Search, which rebuilds the index from the request's services on each call, keeps the items that
/// pass the where filter, and fills each item's Fulltext with its searchable texts that contain any
/// match word, leaving it empty when no match is given. The ContentType facet is counted before the
/// facet's own filters are applied. ContentTypeFacetFilters reads those filters straight from the
/// query syntax, and they then narrow the matches, so total counts the narrowed list while limit
/// only cuts items. The IContent interface copies its fields from a throwaway object type built by
/// AddContentFields, so the interface and every concrete type share one field list. ResolveType
/// picks the concrete type by the item's Type name.
/// </summary>
internal sealed class GraphSchema : Schema
{
    public GraphSchema()
    {
        // Field names stay as written (Name, ContentLink, ...), not camel-cased.
        NameConverter = DefaultNameConverter.Instance;

        var link = new ObjectGraphType<GraphLink> { Name = "ContentReference" };
        link.Field<IntGraphType>("Id").Resolve(c => c.Source.Id);
        link.Field<StringGraphType>("ProviderName").Resolve(c => c.Source.ProviderName);

        var language = new ObjectGraphType<GraphLanguage> { Name = "ContentLanguage" };
        language.Field<StringGraphType>("Name").Resolve(c => c.Source.Name);
        language.Field<StringGraphType>("DisplayName").Resolve(c => c.Source.DisplayName);

        var price = new ObjectGraphType<GraphPrice> { Name = "MarketPrice" };
        price.Field<StringGraphType>("Currency").Resolve(c => c.Source.Currency);
        price.Field<StringGraphType>("MarketId").Resolve(c => c.Source.MarketId);
        price.Field<DecimalGraphType>("Price").Resolve(c => c.Source.Price);

        // The interface declares the fields every content type has; the object types resolve them.
        var content = new InterfaceGraphType<GraphItem> { Name = "IContent", Description = "Catalog content of any type." };
        var common = new ObjectGraphType<GraphItem>();
        AddContentFields(common, link, language);
        foreach (var field in common.Fields)
        {
            content.AddField(new FieldType { Name = field.Name, Description = field.Description, Type = field.Type, ResolvedType = field.ResolvedType });
        }

        var types = GraphItem.TypeNames.ToDictionary(name => name, name => ContentType(name, content, link, language, price));
        content.ResolveType = item => types[((GraphItem)item).Type];
        foreach (var type in types.Values) RegisterType(type);

        var searchItem = new ObjectGraphType<GraphItem> { Name = "_ContentItem", Description = "Catalog content found by a fulltext search." };
        searchItem.Field<StringGraphType>("Name").Resolve(c => c.Source.Name);
        searchItem.Field("ContentLink", link).Resolve(c => c.Source.ContentLink);
        searchItem.Field<StringGraphType>("Language").Resolve(c => c.Source.Language.Name);
        searchItem.Field<StringGraphType>("Status").Resolve(c => c.Source.Status);
        searchItem.Field<ListGraphType<StringGraphType>>("_fulltext")
            .Description("The searchable texts of the item that matched the fulltext search.")
            .Resolve(c => c.Source.Fulltext);

        var facetValue = new ObjectGraphType<GraphFacetValue> { Name = "FacetValue" };
        facetValue.Field<StringGraphType>("name").Resolve(c => c.Source.Name);
        facetValue.Field<IntGraphType>("count").Resolve(c => c.Source.Count);

        var facets = new ObjectGraphType<GraphSearchResult> { Name = "ContentFacets" };
        facets.Field("ContentType", new ListGraphType(facetValue))
            .Description("Matching items counted per content type. 'filters' keeps only items of those types in total and items; the counts ignore it.")
            .Argument<ListGraphType<StringGraphType>>(FiltersArgument)
            .Resolve(c => c.Source.ContentTypeFacet);

        var where = WhereInput();
        var query = new ObjectGraphType { Name = "Query" };
        query.Field("Content", SearchOutput("ContentOutput", content, facets))
            .Description("Catalog content, filtered by 'where'.")
            .Argument(where, "where").Argument<IntGraphType>("limit", a => a.DefaultValue = DefaultLimit)
            .Resolve(Search);
        query.Field("_Content", SearchOutput("_ContentOutput", searchItem, facets))
            .Description("Catalog content for fulltext searches: where: { _fulltext: { match: \"words\" } }.")
            .Argument(where, "where").Argument<IntGraphType>("limit", a => a.DefaultValue = DefaultLimit)
            .Resolve(Search);
        Query = query;
    }

    private const string FiltersArgument = "filters";
    private const int DefaultLimit = 20;

    /// <summary>A plain total stops counting here; total(all: true) counts every match.</summary>
    private const int TotalCap = 10000;

    private static void AddContentFields(ObjectGraphType<GraphItem> type, IGraphType link, IGraphType language)
    {
        type.Field<StringGraphType>("Name").Resolve(c => c.Source.Name);
        type.Field<ListGraphType<StringGraphType>>("ContentType").Resolve(c => c.Source.ContentType);
        type.Field("ContentLink", link).Resolve(c => c.Source.ContentLink);
        type.Field("ParentLink", link).Resolve(c => c.Source.ParentLink);
        type.Field("Language", language).Resolve(c => c.Source.Language);
        type.Field<DateTimeGraphType>("Created").Resolve(c => c.Source.Created);
        type.Field<DateTimeGraphType>("Changed").Resolve(c => c.Source.Changed);
    }

    private static ObjectGraphType<GraphItem> ContentType(
        string name, IInterfaceGraphType content, IGraphType link, IGraphType language, IGraphType price)
    {
        var type = new ObjectGraphType<GraphItem> { Name = name };
        AddContentFields(type, link, language);
        type.AddResolvedInterface(content);
        if (name == GraphItem.CatalogType)
        {
            type.Field<StringGraphType>("DefaultCurrency").Resolve(c => c.Source.DefaultCurrency);
            type.Field<StringGraphType>("DefaultLanguage").Resolve(c => c.Source.DefaultLanguage);
            type.Field<StringGraphType>("WeightBase").Resolve(c => c.Source.WeightBase);
            type.Field<StringGraphType>("LengthBase").Resolve(c => c.Source.LengthBase);
            return type;
        }

        type.Field<StringGraphType>("Code").Resolve(c => c.Source.Code);
        type.Field<StringGraphType>("DisplayName").Resolve(c => c.Source.DisplayName);
        type.Field<StringGraphType>("SeoUri").Resolve(c => c.Source.SeoUri);
        if (name == GraphItem.VariationType)
        {
            type.Field("PricePerMarket", new ListGraphType(price)).Resolve(c => c.Source.PricePerMarket);
        }

        return type;
    }

    private static ObjectGraphType<GraphSearchResult> SearchOutput(string name, IGraphType item, IGraphType facets)
    {
        var output = new ObjectGraphType<GraphSearchResult> { Name = name };
        output.Field<IntGraphType>("total")
            .Description($"The number of matching items; without all: true it stops counting at {TotalCap}.")
            .Argument<BooleanGraphType>("all")
            .Resolve(c => c.GetArgument<bool>("all") ? c.Source.Total : Math.Min(c.Source.Total, TotalCap));
        output.Field("items", new ListGraphType(item)).Resolve(c => c.Source.Items);
        output.Field("item", item).Description("The first matching item, or null.").Resolve(c => c.Source.Items.FirstOrDefault());
        output.Field("facets", facets).Resolve(c => c.Source);
        return output;
    }

    private static InputObjectGraphType WhereInput()
    {
        var text = new InputObjectGraphType { Name = "StringFilterInput" };
        text.Field<StringGraphType>("eq").Description("Exactly this value.");
        text.Field<ListGraphType<StringGraphType>>("in").Description("Any of these values.");
        text.Field<StringGraphType>("like").Description("A pattern: % stands for any text, _ for one character; case is ignored.");
        text.Field<StringGraphType>("match").Description("Every word occurs in the text; case is ignored.");

        var id = new InputObjectGraphType { Name = "IdFilterInput", Description = "An id: 5, \"5\" or \"5__CatalogContent\"." };
        id.Field<IdGraphType>("eq");

        var flag = new InputObjectGraphType { Name = "BooleanFilterInput" };
        flag.Field<BooleanGraphType>("eq");

        var link = new InputObjectGraphType { Name = "ContentReferenceFilterInput" };
        link.Field("Id", id);

        var where = new InputObjectGraphType { Name = "ContentWhereInput", Description = "Every filter given must hold." };
        where.Field("_fulltext", text).Description("Searches the name, display name and code.");
        where.Field("Name", text);
        where.Field("Code", text);
        where.Field("ContentType", text);
        where.Field("ParentLink", link);
        where.Field("IsAvailable", flag).Description("Published and inside its publish window.");
        return where;
    }

    private static GraphSearchResult Search(IResolveFieldContext context)
    {
        var where = context.GetArgument<Dictionary<string, object?>>("where") ?? [];
        var words = where.GetValueOrDefault("_fulltext") is IDictionary<string, object?> fulltext && fulltext.TryGetValue("match", out var match)
            ? GraphIndex.Words(match as string)
            : [];
        var matches = GraphIndex.Build(context.RequestServices!)
            .Where(item => GraphIndex.Matches(item, where))
            .Select(item => item with { Fulltext = [.. item.Searchable.Where(text => words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase)))] })
            .ToList();

        var facet = matches.SelectMany(item => item.ContentType).GroupBy(type => type)
            .Select(group => new GraphFacetValue(group.Key, group.Count())).OrderByDescending(f => f.Count).ThenBy(f => f.Name).ToList();
        var facetFilters = ContentTypeFacetFilters(context);
        if (facetFilters is { Count: > 0 })
        {
            matches = [.. matches.Where(item => item.ContentType.Any(facetFilters.Contains))];
        }

        return new GraphSearchResult(matches.Count, [.. matches.Take(context.GetArgument<int>("limit"))], facet);
    }

    /// <summary>
    /// The 'filters' of facets { ContentType(filters: ...) } in this root field's selection: they narrow
    /// total and items, so they are read here, before the facet field itself resolves.
    /// </summary>
    private static List<string>? ContentTypeFacetFilters(IResolveFieldContext context)
    {
        var facets = context.FieldAst.SelectionSet?.Selections.OfType<GraphQLField>().FirstOrDefault(f => f.Name.StringValue == "facets");
        var contentType = facets?.SelectionSet?.Selections.OfType<GraphQLField>().FirstOrDefault(f => f.Name.StringValue == "ContentType");
        var value = contentType?.Arguments?.Items.FirstOrDefault(a => a.Name.StringValue == FiltersArgument)?.Value;
        if (value is GraphQLVariable variable)
        {
            return context.Variables.ValueFor(variable.Name.StringValue, null) is IEnumerable<object?> given ? [.. given.OfType<string>()] : null;
        }

        return value switch
        {
            GraphQLListValue list => [.. list.Values?.OfType<GraphQLStringValue>().Select(v => v.Value.ToString()) ?? []],
            GraphQLStringValue single => [single.Value.ToString()],
            _ => null
        };
    }
}
