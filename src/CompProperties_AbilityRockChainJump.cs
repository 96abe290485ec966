/*
 * Configures the leap's opening projectiles: the projectile def, how many cells out they land, and
 * the side lanes' angles in degrees from the leap direction.
 */
using RimWorld;
using Verse;

namespace Mature_Moelotl
{
    public class CompProperties_AbilityRockChainJump : CompProperties_AbilityEffect
    {
        public ThingDef openingProjectileDef;
        public int openingDistanceCells = 3;
        public float leftAngleOffset = 45f;
        public float rightAngleOffset = -45f;

        public CompProperties_AbilityRockChainJump()
        {
            compClass = typeof(CompAbilityEffect_RockChainJump);
        }
    }
}
