/*
 * Melee verb that adds the melee thyroxine gain only when the hit wounded a pawn. The gain comes
 * from the source equipment's needle comp, so a weapon without one adds nothing.
 */
using RimWorld;
using Verse;

namespace Mature_Moelotl;

public class Verb_IodineNeedleMelee : Verb_MeleeAttackDamage
{
    protected override DamageWorker.DamageResult ApplyMeleeDamageToTarget(LocalTargetInfo target)
    {
        DamageWorker.DamageResult result = base.ApplyMeleeDamageToTarget(target);
        // The base damage is applied first, and its result decides whether the effect fires.
        if (result.wounded && target.Thing is Pawn victim)
        {
            EquipmentSource?.GetComp<CompIodineNeedle>()?.ApplyMeleeEffect(victim);
        }

        return result;
    }
}
