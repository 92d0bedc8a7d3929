namespace ShopkeeperRules;

/// <summary>
/// The shop violations that have their own percent. EnforcementRules indexes its percents by these
/// values, so the order is that of the settings.
/// </summary>
internal enum Activity
{
    Gunfire,
    LaserFire,
    Explosives,
    StaffUse,
    MeleeOnObjects,
    DriftAndRam,
    ObjectHitsPlayer,
    PlayerHits,
    HeldPlayerStruggle,
}
