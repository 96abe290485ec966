/*
 * A leap ability verb that pays its energy cost and then launches the caster in a flat, fast
 * flight. TryCastShot looks up the flyer def and aborts if it is missing. It then finds the
 * energy-cost effect comp, applies it, logs the caster's energy before and after, and starts the
 * cooldown. Last, it sets the flyer's height and speed and hands the jump to JumpUtility.DoJump.
 * AxolotlPawnMoveFlyer adds no behaviour of its own.
 */
using UnityEngine;
using Verse;
using RimWorld;

namespace Mature_Moelotl
{
    public class Verb_AbilityMove : Verb_CastAbilityJump
    {
        /// <summary>
        /// Yields null when no ThingDef has this name, which makes TryCastShot log and abort
        /// instead of jumping.
        /// </summary>
        public override ThingDef JumpFlyerDef
        {
            get
            {
                return DefDatabase<ThingDef>.GetNamedSilentFail("Axolotl_MoveFlyer");
            }
        }

        /// <summary>
        /// Returns the first non-null effect comp whose runtime type name contains the given text,
        /// or null. The Contains test also covers both exact names, so any comp type with that text
        /// in its name matches. A null ability or comp list gives null.
        /// </summary>
        private CompAbilityEffect EnergyCostComp
        {
            get
            {
                if (this.ability?.EffectComps != null)
                {
                    foreach (CompAbilityEffect comp in this.ability.EffectComps)
                    {
                        if (comp == null)
                        {
                            continue;
                        }

                        string typeName = comp.GetType().Name;
                        if (typeName == "CompAbilityEffect_AxolotlEnergyCost" || typeName == "CompAbilityAxolotlEnergyCost" || typeName.Contains("AxolotlEnergyCost"))
                        {
                            return comp;
                        }
                    }
                }

                return null;
            }
        }
        public override float EffectiveRange => this.verbProps.range;

        protected override bool TryCastShot()
        {
            ThingDef flyerDef = this.JumpFlyerDef;
            if (flyerDef == null)
            {
                JumpEnergyDebug.Log("Move TryCastShot aborted ability=" + (this.ability?.def?.defName ?? "null") + ", reason=JumpFlyerDefMissing");
                return false;
            }

            CompAbilityEffect energyComp = this.EnergyCostComp;
            float lotlQiBefore = JumpEnergyDebug.GetLotlQiSeverity(this.CasterPawn);
            JumpEnergyDebug.Log(string.Format(
                "Move TryCastShot start ability={0}, pawn={1}, target={2}, lotlQiBefore={3:F3}, energyCompFound={4}, effectComps={5}",
                this.ability?.def?.defName ?? "null",
                this.CasterPawn?.LabelShortCap ?? "null",
                this.currentTarget.Cell,
                lotlQiBefore,
                energyComp != null,
                JumpEnergyDebug.DescribeEffectComps(this.ability)));

            if (energyComp != null)
            {
                // The cost is paid before the jump, with the current target as both target and
                // destination. With no matching comp, the leap goes ahead for free.
                energyComp.Apply(this.currentTarget, this.currentTarget);
            }

            float lotlQiAfter = JumpEnergyDebug.GetLotlQiSeverity(this.CasterPawn);
            JumpEnergyDebug.Log(string.Format(
                "Move TryCastShot afterApply ability={0}, pawn={1}, lotlQiAfter={2:F3}",
                this.ability?.def?.defName ?? "null",
                this.CasterPawn?.LabelShortCap ?? "null",
                lotlQiAfter));

            // TrueMax makes the cooldown always the top of the configured range rather than a
            // random value within it.
            this.ability.StartCooldown(this.ability.def.cooldownTicksRange.TrueMax);

            // These writes change the shared def object from DefDatabase, so every later flight
            // using this flyer def keeps height 0 and speed 25.
            flyerDef.pawnFlyer.heightFactor = 0f;
            flyerDef.pawnFlyer.flightSpeed = 25f;
            return JumpUtility.DoJump(
                this.CasterPawn,
                this.currentTarget,
                this.ReloadableCompSource,
                this.verbProps,
                this.ability,
                this.currentTarget,
                flyerDef
            );
        }
    }

    public class AxolotlPawnMoveFlyer : PawnFlyer
    {
        protected override void RespawnPawn()
        {
            base.RespawnPawn();
        }
    }
}
