/*
 * Holds one fixed set of discount settings that ShopSettings.Current builds from the config
 * entries. Only Approves computes anything: it scales a roll to a percent and compares it with
 * SuccessPercent.
 */
namespace ShopkeeperRules;

internal sealed class AppraisalRules
{
    internal AppraisalRules(
        bool enabled,
        int limit,
        float successPercent,
        int discountMinimumPercent,
        int discountMaximumPercent,
        int minimumDiscountK,
        bool allowMelee,
        bool allowDestruction
    )
    {
        Enabled = enabled;
        Limit = limit;
        SuccessPercent = successPercent;
        DiscountMinimumPercent = discountMinimumPercent;
        DiscountMaximumPercent = discountMaximumPercent;
        MinimumDiscountK = minimumDiscountK;
        AllowMelee = allowMelee;
        AllowDestruction = allowDestruction;
    }

    internal bool Enabled { get; }
    /// <summary>Discount tries per shop visit.</summary>
    internal int Limit { get; }
    internal float SuccessPercent { get; }
    internal int DiscountMinimumPercent { get; }
    internal int DiscountMaximumPercent { get; }
    internal int MinimumDiscountK { get; }
    internal bool AllowMelee { get; }
    internal bool AllowDestruction { get; }

    /// <summary>
    /// For a Random.value roll: at 62.5 %, rolls below 0.625 approve.
    /// </summary>
    internal bool Approves(float roll)
    {
        // The comparison is strict. At 0 no roll approves, and at 100 any roll below 1 approves:
        // 0.999 gives 99.9 < 100. A roll of exactly 1 fails at every setting.
        return roll * 100f < SuccessPercent;
    }
}
