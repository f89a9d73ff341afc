/*
 * Stand-in for the host's inventory bits that orders use (Mediachase.Commerce.Inventory and
 * .InventoryService.BusinessLogic): a line item's tracking status, and the operation keys a shipment
 * keeps for its inventory requests, written "{RequestType}:{BackorderRequestedChange}".
 */
using System.Globalization;

namespace Mediachase.Commerce.Inventory
{
    public enum InventoryTrackingStatus
    {
        Enabled,
        Disabled
    }
}

namespace Mediachase.Commerce.InventoryService.BusinessLogic
{
    public enum InventoryRequestType
    {
        Confirmation
    }

    public class InventoryChange
    {
        public decimal BackorderRequestedChange { get; set; }
    }

    public class OperationKeySerializer
    {
        public bool TryDeserialize(string key, out InventoryRequestType requestType, out InventoryChange change)
        {
            change = new InventoryChange();
            var parts = key.Split(':');
            if (parts.Length == 2 && Enum.TryParse(parts[0], true, out requestType) &&
                decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var backorder))
            {
                change.BackorderRequestedChange = backorder;
                return true;
            }

            requestType = default;
            return false;
        }
    }
}
