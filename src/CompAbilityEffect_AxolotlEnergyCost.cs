/*
 * Gates an ability on the caster's LotlQi hediff severity and spends that severity when the
 * ability fires. Valid checks HasEnoughLotlQi before deferring to the base checks, and Apply
 * subtracts the cost through the static ConsumeLotlQi before the base effect runs. The cost is in
 * hundredths of severity, so a cost of 25 both requires and removes 0.25. Steps are logged through
 * JumpEnergyDebug, which prints only while its flag is set.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    public class CompAbilityEffect_AxolotlEnergyCost : CompAbilityEffect
    {
        /// <summary>
        /// Looked up by name on every access and null when the def is absent; the check below then
        /// lets the ability through, while spending is skipped.
        /// </summary>
        private static HediffDef LotlQiDef => DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_LotlQi");
        private CompProperties_AbilityAxolotlEnergyCost EnergyProps => (CompProperties_AbilityAxolotlEnergyCost)props;

        public override bool Valid(LocalTargetInfo target, bool throwMessages = false)
        {
            bool hasEnough = HasEnoughLotlQi();
            JumpEnergyDebug.Log("Valid called ability=" + (parent?.def?.defName ?? "null") + ", pawn=" + (parent?.pawn?.LabelShortCap ?? "null") + ", target=" + target.Cell + ", throwMessages=" + throwMessages + ", hasEnough=" + hasEnough);
            // The player sees a rejection message only when throwMessages is set; either way the
            // ability is not valid.
            if (!hasEnough)
            {
                if (throwMessages)
                {
                    Messages.Message("LotlQi is insufficient.", parent.pawn, MessageTypeDefOf.RejectInput, false);
                }

                return false;
            }

            return base.Valid(target, throwMessages);
        }

        public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
        {
            float lotlQiBefore = JumpEnergyDebug.GetLotlQiSeverity(parent?.pawn);
            JumpEnergyDebug.Log("Apply called ability=" + (parent?.def?.defName ?? "null") + ", pawn=" + (parent?.pawn?.LabelShortCap ?? "null") + ", target=" + target.Cell + ", dest=" + dest.Cell + ", cost=" + EnergyProps.axolotlEnergyCost + ", lotlQiBefore=" + lotlQiBefore.ToString("F3"));
            // Energy is spent before the base effect runs; the severity readings around this call
            // only feed the debug log.
            ConsumeLotlQi(parent?.pawn, EnergyProps.axolotlEnergyCost);
            float lotlQiAfter = JumpEnergyDebug.GetLotlQiSeverity(parent?.pawn);
            JumpEnergyDebug.Log("Apply finished ability=" + (parent?.def?.defName ?? "null") + ", pawn=" + (parent?.pawn?.LabelShortCap ?? "null") + ", lotlQiAfter=" + lotlQiAfter.ToString("F3"));
            base.Apply(target, dest);
        }

        /// <summary>
        /// Subtracts cost/100 from the first LotlQi hediff and floors the result at zero: severity
        /// 0.30 with cost 25 becomes 0.05, while 0.10 becomes 0. Does nothing when the pawn, its
        /// hediff set, the def or the hediff is missing.
        /// </summary>
        public static void ConsumeLotlQi(Pawn pawn, float axolotlEnergyCost)
        {
            if (pawn?.health?.hediffSet == null || LotlQiDef == null)
            {
                JumpEnergyDebug.Log("ConsumeLotlQi skipped pawn=" + (pawn?.LabelShortCap ?? "null") + ", hasHealthSet=" + (pawn?.health?.hediffSet != null) + ", lotlQiDefFound=" + (LotlQiDef != null));
                return;
            }

            Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(LotlQiDef);
            if (hediff == null)
            {
                JumpEnergyDebug.Log("ConsumeLotlQi skipped pawn=" + pawn.LabelShortCap + ", reason=LotlQiHediffMissing");
                return;
            }

            float before = hediff.Severity;
            hediff.Severity = Mathf.Max(0f, hediff.Severity - (axolotlEnergyCost / 100f));
            JumpEnergyDebug.Log("ConsumeLotlQi applied pawn=" + pawn.LabelShortCap + ", cost=" + axolotlEnergyCost + ", before=" + before.ToString("F3") + ", after=" + hediff.Severity.ToString("F3"));
        }

        private bool HasEnoughLotlQi()
        {
            // Without a hediff set or a loaded def, the check passes and the ability stays usable;
            // ConsumeLotlQi then skips as well.
            if (parent?.pawn?.health?.hediffSet == null || LotlQiDef == null)
            {
                JumpEnergyDebug.Log("HasEnoughLotlQi default=true ability=" + (parent?.def?.defName ?? "null") + ", pawn=" + (parent?.pawn?.LabelShortCap ?? "null") + ", reason=MissingHealthSetOrDef");
                return true;
            }

            Hediff hediff = parent.pawn.health.hediffSet.GetFirstHediffOfDef(LotlQiDef);
            // A pawn that lacks the hediff entirely fails the check, even with a cost of 0.
            if (hediff == null)
            {
                JumpEnergyDebug.Log("HasEnoughLotlQi false ability=" + (parent?.def?.defName ?? "null") + ", pawn=" + (parent?.pawn?.LabelShortCap ?? "null") + ", reason=LotlQiHediffMissing");
                return false;
            }

            // The comparison is inclusive, so exactly 0.25 severity is enough for a cost of 25.
            float requiredSeverity = EnergyProps.axolotlEnergyCost / 100f;
            bool hasEnough = hediff.Severity >= requiredSeverity;
            JumpEnergyDebug.Log("HasEnoughLotlQi evaluated ability=" + (parent?.def?.defName ?? "null") + ", pawn=" + (parent?.pawn?.LabelShortCap ?? "null") + ", current=" + hediff.Severity.ToString("F3") + ", required=" + requiredSeverity.ToString("F3") + ", result=" + hasEnough);
            return hasEnough;
        }

        private void SpendLotlQi()
        {
            ConsumeLotlQi(parent?.pawn, EnergyProps.axolotlEnergyCost);
        }
    }
}
