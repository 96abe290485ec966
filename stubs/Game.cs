// Stand-in for the game's game state, ticking, maps, messages, letters, selection, alerts and settings UI,
// not the game. Nothing is drawn: UI calls record what they were asked to show.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;
        public static List<Map> Maps => Current.Game?.Maps;
        public static Map CurrentMap => Current.Game?.Maps.FirstOrDefault();
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static Selector Selector => Current.Game?.selector;
    }

    public class Game
    {
        public readonly TickManager tickManager = new TickManager();
        public readonly List<Map> Maps = new List<Map>();
        public readonly LetterStack letterStack = new LetterStack();
        public readonly Selector selector = new Selector();
        public readonly List<GameComponent> components = new List<GameComponent>();
        public readonly List<Alert> alerts = new List<Alert>();
        /// <summary>Pawns away from every map (say, travelling); the game still ticks them.</summary>
        public readonly List<Pawn> worldPawns = new List<Pawn>();

        /// <summary>Creates every GameComponent and Alert subclass of the loaded assemblies, as the game does.</summary>
        public void Init()
        {
            foreach (Type type in GenTypes.AllTypes.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(GameComponent))))
            {
                components.Add((GameComponent)Activator.CreateInstance(type, this));
            }
            foreach (Type type in GenTypes.AllTypes.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(Alert))))
            {
                alerts.Add((Alert)Activator.CreateInstance(type));
            }
        }

        public Map AddMap(int size)
        {
            Map map = new Map(size);
            Maps.Add(map);
            return map;
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>The alerts whose report is active now.</summary>
        public List<Alert> ActiveAlerts() => alerts.Where(a => a.GetReport().active).ToList();
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>One game tick: game components, world pawns, then every spawned thing of every map.</summary>
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (GameComponent component in Current.Game.components)
            {
                component.GameComponentTick();
            }
            foreach (Pawn pawn in Current.Game.worldPawns.ToList())
            {
                pawn.DoTick();
            }
            foreach (Map map in Current.Game.Maps.ToList())
            {
                map.MapPreTick();
                foreach (Thing thing in map.listerThings.AllThings.ToList())
                {
                    if (thing.Spawned && thing.Map == map)
                    {
                        thing.DoTick();
                    }
                }
            }
        }

        public void DoTicks(int count)
        {
            for (int i = 0; i < count; i++)
            {
                DoSingleTick();
            }
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void ExposeData() { }
    }

    public class LetterStack
    {
        public readonly List<string> letters = new List<string>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null)
        {
            letters.Add(textLetterDef?.defName + ": " + label + " - " + text);
        }
    }

    public class Selector
    {
        public readonly List<object> SelectedObjects = new List<object>();

        public void Select(object obj, bool playSound = true, bool forceDesignatorDeselect = true)
        {
            if (obj != null && !SelectedObjects.Contains(obj))
            {
                SelectedObjects.Add(obj);
            }
        }
    }

    public static class Messages
    {
        public static readonly List<string> Shown = new List<string>();

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            Shown.Add(def?.defName + ": " + text);
        }
    }

    public static class Text
    {
        public static float LineHeight => 22f;
    }

    /// <summary>Records drawn labels; RadioButtonLabeled answers true for ClickLabel, standing in for a click.</summary>
    public static class Widgets
    {
        public static readonly List<string> Drawn = new List<string>();
        public static string ClickLabel;
        private static int clickIndex = -1;
        private static int radioIndex;

        /// <summary>Makes the next RadioButtonLabeled call with this label, at this occurrence, answer true.</summary>
        public static void Click(string label, int occurrence = 0)
        {
            ClickLabel = label;
            clickIndex = occurrence;
            radioIndex = 0;
        }

        public static void Label(Rect rect, string label) => Drawn.Add(label);

        public static bool RadioButtonLabeled(Rect rect, string labelText, bool chosen)
        {
            Drawn.Add((chosen ? "(*) " : "( ) ") + labelText);
            if (labelText != ClickLabel)
            {
                return false;
            }
            if (radioIndex++ != clickIndex)
            {
                return false;
            }
            ClickLabel = null;
            return true;
        }
    }

    public class Listing_Standard
    {
        public float CurHeight { get; private set; }

        public void Begin(Rect rect) { CurHeight = 0f; }
        public void Label(string label) { Widgets.Drawn.Add(label); CurHeight += Text.LineHeight; }
        public void Gap(float gapHeight = 12f) { CurHeight += gapHeight; }
        public void End() { }
    }
}

namespace RimWorld
{
    using Verse;

    public enum AlertPriority { Medium, High, Critical }

    public struct AlertReport
    {
        public bool active;
        public List<Thing> culprits;

        public static AlertReport CulpritsAre(List<Pawn> pawns) =>
            new AlertReport { active = pawns != null && pawns.Count > 0, culprits = pawns?.Cast<Thing>().ToList() };

        public static implicit operator AlertReport(bool b) => new AlertReport { active = b };
    }

    public abstract class Alert
    {
        public string defaultLabel;
        public AlertPriority defaultPriority;

        public abstract AlertReport GetReport();
        public virtual TaggedString GetExplanation() => "";
        public virtual string GetLabel() => defaultLabel;
    }

    public abstract class Alert_Critical : Alert
    {
        protected Alert_Critical() { defaultPriority = AlertPriority.Critical; }
    }

    public static class PawnsFinder
    {
        public static List<Pawn> AllMaps_FreeColonistsSpawned =>
            Find.Maps?.SelectMany(m => m.mapPawns.FreeColonistsSpawned).ToList() ?? new List<Pawn>();
    }
}
