/*
 * Stand-in for the host's inventory service (Mediachase.Commerce.InventoryService): stock records per
 * entry code and warehouse, in memory, seeded by the site.
 */
namespace Mediachase.Commerce.InventoryService;

public class InventoryRecord
{
    public string CatalogEntryCode { get; set; } = "";
    public string WarehouseCode { get; set; } = "";
    public decimal PurchaseAvailableQuantity { get; set; }

    /// <summary>Stock that can be promised on top of what is on hand (e.g. an incoming delivery).</summary>
    public decimal AdditionalQuantity { get; set; }
}

public interface IInventoryService
{
    InventoryRecord? Get(string catalogEntryCode, string warehouseCode);
}

public class InMemoryInventoryService(IEnumerable<InventoryRecord> records) : IInventoryService
{
    private readonly List<InventoryRecord> _records = [.. records];

    public InventoryRecord? Get(string catalogEntryCode, string warehouseCode) =>
        _records.FirstOrDefault(r => string.Equals(r.CatalogEntryCode, catalogEntryCode, StringComparison.OrdinalIgnoreCase) &&
                                     string.Equals(r.WarehouseCode, warehouseCode, StringComparison.OrdinalIgnoreCase));
}
