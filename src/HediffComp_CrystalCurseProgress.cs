/*
 * Grows the curse while its pawn stands in the configured gas, and kills the pawn once severity
 * reaches 1.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    public class HediffComp_CrystalCurseProgress : HediffComp
    {
        private HediffCompProperties_CrystalCurseProgress Props => (HediffCompProperties_CrystalCurseProgress)props;

        public override void CompPostTick(ref float severityAdjustment)
        {
            Pawn pawn = Pawn;
            if (pawn == null || !pawn.Spawned || pawn.Map == null || pawn.Dead)
            {
                return;
            }

            // Runs once every 50 ticks per pawn, so severityPerExposureTick is added per check
            // rather than per tick.
            if (!pawn.IsHashIntervalTick(50))
            {
                return;
            }

            byte density = GasUtility.GasDensity(pawn.Position, pawn.Map, Props.gasType);
            float normalized = density / 255f;
            if (normalized <= Props.smokeThreshold)
            {
                return;
            }

            float resistance = Mathf.Clamp01(pawn.GetStatValue(StatDefOf.ToxicResistance));
            // The gain scales with gas density and falls with toxic resistance. At density 255 and
            // resistance 0.5, the default rate gives 0.0125 × 1 × 0.5 = 0.00625.
            float increase = Props.severityPerExposureTick * normalized * (1f - resistance);
            if (increase <= 0f)
            {
                return;
            }

            float max = parent.def.maxSeverity > 0f ? parent.def.maxSeverity : 1f;
            parent.Severity = Mathf.Min(max, parent.Severity + increase);

            // The kill uses a fixed threshold of 1, so a def whose maxSeverity is below 1 never
            // reaches it here.
            if (parent.Severity >= 1f && !pawn.Dead)
            {
                pawn.Kill(null);
            }
        }
    }
}
