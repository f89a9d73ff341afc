/*
 * Fixes the names that the assistant tools use and the enums that classify them. CommerceToolScope
 * puts each tool into orders, catalog or marketing work. CommerceToolDeclarationKind records
 * whether access to a tool is checked, exempt, or not yet stated. The names are compile-time
 * constants, so a changed value is built into every place that uses it.
 */
namespace Dalnonix.Commerce.Opal.Tools;

internal enum CommerceToolScope
{
    Orders,
    Catalog,
    Marketing
}

internal enum CommerceToolDeclarationKind
{
    /// <summary>
    /// As the first member, Undeclared is the enum's default value of 0, so a field that is never
    /// set reads as Undeclared.
    /// </summary>
    Undeclared,
    /// <summary>
    /// Gated marks a tool whose access is checked, and Exempt one whose access is not.
    /// </summary>
    Gated,
    Exempt
}

internal static class ToolNames
{
    /// <summary>
    /// As a const bool, any branch that tests it is settled at compile time, and here it is always
    /// true.
    /// </summary>
    public const bool IsDebug = true;

    /// <summary>
    /// A prefix that ends in an underscore, matching the snake_case shape of the names below.
    /// </summary>
    public const string DebugPrefix = "debug_";

    public const string ExampleToolName = "example_tool";
    /// <summary>
    /// Like SearchGraphToolName, this name starts with commerce_ rather than with its own area, as
    /// most names here do.
    /// </summary>
    public const string MarketToolName = "commerce_list_market";
    public const string GetValidatorPropertiesToolName = "get_validator_properties";

    public const string CampaignTypesToolName = "campaign_types_list";
    public const string CampaignFilterToolName = "campaign_filter";
    public const string CampaignDetailToolName = "campaign_detail";
    public const string CampaignCreateToolName = "campaign_create";
    public const string CampaignUpdateToolName = "campaign_update";

    public const string PromotionTypesToolName = "promotion_types_list";
    public const string PromotionFilterToolName = "promotion_filter";
    public const string PromotionDetailToolName = "promotion_detail";
    public const string PromotionCreateToolName = "promotion_create";
    public const string PromotionCloneToolName = "promotion_clone";
    public const string PromotionUpdateToolName = "promotion_update";
    /// <summary>
    /// This name puts promotion_ first and the action last, unlike DynamicPromotionUpdateToolName's
    /// own word order.
    /// </summary>
    public const string DynamicPromotionUpdateToolName = "promotion_dynamic_update";
    public const string PromotionListBySalesToolName = "promotion_list_by_sales";
    public const string PromotionPropertiesToolName = "promotion_properties";

    public const string CatalogQueryToolName = "catalog_query";
    public const string SearchGraphToolName = "commerce_search_graph";

    public const string CatalogContentTypesToolName = "catalog_content_types_list";
    public const string CatalogContentDetailToolName = "catalog_content_detail";
    public const string CatalogContentCreateToolName = "catalog_content_create";
    public const string CatalogContentRemoveToolName = "catalog_content_remove";
    public const string CatalogContentUpdateToolName = "catalog_content_update";
    public const string CatalogContentMoveToolName = "catalog_content_move";
    public const string CatalogContentLinkToolName = "catalog_content_link";
    public const string CatalogContentSearchToolName = "catalog_content_search";

    /// <summary>
    /// Each order tool name begins with order_, and the two link names end in _link.
    /// </summary>
    public const string OrderFilterToolName = "order_filter";
    public const string OrderDetailToolName = "order_detail";
    public const string OrderCancelToolName = "order_cancel";
    public const string OrderStatusUpdateToolName = "order_status_update";
    public const string OrderShipmentUpdateToolName = "order_shipment_update";
    public const string OrderReturnInitToolName = "order_return_init";
    public const string OrderReturnLinkToolName = "order_return_link";
    public const string OrderDetailLinkToolName = "order_detail_link";
}
