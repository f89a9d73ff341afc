/*
 * Stand-in for the host's marketing model (EPiServer.Commerce.Marketing): sales campaigns and the folder
 * they are stored under, promotions, the parts a promotion is built from (coupon, schedule, redemption
 * limits, conditions and rewards), the concrete promotion types, and the sales statistics kept per
 * promotion. Campaigns and promotions are content in the host's one content store. The data annotations
 * on a promotion are what the host's editor shows and validates; a campaign's only say what it requires.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.Core;

namespace EPiServer.Commerce.Marketing
{
    /// <summary>The folder all campaigns are stored under.</summary>
    public class SalesCampaignFolder : BasicContent
    {
        /// <summary>The campaign folder's link; the site sets it when it seeds the folder.</summary>
        public static ContentReference CampaignRoot { get; set; } = ContentReference.EmptyReference;
    }

    public class SalesCampaign : BasicContent
    {
        [Required]
        public override string Name { get; set; } = "";

        public virtual string Code { get; set; } = "";

        public virtual string Description { get; set; } = "";

        public virtual bool IsActive { get; set; }

        [Required]
        public virtual DateTime ValidFrom { get; set; }

        [Required]
        public virtual DateTime ValidUntil { get; set; }

        public virtual IList<string> TargetMarkets { get; set; } = [];

        public virtual IList<Guid> VisitorGroups { get; set; } = [];

        public virtual decimal RevenueGoal { get; set; }
    }

    /// <summary>What a promotion's reward is: a share of the price, an amount off, or free items.</summary>
    public enum DiscountType
    {
        PercentageDiscount,
        AmountDiscount,
        FreeItem
    }

    /// <summary>
    /// A promotion: content stored under its campaign. The concrete types add the condition that makes it
    /// apply and the reward it gives.
    /// </summary>
    public abstract class PromotionData : BasicContent
    {
        [Required]
        [Display(Name = "Promotion name", GroupName = "Information", Order = 10)]
        public override string Name { get; set; } = "";

        [Display(GroupName = "Information", Order = 20)]
        public virtual string Description { get; set; } = "";

        [Display(Name = "Active", GroupName = "Information", Order = 30)]
        public virtual bool IsActive { get; set; }

        /// <summary>Lower numbers are evaluated first.</summary>
        [Range(0, 1000)]
        [Display(GroupName = "Information", Order = 40, Description = "Lower numbers are evaluated first.")]
        public virtual int Priority { get; set; }

        /// <summary>Never null: a promotion without a coupon has an empty code.</summary>
        public virtual CouponData Coupon { get; set; } = new();

        /// <summary>Null when the promotion follows its campaign's dates.</summary>
        public virtual ScheduleData Schedule { get; set; }

        public virtual RedemptionLimitsData RedemptionLimits { get; set; }

        [UIHint("CatalogContent")]
        [Display(Name = "Excluded catalog items", GroupName = "Exclusions", Order = 80)]
        public virtual IList<ContentReference> ExcludedCatalogItems { get; set; } = [];

        [UIHint("CatalogContent")]
        [Display(Name = "Excluded items", GroupName = "Exclusions", Order = 90)]
        public virtual IList<ContentReference> ExcludedItems { get; set; } = [];

        [UIHint("Image")]
        [Display(GroupName = "Information", Order = 100)]
        public virtual ContentReference Banner { get; set; } = ContentReference.EmptyReference;

        /// <summary>Follows the reward.</summary>
        public abstract DiscountType DiscountType { get; }

        /// <summary>
        /// The clone owns its parts, so changing a part's value leaves the stored promotion alone; lists are
        /// only ever replaced, never changed in place.
        /// </summary>
        public override object CreateWritableClone()
        {
            var clone = (PromotionData)base.CreateWritableClone();
            foreach (var property in GetType().GetProperties().Where(p => p.CanWrite))
            {
                if (property.GetValue(clone) is PromotionPart part)
                {
                    property.SetValue(clone, part.Copy());
                }
            }

            return clone;
        }
    }

    /// <summary>A group of values a promotion is built from; copied with the promotion.</summary>
    public abstract class PromotionPart
    {
        public PromotionPart Copy() => (PromotionPart)MemberwiseClone();
    }

    public class CouponData : PromotionPart
    {
        [StringLength(50)]
        [Display(Name = "Coupon code", Prompt = "Leave empty for no coupon")]
        public string Code { get; set; } = "";
    }

    public class ScheduleData : PromotionPart
    {
        [Display(Name = "Valid from")]
        public DateTime ValidFrom { get; set; }

        [Display(Name = "Valid until")]
        public DateTime ValidUntil { get; set; }
    }

    public class RedemptionLimitsData : PromotionPart
    {
        [Range(1, int.MaxValue)]
        [Display(Name = "Per customer")]
        public int? PerCustomer { get; set; }
    }

    /// <summary>The condition "buy this many of these items".</summary>
    public class PurchaseQuantity : PromotionPart
    {
        [Required]
        [UIHint("CatalogContent")]
        [Display(Name = "Items", Description = "Entries or categories that count towards the quantity.")]
        public IList<ContentReference> Items { get; set; } = [];

        [Required]
        [Range(1, 1000)]
        [System.ComponentModel.DefaultValue(1)]
        [Display(Name = "Required quantity")]
        public int RequiredQuantity { get; set; } = 1;
    }

    /// <summary>The condition "spend at least this much".</summary>
    public class SpendAmount : PromotionPart
    {
        [Required]
        [Range(typeof(decimal), "0.01", "1000000")]
        [UIHint("Frontend.Money")]
        [Display(Name = "Amount to spend")]
        public decimal Amount { get; set; }
    }

    /// <summary>A discount given as a percentage or, with UseAmounts, as an amount.</summary>
    public class MonetaryReward : PromotionPart
    {
        [Range(typeof(decimal), "0", "100")]
        [Display(Name = "Percentage", Order = 1)]
        public decimal Percentage { get; set; }

        [Display(Name = "Use amount", Order = 2)]
        public bool UseAmounts { get; set; }

        [Range(typeof(decimal), "0", "1000000")]
        [UIHint("Frontend.Money")]
        [Display(Name = "Amount", Order = 3)]
        public decimal Amount { get; set; }

        public DiscountType DiscountType => UseAmounts ? DiscountType.AmountDiscount : DiscountType.PercentageDiscount;
    }

    /// <summary>The reward "get these items free".</summary>
    public class FreeItemReward : PromotionPart
    {
        [Required]
        [UIHint("CatalogContent")]
        [Display(Name = "Free items")]
        public IList<ContentReference> Items { get; set; } = [];

        [Range(1, 100)]
        [Display(Name = "Quantity")]
        public int Quantity { get; set; } = 1;
    }
}

namespace EPiServer.Commerce.Marketing.Promotions
{
    /// <summary>Buy a quantity of items and get other items free.</summary>
    public class BuyQuantityGetFreeItems : PromotionData
    {
        [Required]
        public virtual PurchaseQuantity Condition { get; set; } = new();

        [Required]
        public virtual FreeItemReward FreeItem { get; set; } = new();

        public override DiscountType DiscountType => DiscountType.FreeItem;
    }

    /// <summary>Buy a quantity from a category and get a discount on those items.</summary>
    public class BuyFromCategoryGetItemDiscount : PromotionData
    {
        [Required]
        public virtual PurchaseQuantity Condition { get; set; } = new();

        [Required]
        public virtual MonetaryReward Discount { get; set; } = new();

        public override DiscountType DiscountType => Discount.DiscountType;
    }

    /// <summary>Spend an amount on the order and get a discount on the order.</summary>
    public class SpendAmountGetPercentageDiscount : PromotionData
    {
        [Required]
        public virtual SpendAmount Condition { get; set; } = new();

        [Required]
        public virtual MonetaryReward Discount { get; set; } = new();

        public override DiscountType DiscountType => Discount.DiscountType;
    }

    /// <summary>Spend an amount on the order and get a discount on shipping.</summary>
    public class SpendAmountGetShippingDiscount : PromotionData
    {
        [Required]
        public virtual SpendAmount Condition { get; set; } = new();

        [Required]
        public virtual MonetaryReward Discount { get; set; } = new();

        public override DiscountType DiscountType => Discount.DiscountType;
    }
}

namespace EPiServer.Commerce.Marketing.Internal
{
    /// <summary>How many orders used a promotion.</summary>
    public sealed record MarketingStatistic(long Value);

    /// <summary>The orders placed with each promotion, keyed by promotion id; a promotion never used counts 0.</summary>
    public class MarketingStatisticRepository(IReadOnlyDictionary<int, long> ordersPlaced)
    {
        public virtual MarketingStatistic GetStatistic(ContentReference promotionLink) =>
            new(ordersPlaced.GetValueOrDefault(promotionLink.ID));
    }
}
