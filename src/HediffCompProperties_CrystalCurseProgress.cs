/*
 * Configures curse growth from standing in gas: the severity gained per check at full density, the
 * normalized density at or below which nothing happens, and which gas counts.
 */
using Verse;

namespace Mature_Moelotl
{
    public class HediffCompProperties_CrystalCurseProgress : HediffCompProperties
    {
        public float severityPerExposureTick = 0.0125f;
        public float smokeThreshold = 0.01f;
        public GasType gasType = GasType.BlindSmoke;

        public HediffCompProperties_CrystalCurseProgress()
        {
            compClass = typeof(HediffComp_CrystalCurseProgress);
        }
    }
}
