/*
 * Once a jump completes, plays an effect at the landing cell and pulls nearby pawns toward it.
 * Each pull is one cell at a time, done by despawning the pawn and spawning it again, so no path
 * is walked. Pawns are gathered within a squared radius and handled farthest first. Each one moves
 * only into a standable neighbour strictly closer to the landing cell, never onto the landing cell
 * itself. A hostile pawn that moved at least once gets a fresh lock hediff.
 */
using System.Linq;
using UnityEngine;
using Verse;
using RimWorld;

namespace Mature_Moelotl
{
    public class CompProperties_AbilityThunderJump : CompProperties_AbilityEffect
    {
        // 落点周围一圈的半径
        public int pullRadius = 5;

        // 每只目标最多被拉近多少格
        public int pullSteps = 1;

        // 落点特效的 EffecterDef 名称
        public string landingEffecterDefName = "Skip_ExitNoDelay";

        public CompProperties_AbilityThunderJump()
        {
            compClass = typeof(CompAbilityEffect_ThunderJump);
        }
    }

    public class CompAbilityEffect_ThunderJump : CompAbilityEffect, ICompAbilityEffectOnJumpCompleted
    {
        /// <summary>
        /// The direct cast relies on the properties being this type, which the properties
        /// constructor ensures by setting compClass.
        /// </summary>
        private CompProperties_AbilityThunderJump ThunderProps => (CompProperties_AbilityThunderJump)this.props;

        private Pawn CasterPawn => this.parent?.pawn;

        public void OnJumpCompleted(IntVec3 origin, LocalTargetInfo target)
        {
            Pawn casterPawn = this.CasterPawn;
            Map map = casterPawn?.MapHeld;
            IntVec3 landingCell = target.Cell;
            // The method does nothing when the caster is off-map or the landing cell is invalid or
            // out of bounds.
            if (map == null || !landingCell.IsValid || !landingCell.InBounds(map))
            {
                return;
            }

            // 落点特效
            EffecterDef landingEffecter = DefDatabase<EffecterDef>.GetNamedSilentFail(ThunderProps.landingEffecterDefName);
            if (landingEffecter != null)
            {
                Effecter effecterInstance = landingEffecter.Spawn();
                effecterInstance.Trigger(new TargetInfo(landingCell, map), new TargetInfo(landingCell, map));
                effecterInstance.Cleanup();
            }

            // Both values are clamped to at least 1, so a configured radius or step count of 0
            // behaves as 1.
            int pullRadius = Mathf.Max(1, ThunderProps.pullRadius);
            int pullSteps = Mathf.Max(1, ThunderProps.pullSteps);
            // Squared distances avoid square roots. With radius 5 the limit is 25, so a pawn
            // offset (3,4) is included and one at (4,4), distance 32, is not. ToList takes a
            // snapshot because the pulls despawn and respawn pawns, which changes AllPawnsSpawned
            // during the loop.
            var nearbyPawns = map.mapPawns.AllPawnsSpawned
                .Where(pawn => pawn != null
                    && pawn != casterPawn
                    && pawn.Spawned
                    && pawn.MapHeld == map
                    && !pawn.Dead
                    && pawn.PositionHeld.DistanceToSquared(landingCell) <= pullRadius * pullRadius)
                .OrderByDescending(pawn => pawn.PositionHeld.DistanceToSquared(landingCell))
                .ToList();

            foreach (Pawn pawn in nearbyPawns)
            {
                TryPullPawnCloser(pawn, casterPawn, landingCell, map, pullSteps);
            }
        }

        /// <summary>
        /// Moves the pawn up to pullSteps cells, stopping early when no neighbour is strictly
        /// closer, and returns whether it moved at all. For example, at offset (3,0) the neighbours
        /// (2,-1), (2,0) and (2,1) score 5, 4 and 5, so it moves to (2,0). At (1,0) the only closer
        /// cell is the excluded landing cell, so the pawn stays adjacent. Among equal scores, the
        /// first one found in dx-then-dz order is kept.
        /// </summary>
        private static bool TryPullPawnCloser(Pawn pawn, Pawn casterPawn, IntVec3 landingCell, Map map, int pullSteps)
        {
            bool pulledAny = false;
            int steps = Mathf.Max(1, pullSteps);
            // This exit effect is fixed here instead of coming from landingEffecterDefName. A
            // missing def simply skips the visuals.
            EffecterDef exitEffecter = DefDatabase<EffecterDef>.GetNamedSilentFail("Skip_ExitNoDelay");
            EffecterDef entryEffecter = DefDatabase<EffecterDef>.GetNamedSilentFail("Skip_Entry") ??
                DefDatabase<EffecterDef>.GetNamedSilentFail("Skip_EntryNoDelay");

            for (int i = 0; i < steps; i++)
            {
                IntVec3 current = pawn.PositionHeld;
                int currentDistanceSq = current.DistanceToSquared(landingCell);
                IntVec3 bestCell = IntVec3.Invalid;
                int bestDistanceSq = currentDistanceSq;

                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0)
                        {
                            continue;
                        }

                        IntVec3 candidate = current + new IntVec3(dx, 0, dz);
                        if (candidate.InBounds(map) && candidate.Standable(map) && candidate != landingCell)
                        {
                            int candidateDistanceSq = candidate.DistanceToSquared(landingCell);
                            if (candidateDistanceSq < bestDistanceSq)
                            {
                                bestDistanceSq = candidateDistanceSq;
                                bestCell = candidate;
                            }
                        }
                    }
                }

                if (!bestCell.IsValid)
                {
                    break;
                }

                TriggerEffecterAtCell(exitEffecter, current, map);
                // Despawning and respawning teleports the pawn, and the exit and entry effects
                // mark the old and new cells.
                pawn.DeSpawn(DestroyMode.Vanish);
                GenSpawn.Spawn(pawn, bestCell, map, WipeMode.Vanish);
                TriggerEffecterAtCell(entryEffecter, bestCell, map);
                pulledAny = true;
            }

            // The lock is applied only after a real move and only to pawns hostile to a known
            // caster.
            if (pulledAny && casterPawn != null && pawn.HostileTo(casterPawn))
            {
                ApplyMagneticHeavenLock(pawn);
            }

            return pulledAny;
        }

        /// <summary>
        /// Any existing lock is removed before a new one is added, so the pawn ends up with a
        /// single new instance. Missing health or a missing def does nothing.
        /// </summary>
        private static void ApplyMagneticHeavenLock(Pawn pawn)
        {
            if (pawn?.health == null)
            {
                return;
            }

            HediffDef heavenLockDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_MagneticHeavenLock");
            if (heavenLockDef == null)
            {
                return;
            }

            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(heavenLockDef);
            if (existing != null)
            {
                pawn.health.RemoveHediff(existing);
            }

            pawn.health.AddHediff(heavenLockDef);
        }

        /// <summary>
        /// A one-shot effect: it is spawned, triggered once on the cell and cleaned up at once.
        /// Null, off-map or invalid input is ignored.
        /// </summary>
        private static void TriggerEffecterAtCell(EffecterDef effecterDef, IntVec3 cell, Map map)
        {
            if (effecterDef == null || map == null || !cell.IsValid || !cell.InBounds(map))
            {
                return;
            }

            Effecter effecterInstance = effecterDef.Spawn();
            effecterInstance.Trigger(new TargetInfo(cell, map), new TargetInfo(cell, map));
            effecterInstance.Cleanup();
        }
    }
}
