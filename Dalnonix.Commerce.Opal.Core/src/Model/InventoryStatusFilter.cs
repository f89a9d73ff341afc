/*
 * Inventory states used as filter values: in stock, out of stock, not tracked.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public enum InventoryStatusFilter
{
    InStock,
    OutOfStock,
    NotTracked
}
