/*
 * Applies a burn to the victim of a melee attack, at most once for each fire-punch ailment on the
 * attacker. The attacker must carry Axolotl_FirePunch, and that ailment's state comp must not be
 * marked as triggered. The burn def's name comes from that comp's properties, and the victim gets
 * the burn only if it isn't already burning.
 */
using Verse;

namespace Mature_Moelotl
{
    public static class FirePunchUtility
    {
        private const string FirePunchDefName = "Axolotl_FirePunch";

        public static void TryApplyOnMeleeHit(Pawn attacker, Pawn victim)
        {
            if (attacker == null || victim == null || attacker.health?.hediffSet == null || victim.health?.hediffSet == null)
            {
                return;
            }

            HediffDef firePunchDef = DefDatabase<HediffDef>.GetNamedSilentFail(FirePunchDefName);
            if (firePunchDef == null)
            {
                return;
            }

            Hediff firePunch = attacker.health.hediffSet.GetFirstHediffOfDef(firePunchDef);
            if (firePunch == null)
            {
                return;
            }

            HediffComp_FirePunchState state = firePunch.TryGetComp<HediffComp_FirePunchState>();
            if (state == null || state.MeleeTriggered)
            {
                return;
            }

            HediffDef burnDef = DefDatabase<HediffDef>.GetNamedSilentFail(((HediffCompProperties_FirePunchState)state.props).burnHediffDefName);
            if (burnDef != null && victim.health.hediffSet.GetFirstHediffOfDef(burnDef) == null)
            {
                victim.health.AddHediff(burnDef);
            }

            // The state is marked even if burnDef is missing or the victim was already burning, so
            // later attacks never retry.
            state.MarkMeleeTriggered();
        }
    }
}
