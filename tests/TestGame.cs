/*
 * Gives every test class a fresh seeded game, plus helpers to spawn pawns, look up hediffs and
 * advance ticks. Tests run one at a time because the game, the settings and the log are shared
 * static state.
 */
using System;
using System.IO;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mature_Moelotl.Tests
{
    /// <summary>Starts the stand-in game once through its start call, and a fresh game with one map per test.</summary>
    internal static class TestGame
    {
        public static Map NewGame()
        {
            Log.Entries.Clear();
            if (StandInGame.ModRoot == null)
            {
                // A new folder per run keeps settings files from earlier runs out of the
                // single-file check in the settings window test.
                StandInGame.ConfigFolder = Path.Combine(Path.GetTempPath(), "Mature_Moelotl.Tests", Guid.NewGuid().ToString("N"));
                StandInGame.Start();
            }
            // Seed 1 gives each test the same random results.
            Rand.Seed = 1;
            return StandInGame.NewGame(30);
        }

        public static Pawn Colonist(Map map, Gender gender, int x = 10, int z = 10) =>
            StandInGame.SpawnPawn(map, "Axolotl_Colonist", new IntVec3(x, 0, z), Faction.OfPlayer, gender, gender + "Lotl");

        /// <summary>
        /// One static faction is shared by all hostiles in every game.
        /// </summary>
        public static readonly Faction Raiders = new Faction { name = "Raiders" };

        /// <summary>
        /// Each hostile's name includes its spawn cell, so two hostiles in one test get different
        /// names.
        /// </summary>
        public static Pawn Hostile(Map map, int x, int z, string kind = "Axolotl_Colonist") =>
            StandInGame.SpawnPawn(map, kind, new IntVec3(x, 0, z), Raiders, Gender.Male, "Raider" + x + "_" + z);

        public static HediffDef H(string name) => DefDatabase<HediffDef>.GetNamed(name);

        public static Hediff LotlQi(Pawn p) => p.health.hediffSet.GetFirstHediffOfDef(H("Axolotl_LotlQi"));

        public static float Injuries(Pawn p) => p.health.hediffSet.InjurySeverity;

        public static void Ticks(int count) => Find.TickManager.DoTicks(count);
    }
}
