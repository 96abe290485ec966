// Stand-in for the game's basic types (cells, targets, ranges, curves, randomness, log, text), not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum Gender { None, Male, Female }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public bool IsValid => y >= 0;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 c && c == this;
        public override int GetHashCode() => (x * 397) ^ (z * 7919) ^ y;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";

        public static IntVec3 FromString(string text)
        {
            int[] v = text.Trim('(', ')').Split(',').Select(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new IntVec3(v[0], v[1], v[2]);
        }

        public int DistanceToSquared(IntVec3 b) => (x - b.x) * (x - b.x) + (z - b.z) * (z - b.z);
        public float DistanceTo(IntVec3 b) => (float)Math.Sqrt(DistanceToSquared(b));
        public bool InHorDistOf(IntVec3 b, float maxDist) => DistanceToSquared(b) <= maxDist * maxDist;
        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
    }

    public struct Rot4
    {
        private byte rotInt;
        public Rot4(int rot) { rotInt = (byte)(rot & 3); }
        public static Rot4 North => new Rot4(0);

        public IntVec3 FacingCell
        {
            get
            {
                switch (rotInt)
                {
                    case 0: return new IntVec3(0, 0, 1);
                    case 1: return new IntVec3(1, 0, 0);
                    case 2: return new IntVec3(0, 0, -1);
                    default: return new IntVec3(-1, 0, 0);
                }
            }
        }
    }

    public struct IntRange
    {
        public int min, max;
        public IntRange(int min, int max) { this.min = min; this.max = max; }
        public int TrueMax => Math.Max(min, max);
        public int RandomInRange => Rand.RangeInclusive(min, max);

        public static IntRange FromString(string text)
        {
            string[] parts = text.Split('~');
            int a = int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
            return new IntRange(a, parts.Length > 1 ? int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) : a);
        }
    }

    public struct FloatRange
    {
        public float min, max;
        public FloatRange(float min, float max) { this.min = min; this.max = max; }
    }

    public struct CurvePoint
    {
        public float x, y;
        public CurvePoint(float x, float y) { this.x = x; this.y = y; }
    }

    /// <summary>Piecewise-linear curve, held flat beyond its first and last points.</summary>
    public class SimpleCurve : IEnumerable<CurvePoint>
    {
        public List<CurvePoint> points = new List<CurvePoint>();

        public void Add(CurvePoint point, bool sort = true)
        {
            points.Add(point);
            if (sort)
            {
                points.Sort((a, b) => a.x.CompareTo(b.x));
            }
        }

        public float Evaluate(float x)
        {
            if (points.Count == 0) return 0f;
            if (x <= points[0].x) return points[0].y;
            for (int i = 1; i < points.Count; i++)
            {
                if (x <= points[i].x)
                {
                    CurvePoint a = points[i - 1], b = points[i];
                    return a.y + (b.y - a.y) * (x - a.x) / (b.x - a.x);
                }
            }
            return points[points.Count - 1].y;
        }

        public IEnumerator<CurvePoint> GetEnumerator() => points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct TargetInfo
    {
        private readonly IntVec3 cell;
        private readonly Map map;
        public TargetInfo(IntVec3 cell, Map map) { this.cell = cell; this.map = map; }
        public IntVec3 Cell => cell;
        public Map Map => map;
    }

    public struct LocalTargetInfo
    {
        private readonly Thing thing;
        private readonly IntVec3 cell;

        public LocalTargetInfo(Thing thing) { this.thing = thing; cell = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thing = null; this.cell = cell; }

        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public Thing Thing => thing;
        public Pawn Pawn => thing as Pawn;
        public bool IsValid => thing != null || cell.IsValid;
        public IntVec3 Cell => thing != null ? thing.PositionHeld : cell;

        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
        public override string ToString() => thing != null ? thing.LabelShortCap : cell.ToString();
    }

    public class LookTargets
    {
        public List<Thing> things = new List<Thing>();
        public static implicit operator LookTargets(Thing t) => new LookTargets { things = { t } };
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public string RawText => text ?? "";
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static implicit operator string(TaggedString s) => s.RawText;
        public override string ToString() => RawText;
    }

    /// <summary>
    /// Entries are only gathered in this list, each prefixed with its kind, as in "Warning: text";
    /// the game shows them in its debug log window.
    /// </summary>
    public static class Log
    {
        public static readonly List<string> Entries = new List<string>();

        public static void Message(string text) => Add("Message", text);
        public static void Warning(string text) => Add("Warning", text);
        public static void Error(string text) => Add("Error", text);

        private static void Add(string kind, string text)
        {
            lock (Entries)
            {
                Entries.Add(kind + ": " + text);
            }
        }
    }

    /// <summary>
    /// Each thread gets its own System.Random seeded with 42, so runs repeat exactly unless Seed is
    /// set; the game uses a generator of its own rather than System.Random.
    /// </summary>
    public static class Rand
    {
        [ThreadStatic] private static System.Random random;
        private static System.Random R => random ?? (random = new System.Random(42));

        public static int Seed { set { random = new System.Random(value); } }
        public static float Value => (float)R.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * Value;
        public static int Range(int min, int max) => max <= min ? min : R.Next(min, max);
        public static int RangeInclusive(int min, int max) => R.Next(min, max + 1);
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            IList<T> list = source as IList<T> ?? source.ToList();
            return list.Count == 0 ? default : list[Rand.Range(0, list.Count)];
        }
    }

    public static class Gen
    {
        public static int HashOffset(this int number) => (int)((uint)(number * 2654435761u) % 100000u);

        public static bool IsHashIntervalTick(this Thing t, int interval) =>
            interval > 0 && (Find.TickManager.TicksGame + t.thingIDNumber.HashOffset()) % interval == 0;

        public static Vector3 Yto0(this Vector3 v) => new Vector3(v.x, 0f, v.z);
        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)Math.Floor(v.x), 0, (int)Math.Floor(v.z));
    }

    public static class GenRadial
    {
        /// <summary>
        /// Only cells out to radius 10 (squared distance 100) are here, so RadialCellsAround and
        /// NumCellsInRadius quietly stop at 10 for any larger radius; the game's pattern reaches
        /// much farther.
        /// </summary>
        public static readonly IntVec3[] RadialPattern = BuildPattern(10);

        public static int NumCellsInRadius(float radius) => RadialPattern.Count(c => c.DistanceToSquared(IntVec3.Zero) <= radius * radius);

        private static IntVec3[] BuildPattern(int radius)
        {
            List<IntVec3> cells = new List<IntVec3>();
            for (int x = -radius; x <= radius; x++)
            {
                for (int z = -radius; z <= radius; z++)
                {
                    cells.Add(new IntVec3(x, 0, z));
                }
            }
            return cells.Where(c => c.DistanceToSquared(IntVec3.Zero) <= radius * radius)
                .OrderBy(c => c.DistanceToSquared(IntVec3.Zero)).ToArray();
        }

        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            foreach (IntVec3 offset in RadialPattern)
            {
                if (offset.DistanceToSquared(IntVec3.Zero) > radius * radius)
                {
                    yield break;
                }
                if (useCenter || offset != IntVec3.Zero)
                {
                    yield return center + offset;
                }
            }
        }
    }

    public static class GenSight
    {
        /// <summary>The cells of the straight line from a to b, both ends included.</summary>
        public static List<IntVec3> BresenhamCellsBetween(IntVec3 a, IntVec3 b)
        {
            List<IntVec3> cells = new List<IntVec3>();
            int dx = Math.Abs(b.x - a.x), dz = Math.Abs(b.z - a.z);
            int sx = a.x < b.x ? 1 : -1, sz = a.z < b.z ? 1 : -1;
            int err = dx - dz, x = a.x, z = a.z;
            while (true)
            {
                cells.Add(new IntVec3(x, 0, z));
                if (x == b.x && z == b.z) break;
                int e2 = 2 * err;
                if (e2 > -dz) { err -= dz; x += sx; }
                if (e2 < dx) { err += dx; z += sz; }
            }
            return cells;
        }
    }

    public static class CellFinder
    {
        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius, Predicate<IntVec3> extraValidator = null)
        {
            List<IntVec3> cells = GenRadial.RadialCellsAround(root, radius, true)
                .Where(c => c.InBounds(map) && c.Walkable(map) && (extraValidator == null || extraValidator(c))).ToList();
            return cells.Count > 0 ? cells.RandomElement() : root;
        }
    }
}

namespace Verse.Sound
{
    /// <summary>Sounds are not played by the stand-in.</summary>
    public static class SoundStarter
    {
    }
}

namespace RimWorld
{
    using Verse;

    public static class RCellFinder
    {
        /// <summary>
        /// A single search is made in a radius clamped to 1 through 10, and maxSearchRadius is
        /// ignored; the game widens its search when nothing is found. With a starting radius of 5
        /// and no valid cell within 5, this gives false and Invalid.
        /// </summary>
        public static bool TryFindRandomCellNearWith(IntVec3 near, Predicate<IntVec3> validator, Map map, out IntVec3 result, int startingSearchRadius = 5, int maxSearchRadius = int.MaxValue)
        {
            int radius = Math.Min(Math.Max(1, startingSearchRadius), 10);
            List<IntVec3> cells = GenRadial.RadialCellsAround(near, radius, true).Where(c => c.InBounds(map) && validator(c)).ToList();
            result = cells.Count > 0 ? cells.RandomElement() : IntVec3.Invalid;
            return cells.Count > 0;
        }
    }
}
