/*
 * Names the projectile that a relay projectile launches on impact and how many cells onward it
 * flies; the empty marker comp gives these properties a comp class.
 */
using Verse;

namespace Mature_Moelotl
{
    public class CompProperties_ProjectileRelay : CompProperties
    {
        public ThingDef nextProjectileDef;
        public int relayDistanceCells = 4;

        public CompProperties_ProjectileRelay()
        {
            compClass = typeof(CompProjectile_RelayMarker);
        }
    }

    public class CompProjectile_RelayMarker : ThingComp
    {
    }
}
