/*
 * Hediff comp that gives a summoned pawn a fixed lifetime and remembers its host by thing ID. At
 * each per-pawn check interval, the pawn vanishes if it is dead, downed, or has lived
 * lifetimeTicks (72000 by default) since the hediff was made. The spawn tick, host ID and
 * destroyed flag are saved with the game.
 */
using System.Linq;
using Verse;

namespace Mature_Moelotl;

public class HediffCompProperties_HornedSharkLifetime : HediffCompProperties
{
    public int lifetimeTicks = 72000;
    public int checkInterval = 60;
    public string lifeStateHediffDefName = "Axolotl_HornedShark_Summoned";

    public HediffCompProperties_HornedSharkLifetime()
    {
        compClass = typeof(HediffComp_HornedSharkLifetime);
    }
}

public class HediffComp_HornedSharkLifetime : HediffComp
{
    private int spawnTick = -1;
    private bool destroyed;
    private int hostThingId = -1;

    private HediffCompProperties_HornedSharkLifetime Props => (HediffCompProperties_HornedSharkLifetime)props;

    /// <summary>
    /// Finds the host among spawned pawns on the summoned pawn's own map. It returns null if no
    /// host was registered or the host is not spawned there.
    /// </summary>
    public Pawn HostPawn
    {
        get
        {
            Pawn pawn = parent?.pawn;
            if (pawn?.MapHeld == null || hostThingId < 0)
            {
                return null;
            }

            return pawn.MapHeld.mapPawns?.AllPawnsSpawned?.FirstOrDefault(candidate => candidate != null && candidate.thingIDNumber == hostThingId);
        }
    }

    public void RegisterHost(Pawn host)
    {
        hostThingId = host != null ? host.thingIDNumber : -1;
    }

    public override void CompPostMake()
    {
        base.CompPostMake();
        // Falls back to 0 when no tick manager exists yet.
        spawnTick = Find.TickManager?.TicksGame ?? 0;
    }

    public override void CompExposeData()
    {
        base.CompExposeData();
        Scribe_Values.Look(ref spawnTick, "spawnTick", -1);
        Scribe_Values.Look(ref destroyed, "destroyed", false);
        Scribe_Values.Look(ref hostThingId, "hostThingId", -1);
    }

    public override void CompPostTick(ref float severityAdjustment)
    {
        base.CompPostTick(ref severityAdjustment);

        Pawn pawn = parent?.pawn;
        if (destroyed || pawn == null || pawn.Destroyed || pawn.MapHeld == null)
        {
            return;
        }

        // IsHashIntervalTick offsets each pawn by its hash, so checks are spread out at about one
        // per interval per pawn.
        if (!pawn.IsHashIntervalTick(Props.checkInterval))
        {
            return;
        }

        // Example: with spawnTick 1000 and a lifetime of 72000, the pawn vanishes at the first
        // check at or after tick 73000.
        if (pawn.Dead
            || pawn.Downed
            || Find.TickManager == null
            || Find.TickManager.TicksGame - spawnTick >= Props.lifetimeTicks)
        {
            DestroyPawn(pawn);
        }
    }

    private void DestroyPawn(Pawn pawn)
    {
        if (destroyed || pawn == null || pawn.Destroyed)
        {
            return;
        }

        // Set before Destroy so later ticks do not try to destroy the pawn again.
        destroyed = true;
        pawn.Destroy(DestroyMode.Vanish);
    }
}
