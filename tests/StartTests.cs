/*
 * Starts a game and checks through Harmony that the mod patched each expected method, AddHediff
 * twice, that its settings mod is the only registered mod, and that no error was logged.
 */
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace Mature_Moelotl.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAppliesEveryHarmonyPatchOfTheMod()
        {
            TestGame.NewGame();

            // Patched methods are named by declaring type and method name only, so overloads share
            // one name.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("Hediff.set_Severity", patched);
            Assert.Equal(2, patched.Count(m => m == "Pawn_HealthTracker.AddHediff"));
            Assert.Contains("Pawn_HealthTracker.RemoveHediff", patched);
            Assert.Contains("Pawn_AbilityTracker.GainAbility", patched);
            Assert.Contains("Thing.TakeDamage", patched);
            Assert.Contains("Selector.Select", patched);
            Assert.Contains("Pawn_MeleeVerbs.TryMeleeAttack", patched);
            Assert.Contains("Pawn.Kill", patched);
            Assert.IsType<BlackMutationMod>(StandInGame.Mods.Single());
            Assert.DoesNotContain(Log.Entries, e => e.StartsWith("Error"));
        }
    }
}
