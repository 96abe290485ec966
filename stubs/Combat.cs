// Stand-in for the game's abilities, verbs, jumps, projectiles, jobs and think trees, not the game.
// Casting runs at once (no warm-up); flyers, projectiles and jobs move over ticks.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [Flags]
    public enum ProjectileHitFlags { None = 0, IntendedTarget = 1, NonTargetPawns = 2, NonTargetWorld = 4, All = -1 }

    public interface IReloadableComp
    {
    }

    public abstract class Verb
    {
        public VerbProperties verbProps;
        public Thing caster;
        public Tool tool;
        internal ThingWithComps equipmentSource;
        public LocalTargetInfo currentTarget;
        public LocalTargetInfo currentDestination;

        public Pawn CasterPawn => caster as Pawn;
        public ThingWithComps EquipmentSource => equipmentSource;
        /// <summary>
        /// This is always null here; the game gives the reloadable comp of the verb's source when
        /// it has one.
        /// </summary>
        public IReloadableComp ReloadableCompSource => null;
        public virtual float EffectiveRange => verbProps.range;

        /// <summary>
        /// surpriseAttack, canHitNonTargetPawns, preventFriendlyFire and nonInterruptingSelfCast
        /// are ignored here, though the game's verbs act on them.
        /// </summary>
        public virtual bool TryStartCastOn(LocalTargetInfo castTarg, LocalTargetInfo destTarg, bool surpriseAttack = false, bool canHitNonTargetPawns = true, bool preventFriendlyFire = false, bool nonInterruptingSelfCast = false)
        {
            currentTarget = castTarg;
            currentDestination = destTarg;
            return TryCastShot();
        }

        public bool TryStartCastOn(LocalTargetInfo castTarg, bool surpriseAttack = false, bool canHitNonTargetPawns = true, bool preventFriendlyFire = false, bool nonInterruptingSelfCast = false) =>
            TryStartCastOn(castTarg, castTarg, surpriseAttack, canHitNonTargetPawns, preventFriendlyFire, nonInterruptingSelfCast);

        protected abstract bool TryCastShot();
    }

    public class Verb_MeleeAttack : Verb
    {
        /// <summary>
        /// A spawned target is always hit here; the game's melee verb first rolls to hit and can
        /// miss or be dodged.
        /// </summary>
        protected override bool TryCastShot()
        {
            Thing target = currentTarget.Thing;
            if (target == null || !target.Spawned)
            {
                return false;
            }
            ApplyMeleeDamageToTarget(currentTarget);
            return true;
        }

        protected virtual DamageWorker.DamageResult ApplyMeleeDamageToTarget(LocalTargetInfo target) => new DamageWorker.DamageResult();
    }

    public class Verb_MeleeAttackDamage : Verb_MeleeAttack
    {
        /// <summary>
        /// Damage is the verb's base amount with armor penetration 0 and no angle; the game's melee
        /// verb passes its own armor penetration.
        /// </summary>
        protected override DamageWorker.DamageResult ApplyMeleeDamageToTarget(LocalTargetInfo target) =>
            target.Thing.TakeDamage(new DamageInfo(verbProps.meleeDamageDef ?? DamageDefOf.Blunt, verbProps.meleeDamageBaseAmount, 0f, -1f, caster, null, EquipmentSource?.def));
    }

    /// <summary>Fires the verb's projectile at the target.</summary>
    public class Verb_Shoot : Verb
    {
        /// <summary>
        /// The projectile always flies straight at the target's cell with no hit roll; the game's
        /// shooting verb can miss and send the shot to another cell.
        /// </summary>
        protected override bool TryCastShot()
        {
            if (verbProps.defaultProjectile == null || caster?.Map == null)
            {
                return false;
            }
            Projectile projectile = (Projectile)ThingMaker.MakeThing(verbProps.defaultProjectile);
            GenSpawn.Spawn(projectile, caster.Position, caster.Map);
            projectile.Launch(caster, caster.DrawPos, currentTarget, currentTarget, ProjectileHitFlags.IntendedTarget, false, EquipmentSource);
            return true;
        }
    }

    public abstract class Projectile : ThingWithComps
    {
        protected Vector3 origin;
        protected Vector3 destination;
        public LocalTargetInfo usedTarget;
        public LocalTargetInfo intendedTarget;
        protected ThingDef equipmentDef;
        protected Thing launcher;
        protected int ticksToImpact;
        private int startingTicksToImpact = 1;

        public Thing Launcher => launcher;
        public virtual Vector3 ExactPosition => Vector3.Lerp(origin, destination, 1f - ticksToImpact / (float)startingTicksToImpact);

        /// <summary>
        /// hitFlags, preventFriendlyFire and targetCoverDef are ignored here. Flight time is the
        /// distance over speed/100 tiles a tick, at least one tick: a 10-tile shot at speed 40
        /// takes ceil(10 / 0.4) = 25 ticks.
        /// </summary>
        public void Launch(Thing launcher, Vector3 origin, LocalTargetInfo usedTarget, LocalTargetInfo intendedTarget, ProjectileHitFlags hitFlags, bool preventFriendlyFire = false, Thing equipment = null, ThingDef targetCoverDef = null)
        {
            this.launcher = launcher;
            this.origin = origin;
            this.usedTarget = usedTarget;
            this.intendedTarget = intendedTarget;
            equipmentDef = equipment?.def;
            destination = usedTarget.Cell.ToVector3Shifted();
            float speedTilesPerTick = Mathf.Max(0.01f, (def.projectile?.speed ?? 40f) / 100f);
            startingTicksToImpact = Mathf.Max(1, Mathf.CeilToInt((destination - origin).magnitude / speedTilesPerTick));
            ticksToImpact = startingTicksToImpact;
        }

        protected override void Tick()
        {
            base.Tick();
            ticksToImpact--;
            IntVec3 cell = ExactPosition.ToIntVec3();
            if (cell.InBounds(Map))
            {
                Position = cell;
            }
            if (ticksToImpact <= 0)
            {
                ImpactSomething();
            }
        }

        /// <summary>Hits the used target if it still stands at the destination, else the first other pawn there.</summary>
        private void ImpactSomething()
        {
            // Only the destination cell is checked on impact; the game also checks cells along the
            // flight path for things that intercept the projectile.
            IntVec3 cell = destination.ToIntVec3();
            Thing hit = usedTarget.Thing != null && usedTarget.Thing.Spawned && usedTarget.Thing.Position == cell
                ? usedTarget.Thing
                : (cell.InBounds(Map) ? cell.GetThingList(Map).OfType<Pawn>().FirstOrDefault(p => p != launcher) : null);
            Impact(hit, hit != null && ShieldBlocks(hit));
        }

        /// <summary>A worn apparel of the game's stand-in shield class absorbs the hit.</summary>
        private static bool ShieldBlocks(Thing hit) =>
            hit is Pawn pawn && pawn.apparel != null && pawn.apparel.WornApparel.OfType<ShieldBelt>().Any();

        protected virtual void Impact(Thing hitThing, bool blockedByShield = false)
        {
            Destroy();
        }
    }

    public class Bullet : Projectile
    {
        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            base.Impact(hitThing, blockedByShield);
            if (hitThing != null && !blockedByShield && def.projectile?.damageDef != null)
            {
                // The bullet deals its base damage with armor penetration 0 and no angle; the
                // game's bullet passes its armor penetration and flight angle.
                hitThing.TakeDamage(new DamageInfo(def.projectile.damageDef, def.projectile.damageAmountBase, 0f, -1f, launcher, null, equipmentDef));
            }
        }
    }

    public class Projectile_Explosive : Projectile
    {
        protected override void Impact(Thing hitThing, bool blockedByShield = false)
        {
            Map map = Map;
            IntVec3 cell = Position;
            base.Impact(hitThing, blockedByShield);
            GenExplosion.DoExplosion(cell, map, def.projectile.explosionRadius, def.projectile.damageDef, launcher, def.projectile.damageAmountBase, -1f, null, equipmentDef, def, intendedTarget.Thing);
        }
    }

    /// <summary>Carries a pawn from its cell to the destination over ticks, then sets it down.</summary>
    public class PawnFlyer : Thing, IThingHolder
    {
        protected ThingOwner<Thing> innerContainer;
        protected int ticksFlightTime = 120;
        protected int ticksFlying;
        protected IntVec3 startCell;
        protected IntVec3 destCell;
        protected Ability triggeringAbility;
        protected LocalTargetInfo target;

        public PawnFlyer() { innerContainer = new ThingOwner<Thing>(this); }

        public Pawn FlyingPawn => innerContainer.Count > 0 ? innerContainer[0] as Pawn : null;
        public IntVec3 DestinationPos => destCell;
        public IThingHolder ParentHolder => null;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
        public void GetChildHolders(List<IThingHolder> outChildren) { }

        public static PawnFlyer MakeFlyer(ThingDef flyingDef, Pawn pawn, IntVec3 destCell, Ability triggeringAbility, LocalTargetInfo target)
        {
            PawnFlyer flyer = (PawnFlyer)ThingMaker.MakeThing(flyingDef);
            flyer.startCell = pawn.Position;
            flyer.destCell = destCell;
            flyer.triggeringAbility = triggeringAbility;
            flyer.target = target;
            float speed = Mathf.Max(0.01f, flyingDef.pawnFlyer?.flightSpeed ?? 20f);
            flyer.ticksFlightTime = Mathf.Max(1, Mathf.CeilToInt(pawn.Position.DistanceTo(destCell) / speed * 60f));
            pawn.DeSpawn();
            flyer.innerContainer.TryAdd(pawn);
            return flyer;
        }

        protected override void Tick()
        {
            ticksFlying++;
            IntVec3 cell = Vector3.Lerp(startCell.ToVector3Shifted(), destCell.ToVector3Shifted(), ticksFlying / (float)ticksFlightTime).ToIntVec3();
            if (cell.InBounds(Map))
            {
                Position = cell;
            }
            if (ticksFlying >= ticksFlightTime)
            {
                RespawnPawn();
                Destroy();
            }
        }

        /// <summary>Lands the pawn, then tells each of the ability's jump-completed comps.</summary>
        protected virtual void RespawnPawn()
        {
            Pawn pawn = FlyingPawn;
            innerContainer.Remove(pawn);
            GenSpawn.Spawn(pawn, destCell, Map);
            if (triggeringAbility != null)
            {
                foreach (ICompAbilityEffectOnJumpCompleted comp in triggeringAbility.comps.OfType<ICompAbilityEffectOnJumpCompleted>())
                {
                    comp.OnJumpCompleted(startCell, target);
                }
            }
        }
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>The stand-in's shield: a worn one blocks projectiles that hit its wearer.</summary>
    public class ShieldBelt : Apparel
    {
    }

    public interface ICompAbilityEffectOnJumpCompleted
    {
        void OnJumpCompleted(IntVec3 origin, LocalTargetInfo target);
    }

    public class AbilityCompProperties
    {
        public Type compClass;
    }

    public class CompProperties_AbilityEffect : AbilityCompProperties
    {
    }

    public abstract class AbilityComp
    {
        public Ability parent;
        public AbilityCompProperties props;
        public virtual void Initialize(AbilityCompProperties props) { this.props = props; }
    }

    public class CompAbilityEffect : AbilityComp
    {
        public virtual void Apply(LocalTargetInfo target, LocalTargetInfo dest) { }
        public virtual bool Valid(LocalTargetInfo target, bool throwMessages = false) => true;
        public virtual bool AICanTargetNow(LocalTargetInfo target) => true;
    }

    public class CompProperties_AbilityGiveHediff : CompProperties_AbilityEffect
    {
        public HediffDef hediffDef;
        public bool onlyApplyToSelf;
        public CompProperties_AbilityGiveHediff() { compClass = typeof(CompAbilityEffect_GiveHediff); }
    }

    /// <summary>Gives the hediff to the caster (onlyApplyToSelf) or to the target pawn.</summary>
    public class CompAbilityEffect_GiveHediff : CompAbilityEffect
    {
        public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
        {
            CompProperties_AbilityGiveHediff giveProps = (CompProperties_AbilityGiveHediff)props;
            Pawn pawn = giveProps.onlyApplyToSelf ? parent.pawn : target.Pawn;
            pawn?.health.AddHediff(giveProps.hediffDef);
        }
    }

    public class Ability : IExposable, ILoadReferenceable
    {
        public Pawn pawn;
        public AbilityDef def;
        public Verb verb;
        public List<AbilityComp> comps = new List<AbilityComp>();
        private int cooldownTicks;

        public Ability(Pawn pawn, AbilityDef def)
        {
            this.pawn = pawn;
            this.def = def;
            verb = (Verb)Activator.CreateInstance(def.verbProperties.verbClass);
            verb.verbProps = def.verbProperties;
            verb.caster = pawn;
            if (verb is Verb_CastAbility castAbility)
            {
                castAbility.ability = this;
            }
            foreach (AbilityCompProperties props in def.comps)
            {
                AbilityComp comp = (AbilityComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.Initialize(props);
                comps.Add(comp);
            }
        }

        public List<CompAbilityEffect> EffectComps => comps.OfType<CompAbilityEffect>().ToList();
        public int CooldownTicksRemaining => cooldownTicks;
        public bool OnCooldown => cooldownTicks > 0;

        public void StartCooldown(int ticks) { cooldownTicks = ticks; }
        public void AbilityTick() { if (cooldownTicks > 0) cooldownTicks--; }

        /// <summary>Applies every effect comp to the target and starts the cooldown.</summary>
        public virtual bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            foreach (CompAbilityEffect comp in EffectComps)
            {
                comp.Apply(target, dest);
            }
            StartCooldown(def.cooldownTicksRange.RandomInRange);
            return true;
        }

        /// <summary>
        /// Casts at once: refused while on cooldown or while any effect comp finds the target not valid
        /// (with its message shown); otherwise the verb is started on the target.
        /// </summary>
        public bool QueueCastingJob(LocalTargetInfo target, LocalTargetInfo destination)
        {
            if (OnCooldown || pawn.Dead || !pawn.Spawned || EffectComps.Any(c => !c.Valid(target, true)))
            {
                return false;
            }
            return verb.TryStartCastOn(target, destination);
        }

        public string GetUniqueLoadID() => "Ability_" + def.defName + "_" + pawn?.thingIDNumber;

        public void ExposeData()
        {
            Scribe_Values.Look(ref cooldownTicks, "cooldownTicks");
        }
    }

    public class Pawn_AbilityTracker
    {
        public Pawn pawn;
        public List<Ability> abilities = new List<Ability>();

        public Pawn_AbilityTracker(Pawn pawn) { this.pawn = pawn; }

        public void GainAbility(AbilityDef def)
        {
            if (!abilities.Any(a => a.def == def))
            {
                abilities.Add((Ability)Activator.CreateInstance(def.abilityClass, pawn, def));
            }
        }

        public void RemoveAbility(AbilityDef def)
        {
            abilities.RemoveAll(a => a.def == def);
        }

        public Ability GetAbility(AbilityDef def, bool includeTemporary = false) => abilities.FirstOrDefault(a => a.def == def);

        public void AbilitiesTick()
        {
            foreach (Ability ability in abilities.ToList())
            {
                ability.AbilityTick();
            }
        }
    }

    public class Verb_CastAbility : Verb
    {
        public Ability ability;

        protected override bool TryCastShot() => ability.Activate(currentTarget, currentDestination);
    }

    public class Verb_CastAbilityJump : Verb_CastAbility
    {
        public virtual ThingDef JumpFlyerDef => verbProps.spawnDef ?? DefDatabase<ThingDef>.GetNamed("PawnFlyer");

        protected override bool TryCastShot() =>
            JumpUtility.DoJump(CasterPawn, currentTarget, ReloadableCompSource, verbProps, ability, currentTarget, JumpFlyerDef);
    }

    public static class JumpUtility
    {
        /// <summary>Makes the flyer from the flyer def and sends the pawn to the target's cell.</summary>
        public static bool DoJump(Pawn pawn, LocalTargetInfo currentTarget, IReloadableComp comp, VerbProperties verbProps, Ability triggeringAbility = null, LocalTargetInfo target = default, ThingDef pawnFlyerOverride = null)
        {
            Map map = pawn?.Map;
            IntVec3 cell = currentTarget.Cell;
            ThingDef flyerDef = pawnFlyerOverride ?? DefDatabase<ThingDef>.GetNamed("PawnFlyer");
            if (map == null || !cell.InBounds(map) || flyerDef == null)
            {
                return false;
            }
            IntVec3 start = pawn.Position;
            PawnFlyer flyer = PawnFlyer.MakeFlyer(flyerDef, pawn, cell, triggeringAbility, target);
            GenSpawn.Spawn(flyer, start, map);
            return true;
        }
    }
}

namespace Verse.AI
{
    public enum LocomotionUrgency { None, Amble, Walk, Jog, Sprint }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public int expiryInterval = -1;
        public bool checkOverrideOnExpire;
        public bool collideWithPawns;
        public LocomotionUrgency locomotionUrgency = LocomotionUrgency.Jog;
        public int startTick;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) =>
            new Job { def = def, targetA = targetA, startTick = Find.TickManager?.TicksGame ?? 0 };
    }

    public struct JobIssueParams
    {
    }

    public struct ThinkResult
    {
        public Job Job;
        public ThinkNode SourceNode;
        public ThinkResult(Job job, ThinkNode sourceNode) { Job = job; SourceNode = sourceNode; }
        public static ThinkResult NoJob => new ThinkResult(null, null);
        public bool IsValid => Job != null;
    }

    public abstract class ThinkNode
    {
        public List<ThinkNode> subNodes = new List<ThinkNode>();
        public abstract ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams);
    }

    /// <summary>Gives the job of the first sub-node that has one.</summary>
    public class ThinkNode_Priority : ThinkNode
    {
        public override ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams)
        {
            foreach (ThinkNode node in subNodes)
            {
                ThinkResult result = node.TryIssueJobPackage(pawn, jobParams);
                if (result.IsValid)
                {
                    return result;
                }
            }
            return ThinkResult.NoJob;
        }
    }

    public abstract class ThinkNode_JobGiver : ThinkNode
    {
        protected abstract Job TryGiveJob(Pawn pawn);

        public override ThinkResult TryIssueJobPackage(Pawn pawn, JobIssueParams jobParams)
        {
            Job job = TryGiveJob(pawn);
            return job == null ? ThinkResult.NoJob : new ThinkResult(job, this);
        }
    }

    /// <summary>Asks the race's think tree for a job when idle or when the job expires; a Goto job steps one cell a tick.</summary>
    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        public void JobTrackerTick()
        {
            int now = Find.TickManager.TicksGame;
            if (curJob != null && curJob.expiryInterval > 0 && now - curJob.startTick >= curJob.expiryInterval)
            {
                curJob = null;
            }
            if (curJob == null)
            {
                ThinkNode root = pawn.RaceProps?.thinkTreeMain?.thinkRoot;
                if (root == null || pawn.Downed || pawn.stances.stunner.Stunned)
                {
                    return;
                }
                curJob = root.TryIssueJobPackage(pawn, default).Job;
            }
            if (curJob?.def == RimWorld.JobDefOf.Goto)
            {
                IntVec3 dest = curJob.targetA.Cell;
                IntVec3 pos = pawn.Position;
                if (pos == dest)
                {
                    curJob = null;
                    return;
                }
                // A Goto job moves one cell a tick, diagonally while both axes differ, with no
                // pathfinding and no check of walls or walkability; the game's pawns follow a path
                // at their move speed. From (10,0,10) to (13,0,11) the pawn steps to (11,0,11),
                // (12,0,11), (13,0,11), and the job is cleared on the next tick.
                pawn.Position = pos + new IntVec3(Math.Sign(dest.x - pos.x), 0, Math.Sign(dest.z - pos.z));
            }
        }
    }
}
