/*
 * Checks the mod's config page as MenuLib and REPOConfig build it. Each menu test starts a Host
 * with both plug-ins loaded, sets the locale, opens the page for Plugin.PluginGuid, and reads the
 * text of every row. Rows come back in page order, so headers and setting rows are compared in
 * order against EnglishSettings or the Japanese catalog file beside the assembly. The last test
 * starts a Host without those plug-ins and checks that no patch lands on the menu.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using REPOConfig;
using RepoMods.Shared;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace ShopkeeperRules.Tests;

public sealed class SettingsMenuTests
{
    /// <summary>Loads the plug-in after MenuLib and REPOConfig and opens its page in the locale.</summary>
    private static REPOElement[] OpenPage(Host host, string locale)
    {
        // The locale is set before the page opens, so the rows are built under it.
        LocalizationSettings.SelectedLocale = new Locale { Identifier = new LocaleIdentifier(locale) };
        // Passing true includes inactive children, so rows that are hidden still count and keep
        // their place in the order.
        return ConfigMenu.OpenModPage(Plugin.PluginGuid).GetComponentsInChildren(typeof(REPOElement), true)
            .Cast<REPOElement>().ToArray();
    }

    private static Host MenuHost() => new(true, true, typeof(MenuLibPlugin), typeof(REPOConfigPlugin));

    /// <summary>
    /// Any row that is not a label, slider or toggle is cast to REPOInputField, so a row of another
    /// type throws InvalidCastException.
    /// </summary>
    private static string Label(REPOElement row) => row switch
    {
        REPOLabel header => header.labelTMP.text,
        REPOSlider slider => slider.labelTMP.text,
        REPOToggle toggle => toggle.labelTMP.text,
        _ => ((REPOInputField)row).labelTMP.text,
    };

    /// <summary>
    /// Single throws when no slider, or more than one, carries the label, so these lookups rely on
    /// unique slider labels.
    /// </summary>
    private static REPOSlider Slider(REPOElement[] rows, string label) =>
        rows.OfType<REPOSlider>().Single(slider => slider.labelTMP.text == label);

    [Fact]
    public void EnglishRowsShowTheirLabels()
    {
        using var host = MenuHost();
        var rows = OpenPage(host, "en");
        Assert.Equal(["Shop Violations", "Item Discounts"], rows.OfType<REPOLabel>().Select(Label));
        // Every non-header row must match the English label list one for one, in the same order.
        Assert.Equal(EnglishSettings.Labels.Settings.Select(setting => setting.Label), rows.Where(row => row is not REPOLabel).Select(Label));
        Assert.Equal("Warn and Shoot", Slider(rows, "Max Response").valueTMP.text);
    }

    [Fact]
    public void JapaneseRowsChoicesAndTogglesComeFromTheCatalog()
    {
        using var host = MenuHost();
        var rows = OpenPage(host, "ja-JP");
        using var file = File.OpenRead(Path.ChangeExtension(typeof(Plugin).Assembly.Location, ".repoconfig.ja.json"));
        var catalog = (RepoConfigLocalization.Catalog)new DataContractJsonSerializer(typeof(RepoConfigLocalization.Catalog)).ReadObject(file);
        Assert.Equal(catalog.Sections.Select(section => section.Label), rows.OfType<REPOLabel>().Select(Label));
        Assert.Equal(catalog.Settings.Select(setting => setting.Label), rows.Where(row => row is not REPOLabel).Select(Label));
        // Takes the first catalog setting as Max Response, so the catalog must list it first. Its
        // first choice label is what the default WarnAndShoot shows.
        var maxResponse = catalog.Settings[0];
        Assert.Equal(maxResponse.Choices[0].Label, Slider(rows, maxResponse.Label).valueTMP.text);
        // The page is expected to hold exactly one toggle. The catalog's Toggle texts are compared
        // with its left and then right button.
        var toggle = rows.OfType<REPOToggle>().Single();
        Assert.Equal(catalog.Toggle.Select(text => text.Label), [toggle.leftButtonTMP.text, toggle.rightButtonTMP.text]);
    }

    [Fact]
    public void OnlyTheSuccessChanceSliderShowsADecimal()
    {
        using var host = MenuHost();
        var rows = OpenPage(host, "en");
        // The float entry shows one decimal in both the visible and masked text, while int sliders
        // show whole numbers.
        Assert.Equal("50.0", Slider(rows, "Success Chance %").valueTMP.text);
        Assert.Equal("50.0", Slider(rows, "Success Chance %").maskedValueTMP.text);
        Assert.Equal("100", Slider(rows, "Gunfire %").valueTMP.text);
        Assert.Equal("3", Slider(rows, "Tries per Shop").valueTMP.text);
    }

    [Fact]
    public void WithoutREPOConfigNothingIsPatchedForTheMenu()
    {
        using var host = new Host();
        Assert.DoesNotContain("[Warning", host.Log.ToString());
        // A method that was never patched gives null patch info, which ?? turns into an empty
        // owner list.
        Assert.Empty(Harmony.GetPatchInfo(typeof(ConfigMenu).GetMethod(nameof(ConfigMenu.CreateModEntries)))?.Owners ?? []);
    }
}
