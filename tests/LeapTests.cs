/*
 * Casts the black leap abilities from a colonist with LotlQi and advances ticks to check cost,
 * cooldown, landing, and the extra effect each stance's leap adds on the way or at the target.
 * Thunder pulls and locks, Fire explodes, Water swallows and digests a target held by a hediff
 * comp, Flower cuts along its path and Rock fires relaying chains. The heaven lock and the two
 * debug loggers are also tested on their own. Each test starts a new seeded game, so positions and
 * random results repeat from run to run.
 */
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace Mature_Moelotl.Tests
{
    public class LeapTests
    {

        /// <summary>
        /// Gives a male colonist at (5,10) LotlQi and exactly one ability, so Single() returns that
        /// ability; adding any other ability here would make Single() throw.
        /// </summary>
        private static Ability Caster(Map map, string abilityDefName, float lotlQi, out Pawn caster)
        {
            caster = TestGame.Colonist(map, Gender.Male, 5, 10);
            caster.health.AddHediff(TestGame.H("Axolotl_LotlQi"));
            TestGame.LotlQi(caster).Severity = lotlQi;
            caster.abilities.GainAbility(DefDatabase<AbilityDef>.GetNamed(abilityDefName));
            return caster.abilities.abilities.Single();
        }


        [Fact]
        public void CostRefusesBelowItAndIsPaidByTheCast()
        {
            Map map = TestGame.NewGame();
            Ability ability = Caster(map, "B_Axolotl_Black_SkillMove", 0.2f, out Pawn caster);
            IntVec3 target = new IntVec3(12, 0, 10);

            // At 0.2 LotlQi the cast is refused with a message and nothing is paid; at 0.25 the
            // cast goes through and leaves 0, so the move leap costs 0.25.
            Assert.False(ability.QueueCastingJob(target, target));
            Assert.Contains("RejectInput: LotlQi is insufficient.", Messages.Shown);
            Assert.Equal(0.2f, TestGame.LotlQi(caster).Severity);

            TestGame.LotlQi(caster).Severity = 0.25f;
            Assert.True(ability.QueueCastingJob(target, target));
            Assert.Equal(0f, TestGame.LotlQi(caster).Severity);
        }

        [Fact]
        public void MoveLeapPaysStartsCooldownAndLands()
        {
            Map map = TestGame.NewGame();
            Ability ability = Caster(map, "B_Axolotl_Black_SkillMove", 1f, out Pawn caster);
            IntVec3 target = new IntVec3(15, 0, 10);

            // Starting from 1, the cast leaves 0.75 and starts a 300-tick cooldown; the caster is
            // despawned while flying.
            Assert.True(ability.QueueCastingJob(target, target));
            Assert.Equal(0.75f, TestGame.LotlQi(caster).Severity, 4);
            Assert.Equal(300, ability.CooldownTicksRemaining);
            Assert.False(caster.Spawned);

            // After 30 ticks the caster stands on the target, and the running cooldown refuses a
            // second cast.
            TestGame.Ticks(30);
            Assert.Equal(target, caster.Position);
            Assert.False(ability.QueueCastingJob(caster.Position + new IntVec3(1, 0, 0), caster.Position));
        }

        [Fact]
        public void ThunderLeapPullsPawnsOneCellAndLocksMovedHostiles()
        {
            Map map = TestGame.NewGame();
            Ability ability = Caster(map, "B_Axolotl_Thunder_Leap", 1f, out Pawn caster);
            // The caster flies from (5,10) to (15,10); far starts three cells from the landing,
            // adjacent one cell away, and the friend three cells north.
            IntVec3 landing = new IntVec3(15, 0, 10);
            Pawn far = TestGame.Hostile(map, 18, 10);
            Pawn adjacent = TestGame.Hostile(map, 16, 10);
            Pawn friend = TestGame.Colonist(map, Gender.Female, 15, 13);

            Assert.True(ability.QueueCastingJob(landing, landing));
            TestGame.Ticks(30);

            Assert.Equal(landing, caster.Position);
            // The Thunder leap costs 0.5, so 1 becomes 0.5.
            Assert.Equal(0.5f, TestGame.LotlQi(caster).Severity, 4);
            // Pawns are pulled one cell toward the landing: far moves from (18,10) to (17,10) and
            // is locked, adjacent is already next to it and neither moves nor is locked, and the
            // friend moves from (15,13) to (15,12) but is not locked.
            Assert.Equal(new IntVec3(17, 0, 10), far.Position);
            Assert.True(far.health.hediffSet.HasHediff(TestGame.H("Axolotl_MagneticHeavenLock")));
            Assert.Equal(new IntVec3(16, 0, 10), adjacent.Position);
            Assert.False(adjacent.health.hediffSet.HasHediff(TestGame.H("Axolotl_MagneticHeavenLock")));
            Assert.Equal(new IntVec3(15, 0, 12), friend.Position);
            Assert.False(friend.health.hediffSet.HasHediff(TestGame.H("Axolotl_MagneticHeavenLock")));
        }

        [Fact]
        public void HeavenLockOverloadsOncePerWindowAndShowsItsMote()
        {
            Map map = TestGame.NewGame();
            // The locked hostile is the damage source, and the victim is a colonist well away from
            // it.
            Pawn locked = TestGame.Hostile(map, 10, 10);
            Pawn victim = TestGame.Colonist(map, Gender.Female, 20, 20);
            locked.health.AddHediff(TestGame.H("Axolotl_MagneticHeavenLock"));

            // Within 60 ticks the lock's mote must be on the map.
            TestGame.Ticks(60);
            Assert.Contains(map.listerThings.AllThings, t => t.def.defName == "Mote_MagneticHeavenLock");

            // The first 30-point hit triggers nothing; the second brings the total to 60 and
            // overloads with a stun, the stun hediff and one lightning strike on the locked pawn's
            // cell; a further 60-point hit adds no second strike.
            victim.TakeDamage(new DamageInfo(DamageDefOf.Cut, 30f, 0f, -1f, locked));
            TestGame.Ticks(1);
            Assert.Empty(map.weatherManager.eventHandler.LiveEvents);

            victim.TakeDamage(new DamageInfo(DamageDefOf.Cut, 30f, 0f, -1f, locked));
            TestGame.Ticks(1);
            Assert.True(locked.stances.stunner.Stunned);
            Assert.True(locked.health.hediffSet.HasHediff(TestGame.H("Axolotl_MagneticHeavenLockStun")));
            WeatherEvent_LightningStrike strike = (WeatherEvent_LightningStrike)map.weatherManager.eventHandler.LiveEvents.Single();
            Assert.Equal(locked.Position, strike.strikeLoc);

            victim.TakeDamage(new DamageInfo(DamageDefOf.Cut, 60f, 0f, -1f, locked));
            TestGame.Ticks(1);
            Assert.Single(map.weatherManager.eventHandler.LiveEvents);
        }

        [Fact]
        public void FireLeapBlastsMidFlightAndOnLandingSparingItsFaction()
        {
            Map map = TestGame.NewGame();
            // The caster flies from (5,10) to (20,10); the friend lands two cells from the landing
            // and the enemy one cell from it.
            Ability ability = Caster(map, "B_Axolotl_Fire_Leap", 1f, out Pawn caster);
            Pawn friend = TestGame.Colonist(map, Gender.Female, 20, 12);
            Pawn enemy = TestGame.Hostile(map, 21, 10);
            IntVec3 landing = new IntVec3(20, 0, 10);

            Assert.True(ability.QueueCastingJob(landing, landing));
            TestGame.Ticks(40);

            // Two Bomb explosions, one in flight and one on landing, kill the enemy while the
            // friend and the caster, both of the player faction, take no injury.
            Assert.Equal(2, map.effecterLog.Count(e => e.StartsWith("Explosion:Bomb")));
            Assert.True(enemy.Dead);
            Assert.Equal(0f, TestGame.Injuries(friend));
            Assert.Equal(0f, TestGame.Injuries(caster));
        }

        /// <summary>
        /// Casts the Water leap with LotlQi 2 at a rat at (12,10) and runs 30 ticks, after which
        /// the rat must be swallowed and despawned.
        /// </summary>
        private static Pawn SwallowRat(Map map, out Pawn caster, out Ability ability)
        {
            ability = Caster(map, "B_Axolotl_Water_Leap", 2f, out caster);
            Pawn rat = TestGame.Hostile(map, 12, 10, "Rat");
            Assert.True(ability.QueueCastingJob(rat, rat));
            TestGame.Ticks(30);
            Assert.False(rat.Spawned);
            return rat;
        }

        [Fact]
        public void WaterLeapSwallowsDigestsAndReleasesAtTimeOut()
        {
            Map map = TestGame.NewGame();
            Pawn rat = SwallowRat(map, out Pawn caster, out Ability ability);
            Assert.Equal(new IntVec3(12, 0, 10), caster.Position);
            Assert.True(caster.health.hediffSet.HasHediff(TestGame.H("Axolotl_WaterDigestState")));
            // The swallowed rat is held, so PositionHeld reports the caster's cell.
            Assert.Equal(caster.Position, rat.PositionHeld);

            // Clearing the cooldown makes sure the refused second cast is refused because of the
            // ongoing digestion.
            ability.StartCooldown(0);
            Pawn second = TestGame.Hostile(map, 14, 10, "Rat");
            Assert.False(ability.QueueCastingJob(second, second));

            // After 600 ticks digestion ends: the rat is dead, its corpse is spawned, the digest
            // state is gone and digestive damage remains on the caster.
            TestGame.Ticks(600);

            Assert.True(rat.Dead);
            Assert.True(rat.Corpse.Spawned);
            Assert.False(caster.health.hediffSet.HasHediff(TestGame.H("Axolotl_WaterDigestState")));
            Assert.True(caster.health.hediffSet.HasHediff(TestGame.H("Axolotl_DigestiveSystemDamage")));
        }

        [Fact]
        public void WaterLeapRefusesTargetsOverTheBodySizeLimit()
        {
            Map map = TestGame.NewGame();
            Ability ability = Caster(map, "B_Axolotl_Water_Leap", 2f, out Pawn caster);
            Pawn big = TestGame.Hostile(map, 12, 10);
            // baseBodySize lives on the race def shared by every pawn of that kind, so it is set
            // back in finally to keep other tests unaffected.
            big.def.race.baseBodySize = 3.5f;
            try
            {
                // A target of size 3.5 is refused, and LotlQi stays at 2, so nothing is paid.
                Assert.False(ability.QueueCastingJob(big, big));
                Assert.Equal(2f, TestGame.LotlQi(caster).Severity);
            }
            finally
            {
                big.def.race.baseBodySize = 1f;
            }
        }

        [Fact]
        public void SpitRequestAndOwnerDamageReleaseAliveHurtAndStunned()
        {
            Map map = TestGame.NewGame();
            Pawn rat = SwallowRat(map, out Pawn caster, out _);
            // A forced spit releases the rat on the next tick, stunned and with an injury severity
            // between 5 and 6.
            caster.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_WaterDigestState")).TryGetComp<HediffComp_WaterDigestState>().RequestForceSpit();
            TestGame.Ticks(1);
            Assert.True(rat.Spawned);
            Assert.True(rat.stances.stunner.Stunned);
            Assert.InRange(TestGame.Injuries(rat), 5f, 6f);

            Map map2 = TestGame.NewGame();
            Pawn rat2 = SwallowRat(map2, out Pawn caster2, out _);
            // A 16-point cut on the caster also releases the rat and ends the digest state.
            caster2.TakeDamage(new DamageInfo(DamageDefOf.Cut, 16f));
            TestGame.Ticks(1);
            Assert.True(rat2.Spawned);
            Assert.False(caster2.health.hediffSet.HasHediff(TestGame.H("Axolotl_WaterDigestState")));
        }

        [Fact]
        public void TargetDeathAndOwnerDownedEndTheDigestion()
        {
            Map map = TestGame.NewGame();
            Pawn rat = SwallowRat(map, out Pawn caster, out _);
            // Killing the held rat ends digestion and spawns its corpse on the caster's cell.
            rat.Kill(null);
            TestGame.Ticks(1);
            Assert.True(rat.Corpse.Spawned);
            Assert.Equal(caster.Position, rat.Corpse.Position);

            Map map2 = TestGame.NewGame();
            Pawn rat2 = SwallowRat(map2, out Pawn caster2, out _);
            // A Cut of severity 70 downs the caster, and the next tick releases the rat.
            caster2.health.AddHediff(DefDatabase<HediffDef>.GetNamed("Cut")).Severity = 70f;
            Assert.True(caster2.Downed);
            TestGame.Ticks(1);
            Assert.True(rat2.Spawned);
        }

        [Fact]
        public void OwnerLeavingTheMapKeepsThePawnHeldUntilItIsOnAMapAgain()
        {
            Map map = TestGame.NewGame();
            Pawn rat = SwallowRat(map, out Pawn caster, out _);
            HediffComp_WaterDigestState digest = caster.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_WaterDigestState")).TryGetComp<HediffComp_WaterDigestState>();
            // The caster leaves the map for the world pawns, and the rat must stay held by the
            // same comp while no map is available.
            caster.DeSpawn();
            Current.Game.worldPawns.Add(caster);

            TestGame.Ticks(1);

            Assert.Same(digest, rat.holdingOwner);
            Current.Game.worldPawns.Remove(caster);
            // Back on a map at (20,20), a spit drops the rat on the caster's new cell and removes
            // the digest state.
            GenSpawn.Spawn(caster, new IntVec3(20, 0, 20), map);
            digest.RequestForceSpit();
            TestGame.Ticks(1);
            Assert.Equal(caster.Position, rat.Position);
            Assert.False(caster.health.hediffSet.HasHediff(TestGame.H("Axolotl_WaterDigestState")));
        }

        [Fact]
        public void FlowerLeapCutsEveryPawnOnTheLineOnce()
        {
            Map map = TestGame.NewGame();
            Ability ability = Caster(map, "B_Axolotl_Flower_Leap", 1f, out Pawn caster);
            // The caster flies from (5,10) to (15,10); onLine at (9,10) is on that path and
            // offLine at (9,12) is not.
            Pawn onLine = TestGame.Hostile(map, 9, 10);
            Pawn offLine = TestGame.Hostile(map, 9, 12);
            IntVec3 landing = new IntVec3(15, 0, 10);

            Assert.True(ability.QueueCastingJob(landing, landing));
            TestGame.Ticks(30);

            Assert.Equal(landing, caster.Position);
            // A total injury of 20 on the path pawn marks a single cut, while the off-line pawn
            // and the caster stay unhurt.
            Assert.Equal(20f, TestGame.Injuries(onLine));
            Assert.Equal(0f, TestGame.Injuries(offLine));
            Assert.Equal(0f, TestGame.Injuries(caster));
        }

        [Fact]
        public void RockLeapLaunchesThreeChainsThatRelayAndExplode()
        {
            Map map = TestGame.NewGame();
            Ability ability = Caster(map, "B_Axolotl_Rock_Leap", 1f, out Pawn caster);
            IntVec3 landing = new IntVec3(15, 0, 15);

            Assert.True(ability.QueueCastingJob(landing, landing));
            // Ticks until the caster is spawned again, so the opening chains are counted right
            // after landing.
            while (!caster.Spawned)
            {
                TestGame.Ticks(1);
            }
            Assert.Equal(3, map.listerThings.AllThings.Count(t => t.def.defName == "Bullet_Axolotl_RockChain_Opening"));

            // After 120 more ticks, 9 Bomb explosions in all and no remaining projectile show that
            // the three chains relayed and ended.
            TestGame.Ticks(120);
            Assert.Equal(9, map.effecterLog.Count(e => e.StartsWith("Explosion:Bomb")));
            Assert.DoesNotContain(map.listerThings.AllThings, t => t is Projectile);

            Map map2 = TestGame.NewGame();
            Ability shortLeap = Caster(map2, "B_Axolotl_Rock_Leap", 1f, out Pawn caster2);
            // A short leap to (6,10) aims the three chains at (9,10), (8,12) and (8,8): one three
            // cells ahead, and two cells ahead with two cells to each side.
            Assert.True(shortLeap.QueueCastingJob(new IntVec3(6, 0, 10), new IntVec3(6, 0, 10)));
            while (!caster2.Spawned)
            {
                TestGame.Ticks(1);
            }
            IntVec3[] lanes = { new IntVec3(9, 0, 10), new IntVec3(8, 0, 12), new IntVec3(8, 0, 8) };
            Assert.Equal(lanes, map2.listerThings.AllThings.OfType<Projectile>().Select(p => p.intendedTarget.Cell));
        }

        [Fact]
        public void DebugLogsOnlyWhileEnabled()
        {
            TestGame.NewGame();
            // Each debug type's static Enabled field is switched by reflection around two Log
            // calls and then restored, and only the call made while enabled may reach the log,
            // with that type's prefix.
            foreach (string typeName in new[] { "Mature_Moelotl.JumpEnergyDebug", "Mature_Moelotl.RockChainDebug" })
            {
                var enabled = AccessTools.Field(AccessTools.TypeByName(typeName), "Enabled");
                var log = AccessTools.Method(AccessTools.TypeByName(typeName), "Log");
                object before = enabled.GetValue(null);
                enabled.SetValue(null, false);
                log.Invoke(null, new object[] { "off" });
                enabled.SetValue(null, true);
                log.Invoke(null, new object[] { "on" });
                enabled.SetValue(null, before);
            }

            Assert.Equal(new[] { "Message: [Mature_Moelotl][JumpEnergy] on", "Message: [Mature_Moelotl][RockChain] on" }, Log.Entries);
        }
    }
}
