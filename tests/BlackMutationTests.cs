/*
 * Exercises the black mutation hediff end to end on a colonist who already has LotlQi, an optional
 * stance and two normal abilities. Adding the mutation must change the pawn's looks, move LotlQi,
 * take off the stance, and swap in the B_ abilities and the tattoo mote. After that, LotlQi
 * changes, added stances and gained abilities must be steered by patches, and removing the
 * mutation must restore everything. The settings tests cover the per-gender visual mode, its
 * legacy key and the settings window; tests that change the shared BlackMutationMod.Settings put
 * it back in finally blocks.
 */
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace Mature_Moelotl.Tests
{
    public class BlackMutationTests
    {
        private static AbilityDef A(string name) => DefDatabase<AbilityDef>.GetNamed(name);
        /// <summary>
        /// Ability defNames are sorted ordinally so the assertions can compare them against fixed
        /// arrays, whatever order the tracker holds them in.
        /// </summary>
        private static string[] Abilities(Pawn p) => p.abilities.abilities.Select(a => a.def.defName).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();
        /// <summary>
        /// SingleOrDefault returns null when no tattoo mote is on the map and throws if two exist,
        /// so every call also checks that the tattoo is never duplicated.
        /// </summary>
        private static Mote Tattoo(Pawn p) => p.Map.listerThings.AllThings.OfType<Mote>().SingleOrDefault(m => m.def.defName.StartsWith("Mote_Axolotl_BlackMutationTattoo"));

        /// <summary>
        /// Builds the pre-mutation state: LotlQi at the given severity, the stance hediff and its
        /// skill when stance is non-null, and the two normal abilities that later tests expect to
        /// be replaced or restored.
        /// </summary>
        private static Pawn NormalPawn(Map map, Gender gender, float lotlQi, string stance)
        {
            Pawn pawn = TestGame.Colonist(map, gender);
            pawn.health.AddHediff(TestGame.H("Axolotl_LotlQi"));
            TestGame.LotlQi(pawn).Severity = lotlQi;
            if (stance != null)
            {
                pawn.health.AddHediff(TestGame.H("Axolotl_LotlQiChangeStyle_" + stance));
                pawn.abilities.GainAbility(A("Axolotl_" + stance + "_Skill"));
            }
            pawn.abilities.GainAbility(A("Axolotl_SwordAura"));
            pawn.abilities.GainAbility(A("Axolotl_BreakTaillForSurvival"));
            return pawn;
        }

        private static Hediff Mutate(Pawn pawn) => pawn.health.AddHediff(TestGame.H("Axolotl_BlackMutation"));

        [Fact]
        public void MutationOfAFemaleAppliesHerModeMovesLotlQiAndSwapsAbilities()
        {
            // Fire stance at LotlQi 3 is the fullest case, so both Fire black abilities are
            // expected: the Leap and the Punch.
            Pawn pawn = NormalPawn(TestGame.NewGame(), Gender.Female, 3f, "Fire");

            Mutate(pawn);

            Assert.Equal("Female", pawn.story.bodyType.defName);
            Assert.Equal("Axolotl_BlackMutation_HumanHead", pawn.story.headType.defName);
            Assert.Equal("Mop", pawn.story.hairDef.defName);
            Assert.NotEqual(Color.white, pawn.story.HairColor);
            Assert.Equal(Color.white, pawn.story.skinColorOverride);
            Assert.True(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackMutation_Vis_Human")));
            // LotlQi is moved onto the Axolotl_Meridians part but keeps its severity of 3.
            Assert.Equal("Axolotl_Meridians", TestGame.LotlQi(pawn).Part.def.defName);
            Assert.Equal(3f, TestGame.LotlQi(pawn).Severity);
            // The stance hediff is taken off while the pawn is mutated; the removal test shows it
            // coming back.
            Assert.False(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_LotlQiChangeStyle_Fire")));
            Assert.Equal(new[] { "B_Axolotl_BlackDragon_Slash", "B_Axolotl_Black_SkillMove", "B_Axolotl_Fire_Leap", "B_Axolotl_Fire_Punch" }, Abilities(pawn));
            Assert.Equal("Mote_Axolotl_BlackMutationTattoo_Fire", Tattoo(pawn).def.defName);
        }

        [Fact]
        public void MutationOfAMaleGivesTheHulkAxolotlFormAndKeepsHisSkin()
        {
            Pawn pawn = NormalPawn(TestGame.NewGame(), Gender.Male, 1f, null);

            Mutate(pawn);

            Assert.Equal("Hulk", pawn.story.bodyType.defName);
            Assert.Equal("Axolotl_BlackMutation_Set2Head_Male", pawn.story.headType.defName);
            // In the default mode a male keeps his own skin, unlike the white override a female
            // gets.
            Assert.Null(pawn.story.skinColorOverride);
            Assert.True(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackMutation_Vis_AxolotlBody")));
            // With no stance, only the two shared black abilities are given and no tattoo mote is
            // spawned.
            Assert.Equal(new[] { "B_Axolotl_BlackDragon_Slash", "B_Axolotl_Black_SkillMove" }, Abilities(pawn));
            Assert.Null(Tattoo(pawn));
        }

        [Fact]
        public void SalamanderModeShavesTheHair()
        {
            Map map = TestGame.NewGame();
            BlackMutationSettings settings = BlackMutationMod.Settings;
            BlackMutationVisualMode before = settings.femaleBlackMutationVisualMode;
            // Settings is one shared object, so the previous mode is saved above and put back in
            // finally even if an assert fails.
            settings.femaleBlackMutationVisualMode = BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair;
            try
            {
                Pawn pawn = NormalPawn(map, Gender.Female, 1f, null);
                Hediff mutation = Mutate(pawn);
                Assert.Equal("Bald", pawn.story.hairDef.defName);
                Assert.Equal("Axolotl_BlackMutation_SalamanderHead", pawn.story.headType.defName);
                Assert.True(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackMutation_Vis_SalamanderNoHair")));

                // Removing the mutation must give back the Mop hair that was shaved to Bald.
                pawn.health.RemoveHediff(mutation);
                Assert.Equal("Mop", pawn.story.hairDef.defName);
            }
            finally
            {
                settings.femaleBlackMutationVisualMode = before;
            }
        }

        [Fact]
        public void TattooFollowsLotlQiAndIsRebuiltEverySixtyTicks()
        {
            Pawn pawn = NormalPawn(TestGame.NewGame(), Gender.Female, 3f, "Water");
            Mutate(pawn);
            Assert.Equal("Mote_Axolotl_BlackMutationTattoo_Water", Tattoo(pawn).def.defName);

            // Once the mote is destroyed, 60 ticks must be enough for it to be spawned again.
            Tattoo(pawn).Destroy();
            TestGame.Ticks(60);
            Assert.NotNull(Tattoo(pawn));

            // Dropping LotlQi to 2.9, just under the 3 set above, must remove the tattoo without
            // any tick passing.
            TestGame.LotlQi(pawn).Severity = 2.9f;
            Assert.Null(Tattoo(pawn));
        }

        [Fact]
        public void LotlQiChangesReachTheStateThroughTheSeverityPatch()
        {
            Pawn pawn = NormalPawn(TestGame.NewGame(), Gender.Female, 3f, "Fire");
            Mutate(pawn);

            // Trace of the thresholds: at 2 the Fire Leap stays and the Punch goes, and at 1.99
            // the Leap goes too, so the Leap needs at least 2 and the Punch more than 2.
            TestGame.LotlQi(pawn).Severity = 2f;
            Assert.Contains("B_Axolotl_Fire_Leap", Abilities(pawn));
            Assert.DoesNotContain("B_Axolotl_Fire_Punch", Abilities(pawn));

            TestGame.LotlQi(pawn).Severity = 1.99f;
            Assert.DoesNotContain("B_Axolotl_Fire_Leap", Abilities(pawn));

            // A severity of 4.5 is clamped to 3, and the Punch comes back at that value.
            TestGame.LotlQi(pawn).Severity = 4.5f;
            Assert.Equal(3f, TestGame.LotlQi(pawn).Severity);
            Assert.Contains("B_Axolotl_Fire_Punch", Abilities(pawn));
        }

        [Fact]
        public void AddedStanceIsTakenOffAndSwitchesTheBlackAbilities()
        {
            Pawn pawn = NormalPawn(TestGame.NewGame(), Gender.Female, 3f, "Fire");
            Mutate(pawn);

            // The added Water stance hediff is removed again at once, yet it still switches the
            // black abilities and the tattoo from Fire to Water.
            pawn.health.AddHediff(TestGame.H("Axolotl_LotlQiChangeStyle_Water"));

            Assert.False(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_LotlQiChangeStyle_Water")));
            Assert.Equal(new[] { "B_Axolotl_BlackDragon_Slash", "B_Axolotl_Black_SkillMove", "B_Axolotl_Water_HornedShark", "B_Axolotl_Water_Leap" }, Abilities(pawn));
            Assert.Equal("Mote_Axolotl_BlackMutationTattoo_Water", Tattoo(pawn).def.defName);
        }

        [Fact]
        public void GainedNormalStanceAbilityIsRemovedThroughTheGainPatch()
        {
            Pawn pawn = NormalPawn(TestGame.NewGame(), Gender.Female, 3f, "Fire");
            Mutate(pawn);

            // The GainAbility patch undoes this gain, so the normal stance ability never shows in
            // the list.
            pawn.abilities.GainAbility(A("Axolotl_Thunder_SuperSkill"));

            Assert.DoesNotContain("Axolotl_Thunder_SuperSkill", Abilities(pawn));
        }

        [Fact]
        public void RemovingTheMutationRestoresLooksStanceAndNormalAbilities()
        {
            Pawn pawn = NormalPawn(TestGame.NewGame(), Gender.Female, 3f, "Fire");
            Hediff mutation = Mutate(pawn);

            // Removal restores body, head, hair colour and skin, puts back the Fire stance at the
            // LotlQi severity of 3, and returns the normal abilities, including
            // Axolotl_SwordAura_Fire, which NormalPawn never granted directly.
            pawn.health.RemoveHediff(mutation);

            Assert.Equal("Female", pawn.story.bodyType.defName);
            Assert.Equal("Female_AverageNormal", pawn.story.headType.defName);
            Assert.Equal(Color.white, pawn.story.HairColor);
            Assert.Null(pawn.story.skinColorOverride);
            Assert.False(pawn.health.hediffSet.HasHediff(TestGame.H("Axolotl_BlackMutation_Vis_Human")));
            Assert.Equal(3f, pawn.health.hediffSet.GetFirstHediffOfDef(TestGame.H("Axolotl_LotlQiChangeStyle_Fire")).Severity);
            Assert.Equal(new[] { "Axolotl_BreakTaillForSurvival", "Axolotl_Fire_Skill", "Axolotl_SwordAura", "Axolotl_SwordAura_Fire" }, Abilities(pawn));
            Assert.Null(Tattoo(pawn));
        }

        [Fact]
        public void RemovalWithoutRecordedStanceRestoresNoStance()
        {
            // A male with no stance, so no stance is recorded and removal must not add one.
            Pawn pawn = NormalPawn(TestGame.NewGame(), Gender.Male, 3f, null);
            Hediff mutation = Mutate(pawn);
            // Even at LotlQi 3, no Leap or Punch is given without a stance.
            Assert.DoesNotContain(Abilities(pawn), n => n.EndsWith("_Leap") || n == "B_Axolotl_Fire_Punch");

            pawn.health.RemoveHediff(mutation);

            Assert.DoesNotContain(pawn.health.hediffSet.hediffs, h => h.def.defName.StartsWith("Axolotl_LotlQiChangeStyle"));
            Assert.Equal(new[] { "Axolotl_BreakTaillForSurvival", "Axolotl_SwordAura" }, Abilities(pawn));
        }

        [Fact]
        public void CompStateSurvivesSaveAndLoad()
        {
            Pawn pawn = NormalPawn(TestGame.NewGame(), Gender.Female, 3f, "Rock");
            Hediff mutation = Mutate(pawn);
            // The saved XML must name the recorded stance, and reloading it must save back to the
            // same text.
            string saved = Scribe.SaveToXml(mutation);

            Hediff loaded = Scribe.LoadNew<Hediff>(saved);

            Assert.Contains("<activatedStyleHediffDef>Axolotl_LotlQiChangeStyle_Rock</activatedStyleHediffDef>", saved);
            Assert.Equal(saved, Scribe.SaveToXml(loaded));
        }

        [Fact]
        public void SettingsSaveAndTheLegacyKeyMovesToBothGenders()
        {
            TestGame.NewGame();
            BlackMutationSettings legacy = new BlackMutationSettings();
            // The old single blackMutationVisualMode key must set both the female and the male
            // mode when loaded.
            Scribe.LoadInto("<SettingsBlock><blackMutationVisualMode>SalamanderHeadSalamanderBodyNoHair</blackMutationVisualMode></SettingsBlock>", legacy);
            Assert.Equal(BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair, legacy.femaleBlackMutationVisualMode);
            Assert.Equal(BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair, legacy.maleBlackMutationVisualMode);

            BlackMutationSettings copy = new BlackMutationSettings();
            // Saving writes only the per-gender keys, so a second round trip keeps the male value
            // and drops the legacy key.
            Scribe.LoadInto(Scribe.SaveToXml(legacy), copy);
            Assert.Equal(BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair, copy.maleBlackMutationVisualMode);
            Assert.DoesNotContain("<blackMutationVisualMode>", Scribe.SaveToXml(copy));
        }

        [Fact]
        public void SettingsWindowDrawsBothGroupsAndAClickChangesAndWritesTheSetting()
        {
            TestGame.NewGame();
            Mod mod = StandInGame.Mods.Single();
            BlackMutationSettings settings = BlackMutationMod.Settings;
            BlackMutationVisualMode before = settings.maleBlackMutationVisualMode;
            Assert.Equal("黑螈外观", mod.SettingsCategory());
            try
            {
                Widgets.Drawn.Clear();
                // The click is registered before drawing, and drawing the window is what applies
                // it to the settings.
                Widgets.Click("漆黑大鲵", 1);
                mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 400f));

                // Six drawn entries starting with "(" and the male group label must both appear.
                Assert.Equal(6, Widgets.Drawn.Count(d => d.StartsWith("(")));
                Assert.Contains("男性 认知滤镜", Widgets.Drawn);
                // Only the male mode changes; the female mode keeps HumanHeadHumanBody.
                Assert.Equal(BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair, settings.maleBlackMutationVisualMode);
                Assert.Equal(BlackMutationVisualMode.HumanHeadHumanBody, settings.femaleBlackMutationVisualMode);
                // The click also writes the settings: the config folder holds exactly one file,
                // and it contains the new male value.
                string file = Directory.GetFiles(StandInGame.ConfigFolder).Single();
                Assert.Contains("<maleBlackMutationVisualMode>SalamanderHeadSalamanderBodyNoHair</maleBlackMutationVisualMode>", File.ReadAllText(file));
            }
            finally
            {
                // Restores the shared setting and writes it again so the config file matches it.
                settings.maleBlackMutationVisualMode = before;
                settings.Write();
            }
        }
    }
}
