using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

// Harmony patches and the plug-in are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShopkeeperRules.Tests;

/// <summary>
/// The host's part for one test: the plug-in loaded by the chainloader after the given plug-ins,
/// and a keeper started with the player as host in a shop, unless told otherwise.
/// </summary>
internal sealed class Host : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    internal readonly StringWriter Log = new();
    internal readonly Plugin Plugin;
    internal readonly ShopKeeper Keeper;
    internal readonly PlayerAvatar Player;

    internal Host(bool shop = true, bool host = true, params Type[] loadedFirst)
    {
        Console.SetOut(Log);
        UnityEngine.Random.InitState(1);
        Chainloader.Start([.. loadedFirst, typeof(Plugin)]);
        Plugin = (Plugin)Chainloader.PluginInfos[Plugin.PluginGuid].Instance;
        var game = new GameObject();
        game.AddComponent<GameManager>().multiplayer = !host;
        game.AddComponent<RunManager>().levelCurrent = shop ? "Shop" : "Level";
        Keeper = new GameObject().AddComponent<ShopKeeper>();
        Keeper.Start();
        Player = new GameObject().AddComponent<PlayerAvatar>();
    }

    /// <summary>As a player sets it in the menu; a choice is given by its name.</summary>
    internal void Set(string key, object value)
    {
        var entry = Plugin.Config.Values.Single(setting => setting.Definition.Key == key);
        entry.BoxedValue = entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, (string)value) : value;
    }

    internal float Gunfire()
    {
        SemiFunc.PlayerShopKeeperShotGunHost(Player);
        return Keeper.ruckusScore;
    }

    internal ItemAttributes Item(int value = 20000, bool weapon = false)
    {
        var item = new GameObject().AddComponent<ItemAttributes>();
        item.value = value;
        item.weapon = weapon;
        return item;
    }

    /// <summary>Runs the keeper's reaction to the end, one state a frame.</summary>
    internal ItemAttributes Present(ItemAttributes item)
    {
        Keeper.PresentItem(Player, item);
        while (Keeper.InItemReactionFlow())
        {
            Keeper.Update();
        }
        return item;
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Console.SetOut(_console);
    }
}
