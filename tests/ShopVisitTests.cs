/*
 * Drives the plug-in through a Host that imitates a shop visit. Settings change between steps
 * through host.Set, and results are read from the keeper's fields. Gunfire fires one gunfire event
 * and returns the ruckus score after it, so the tests trace score arithmetic: at default settings
 * each gunfire adds 100. Discount tests present 20000-priced items and read back their value and
 * broken flag.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShopkeeperRules.Tests;

public sealed class ShopVisitTests
{
    /// <summary>
    /// Gathers the owner id of every Harmony patch on every patched method, so an empty result
    /// means nothing is patched.
    /// </summary>
    private static string[] Owners() =>
        Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners).ToArray();

    [Fact]
    public void LoadsBothGroupsAndLeavesTheGameAsItWasOnDestroy()
    {
        var host = new Host();
        Assert.Contains("Shopkeeper Rules 0.1.0 loaded.", host.Log.ToString());
        Assert.DoesNotContain("[Error", host.Log.ToString());
        Assert.Contains($"{Plugin.PluginGuid}.violations", Owners());
        Assert.Contains($"{Plugin.PluginGuid}.discounts", Owners());
        // With gunfire at 0 the score stays 0. After Dispose removes both patch groups, the same
        // call adds the game's 100 again.
        host.Set("GunfirePercent", 0);
        Assert.Equal(0f, host.Gunfire());

        host.Dispose();
        Assert.Empty(Owners());
        Assert.Equal(100f, host.Gunfire());
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void KeepsTheGameBehaviourOutsideAShopOrForAClient(bool shop, bool isHost)
    {
        // Covers a host outside a shop and a client inside one. Both keep the game's 100 despite
        // the 0 percent.
        using var host = new Host(shop, isHost);
        host.Set("GunfirePercent", 0);
        Assert.Equal(100f, host.Gunfire());
    }

    [Fact]
    public void WarnOnlyNeverShootsAndDoNothingAddsNoScore()
    {
        using var host = new Host();
        host.Set("MaxResponse", "WarnOnly");
        // Twelve gunfires at 100 each reach 1200, passing all four default stages for 4 warnings,
        // yet WarnOnly never shoots.
        for (int shot = 0; shot < 12; shot++)
        {
            host.Gunfire();
        }
        Assert.Equal((1200f, 4, 0), (host.Keeper.ruckusScore, host.Keeper.warnings, host.Keeper.shots));

        host.Set("MaxResponse", "DoNothing");
        host.Keeper.PlayerDamagedPlayer(host.Player, 80);
        Assert.Equal((1200f, 4), (host.Keeper.ruckusScore, host.Keeper.warnings));
    }

    [Fact]
    public void APercentScalesItsActivityAndZeroSkipsIt()
    {
        using var host = new Host();
        host.Set("PlayerHitsPercent", 50);
        // At 50 percent, 80 damage adds 200, which is half of 400.
        host.Keeper.PlayerDamagedPlayer(host.Player, 80);
        Assert.Equal(200f, host.Keeper.ruckusScore);

        host.Set("GunfirePercent", 0);
        Assert.Equal(200f, host.Gunfire());
        Assert.Equal(1, host.Keeper.angryObservations);
    }

    [Fact]
    public void WarnStagesInAnyOrderAndTheShootingLimitDecide()
    {
        using var host = new Host();
        // Stages set out of order are used as 100, 200, 300 and 400, so the first gunfire, at
        // score 100, already reaches stage 1.
        host.Set("WarnStage1At", 400);
        host.Set("WarnStage2At", 100);
        host.Set("WarnStage3At", 300);
        host.Set("WarnStage4At", 200);
        host.Set("KeeperShootsAt", 600);
        host.Gunfire();
        Assert.Equal((1, 1), (host.Keeper.warningStage, host.Keeper.warnings));
        // Four more gunfires reach 500. That passes all four stages and sets the final warning,
        // with no shot because 500 is below 600.
        for (int shot = 0; shot < 4; shot++)
        {
            host.Gunfire();
        }
        Assert.Equal((500f, 4, true, 0), (host.Keeper.ruckusScore, host.Keeper.warnings, host.Keeper.finalWarning, host.Keeper.shots));

        // The expected scores fit a shot that sets the score to the limit less 200 on a hit (600
        // gives 400) and less 50 on a miss (600 gives 550). The miss comes on the second gunfire
        // after the hit, once 400 has climbed back to 600.
        host.Keeper.shotHitChance = 1f;
        Assert.Equal(400f, host.Gunfire());
        host.Keeper.shotHitChance = 0f;
        host.Gunfire();
        Assert.Equal((550f, 2, 1), (host.Gunfire(), host.Keeper.shots, host.Keeper.hits));

        // Below the highest stage, the limit rises to one above it: 401, and a miss leaves 351.
        host.Set("KeeperShootsAt", 1);
        Assert.Equal(351f, host.Gunfire());
    }

    [Fact]
    public void LaserAndStaffAreWeightedApartFromGunfireAndExplosions()
    {
        using var host = new Host();
        // With laser fire at 50 and staff use at 25, the laser, the cart laser and the staff
        // together add 150, while gunfire keeps its full 100, giving 250.
        host.Set("LaserFirePercent", 50);
        host.Set("StaffUsePercent", 25);
        var laser = new GameObject().AddComponent<ItemGunLaser>();
        laser.playerHolding = host.Player;
        laser.OnStateShootStart();
        var cart = new GameObject().AddComponent<ItemCartLaser>();
        cart.playerShooting = host.Player;
        cart.StateShooting();
        var staff = new GameObject().AddComponent<SlowProjectile>();
        staff.playerCaster = host.Player;
        staff.nearPlayer = true;
        staff.SlowProjectileNearPlayerRuckusCheck();
        Assert.Equal(150f, host.Keeper.ruckusScore);
        Assert.Equal(250f, host.Gunfire());

        // With the gunfire percent, the laser takes the game's own path.
        host.Set("LaserFirePercent", 100);
        laser.OnStateShootStart();
        // At 100 percent, one more laser shot adds 200 on the game's path, taking 150 to 350.
        Assert.Equal(350f, host.Keeper.ruckusScore);
    }

    [Fact]
    public void WithoutDiscountsTheKeeperIgnoresPresentedItems()
    {
        using var host = new Host();
        host.Set("AllowDiscounts", false);
        var item = host.Present(host.Item());
        // No try is counted, the 20000 price stays, and the item stays whole.
        Assert.Equal((0, 20000, false), (host.Keeper.itemDiscountAttempts, item.value, item.broken));
    }

    [Fact]
    public void TriesPerShopAboveThreeAreAllowed()
    {
        using var host = new Host();
        host.Set("TriesPerShop", 5);
        // Six items against five tries: five are tried and the sixth is denied.
        for (int item = 0; item < 6; item++)
        {
            host.Present(host.Item());
        }
        Assert.Equal((5, 1), (host.Keeper.itemDiscountAttempts, host.Keeper.itemDenials));
    }

    [Theory]
    [InlineData(0f, false)]
    [InlineData(100f, true)]
    public void SuccessChanceOfNoneOrAllHolds(float percent, bool approved)
    {
        using var host = new Host();
        host.Set("SuccessChancePercent", percent);
        var items = Enumerable.Range(0, 3).Select(_ => host.Present(host.Item())).ToArray();
        // At 0 percent every item keeps its price and breaks. At 100 percent every item is
        // discounted and none breaks.
        Assert.All(items, item => Assert.Equal(approved, item.value < 20000));
        Assert.All(items, item => Assert.Equal(!approved, item.broken));
    }

    [Fact]
    public void TheDiscountRangeAndMinimumReachThePriceForThatCallOnly()
    {
        using var host = new Host();
        host.Set("SuccessChancePercent", 100f);
        host.Set("MinDiscountPercent", 20);
        host.Set("MaxDiscountPercent", 20);
        host.Set("MinDiscountK", 1);
        // 20 percent of 20000 is 4000, above the 1000 minimum, giving 16000. With an 8000 minimum
        // the minimum wins, giving 12000.
        Assert.Equal(16000, host.Present(host.Item()).value);
        host.Set("MinDiscountK", 8);
        Assert.Equal(12000, host.Present(host.Item()).value);
        var range = host.Keeper.itemLikeDiscountRange;
        // Afterwards the keeper holds the game's 0.5 to 0.7 range and 5000 minimum again, so the
        // settings reach the price only during the call.
        Assert.Equal((0.5f, 0.7f, 5000), (range.x, range.y, host.Keeper.itemLikeDiscountMinimumValue));
    }

    [Fact]
    public void RefusedWeaponsAndItemsCanBeSpared()
    {
        using var host = new Host();
        host.Set("SuccessChancePercent", 0f);
        // By default a refused weapon both breaks and draws one melee attack.
        Assert.True(host.Present(host.Item(weapon: true)).broken);
        Assert.Equal(1, host.Keeper.itemMeleeAttacks);

        host.Set("RefusedWeapon", "NoAttack");
        host.Set("RefusedItem", "NoBreak");
        // With both spared, the weapon stays whole and the attack count stays at 1.
        Assert.False(host.Present(host.Item(weapon: true)).broken);
        Assert.Equal(1, host.Keeper.itemMeleeAttacks);
    }

    [Fact]
    public void ASettingChangedDuringAReactionAppliesAfterIt()
    {
        using var host = new Host();
        host.Set("SuccessChancePercent", 100f);
        var item = host.Item();
        host.Keeper.PresentItem(host.Player, item);
        // The reaction began at 100 percent, so dropping to 0 here still lets this item be
        // discounted and spared. Only the next item sees the new 0 and breaks.
        host.Set("SuccessChancePercent", 0f);
        host.Present(item);
        Assert.Equal((false, true), (item.broken, item.value < 20000));
        Assert.True(host.Present(host.Item()).broken);
    }
}
