// Stand-in for the game's def types and def database, not the game: only the defs and fields the mod
// and its XML use, loaded from the Defs folders by DirectXmlLoader.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse.AI;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public string LabelCap => string.IsNullOrEmpty(label) ? defName : char.ToUpperInvariant(label[0]) + label.Substring(1);
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defsList;

        public static void Add(T def)
        {
            if (defsByName.TryGetValue(def.defName, out T old))
            {
                defsList.Remove(old);
            }
            defsList.Add(def);
            defsByName[def.defName] = def;
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail)
            {
                Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            }
            return def;
        }

        public static T GetNamedSilentFail(string defName)
        {
            if (defName == null)
            {
                return null;
            }
            defsByName.TryGetValue(defName, out T def);
            return def;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public List<CompProperties> comps = new List<CompProperties>();
        public RaceProperties race;
        public ProjectileProperties projectile;
        public PawnFlyerProperties pawnFlyer;
        public ApparelProperties apparel;
        public MoteProperties mote;
        public List<VerbProperties> verbs = new List<VerbProperties>();
        public List<Tool> tools = new List<Tool>();
        public int maxHitPoints = 100;

        public T GetCompProperties<T>() where T : CompProperties => comps.OfType<T>().FirstOrDefault();
    }

    public class RaceProperties
    {
        public BodyDef body;
        public float baseBodySize = 1f;
        public bool humanlike;
        public ThinkTreeDef thinkTreeMain;
        public List<HediffDef> startingHediffs = new List<HediffDef>();
        public bool Humanlike => humanlike;
    }

    public class ProjectileProperties
    {
        public float speed = 40f;
        public DamageDef damageDef;
        public int damageAmountBase = 10;
        public float explosionRadius;
    }

    public class PawnFlyerProperties
    {
        public float flightSpeed = 20f;
        public float heightFactor = 1f;
    }

    public class ApparelProperties
    {
        public List<ApparelLayerDef> layers = new List<ApparelLayerDef>();
    }

    public class MoteProperties
    {
        public float solidTime = 1f;
    }

    public class Tool
    {
        public string label;
        public float power = 10f;
        public Type verbClass;
    }

    public class VerbProperties
    {
        public Type verbClass = typeof(Verb_CastAbility);
        public float range = 10f;
        public ThingDef defaultProjectile;
        public ThingDef spawnDef;
        public DamageDef meleeDamageDef;
        public float meleeDamageBaseAmount = 10f;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(HediffWithComps);
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
        public float initialSeverity = 0.5f;
        public float minSeverity;
        public float maxSeverity = float.MaxValue;
        public bool isInjury;
    }

    public class BodyDef : Def
    {
        public BodyPartRecord corePart;
        private List<BodyPartRecord> allParts;

        public List<BodyPartRecord> AllParts
        {
            get
            {
                if (allParts == null)
                {
                    allParts = new List<BodyPartRecord>();
                    Collect(corePart);
                }
                return allParts;
            }
        }

        private void Collect(BodyPartRecord part)
        {
            if (part == null)
            {
                return;
            }
            allParts.Add(part);
            foreach (BodyPartRecord child in part.parts)
            {
                Collect(child);
            }
        }
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();
    }

    public class BodyPartDef : Def { }
    public class HeadTypeDef : Def { public string graphicPath; }
    public class DamageDef : Def { public HediffDef hediff; }
    public class FleckDef : Def { }
    public class ThinkTreeDef : Def { public ThinkNode thinkRoot; }
    public class JobDef : Def { }
    public class MentalStateDef : Def { }
    public class LetterDef : Def { }
    public class MessageTypeDef : Def { }
    public class SoundDef : Def { }
    public class StatDef : Def { public float defaultBaseValue; }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public class EffecterDef : Def
    {
        public Effecter Spawn() => new Effecter(this);

        public Effecter Spawn(IntVec3 target, Map map, float scale = 1f)
        {
            Effecter effecter = new Effecter(this);
            effecter.Trigger(new TargetInfo(target, map), new TargetInfo(target, map));
            return effecter;
        }
    }

    /// <summary>Records each trigger on the map; the stand-in draws nothing.</summary>
    public class Effecter
    {
        public EffecterDef def;
        public Effecter(EffecterDef def) { this.def = def; }

        public void Trigger(TargetInfo A, TargetInfo B, int overrideSpawnTick = -1)
        {
            A.Map?.effecterLog.Add(def.defName + "@" + A.Cell);
        }

        public void Cleanup() { }
    }
}

namespace RimWorld
{
    using Verse;

    public class AbilityDef : Def
    {
        public Type abilityClass = typeof(Ability);
        public VerbProperties verbProperties = new VerbProperties();
        public List<AbilityCompProperties> comps = new List<AbilityCompProperties>();
        public IntRange cooldownTicksRange;
    }

    public class HairDef : Def { }
    public class BodyTypeDef : Def { }
    public class ApparelLayerDef : Def { }
    public class ThoughtDef : Def { }

    [DefOf] public static class BodyTypeDefOf { public static BodyTypeDef Hulk; public static BodyTypeDef Female; public static BodyTypeDef Male; }
    [DefOf] public static class DamageDefOf { public static DamageDef AcidBurn; public static DamageDef Bomb; public static DamageDef Cut; public static DamageDef Flame; public static DamageDef Blunt; }
    [DefOf] public static class LetterDefOf { public static LetterDef NegativeEvent; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef RejectInput; }
    [DefOf] public static class ApparelLayerDefOf { public static ApparelLayerDef Overhead; }
    [DefOf] public static class StatDefOf { public static StatDef ToxicResistance; }
    [DefOf] public static class JobDefOf { public static JobDef Goto; }
}
