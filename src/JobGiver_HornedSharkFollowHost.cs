/*
 * Think-node job giver that keeps a summoned pawn near its host. If the host is on the same map
 * and at least minFollowDistance away, the pawn is sent to a random walkable cell near the host.
 * Otherwise it returns null and lets other nodes act.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Mature_Moelotl;

public class JobGiver_HornedSharkFollowHost : ThinkNode_JobGiver
{
    public float minFollowDistance = 20f;
    public float stopFollowDistance = 5f;
    public int expiryInterval = 180;

    protected override Job TryGiveJob(Pawn pawn)
    {
        if (pawn == null || !pawn.Spawned || pawn.Dead || pawn.Downed)
        {
            return null;
        }

        HediffDef lifeStateDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_HornedShark_Summoned");
        Hediff hediff = lifeStateDef != null ? pawn.health?.hediffSet?.GetFirstHediffOfDef(lifeStateDef) : null;
        HediffComp_HornedSharkLifetime comp = hediff != null ? hediff.TryGetComp<HediffComp_HornedSharkLifetime>() : null;
        Pawn host = comp?.HostPawn;
        if (host == null || !host.Spawned || host.Dead || host.MapHeld != pawn.MapHeld)
        {
            return null;
        }

        // Example: at 19.9 cells no job is given; at 20 the pawn follows.
        if (pawn.Position.DistanceTo(host.Position) < minFollowDistance)
        {
            return null;
        }

        // The search radius is stopFollowDistance rounded, with a minimum of 1, so the default
        // gives 5 cells.
        IntVec3 targetCell = CellFinder.RandomClosewalkCellNear(host.PositionHeld, host.MapHeld, Mathf.Max(1, Mathf.RoundToInt(stopFollowDistance)));
        if (!targetCell.IsValid || !targetCell.InBounds(host.MapHeld) || !targetCell.Walkable(host.MapHeld))
        {
            targetCell = host.PositionHeld;
        }

        Job job = JobMaker.MakeJob(JobDefOf.Goto, targetCell);
        job.expiryInterval = expiryInterval;
        // After expiryInterval ticks the job ends with an override check, so the pawn re-plans
        // toward the host's new position.
        job.checkOverrideOnExpire = true;
        job.collideWithPawns = true;
        job.locomotionUrgency = LocomotionUrgency.Jog;
        return job;
    }
}
