/*
 * Helpers that look up hediffs, thoughts and colonists by def name, and keep the thyroxine-related
 * hediffs in step with each other. Def lookups use GetNamedSilentFail, so a def missing from the
 * database makes the def-based helpers return false or null, yield nothing, or do nothing, rather
 * than throw. The watcher component calls EnsureBaselineThyroxine,
 * EnsureThyroxineForImmediateTriggers and EnsureBlackMutationPermanentRegenSuppression on each
 * spawned pawn. Needle weapons go through AdjustThyroxineSeverity, and the alerts read
 * GetColonistsBySeverity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;

namespace Mature_Moelotl;

internal static class ThyroxineAbnormalityUtility
{
    private const string ThyroxineDefName = "Axolotl_ThyroxineAbnormality";
    private const string DefensiveStopRegenDefName = "Axolotl_DefensiveStopRegeneration";
    private const string BlackMutationDefName = "Axolotl_BlackMutation";
    private const string BlackMutationPermanentStopRegenDefName = "Axolotl_BlackMutation_PermanentStopRegeneration";
    private const string InhumanizedDefName = "Inhumanized";
    /// <summary>
    /// Floor that EnsureBaselineThyroxine lifts a normal pawn's level to. AdjustThyroxineSeverity
    /// can still push the level below it, down to 0.
    /// </summary>
    public const float BaselineThyroxineSeverity = 0.001f;

    /// <summary>
    /// Returns false for a pawn without a health set, an empty name, or a name with no matching
    /// def.
    /// </summary>
    public static bool PawnHasHediffByDefName(Pawn pawn, string hediffDefName)
    {
        if (pawn?.health?.hediffSet == null || string.IsNullOrEmpty(hediffDefName))
        {
            return false;
        }

        HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail(hediffDefName);
        return def != null && pawn.health.hediffSet.HasHediff(def);
    }

    /// <summary>
    /// True if any memory or situational thought has one of the given def names. Null and empty
    /// entries are dropped, so a list holding only empty names returns false.
    /// </summary>
    public static bool HasAnyThought(Pawn pawn, List<string> thoughtDefNames)
    {
        if (pawn?.needs?.mood?.thoughts == null || thoughtDefNames == null || thoughtDefNames.Count == 0)
        {
            return false;
        }

        // The case-insensitive comparer lets "axolotl_x" match a def named "Axolotl_X".
        HashSet<string> targetNames = new HashSet<string>(thoughtDefNames.Where(n => !string.IsNullOrEmpty(n)), StringComparer.OrdinalIgnoreCase);
        if (targetNames.Count == 0)
        {
            return false;
        }

        MemoryThoughtHandler memories = pawn.needs.mood.thoughts.memories;
        if (memories?.Memories != null)
        {
            for (int i = 0; i < memories.Memories.Count; i++)
            {
                Thought_Memory memory = memories.Memories[i];
                if (memory?.def != null && targetNames.Contains(memory.def.defName))
                {
                    return true;
                }
            }
        }

        // The situational handler is held as object and searched by reflection, so any enumerable
        // of Thought among its members counts.
        object situational = pawn.needs.mood.thoughts.situational;
        if (situational != null && ReflectionContainsThoughtDefName(situational, targetNames))
        {
            return true;
        }

        return false;
    }

    public static bool HasThought(Pawn pawn, string thoughtDefName)
    {
        return !string.IsNullOrEmpty(thoughtDefName) && HasAnyThought(pawn, new List<string> { thoughtDefName });
    }

    /// <summary>
    /// Scans every instance field, then every readable property that takes no index. A property
    /// whose getter throws is skipped, so one failing getter does not end the search.
    /// </summary>
    private static bool ReflectionContainsThoughtDefName(object source, HashSet<string> targetNames)
    {
        if (source == null)
        {
            return false;
        }

        BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        Type type = source.GetType();

        foreach (FieldInfo field in type.GetFields(flags))
        {
            if (TryScanThoughtEnumerable(field.GetValue(source), targetNames))
            {
                return true;
            }
        }

        foreach (PropertyInfo property in type.GetProperties(flags))
        {
            // Indexers need arguments, and calling GetValue without them would throw.
            if (!property.CanRead || property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            object value;
            try
            {
                value = property.GetValue(source, null);
            }
            catch
            {
                continue;
            }

            if (TryScanThoughtEnumerable(value, targetNames))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null and non-enumerable values return false. Items that are not Thought are skipped, so a
    /// string member yields chars and no match.
    /// </summary>
    private static bool TryScanThoughtEnumerable(object maybeEnumerable, HashSet<string> targetNames)
    {
        if (maybeEnumerable is System.Collections.IEnumerable enumerable)
        {
            foreach (object item in enumerable)
            {
                if (item is Thought thought && thought.def != null && targetNames.Contains(thought.def.defName))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Lazily yields living free colonists spawned on any map whose first thyroxine hediff has a
    /// severity in [min, max). For example, 0.9 falls in [0.9, 1) and not in [0.5, 0.9).
    /// </summary>
    public static IEnumerable<Pawn> GetColonistsBySeverity(float minInclusive, float maxExclusive)
    {
        HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail(ThyroxineDefName);
        if (def == null)
        {
            yield break;
        }

        foreach (Pawn pawn in PawnsFinder.AllMaps_FreeColonistsSpawned)
        {
            if (pawn?.health?.hediffSet == null)
            {
                continue;
            }

            if (pawn.Dead)
            {
                continue;
            }

            Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def);
            if (hediff == null)
            {
                continue;
            }

            float severity = hediff.Severity;
            if (severity >= minInclusive && severity < maxExclusive)
            {
                yield return pawn;
            }
        }
    }

    /// <summary>
    /// Black-mutated pawns lose thyroxine and nothing else happens. Otherwise, a defensive
    /// stop-regen hediff, the Inhumanized hediff or an inhuman mental state adds thyroxine if it is
    /// missing and sets it to 1. This method has no race check, unlike the baseline and adjust
    /// helpers.
    /// </summary>
    public static void EnsureThyroxineForImmediateTriggers(Pawn pawn)
    {
        // 状态层兜底：即使因升级顺序或并发时序漏挂了 thyroxine，也在游戏 tick 里补挂。
        if (pawn?.health?.hediffSet == null || pawn.Destroyed || pawn.Dead)
        {
            return;
        }

        // Checked before the triggers, so black mutation wins even while a trigger is present.
        if (PawnHasHediffByDefName(pawn, BlackMutationDefName))
        {
            RemoveFirstHediffByDefName(pawn, ThyroxineDefName);
            return;
        }

        if (!PawnHasHediffByDefName(pawn, DefensiveStopRegenDefName) &&
            !PawnHasHediffByDefName(pawn, InhumanizedDefName) &&
            !IsInhumanMentalState(pawn))
        {
            return;
        }

        Hediff thyroxine = GetOrAddHediffByDefName(pawn, ThyroxineDefName);
        if (thyroxine != null)
        {
            // Applied on every call, so while a trigger stays, each watcher pass puts the level
            // back to 1 after any reduction.
            thyroxine.Severity = 1f;
        }
    }

    /// <summary>
    /// Adds the permanent suppression hediff when black mutation is present and it is missing.
    /// Removes one instance when the mutation is gone. If both are present, or neither, it does
    /// nothing.
    /// </summary>
    public static void EnsureBlackMutationPermanentRegenSuppression(Pawn pawn)
    {
        if (pawn?.health?.hediffSet == null || pawn.Destroyed || pawn.Dead)
        {
            return;
        }

        bool isBlackMutation = PawnHasHediffByDefName(pawn, BlackMutationDefName);
        bool hasPermanentRegenSuppression = PawnHasHediffByDefName(pawn, BlackMutationPermanentStopRegenDefName);
        if (isBlackMutation && !hasPermanentRegenSuppression)
        {
            ApplyHediffIfMissing(pawn, BlackMutationPermanentStopRegenDefName);
        }
        else if (!isBlackMutation && hasPermanentRegenSuppression)
        {
            RemoveFirstHediffByDefName(pawn, BlackMutationPermanentStopRegenDefName);
        }
    }

    /// <summary>
    /// Returns the first existing instance, or else a newly added one. Returns null when the def is
    /// missing.
    /// </summary>
    private static Hediff GetOrAddHediffByDefName(Pawn pawn, string hediffDefName)
    {
        if (pawn?.health?.hediffSet == null || string.IsNullOrEmpty(hediffDefName))
        {
            return null;
        }

        HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail(hediffDefName);
        if (def == null)
        {
            return null;
        }

        Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(def);
        return existing ?? pawn.health.AddHediff(def);
    }

    // 基线甲状腺素只允许覆盖“正常黑螈”；黑化本体必须保持原版表现，不能被这套机制接管。
    public static bool IsNormalMoelotlPawn(Pawn pawn)
    {
        // The race is matched by its exact def name, so dead pawns and other races are left out of
        // baseline and adjustment.
        return pawn != null
               && !pawn.Dead
               && pawn.def?.defName == "Axolotl"
               && !PawnHasHediffByDefName(pawn, BlackMutationDefName);
    }

    /// <summary>
    /// Only raises the level. A missing hediff is added, and 0 becomes 0.001, while 0.3 stays 0.3.
    /// </summary>
    public static void EnsureBaselineThyroxine(Pawn pawn)
    {
        if (!IsNormalMoelotlPawn(pawn))
        {
            return;
        }

        Hediff thyroxine = GetOrAddHediffByDefName(pawn, ThyroxineDefName);
        if (thyroxine != null && thyroxine.Severity < BaselineThyroxineSeverity)
        {
            thyroxine.Severity = BaselineThyroxineSeverity;
        }
    }

    /// <summary>
    /// Offsets smaller than 1e-6 are ignored, so a zero gain never adds the hediff. The sum is
    /// clamped to [0, 1]: 0.8 + 0.45 gives 1, and 0.2 - 0.5 gives 0.
    /// </summary>
    public static void AdjustThyroxineSeverity(Pawn pawn, float severityOffset)
    {
        if (!IsNormalMoelotlPawn(pawn) || Math.Abs(severityOffset) < 1e-6f)
        {
            return;
        }

        Hediff thyroxine = GetOrAddHediffByDefName(pawn, ThyroxineDefName);
        if (thyroxine != null)
        {
            thyroxine.Severity = Mathf.Clamp01(thyroxine.Severity + severityOffset);
        }
    }

    /// <summary>
    /// Removes only the first instance, so duplicates of the same def remain.
    /// </summary>
    public static void RemoveFirstHediffByDefName(Pawn pawn, string hediffDefName)
    {
        if (pawn?.health?.hediffSet == null || string.IsNullOrEmpty(hediffDefName))
        {
            return;
        }

        HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail(hediffDefName);
        if (def == null)
        {
            return;
        }

        Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(def);
        if (existing != null)
        {
            pawn.health.RemoveHediff(existing);
        }
    }

    /// <summary>
    /// Matches any mental state whose def name contains "Inhuman", ignoring case.
    /// </summary>
    private static bool IsInhumanMentalState(Pawn pawn)
    {
        if (pawn == null || !pawn.InMentalState)
        {
            return false;
        }

        string defName = pawn.MentalStateDef?.defName;
        return !string.IsNullOrEmpty(defName)
               && (defName.IndexOf("Inhuman", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Collects the pieces first and drops them afterwards, because TryDrop removes items from
    /// WornApparel and would shift the loop index. Only spawned pawns drop anything, at their held
    /// position.
    /// </summary>
    public static void DropAllNonHeadgearApparel(Pawn pawn)
    {
        if (pawn?.apparel == null || !pawn.Spawned)
        {
            return;
        }

        List<Apparel> toDrop = new List<Apparel>();
        List<Apparel> wornApparel = pawn.apparel.WornApparel;
        for (int i = 0; i < wornApparel.Count; i++)
        {
            Apparel apparel = wornApparel[i];
            if (!IsHeadgearLayerApparel(apparel))
            {
                toDrop.Add(apparel);
            }
        }

        for (int i = 0; i < toDrop.Count; i++)
        {
            pawn.apparel.TryDrop(toDrop[i], out _, pawn.PositionHeld);
        }
    }

    /// <summary>
    /// Apparel that has the Overhead layer is kept even if it also covers other layers.
    /// </summary>
    private static bool IsHeadgearLayerApparel(Apparel apparel)
    {
        return apparel?.def?.apparel?.layers != null
               && apparel.def.apparel.layers.Contains(ApparelLayerDefOf.Overhead);
    }

    /// <summary>
    /// Falls back to a second effecter if the first is missing, and shows nothing if both are
    /// missing. Cleanup runs right after Spawn, so the effect plays once.
    /// </summary>
    public static void PlayBigExplosionEffect(Pawn pawn)
    {
        if (pawn?.MapHeld == null)
        {
            return;
        }

        EffecterDef effecterDef = DefDatabase<EffecterDef>.GetNamedSilentFail("GiantExplosion")
                                  ?? DefDatabase<EffecterDef>.GetNamedSilentFail("PawnEmergeFromWater");
        if (effecterDef != null)
        {
            effecterDef.Spawn(pawn.PositionHeld, pawn.MapHeld).Cleanup();
        }
    }

    /// <summary>
    /// Does nothing if the hediff is already present, so repeated calls add at most one.
    /// </summary>
    public static void ApplyHediffIfMissing(Pawn pawn, string hediffDefName)
    {
        if (pawn?.health?.hediffSet == null || string.IsNullOrEmpty(hediffDefName))
        {
            return;
        }

        HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail(hediffDefName);
        if (def == null || pawn.health.hediffSet.HasHediff(def))
        {
            return;
        }

        pawn.health.AddHediff(def);
    }
}
