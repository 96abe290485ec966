/*
 * Two combat effects that cut pawns. CompFlowerSlashCore runs on a spawned thing and counts its
 * own ticks. On five fixed ticks it shows a fleck and cuts every living pawn within range that is
 * neither the instigator nor in the instigator's faction. On tick 75 it shows a larger closing
 * fleck, and on tick 80 it destroys its parent. CompAbilityEffect_FlowerJump acts when a jump
 * lands and cuts each pawn on the straight cell line between the take-off and landing cells once.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Mature_Moelotl
{
    public class CompFlowerSlashCore : ThingComp
    {
        /// <summary>
        /// Ticks, counted from the component's first CompTick, on which a slash lands. Position i
        /// in this array also picks fleck i from the properties list. At 6 damage per slash, a pawn
        /// that stays in range through all five takes 30 cut damage.
        /// </summary>
        private static readonly int[] SlashTicks = new int[] { 20, 27, 34, 41, 48 };
        private const int SlashRange = 11;
        private const float SlashDamage = 6f;
        private const int DestroyTick = 80;

        public Pawn Instigator;
        /// <summary>
        /// Incremented before any check, so the first tick seen is 1 and tick 20 is the first
        /// slash.
        /// </summary>
        private int ticksUse;

        public void SetInstigator(Pawn pawn)
        {
            Instigator = pawn;
        }

        public override void CompTick()
        {
            base.CompTick();
            ticksUse++;

            if (ticksUse == SlashTicks[0]
                || ticksUse == SlashTicks[1]
                || ticksUse == SlashTicks[2]
                || ticksUse == SlashTicks[3]
                || ticksUse == SlashTicks[4])
            {
                PlaySlashFleckByTick(ticksUse);
                TakeDamageForListPawn(GetPawnInRange(), SlashDamage);
            }

            if (ticksUse == 75)
            {
                // Fleck index 5 is the sixth list entry; if the list holds five or fewer,
                // PlaySlashFleckByIndex returns without drawing.
                PlaySlashFleckByIndex(5, 22f);
            }

            // Destroying the parent ends ticking, so each slash and the closing fleck happen at
            // most once per spawned core.
            if (ticksUse < DestroyTick) return;

            parent.Destroy();
        }

        private void PlaySlashFleckByTick(int tick)
        {
            // Maps a slash tick to its array position; any other tick leaves -1, which
            // PlaySlashFleckByIndex rejects.
            int index = -1;
            if (tick == SlashTicks[0]) index = 0;
            else if (tick == SlashTicks[1]) index = 1;
            else if (tick == SlashTicks[2]) index = 2;
            else if (tick == SlashTicks[3]) index = 3;
            else if (tick == SlashTicks[4]) index = 4;

            PlaySlashFleckByIndex(index, 15f);
        }

        private void PlaySlashFleckByIndex(int index, float scale)
        {
            List<FleckDef> list = ((CompProperties_FlowerSlashCore)props).FleckList_FlowerSlash;
            // Guards against a missing or short FleckList_FlowerSlash in the comp properties.
            if (index < 0 || list == null || index >= list.Count) return;

            FleckDef fleck = list[index];
            if (fleck == null) return;

            FleckMaker.Static(parent.Position, parent.Map, fleck, scale);
        }

        private void TakeDamageForListPawn(List<Pawn> pawns, float amount)
        {
            // GetPawnInRange builds this list fresh, so damage dealt here cannot change it. The
            // Dead and Spawned checks skip pawns killed or despawned earlier in the same pass.
            for (int i = pawns.Count - 1; i >= 0; i--)
            {
                Pawn p = pawns[i];
                if (p == null || p.Dead || !p.Spawned) continue;

                // Cut damage with armor penetration 0.4 and no fixed angle, credited to
                // Instigator, with the parent's def named as the weapon.
                p.TakeDamage(new DamageInfo(
                    DamageDefOf.Cut,
                    amount,
                    0.4f,
                    -1f,
                    Instigator,
                    null,
                    parent.def
                ));
            }
        }

        private List<Pawn> GetPawnInRange()
        {
            List<Pawn> result = new List<Pawn>();
            Map map = parent.Map;
            // With no instigator the list stays empty, so the core deals no damage.
            if (map == null || Instigator == null) return result;

            foreach (Pawn p in map.mapPawns.AllPawnsSpawned)
            {
                if (p == null || !p.Spawned || p.Dead) continue;
                // The faction test applies only when the instigator has a faction; a factionless
                // instigator spares only itself.
                if (p == Instigator || (Instigator?.Faction != null && p.Faction == Instigator.Faction)) continue;
                // InHorDistOf measures distance on the horizontal plane from the core's cell, here
                // 11 cells.
                if (!p.Position.InHorDistOf(parent.Position, SlashRange)) continue;

                result.Add(p);
            }

            return result;
        }
    }

    public class CompProperties_AbilityFlowerJump : CompProperties_AbilityEffect
    {
        public int slashDamage = 20;

        public CompProperties_AbilityFlowerJump()
        {
            compClass = typeof(CompAbilityEffect_FlowerJump);
        }
    }

    public class CompAbilityEffect_FlowerJump : CompAbilityEffect, ICompAbilityEffectOnJumpCompleted
    {
        private CompProperties_AbilityFlowerJump JumpProps => (CompProperties_AbilityFlowerJump)props;

        public void OnJumpCompleted(IntVec3 origin, LocalTargetInfo target)
        {
            Pawn pawn = parent?.pawn;
            Map map = pawn?.Map;
            // An invalid landing cell gives no line to trace.
            if (pawn == null || map == null || !target.Cell.IsValid) return;

            HashSet<Pawn> hitPawns = new HashSet<Pawn>();

            // Walks the cells on the line from origin to landing. No faction check is made, so
            // allies on the path are cut too.
            foreach (IntVec3 cell in GenSight.BresenhamCellsBetween(origin, target.Cell))
            {
                if (!cell.InBounds(map)) continue;

                // A copy, because a pawn killed by the cut leaves the cell's live list.
                List<Thing> thingsInCell = new List<Thing>(cell.GetThingList(map));
                for (int i = 0; i < thingsInCell.Count; i++)
                {
                    Pawn victim = thingsInCell[i] as Pawn;
                    // The set stops a pawn found again in a later cell from being hit more than
                    // once per jump.
                    if (victim == null || victim == pawn || !victim.Spawned || hitPawns.Contains(victim))
                    {
                        continue;
                    }

                    hitPawns.Add(victim);
                    // Damage is slashDamage from the properties (20 unless the def sets another
                    // value), with armor penetration 0.10, credited to the jumper.
                    victim.TakeDamage(new DamageInfo(
                        DamageDefOf.Cut,
                        JumpProps.slashDamage,
                        0.10f,
                        -1f,
                        pawn,
                        null,
                        null
                    ));
                }
            }
        }
    }

}
