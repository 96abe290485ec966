/*
 * A fire leap: the verb pays the energy cost, starts the full cooldown and launches the caster
 * with a fire flyer. The flyer then sets off two blasts. One comes partway through the flight and
 * the other right after the pawn is put back on the map. Both go through DoFireExplosion, which
 * spares the caster and every spawned pawn of its faction. The midair blast deals 50 damage with a
 * 0.7 fire chance, and the landing blast deals 60 with a 0.9 chance, both in a radius of 8.
 */
using UnityEngine;
using Verse;
using RimWorld;

namespace Mature_Moelotl
{
    public class Verb_AbilityFireJump : Verb_CastAbilityJump
    {
        public override ThingDef JumpFlyerDef
        {
            get
            {
                return DefDatabase<ThingDef>.GetNamedSilentFail("Axolotl_FireFlyer");
            }
        }

        /// <summary>
        /// First effect comp whose runtime type name contains the energy-cost text wins. Null is
        /// returned when the ability or its comp list is null or nothing matches.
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
                JumpEnergyDebug.Log("Fire TryCastShot aborted ability=" + (this.ability?.def?.defName ?? "null") + ", reason=JumpFlyerDefMissing");
                return false;
            }

            CompAbilityEffect energyComp = this.EnergyCostComp;
            float lotlQiBefore = JumpEnergyDebug.GetLotlQiSeverity(this.CasterPawn);
            JumpEnergyDebug.Log(string.Format(
                "Fire TryCastShot start ability={0}, pawn={1}, target={2}, lotlQiBefore={3:F3}, energyCompFound={4}, effectComps={5}",
                this.ability?.def?.defName ?? "null",
                this.CasterPawn?.LabelShortCap ?? "null",
                this.currentTarget.Cell,
                lotlQiBefore,
                energyComp != null,
                JumpEnergyDebug.DescribeEffectComps(this.ability)));

            if (energyComp != null)
            {
                // Cost is charged before launch; without a matching comp the leap is free.
                energyComp.Apply(this.currentTarget, this.currentTarget);
            }

            float lotlQiAfter = JumpEnergyDebug.GetLotlQiSeverity(this.CasterPawn);
            JumpEnergyDebug.Log(string.Format(
                "Fire TryCastShot afterApply ability={0}, pawn={1}, lotlQiAfter={2:F3}",
                this.ability?.def?.defName ?? "null",
                this.CasterPawn?.LabelShortCap ?? "null",
                lotlQiAfter));

            this.ability.StartCooldown(this.ability.def.cooldownTicksRange.TrueMax);

            // Written into the def shared through DefDatabase, so the values persist for every
            // later flight with this flyer def.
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

    public class AxolotlPawnFireFlyer : PawnFlyer
    {
        private Pawn landingPawn;

        protected override void Tick()
        {
            base.Tick();
            // Integer division sets the midpoint: a 25-tick flight triggers on tick 12. The
            // equality test fires on the single tick where the counter equals that value.
            if (ticksFlying == ticksFlightTime / 2)
            {
                // The flyer's own cell at that moment is the centre, so the blast lands somewhere
                // along the flight path.
                DoFireExplosion(base.Position, base.FlyingPawn, 50, 8f, 0.7f);
            }
        }

        protected override void RespawnPawn()
        {
            // The flying pawn is stored before base.RespawnPawn runs, so the landing blast still
            // has the caster as its instigator and source of allies.
            landingPawn = base.FlyingPawn;
            base.RespawnPawn();
            DoFireExplosion(base.Position, landingPawn, 60, 8f, 0.9f);
        }

        private static void DoFireExplosion(IntVec3 center, Pawn pawn, int damageAmount, float radius, float chanceToStartFire)
        {
            // A pawn held on no map (in flight it is held by the flyer) or an invalid centre skips
            // the explosion altogether.
            if (pawn?.MapHeld == null || !center.IsValid)
            {
                return;
            }

            // The caster is always ignored. With a faction, every spawned pawn of that faction is
            // added as well, the caster included a second time. A factionless caster spares only
            // itself.
            var ignore = new System.Collections.Generic.List<Thing> { pawn };
            if (pawn.Faction != null)
            {
                foreach (var item in pawn.MapHeld.mapPawns.AllPawnsSpawned)
                {
                    if (item != null && item.Faction == pawn.Faction)
                    {
                        ignore.Add(item);
                    }
                }
            }

            // Deals Bomb damage of damageAmount in the given radius, with zero armor penetration
            // and the given chance to start fires. The ignore list keeps the caster and its
            // faction out of the damage.
            GenExplosion.DoExplosion(
                center,
                pawn.MapHeld,
                radius,
                DamageDefOf.Bomb,
                pawn,
                damageAmount,
                0f,
                null,
                null,
                null,
                null,
                null,
                0f,
                1,
                null,
                null,
                255,
                false,
                null,
                0f,
                1,
                chanceToStartFire,
                false,
                null,
                ignore,
                null,
                true
            );
        }
    }
}
