/*
 * On cast, fills an area around the target with blind smoke, then applies or deepens the curse
 * hediff on nearby pawns. Apply resolves the target to a cell and stops when the caster has no map
 * or the cell is invalid or off-map. It then adds the gas, and ApplyCurse checks every spawned
 * pawn on the map by distance. With no curse def configured, only the smoke is produced.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    public class CompAbilityEffect_CrystalSmoke : CompAbilityEffect
    {
        private CompProperties_AbilityCrystalSmoke SmokeProps => (CompProperties_AbilityCrystalSmoke)props;

        public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
        {
            base.Apply(target, dest);
            Map map = parent?.pawn?.Map;
            if (map == null)
            {
                return;
            }

            IntVec3 center = ResolveCell(target);
            if (!center.IsValid || !center.InBounds(map))
            {
                return;
            }

            GasUtility.AddGas(center, map, GasType.BlindSmoke, SmokeProps.smokeGasRadius);
            ApplyCurse(map, center);
        }

        private void ApplyCurse(Map map, IntVec3 center)
        {
            if (SmokeProps.curseHediffDef == null)
            {
                return;
            }

            IReadOnlyList<Pawn> pawns = map.mapPawns.AllPawnsSpawned;
            for (int i = 0; i < pawns.Count; i++)
            {
                Pawn pawn = pawns[i];
                // Dead and downed pawns are skipped. Distance is straight-line from the center, so
                // a radius of 4 reaches a pawn at offset (3,2), which is about 3.6 away.
                if (pawn.Dead || pawn.Downed || pawn.Position.DistanceTo(center) > SmokeProps.curseRadius)
                {
                    continue;
                }

                Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(SmokeProps.curseHediffDef);
                if (hediff == null)
                {
                    // A new curse starts at initialCurseSeverity rather than at the def's default
                    // severity.
                    hediff = pawn.health.AddHediff(SmokeProps.curseHediffDef);
                    hediff.Severity = SmokeProps.initialCurseSeverity;
                }
                else
                {
                    // Repeat casts stack, so 0.15 plus 0.15 gives 0.30. The result is capped at
                    // the def's maxSeverity, or at 1 when that is 0.
                    hediff.Severity = Mathf.Min(hediff.def.maxSeverity == 0f ? 1f : hediff.def.maxSeverity, hediff.Severity + SmokeProps.initialCurseSeverity);
                }
            }
        }

        private static IntVec3 ResolveCell(LocalTargetInfo target)
        {
            if (target.IsValid)
            {
                return target.Cell.IsValid ? target.Cell : (target.Pawn?.Position ?? IntVec3.Invalid);
            }

            return IntVec3.Invalid;
        }
    }
}
