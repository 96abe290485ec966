/*
 * An explosive projectile that, on impact, first launches the next projectile named in its relay
 * properties and then explodes as usual. The follow-up starts at the impact point and keeps flying
 * in the direction this projectile flew.
 */
using System.Linq;
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    public class Projectile_RelayExplosive : Projectile_Explosive
    {
        /// <summary>
        /// Read from the def's comps list on every access; null when the def has no relay
        /// properties, which ends the chain.
        /// </summary>
        private CompProperties_ProjectileRelay RelayProps => def?.comps?.OfType<CompProperties_ProjectileRelay>().FirstOrDefault();

        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            TryLaunchNextStage();
            base.Impact(hitThing, blockedByShield);
        }

        private void TryLaunchNextStage()
        {
            CompProperties_ProjectileRelay relayProps = RelayProps;
            if (relayProps?.nextProjectileDef == null || Map == null)
            {
                return;
            }

            Vector3 dir = (destination - origin).Yto0();
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }

            dir.Normalize();
            int relayDistance = Mathf.Max(1, relayProps.relayDistanceCells);
            // A distance of 4 along a direction of (0.6, 0, 0.8) lands 2 and 3 cells ahead,
            // because 2.4 rounds to 2 and 3.2 rounds to 3.
            IntVec3 destCell = Position + new IntVec3(Mathf.RoundToInt(dir.x * relayDistance), 0, Mathf.RoundToInt(dir.z * relayDistance));
            if (!destCell.InBounds(Map))
            {
                destCell = destCell.ClampInsideMap(Map);
            }

            // Without a launcher, the intended target's thing is credited instead, and that may
            // itself be null.
            Thing launchSource = launcher ?? intendedTarget.Thing;
            Projectile relayProjectile = (Projectile)ThingMaker.MakeThing(relayProps.nextProjectileDef);
            GenSpawn.Spawn(relayProjectile, Position, Map);
            relayProjectile.Launch(launchSource, ExactPosition, destCell, destCell, ProjectileHitFlags.IntendedTarget);
        }
    }
}
