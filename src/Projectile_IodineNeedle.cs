/*
 * Bullet that, before normal impact, raises a hit pawn's thyroxine by the ranged gain of the
 * weapon that fired it. A hit blocked by a shield adds nothing.
 */
using RimWorld;
using Verse;

namespace Mature_Moelotl;

public class Projectile_IodineNeedle : Bullet
{
    protected override void Impact(Thing hitThing, bool blockedByShield = false)
    {
        if (!blockedByShield && hitThing is Pawn victim)
        {
            float gain = IodineNeedleUtility.ResolveRangedSeverityGain(equipmentDef);
            ThyroxineAbnormalityUtility.AdjustThyroxineSeverity(victim, gain);
        }

        // Base impact still runs for every hit, so normal bullet handling follows the thyroxine
        // change.
        base.Impact(hitThing, blockedByShield);
    }
}
