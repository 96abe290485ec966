/*
 * Configures the energy-cost ability effect; the cost is in hundredths of severity, so the default
 * 25 spends 0.25.
 */
using RimWorld;
using Verse;

namespace Mature_Moelotl
{
    public class CompProperties_AbilityAxolotlEnergyCost : CompProperties_AbilityEffect
    {
        public float axolotlEnergyCost = 25f;

        public CompProperties_AbilityAxolotlEnergyCost()
        {
            compClass = typeof(CompAbilityEffect_AxolotlEnergyCost);
        }
    }
}
