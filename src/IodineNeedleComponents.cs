/*
 * Needle comp properties hold the ranged and melee gains. The comp passes them to
 * AdjustThyroxineSeverity, so only normal axolotl victims are affected and the result stays in [0,
 * 1].
 */
using RimWorld;
using Verse;

namespace Mature_Moelotl;

public class CompProperties_IodineNeedle : CompProperties
{
    public float rangedSeverityGain = IodineNeedleUtility.DefaultRangedSeverityGain;
    public float meleeSeverityGain = 0.3f;

    public CompProperties_IodineNeedle()
    {
        compClass = typeof(CompIodineNeedle);
    }
}

public class CompIodineNeedle : ThingComp
{
    public CompProperties_IodineNeedle Props => (CompProperties_IodineNeedle)props;

    public void ApplyRangedEffect(Pawn victim)
    {
        ThyroxineAbnormalityUtility.AdjustThyroxineSeverity(victim, Props.rangedSeverityGain);
    }

    public void ApplyMeleeEffect(Pawn victim)
    {
        ThyroxineAbnormalityUtility.AdjustThyroxineSeverity(victim, Props.meleeSeverityGain);
    }

    /// <summary>
    /// Static, so projectiles can read the gain from a weapon def without a comp instance.
    /// </summary>
    public static CompProperties_IodineNeedle GetProps(ThingDef def)
    {
        return def?.GetCompProperties<CompProperties_IodineNeedle>();
    }
}
