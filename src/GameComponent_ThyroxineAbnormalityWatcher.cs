/*
 * Game component that runs the three Ensure helpers from ThyroxineAbnormalityUtility on every
 * spawned pawn of every map, once per 60 game ticks.
 */
using RimWorld;
using Verse;

namespace Mature_Moelotl;

public class GameComponent_ThyroxineAbnormalityWatcher : GameComponent
{
    /// <summary>
    /// Not saved, so after a load it starts at 0 and the first tick runs a pass at once.
    /// </summary>
    private int nextTick;

    public GameComponent_ThyroxineAbnormalityWatcher(Game game)
    {
    }

    public override void GameComponentTick()
    {
        base.GameComponentTick();
        int currentTick = Find.TickManager.TicksGame;
        if (currentTick < nextTick)
        {
            return;
        }

        nextTick = currentTick + 60;

        var maps = Find.Maps;
        for (int i = 0; i < maps.Count; i++)
        {
            var pawns = maps[i]?.mapPawns?.AllPawnsSpawned;
            if (pawns == null)
            {
                continue;
            }

            for (int p = 0; p < pawns.Count; p++)
            {
                Pawn pawn = pawns[p];
                if (pawn?.health?.hediffSet == null)
                {
                    continue;
                }

                // Baseline runs first. The trigger pass can then raise the level to 1 or, for
                // black mutation, remove it, and the suppression pass then syncs the regen hediff.
                ThyroxineAbnormalityUtility.EnsureBaselineThyroxine(pawn);
                ThyroxineAbnormalityUtility.EnsureThyroxineForImmediateTriggers(pawn);
                ThyroxineAbnormalityUtility.EnsureBlackMutationPermanentRegenSuppression(pawn);
            }
        }
    }
}
