/*
 * Configures the smoke ability: smokeGasRadius sizes the blind-smoke cloud, curseRadius picks
 * which pawns get the curse hediff, and initialCurseSeverity is added on each cast.
 */
using RimWorld;
using Verse;

namespace Mature_Moelotl
{
    public class CompProperties_AbilityCrystalSmoke : CompProperties_AbilityEffect
    {
        public float smokeRadius = 4f;
        public float smokeGasRadius = 4f;
        public float curseRadius = 4f;
        public float initialCurseSeverity = 0.15f;
        public HediffDef curseHediffDef;

        public CompProperties_AbilityCrystalSmoke()
        {
            compClass = typeof(CompAbilityEffect_CrystalSmoke);
        }
    }
}
