/*
 * Drives a hediff whose severity is adjusted once every 60 ticks by mood, wetness thoughts and
 * certain conditions until it reaches full and transforms the pawn. A pawn that already has the
 * black mutation loses this hediff instead. The defensive stop-regeneration hediff, the
 * inhumanized hediff or an inhuman mental state push severity straight to 1. Transformation drops
 * non-headgear apparel, plays an explosion effect, adds the black mutation, removes this hediff
 * and sends a letter; the saved transformed flag keeps it from repeating.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using UnityEngine;

namespace Mature_Moelotl
{
    public class HediffCompProperties_ThyroxineAbnormality : HediffCompProperties
    {
        public string defensiveStopRegenerationDefName = "Axolotl_DefensiveStopRegeneration";
        public string blackMutationDefName = "Axolotl_BlackMutation";
        public string inhumanizedHediffDefName = "Inhumanized";
        public List<string> wetThoughtDefNames = new List<string> { "MoisturizingSkin", "SoakingWet" };

        public float moodThreshold = 0.05f;
        public float soakingWetHighMoodThreshold = 0.80f;

        /// <summary>
        /// Each rate is added once per 60-tick check, not once per tick.
        /// </summary>
        public float moodLowPerSecond = 0.00041666668f;
        public float noWetThoughtPerSecond = 0.00037037037f;
        public float basePerSecond = -0.00027777778f;
        public float soakingWetHighMoodPerSecond = -0.004f;

        public HediffCompProperties_ThyroxineAbnormality()
        {
            compClass = typeof(HediffComp_ThyroxineAbnormality);
        }
    }

    public class HediffComp_ThyroxineAbnormality : HediffComp
    {
        private bool transformed;

        public HediffCompProperties_ThyroxineAbnormality Props => (HediffCompProperties_ThyroxineAbnormality)props;

        public override void CompExposeData()
        {
            base.CompExposeData();
            Scribe_Values.Look(ref transformed, "transformed", false);
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            Pawn pawn = Pawn;
            // Once transformed is set, the comp skips all further ticks even if the hediff is
            // still attached.
            if (pawn == null || pawn.Destroyed || transformed || !pawn.IsHashIntervalTick(60))
            {
                return;
            }

            if (ThyroxineAbnormalityUtility.PawnHasHediffByDefName(pawn, Props.blackMutationDefName))
            {
                pawn.health.RemoveHediff(parent);
                return;
            }

            if (ShouldForceMaxSeverity(pawn))
            {
                parent.Severity = 1f;
            }
            else
            {
                // A normal moelotl cannot drop below 0.001, while other pawns can reach 0.
                float minSeverity = ThyroxineAbnormalityUtility.IsNormalMoelotlPawn(pawn) ? ThyroxineAbnormalityUtility.BaselineThyroxineSeverity : 0f;
                parent.Severity = Mathf.Clamp(parent.Severity + ComputePerSecondSeverityDelta(pawn), minSeverity, 1f);
            }

            if (parent.Severity >= 0.999999f)
            {
                TriggerTransformation(pawn);
            }
        }

        private float ComputePerSecondSeverityDelta(Pawn pawn)
        {
            // With low mood and no wet thought the delta is -0.000278 + 0.000417 + 0.000370 ≈
            // +0.000509 per check; with a wet thought and normal mood, only the base -0.000278
            // applies.
            float delta = Props.basePerSecond;

            if (HasWetThoughtHighMoodRelief(pawn))
            {
                // When the pawn is wet and mood is above 0.80, the defaults give min(base, -0.004)
                // = -0.004, and the mood and dryness penalties are skipped.
                return Mathf.Min(delta, Props.soakingWetHighMoodPerSecond);
            }

            if (IsMoodVeryLow(pawn))
            {
                delta += Props.moodLowPerSecond;
            }

            if (!ThyroxineAbnormalityUtility.HasAnyThought(pawn, Props.wetThoughtDefNames))
            {
                delta += Props.noWetThoughtPerSecond;
            }

            return delta;
        }

        private bool HasWetThoughtHighMoodRelief(Pawn pawn)
        {
            Need_Mood mood = pawn.needs?.mood;
            return mood != null
                && mood.CurLevelPercentage > Props.soakingWetHighMoodThreshold
                && ThyroxineAbnormalityUtility.HasAnyThought(pawn, Props.wetThoughtDefNames);
        }

        private bool IsMoodVeryLow(Pawn pawn)
        {
            Need_Mood mood = pawn.needs?.mood;
            return mood != null && mood.CurLevelPercentage < Props.moodThreshold;
        }

        private bool ShouldForceMaxSeverity(Pawn pawn)
        {
            if (ThyroxineAbnormalityUtility.PawnHasHediffByDefName(pawn, Props.defensiveStopRegenerationDefName))
            {
                return true;
            }

            if (ThyroxineAbnormalityUtility.PawnHasHediffByDefName(pawn, Props.inhumanizedHediffDefName))
            {
                return true;
            }

            if (pawn.InMentalState)
            {
                string mentalStateDefName = pawn.MentalStateDef?.defName;
                // Any mental state whose defName contains Inhuman, ignoring case, counts.
                if (!string.IsNullOrEmpty(mentalStateDefName) && mentalStateDefName.IndexOf("Inhuman", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private void TriggerTransformation(Pawn pawn)
        {
            transformed = true;
            ThyroxineAbnormalityUtility.DropAllNonHeadgearApparel(pawn);
            ThyroxineAbnormalityUtility.PlayBigExplosionEffect(pawn);
            // The black mutation is added only if missing; on any later check its presence would
            // also remove this hediff.
            ThyroxineAbnormalityUtility.ApplyHediffIfMissing(pawn, Props.blackMutationDefName);
            ThyroxineAbnormalityUtility.RemoveFirstHediffByDefName(pawn, parent.def.defName);

            Find.LetterStack.ReceiveLetter(
                "甲状腺素异常爆发",
                pawn.LabelShortCap + " 的甲状腺素异常达到极限，发生黑螈嬗变。",
                LetterDefOf.NegativeEvent,
                pawn
            );
        }
    }
}
