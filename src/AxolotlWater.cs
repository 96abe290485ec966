/*
 * Lets a caster leap onto a pawn within a body-size limit, hold it off the map while digesting it,
 * then put it back with damage and a stun. Verb_AbilityWaterJump refuses while the caster already
 * has the digest hediff, picks a live target pawn, pays the energy-cost comp, starts the cooldown
 * and launches the flyer. On landing, CompAbilityEffect_WaterConsumeLeap finds or adds the digest
 * hediff and calls BeginDigesting on its HediffComp_WaterDigestState. That comp ticks the
 * digestion, ending it early on a downed or dead owner, a spit request, or enough owner damage, or
 * fully once time runs out or the target dies; a map-less owner keeps the pawn held until it is on
 * a map again. Every ending funnels through
 * ReleaseDigestingPawn, which respawns the pawn or corpse, applies effects and removes the digest
 * hediff.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using HarmonyLib;

namespace Mature_Moelotl
{
    /// <summary>
    /// Holds one swallowed pawn at a time, since BeginDigesting refuses while one is held. As the
    /// IThingHolder, the despawned pawn stays owned by this comp and is saved with it.
    /// </summary>
    public class HediffComp_WaterDigestState : HediffComp, IThingHolder
    {
        /// <summary>
        /// Created lazily by whichever of GetDirectlyHeldThings, BeginDigesting or post-load runs
        /// first.
        /// </summary>
        private ThingOwner<Pawn> innerContainer;
        /// <summary>
        /// Non-null exactly while digesting, per Digesting; saved by reference and relinked from
        /// the container after load if that reference comes back null.
        /// </summary>
        private Pawn swallowedPawn;
        /// <summary>
        /// Checked at release only as one condition for searching a standable cell near the owner.
        /// </summary>
        private IntVec3 swallowOrigin = IntVec3.Invalid;
        private int ticksDigesting;
        /// <summary>
        /// Digest length in ticks. The curve maps body size to seconds, times 60: a curve value of
        /// 2.5 gives ceil(150) = 150 ticks, and never less than 1.
        /// </summary>
        private int ticksToDigestFully;
        /// <summary>
        /// Captured at swallow and restored on release if the pawn survives.
        /// </summary>
        private bool wasDrafted;
        private bool forceSpitRequested;
        /// <summary>
        /// Summed owner health-percent drops in points since the swallow; a fall from 0.90 to 0.75
        /// adds 15, compared against forceSpitDamageThreshold.
        /// </summary>
        private float accumulatedOwnerDamage;
        /// <summary>
        /// Per-tick baseline; it follows healing upward too, so healing never cancels earlier
        /// damage.
        /// </summary>
        private float lastOwnerHealthPct = 1f;

        private HediffCompProperties_WaterDigestState Props => (HediffCompProperties_WaterDigestState)props;
        private Pawn OwnerPawn => parent?.pawn;
        private bool Digesting => swallowedPawn != null;

        public IThingHolder ParentHolder => OwnerPawn;

        /// <summary>
        /// Lazy creation gives IThingHolder callers a container even before any swallow.
        /// </summary>
        public ThingOwner GetDirectlyHeldThings()
        {
            if (innerContainer == null)
            {
                innerContainer = new ThingOwner<Pawn>(this, false, LookMode.Deep);
            }
            return innerContainer;
        }

        public void GetChildHolders(List<IThingHolder> outChildren)
        {
        }

        /// <summary>
        /// Returns false with no change if already digesting, the owner is missing or the target is
        /// null or unspawned.
        /// </summary>
        public bool BeginDigesting(IntVec3 origin, Pawn pawn)
        {
            if (Digesting || OwnerPawn == null || pawn == null || !pawn.Spawned)
            {
                return false;
            }

            if (innerContainer == null)
            {
                innerContainer = new ThingOwner<Pawn>(this, false, LookMode.Deep);
            }

            // Position and map are read before DeSpawn so the pawn can be put back if the
            // container rejects it.
            IntVec3 originalCell = pawn.PositionHeld;
            Map originalMap = pawn.MapHeld;
            pawn.DeSpawn();

            if (!innerContainer.TryAdd(pawn))
            {
                if (originalMap != null && originalCell.IsValid && originalCell.InBounds(originalMap))
                {
                    GenSpawn.Spawn(pawn, originalCell, originalMap);
                }
                return false;
            }

            swallowOrigin = origin;
            swallowedPawn = pawn;
            // Read after DeSpawn, just before the fields are set.
            wasDrafted = pawn.drafter?.Drafted ?? false;
            ticksDigesting = 0;
            // Sets the completion point that CompPostTick compares ticksDigesting against.
            ticksToDigestFully = Mathf.Max(1, Mathf.CeilToInt(Props.bodySizeDigestTimeCurve.Evaluate(pawn.BodySize) * 60f));
            forceSpitRequested = false;
            accumulatedOwnerDamage = 0f;
            // Baseline taken now so damage from before the swallow never counts toward the spit
            // threshold.
            lastOwnerHealthPct = OwnerPawn.health?.summaryHealth?.SummaryHealthPercent ?? 1f;

            return true;
        }

        public void RequestForceSpit()
        {
            forceSpitRequested = true;
        }

        /// <summary>
        /// Order per tick: owner checks, damage tracking, counter increment, early spit, then
        /// completion.
        /// </summary>
        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);
            if (!Digesting)
            {
                // A hediff with no held pawn but leftover counters clears them and removes itself;
                // a fresh hediff with zeroed fields is left alone.
                if (ticksDigesting > 0 || ticksToDigestFully > 0 || forceSpitRequested || accumulatedOwnerDamage > 0f)
                {
                    ClearDigestState(removeHediff: true);
                }
                return;
            }

            Pawn owner = OwnerPawn;
            // An owner that is gone, dead or off any map aborts, returning the pawn with the
            // time-based damage; off any map, digestion waits until the owner is on a map again.
            if (owner == null || owner.Dead || owner.MapHeld == null)
            {
                ReleaseDigestingPawn(abort: true);
                return;
            }

            if (owner.Downed)
            {
                ReleaseDigestingPawn(abort: true);
                return;
            }

            // Without a health summary the last value is reused, so no drop is counted that tick.
            float currentHealthPct = owner.health?.summaryHealth?.SummaryHealthPercent ?? lastOwnerHealthPct;
            if (currentHealthPct < lastOwnerHealthPct)
            {
                accumulatedOwnerDamage += (lastOwnerHealthPct - currentHealthPct) * 100f;
            }
            lastOwnerHealthPct = currentHealthPct;

            // Incremented before the checks, so with ticksToDigestFully = 150 completion happens
            // on the 150th digesting tick.
            ticksDigesting++;

            if (swallowedPawn == null)
            {
                ClearDigestState(removeHediff: true);
                return;
            }

            // An explicit request or accumulated damage aborts rather than completes, which
            // selects the time-curve damage at release.
            if (forceSpitRequested || accumulatedOwnerDamage >= Props.forceSpitDamageThreshold)
            {
                ReleaseDigestingPawn(abort: true);
                return;
            }

            // A dead target also takes the completion path; ReleaseDigestingPawn then spawns its
            // corpse and skips damage and stun.
            if (swallowedPawn.Dead || ticksDigesting >= ticksToDigestFully)
            {
                ReleaseDigestingPawn(abort: false);
            }
        }

        /// <summary>
        /// If the hediff is removed while a pawn is held, the pawn is released with abort damage
        /// before the comp goes away.
        /// </summary>
        public override void CompPostPostRemoved()
        {
            base.CompPostPostRemoved();
            if (Digesting)
            {
                ReleaseDigestingPawn(abort: true);
            }
        }

        public override void CompExposeData()
        {
            base.CompExposeData();
            // Deep-saved with this comp as owner, so the held pawn is stored inside the hediff's
            // save data.
            Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
            Scribe_References.Look(ref swallowedPawn, "swallowedPawn");
            Scribe_Values.Look(ref swallowOrigin, "swallowOrigin", IntVec3.Invalid);
            Scribe_Values.Look(ref ticksDigesting, "ticksDigesting", 0);
            Scribe_Values.Look(ref ticksToDigestFully, "ticksToDigestFully", 0);
            Scribe_Values.Look(ref wasDrafted, "wasDrafted", false);
            Scribe_Values.Look(ref forceSpitRequested, "forceSpitRequested", false);
            Scribe_Values.Look(ref accumulatedOwnerDamage, "accumulatedOwnerDamage", 0f);
            Scribe_Values.Look(ref lastOwnerHealthPct, "lastOwnerHealthPct", 1f);

            // After loading, rebuilds a missing container and relinks swallowedPawn to the
            // container's first pawn if the reference came back null.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (innerContainer == null)
                {
                    innerContainer = new ThingOwner<Pawn>(this, false, LookMode.Deep);
                }
                if (swallowedPawn == null && innerContainer.Count > 0)
                {
                    swallowedPawn = innerContainer[0];
                }
            }
        }

        /// <summary>
        /// abort chooses the damage: the time curve at seconds elapsed (300 ticks evaluates at 5)
        /// or the flat completeDigestionDamage.
        /// </summary>
        private void ReleaseDigestingPawn(bool abort)
        {
            // Falls back to the container's first pawn when the reference is null, for example
            // after a load.
            Pawn pawn = swallowedPawn ?? (innerContainer != null && innerContainer.Count > 0 ? innerContainer[0] : null);
            if (pawn == null)
            {
                ClearDigestState(removeHediff: true);
                return;
            }

            Pawn owner = OwnerPawn;
            Map map = owner?.MapHeld;
            // With no map there is nowhere to spawn, so the pawn stays held until the owner is on a
            // map again.
            if (map == null)
            {
                return;
            }

            // Prefers the owner's cell; if it is not standable, tries a random standable cell
            // within radius 1, else uses the owner's cell anyway.
            IntVec3 releaseCell = owner.PositionHeld;
            if (!releaseCell.IsValid || !releaseCell.InBounds(map) || !releaseCell.Standable(map))
            {
                if (!swallowOrigin.IsValid || !swallowOrigin.InBounds(map) || !swallowOrigin.Standable(map) ||
                    !RCellFinder.TryFindRandomCellNearWith(owner.PositionHeld, (IntVec3 c) => c.Standable(map), map, out releaseCell, 1))
                {
                    releaseCell = owner.PositionHeld;
                }
            }

            // Taken out of the container before spawning so the pawn is not held and spawned at
            // once.
            if (innerContainer != null && innerContainer.Contains(pawn))
            {
                innerContainer.Remove(pawn);
            }
            swallowedPawn = null;

            // A dead pawn is spawned as its corpse when one exists.
            Thing spawnThing = pawn;
            if (pawn.Dead && pawn.Corpse != null)
            {
                spawnThing = pawn.Corpse;
            }

            GenSpawn.Spawn(spawnThing, releaseCell, map);

            // Damage, stun and draft restore apply only to a living pawn, never to a corpse.
            if (spawnThing is Pawn spawnedPawn)
            {
                float dmgAmount = abort ? Props.timeDamageCurve.Evaluate(ticksDigesting / 60f) : Props.completeDigestionDamage;
                if (dmgAmount > 0f)
                {
                    DamageInfo dinfo = new DamageInfo(DamageDefOf.AcidBurn, dmgAmount, 0f, -1f, owner, null, null, DamageInfo.SourceCategory.ThingOrUnknown, null);
                    // Applies the whole amount as one hit.
                    dinfo.SetApplyAllDamage(true);
                    spawnedPawn.TakeDamage(dinfo);
                }

                // Skipped if the acid damage just killed the pawn.
                if (!spawnedPawn.Dead)
                {
                    spawnedPawn.stances.stunner.StunFor(Props.stunTicksOnRelease, owner, addBattleLog: false, showMote: false);
                    if (spawnedPawn.drafter != null)
                    {
                        spawnedPawn.drafter.Drafted = wasDrafted;
                    }
                }
            }

            // Vomit Effects
            if (owner != null && map != null && releaseCell.IsValid && releaseCell.InBounds(map))
            {
                // Cosmetic only; each missing def is skipped silently and the effecter is cleaned
                // up right after its single trigger.
                EffecterDef vomitDef = DefDatabase<EffecterDef>.GetNamedSilentFail("Vomit");
                if (vomitDef != null)
                {
                    Effecter effecter = vomitDef.Spawn();
                    effecter.Trigger(new TargetInfo(releaseCell, map), new TargetInfo(releaseCell, map));
                    effecter.Cleanup();
                }

                ThingDef moteVomitBitDef = DefDatabase<ThingDef>.GetNamedSilentFail("Mote_VomitBit");
                if (moteVomitBitDef != null)
                {
                    // Rand.Range on ints excludes the upper bound, so 1 to 3 bits.
                    int dropCount = Rand.Range(1, 4);
                    for (int i = 0; i < dropCount; i++)
                    {
                        // The offset is drawn from the release cell and its eight neighbours;
                        // out-of-bounds cells are skipped.
                        IntVec3 dropCell = releaseCell + GenRadial.RadialPattern[Rand.Range(0, GenRadial.NumCellsInRadius(1.5f))];
                        if (dropCell.IsValid && dropCell.InBounds(map))
                        {
                            GenSpawn.Spawn(ThingMaker.MakeThing(moteVomitBitDef), dropCell, map);
                        }
                    }
                }
            }

            if (owner != null && owner.health != null)
            {
                // Removed then re-added, so each release leaves one fresh instance rather than a
                // stacked or aged one.
                HediffDef digestiveDamageDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_DigestiveSystemDamage");
                if (digestiveDamageDef != null)
                {
                    Hediff oldHediff = owner.health.hediffSet.GetFirstHediffOfDef(digestiveDamageDef);
                    if (oldHediff != null)
                    {
                        owner.health.RemoveHediff(oldHediff);
                    }
                    owner.health.AddHediff(digestiveDamageDef);
                }
            }

            // Also removes the digest hediff; swallowedPawn is already null, so
            // CompPostPostRemoved does not release again.
            ClearDigestState(removeHediff: true);
        }

        /// <summary>
        /// Resets every field; removal is guarded by a check that the parent is still in the
        /// owner's hediff list.
        /// </summary>
        private void ClearDigestState(bool removeHediff)
        {
            if (innerContainer != null)
            {
                innerContainer.Clear();
            }
            swallowedPawn = null;
            swallowOrigin = IntVec3.Invalid;
            ticksDigesting = 0;
            ticksToDigestFully = 0;
            wasDrafted = false;
            forceSpitRequested = false;
            accumulatedOwnerDamage = 0f;
            // Baseline resynced to current health so a later swallow starts clean.
            lastOwnerHealthPct = OwnerPawn?.health?.summaryHealth?.SummaryHealthPercent ?? 1f;

            if (removeHediff && OwnerPawn?.health != null && parent != null && OwnerPawn.health.hediffSet.hediffs.Contains(parent))
            {
                OwnerPawn.health.RemoveHediff(parent);
            }
        }
    }

    /// <summary>
    /// Caster-side effect: validates the target's size and starts digestion when the leap lands.
    /// </summary>
    public class CompAbilityEffect_WaterConsumeLeap : CompAbilityEffect, ICompAbilityEffectOnJumpCompleted
    {
        private CompProperties_AbilityWaterConsumeLeap WaterProps => (CompProperties_AbilityWaterConsumeLeap)props;
        private Pawn CasterPawn => parent?.pawn;

        /// <summary>
        /// Only a direct pawn target resolves; a cell target gives null and fails every check.
        /// </summary>
        private Pawn ResolveTargetPawn(LocalTargetInfo target)
        {
            return target.Pawn;
        }

        /// <summary>
        /// Same size rule as Valid, without the base checks.
        /// </summary>
        public override bool AICanTargetNow(LocalTargetInfo target)
        {
            Pawn targetPawn = ResolveTargetPawn(target);
            return targetPawn != null && targetPawn.Spawned && targetPawn.BodySize <= WaterProps.maxBodySize;
        }

        public override bool Valid(LocalTargetInfo target, bool throwMessages = false)
        {
            Pawn targetPawn = ResolveTargetPawn(target);
            if (targetPawn == null || !targetPawn.Spawned)
            {
                return false;
            }
            if (targetPawn.BodySize > WaterProps.maxBodySize)
            {
                return false;
            }
            return base.Valid(target, throwMessages);
        }

        /// <summary>
        /// Runs after landing, so the target is rechecked because it may have moved, despawned or
        /// died in flight.
        /// </summary>
        public void OnJumpCompleted(IntVec3 origin, LocalTargetInfo target)
        {
            Pawn targetPawn = ResolveTargetPawn(target);
            Pawn caster = CasterPawn;
            if (targetPawn == null || !targetPawn.Spawned || targetPawn.MapHeld == null || caster?.health?.hediffSet == null)
            {
                return;
            }

            HediffDef digestDef = DefDatabase<HediffDef>.GetNamedSilentFail(WaterProps.digestHediffDefName);
            if (digestDef == null)
            {
                return;
            }

            // An existing digest hediff is reused; if it is already digesting, BeginDigesting
            // returns false and nothing else happens.
            Hediff hediff = caster.health.hediffSet.GetFirstHediffOfDef(digestDef);
            if (hediff == null)
            {
                hediff = HediffMaker.MakeHediff(digestDef, caster);
                caster.health.AddHediff(hediff);
            }

            HediffComp_WaterDigestState digestState = hediff.TryGetComp<HediffComp_WaterDigestState>();
            if (digestState == null)
            {
                return;
            }

            bool started = digestState.BeginDigesting(origin, targetPawn);
            if (started)
            {
                // The visibility effecter plays at the caster only when a swallow actually
                // started.
                EffecterDef forcedVisibleDef = DefDatabase<EffecterDef>.GetNamedSilentFail("ForcedVisible");
                if (forcedVisibleDef != null && caster.Spawned && caster.MapHeld != null)
                {
                    Effecter visibilityEffecter = forcedVisibleDef.Spawn();
                    visibilityEffecter.Trigger(new TargetInfo(caster.PositionHeld, caster.MapHeld), new TargetInfo(caster.PositionHeld, caster.MapHeld));
                    visibilityEffecter.Cleanup();
                }
            }
        }
    }

    /// <summary>
    /// Casts the leap with a custom flyer, keeping the target pawn across the cast.
    /// </summary>
    public class Verb_AbilityWaterJump : Verb_CastAbilityJump
    {
        /// <summary>
        /// Set at cast start and cleared on every exit of TryCastShot and on a failed start.
        /// </summary>
        private Pawn lockedTargetPawn;

        public override ThingDef JumpFlyerDef
        {
            get
            {
                // Looked up on each access; a missing def makes TryCastShot fail.
                return DefDatabase<ThingDef>.GetNamedSilentFail("Axolotl_WaterFlyer");
            }
        }

        /// <summary>
        /// Found by runtime type name; the Contains test covers both exact names as well.
        /// </summary>
        private CompAbilityEffect EnergyCostComp
        {
            get
            {
                if (ability?.EffectComps != null)
                {
                    foreach (CompAbilityEffect comp in ability.EffectComps)
                    {
                        if (comp != null)
                        {
                            string typeName = comp.GetType().Name;
                            if (typeName == "CompAbilityEffect_AxolotlEnergyCost" ||
                                typeName == "CompAbilityAxolotlEnergyCost" ||
                                typeName.Contains("AxolotlEnergyCost"))
                            {
                                return comp;
                            }
                        }
                    }
                }
                return null;
            }
        }

        public override float EffectiveRange => verbProps.range;

        /// <summary>
        /// Locks the pawn before base starts so TryCastShot can still find it if the current target
        /// stops resolving.
        /// </summary>
        public override bool TryStartCastOn(LocalTargetInfo castTarg, LocalTargetInfo destTarg, bool surpriseAttack = false, bool canHitNonTargetPawns = true, bool preventFriendlyFire = false, bool nonInterruptingSelfCast = false)
        {
            lockedTargetPawn = castTarg.Pawn;
            bool result = base.TryStartCastOn(castTarg, destTarg, surpriseAttack, canHitNonTargetPawns, preventFriendlyFire, nonInterruptingSelfCast);
            if (!result)
            {
                lockedTargetPawn = null;
            }
            return result;
        }

        /// <summary>
        /// Fallback order: current target pawn, locked pawn, then the first live spawned pawn on
        /// the target cell.
        /// </summary>
        private Pawn ResolveTargetPawn()
        {
            Pawn p = currentTarget.Pawn;
            if (p == null || !p.Spawned || p.Dead)
            {
                p = lockedTargetPawn;
            }

            if (p == null || !p.Spawned || p.Dead)
            {
                Map casterMap = CasterPawn?.MapHeld;
                if (casterMap != null && currentTarget.Cell.IsValid && currentTarget.Cell.InBounds(casterMap))
                {
                    var things = currentTarget.Cell.GetThingList(casterMap);
                    for (int i = 0; i < things.Count; i++)
                    {
                        if (things[i] is Pawn pTarget && pTarget.Spawned && !pTarget.Dead)
                        {
                            p = pTarget;
                            break;
                        }
                    }
                }
            }

            return p;
        }

        /// <summary>
        /// Refuses while the caster has the digest hediff, looked up by a fixed def name.
        /// </summary>
        protected override bool TryCastShot()
        {
            if (CasterPawn != null && CasterPawn.health != null)
            {
                HediffDef digestDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_WaterDigestState");
                if (digestDef != null && CasterPawn.health.hediffSet.GetFirstHediffOfDef(digestDef) != null)
                {
                    lockedTargetPawn = null;
                    return false;
                }
            }

            ThingDef jumpFlyerDef = JumpFlyerDef;
            Pawn pawnTarget = ResolveTargetPawn();

            if (jumpFlyerDef == null || pawnTarget == null)
            {
                lockedTargetPawn = null;
                return false;
            }

            // Both start and destination are the target pawn, so the flyer ends on the target.
            LocalTargetInfo startCell = pawnTarget;
            LocalTargetInfo destination = pawnTarget;

            // Cost and full cooldown (TrueMax of the range) are applied before DoJump, so they are
            // spent even if the jump fails.
            EnergyCostComp?.Apply(pawnTarget, pawnTarget);
            ability.StartCooldown(ability.def.cooldownTicksRange.TrueMax);

            // Writes into the shared def, so every later flyer of this def uses a flat arc and
            // speed 30.
            jumpFlyerDef.pawnFlyer.heightFactor = 0f;
            jumpFlyerDef.pawnFlyer.flightSpeed = 30f;

            bool jumped = JumpUtility.DoJump(CasterPawn, destination, base.ReloadableCompSource, verbProps, ability, startCell, jumpFlyerDef);
            
            lockedTargetPawn = null;

            return jumped;
        }
    }
    /// <summary>
    /// RespawnPawn only defers to the base flyer.
    /// </summary>
    public class AxolotlPawnWaterFlyer : PawnFlyer
    {
        protected override void RespawnPawn()
        {
            base.RespawnPawn();
        }
    }
}
