/*
 * Harmony patches on ShopKeeper that apply per-keeper appraisal settings from Plugin. Prefixes can
 * block item presentation, melee attacks and item destruction. Transpilers replace the literal 3
 * attempt limit, the upper bound of the attempt counter clamp, and the verdict's Random.Range roll
 * with calls into this class. A prefix overrides the discount range and minimum, and a finalizer
 * restores them. A keeper without appraisal settings gets the values the patched methods already
 * used.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ShopkeeperRules;

internal static class AppraisalPatches
{
    /// <summary>
    /// A load of this field followed directly by the constant 3 marks the limit that
    /// ReplaceAttemptLimit rewrites.
    /// </summary>
    private static readonly FieldInfo Attempts = PatchTools.Field(typeof(ShopKeeper), "itemDiscountAttempts");
    /// <summary>
    /// Only a 3 passed to this int overload, whose result is stored into itemDiscountAttempts, is
    /// rewritten by ReplaceCounterClamp.
    /// </summary>
    private static readonly MethodInfo ClampAttempts = AccessTools.DeclaredMethod(typeof(Mathf), nameof(Mathf.Clamp), [typeof(int), typeof(int), typeof(int)])
        ?? throw new System.MissingMethodException(nameof(Mathf.Clamp));
    internal static readonly System.Func<ShopKeeper, bool> IsInReaction =
        (System.Func<ShopKeeper, bool>)PatchTools.Method(typeof(ShopKeeper), "InItemReactionFlow").CreateDelegate(typeof(System.Func<ShopKeeper, bool>));
    /// <summary>
    /// The int overload of UnityEngine.Random.Range; ReplaceVerdictRoll redirects calls to it into
    /// DrawVerdict.
    /// </summary>
    private static readonly MethodInfo RandomInt = AccessTools.DeclaredMethod(typeof(Random), nameof(Random.Range), [typeof(int), typeof(int)])
        ?? throw new System.MissingMethodException(nameof(Random.Range));

    /// <summary>
    /// Each transpiler passes its match count to PatchTools.RequireMatches with an expected count
    /// of 1.
    /// </summary>
    internal static void Apply(Harmony harmony)
    {
        PatchTools.PatchKeeper(harmony, "ItemPresentationCanStart", Hook(nameof(CanPresent)));
        PatchTools.PatchKeeper(harmony, "ItemPresentationTargetValid", transpiler: First(nameof(ReplaceAttemptLimit)));
        PatchTools.PatchKeeper(harmony, "ItemNoticeStart", transpiler: First(nameof(ReplaceAttemptLimit)), postfix: Hook(nameof(AfterNoticeStart)));
        PatchTools.PatchKeeper(harmony, "TryStartItemDiscount", transpiler: First(nameof(ReplaceAttemptLimit)));
        PatchTools.PatchKeeper(harmony, "ItemDenyPhysics", transpiler: First(nameof(ReplaceAttemptLimit)));
        PatchTools.PatchKeeper(harmony, "UpdateStateRPC", transpiler: First(nameof(ReplaceCounterClamp)));
        PatchTools.PatchKeeper(harmony, "ItemVerdictPositiveGet", transpiler: First(nameof(ReplaceVerdictRoll)));
        PatchTools.PatchKeeper(harmony, "ItemMeleeAttackTrySetup", Hook(nameof(CanAttack)));
        PatchTools.PatchKeeper(harmony, "ItemDislikeAffectApply", Hook(nameof(CanDestroyItem)));
        PatchTools.PatchKeeper(harmony, "ItemDiscountApply", Hook(nameof(BeforeDiscount)), finalizer: Hook(nameof(RestoreDiscount)));
    }

    private static void AfterNoticeStart(ShopKeeper __instance) => Plugin.CaptureAppraisal(__instance);

    /// <summary>
    /// Changes fields only when the settings differ from 50–70% and 5k. For example, 40 and 80 give
    /// Vector2(0.4, 0.8), and a minimum of 8 gives 8000. Prior values go into __state, which
    /// Harmony hands to the finalizer.
    /// </summary>
    private static void BeforeDiscount(ShopKeeper __instance, ref Vector2 ___itemLikeDiscountRange,
        ref int ___itemLikeDiscountMinimumValue, out (Vector2? Range, int? Minimum) __state)
    {
        // Starting from default means the finalizer sees two nulls and restores nothing when there
        // are no settings or nothing changed.
        __state = default;
        var appraisal = Plugin.AppraisalFor(__instance);
        if (appraisal is null)
        {
            return;
        }
        if (appraisal.DiscountMinimumPercent != 50 || appraisal.DiscountMaximumPercent != 70)
        {
            __state.Range = ___itemLikeDiscountRange;
            ___itemLikeDiscountRange = new Vector2(appraisal.DiscountMinimumPercent / 100f, appraisal.DiscountMaximumPercent / 100f);
        }
        if (appraisal.MinimumDiscountK != 5)
        {
            __state.Minimum = ___itemLikeDiscountMinimumValue;
            ___itemLikeDiscountMinimumValue = appraisal.MinimumDiscountK * 1000;
        }
    }

    /// <summary>
    /// Harmony runs finalizers even when ItemDiscountApply throws, so an override cannot outlive
    /// the call. Only fields recorded in __state are restored.
    /// </summary>
    private static void RestoreDiscount(ref Vector2 ___itemLikeDiscountRange, ref int ___itemLikeDiscountMinimumValue,
        (Vector2? Range, int? Minimum) __state)
    {
        if (__state.Range is { } range) ___itemLikeDiscountRange = range;
        if (__state.Minimum is { } minimum) ___itemLikeDiscountMinimumValue = minimum;
    }

    private static HarmonyMethod Hook(string name) => new(typeof(AppraisalPatches), name);
    private static HarmonyMethod First(string name) => PatchTools.BeforeOtherMods(typeof(AppraisalPatches), name);
    private static MethodInfo Local(string name) => PatchTools.Method(typeof(AppraisalPatches), name);

    /// <summary>
    /// Returning false makes Harmony skip the method and report false. A keeper without settings
    /// runs normally.
    /// </summary>
    private static bool CanPresent(ShopKeeper __instance, ref bool __result)
    {
        if (Plugin.AppraisalFor(__instance)?.Enabled ?? true)
        {
            return true;
        }
        __result = false;
        return false;
    }

    private static bool CanAttack(ShopKeeper __instance, ref bool __result)
    {
        if (Plugin.AppraisalFor(__instance)?.AllowMelee ?? true)
        {
            return true;
        }
        __result = false;
        return false;
    }

    /// <summary>
    /// When this returns false, Harmony skips ItemDislikeAffectApply.
    /// </summary>
    private static bool CanDestroyItem(ShopKeeper __instance) =>
        Plugin.AppraisalFor(__instance)?.AllowDestruction ?? true;

    private static int AttemptLimit(ShopKeeper keeper) => Plugin.AppraisalFor(keeper)?.Limit ?? 3;

    /// <summary>
    /// Each ldc 3 directly after ldfld itemDiscountAttempts becomes "ldarg.0; call AttemptLimit",
    /// leaving the limit on the stack where the constant was. For example, "attempts &gt;= 3"
    /// becomes "attempts &gt;= AttemptLimit(this)". ldarg.0 is the ShopKeeper, since these are
    /// instance methods.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceAttemptLimit(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var output = new List<CodeInstruction>();
        var loadsAttempts = false;
        var matches = 0;
        foreach (var instruction in instructions)
        {
            if (loadsAttempts && PatchTools.LoadsThree(instruction))
            {
                PatchTools.InsertWithLabels(output, instruction, new CodeInstruction(OpCodes.Ldarg_0));
                instruction.opcode = OpCodes.Call;
                instruction.operand = Local(nameof(AttemptLimit));
                matches++;
            }
            // Tracks only the instruction just before, so a 3 loaded any later is not touched.
            loadsAttempts = instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, Attempts);
            output.Add(instruction);
        }
        PatchTools.RequireMatches(__originalMethod, matches, 1);
        return output;
    }

    /// <summary>
    /// Without rules the clamp keeps its bound of 3; with rules the counter may climb to 100.
    /// </summary>
    private static int CounterMaximum(ShopKeeper keeper) => Plugin.RulesFor(keeper) is null ? 3 : 100;

    /// <summary>
    /// Matches three consecutive instructions: the 3 pushed as Clamp's maximum, the Clamp call, and
    /// the store into itemDiscountAttempts. Only that 3 is replaced by CounterMaximum(this).
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceCounterClamp(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var source = new List<CodeInstruction>(instructions);
        var output = new List<CodeInstruction>();
        var matches = 0;
        for (var index = 0; index < source.Count; index++)
        {
            var instruction = source[index];
            if (index + 2 < source.Count && PatchTools.LoadsThree(instruction) &&
                source[index + 1].opcode == OpCodes.Call && Equals(source[index + 1].operand, ClampAttempts) &&
                source[index + 2].opcode == OpCodes.Stfld && Equals(source[index + 2].operand, Attempts))
            {
                PatchTools.InsertWithLabels(output, instruction, new CodeInstruction(OpCodes.Ldarg_0));
                instruction.opcode = OpCodes.Call;
                instruction.operand = Local(nameof(CounterMaximum));
                matches++;
            }
            output.Add(instruction);
        }
        PatchTools.RequireMatches(__originalMethod, matches, 1);
        return output;
    }

    /// <summary>
    /// A result of 0 means approval. The settings 0% and 100% give 1 and 0 without drawing a random
    /// number; other values compare Random.value against Approves.
    /// </summary>
    private static int DrawVerdict(int minimum, int maximum, ShopKeeper keeper)
    {
        var appraisal = Plugin.AppraisalFor(keeper);
        if (appraisal is null)
        {
            return Random.Range(minimum, maximum);
        }
        if (appraisal.SuccessPercent == 0f) return 1;
        if (appraisal.SuccessPercent == 100f) return 0;
        return appraisal.Approves(Random.value) ? 0 : 1;
    }

    /// <summary>
    /// The two int arguments are already on the stack, and ldarg.0 is pushed after them.
    /// Retargeting the call then hands DrawVerdict (minimum, maximum, keeper) in parameter order.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceVerdictRoll(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var output = new List<CodeInstruction>();
        var matches = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, RandomInt))
            {
                PatchTools.InsertWithLabels(output, instruction, new CodeInstruction(OpCodes.Ldarg_0));
                instruction.operand = Local(nameof(DrawVerdict));
                matches++;
            }
            output.Add(instruction);
        }
        PatchTools.RequireMatches(__originalMethod, matches, 1);
        return output;
    }
}
