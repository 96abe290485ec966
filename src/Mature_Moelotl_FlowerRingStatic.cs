/*
 * A summoned turret ability and the heal shots it feeds. The ability spawns a stripped pawn on the
 * caster's cell and gives it a hediff. While that hediff lasts, the pawn fires volleys of static
 * projectiles at random hostile pawns every 20 ticks, and removing the hediff destroys the pawn.
 * Each static projectile that strikes a pawn gives it a one-shot trigger hediff. That hediff
 * launches a heal projectile from the struck pawn toward a weighted random injured player pawn
 * within 40 cells, then removes itself. A Harmony prefix on Selector.Select keeps the turret pawn
 * from being selected.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    public class CompProperties_AbilitySpawnFlowerRingStatic : CompProperties_AbilityEffect
    {
        /// <summary>
        /// These def names can be set from the ability's XML properties; the values here are
        /// defaults.
        /// </summary>
        public string hediffDefName = "Axolotl_FlowerRingStatic";
        public string pawnKindDefName = "Rat";

        public CompProperties_AbilitySpawnFlowerRingStatic()
        {
            compClass = typeof(CompAbilityEffect_SpawnFlowerRingStatic);
        }
    }

    public class CompAbilityEffect_SpawnFlowerRingStatic : CompAbilityEffect
    {
        private CompProperties_AbilitySpawnFlowerRingStatic SpawnProps => (CompProperties_AbilitySpawnFlowerRingStatic)props;

        public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
        {
            base.Apply(target, dest);

            Pawn caster = parent?.pawn;
            Map map = caster?.Map;
            if (caster == null || map == null || !caster.Spawned) return;

            // Falls back first to the "Rat" kind and then to the caster's own kind, so a bad def
            // name still yields a pawn.
            PawnKindDef pawnKindDef = DefDatabase<PawnKindDef>.GetNamedSilentFail(SpawnProps.pawnKindDefName)
                                      ?? DefDatabase<PawnKindDef>.GetNamedSilentFail("Rat")
                                      ?? caster.kindDef;

            Pawn selectorPawn = PawnGenerator.GeneratePawn(pawnKindDef);
            // Carried items, apparel and equipment are destroyed so the spawned pawn brings
            // nothing with it.
            selectorPawn.inventory?.innerContainer?.ClearAndDestroyContents();
            selectorPawn.apparel?.DestroyAll();
            selectorPawn.equipment?.DestroyAllEquipment();

            IntVec3 spawnPos = caster.Position;
            // The pawn stands on the caster's cell and acts as the body that the hediff fires
            // from.
            GenSpawn.Spawn(selectorPawn, spawnPos, map);

            HediffDef staticDef = DefDatabase<HediffDef>.GetNamedSilentFail(SpawnProps.hediffDefName);
            // Without the hediff the pawn would be a plain spawned creature, so it is removed
            // again.
            if (staticDef == null)
            {
                selectorPawn.Destroy();
                return;
            }

            Hediff staticHediffBase = selectorPawn.health.AddHediff(staticDef);
            // The cast succeeds only when the def's hediff class is Hediff_FlowerRingStatic.
            // Otherwise no caster is recorded, and the turret judges hostility from its own side.
            Hediff_FlowerRingStatic staticHediff = staticHediffBase as Hediff_FlowerRingStatic;
            if (staticHediff != null)
            {
                staticHediff.SetCaster(caster);
            }
        }
    }

    public class Hediff_FlowerRingStatic : HediffWithComps
    {
        /// <summary>
        /// The caster is held as its thingIDNumber rather than a Pawn reference so Scribe_Values
        /// can save it; -1 means none.
        /// </summary>
        private int casterThingId = -1;
        /// <summary>
        /// Absolute game tick of the next volley. It starts at 0, so the first Tick after the
        /// hediff is added fires at once.
        /// </summary>
        private int nextShootTick;

        public void SetCaster(Pawn caster)
        {
            casterThingId = caster != null ? caster.thingIDNumber : -1;
        }

        /// <summary>
        /// Scans every thing on the host's map for the stored id, once per volley. It returns null
        /// when the caster is gone or on another map.
        /// </summary>
        private Pawn Caster
        {
            get
            {
                if (casterThingId < 0) return null;
                return pawn?.MapHeld?.listerThings?.AllThings?.OfType<Pawn>().FirstOrDefault(p => p.thingIDNumber == casterThingId);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref casterThingId, "casterThingId", -1);
            Scribe_Values.Look(ref nextShootTick, "nextShootTick", 0);
        }

        public override void Tick()
        {
            base.Tick();
            if (pawn == null || pawn.Dead || !pawn.Spawned || pawn.Map == null)
            {
                return;
            }

            if (Find.TickManager.TicksGame < nextShootTick)
            {
                return;
            }

            // Scheduled before the def lookup, so a missing projectile def still waits 20 ticks
            // between attempts.
            nextShootTick = Find.TickManager.TicksGame + 20;

            // Hostility is judged from the caster's side when the caster can be found, otherwise
            // from the turret pawn itself.
            Pawn caster = Caster ?? pawn;
            ThingDef projectileDef = DefDatabase<ThingDef>.GetNamedSilentFail("Bullet_Axolotl_FlowerSoulArray_Static");
            if (projectileDef == null)
            {
                return;
            }

            // Up to three shots per volley. Each shot picks its target independently, so one
            // hostile can draw several shots. The loop stops at the first search that finds no
            // target.
            for (int i = 0; i < 3; i++)
            {
                Pawn target = FindHostileTarget(pawn, caster, 15f);
                if (target == null)
                {
                    break;
                }

                Projectile projectile = (Projectile)ThingMaker.MakeThing(projectileDef);
                GenSpawn.Spawn(projectile, pawn.Position, pawn.Map);
                // The turret pawn, not the caster, is the launcher;
                // Projectile_FlowerSoulArrayStatic later reads it as the source of the heal
                // trigger.
                projectile.Launch(pawn, pawn.DrawPos, target, target, ProjectileHitFlags.IntendedTarget);
            }
        }

        /// <summary>
        /// The turret pawn exists only to carry this hediff, so losing the hediff for any reason
        /// destroys it; the Destroyed check skips a pawn already destroyed.
        /// </summary>
        public override void PostRemoved()
        {
            base.PostRemoved();
            if (pawn != null && !pawn.Destroyed)
            {
                pawn.Destroy();
            }
        }

        private static Pawn FindHostileTarget(Pawn source, Pawn caster, float range)
        {
            if (source?.Map == null)
            {
                return null;
            }

            // Candidates are living spawned pawns other than the turret, within range on the
            // horizontal plane and hostile to the caster. One is picked uniformly at random.
            List<Pawn> candidates = source.Map.mapPawns.AllPawnsSpawned
                .Where(p => p != null && !p.Dead && p != source && p.Position.InHorDistOf(source.Position, range) && GenHostility.HostileTo(caster, p))
                .ToList();

            return candidates.Count > 0 ? candidates.RandomElement() : null;
        }
    }

    // 静电炮
    public class Projectile_FlowerSoulArrayStatic : Bullet
    {
        /// <summary>
        /// Adds the heal trigger before base.Impact applies the bullet's own hit, and only when a
        /// pawn was struck and the launcher was a pawn.
        /// </summary>
        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            Pawn target = hitThing as Pawn;
            Pawn caster = launcher as Pawn;
            Map map = Map;

            if (target != null && caster != null && map != null)
            {
                HediffDef healTriggerDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_FlowerHealTrigger");
                if (healTriggerDef != null)
                {
                    Hediff healBase = target.health.AddHediff(healTriggerDef);
                    if (healBase is Hediff_FlowerHealTrigger healHediff)
                    {
                        healHediff.SetSource(caster);
                        // Trigger runs at once so the heal shot launches on impact. If Trigger
                        // returns early because the pawn is dead, unspawned or off-map, the hediff
                        // stays and its Tick retries.
                        healHediff.Trigger();
                    }
                }
            }

            base.Impact(hitThing, blockedByShield);
        }
    }

    // 选中框禁止静电炮
    [StaticConstructorOnStartup]
    public static class FlowerRingStaticSelectionPatch
    {
        static FlowerRingStaticSelectionPatch()
        {
            // StaticConstructorOnStartup runs this constructor once at startup, so the prefix is
            // applied once.
            var harmony = new Harmony("Mature_Moelotl.FlowerRingStaticSelectionPatch");

            harmony.Patch(
                AccessTools.Method(typeof(Selector), "Select", new System.Type[] { typeof(object), typeof(bool), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(FlowerRingStaticSelectionPatch), nameof(PreventSelection))
            );
        }

        /// <summary>
        /// A prefix returning false skips the original Select, so any pawn carrying the static-ring
        /// hediff cannot be selected; every other object is selected normally.
        /// </summary>
        private static bool PreventSelection(object obj)
        {
            if (obj is Pawn pawn && pawn.health?.hediffSet != null)
            {
                var staticDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_FlowerRingStatic");
                if (staticDef != null && pawn.health.hediffSet.HasHediff(staticDef))
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class Hediff_FlowerHealTrigger : HediffWithComps
    {
        /// <summary>
        /// Id of the pawn named as launcher of the heal shot, stored as a number so it can be
        /// saved; -1 means none.
        /// </summary>
        private int sourceThingId = -1;
        /// <summary>
        /// Set before any work in Trigger, so the heal shot fires at most once even when Tick
        /// reaches Trigger again.
        /// </summary>
        private bool fired;

        public void SetSource(Pawn source)
        {
            sourceThingId = source != null ? source.thingIDNumber : -1;
        }

        private Pawn Source
        {
            get
            {
                if (sourceThingId < 0 || pawn?.MapHeld == null)
                {
                    return null;
                }

                return pawn.MapHeld.listerThings.AllThings.OfType<Pawn>().FirstOrDefault(p => p.thingIDNumber == sourceThingId);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref sourceThingId, "sourceThingId", -1);
            Scribe_Values.Look(ref fired, "fired", false);
        }

        public override void Tick()
        {
            base.Tick();
            Trigger();
        }

        public void Trigger()
        {
            if (fired || pawn == null || pawn.Dead || !pawn.Spawned || pawn.Map == null)
            {
                return;
            }

            fired = true;
            // If the source cannot be found, the struck pawn itself is named launcher.
            Pawn source = Source ?? pawn;
            // The search centres on the struck pawn, not on the source, and reaches 40 cells.
            Pawn healTarget = FindRandomFriendlyWithHealableInjury(source, pawn, 40f);
            if (healTarget != null)
            {
                ThingDef healDef = DefDatabase<ThingDef>.GetNamedSilentFail("Bullet_Axolotl_FlowerHeal");
                if (healDef != null)
                {
                    Projectile projectile = (Projectile)ThingMaker.MakeThing(healDef);
                    GenSpawn.Spawn(projectile, pawn.Position, pawn.Map);
                    projectile.Launch(source, pawn.DrawPos, healTarget, healTarget, ProjectileHitFlags.IntendedTarget);
                }
            }

            // The hediff removes itself whether or not a heal target or projectile def was found.
            pawn.health.RemoveHediff(this);
        }

        private static Pawn FindRandomFriendlyWithHealableInjury(Pawn source, Pawn center, float range)
        {
            if (center?.Map == null)
            {
                return null;
            }

            // Candidates are living spawned player-faction pawns other than the struck one, within
            // range, with at least one injury that can heal naturally and is not permanent.
            var candidates = center.Map.mapPawns.AllPawnsSpawned
                .Where(p => p != null && !p.Dead && p != center && p.Position.InHorDistOf(center.Position, range) && IsPlayerFactionPawn(p) && HasHealableInjury(p))
                .ToList();

            if (candidates.Count == 0)
            {
                return null;
            }

            // Weighted draw: each candidate's chance is proportional to the summed severity of its
            // healable injuries.
            float totalWeight = 0f;
            var weights = new List<float>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++)
            {
                float weight = GetHealableInjuryWeight(candidates[i]);
                weights.Add(weight);
                totalWeight += weight;
            }

            if (totalWeight <= 0f)
            {
                return candidates.RandomElement();
            }

            // Example: weights 0.5 and 1.5 give a total of 2.0. A roll of 1.2 drops to 0.7 after
            // the first weight and to -0.8 after the second, so the second pawn is chosen.
            float roll = Rand.Value * totalWeight;
            for (int i = 0; i < candidates.Count; i++)
            {
                roll -= weights[i];
                if (roll <= 0f)
                {
                    return candidates[i];
                }
            }

            // Reached only if float rounding leaves the roll just above zero after the last
            // subtraction.
            return candidates[candidates.Count - 1];
        }

        private static bool IsPlayerFactionPawn(Pawn pawn)
        {
            return pawn?.Faction == Faction.OfPlayer;
        }

        private static bool HasHealableInjury(Pawn pawn)
        {
            if (pawn?.health?.hediffSet == null)
            {
                return false;
            }

            return pawn.health.hediffSet.hediffs
                .OfType<Hediff_Injury>()
                .Any(injury => injury.CanHealNaturally() && !injury.IsPermanent());
        }

        private static float GetHealableInjuryWeight(Pawn pawn)
        {
            if (pawn?.health?.hediffSet == null)
            {
                return 0f;
            }

            // Each injury counts at least 0.01 and the total is floored at 0.01, so every
            // candidate keeps some chance.
            float weight = pawn.health.hediffSet.hediffs
                .OfType<Hediff_Injury>()
                .Where(injury => injury.CanHealNaturally() && !injury.IsPermanent())
                .Sum(injury => Mathf.Max(0.01f, injury.Severity));

            return Mathf.Max(0.01f, weight);
        }
    }

    public class Projectile_FlowerHeal : Bullet
    {
        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            // Base impact runs first. Healing then applies only when the struck thing is a
            // player-faction pawn; any other pawn that is hit gets nothing.
            base.Impact(hitThing, blockedByShield);

            Pawn target = hitThing as Pawn;
            if (target?.health?.hediffSet == null || target.Faction != Faction.OfPlayer)
            {
                return;
            }

            List<Hediff_Injury> injuries = target.health.hediffSet.hediffs
                .OfType<Hediff_Injury>()
                .Where(injury => injury.CanHealNaturally() && !injury.IsPermanent())
                .ToList();

            if (injuries.Count == 0)
            {
                return;
            }

            // Heals one randomly chosen healable injury by 1 severity, not all of them.
            injuries.RandomElement().Heal(1f);
        }
    }
}
