using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RepoMods.Shared;
using TMPro;
using UnityEngine;

namespace ShopkeeperRules;

/// <summary>
/// REPOConfig gives a float slider as many decimals as its range and default show, so Success
/// Chance % (0–100, 50) would step in whole percents, though Approves uses it to the fraction. This
/// gives that one slider a decimal.
/// </summary>
internal static class SuccessPercentMenu
{
    private static Type _sliderType;
    private static FieldInfo _sliderLabel;
    private static FieldInfo _precision;
    private static MethodInfo _updateBarText;
    private static Func<string, string> _displayName;

    /// <summary>
    /// Does nothing unless REPOConfig and MenuLib are loaded. A missing member is logged as a
    /// warning and leaves the menu as REPOConfig builds it.
    /// </summary>
    internal static void Apply(Harmony harmony, ManualLogSource log)
    {
        if (
            !Chainloader.PluginInfos.TryGetValue(RepoConfigLocalization.RepoConfigGuid, out PluginInfo repoConfig)
            || !Chainloader.PluginInfos.TryGetValue(RepoConfigLocalization.MenuLibGuid, out PluginInfo menuLib)
        )
        {
            return;
        }

        try
        {
            Type configMenu = repoConfig.Instance.GetType().Assembly.GetType("REPOConfig.ConfigMenu", true);
            _sliderType = menuLib.Instance.GetType().Assembly.GetType("MenuLib.MonoBehaviors.REPOSlider", true);
            _sliderLabel = PatchTools.Field(_sliderType, "labelTMP");
            _precision = PatchTools.Field(_sliderType, "precision");
            _updateBarText = PatchTools.Method(_sliderType, "UpdateBarText");
            _displayName = (Func<string, string>)PatchTools.Method(configMenu, "FixNaming")
                .CreateDelegate(typeof(Func<string, string>));
            // First, so the row still shows REPOConfig's name when the label postfix renames it.
            harmony.Patch(
                PatchTools.Method(configMenu, "CreateModEntries"),
                postfix: PatchTools.BeforeOtherMods(typeof(SuccessPercentMenu), nameof(AfterCreateEntries))
            );
        }
        catch (Exception exception)
        {
            log.LogWarning(
                $"The Success Chance % slider keeps REPOConfig's whole steps: {exception.GetBaseException().Message}"
            );
        }
    }

    private static void AfterCreateEntries(Component __0, ConfigEntryBase[] __1)
    {
        // Only this plug-in's page holds the entry.
        ConfigEntry<float> entry = __1.OfType<ConfigEntry<float>>().FirstOrDefault(Plugin.IsSuccessPercentEntry);
        if (entry == null)
        {
            return;
        }

        string label = _displayName(entry.Definition.Key);
        foreach (Component row in __0.GetComponentsInChildren(_sliderType, true))
        {
            if ((_sliderLabel.GetValue(row) as TMP_Text)?.text == label)
            {
                _precision.SetValue(row, 1);
                _updateBarText.Invoke(row, null);
            }
        }
    }
}
