/*
 * Makes the bearer age faster. On each tick of the ailment, agingFactor minus one extra
 * biological-age ticks are added on top of the game's own tick.
 */
using Verse;

namespace Mature_Moelotl
{
    public class HediffCompProperties_AccelerateAging : HediffCompProperties
    {
        public float agingFactor = 5f;

        public HediffCompProperties_AccelerateAging()
        {
            // Links these properties to HediffComp_AccelerateAging, so the game creates that comp.
            compClass = typeof(HediffComp_AccelerateAging);
        }
    }

    public class HediffComp_AccelerateAging : HediffComp
    {
        public HediffCompProperties_AccelerateAging Props => (HediffCompProperties_AccelerateAging)props;

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            // 每 tick 额外增加 (agingFactor - 1) 个生物年龄 tick：
            // factor = 5 -> 额外 +4
            int extraBiologicalTicks = (int)(Props.agingFactor - 1f);
            // The cast truncates the value: a factor of 2.9 gives 1 extra tick, and any factor
            // below 2 gives none.
            if (extraBiologicalTicks > 0)
            {
                parent.pawn.ageTracker.AgeBiologicalTicks += extraBiologicalTicks;
            }
        }
    }
}
