/*
 * Stand-in for the host's record of a promotion applied to an order (EPiServer.Commerce.Marketing
 * .PromotionInformation): what it saved, its coupon, and for an entry-level or manual discount the
 * entry code it applies to.
 */
namespace EPiServer.Commerce.Marketing;

public class PromotionInformation
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? CouponCode { get; set; }
    public decimal SavedAmount { get; set; }
    public string? EntryCode { get; set; }
    public bool IsManual { get; set; }
}
