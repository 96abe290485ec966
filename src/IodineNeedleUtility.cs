/*
 * Resolves the thyroxine gain of a ranged needle hit from the firing weapon's def. It falls back
 * to 0.45 when the def is null or has no needle comp properties.
 */
using RimWorld;
using Verse;

namespace Mature_Moelotl;

public static class IodineNeedleUtility
{
    public const float DefaultRangedSeverityGain = 0.45f;
    public static float ResolveRangedSeverityGain(ThingDef equipmentDef)
    {
        CompProperties_IodineNeedle props = CompIodineNeedle.GetProps(equipmentDef);
        return props?.rangedSeverityGain ?? DefaultRangedSeverityGain;
    }
}
