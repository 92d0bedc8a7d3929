// Stand-in for REPOConfig, the BepInEx plug-in whose mod menu lists each plug-in's settings as
// MenuLib rows: a page per plug-in, a header per section and a row per setting.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace REPOConfig;

[BepInPlugin("nickklmao.repoconfig", "REPOConfig", "1.0.0")]
[BepInDependency("nickklmao.menulib")]
public sealed class REPOConfigPlugin : BaseUnityPlugin
{
}

public static class ConfigMenu
{
    /// <summary>What a player does in the mod menu: opens the page of the plug-in with this GUID.</summary>
    public static REPOPopupPage OpenModPage(string pluginGuid)
    {
        var page = new GameObject(pluginGuid).AddComponent<REPOPopupPage>();
        CreateModEntries(page, Chainloader.PluginInfos[pluginGuid].Instance.Config.Values.ToArray());
        return page;
    }

    /// <summary>Splits a key into words: MaxResponse gives Max Response, WarnStage1At Warn Stage 1 At.</summary>
    public static string FixNaming(string name) =>
        Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Za-z])(?=[0-9])", " ").Trim();

    public static void CreateModEntries(REPOPopupPage page, ConfigEntryBase[] entries)
    {
        foreach (var section in entries.GroupBy(entry => entry.Definition.Section))
        {
            Add<REPOLabel>(page).labelTMP.text = FixNaming(section.Key);
            foreach (var entry in section)
            {
                CreateEntry(page, entry, FixNaming(entry.Definition.Key));
            }
        }
    }

    private static void CreateEntry(REPOPopupPage page, ConfigEntryBase entry, string label)
    {
        var options = entry.SettingType.IsEnum
            ? Enum.GetNames(entry.SettingType)
            : (entry.Description.AcceptableValues as AcceptableValueList<string>)?.AcceptableValues;
        if (entry.BoxedValue is bool)
        {
            var toggle = Add<REPOToggle>(page);
            toggle.labelTMP.text = label;
            toggle.leftButtonTMP.text = "ON";
            toggle.rightButtonTMP.text = "OFF";
        }
        else if (options is not null || entry.BoxedValue is int or float)
        {
            var slider = Add<REPOSlider>(page);
            slider.labelTMP.text = label;
            slider.stringOptions = options ?? [];
            slider.value = options is null ? Convert.ToSingle(entry.BoxedValue) : Array.IndexOf(options, entry.BoxedValue.ToString());
            slider.precision = entry.BoxedValue is float ? Decimals(entry) : 0;
            slider.UpdateBarText();
        }
        else if (entry.SettingType == typeof(string))
        {
            Add<REPOInputField>(page).labelTMP.text = label;
        }
    }

    /// <summary>As many decimals as the range and the default show.</summary>
    private static int Decimals(ConfigEntryBase entry)
    {
        var shown = entry.Description.AcceptableValues is AcceptableValueRange<float> range
            ? new[] { range.MinValue, range.MaxValue, (float)entry.DefaultValue }
            : new[] { (float)entry.DefaultValue };
        return shown.Max(value => value.ToString(CultureInfo.InvariantCulture).SkipWhile(digit => digit != '.').Skip(1).Count());
    }

    private static T Add<T>(REPOPopupPage page) where T : REPOElement
    {
        var row = new GameObject(typeof(T).Name);
        row.transform.SetParent(page.transform);
        return row.AddComponent<T>();
    }
}
