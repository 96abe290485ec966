/*
 * Tests for a thyroxine hediff on axolotl colonists, run on a game from TestGame and advanced with
 * TestGame.Ticks. Each test builds a fresh map, then adds hediffs, mood, apparel or weapons, and
 * asserts the resulting severity, visibility, alerts or side effects. Ticking matters because the
 * watcher, the mood drift and the projectiles act only as game ticks run. Shared helpers fetch the
 * hediff, create a colonist that already has it, and fire a needle projectile until it lands.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace Mature_Moelotl.Tests
{
    public class ThyroxineTests
    {
        /// <summary>
        /// Returns null when the pawn has no such hediff, which several tests assert on directly.
        /// </summary>
        private static Hediff Thyroxine(Pawn p) => p.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_ThyroxineAbnormality"));

        /// <summary>
        /// The x parameter sets the column, so tests with more than one pawn can place them apart;
        /// the default is 10.
        /// </summary>
        private static Pawn WithThyroxine(Map map, float severity, int x = 10)
        {
            Pawn pawn = TestGame.Colonist(map, Gender.Female, x);
            pawn.health.AddHediff(TestGame.H("Axolotl_ThyroxineAbnormality")).Severity = severity;
            return pawn;
        }

        [Fact]
        public void WatcherGivesBaselineThyroxineToNormalAxolotlsOnly()
        {
            Map map = TestGame.NewGame();
            Pawn lotl = TestGame.Colonist(map, Gender.Male);
            Pawn rat = StandInGame.SpawnPawn(map, "Rat", new IntVec3(5, 0, 5), null);

            // One tick is enough for the watcher to add the hediff; the rat spawned above gets
            // none.
            TestGame.Ticks(1);

            // Baseline severity lands between 0.001 and 0.0011, below the one percent at which the
            // label test shows the hediff hidden.
            Assert.InRange(Thyroxine(lotl).Severity, 0.001f, 0.0011f);
            Assert.False(Thyroxine(lotl).Visible);
            Assert.Null(Thyroxine(rat));
        }

        [Fact]
        public void TriggerForcesThyroxineToFullAndTransformsThePawn()
        {
            Map map = TestGame.NewGame();
            Pawn pawn = TestGame.Colonist(map, Gender.Female);
            Apparel shirt = (Apparel)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Apparel_Shirt"));
            Apparel hat = (Apparel)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Apparel_Hat"));
            pawn.apparel.Wear(shirt);
            pawn.apparel.Wear(hat);
            // The tick here lets the baseline hediff appear before the rampage starts.
            TestGame.Ticks(1);

            pawn.mindState.mentalStateHandler.TryStartMentalState(DefDatabase<MentalStateDef>.GetNamed("InhumanRampage"));
            TestGame.Ticks(120);

            Assert.True(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackMutation")));
            Assert.Null(Thyroxine(pawn));
            Assert.True(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackMutation_PermanentStopRegeneration")));
            // The hat stays worn, while the shirt is dropped onto the map, so it is spawned.
            Assert.Equal(new[] { hat }, pawn.apparel.WornApparel);
            Assert.True(shirt.Spawned);
            Assert.Single(Find.LetterStack.letters, l => l.StartsWith("NegativeEvent"));
        }

        [Fact]
        public void WatcherKeepsPermanentStopRegenerationInStepWithTheMutation()
        {
            Map map = TestGame.NewGame();
            Pawn pawn = WithThyroxine(map, 0.3f);
            Hediff mutation = pawn.health.AddHediff(TestGame.H("Axolotl_BlackMutation"));
            // With the mutation present, the watcher removes thyroxine and adds the permanent stop
            // within a single tick.
            TestGame.Ticks(1);
            Assert.Null(Thyroxine(pawn));
            Assert.True(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackMutation_PermanentStopRegeneration")));

            pawn.health.RemoveHediff(mutation);
            // Sixty ticks are allowed here, not one, before the stop hediff is removed and
            // thyroxine returns.
            TestGame.Ticks(60);

            Assert.False(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackMutation_PermanentStopRegeneration")));
            Assert.NotNull(Thyroxine(pawn));
        }

        [Theory]
        [InlineData(0.01f, false, 0.5f - 0.00027777778f + 0.00041666668f + 0.00037037037f)]
        [InlineData(0.5f, true, 0.5f - 0.00027777778f)]
        [InlineData(0.9f, true, 0.5f - 0.004f)]
        [InlineData(0.9f, false, 0.5f - 0.00027777778f + 0.00037037037f)]
        public void SeverityDriftsEverySixtyTicksByMoodAndWetThoughts(float mood, bool soakingWet, float expected)
        {
            Map map = TestGame.NewGame();
            Pawn pawn = WithThyroxine(map, 0.5f);
            pawn.needs.mood.CurLevel = mood;
            if (soakingWet)
            {
                // The thought is added straight to the situational cache, so the drift logic sees
                // it without any real weather.
                pawn.needs.mood.thoughts.situational.cachedThoughts.Add(new Thought_Situational { def = DefDatabase<ThoughtDef>.GetNamed("SoakingWet") });
            }

            TestGame.Ticks(60);

            // Precision of 5 decimal places absorbs float rounding in the summed terms.
            Assert.Equal(expected, Thyroxine(pawn).Severity, 5);
        }

        [Fact]
        public void LabelShowsRoundedPercentAndHidesBelowOnePercent()
        {
            Pawn pawn = WithThyroxine(TestGame.NewGame(), 0.456f);
            // 0.456 rounds to 46 in the bracket label.
            Assert.Equal("46%", Thyroxine(pawn).LabelInBrackets);
            Assert.True(Thyroxine(pawn).Visible);

            Thyroxine(pawn).Severity = 0.0099f;
            Assert.False(Thyroxine(pawn).Visible);
        }

        [Fact]
        public void AlertsListTheBandsAndWarningHidesWhileAnyoneIsCritical()
        {
            Map map = TestGame.NewGame();
            // Severity 0.6 falls in the warning band, while 0.5 at column 7 falls in no band, so
            // only the first pawn is listed.
            Pawn warned = WithThyroxine(map, 0.6f, 5);
            Pawn other = WithThyroxine(map, 0.5f, 7);
            Alert warning = Current.Game.alerts.OfType<Alert_ThyroxineAbnormalityWarning>().Single();
            Alert critical = Current.Game.alerts.OfType<Alert_ThyroxineAbnormalityCritical>().Single();

            Assert.Equal(new Thing[] { warned }, warning.GetReport().culprits);
            Assert.False(critical.GetReport().active);
            Assert.Contains(warned.LabelShortCap, warning.GetExplanation().RawText);

            // Raising the other pawn to 0.95 makes the critical alert active and hides the
            // warning, even though the first pawn is still at 0.6.
            Thyroxine(other).Severity = 0.95f;

            Assert.False(warning.GetReport().active);
            Assert.Equal(new Thing[] { other }, critical.GetReport().culprits);
            Assert.Equal(new[] { critical }, Current.Game.ActiveAlerts());
        }

        private static void Shoot(Map map, Pawn victim, Thing gun)
        {
            Projectile needle = (Projectile)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Bullet_Axolotl_IodineNeedle"));
            // The needle spawns five cells south of the victim and is launched with no launcher.
            // The gun argument, which may be null, selects the weapon gain.
            GenSpawn.Spawn(needle, new IntVec3(victim.Position.x, 0, victim.Position.z - 5), map);
            needle.Launch(null, needle.DrawPos, victim, victim, ProjectileHitFlags.IntendedTarget, false, gun);
            // Twenty ticks are allowed for the needle to reach the victim; the assertion below
            // fails if it has not hit and been destroyed by then.
            for (int i = 0; i < 20 && !needle.Destroyed; i++)
            {
                TestGame.Ticks(1);
            }
            Assert.True(needle.Destroyed);
        }

        [Fact]
        public void RangedNeedleAddsTheWeaponGainOrTheDefaultAndClamps()
        {
            Map map = TestGame.NewGame();
            Pawn pawn = WithThyroxine(map, 0.1f);
            Shoot(map, pawn, ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Gun_Axolotl_IodineNeedle")));
            // The weapon's gain takes severity from 0.1 to 0.3. With no gun, the default gain
            // takes it from 0.3 to 0.75, and a second default shot would reach 1.2, which clamps
            // to 1.
            Assert.Equal(0.3f, Thyroxine(pawn).Severity, 3);

            Shoot(map, pawn, null);
            Assert.Equal(0.75f, Thyroxine(pawn).Severity, 3);

            Shoot(map, pawn, null);
            Assert.Equal(1f, Thyroxine(pawn).Severity);
        }

        [Fact]
        public void ShieldBlockedNeedleAndOtherRacesGainNothing()
        {
            Map map = TestGame.NewGame();
            Pawn shielded = WithThyroxine(map, 0.1f);
            shielded.apparel.Wear((Apparel)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Apparel_ShieldBelt")));
            Pawn rat = StandInGame.SpawnPawn(map, "Rat", new IntVec3(20, 0, 20), null);

            Shoot(map, shielded, null);
            Shoot(map, rat, null);

            // The shield belt blocks the needle, so severity stays at 0.1.
            Assert.Equal(0.1f, Thyroxine(shielded).Severity, 3);
            Assert.Null(Thyroxine(rat));
        }

        [Fact]
        public void MeleeNeedleHitAddsTheMeleeGain()
        {
            Map map = TestGame.NewGame();
            Pawn victim = WithThyroxine(map, 0.1f);
            // The attacker is placed at x 11, beside the default column 10 used by WithThyroxine.
            Pawn attacker = StandInGame.SpawnPawn(map, "Rat", new IntVec3(11, 0, 10), TestGame.Raiders);
            attacker.equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("MeleeWeapon_Axolotl_IodineNeedle"));

            Assert.True(attacker.meleeVerbs.TryMeleeAttack(victim));

            // The melee hit raises severity from 0.1 to 0.4, a gain of 0.3.
            Assert.Equal(0.4f, Thyroxine(victim).Severity, 4);
        }

        [Fact]
        public void AcceleratedAgingAddsFactorMinusOneTicksPerTick()
        {
            Map map = TestGame.NewGame();
            Pawn pawn = TestGame.Colonist(map, Gender.Male);
            pawn.health.AddHediff(TestGame.H("Axolotl_AcceleratedAging"));

            TestGame.Ticks(10);

            // Ten ticks must leave exactly 50 biological ticks, which fixes how the colonist's
            // starting age and the hediff's per-tick additions combine.
            Assert.Equal(50, pawn.ageTracker.AgeBiologicalTicks);
        }
    }
}
