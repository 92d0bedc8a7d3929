/*
 * Wraps Harmony and reflection so that member lookups fail with an exception instead of returning
 * null, ShopKeeper methods can be patched in one call, and IL rewrites keep their labels and check
 * how many instructions they changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ShopkeeperRules;

/// <summary>Small Harmony helpers shared by the two independent patch groups.</summary>
internal static class PatchTools
{
    /// <summary>
    /// Finds only members declared on the type itself and throws when one is absent, so patch setup
    /// stops at the first missing member.
    /// </summary>
    internal static MethodInfo Method(Type type, string name)
    {
        return AccessTools.DeclaredMethod(type, name)
            ?? throw new MissingMethodException(type.FullName, name);
    }

    internal static FieldInfo Field(Type type, string name)
    {
        return AccessTools.DeclaredField(type, name)
            ?? throw new MissingFieldException(type.FullName, name);
    }

    internal static void PatchKeeper(
        Harmony harmony,
        string name,
        HarmonyMethod prefix = null,
        HarmonyMethod transpiler = null,
        HarmonyMethod postfix = null,
        HarmonyMethod finalizer = null
    )
    {
        harmony.Patch(
            Method(typeof(ShopKeeper), name),
            prefix: prefix,
            postfix: postfix,
            transpiler: transpiler,
            finalizer: finalizer
        );
    }

    /// <summary>
    /// Priority.First makes Harmony run this patch before lower-priority patches from other mods on
    /// the same method.
    /// </summary>
    internal static HarmonyMethod BeforeOtherMods(Type type, string name)
    {
        return new HarmonyMethod(type, name)
        {
            priority = Priority.First,
        };
    }

    /// <summary>
    /// Moves labels and exception blocks from original onto first, then appends first, so inserted
    /// code runs on every jump that targeted original. The caller must add original afterwards.
    /// </summary>
    internal static void InsertWithLabels(
        List<CodeInstruction> output,
        CodeInstruction original,
        CodeInstruction first
    )
    {
        first.labels.AddRange(original.labels);
        original.labels.Clear();
        first.blocks.AddRange(original.blocks);
        original.blocks.Clear();
        output.Add(first);
    }

    /// <summary>
    /// The exception names the method and both counts; Plugin.TryApply catches it and unpatches the
    /// whole group.
    /// </summary>
    internal static void RequireMatches(MethodBase method, int actual, int expected)
    {
        if (actual != expected)
        {
            throw new InvalidOperationException(
                $"{method.DeclaringType?.Name}.{method.Name}: expected {expected} matching instructions, found {actual}."
            );
        }
    }

    /// <summary>
    /// True for each of the three encodings of the integer 3: the short opcode, the one-byte
    /// operand (hence Convert, as it is not boxed as int) and the four-byte operand.
    /// </summary>
    internal static bool LoadsThree(CodeInstruction instruction)
    {
        return instruction.opcode == OpCodes.Ldc_I4_3
            || (
                instruction.opcode == OpCodes.Ldc_I4_S
                && Convert.ToInt32(instruction.operand) == 3
            )
            || (instruction.opcode == OpCodes.Ldc_I4 && Equals(instruction.operand, 3));
    }
}
