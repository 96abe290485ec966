/*
 * Default digestion settings, including the body-size and elapsed-time curves, bound to
 * HediffComp_WaterDigestState.
 */
using UnityEngine;
using Verse;
using RimWorld;

namespace Mature_Moelotl
{
    public class HediffCompProperties_WaterDigestState : HediffCompProperties
    {
        public int completeDigestionDamage = 125;
        public float forceSpitDamageThreshold = 15f;
        public int stunTicksOnRelease = 60;
        public SimpleCurve bodySizeDigestTimeCurve;
        public SimpleCurve timeDamageCurve;

        public HediffCompProperties_WaterDigestState()
        {
            compClass = typeof(HediffComp_WaterDigestState);
            
            // SimpleCurve interpolates linearly between points, so a body size of 2.25, halfway
            // between 1.0 and 3.5, maps to 75.
            bodySizeDigestTimeCurve = new SimpleCurve { 
                {new CurvePoint(0.2f, 10f), true}, 
                {new CurvePoint(1.0f, 60f), true}, 
                {new CurvePoint(3.5f, 90f), true}
            };
            // Halfway along this curve, an input of 30 yields 20.
            timeDamageCurve = new SimpleCurve { 
                {new CurvePoint(0f, 5f), true}, 
                {new CurvePoint(60f, 35f), true}
            };
        }
    }
}
