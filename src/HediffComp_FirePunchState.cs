/*
 * Hediff comp classes for a fire-punch state and for black-fire burn settings.
 * HediffComp_FirePunchState keeps a saved flag that MarkMeleeTriggered sets, and every 60 ticks it
 * attaches a fire-punch mote to its pawn. HediffCompProperties_BlackFireBurn holds default tuning
 * values that a hediff def can override.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    public class HediffCompProperties_FirePunchState : HediffCompProperties
    {
        public string burnHediffDefName = "Axolotl_BlackFireBurn";

        public HediffCompProperties_FirePunchState()
        {
            compClass = typeof(HediffComp_FirePunchState);
        }
    }

    public class HediffComp_FirePunchState : HediffComp
    {
        /// <summary>
        /// Set through MarkMeleeTriggered and saved with the hediff, so it survives reloading.
        /// </summary>
        private bool meleeTriggered;

        private HediffCompProperties_FirePunchState Props => (HediffCompProperties_FirePunchState)props;

        public bool MeleeTriggered => meleeTriggered;

        public override void CompExposeData()
        {
            base.CompExposeData();
            Scribe_Values.Look(ref meleeTriggered, "meleeTriggered");
        }

        public void MarkMeleeTriggered()
        {
            meleeTriggered = true;
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);
            if (parent?.pawn == null || parent.pawn.Destroyed || parent.pawn.Map == null)
            {
                return;
            }

            // IsHashIntervalTick offsets each pawn within the 60-tick cycle by its hash, so many
            // pawns do not spawn motes on the same tick.
            if (!parent.pawn.IsHashIntervalTick(60))
            {
                return;
            }

            // GetNamed with errorOnFail set reports a missing Mote_FirePunch def. The mote is
            // attached so it follows the pawn, at 1.5 scale with no spin.
            MoteThrown mote = (MoteThrown)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Mote_FirePunch", true));
            mote.Attach(parent.pawn);
            mote.Scale = 1.5f;
            mote.rotationRate = 0f;
            mote.exactPosition = parent.pawn.DrawPos;
            GenSpawn.Spawn(mote, parent.pawn.Position, parent.pawn.Map);
        }
    }

    public class HediffCompProperties_BlackFireBurn : HediffCompProperties
    {
        public int tickInterval = 60;
        public float spreadRadius = 2f;
        public float spreadChance = 0.60f;
        public float ignitionSize = 0.2f;
        public string firePunchDefName = "Axolotl_FirePunch";

        public HediffCompProperties_BlackFireBurn()
        {
            compClass = typeof(HediffComp_BlackFireBurn);
        }
    }
}
