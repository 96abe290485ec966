/*
 * Does the same as the move leap: same flyer def, the same name-based lookup of the energy comp,
 * cost paid before the jump, full cooldown, and flat flight at speed 25. The only differences are
 * the "Thunder" log prefix and the null-conditional call that applies the cost.
 */
using UnityEngine;
using Verse;
using RimWorld;

namespace Mature_Moelotl
{
    public class Verb_AbilityThunderJump : Verb_CastAbilityJump
    {
        public override ThingDef JumpFlyerDef
        {
            get
            {
                return DefDatabase<ThingDef>.GetNamedSilentFail("Axolotl_MoveFlyer");
            }
        }

        /// <summary>
        /// Takes the first effect comp whose type name contains the energy-cost text; it returns
        /// null for a null ability, a null comp list or no match.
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
            // The name is computed once for the abort and start logs. The after-apply log works it
            // out again.
            string abilityName = this.ability?.def?.defName ?? "null";
            if (flyerDef == null)
            {
                JumpEnergyDebug.Log("Thunder TryCastShot aborted ability=" + abilityName + ", reason=JumpFlyerDefMissing");
                return false;
            }

            CompAbilityEffect energyComp = this.EnergyCostComp;
            float lotlQiBefore = JumpEnergyDebug.GetLotlQiSeverity(this.CasterPawn);
            JumpEnergyDebug.Log(string.Format(
                "Thunder TryCastShot start ability={0}, pawn={1}, target={2}, lotlQiBefore={3:F3}, energyCompFound={4}, effectComps={5}",
                abilityName,
                this.CasterPawn?.LabelShortCap ?? "null",
                this.currentTarget.Cell,
                lotlQiBefore,
                energyComp != null,
                JumpEnergyDebug.DescribeEffectComps(this.ability)));

            // When no energy comp is found, nothing is charged and the jump still proceeds.
            energyComp?.Apply(this.currentTarget, this.currentTarget);

            float lotlQiAfter = JumpEnergyDebug.GetLotlQiSeverity(this.CasterPawn);
            JumpEnergyDebug.Log(string.Format(
                "Thunder TryCastShot afterApply ability={0}, pawn={1}, lotlQiAfter={2:F3}",
                this.ability?.def?.defName ?? "null",
                this.CasterPawn?.LabelShortCap ?? "null",
                lotlQiAfter));

            // The cooldown is always the upper bound of the def's range.
            this.ability.StartCooldown(this.ability.def.cooldownTicksRange.TrueMax);

            // This mutates the shared flyer def, so the move leap, which uses the same def name,
            // flies with these values too.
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
}
