// The host's part that the game and BepInEx play: loads the plug-ins, plays a short shop visit as
// the host, opens this plug-in's page in REPOConfig and quits. The first argument names the locale.
using System;
using BepInEx.Bootstrap;
using MenuLib;
using MenuLib.MonoBehaviors;
using REPOConfig;
using ShopkeeperRules;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

UnityEngine.Random.InitState(1);
// BepInEx loads soft dependencies first.
Chainloader.Start(typeof(MenuLibPlugin), typeof(REPOConfigPlugin), typeof(Plugin));

var game = new GameObject("Game");
game.AddComponent<GameManager>();
game.AddComponent<RunManager>().levelCurrent = "Shop";
var keeper = new GameObject("Shop Keeper").AddComponent<ShopKeeper>();
keeper.Start();
var player = new GameObject("Player").AddComponent<PlayerAvatar>();
player.playerName = "Alex";

void Step(string what, Action act)
{
    keeper.lastAction = "nothing";
    act();
    Console.WriteLine($"{what,-28} keeper {keeper.lastAction}; score {keeper.ruckusScore}, stage {keeper.warningStage}");
}

Step("Alex fires a gun:", () => SemiFunc.PlayerShopKeeperShotGunHost(player));
var laser = new GameObject("Laser").AddComponent<ItemGunLaser>();
laser.playerHolding = player;
Step("Alex fires a laser:", laser.OnStateShootStart);
Step("Alex sets off an explosion:", () => SemiFunc.PlayerShopKeeperExplosionDetonatedHost(player));
Step("Alex hits a player hard:", () => keeper.PlayerDamagedPlayer(player, 80));
Step("Alex fires a gun:", () => SemiFunc.PlayerShopKeeperShotGunHost(player));
Step("Alex fires a gun:", () => SemiFunc.PlayerShopKeeperShotGunHost(player));

var item = new GameObject("Vase").AddComponent<ItemAttributes>();
item.itemName = "vase";
item.value = 20000;
Step("Alex presents a $20000 vase:", () =>
{
    keeper.PresentItem(player, item);
    while (keeper.InItemReactionFlow())
    {
        keeper.Update();
    }
});

LocalizationSettings.SelectedLocale = new Locale { Identifier = new LocaleIdentifier(args.Length > 0 ? args[0] : "en") };
Console.WriteLine($"REPOConfig page of {Plugin.PluginName}:");
foreach (var row in ConfigMenu.OpenModPage(Plugin.PluginGuid).GetComponentsInChildren(typeof(REPOElement), true))
{
    Console.WriteLine(row switch
    {
        REPOLabel label => $"[{label.labelTMP.text}]",
        REPOSlider slider => $"  {slider.labelTMP.text}: {slider.valueTMP.text}",
        REPOToggle toggle => $"  {toggle.labelTMP.text}: {toggle.leftButtonTMP.text} / {toggle.rightButtonTMP.text}",
        REPOInputField input => $"  {input.labelTMP.text}",
        _ => row.ToString(),
    });
}

// The game quits: the plug-ins' object goes, and this plug-in removes its patches.
UnityEngine.Object.Destroy(Chainloader.PluginInfos[Plugin.PluginGuid].Instance.gameObject);
