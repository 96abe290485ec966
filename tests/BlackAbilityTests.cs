/*
 * Tests for the mod's abilities and hediffs, run against a small simulated game built by TestGame.
 * Each test starts a new game with TestGame.NewGame, places colonists and hostiles at fixed cells,
 * grants an ability through Give and casts it with QueueCastingJob, then advances time with
 * TestGame.Ticks. It then checks hediffs, injury totals, things listed on the map, the selection
 * and the log. Two tests change shared state, a Harmony patch and a def's lifetime value, and undo
 * the change in a finally block so later tests see the original.
 */
using System;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace Mature_Moelotl.Tests
{
    public class BlackAbilityTests
    {
        /// <summary>
        /// Looks up a ThingDef by its defName through the def database.
        /// </summary>
        private static ThingDef T(string name) => DefDatabase<ThingDef>.GetNamed(name);

        /// <summary>
        /// Grants the ability and returns it. Single throws if the pawn ends up with no ability of
        /// that defName or with more than one, so a duplicate grant fails the test here.
        /// </summary>
        private static Ability Give(Pawn pawn, string abilityDefName)
        {
            pawn.abilities.GainAbility(DefDatabase<AbilityDef>.GetNamed(abilityDefName));
            return pawn.abilities.abilities.Single(a => a.def.defName == abilityDefName);
        }

        /// <summary>
        /// Casting on the caster itself must spawn exactly one pawn of def "Rat" on the caster's
        /// cell that carries the static flower-ring hediff. After selecting the turret and then the
        /// caster, only the caster may be in the selection. Ten ticks must deal exactly 15 injury
        /// points to the enemy at (14,10). Removing the ring hediff must destroy the turret.
        /// </summary>
        [Fact]
        public void DeathArrayTurretShootsHostilesCannotBeSelectedAndVanishesWithItsHediff()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female);
            Pawn enemy = TestGame.Hostile(map, 14, 10);

            Assert.True(Give(caster, "B_Axolotl_Flower_DeathArray").QueueCastingJob(caster, caster));
            Pawn turret = map.mapPawns.AllPawnsSpawned.Single(p => p.def.defName == "Rat");
            Assert.Equal(caster.Position, turret.Position);
            Assert.True(turret.health.hediffSet.HasHediff(TestGame.H("Axolotl_FlowerRingStatic")));

            Find.Selector.Select(turret);
            Find.Selector.Select(caster);
            Assert.Equal(new object[] { caster }, Find.Selector.SelectedObjects);

            TestGame.Ticks(10);
            Assert.Equal(15f, TestGame.Injuries(enemy));

            turret.health.RemoveHediff(turret.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_FlowerRingStatic")));
            Assert.True(turret.Destroyed);
        }

        /// <summary>
        /// The caster stands at (2,2) and the only hostile at (25,25), so the test expects the
        /// turret to find no target. After 40 ticks no Projectile may exist and the enemy must be
        /// unhurt.
        /// </summary>
        [Fact]
        public void TurretWithoutHostilesInRangeFiresNothing()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female, 2, 2);
            Pawn enemy = TestGame.Hostile(map, 25, 25);

            Give(caster, "B_Axolotl_Flower_DeathArray").QueueCastingJob(caster, caster);
            TestGame.Ticks(40);

            Assert.DoesNotContain(map.listerThings.AllThings, t => t is Projectile);
            Assert.Equal(0f, TestGame.Injuries(enemy));
        }

        /// <summary>
        /// The injured colonist starts with a 10-point cut. After 30 ticks its injuries must total
        /// less than 10, so some healing has landed. The enemy that was struck must not still carry
        /// the heal-trigger hediff.
        /// </summary>
        [Fact]
        public void StruckPawnSendsAHealShotToAnInjuredColonist()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female);
            Pawn hurt = TestGame.Colonist(map, Gender.Male, 12, 14);
            hurt.TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f));
            Pawn enemy = TestGame.Hostile(map, 14, 10);

            Give(caster, "B_Axolotl_Flower_DeathArray").QueueCastingJob(caster, caster);
            TestGame.Ticks(30);

            Assert.False(enemy.health.hediffSet.HasHediff(TestGame.H("Axolotl_FlowerHealTrigger")));
            Assert.True(TestGame.Injuries(hurt) < 10f);
        }

        /// <summary>
        /// The slash is spawned directly on (14,10) with the caster set as its instigator. Only the
        /// hostile at (15,10) is expected to take damage, 30 points in total. The friendly colonist
        /// at (12,10), the caster and the distant hostile must all stay unhurt. Six flecks must be
        /// logged by tick 79. The slash must still exist at tick 79 and be gone after tick 80.
        /// </summary>
        [Fact]
        public void FlowerSlashCutsNonFriendlyPawnsOnItsFiveTicksAndEndsAtEighty()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female);
            Pawn friend = TestGame.Colonist(map, Gender.Male, 12, 10);
            Pawn enemy = TestGame.Hostile(map, 15, 10);
            Pawn farEnemy = TestGame.Hostile(map, 25, 25);
            ThingWithComps slash = (ThingWithComps)ThingMaker.MakeThing(T("Axolotl_FlowerSlash"));
            slash.GetComp<CompFlowerSlashCore>().SetInstigator(caster);
            GenSpawn.Spawn(slash, new IntVec3(14, 0, 10), map);

            TestGame.Ticks(79);
            Assert.Equal(30f, TestGame.Injuries(enemy));
            Assert.Equal(0f, TestGame.Injuries(friend) + TestGame.Injuries(farEnemy) + TestGame.Injuries(caster));
            Assert.Equal(6, map.fleckLog.Count);
            Assert.False(slash.Destroyed);

            TestGame.Ticks(1);
            Assert.True(slash.Destroyed);
        }

        /// <summary>
        /// Casting on self must add the FirePunch hediff to the caster. Both melee attacks must
        /// succeed, but only the first victim may receive the burn. Within 60 ticks a
        /// Mote_FirePunch must appear on the map.
        /// </summary>
        [Fact]
        public void FirePunchBurnsTheFirstVictimOnceAndShowsItsMote()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female);
            Pawn first = TestGame.Hostile(map, 11, 10);
            Pawn second = TestGame.Hostile(map, 9, 10);

            Assert.True(Give(caster, "B_Axolotl_Fire_Punch").QueueCastingJob(caster, caster));
            Assert.True(caster.health.hediffSet.HasHediff(TestGame.H("Axolotl_FirePunch")));
            Assert.True(caster.meleeVerbs.TryMeleeAttack(first));
            Assert.True(caster.meleeVerbs.TryMeleeAttack(second));

            Assert.True(first.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackFireBurn")));
            Assert.False(second.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackFireBurn")));
            TestGame.Ticks(60);
            Assert.Contains(map.listerThings.AllThings, t => t.def.defName == "Mote_FirePunch");
        }

        /// <summary>
        /// The victim already carries the burn before the punch lands. Assert.Single requires
        /// exactly one burn hediff afterwards, so a second copy added by the punch would fail the
        /// test.
        /// </summary>
        [Fact]
        public void AlreadyBurningVictimGetsNoSecondBurn()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female);
            Pawn victim = TestGame.Hostile(map, 11, 10);
            caster.health.AddHediff(TestGame.H("Axolotl_FirePunch"));
            victim.health.AddHediff(TestGame.H("Axolotl_BlackFireBurn"));

            caster.meleeVerbs.TryMeleeAttack(victim);

            Assert.Single(victim.health.hediffSet.hediffs, h => h.def.defName == "Axolotl_BlackFireBurn");
        }

        /// <summary>
        /// The neighbour at (11,11) touches the bearer at (10,10) diagonally and has no protection.
        /// The pawn at (9,9) also touches the bearer but carries FirePunch, which must keep it from
        /// catching the burn. The pawn at (20,20) is too far away to catch it. After 300 ticks the
        /// bearer must be burning or already dead.
        /// </summary>
        [Fact]
        public void BlackFireSetsItsBearerAlightAndSpreadsToUnguardedNeighbours()
        {
            Map map = TestGame.NewGame();
            Pawn bearer = TestGame.Hostile(map, 10, 10);
            Pawn neighbour = TestGame.Hostile(map, 11, 11);
            Pawn guarded = TestGame.Hostile(map, 9, 9);
            Pawn far = TestGame.Hostile(map, 20, 20);
            guarded.health.AddHediff(TestGame.H("Axolotl_FirePunch"));
            bearer.health.AddHediff(TestGame.H("Axolotl_BlackFireBurn"));

            TestGame.Ticks(300);

            Assert.True(bearer.IsBurning() || bearer.Dead);
            Assert.True(neighbour.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackFireBurn")));
            Assert.False(guarded.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackFireBurn")));
            Assert.False(far.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackFireBurn")));
        }

        private sealed class UpstreamFailure : Exception
        {
        }

        /// <summary>
        /// Used as a Harmony prefix so that the target method throws before its own body runs.
        /// </summary>
        private static void Throw() => throw new UpstreamFailure();

        /// <summary>
        /// First checks that the mod has registered a finalizer on UseEffect under its Harmony id.
        /// Then a separate Harmony id adds a throwing prefix. The call to UseEffect(null) sits
        /// inside no catch, so the test only passes if the finalizer swallows the exception and
        /// logs a warning naming it instead. UnpatchAll with the test's own id removes just that
        /// prefix and leaves the mod's finalizer in place.
        /// </summary>
        [Fact]
        public void UseEffectExceptionBecomesAWarning()
        {
            TestGame.NewGame();
            var useEffect = AccessTools.Method(typeof(Axolotl.ThingComp_UseAxolotlEnergyThing), "UseEffect");
            Assert.Contains(Harmony.GetPatchInfo(useEffect).Finalizers, p => p.owner == "Mature_Moelotl.FirePunchAndCompatibility");
            Harmony harmony = new Harmony("tests.upstream");
            harmony.Patch(useEffect, prefix: new HarmonyMethod(typeof(BlackAbilityTests), nameof(Throw)));
            try
            {
                new Axolotl.ThingComp_UseAxolotlEnergyThing().UseEffect(null);
            }
            finally
            {
                harmony.UnpatchAll("tests.upstream");
            }

            Assert.Contains(Log.Entries, e => e.StartsWith("Warning: [Mature_Moelotl] Suppressed upstream") && e.Contains(nameof(UpstreamFailure)));
        }

        /// <summary>
        /// The ability is cast on (15,15). The pawn at (16,15) is one cell from the centre, the
        /// cursed pawn at (15,17) is two cells away, and the pawn at (15,21) is six cells away. The
        /// centre cell must hold blind smoke at density 255. A fresh curse must start at severity
        /// 0.15 and show "15%". An existing curse adds the same amount: 0.5 + 0.15 = 0.65, compared
        /// to four decimal places. The pawn six cells away must get no curse.
        /// </summary>
        [Fact]
        public void CrystalSmokeFillsTheAreaAndCursesPawnsInRadius()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female, 2, 2);
            Pawn near = TestGame.Hostile(map, 16, 15);
            Pawn cursed = TestGame.Hostile(map, 15, 17);
            Pawn outside = TestGame.Hostile(map, 15, 21);
            cursed.health.AddHediff(TestGame.H("Axolotl_CrystalCurse")).Severity = 0.5f;
            IntVec3 center = new IntVec3(15, 0, 15);

            Assert.True(Give(caster, "B_Axolotl_Crystal_Curse").QueueCastingJob(center, center));

            Assert.Equal(255, center.GasDensity(map, GasType.BlindSmoke));
            Assert.Equal(0.15f, near.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_CrystalCurse")).Severity);
            Assert.Equal("15%", near.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_CrystalCurse")).LabelInBrackets);
            Assert.Equal(0.65f, cursed.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_CrystalCurse")).Severity, 4);
            Assert.False(outside.health.hediffSet.HasHediff(TestGame.H("Axolotl_CrystalCurse")));
        }

        /// <summary>
        /// Blind smoke is added at (11,10), the cell between the two pawns. Within 50 ticks the
        /// curse at 0.5 must have grown, and the rat, starting at 0.995, must have died. The pawn
        /// at (10,10) is then killed and its curse hediff, still reachable after death, is set to
        /// 1. Within 30 ticks no corpse may remain, and both a small and a medium crystal corpse
        /// must exist.
        /// </summary>
        [Fact]
        public void CurseGrowsInGasKillsAtFullAndTheCorpseTurnsToCrystalBySize()
        {
            Map map = TestGame.NewGame();
            Pawn lotl = TestGame.Hostile(map, 10, 10);
            Pawn rat = TestGame.Hostile(map, 12, 10, "Rat");
            GasUtility.AddGas(new IntVec3(11, 0, 10), map, GasType.BlindSmoke, 3f);
            lotl.health.AddHediff(TestGame.H("Axolotl_CrystalCurse")).Severity = 0.5f;
            rat.health.AddHediff(TestGame.H("Axolotl_CrystalCurse")).Severity = 0.995f;

            TestGame.Ticks(50);
            Assert.True(lotl.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_CrystalCurse")).Severity > 0.5f);
            Assert.True(rat.Dead);

            lotl.Kill(null);
            lotl.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_CrystalCurse")).Severity = 1f;
            TestGame.Ticks(30);

            Assert.DoesNotContain(map.listerThings.AllThings, t => t is Corpse);
            Assert.Contains(map.listerThings.AllThings, t => t.def.defName == "Axolotl_CrystalCorpse_Small");
            Assert.Contains(map.listerThings.AllThings, t => t.def.defName == "Axolotl_CrystalCorpse_Medium");
        }

        /// <summary>
        /// Returns every spawned pawn of the horned shark kind on the map, not only the ones this
        /// cast produced.
        /// </summary>
        private static Pawn[] SummonSharks(Map map, Pawn caster)
        {
            Assert.True(Give(caster, "B_Axolotl_Water_HornedShark").QueueCastingJob(caster, caster));
            return map.mapPawns.AllPawnsSpawned.Where(p => p.kindDef?.defName == "Axolotl_HornedShark").ToArray();
        }

        /// <summary>
        /// Exactly two sharks must appear, belong to the caster's (player) faction and stand within
        /// 1.5 cells of the caster. 1.5 covers the eight neighbouring cells, since a diagonal step
        /// is about 1.41. While the caster stays close, the sharks must have no job after 5 ticks.
        /// The caster is then moved from (3,3) to (27,27), about 33.9 cells away. After 10 more
        /// ticks every shark must be closer than 21 cells, so the sharks must have moved toward the
        /// caster.
        /// </summary>
        [Fact]
        public void SharksSpawnAroundTheCasterOfItsFactionAndFollowAFarHost()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female, 3, 3);
            Pawn[] sharks = SummonSharks(map, caster);

            Assert.Equal(2, sharks.Length);
            Assert.All(sharks, s => Assert.Same(Faction.OfPlayer, s.Faction));
            Assert.All(sharks, s => Assert.True(s.Position.InHorDistOf(caster.Position, 1.5f)));
            TestGame.Ticks(5);
            Assert.All(sharks, s => Assert.Null(s.jobs.curJob));

            caster.DeSpawn();
            GenSpawn.Spawn(caster, new IntVec3(27, 0, 27), map);
            TestGame.Ticks(10);

            Assert.All(sharks, s => Assert.True(s.Position.DistanceTo(caster.Position) < 21f));
        }

        /// <summary>
        /// Once the caster is destroyed, the first shark must neither take a job nor leave its cell
        /// during 10 ticks.
        /// </summary>
        [Fact]
        public void SharksWithoutAHostStayIdle()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female, 3, 3);
            Pawn[] sharks = SummonSharks(map, caster);
            IntVec3 before = sharks[0].Position;

            caster.Destroy();
            TestGame.Ticks(10);

            Assert.Null(sharks[0].jobs.curJob);
            Assert.Equal(before, sharks[0].Position);
        }

        /// <summary>
        /// A killed shark must be destroyed without leaving a corpse. A second shark given a cut of
        /// severity 80 must be destroyed within 60 ticks. For the lifetime check, lifetimeTicks on
        /// the summoned hediff's single comp is lowered to 120. That value lives on the def, so it
        /// is restored in finally. The new sharks must survive 60 ticks and be gone by tick 180.
        /// </summary>
        [Fact]
        public void SharksVanishWhenKilledDownedOrPastTheirLifetime()
        {
            Map map = TestGame.NewGame();
            Pawn caster = TestGame.Colonist(map, Gender.Female, 3, 3);
            Pawn[] sharks = SummonSharks(map, caster);

            sharks[0].Kill(null);
            Assert.True(sharks[0].Destroyed);
            Assert.DoesNotContain(map.listerThings.AllThings, t => t is Corpse);

            sharks[1].health.AddHediff(DefDatabase<HediffDef>.GetNamed("Cut")).Severity = 80f;
            TestGame.Ticks(60);
            Assert.True(sharks[1].Destroyed);

            HediffCompProperties_HornedSharkLifetime props = (HediffCompProperties_HornedSharkLifetime)TestGame.H("Axolotl_HornedShark_Summoned").comps.Single();
            int lifetime = props.lifetimeTicks;
            props.lifetimeTicks = 120;
            try
            {
                Pawn[] more = SummonSharksAgain(map, caster);
                TestGame.Ticks(60);
                Assert.All(more, s => Assert.False(s.Destroyed));
                TestGame.Ticks(120);
                Assert.All(more, s => Assert.True(s.Destroyed));
            }
            finally
            {
                props.lifetimeTicks = lifetime;
            }
        }

        /// <summary>
        /// StartCooldown(0) clears the cooldown left by the first cast so the ability can be cast
        /// again. Single assumes the caster has only this one ability. The returned array holds
        /// only the new sharks because both earlier sharks are already destroyed by the time this
        /// is called.
        /// </summary>
        private static Pawn[] SummonSharksAgain(Map map, Pawn caster)
        {
            caster.abilities.abilities.Single().StartCooldown(0);
            Assert.True(caster.abilities.abilities.Single().QueueCastingJob(caster, caster));
            return map.mapPawns.AllPawnsSpawned.Where(p => p.kindDef?.defName == "Axolotl_HornedShark").ToArray();
        }
    }
}
