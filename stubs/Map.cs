// Stand-in for the game's maps, spawning, gas, fire, explosions, weather events, flecks and motes,
// not the game: plain open ground where a cell holds the things spawned on it.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum WipeMode { Vanish, FullRefund, VanishOrMoveAside }
    public enum ThingPlaceMode { Direct, Near }
    public enum ThingRequestGroup { Everything, Pawn, Corpse }
    public enum GasType { BlindSmoke, ToxGas, RotStink, DeadlifeDust }

    public class Map
    {
        public readonly int Size;
        public readonly MapPawns mapPawns;
        public readonly ListerThings listerThings = new ListerThings();
        public readonly WeatherManager weatherManager;
        public readonly List<string> effecterLog = new List<string>();
        public readonly List<string> fleckLog = new List<string>();
        private readonly List<Thing>[] grid;
        private readonly Dictionary<(IntVec3, GasType), byte> gas = new Dictionary<(IntVec3, GasType), byte>();

        public Map(int size)
        {
            Size = size;
            grid = new List<Thing>[size * size];
            mapPawns = new MapPawns(this);
            weatherManager = new WeatherManager(this);
        }

        public bool InBounds(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < Size && c.z < Size;

        public List<Thing> ThingsAt(IntVec3 c)
        {
            int index = c.z * Size + c.x;
            return grid[index] ?? (grid[index] = new List<Thing>());
        }

        internal void Register(Thing thing)
        {
            ThingsAt(thing.Position).Add(thing);
            listerThings.AllThings.Add(thing);
        }

        internal void Deregister(Thing thing)
        {
            ThingsAt(thing.Position).Remove(thing);
            listerThings.AllThings.Remove(thing);
        }

        internal void Move(Thing thing, IntVec3 from, IntVec3 to)
        {
            ThingsAt(from).Remove(thing);
            ThingsAt(to).Add(thing);
        }

        /// <summary>Gas thins out over time: each tick, every gas cell loses one point of density.</summary>
        internal void MapPreTick()
        {
            foreach (var key in gas.Keys.ToList())
            {
                if (gas[key] <= 1) gas.Remove(key); else gas[key]--;
            }
        }

        public byte GasAt(IntVec3 c, GasType type) => gas.TryGetValue((c, type), out byte d) ? d : (byte)0;
        internal void SetGas(IntVec3 c, GasType type, byte density) => gas[(c, type)] = density;
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }

        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.IsColonist && !p.Dead).ToList();
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();

        public List<Thing> ThingsInGroup(ThingRequestGroup group)
        {
            switch (group)
            {
                case ThingRequestGroup.Pawn: return AllThings.Where(t => t is Pawn).ToList();
                case ThingRequestGroup.Corpse: return AllThings.Where(t => t is Corpse).ToList();
                default: return AllThings.ToList();
            }
        }
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map) => map != null && map.InBounds(c);
        /// <summary>
        /// Walkable and Standable check only bounds here, whereas RimWorld also rejects cells
        /// blocked by impassable or standing-blocking things.
        /// </summary>
        public static bool Walkable(this IntVec3 c, Map map) => c.InBounds(map);
        public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map);
        /// <summary>
        /// Fog is always off in this stub, whereas RimWorld reads the map's fog grid.
        /// </summary>
        public static bool Fogged(this IntVec3 c, Map map) => false;
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.ThingsAt(c);

        public static IntVec3 ClampInsideMap(this IntVec3 c, Map map) =>
            new IntVec3(Mathf.Clamp(c.x, 0, map.Size - 1), c.y, Mathf.Clamp(c.z, 0, map.Size - 1));
    }

    public static class ThingMaker
    {
        /// <summary>
        /// The stuff argument is ignored in this stub, whereas RimWorld sets the material for
        /// things made from stuff.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.SetThingId();
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// The wipe mode is ignored in this stub, so nothing already in the cell is cleared, unlike
        /// RimWorld, which wipes blocking things according to the mode.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            if (newThing.Spawned)
            {
                Log.Error("Tried to spawn " + newThing + " but it's already spawned.");
                return newThing;
            }
            newThing.Position = loc;
            newThing.SpawnSetup(map, false);
            return newThing;
        }
    }

    public static class GenPlace
    {
        /// <summary>
        /// The placement mode is ignored in this stub; Near never searches neighbouring cells as it
        /// does in RimWorld, and an in-bounds centre always succeeds.
        /// </summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            if (!center.InBounds(map))
            {
                return false;
            }
            GenSpawn.Spawn(thing, center, map);
            return true;
        }
    }

    public static class GasUtility
    {
        /// <summary>Fills every cell within radius of the centre with the gas at full density.</summary>
        public static void AddGas(IntVec3 cell, Map map, GasType gasType, float radius)
        {
            foreach (IntVec3 c in GenRadial.RadialCellsAround(cell, radius, true).Where(map.InBounds))
            {
                map.SetGas(c, gasType, 255);
            }
        }

        public static byte GasDensity(this IntVec3 cell, Map map, GasType gasType) => map.GasAt(cell, gasType);
    }

    public static class GenExplosion
    {
        /// <summary>Damages every thing within radius once, except the ignored ones, and may set them alight.</summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator, int damAmount = -1, float armorPenetration = -1f,
            SoundDef explosionSound = null, ThingDef weapon = null, ThingDef projectile = null, Thing intendedTarget = null, ThingDef postExplosionSpawnThingDef = null,
            float postExplosionSpawnChance = 0f, int postExplosionSpawnThingCount = 1, GasType? postExplosionGasType = null, float? postExplosionGasRadiusOverride = null,
            int postExplosionGasAmount = 255, bool applyDamageToExplosionCellsNeighbors = false, ThingDef preExplosionSpawnThingDef = null, float preExplosionSpawnChance = 0f,
            int preExplosionSpawnThingCount = 1, float chanceToStartFire = 0f, bool damageFalloff = false, float? direction = null, List<Thing> ignoredThings = null,
            FloatRange? affectedAngle = null, bool doVisualEffects = true)
        {
            if (map == null)
            {
                return;
            }
            map.effecterLog.Add("Explosion:" + damType?.defName + "@" + center);
            HashSet<Thing> hit = new HashSet<Thing>();
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(center, radius, true).Where(map.InBounds).ToList())
            {
                foreach (Thing thing in map.ThingsAt(cell).ToList())
                {
                    if (thing is Mote || thing is Projectile || (ignoredThings != null && ignoredThings.Contains(thing)) || !hit.Add(thing))
                    {
                        continue;
                    }
                    thing.TakeDamage(new DamageInfo(damType, damAmount < 0 ? 10 : damAmount, armorPenetration, -1f, instigator, null, weapon));
                    if (!thing.Destroyed && Rand.Chance(chanceToStartFire))
                    {
                        FireUtility.TryAttachFire(thing, 0.5f, instigator);
                    }
                }
            }
        }
    }

    public class WeatherManager
    {
        public readonly WeatherEventHandler eventHandler;
        public WeatherManager(Map map) { eventHandler = new WeatherEventHandler(); }
    }

    public class WeatherEventHandler
    {
        public readonly List<WeatherEvent> LiveEvents = new List<WeatherEvent>();

        public void AddEvent(WeatherEvent newEvent)
        {
            LiveEvents.Add(newEvent);
            newEvent.FireEvent();
        }
    }

    public abstract class WeatherEvent
    {
        protected Map map;
        protected WeatherEvent(Map map) { this.map = map; }
        public abstract void FireEvent();
    }

    public static class FleckMaker
    {
        /// <summary>
        /// This stub only records the fleck name and cell in the map's log and draws nothing.
        /// </summary>
        public static void Static(IntVec3 cell, Map map, FleckDef fleckDef, float scale = 1f)
        {
            map?.fleckLog.Add(fleckDef.defName + "@" + cell);
        }
    }

    public static class MoteMaker
    {
        public static Mote MakeAttachedOverlay(Thing thing, ThingDef moteDef, Vector3 offset, float scale = 1f, float solidTimeOverride = -1f)
        {
            Mote mote = (Mote)ThingMaker.MakeThing(moteDef);
            mote.Attach(thing);
            mote.Scale = scale;
            mote.solidTimeOverride = solidTimeOverride;
            mote.exactPosition = thing.DrawPos + offset;
            GenSpawn.Spawn(mote, thing.Position, thing.Map);
            return mote;
        }
    }
}

namespace RimWorld
{
    using Verse;

    /// <summary>A strike explodes with flame at its cell.</summary>
    public class WeatherEvent_LightningStrike : WeatherEvent
    {
        public readonly IntVec3 strikeLoc;

        public WeatherEvent_LightningStrike(Map map, IntVec3 forcedStrikeLoc) : base(map) { strikeLoc = forcedStrikeLoc; }

        public override void FireEvent()
        {
            // Only the explosion happens in this stub; RimWorld also plays thunder and shows the
            // flash.
            GenExplosion.DoExplosion(strikeLoc, map, 1.9f, DamageDefOf.Flame, null);
        }
    }

    /// <summary>A fire attached to a thing; it burns the thing a little every 60 ticks while it lasts.</summary>
    public class Fire : Thing
    {
        public Thing parent;
        public float fireSize;
        private int ticksLeft = 600;

        protected override void Tick()
        {
            if (parent == null || parent.Destroyed || !parent.Spawned || --ticksLeft <= 0)
            {
                Destroy();
                return;
            }
            if (Position != parent.Position)
            {
                Position = parent.Position;
            }
            if (this.IsHashIntervalTick(60))
            {
                parent.TakeDamage(new DamageInfo(DamageDefOf.Flame, 1f + fireSize * 5f, 0f, -1f, this));
            }
        }
    }

    public static class FireUtility
    {
        public static bool TryAttachFire(this Thing t, float fireSize, Thing instigator)
        {
            if (t == null || !t.Spawned || t.IsBurning())
            {
                return false;
            }
            ThingDef fireDef = DefDatabase<ThingDef>.GetNamedSilentFail("Fire");
            Fire fire = (Fire)ThingMaker.MakeThing(fireDef);
            fire.parent = t;
            fire.fireSize = fireSize;
            GenSpawn.Spawn(fire, t.Position, t.Map);
            return true;
        }

        public static bool IsBurning(this Thing t) =>
            t?.Map != null && t.Map.ThingsAt(t.Position).OfType<Fire>().Any(f => f.parent == t);
    }
}
