/*
 * Stand-in for the host's database-backed order managers and their data sets (Mediachase.Commerce.Orders
 * .Managers and .Dto): the configured return reasons, and the shipping methods with the handoff
 * (collect in store) checks. The site seeds them once at start.
 */
using Mediachase.Commerce.Orders.Dto;

namespace Mediachase.Commerce.Orders.Dto
{
    public class ReturnReasonsDto
    {
        public List<ReturnReasonDictionaryRow> ReturnReasonDictionary { get; } = [];

        public class ReturnReasonDictionaryRow
        {
            public string ReturnReasonText { get; set; } = "";
        }
    }

    public class ShippingMethodDto
    {
        public List<ShippingMethodRow> ShippingMethod { get; } = [];

        public class ShippingMethodRow
        {
            public Guid ShippingMethodId { get; set; }

            public string Name { get; set; } = "";

            public string DisplayName { get; set; } = "";

            public decimal BasePrice { get; set; }

            /// <summary>Collected at a store (handoff) rather than shipped.</summary>
            public bool IsHandoff { get; set; }
        }
    }
}

namespace Mediachase.Commerce.Orders.Managers
{
    public static class ReturnReasonsManager
    {
        private static List<ReturnReasonsDto.ReturnReasonDictionaryRow> _reasons = [];

        public static void Seed(IEnumerable<ReturnReasonsDto.ReturnReasonDictionaryRow> reasons) => _reasons = [.. reasons];

        /// <summary>The configured reasons (the stand-in keeps no inactive ones).</summary>
        public static ReturnReasonsDto GetReturnReasonsDto(bool returnInactive)
        {
            var dto = new ReturnReasonsDto();
            dto.ReturnReasonDictionary.AddRange(_reasons);
            return dto;
        }
    }

    public static class ShippingManager
    {
        private static List<ShippingMethodDto.ShippingMethodRow> _methods = [];
        private static HashSet<string> _handoffLocations = [];

        public static void Seed(IEnumerable<ShippingMethodDto.ShippingMethodRow> methods, IEnumerable<string> handoffLocationAddressIds)
        {
            _methods = [.. methods];
            _handoffLocations = new HashSet<string>(handoffLocationAddressIds, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The method with that id; an empty data set when there is none.</summary>
        public static ShippingMethodDto GetShippingMethod(Guid shippingMethodId)
        {
            var dto = new ShippingMethodDto();
            dto.ShippingMethod.AddRange(_methods.Where(m => m.ShippingMethodId == shippingMethodId));
            return dto;
        }

        public static bool IsHandoffShippingMethod(string shippingMethodName) =>
            _methods.Any(m => m.IsHandoff && string.Equals(m.Name, shippingMethodName, StringComparison.OrdinalIgnoreCase));

        public static bool AddressIsHandoffLocation(string addressId) => _handoffLocations.Contains(addressId);
    }
}
