// Stand-in for the game's things, comps, motes, corpses, containers, damage and factions, not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum DestroyMode { Vanish, KillFinalize, Deconstruct }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextThingId = 1;
        private static readonly Dictionary<int, Thing> allById = new Dictionary<int, Thing>();

        public ThingDef def;
        public int thingIDNumber = -1;
        public int HitPoints = 100;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private bool destroyed;
        private Faction factionInt;
        public Rot4 Rotation;
        public IThingHolder holdingOwner;

        public IntVec3 Position
        {
            get => positionInt;
            set
            {
                if (mapInt != null && value != positionInt)
                {
                    mapInt.Move(this, positionInt, value);
                }
                positionInt = value;
            }
        }

        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        public virtual Vector3 DrawPos => Position.ToVector3Shifted();
        public virtual string LabelShortCap => def?.LabelCap ?? GetType().Name;
        public Map MapHeld => SpawnedParentOrMe?.Map;
        public IntVec3 PositionHeld => SpawnedParentOrMe?.Position ?? IntVec3.Invalid;

        /// <summary>This thing if spawned, else the first spawned thing up its chain of holders.</summary>
        public Thing SpawnedParentOrMe
        {
            get
            {
                if (Spawned)
                {
                    return this;
                }
                for (IThingHolder holder = holdingOwner; holder != null; holder = holder.ParentHolder)
                {
                    if (holder is Thing t && t.Spawned)
                    {
                        return t;
                    }
                }
                return null;
            }
        }

        internal void SetThingId()
        {
            thingIDNumber = nextThingId++;
            allById[thingIDNumber] = this;
        }

        /// <summary>A new game numbers its things from one again.</summary>
        internal static void ResetIds()
        {
            nextThingId = 1;
            allById.Clear();
        }

        public static Thing FindByLoadId(string id) =>
            id != null && id.StartsWith("Thing_") && allById.TryGetValue(int.Parse(id.Substring(6)), out Thing t) ? t : null;

        /// <summary>
        /// RimWorld builds this id as "Thing_" plus the def name and the number. Here it is
        /// "Thing_" plus the number only, which FindByLoadId parses back.
        /// </summary>
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

        public virtual void PostMake()
        {
            HitPoints = def?.maxHitPoints ?? 100;
        }

        public void SetFactionDirect(Faction newFaction) { factionInt = newFaction; }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.Register(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            if (mapInt == null)
            {
                return;
            }
            mapInt.Deregister(this);
            mapInt = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyed)
            {
                return;
            }
            if (Spawned)
            {
                DeSpawn(mode);
            }
            (holdingOwner?.GetDirectlyHeldThings())?.Remove(this);
            destroyed = true;
        }

        public void DoTick() => Tick();

        protected virtual void Tick() { }

        /// <summary>Takes damage: things lose hit points and are destroyed at zero; pawns are hurt through their health.</summary>
        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            if (destroyed)
            {
                return new DamageWorker.DamageResult();
            }
            return ApplyDamage(dinfo);
        }

        protected virtual DamageWorker.DamageResult ApplyDamage(DamageInfo dinfo)
        {
            HitPoints -= Mathf.RoundToInt(dinfo.Amount);
            if (HitPoints <= 0)
            {
                Destroy(DestroyMode.KillFinalize);
            }
            return new DamageWorker.DamageResult { totalDamageDealt = dinfo.Amount };
        }

        /// <summary>
        /// Only def, id and hit points are saved. RimWorld's Thing also saves position, rotation
        /// and faction, so those are not restored when loading with this stub.
        /// </summary>
        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref HitPoints, "health", 100);
        }

        public override string ToString() => LabelShortCap + thingIDNumber;
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps = new List<ThingComp>();
        public List<ThingComp> AllComps => comps;

        public override void PostMake()
        {
            base.PostMake();
            InitializeComps();
        }

        public void InitializeComps()
        {
            comps = new List<ThingComp>();
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.Initialize(props);
                comps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        protected override void Tick()
        {
            foreach (ThingComp comp in comps.ToList())
            {
                comp.CompTick();
            }
        }
    }

    public abstract class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties props) { this.props = props; }
        public virtual void CompTick() { }
    }

    public struct MoteAttachLink
    {
        public Thing Target;
        public bool rotateWithTarget;
        public MoteAttachLink(Thing target) { Target = target; rotateWithTarget = false; }
        public bool Linked => Target != null;
    }

    /// <summary>A visual that lives for its solid time, or while the thing it is attached to stays spawned.</summary>
    public class Mote : Thing
    {
        public MoteAttachLink link1;
        public Vector3 exactPosition;
        public float solidTimeOverride = -1f;
        public float rotationRate;
        public float Scale { get; set; } = 1f;
        protected int ageTicks;

        public void Attach(Thing a) { link1 = new MoteAttachLink(a); }

        protected override void Tick()
        {
            ageTicks++;
            float solidTime = solidTimeOverride > 0f ? solidTimeOverride : (def.mote?.solidTime ?? 1f);
            bool lostTarget = link1.Linked && (link1.Target.Destroyed || !link1.Target.Spawned);
            if (lostTarget || ageTicks > solidTime * 60f)
            {
                Destroy();
                return;
            }
            if (link1.Linked && Position != link1.Target.Position)
            {
                Position = link1.Target.Position;
            }
        }
    }

    public class MoteThrown : Mote
    {
    }

    public class Corpse : ThingWithComps, IThingHolder
    {
        private readonly ThingOwner<Pawn> innerContainer;
        public Corpse() { innerContainer = new ThingOwner<Pawn>(this, true, LookMode.Deep); }

        public Pawn InnerPawn
        {
            get => innerContainer.Count > 0 ? innerContainer[0] : null;
            set { innerContainer.Clear(); innerContainer.TryAdd(value); }
        }

        public override string LabelShortCap => "Corpse of " + InnerPawn?.LabelShortCap;

        /// <summary>Takes the dead pawn it holds with it.</summary>
        public override void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            base.Destroy(mode);
            InnerPawn?.Destroy(mode);
        }
        public IThingHolder ParentHolder => holdingOwner;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
        public void GetChildHolders(List<IThingHolder> outChildren) { }
    }

    public class Apparel : ThingWithComps
    {
        public Pawn Wearer;
    }

    public interface IThingHolder
    {
        IThingHolder ParentHolder { get; }
        ThingOwner GetDirectlyHeldThings();
        void GetChildHolders(List<IThingHolder> outChildren);
    }

    public abstract class ThingOwner : IExposable, IEnumerable<Thing>
    {
        public IThingHolder Owner { get; protected set; }
        public abstract int Count { get; }
        public abstract bool TryAdd(Thing item, bool canMergeWithExistingStacks = true);
        public abstract bool Remove(Thing item);
        public abstract bool Contains(Thing item);
        public abstract void Clear();
        public abstract void ExposeData();
        public abstract IEnumerator<Thing> GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void ClearAndDestroyContents(DestroyMode mode = DestroyMode.Vanish)
        {
            foreach (Thing thing in this.ToList())
            {
                thing.Destroy(mode);
            }
            Clear();
        }
    }

    /// <summary>Holds unspawned things for its owner; saved by reference to the held things.</summary>
    public class ThingOwner<T> : ThingOwner where T : Thing
    {
        private List<T> innerList = new List<T>();

        public ThingOwner() { }
        public ThingOwner(IThingHolder owner) { Owner = owner; }
        /// <summary>
        /// oneStackOnly and contentsLookMode are ignored. RimWorld's ThingOwner uses them and saves
        /// its contents deep by default, while this one always writes load ids.
        /// </summary>
        public ThingOwner(IThingHolder owner, bool oneStackOnly, LookMode contentsLookMode = LookMode.Deep) { Owner = owner; }

        public override int Count => innerList.Count;
        public T this[int index] => innerList[index];

        /// <summary>
        /// canMergeWithExistingStacks is ignored and nothing is ever merged, unlike RimWorld, where
        /// stackable items are merged into existing stacks.
        /// </summary>
        public override bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            if (!(item is T t) || item.Spawned || innerList.Contains(t))
            {
                return false;
            }
            if (item.holdingOwner != null && item.holdingOwner != Owner)
            {
                item.holdingOwner.GetDirectlyHeldThings().Remove(item);
            }
            innerList.Add(t);
            item.holdingOwner = Owner;
            return true;
        }

        public override bool Remove(Thing item)
        {
            if (!(item is T t) || !innerList.Remove(t))
            {
                return false;
            }
            item.holdingOwner = null;
            return true;
        }

        public override bool Contains(Thing item) => item is T t && innerList.Contains(t);

        public override void Clear()
        {
            foreach (T t in innerList.ToList())
            {
                Remove(t);
            }
        }

        public override IEnumerator<Thing> GetEnumerator() => innerList.Cast<Thing>().GetEnumerator();

        public override void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                foreach (T t in innerList)
                {
                    Scribe.AddChild("li").InnerText = t.GetUniqueLoadID();
                }
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                innerList.Clear();
                foreach (System.Xml.XmlElement li in Scribe.curNode.ChildNodes.OfType<System.Xml.XmlElement>())
                {
                    if (Thing.FindByLoadId(li.InnerText) is T t)
                    {
                        innerList.Add(t);
                        t.holdingOwner = Owner;
                    }
                }
            }
        }
    }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown, Collapse }

        private DamageDef defInt;
        private float amountInt;
        private Thing instigatorInt;
        private ThingDef weaponInt;
        private BodyPartRecord hitPartInt;
        private bool applyAllDamage;

        /// <summary>
        /// armorPenetration, angle, category and intendedTarget are dropped, while RimWorld's
        /// DamageInfo keeps them and exposes them as properties.
        /// </summary>
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null, BodyPartRecord hitPart = null,
            ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown, Thing intendedTarget = null)
        {
            defInt = def;
            amountInt = amount;
            instigatorInt = instigator;
            hitPartInt = hitPart;
            weaponInt = weapon;
            applyAllDamage = false;
        }

        public DamageDef Def => defInt;
        public float Amount => amountInt;
        public Thing Instigator => instigatorInt;
        public ThingDef Weapon => weaponInt;
        public BodyPartRecord HitPart => hitPartInt;
        public void SetApplyAllDamage(bool value) { applyAllDamage = value; }
    }

    public class DamageWorker
    {
        public class DamageResult
        {
            public bool wounded;
            public float totalDamageDealt;
            public List<Hediff> hediffs = new List<Hediff>();
        }
    }

    public class Faction
    {
        public string name;
        public bool isPlayer;
        private static Faction ofPlayer;

        public static Faction OfPlayer => ofPlayer ?? (ofPlayer = new Faction { name = "Colony", isPlayer = true });
        public bool IsPlayer => isPlayer;

        /// <summary>Two different factions are hostile to each other.</summary>
        public bool HostileTo(Faction other) => other != null && other != this;
        public override string ToString() => name;
    }

    public static class StatExtension
    {
        /// <summary>
        /// Returns the stat's base value whatever the thing is. RimWorld computes the value through
        /// the stat's worker, using the thing's def and its modifiers.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1) =>
            stat?.defaultBaseValue ?? 0f;
    }
}

namespace RimWorld
{
    using Verse;

    public static class GenHostility
    {
        /// <summary>Things are hostile when both have factions and those factions are hostile.</summary>
        public static bool HostileTo(this Thing a, Thing b) =>
            a != null && b != null && a.Faction != null && b.Faction != null && a.Faction.HostileTo(b.Faction);
    }
}
