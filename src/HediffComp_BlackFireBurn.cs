/*
 * Sets the bearer on fire every tickInterval ticks and may pass the same ailment to other pawns
 * within spreadRadius. The bearer is set alight even when it is off-map or standing in fog; only
 * the spread is skipped in those cases. The spread checks every in-bounds cell around the bearer,
 * including the bearer's own cell. Each other pawn there that has neither this ailment nor the
 * fire-punch ailment gets infected with probability spreadChance.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Mature_Moelotl
{
    public class HediffComp_BlackFireBurn : HediffComp
    {
        private HediffCompProperties_BlackFireBurn Props => (HediffCompProperties_BlackFireBurn)props;

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);
            Pawn pawn = parent?.pawn;
            // IsHashIntervalTick offsets the interval by the pawn's hash, so different bearers do
            // not all ignite on the same tick.
            if (pawn == null || pawn.Destroyed || !pawn.IsHashIntervalTick(Props.tickInterval))
            {
                return;
            }

            FireUtility.TryAttachFire(pawn, Props.ignitionSize, pawn);

            Map map = pawn.Map;
            if (map == null || pawn.Position.Fogged(map))
            {
                return;
            }

            // If no def has this name, firePunchDef is null, and the fire-punch exclusion below is
            // skipped instead of throwing.
            HediffDef firePunchDef = DefDatabase<HediffDef>.GetNamedSilentFail(Props.firePunchDefName);
            HediffDef selfDef = parent.def;
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(pawn.Position, Props.spreadRadius, true))
            {
                if (!cell.InBounds(map))
                {
                    continue;
                }

                List<Thing> things = cell.GetThingList(map);
                for (int i = 0; i < things.Count; i++)
                {
                    if (!(things[i] is Pawn target) || target == pawn || target.health?.hediffSet == null)
                    {
                        continue;
                    }

                    if (firePunchDef != null && target.health.hediffSet.GetFirstHediffOfDef(firePunchDef) != null)
                    {
                        continue;
                    }

                    // Skipping pawns that already carry this ailment keeps each target to a single
                    // instance, however many bearers stand nearby.
                    if (target.health.hediffSet.GetFirstHediffOfDef(selfDef) != null)
                    {
                        continue;
                    }

                    if (Rand.Chance(Props.spreadChance))
                    {
                        target.health.AddHediff(selfDef);
                    }
                }
            }
        }
    }
}
