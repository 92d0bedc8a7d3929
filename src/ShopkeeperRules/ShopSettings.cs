/*
 * Binds every shop setting to the BepInEx ConfigFile once, in the constructor, and keeps the
 * entries. Current reads their present values into a ShopRules made of EnforcementRules and
 * AppraisalRules, and caches that until Invalidate clears it. A caller must call Invalidate after
 * an entry changes, or Current keeps handing out the old values. IsSuccessPercentEntry lets a
 * caller pick out the success chance entry among changed entries.
 */
using System;
using BepInEx.Configuration;

namespace ShopkeeperRules;

/// <summary>
/// Binds the settings that EnglishSettings labels, under the same sections and keys. The defaults
/// give the game's own behaviour.
/// </summary>
internal sealed class ShopSettings
{
    /// <summary>
    /// Section names are shared by every entry of a group, so each key must be unique within its
    /// section.
    /// </summary>
    private const string Violations = "Violations";
    private const string Discounts = "Discounts";

    private readonly ConfigEntry<ResponseLimit> _maxResponse;
    private readonly ConfigEntry<int>[] _activityPercents;
    private readonly ConfigEntry<int>[] _warnStages;
    private readonly ConfigEntry<int> _keeperShootsAt;
    private readonly ConfigEntry<bool> _allowDiscounts;
    private readonly ConfigEntry<int> _triesPerShop;
    private readonly ConfigEntry<float> _successChance;
    private readonly ConfigEntry<int> _minDiscountPercent;
    private readonly ConfigEntry<int> _maxDiscountPercent;
    private readonly ConfigEntry<int> _minDiscountK;
    private readonly ConfigEntry<string> _refusedWeapon;
    private readonly ConfigEntry<string> _refusedItem;
    private ShopRules _current;

    internal ShopSettings(ConfigFile config)
    {
        _maxResponse = config.Bind(
            Violations,
            "MaxResponse",
            ResponseLimit.WarnAndShoot,
            new ConfigDescription("The furthest the shopkeeper goes against shop violations.")
        );
        // Binds one "<Activity>Percent" entry per Activity value, in the order Enum.GetValues
        // returns them, which is by underlying value. Current passes the values on in that same
        // order, so the index of an activity's percent is its position in that order.
        _activityPercents = Array.ConvertAll(
            (Activity[])Enum.GetValues(typeof(Activity)),
            activity => config.Bind(
                Violations,
                $"{activity}Percent",
                100,
                new ConfigDescription(
                    $"Percent of the game's points that {activity} adds. 0 ignores it.",
                    new AcceptableValueRange<int>(0, 500)
                )
            )
        );
        // The game's four warning scores.
        int[] gameWarnings = { 300, 500, 700, 900 };
        // Keys are numbered from 1: index 0 becomes WarnStage1At with the game's 300, and index 3
        // becomes WarnStage4At with 900.
        _warnStages = new ConfigEntry<int>[gameWarnings.Length];
        for (int stage = 0; stage < gameWarnings.Length; stage++)
        {
            // Each stage is only range-checked. Nothing here orders the stages or rejects
            // duplicates.
            _warnStages[stage] = config.Bind(
                Violations,
                $"WarnStage{stage + 1}At",
                gameWarnings[stage],
                new ConfigDescription("Score of a warning stage, in any order.", new AcceptableValueRange<int>(1, 10000))
            );
        }
        // The range is only 1 to 10000. Nothing in this class compares the value with the warning
        // stages.
        _keeperShootsAt = config.Bind(
            Violations,
            "KeeperShootsAt",
            1000,
            new ConfigDescription(
                "Score at which the keeper shoots, kept above the highest warning stage.",
                new AcceptableValueRange<int>(1, 10000)
            )
        );
        _allowDiscounts = config.Bind(
            Discounts,
            "AllowDiscounts",
            true,
            new ConfigDescription("Whether the keeper looks at presented items at all.")
        );
        _triesPerShop = config.Bind(
            Discounts,
            "TriesPerShop",
            3,
            new ConfigDescription("Discount tries per shop visit.", new AcceptableValueRange<int>(1, 100))
        );
        // This is the only float entry. Its 0 to 100 scale is the one AppraisalRules.Approves
        // compares against.
        _successChance = config.Bind(
            Discounts,
            "SuccessChancePercent",
            50f,
            new ConfigDescription("Chance that the keeper likes an item.", new AcceptableValueRange<float>(0f, 100f))
        );
        // Nothing here keeps the minimum at or below the maximum. Both are passed on to
        // AppraisalRules unchanged.
        _minDiscountPercent = config.Bind(
            Discounts,
            "MinDiscountPercent",
            50,
            new ConfigDescription("Smallest share of the price taken off.", new AcceptableValueRange<int>(0, 100))
        );
        _maxDiscountPercent = config.Bind(
            Discounts,
            "MaxDiscountPercent",
            70,
            new ConfigDescription("Largest share of the price taken off.", new AcceptableValueRange<int>(0, 100))
        );
        _minDiscountK = config.Bind(
            Discounts,
            "MinDiscountK",
            5,
            new ConfigDescription("Smallest discount, in thousands.", new AcceptableValueRange<int>(0, 100))
        );
        // The value is stored as text limited to two choices. Current turns it into a bool by
        // comparing it with "MayAttack", so any other text reads as false, and the same holds for
        // "BreakLater" below.
        _refusedWeapon = config.Bind(
            Discounts,
            "RefusedWeapon",
            "MayAttack",
            new ConfigDescription(
                "Whether the keeper may attack with a weapon he refuses.",
                new AcceptableValueList<string>("MayAttack", "NoAttack")
            )
        );
        _refusedItem = config.Bind(
            Discounts,
            "RefusedItem",
            "BreakLater",
            new ConfigDescription(
                "Whether an item the keeper refuses breaks later.",
                new AcceptableValueList<string>("BreakLater", "NoBreak")
            )
        );
    }

    /// <summary>Built on first use after each Invalidate, so one change rebuilds the rules once.</summary>
    internal ShopRules Current =>
        _current ??= new ShopRules(
            new EnforcementRules(
                _maxResponse.Value,
                Array.ConvertAll(_activityPercents, entry => entry.Value),
                Array.ConvertAll(_warnStages, entry => entry.Value),
                _keeperShootsAt.Value
            ),
            new AppraisalRules(
                _allowDiscounts.Value,
                _triesPerShop.Value,
                _successChance.Value,
                _minDiscountPercent.Value,
                _maxDiscountPercent.Value,
                _minDiscountK.Value,
                _refusedWeapon.Value == "MayAttack",
                _refusedItem.Value == "BreakLater"
            )
        );

    /// <summary>
    /// Only drops the cache. The next read of Current rebuilds the rules from whatever the entries
    /// hold at that moment.
    /// </summary>
    internal void Invalidate()
    {
        _current = null;
    }

    /// <summary>
    /// Compares by reference, so it matches only the entry object bound in the constructor, not
    /// another entry with equal contents.
    /// </summary>
    internal bool IsSuccessPercentEntry(ConfigEntryBase entry)
    {
        return ReferenceEquals(entry, _successChance);
    }
}
