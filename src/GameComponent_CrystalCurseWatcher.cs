/*
 * Every 30 game ticks, scans all maps for corpses whose pawn carries the crystal curse at full
 * severity, and replaces each one with crystal remains chosen by body size. The curse def is
 * looked up by name; while it is missing, no scan runs. A matching corpse is destroyed even when
 * no remains def is found, in which case it simply disappears.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Mature_Moelotl
{
    public class GameComponent_CrystalCurseWatcher : GameComponent
    {
        private static HediffDef CrystalCurseDef => DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_CrystalCurse");
        private static ThingDef SmallCorpseDef => DefDatabase<ThingDef>.GetNamedSilentFail("Axolotl_CrystalCorpse_Small");
        private static ThingDef MediumCorpseDef => DefDatabase<ThingDef>.GetNamedSilentFail("Axolotl_CrystalCorpse_Medium");
        private static ThingDef LargeCorpseDef => DefDatabase<ThingDef>.GetNamedSilentFail("Axolotl_CrystalCorpse_Large");

        /// <summary>
        /// RimWorld builds game components through this Game-taking constructor; the component
        /// keeps no state.
        /// </summary>
        public GameComponent_CrystalCurseWatcher(Game game)
        {
        }

        public override void GameComponentTick()
        {
            if (CrystalCurseDef == null || Find.TickManager.TicksGame % 30 != 0)
            {
                return;
            }

            foreach (Map map in Find.Maps)
            {
                ConvertCorpses(map);
            }
        }

        private static void ConvertCorpses(Map map)
        {
            if (map == null)
            {
                return;
            }

            // A copy, because destroying a corpse removes it from the lister's live list.
            List<Thing> corpses = new List<Thing>(map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse));
            for (int i = 0; i < corpses.Count; i++)
            {
                if (!(corpses[i] is Corpse corpse))
                {
                    continue;
                }

                Pawn pawn = corpse.InnerPawn;
                if (pawn == null || pawn.health?.hediffSet == null)
                {
                    continue;
                }

                Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(CrystalCurseDef);
                // A threshold of 0.999 rather than 1 also accepts severities stored a hair below
                // full.
                if (hediff == null || hediff.Severity < 0.999f)
                {
                    continue;
                }

                ThingDef crystalCorpseDef = GetCrystalCorpseDef(pawn.BodySize);
                if (crystalCorpseDef != null)
                {
                    Thing replacement = ThingMaker.MakeThing(crystalCorpseDef);
                    // Near mode puts the remains on the corpse's cell, or beside it when that cell
                    // is blocked.
                    GenPlace.TryPlaceThing(replacement, corpse.Position, map, ThingPlaceMode.Near);
                }

                // Vanish mode removes the corpse without leaving anything behind.
                corpse.Destroy(DestroyMode.Vanish);
            }
        }

        /// <summary>
        /// A body size under 0.8 gives small remains, under 1.6 medium, and anything else large. A
        /// human at 1.0 gets medium, and exactly 0.8 is also medium.
        /// </summary>
        private static ThingDef GetCrystalCorpseDef(float bodySize)
        {
            if (bodySize < 0.8f)
            {
                return SmallCorpseDef;
            }

            if (bodySize < 1.6f)
            {
                return MediumCorpseDef;
            }

            return LargeCorpseDef;
        }
    }
}
