// Stand-in for the game's pawns and their trackers, not the game: only the trackers and members the mod
// reads, with plain behaviour (damage hurts through health and can down or kill, stuns count down).
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps, IThingHolder
    {
        public PawnKindDef kindDef;
        public Gender gender;
        public string Name;
        public Pawn_StoryTracker story;
        public Pawn_HealthTracker health;
        public Pawn_AbilityTracker abilities;
        public Pawn_NeedsTracker needs;
        public Pawn_ApparelTracker apparel;
        public Pawn_EquipmentTracker equipment;
        public Pawn_InventoryTracker inventory;
        public Pawn_DraftController drafter;
        public Pawn_StanceTracker stances;
        public Pawn_AgeTracker ageTracker;
        public Pawn_MindState mindState;
        public Pawn_MeleeVerbs meleeVerbs;
        public Pawn_JobTracker jobs;
        private readonly Pawn_DrawTracker drawer = new Pawn_DrawTracker();

        public RaceProperties RaceProps => def.race;
        public float BodySize => RaceProps?.baseBodySize ?? 1f;
        public float MaxHealth => 100f * BodySize;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public MentalStateDef MentalStateDef => mindState?.mentalStateHandler.CurStateDef;
        public bool InMentalState => MentalStateDef != null;
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps.Humanlike;
        public Corpse Corpse => holdingOwner as Corpse;
        public Pawn_DrawTracker Drawer => drawer;
        public override string LabelShortCap => Name ?? kindDef?.LabelCap ?? def.LabelCap;
        public IThingHolder ParentHolder => holdingOwner;
        public ThingOwner GetDirectlyHeldThings() => inventory.innerContainer;
        public void GetChildHolders(List<IThingHolder> outChildren) { }

        public override void PostMake()
        {
            base.PostMake();
            health = new Pawn_HealthTracker(this);
            abilities = new Pawn_AbilityTracker(this);
            apparel = new Pawn_ApparelTracker(this);
            equipment = new Pawn_EquipmentTracker(this);
            inventory = new Pawn_InventoryTracker(this);
            stances = new Pawn_StanceTracker(this);
            ageTracker = new Pawn_AgeTracker();
            mindState = new Pawn_MindState();
            meleeVerbs = new Pawn_MeleeVerbs(this);
            jobs = new Pawn_JobTracker(this);
            if (RaceProps?.Humanlike == true)
            {
                story = new Pawn_StoryTracker();
                needs = new Pawn_NeedsTracker();
                drafter = new Pawn_DraftController();
            }
        }

        protected override void Tick()
        {
            if (Dead)
            {
                return;
            }
            base.Tick();
            ageTracker.AgeTick();
            stances.stunner.StunHandlerTick();
            health.HealthTick();
            if (!Dead)
            {
                abilities.AbilitiesTick();
                jobs.JobTrackerTick();
            }
        }

        /// <summary>
        /// Armour is never applied in this stub: armour penetration is ignored, and the injury's
        /// severity equals the raw amount.
        /// </summary>
        protected override DamageWorker.DamageResult ApplyDamage(DamageInfo dinfo)
        {
            DamageWorker.DamageResult result = new DamageWorker.DamageResult();
            if (Dead || dinfo.Amount <= 0f)
            {
                return result;
            }
            HediffDef injuryDef = dinfo.Def?.hediff ?? DefDatabase<HediffDef>.GetNamed("Cut");
            BodyPartRecord part = dinfo.HitPart ?? RaceProps?.body?.AllParts.RandomElement();
            Hediff injury = HediffMaker.MakeHediff(injuryDef, this, part);
            injury.Severity = dinfo.Amount;
            result.wounded = true;
            result.totalDamageDealt = dinfo.Amount;
            result.hediffs.Add(injury);
            health.AddHediff(injury, part, dinfo, result);
            return result;
        }

        /// <summary>Dies: a corpse holding the pawn takes its place on the map or in its holder.</summary>
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead)
            {
                return;
            }
            Map map = Map;
            IntVec3 pos = Position;
            health.SetDead();
            ThingOwner holder = holdingOwner?.GetDirectlyHeldThings();
            if (map == null && holder == null)
            {
                return;
            }
            DeSpawn(DestroyMode.KillFinalize);
            holder?.Remove(this);
            Corpse corpse = (Corpse)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Corpse"));
            corpse.InnerPawn = this;
            if (map != null)
            {
                GenSpawn.Spawn(corpse, pos, map);
            }
            else
            {
                holder.TryAdd(corpse);
            }
        }
    }

    public class Pawn_StoryTracker
    {
        public HairDef hairDef;
        public BodyTypeDef bodyType;
        public HeadTypeDef headType;
        public Color? skinColorOverride;
        private Color hairColor = Color.white;
        public Color HairColor { get => hairColor; set => hairColor = value; }
    }

    public class Pawn_AgeTracker
    {
        public long AgeBiologicalTicks { get; set; }
        public void AgeTick() => AgeBiologicalTicks++;
    }

    public class Pawn_DrawTracker
    {
        public readonly PawnRenderer renderer = new PawnRenderer();
    }

    public class PawnRenderer
    {
        public int graphicsDirtyCount;
        public void SetAllGraphicsDirty() => graphicsDirtyCount++;
    }

    public class Pawn_StanceTracker
    {
        public readonly StunHandler stunner;
        public Pawn_StanceTracker(Pawn pawn) { stunner = new StunHandler(pawn); }
    }

    public class StunHandler
    {
        public readonly Thing parent;
        private int stunTicksLeft;
        public StunHandler(Thing parent) { this.parent = parent; }

        public bool Stunned => stunTicksLeft > 0;
        public int StunTicksLeft => stunTicksLeft;

        public void StunFor(int ticks, Thing instigator, bool addBattleLog = true, bool showMote = true, bool disableRotation = false)
        {
            stunTicksLeft = Mathf.Max(stunTicksLeft, ticks);
        }

        public void StunHandlerTick()
        {
            if (stunTicksLeft > 0)
            {
                stunTicksLeft--;
            }
        }
    }

    public class Pawn_MindState
    {
        public readonly MentalStateHandler mentalStateHandler = new MentalStateHandler();
    }

    public class MentalStateHandler
    {
        public MentalStateDef CurStateDef { get; private set; }
        /// <summary>
        /// This stub always succeeds and only records the def. RimWorld checks whether the state
        /// may start and then creates the mental state.
        /// </summary>
        public bool TryStartMentalState(MentalStateDef stateDef) { CurStateDef = stateDef; return true; }
    }

    public class Pawn_InventoryTracker : IThingHolder
    {
        public readonly Pawn pawn;
        public readonly ThingOwner<Thing> innerContainer;
        public Pawn_InventoryTracker(Pawn pawn) { this.pawn = pawn; innerContainer = new ThingOwner<Thing>(this); }
        public IThingHolder ParentHolder => pawn;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
        public void GetChildHolders(List<IThingHolder> outChildren) { }
    }

    public class Pawn_EquipmentTracker
    {
        public readonly Pawn pawn;
        public ThingWithComps Primary;
        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; }

        public void DestroyAllEquipment(DestroyMode mode = DestroyMode.Vanish)
        {
            Primary?.Destroy(mode);
            Primary = null;
        }
    }

    /// <summary>Runs a melee attack with the primary weapon's tool verb, or a plain blunt hit without one.</summary>
    public class Pawn_MeleeVerbs
    {
        private readonly Pawn pawn;
        public Pawn_MeleeVerbs(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// The surprise-attack flag is ignored in this stub.
        /// </summary>
        public bool TryMeleeAttack(Thing target, Verb verbToUse = null, bool surpriseAttack = false)
        {
            if (target == null || !target.Spawned || pawn.Dead || pawn.Downed || pawn.stances.stunner.Stunned)
            {
                return false;
            }
            Verb verb = verbToUse ?? MakeMeleeVerb();
            return verb.TryStartCastOn(target);
        }

        private Verb MakeMeleeVerb()
        {
            ThingWithComps weapon = pawn.equipment.Primary;
            Tool tool = weapon?.def.tools.FirstOrDefault();
            Verb verb = (Verb)Activator.CreateInstance(tool?.verbClass ?? typeof(Verb_MeleeAttackDamage));
            verb.caster = pawn;
            verb.tool = tool;
            // Damage is always blunt here, with the tool's power or 10. This differs from
            // RimWorld, which picks the damage from the tool's capacities.
            verb.verbProps = new VerbProperties { meleeDamageDef = DamageDefOf.Blunt, meleeDamageBaseAmount = tool?.power ?? 10f };
            verb.equipmentSource = weapon;
            return verb;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class Pawn_ApparelTracker
    {
        public readonly Pawn pawn;
        private readonly List<Apparel> wornApparel = new List<Apparel>();
        public Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; }

        public List<Apparel> WornApparel => wornApparel;

        public void Wear(Apparel newApparel)
        {
            wornApparel.Add(newApparel);
            newApparel.Wearer = pawn;
        }

        /// <summary>
        /// The forbid flag is ignored in this stub, so the dropped apparel is never marked
        /// forbidden.
        /// </summary>
        public bool TryDrop(Apparel ap, out Apparel resultingAp, IntVec3 pos, bool forbid = true)
        {
            resultingAp = null;
            if (!wornApparel.Remove(ap))
            {
                return false;
            }
            ap.Wearer = null;
            GenSpawn.Spawn(ap, pos, pawn.MapHeld);
            resultingAp = ap;
            return true;
        }

        public void DestroyAll(DestroyMode mode = DestroyMode.Vanish)
        {
            foreach (Apparel ap in wornApparel.ToList())
            {
                ap.Destroy(mode);
            }
            wornApparel.Clear();
        }
    }

    public class Pawn_DraftController
    {
        public bool Drafted { get; set; }
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood = new Need_Mood();
    }

    public abstract class Need
    {
        /// <summary>
        /// Every need starts at 0.5 in this stub and has no maximum, so CurLevelPercentage equals
        /// CurLevel. RimWorld divides by the need's max level.
        /// </summary>
        public float CurLevel = 0.5f;
        public float CurLevelPercentage => CurLevel;
    }

    public class Need_Mood : Need
    {
        public readonly ThoughtHandler thoughts = new ThoughtHandler();
    }

    public class ThoughtHandler
    {
        public readonly MemoryThoughtHandler memories = new MemoryThoughtHandler();
        public readonly SituationalThoughtHandler situational = new SituationalThoughtHandler();
    }

    public class MemoryThoughtHandler
    {
        private readonly List<Thought_Memory> memories = new List<Thought_Memory>();
        public List<Thought_Memory> Memories => memories;
        public void TryGainMemory(ThoughtDef def) => memories.Add(new Thought_Memory { def = def });
    }

    /// <summary>Holds the situational thoughts that currently apply.</summary>
    public class SituationalThoughtHandler
    {
        public readonly List<Thought_Situational> cachedThoughts = new List<Thought_Situational>();
    }

    public abstract class Thought
    {
        public ThoughtDef def;
    }

    public class Thought_Memory : Thought { }
    public class Thought_Situational : Thought { }

    public static class PawnGenerator
    {
        /// <summary>Makes a pawn of the kind's race, carrying the hediffs that race starts with.</summary>
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.kindDef = kindDef;
            pawn.gender = Rand.Chance(0.5f) ? Gender.Male : Gender.Female;
            pawn.SetFactionDirect(faction);
            foreach (HediffDef hediffDef in kindDef.race.race.startingHediffs)
            {
                pawn.health.AddHediff(hediffDef);
            }
            return pawn;
        }
    }
}
