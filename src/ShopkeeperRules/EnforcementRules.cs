/*
 * Holds one shop's enforcement settings: the response limit, a percent per activity indexed by the
 * Activity value, and sorted warning thresholds with a punishment score kept above all of them.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ShopkeeperRules;

internal sealed class EnforcementRules
{
    /// <summary>
    /// The warnings must be non-empty, because the last element is read. Example: warnings 600,
    /// 200, 800, 400 with punishment 500 sort to 200, 400, 600, 800, and the punishment becomes
    /// 801.
    /// </summary>
    internal EnforcementRules(
        ResponseLimit responseLimit,
        int[] activityPercents,
        int[] warnings,
        int punishmentScore
    )
    {
        Limit = responseLimit;
        ActivityPercents = activityPercents;
        WarningScores = Array.ConvertAll(warnings, score => (float)score);
        Array.Sort(WarningScores);
        PunishmentScore = Math.Max(punishmentScore, WarningScores[WarningScores.Length - 1] + 1f);
    }

    private ResponseLimit Limit { get; }
    private int[] ActivityPercents { get; }
    internal float[] WarningScores { get; }
    internal float PunishmentScore { get; }
    internal bool AllowsWarnings => Limit != ResponseLimit.DoNothing;
    internal bool AllowsPunishment => Limit == ResponseLimit.WarnAndShoot;

    internal float EffectivePunishmentScore =>
        AllowsPunishment ? PunishmentScore : float.PositiveInfinity;

    /// <summary>
    /// With punishment 1000 these give 800 and 950, the game's own values; with 100 they give 0 and
    /// 50.
    /// </summary>
    internal float ScoreAfterPunishment => Math.Max(0f, PunishmentScore - 200f);
    internal float ScoreAfterMiss => Math.Max(0f, PunishmentScore - 50f);

    internal int Percent(Activity activity)
    {
        return ActivityPercents[(int)activity];
    }

    internal bool AllowsActivity(Activity activity)
    {
        return AllowsWarnings && Percent(activity) > 0;
    }

    /// <summary>
    /// A percent of 150 turns 200 points into 300.
    /// </summary>
    internal float Scale(Activity activity, float points)
    {
        return points * (Percent(activity) / 100f);
    }
}
