/*
 * Translates the labels that REPOConfig's menu builds for this plugin's config entries. It uses a
 * Japanese catalog read from a JSON file beside the plugin, plus an optional English catalog from
 * the caller. Start resolves MenuLib and REPOConfig types and members by reflection, then adds a
 * postfix to page creation. It adds a postfix to slider text updates only when some catalog has
 * choice labels. The page postfix walks rows in order, matches them to entries by displayed name
 * and rewrites their text, registering slider rows for the second postfix. Both postfixes read one
 * shared static instance, which Stop clears before removing the patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RepoMods.Shared;

internal sealed class RepoConfigLocalization
{
    internal const string RepoConfigGuid = "nickklmao.repoconfig";
    internal const string MenuLibGuid = "nickklmao.menulib";

    /// <summary>
    /// The instance both static postfixes read. It stays null until Start has applied every patch,
    /// and Stop sets it back to null; while it is null, both postfixes return at once.
    /// </summary>
    private static RepoConfigLocalization? _active;

    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;
    private readonly Harmony _harmony;
    /// <summary>
    /// Consulted only when the current locale code is "ja-JP" or "ja", ignoring case. The English
    /// catalog is a fallback for every locale, Japanese included.
    /// </summary>
    private readonly Catalog? _japanese;
    private readonly Catalog? _english;
    /// <summary>
    /// Slider rows that received choice labels, held by a weak table keyed on the row.
    /// AfterUpdateSliderText ignores any slider that is not in this table.
    /// </summary>
    private readonly ConditionalWeakTable<Component, ChoiceLabels> _choices = [];
    private readonly MethodInfo _createEntries;
    private readonly Func<string, string> _displayName;
    private readonly Func<string?> _localeCode;
    private readonly Type _rowType;
    private readonly Type _labelType;
    private readonly Type _sliderType;
    private readonly Type _toggleType;
    /// <summary>
    /// Maps each setting row type to the field holding its name label. TranslatePage skips rows
    /// whose type is not a key here.
    /// </summary>
    private readonly Dictionary<Type, FieldInfo> _settingLabels;
    private readonly FieldInfo _categoryLabel;
    private readonly FieldInfo _leftToggle;
    private readonly FieldInfo _rightToggle;
    private readonly FieldInfo _sliderValue;
    private readonly FieldInfo _sliderText;
    private readonly FieldInfo? _maskedSliderText;
    private readonly PropertyInfo _sliderOptions;
    private readonly MethodInfo _updateSliderText;
    /// <summary>
    /// Set by the first exception in the page postfix. After that both postfixes do nothing, so a
    /// persistent failure is logged once rather than on every page build.
    /// </summary>
    private bool _failed;

    /// <summary>
    /// Every lookup here throws when a type or member is missing, through throwOnError in GetType
    /// and through the Method, Field and property checks. A constructed instance therefore has
    /// every handle resolved, and Start turns any failure into a logged warning.
    /// </summary>
    private RepoConfigLocalization(BaseUnityPlugin plugin, Catalog? japanese, Catalog? english, Assembly repoConfig, Assembly menuLib, Func<string?> localeCode)
    {
        _config = plugin.Config;
        _log = BepInEx.Logging.Logger.CreateLogSource($"{plugin.Info.Metadata.Name} REPOConfig");
        _harmony = new Harmony($"{plugin.Info.Metadata.GUID}.repoconfig-localization");
        _japanese = japanese;
        _english = english;
        _localeCode = localeCode;

        var configMenu = repoConfig.GetType("REPOConfig.ConfigMenu", true)!;
        _createEntries = Method(configMenu, "CreateModEntries", MenuType(menuLib, "REPOPopupPage"), typeof(ConfigEntryBase[]));
        // Rows show names after this conversion, so section and key names are passed through the
        // same delegate before they are compared with row text.
        _displayName = (Func<string, string>)Method(configMenu, "FixNaming", typeof(string)).CreateDelegate(typeof(Func<string, string>));
        _rowType = MenuType(menuLib, "REPOElement");
        _labelType = MenuType(menuLib, "REPOLabel");
        _sliderType = MenuType(menuLib, "REPOSlider");
        _toggleType = MenuType(menuLib, "REPOToggle");
        var inputType = MenuType(menuLib, "REPOInputField");
        // Sliders, toggles and input fields each declare their own labelTMP field, so each type
        // needs its own FieldInfo.
        _settingLabels = new Dictionary<Type, FieldInfo>
        {
            [_sliderType] = Field(_sliderType, "labelTMP"),
            [_toggleType] = Field(_toggleType, "labelTMP"),
            [inputType] = Field(inputType, "labelTMP")
        };
        _categoryLabel = Field(_labelType, "labelTMP");
        _leftToggle = Field(_toggleType, "leftButtonTMP");
        _rightToggle = Field(_toggleType, "rightButtonTMP");
        _sliderValue = Field(_sliderType, "value");
        _sliderText = Field(_sliderType, "valueTMP");
        _maskedSliderText = Field(_sliderType, "maskedValueTMP");
        _sliderOptions = AccessTools.DeclaredProperty(_sliderType, "stringOptions")
            ?? throw new MissingMemberException(_sliderType.FullName, "stringOptions");
        _updateSliderText = Method(_sliderType, "UpdateBarText");
    }

    /// <summary>
    /// Returns without patching unless both REPOConfig and MenuLib appear in the Chainloader. It
    /// also returns without patching when neither a Japanese nor an English catalog is available.
    /// </summary>
    internal static void Start(BaseUnityPlugin plugin, Catalog? english = null)
    {
        if (!Chainloader.PluginInfos.TryGetValue(RepoConfigGuid, out var repoConfig) ||
            !Chainloader.PluginInfos.TryGetValue(MenuLibGuid, out var menuLib))
        {
            return;
        }

        RepoConfigLocalization? localization = null;
        try
        {
            // The result is null when the Unity Localization type cannot be found. In that case
            // the Japanese file is never read and the locale reader always yields null.
            var settings = Type.GetType("UnityEngine.Localization.Settings.LocalizationSettings, Unity.Localization");
            var japanese = settings is null ? null : ReadJapaneseCatalog(plugin.Info.Location);
            if (japanese is null && english is null)
            {
                return;
            }

            localization = new RepoConfigLocalization(plugin, japanese, english, repoConfig.Instance.GetType().Assembly, menuLib.Instance.GetType().Assembly,
                settings is null ? () => null : CreateLocaleReader(settings));
            localization._harmony.Patch(localization._createEntries,
                postfix: Hook(nameof(AfterCreateEntries)));
            // Without choice labels in either catalog, no slider ever enters _choices, so the
            // slider postfix would have nothing to do.
            if (HasChoices(japanese) || HasChoices(english))
            {
                localization._harmony.Patch(localization._updateSliderText,
                    postfix: Hook(nameof(AfterUpdateSliderText)));
            }
            // Set only after all patching succeeds. A postfix that fires earlier sees null and
            // returns.
            _active = localization;
        }
        catch (Exception exception)
        {
            // Removes any patch this instance already applied, for example the page postfix when
            // patching UpdateBarText throws. If the constructor threw, no instance exists, so a
            // fresh log source is used for the warning.
            localization?._harmony.UnpatchSelf();
            (localization?._log ?? BepInEx.Logging.Logger.CreateLogSource($"{plugin.Info.Metadata.Name} REPOConfig"))
                .LogWarning($"Localization could not start ({exception.GetType().Name}); using REPOConfig defaults.");
        }
    }

    /// <summary>
    /// For a plugin at "Mods/Foo.dll" this reads "Mods/Foo.repoconfig.ja.json". It returns null
    /// when the file is absent or lists no settings. Malformed JSON throws into Start's catch
    /// block.
    /// </summary>
    private static Catalog? ReadJapaneseCatalog(string pluginPath)
    {
        var path = Path.ChangeExtension(pluginPath, ".repoconfig.ja.json");
        if (!File.Exists(path))
        {
            return null;
        }
        using var stream = File.OpenRead(path);
        return new DataContractJsonSerializer(typeof(Catalog)).ReadObject(stream) is Catalog catalog && catalog.Settings is { Length: > 0 } ? catalog : null;
    }

    private static bool HasChoices(Catalog? catalog) =>
        catalog?.Settings.Any(setting => setting.Choices is { Length: > 0 }) == true;

    /// <summary>
    /// _active is cleared before unpatching, so a postfix that runs in between returns early.
    /// </summary>
    internal static void Stop()
    {
        var localization = _active;
        _active = null;
        localization?._harmony.UnpatchSelf();
    }

    /// <summary>
    /// Resolves the property chain SelectedLocale.Identifier.Code once, throwing when any link is
    /// missing. The returned function reads the current code on each call and yields null while no
    /// locale is selected.
    /// </summary>
    private static Func<string?> CreateLocaleReader(Type settings)
    {
        var selected = settings.GetProperty("SelectedLocale", BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingMemberException(settings.FullName, "SelectedLocale");
        var identifier = selected.PropertyType.GetProperty("Identifier")
            ?? throw new MissingMemberException(selected.PropertyType.FullName, "Identifier");
        var code = identifier.PropertyType.GetProperty("Code")
            ?? throw new MissingMemberException(identifier.PropertyType.FullName, "Code");
        return () => selected.GetValue(null) is { } locale ? code.GetValue(identifier.GetValue(locale)) as string : null;
    }

    /// <summary>
    /// Pages with no entries, or whose first entry belongs to another ConfigFile, are left
    /// unchanged.
    /// </summary>
    private static void AfterCreateEntries(Component __0, ConfigEntryBase[] __1)
    {
        var localization = _active;
        if (localization is null || localization._failed || __1.Length == 0 || !ReferenceEquals(__1[0].ConfigFile, localization._config))
        {
            return;
        }

        try
        {
            var locale = localization._localeCode();
            var catalog = string.Equals(locale, "ja-JP", StringComparison.OrdinalIgnoreCase)
                || string.Equals(locale, "ja", StringComparison.OrdinalIgnoreCase) ? localization._japanese : null;
            if (catalog is not null || localization._english is not null)
            {
                localization.TranslatePage(__0, __1, catalog);
            }
        }
        catch (Exception exception)
        {
            // Disables all further translation for this instance instead of rethrowing into the
            // menu code.
            localization._failed = true;
            localization._log.LogWarning($"Localization could not update the menu ({exception.GetType().Name}).");
        }
    }

    /// <summary>
    /// Sections are grouped by raw name and then keyed by displayed name. If two sections display
    /// alike, the lookup returns both, Unique yields null, and rows under that header are left
    /// alone. Rows come in hierarchy order, inactive ones included, and each category label sets
    /// the section for the setting rows that follow it.
    /// </summary>
    private void TranslatePage(Component page, ConfigEntryBase[] entries, Catalog? japanese)
    {
        var sections = entries.GroupBy(entry => entry.Definition.Section)
            .ToLookup(section => _displayName(section.Key), StringComparer.Ordinal);
        IGrouping<string, ConfigEntryBase>? currentSection = null;
        foreach (var row in page.GetComponentsInChildren(_rowType, true))
        {
            var rowType = row.GetType();
            if (rowType == _labelType && ReadText(_categoryLabel, row) is { } categoryText)
            {
                // The lookup must use the header's current text before SetText replaces it. An
                // unknown header makes currentSection null, which skips setting rows until the
                // next header.
                currentSection = Unique(sections[categoryText.text]);
                // Section translations are keyed by raw section name. Japanese is tried first,
                // then English; if both are missing, the header keeps its text.
                SetText(categoryText, FindLabel(japanese?.Sections, currentSection?.Key) ?? FindLabel(_english?.Sections, currentSection?.Key));
                continue;
            }
            if (currentSection is null || !_settingLabels.TryGetValue(rowType, out var labelField) ||
                ReadText(labelField, row) is not { } label)
            {
                continue;
            }
            // A row is matched by comparing its current label text with each entry's displayed key
            // within the section. Zero matches or more than one leave the row untouched.
            var entry = Unique(currentSection.Where(item => _displayName(item.Definition.Key) == label.text));
            if (entry is null)
            {
                continue;
            }
            var setting = FindSetting(japanese, entry.Definition);
            var englishSetting = FindSetting(_english, entry.Definition);
            SetText(label, setting?.Label ?? englishSetting?.Label);
            // Toggle button texts come only from the Japanese catalog's toggle list. The English
            // catalog has no effect on them.
            if (rowType == _toggleType && japanese?.Toggle is { } toggles)
            {
                TranslateToggle(row, _leftToggle, toggles);
                TranslateToggle(row, _rightToggle, toggles);
            }
            // Only sliders with a non-empty choice list in at least one catalog go on. Other
            // sliders keep their value text.
            if (rowType != _sliderType || (setting?.Choices is not { Length: > 0 } choices &&
                (choices = englishSetting?.Choices) is not { Length: > 0 }))
            {
                continue;
            }
            // Both lists are stored so each option can fall back from Japanese to English on its
            // own.
            _choices.Add(row, new ChoiceLabels(setting?.Choices, englishSetting?.Choices));
            // Running the update now triggers AfterUpdateSliderText with the row already
            // registered, so the current value is relabelled at once. The postfix is present
            // because a setting with choices makes HasChoices true in Start.
            _updateSliderText.Invoke(row, null);
        }
    }

    /// <summary>
    /// The button's current text is the lookup key; text with no matching entry is left as it is.
    /// </summary>
    private static void TranslateToggle(Component row, FieldInfo field, Translation[] toggles)
    {
        if (ReadText(field, row) is { } text)
        {
            SetText(text, FindLabel(toggles, text.text));
        }
    }

    /// <summary>
    /// Compares raw section and key names with ordinal equality, not displayed names; the first
    /// match wins.
    /// </summary>
    private static Setting? FindSetting(Catalog? catalog, ConfigDefinition definition) =>
        catalog?.Settings.FirstOrDefault(item => item.Section == definition.Section && item.Key == definition.Key);

    /// <summary>
    /// Runs after every slider text update but acts only on registered rows. The slider value
    /// indexes stringOptions, and an out-of-range value falls back to the first option. For
    /// example, with options ["Low","High"] and value 1 the key is "High", shown with its Japanese
    /// label if present, else its English label.
    /// </summary>
    private static void AfterUpdateSliderText(Component __instance)
    {
        var localization = _active;
        if (localization is null || localization._failed || !localization._choices.TryGetValue(__instance, out var choices))
        {
            return;
        }
        if (localization._sliderOptions.GetValue(__instance) is not string[] { Length: > 0 } options)
        {
            return;
        }
        var index = Convert.ToInt32(localization._sliderValue.GetValue(__instance));
        var key = index >= 0 && index < options.Length ? options[index] : options[0];
        var label = FindLabel(choices.Japanese, key) ?? FindLabel(choices.English, key);
        // Both the normal and the masked text get the label; a null field value is ignored by
        // SetText.
        SetText(ReadText(localization._sliderText, __instance), label);
        SetText(ReadText(localization._maskedSliderText, __instance), label);
    }

    private sealed class ChoiceLabels(Translation[]? japanese, Translation[]? english)
    {
        internal Translation[]? Japanese { get; } = japanese;
        internal Translation[]? English { get; } = english;
    }

    /// <summary>
    /// Returns the single element, or null for none or several. It reads at most two elements.
    /// </summary>
    private static T? Unique<T>(IEnumerable<T> matches) where T : class
    {
        using var enumerator = matches.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            return null;
        }
        var first = enumerator.Current;
        return enumerator.MoveNext() ? null : first;
    }

    /// <summary>
    /// Returns null when the list is null, when no key matches, or when the matching entry has no
    /// label.
    /// </summary>
    private static string? FindLabel(Translation[]? translations, string key) =>
        translations?.FirstOrDefault(translation => translation.Key == key)?.Label;

    private static TMP_Text? ReadText(FieldInfo field, Component row) => field.GetValue(row) as TMP_Text;

    /// <summary>
    /// Null or blank labels are ignored, so a missing translation leaves the existing text in
    /// place.
    /// </summary>
    private static void SetText(TMP_Text? text, string? label)
    {
        if (text is not null && !string.IsNullOrWhiteSpace(label))
        {
            text.text = label;
        }
    }

    /// <summary>
    /// throwOnError makes a missing type throw TypeLoadException instead of returning null.
    /// </summary>
    private static Type MenuType(Assembly assembly, string name) =>
        assembly.GetType($"MenuLib.MonoBehaviors.{name}", true)!;

    private static MethodInfo Method(Type type, string name, params Type[] parameters) =>
        AccessTools.DeclaredMethod(type, name, parameters)
        ?? throw new MissingMethodException(type.FullName, name);

    private static FieldInfo Field(Type type, string name) =>
        AccessTools.DeclaredField(type, name) ?? throw new MissingFieldException(type.FullName, name);

    private static HarmonyMethod Hook(string name) => new(typeof(RepoConfigLocalization), name);

    /// <summary>
    /// Root of the JSON catalog. "sections" is keyed by raw section name, "toggle" by displayed
    /// button text, and "settings" by raw section and key. Each setting's "choices" is keyed by the
    /// slider's option strings.
    /// </summary>
    [DataContract]
    internal sealed class Catalog
    {
        [DataMember(Name = "sections")]
        public Translation[]? Sections { get; set; }

        [DataMember(Name = "toggle")]
        public Translation[]? Toggle { get; set; }

        [DataMember(Name = "settings")]
        public Setting[] Settings { get; set; } = [];
    }

    [DataContract]
    internal sealed class Setting
    {
        [DataMember(Name = "section")]
        public string Section { get; set; } = string.Empty;

        [DataMember(Name = "key")]
        public string Key { get; set; } = string.Empty;

        [DataMember(Name = "label")]
        public string? Label { get; set; }

        [DataMember(Name = "choices")]
        public Translation[]? Choices { get; set; }
    }

    [DataContract]
    internal sealed class Translation
    {
        [DataMember(Name = "key")]
        public string Key { get; set; } = string.Empty;

        [DataMember(Name = "label")]
        public string? Label { get; set; }
    }
}
