// Stand-in for the game's managers, players, items and the SemiFunc helpers that the plug-in and
// the shopkeeper stand-in use: plain state that the host sets, not the game's code.
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool multiplayer;
    public bool masterClient;

    private void Awake()
    {
        instance = this;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public string levelShop = "Shop";
    public string levelCurrent;

    private void Awake()
    {
        instance = this;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public string playerName = "Player";
}

public class ItemAttributes : MonoBehaviour
{
    public string itemName = "item";
    public int value;
    public bool weapon;
    public bool broken;
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer()
    {
        return GameManager.instance && (!GameManager.instance.multiplayer || GameManager.instance.masterClient);
    }

    public static bool RunIsShop()
    {
        return RunManager.instance && RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    }

    public static void PlayerShopKeeperShotGunHost(PlayerAvatar player)
    {
        if (ShopKeeper.instance)
        {
            ShopKeeper.instance.PlayerShotGun(player);
        }
    }

    public static void PlayerShopKeeperExplosionDetonatedHost(PlayerAvatar player)
    {
        if (ShopKeeper.instance)
        {
            ShopKeeper.instance.PlayerExplosiveDetonated(player);
        }
    }
}

/// <summary>A hand-held laser: its shot counts as gunfire.</summary>
public class ItemGunLaser : MonoBehaviour
{
    public PlayerAvatar playerHolding;

    public void OnStateShootStart()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && playerHolding)
        {
            SemiFunc.PlayerShopKeeperShotGunHost(playerHolding);
        }
    }
}

/// <summary>A cart-mounted laser: its shot counts as gunfire.</summary>
public class ItemCartLaser : MonoBehaviour
{
    public PlayerAvatar playerShooting;

    public void StateShooting()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && playerShooting)
        {
            SemiFunc.PlayerShopKeeperShotGunHost(playerShooting);
        }
    }
}

/// <summary>A staff's slow projectile: bursting near a player counts as an explosion.</summary>
public class SlowProjectile : MonoBehaviour
{
    public PlayerAvatar playerCaster;
    public bool nearPlayer;

    public void SlowProjectileNearPlayerRuckusCheck()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && nearPlayer && playerCaster)
        {
            SemiFunc.PlayerShopKeeperExplosionDetonatedHost(playerCaster);
        }
    }
}
