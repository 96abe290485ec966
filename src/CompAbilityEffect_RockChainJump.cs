/*
 * After a leap lands, fires three projectiles from the pawn's new position: one along the leap
 * direction and two turned by the configured offsets. OnJumpCompleted derives that direction from
 * origin to target, falling back to the pawn's facing when the two coincide. LaunchOpening then
 * spawns each projectile and launches it at a cell a fixed distance away.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    public class CompAbilityEffect_RockChainJump : CompAbilityEffect, ICompAbilityEffectOnJumpCompleted
    {
        private CompProperties_AbilityRockChainJump JumpProps => (CompProperties_AbilityRockChainJump)props;

        public void OnJumpCompleted(IntVec3 origin, LocalTargetInfo target)
        {
            Pawn pawn = parent?.pawn;
            Map map = pawn?.Map;
            ThingDef openingDef = JumpProps.openingProjectileDef;
            if (pawn == null || map == null || openingDef == null)
            {
                return;
            }

            // Invalid origin or target cells fall back to the pawn's position, which yields a zero
            // direction and triggers the facing fallback below.
            IntVec3 from = origin.IsValid ? origin : pawn.Position;
            IntVec3 to = target.Cell.IsValid ? target.Cell : pawn.Position;
            Vector3 baseDir = (to - from).ToVector3();
            baseDir.y = 0f;
            if (baseDir.sqrMagnitude < 0.0001f)
            {
                baseDir = pawn.Rotation.FacingCell.ToVector3();
                baseDir.y = 0f;
            }

            baseDir.Normalize();
            LaunchOpening(pawn, baseDir, map, openingDef, JumpProps.openingDistanceCells, "center");
            LaunchOpening(pawn, RotateY(baseDir, JumpProps.leftAngleOffset), map, openingDef, JumpProps.openingDistanceCells, "left");
            LaunchOpening(pawn, RotateY(baseDir, JumpProps.rightAngleOffset), map, openingDef, JumpProps.openingDistanceCells, "right");
        }

        private static void LaunchOpening(Pawn pawn, Vector3 dir, Map map, ThingDef openingDef, int distanceCells, string lane)
        {
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // Components are rounded after scaling, so a distance of 3 at 45° gives an offset of
            // (2,2), since 3 × 0.707 ≈ 2.12.
            distanceCells = Mathf.Max(1, distanceCells);
            IntVec3 destCell = pawn.Position + new IntVec3(Mathf.RoundToInt(dir.x * distanceCells), 0, Mathf.RoundToInt(dir.z * distanceCells));
            if (!destCell.InBounds(map))
            {
                // Off-map cells are pulled to the map edge rather than dropped.
                destCell = destCell.ClampInsideMap(map);
            }

            Projectile projectile = (Projectile)ThingMaker.MakeThing(openingDef);
            GenSpawn.Spawn(projectile, pawn.Position, map);
            projectile.Launch(pawn, pawn.DrawPos, destCell, destCell, ProjectileHitFlags.IntendedTarget);
        }

        /// <summary>
        /// Turns about the vertical axis. Seen from above, positive angles go counter-clockwise, so
        /// the default +45 is left and -45 is right.
        /// </summary>
        private static Vector3 RotateY(Vector3 v, float angleDeg)
        {
            float rad = angleDeg * Mathf.Deg2Rad;
            float sin = Mathf.Sin(rad);
            float cos = Mathf.Cos(rad);
            return new Vector3(v.x * cos - v.z * sin, 0f, v.x * sin + v.z * cos).normalized;
        }
    }
}
