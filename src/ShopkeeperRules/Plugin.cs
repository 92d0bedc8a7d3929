/*
 * Patches ShopKeeper methods for two feature groups and hands them the current settings only while
 * this machine is the host of a shop run. Awake builds the settings, patches Start so each keeper
 * is recorded as a visit, and then applies the violation and discount groups on separate Harmony
 * instances, so a failure in one leaves the other working. RulesFor and AppraisalFor are the
 * lookups every patch calls. They return null off the host, outside a recorded visit, or after
 * teardown, and then the patches keep the game's behaviour.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RepoMods.Shared;
using UnityEngine;

namespace ShopkeeperRules;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(RepoConfigLocalization.RepoConfigGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "ralvalia.ShopkeeperRules";
    public const string PluginName = "Shopkeeper Rules";
    public const string PluginVersion = "0.1.0";

    /// <summary>
    /// Separate Harmony instances let UnpatchSelf remove one group without touching the others: the
    /// base Start prefix, the violation patches and the discount patches.
    /// </summary>
    private readonly Harmony _harmony = new Harmony(PluginGuid);
    private readonly Harmony _violations = new Harmony($"{PluginGuid}.violations");
    private readonly Harmony _discounts = new Harmony($"{PluginGuid}.discounts");
    /// <summary>
    /// Weak keys: an entry lives only as long as its ShopKeeper, and the table does not keep the
    /// keeper alive.
    /// </summary>
    private readonly ConditionalWeakTable<ShopKeeper, ShopVisit> _visits =
        new ConditionalWeakTable<ShopKeeper, ShopVisit>();
    private ShopSettings _settings;
    private static Plugin _instance;

    private sealed class ShopVisit
    {
        /// <summary>
        /// Appraisal rules frozen for the keeper's current reaction; null when no reaction has
        /// captured any.
        /// </summary>
        internal AppraisalRules ActiveAppraisal;
    }

    private void Awake()
    {
        // DontDestroyOnLoad acts only on root objects, so the plugin object is detached first so
        // it survives scene loads.
        transform.SetParent(null);
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);

        _settings = new ShopSettings(Config);
        Config.SettingChanged += OnSettingChanged;
        _instance = this;

        // The Start prefix is bound first; if that throws, the catch leaves both flags false and
        // the plugin disables itself below.
        bool violationsApplied = false;
        bool discountsApplied = false;
        try
        {
            PatchTools.PatchKeeper(
                _harmony,
                nameof(ShopKeeper.Start),
                new HarmonyMethod(typeof(Plugin), nameof(BeginShop))
            );
            violationsApplied = TryApply(
                _violations,
                EnforcementPatches.Apply,
                "Shop Violations"
            );
            discountsApplied = TryApply(
                _discounts,
                AppraisalPatches.Apply,
                "Item Discounts"
            );
        }
        catch (Exception exception)
        {
            Logger.LogError(
                $"Shopkeeper Rules could not bind the shopkeeper game methods: {exception.GetBaseException().Message}"
            );
        }

        // With neither group applied, the base patch and the settings handler are removed and
        // _instance is cleared, so every lookup returns null from then on.
        if (!violationsApplied && !discountsApplied)
        {
            Config.SettingChanged -= OnSettingChanged;
            _harmony.UnpatchSelf();
            _instance = null;
            enabled = false;
            return;
        }

        SuccessPercentMenu.Apply(_harmony, Logger);
        RepoConfigLocalization.Start(this, EnglishSettings.Labels);
        Logger.LogInfo(
            $"{PluginName} {PluginVersion} loaded. Settings can be changed during a shop visit."
        );
    }

    private bool TryApply(
        Harmony harmony,
        Action<Harmony> apply,
        string category
    )
    {
        try
        {
            apply(harmony);
            return true;
        }
        catch (Exception exception)
        {
            // Only this group's instance is unpatched, which undoes the patches it applied before
            // the failing one.
            harmony.UnpatchSelf();
            Logger.LogError(
                $"The {category} settings have no effect. Another mod or a game update changed the game code they rely on: {exception.GetBaseException().Message}"
            );
            return false;
        }
    }

    internal static bool IsSuccessPercentEntry(ConfigEntry<float> entry)
    {
        return _instance?._settings.IsSuccessPercentEntry(entry) ?? false;
    }

    /// <summary>
    /// A live GameManager is required before the host role is asked for.
    /// </summary>
    private static bool IsHost =>
        GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();

    private ShopVisit VisitFor(ShopKeeper keeper)
    {
        // The boolean conversion rejects a missing keeper, and only the host ever gets a visit
        // back.
        return keeper && IsHost && _visits.TryGetValue(keeper, out ShopVisit visit) ? visit : null;
    }

    internal static ShopRules RulesFor(ShopKeeper keeper)
    {
        Plugin plugin = _instance;
        return plugin?.VisitFor(keeper) == null ? null : plugin._settings.Current;
    }

    internal static AppraisalRules AppraisalFor(ShopKeeper keeper)
    {
        Plugin plugin = _instance;
        ShopVisit visit = plugin?.VisitFor(keeper);
        if (plugin == null || visit == null)
        {
            return null;
        }

        // A captured appraisal is dropped at the first lookup after the keeper leaves its
        // reaction. Settings changes then apply to the next reaction, while a reaction in progress
        // keeps the values it started with.
        if (visit.ActiveAppraisal != null && !AppraisalPatches.IsInReaction(keeper))
        {
            visit.ActiveAppraisal = null;
        }

        return visit.ActiveAppraisal ?? plugin._settings.Current.Appraisal;
    }

    /// <summary>
    /// Captures only once per reaction; repeated calls during the same reaction keep the first
    /// capture.
    /// </summary>
    internal static void CaptureAppraisal(ShopKeeper keeper)
    {
        Plugin plugin = _instance;
        ShopVisit visit = plugin?.VisitFor(keeper);
        if (
            plugin != null
            && visit != null
            && AppraisalPatches.IsInReaction(keeper)
            && visit.ActiveAppraisal == null
        )
        {
            visit.ActiveAppraisal = plugin._settings.Current.Appraisal;
        }
    }

    /// <summary>
    /// The TryGetValue guard keeps a second Start on the same keeper from reaching Add, which would
    /// throw on a duplicate key.
    /// </summary>
    private static void BeginShop(ShopKeeper __instance)
    {
        Plugin plugin = _instance;
        if (
            plugin == null
            || !IsHost
            || !RunManager.instance
            || !SemiFunc.RunIsShop()
            || plugin._visits.TryGetValue(__instance, out _)
        )
        {
            return;
        }

        // Tying state to the keeper removes the need for purchase/report cleanup.
        plugin._visits.Add(__instance, new ShopVisit());
    }

    private void OnSettingChanged(object sender, EventArgs args)
    {
        _settings.Invalidate();
    }

    private void OnDestroy()
    {
        // _instance names the object whose patches and handler are live; any other Plugin object
        // returns without tearing anything down.
        if (!ReferenceEquals(_instance, this))
        {
            return;
        }

        Config.SettingChanged -= OnSettingChanged;
        RepoConfigLocalization.Stop();
        _violations.UnpatchSelf();
        _discounts.UnpatchSelf();
        _harmony.UnpatchSelf();
        _instance = null;
    }
}
