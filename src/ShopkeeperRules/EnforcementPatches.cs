/*
 * Lets per-shop rules decide whether the shopkeeper reacts to each kind of player activity, how
 * many ruckus points that activity adds, and at which scores the keeper warns and shoots. Apply
 * installs Harmony prefixes that skip ShopKeeper methods when the rules forbid them. It also
 * installs transpilers that rewrite their IL: score arguments passed to AddRuckusScore go through
 * Scale, hard-coded thresholds become calls that read the current rules, and two weapon
 * notification calls are redirected so laser and staff use are scored as activities of their own.
 * Every hook asks Plugin.RulesFor first and keeps the game's behaviour when it returns null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ShopkeeperRules;

internal static class EnforcementPatches
{
    /// <summary>
    /// Maps each patched ShopKeeper method name to the activity it reports and to the exact number
    /// of AddRuckusScore calls ScaleActivityPoints must find in its body. The prefix and the
    /// transpiler both look entries up by __originalMethod.Name, so each key must be the method's
    /// real name.
    /// </summary>
    private static readonly Dictionary<string, (Activity Activity, int Occurrences)> ActivityMethods =
        new Dictionary<string, (Activity, int)>
        {
            [nameof(ShopKeeper.PlayerShotGun)] = (Activity.Gunfire, 1),
            [nameof(ShopKeeper.PlayerLaserTick)] = (Activity.LaserFire, 1),
            [nameof(ShopKeeper.PlayerActivatedExplosive)] = (Activity.Explosives, 1),
            [nameof(ShopKeeper.PlayerActivatedMine)] = (Activity.Explosives, 1),
            [nameof(ShopKeeper.PlayerExplosiveDetonated)] = (Activity.Explosives, 1),
            [nameof(ShopKeeper.PlayerStaffCast)] = (Activity.StaffUse, 1),
            [nameof(ShopKeeper.PlayerMeleeHitPhysObject)] = (Activity.MeleeOnObjects, 1),
            [nameof(ShopKeeper.PlayerDriftingTick)] = (Activity.DriftAndRam, 1),
            [nameof(ShopKeeper.PlayerVehicleImpactHitPlayer)] = (Activity.DriftAndRam, 2),
            [nameof(ShopKeeper.PlayerPhysObjectHitPlayer)] = (Activity.ObjectHitsPlayer, 2),
            [nameof(ShopKeeper.PlayerDamagedPlayer)] = (Activity.PlayerHits, 4),
            [nameof(ShopKeeper.PlayerCarryThrust)] = (Activity.HeldPlayerStruggle, 2),
        };

    /// <summary>
    /// Resolved when the type initializes, and Method throws if the member is gone. Such a failure
    /// surfaces as a TypeInitializationException, and Plugin.TryApply logs its base exception's
    /// message.
    /// </summary>
    private static readonly MethodInfo AddScore = PatchTools.Method(
        typeof(ShopKeeper),
        nameof(ShopKeeper.AddRuckusScore)
    );
    /// <summary>
    /// The game's static warning-threshold array, found by field name. ReplaceThresholds matches
    /// loads of this field, and WarningScores reads it as the fallback when a keeper has no rules.
    /// </summary>
    private static readonly FieldInfo VanillaWarnings = PatchTools.Field(
        typeof(ShopKeeper),
        "angryScoreThresholds"
    );
    private static readonly MethodInfo GunfireNotification = PatchTools.Method(
        typeof(SemiFunc),
        nameof(SemiFunc.PlayerShopKeeperShotGunHost)
    );
    private static readonly MethodInfo ExplosionNotification = PatchTools.Method(
        typeof(SemiFunc),
        nameof(SemiFunc.PlayerShopKeeperExplosionDetonatedHost)
    );
    /// <summary>
    /// Delegates bound straight to the game's notification methods, so NotifyAlternateActivity can
    /// still reach them after RouteNotification has redirected the call sites that used to call
    /// them.
    /// </summary>
    private static readonly Action<PlayerAvatar> NotifyGunfire =
        (Action<PlayerAvatar>)GunfireNotification.CreateDelegate(typeof(Action<PlayerAvatar>));
    private static readonly Action<PlayerAvatar> NotifyExplosion =
        (Action<PlayerAvatar>)ExplosionNotification.CreateDelegate(typeof(Action<PlayerAvatar>));

    /// <summary>
    /// Any exception propagates to Plugin.TryApply, which unpatches this whole Harmony instance, so
    /// one mismatched method disables every violation patch together.
    /// </summary>
    internal static void Apply(Harmony harmony)
    {
        // Every activity method gets the same pair: BeforeActivity may skip the method entirely,
        // and ScaleActivityPoints rescales the points it passes to AddRuckusScore.
        foreach (string name in ActivityMethods.Keys)
        {
            PatchTools.PatchKeeper(
                harmony,
                name,
                Hook(nameof(BeforeActivity)),
                First(nameof(ScaleActivityPoints))
            );
        }

        // Under DoNothing, CanWarn skips AddRuckusScore and CheckPendingRuckusActions outright;
        // otherwise both read their warning and punishment thresholds from the rules.
        PatchTools.PatchKeeper(
            harmony,
            nameof(ShopKeeper.AddRuckusScore),
            Hook(nameof(CanWarn)),
            First(nameof(ReplaceThresholds))
        );
        PatchTools.PatchKeeper(
            harmony,
            nameof(ShopKeeper.CheckPendingRuckusActions),
            Hook(nameof(CanWarn)),
            First(nameof(ReplaceThresholds))
        );
        // These three methods only have their thresholds rewritten and run under every response
        // limit.
        PatchTools.PatchKeeper(
            harmony,
            nameof(ShopKeeper.ExcusePendingWarningsOnWake),
            transpiler: First(nameof(ReplaceThresholds))
        );
        PatchTools.PatchKeeper(
            harmony,
            nameof(ShopKeeper.ResolveRuckusPunishment),
            transpiler: First(nameof(ReplaceThresholds))
        );
        PatchTools.PatchKeeper(
            harmony,
            nameof(ShopKeeper.ResolveRuckusPunishmentFailed),
            transpiler: First(nameof(ReplaceThresholds))
        );
        PatchTools.PatchKeeper(harmony, nameof(ShopKeeper.WarnPlayer), Hook(nameof(CanWarn)));
        PatchTools.PatchKeeper(
            harmony,
            nameof(ShopKeeper.TriggerAngryObservation),
            Hook(nameof(CanWarn))
        );
        // Shooting is skipped for every response limit except WarnAndShoot.
        PatchTools.PatchKeeper(harmony, nameof(ShopKeeper.ShootAtPlayer), Hook(nameof(CanPunish)));

        // The laser weapons report a shot through the gunfire notification; rerouting that single
        // call lets laser fire use its own percent.
        harmony.Patch(
            PatchTools.Method(typeof(ItemGunLaser), nameof(ItemGunLaser.OnStateShootStart)),
            transpiler: First(nameof(RouteLaserStart))
        );
        harmony.Patch(
            PatchTools.Method(typeof(ItemCartLaser), nameof(ItemCartLaser.StateShooting)),
            transpiler: First(nameof(RouteLaserStart))
        );
        // Staff projectiles report through the explosion notification, which is rerouted here so
        // staff use is scored as its own activity.
        harmony.Patch(
            PatchTools.Method(typeof(SlowProjectile), nameof(SlowProjectile.SlowProjectileNearPlayerRuckusCheck)),
            transpiler: First(nameof(RouteStaffImpact))
        );
    }

    private static HarmonyMethod Hook(string name)
    {
        return new HarmonyMethod(typeof(EnforcementPatches), name);
    }

    /// <summary>
    /// Priority.First runs this transpiler ahead of other mods' transpilers on the same method, so
    /// the match counts are taken against the game's own IL.
    /// </summary>
    private static HarmonyMethod First(string name)
    {
        return PatchTools.BeforeOtherMods(typeof(EnforcementPatches), name);
    }

    private static MethodInfo Local(string name)
    {
        return PatchTools.Method(typeof(EnforcementPatches), name);
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original method, so a disallowed or zero-percent
    /// activity adds no score at all. With no rules for this keeper it returns true and the game
    /// runs unchanged.
    /// </summary>
    private static bool BeforeActivity(ShopKeeper __instance, MethodBase __originalMethod)
    {
        return Plugin.RulesFor(__instance)?.Enforcement.AllowsActivity(
            ActivityMethods[__originalMethod.Name].Activity
        ) ?? true;
    }

    private static bool CanWarn(ShopKeeper __instance)
    {
        return Plugin.RulesFor(__instance)?.Enforcement.AllowsWarnings ?? true;
    }

    private static bool CanPunish(ShopKeeper __instance)
    {
        return Plugin.RulesFor(__instance)?.Enforcement.AllowsPunishment ?? true;
    }

    /// <summary>
    /// Called from rewritten IL with the score already on the stack; the parameter order matches
    /// the stack: score, then keeper, then activity. Example: a 200-point hit at 150 percent
    /// becomes 200 × 1.5 = 300.
    /// </summary>
    private static float Scale(float score, ShopKeeper keeper, Activity activity)
    {
        return Plugin.RulesFor(keeper)?.Enforcement.Scale(activity, score) ?? score;
    }

    private static void NotifyLaserStart(PlayerAvatar player)
    {
        NotifyAlternateActivity(
            player,
            Activity.LaserFire,
            Activity.Gunfire,
            100f,
            NotifyGunfire
        );
    }

    private static void NotifyStaffImpact(PlayerAvatar player)
    {
        NotifyAlternateActivity(
            player,
            Activity.StaffUse,
            Activity.Explosives,
            200f,
            NotifyExplosion
        );
    }

    /// <summary>
    /// Stands in for a redirected native notification. With no rules, or when both activities have
    /// the same percent, the native call runs unchanged. Otherwise it adds the points itself,
    /// scaled by the alternate activity's percent: laser fire at 50 percent adds 100 × 0.5 = 50.
    /// </summary>
    private static void NotifyAlternateActivity(
        PlayerAvatar player,
        Activity activity,
        Activity nativeActivity,
        float points,
        Action<PlayerAvatar> nativeNotification
    )
    {
        ShopKeeper keeper = ShopKeeper.instance;
        EnforcementRules rules = Plugin.RulesFor(keeper)?.Enforcement;
        if (rules == null || rules.Percent(activity) == rules.Percent(nativeActivity))
        {
            nativeNotification(player);
            return;
        }

        // The player test uses the object's boolean conversion, so a missing avatar adds nothing.
        // A disallowed activity also adds nothing, because the native notification is not called
        // on this branch.
        if (player && rules.AllowsActivity(activity))
        {
            // The points arrive already scaled, e.g. 200 for staff use at 100 percent, and are
            // passed as the second argument after the player.
            AddScore.Invoke(keeper, new object[] { player, rules.Scale(activity, points) });
        }
    }

    private static IEnumerable<CodeInstruction> RouteLaserStart(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod
    )
    {
        return RouteNotification(
            instructions,
            __originalMethod,
            GunfireNotification,
            Local(nameof(NotifyLaserStart))
        );
    }

    private static IEnumerable<CodeInstruction> RouteStaffImpact(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod
    )
    {
        return RouteNotification(
            instructions,
            __originalMethod,
            ExplosionNotification,
            Local(nameof(NotifyStaffImpact))
        );
    }

    /// <summary>
    /// Swaps each static call to nativeNotification for replacement by changing only the operand,
    /// so labels and blocks stay on the same instruction. The replacement must take one
    /// PlayerAvatar and return nothing, because the stack is left as it was. Exactly one match is
    /// required.
    /// </summary>
    private static IEnumerable<CodeInstruction> RouteNotification(
        IEnumerable<CodeInstruction> instructions,
        MethodBase original,
        MethodInfo nativeNotification,
        MethodInfo replacement
    )
    {
        int matches = 0;
        List<CodeInstruction> output = new List<CodeInstruction>();
        foreach (CodeInstruction instruction in instructions)
        {
            // Only OpCodes.Call is matched; a callvirt to the same method would be left as it is
            // and would not count.
            if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, nativeNotification))
            {
                instruction.operand = replacement;
                matches++;
            }

            output.Add(instruction);
        }

        PatchTools.RequireMatches(original, matches, 1);
        return output;
    }

    /// <summary>
    /// Before each AddRuckusScore call, inserts ldarg.0, the activity and a call to Scale. At that
    /// point the score is the top stack value, so Scale consumes it together with the two pushed
    /// values and leaves the scaled float where the score was.
    /// </summary>
    private static IEnumerable<CodeInstruction> ScaleActivityPoints(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod
    )
    {
        (Activity activity, int expected) = ActivityMethods[__originalMethod.Name];
        List<CodeInstruction> output = new List<CodeInstruction>();
        int matches = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (
                (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                && Equals(instruction.operand, AddScore)
            )
            {
                // Labels and exception blocks move from the call to the inserted ldarg.0. A branch
                // that targeted the call therefore runs the scaling first instead of skipping past
                // it.
                PatchTools.InsertWithLabels(output, instruction, new CodeInstruction(OpCodes.Ldarg_0));
                // The activity is pushed as its int value, which Scale's Activity parameter takes
                // as the enum's underlying type.
                output.Add(new CodeInstruction(OpCodes.Ldc_I4, (int)activity));
                output.Add(new CodeInstruction(OpCodes.Call, Local(nameof(Scale))));
                matches++;
            }

            output.Add(instruction);
        }

        // For example, PlayerDamagedPlayer must contain exactly four AddRuckusScore calls; finding
        // three or five throws and stops all violation patching.
        PatchTools.RequireMatches(__originalMethod, matches, expected);
        return output;
    }

    private static float[] WarningScores(ShopKeeper keeper)
    {
        return Plugin.RulesFor(keeper)?.Enforcement.WarningScores
            ?? (float[])VanillaWarnings.GetValue(null);
    }

    /// <summary>
    /// Infinity when punishment is disallowed, so the shoot threshold is never reached. The 1000,
    /// 800 and 950 fallbacks here and below are the same constants ReplaceThresholds replaces, so a
    /// keeper without rules keeps the game's values.
    /// </summary>
    private static float PunishmentScore(ShopKeeper keeper)
    {
        return Plugin.RulesFor(keeper)?.Enforcement.EffectivePunishmentScore
            ?? 1000f;
    }

    private static float ScoreAfterPunishment(ShopKeeper keeper)
    {
        return Plugin.RulesFor(keeper)?.Enforcement.ScoreAfterPunishment
            ?? 800f;
    }

    private static float ScoreAfterMiss(ShopKeeper keeper)
    {
        return Plugin.RulesFor(keeper)?.Enforcement.ScoreAfterMiss ?? 950f;
    }

    /// <summary>
    /// Loads of the static warning array become WarningScores(this), and the float constants 1000,
    /// 800 and 950 become calls to PunishmentScore, ScoreAfterPunishment and ScoreAfterMiss. The
    /// method name decides which of these patterns apply, so the same constant in a method not
    /// flagged for it is left alone.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceThresholds(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod
    )
    {
        string name = __originalMethod.Name;
        // AddRuckusScore and CheckPendingRuckusActions take every substitution except the 950 miss
        // score; each other method gets only the patterns its flag enables.
        bool addsScore = name is nameof(ShopKeeper.AddRuckusScore)
            or nameof(ShopKeeper.CheckPendingRuckusActions);
        bool reads = addsScore || name == nameof(ShopKeeper.ExcusePendingWarningsOnWake);
        bool laddersUp = addsScore || name == nameof(ShopKeeper.ResolveRuckusPunishment);
        bool missed = name == nameof(ShopKeeper.ResolveRuckusPunishmentFailed);

        int thresholdReads = 0;
        int punishmentLimits = 0;
        int secondStrikes = 0;
        int failedMisses = 0;
        List<CodeInstruction> output = new List<CodeInstruction>();
        foreach (CodeInstruction instruction in instructions)
        {
            string replacement = null;

            if (
                reads
                && instruction.opcode == OpCodes.Ldsfld
                && Equals(instruction.operand, VanillaWarnings)
            )
            {
                replacement = nameof(WarningScores);
                thresholdReads++;
            }
            else if (instruction.opcode == OpCodes.Ldc_R4)
            {
                // An ldc.r4 whose operand is not a boxed float passes through untouched.
                if (!(instruction.operand is float value))
                {
                    output.Add(instruction);
                    continue;
                }

                // Exact float comparison is reliable here because the operand is the literal
                // constant stored in the IL.
                if (addsScore && value == 1000f)
                {
                    replacement = nameof(PunishmentScore);
                    punishmentLimits++;
                }
                else if (laddersUp && value == 800f)
                {
                    replacement = nameof(ScoreAfterPunishment);
                    secondStrikes++;
                }
                else if (missed && value == 950f)
                {
                    replacement = nameof(ScoreAfterMiss);
                    failedMisses++;
                }
            }

            if (replacement != null)
            {
                // The original instruction is reused as the call and keeps its place, while the
                // inserted ldarg.0 takes over its labels, so any jump still loads the keeper
                // before the call.
                PatchTools.InsertWithLabels(output, instruction, new CodeInstruction(OpCodes.Ldarg_0));
                instruction.opcode = OpCodes.Call;
                instruction.operand = Local(replacement);
            }

            output.Add(instruction);
        }

        // Expected counts: four warning-array reads in the two score methods, two in
        // ExcusePendingWarningsOnWake and none elsewhere. Each constant must appear exactly once
        // in the methods that take it and zero times in all others.
        PatchTools.RequireMatches(__originalMethod, thresholdReads, addsScore ? 4 : reads ? 2 : 0);
        PatchTools.RequireMatches(__originalMethod, punishmentLimits, addsScore ? 1 : 0);
        PatchTools.RequireMatches(__originalMethod, secondStrikes, laddersUp ? 1 : 0);
        PatchTools.RequireMatches(__originalMethod, failedMisses, missed ? 1 : 0);
        return output;
    }
}
