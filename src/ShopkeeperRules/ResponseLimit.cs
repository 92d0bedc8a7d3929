namespace ShopkeeperRules;

/// <summary>The furthest the shopkeeper goes against shop violations.</summary>
internal enum ResponseLimit
{
    WarnAndShoot,
    WarnOnly,
    DoNothing,
}
