/*
 * Ability effect that generates a set number of summoned pawns and spawns them around the caster.
 * Each pawn takes the caster's faction and gets the caster registered as host on its lifetime
 * hediff comp. The follow job giver and the lifetime comp rely on that host. The host is only
 * recorded if the generated pawn already carries the summoned hediff; without it, the pawn spawns
 * with no host.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Mature_Moelotl;

public class CompProperties_AbilitySpawnHornedSharks : CompProperties_AbilityEffect
{
    public string pawnKindDefName = "Axolotl_HornedShark";
    public int spawnCount = 2;

    public CompProperties_AbilitySpawnHornedSharks()
    {
        compClass = typeof(CompAbilityEffect_SpawnHornedSharks);
    }
}

public class CompAbilityEffect_SpawnHornedSharks : CompAbilityEffect
{
    private CompProperties_AbilitySpawnHornedSharks SpawnProps => (CompProperties_AbilitySpawnHornedSharks)props;

    public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
    {
        base.Apply(target, dest);

        Pawn caster = parent?.pawn;
        Map map = caster?.MapHeld;
        if (caster == null || map == null || !caster.Spawned)
        {
            return;
        }

        PawnKindDef kind = DefDatabase<PawnKindDef>.GetNamedSilentFail(SpawnProps.pawnKindDefName);
        if (kind == null)
        {
            return;
        }

        // Clamped to at least 1, so a spawnCount of 0 or less still spawns one.
        int count = Mathf.Max(1, SpawnProps.spawnCount);
        for (int i = 0; i < count; i++)
        {
            Pawn shark = PawnGenerator.GeneratePawn(kind);
            if (shark == null)
            {
                continue;
            }

            if (caster.Faction != null)
            {
                shark.SetFactionDirect(caster.Faction);
            }

            // Stores the host as its thingIDNumber. This happens before spawning, since it only
            // needs the hediff.
            RegisterHost(shark, caster);
            IntVec3 spawnCell = FindSpawnCell(map, caster.PositionHeld, i);
            GenSpawn.Spawn(shark, spawnCell, map);
        }
    }

    private static void RegisterHost(Pawn shark, Pawn host)
    {
        if (shark?.health?.hediffSet == null || host == null)
        {
            return;
        }

        HediffDef lifeStateDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_HornedShark_Summoned");
        Hediff hediff = lifeStateDef != null ? shark.health.hediffSet.GetFirstHediffOfDef(lifeStateDef) : null;
        HediffComp_HornedSharkLifetime comp = hediff != null ? hediff.TryGetComp<HediffComp_HornedSharkLifetime>() : null;
        comp?.RegisterHost(host);
    }

    /// <summary>
    /// Takes the eight neighbours in order, starting north and going clockwise, keeping those that
    /// are in bounds and walkable. The index picks the n-th kept cell. If there are too few, it
    /// uses the origin when walkable, then the first kept cell, then the origin. Example: with
    /// three walkable neighbours, a fourth summon (index 3) lands on the caster's cell.
    /// </summary>
    private static IntVec3 FindSpawnCell(Map map, IntVec3 origin, int index)
    {
        IntVec3[] offsets =
        {
            new IntVec3(0, 0, 1),
            new IntVec3(1, 0, 1),
            new IntVec3(1, 0, 0),
            new IntVec3(1, 0, -1),
            new IntVec3(0, 0, -1),
            new IntVec3(-1, 0, -1),
            new IntVec3(-1, 0, 0),
            new IntVec3(-1, 0, 1)
        };

        System.Collections.Generic.List<IntVec3> candidates = new System.Collections.Generic.List<IntVec3>();
        for (int i = 0; i < offsets.Length; i++)
        {
            IntVec3 cell = origin + offsets[i];
            if (cell.InBounds(map) && cell.Walkable(map) && !candidates.Contains(cell))
            {
                candidates.Add(cell);
            }
        }

        if (candidates.Count > index)
        {
            return candidates[index];
        }

        if (origin.InBounds(map) && origin.Walkable(map))
        {
            return origin;
        }

        return candidates.Count > 0 ? candidates[0] : origin;
    }
}
