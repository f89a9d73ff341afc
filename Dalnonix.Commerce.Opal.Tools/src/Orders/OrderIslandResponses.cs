/*
 * Builds an error-typed island response for the order tools.
 */
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;

/// <summary>Builds Opal island (UI card) responses for the order tools.</summary>
internal static class OrderIslandResponses
{
    /// <summary>
    /// The card has one island holding a hidden key field with the title and a visible message
    /// field. Its Type 'error' sets it apart from the confirmation card, which sets no Type.
    /// </summary>
    public static IslandResponse Error(string title, string message)
    {
        return new IslandResponse
        {
            Type = "error",
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        Fields =
                        [
                            new IslandField { Name = "key", Label = "Title", Type = "string", Value = title, Hidden = true },
                            new IslandField { Name = "message", Label = "Error", Type = "string", Value = message }
                        ]
                    }
                ]
            }
        };
    }
}
