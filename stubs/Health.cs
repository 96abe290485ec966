// Stand-in for the game's health system (hediffs, their comps, the health tracker), not the game.
// Adding, removing and ticking call the hediff and comp hooks as the game does; injuries add up to
// downing and death.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public class Hediff : IExposable, ILoadReferenceable
    {
        private static int nextLoadId = 1;

        public HediffDef def;
        public Pawn pawn;
        public int ageTicks;
        public int loadID;
        protected float severityInt;
        private BodyPartRecord part;

        public BodyPartRecord Part { get => part; set => part = value; }

        public virtual float Severity
        {
            get => severityInt;
            set => severityInt = Mathf.Clamp(value, def.minSeverity, def.maxSeverity);
        }

        public virtual bool Visible => true;
        public virtual string LabelInBrackets => null;
        public virtual string Label => def.label + (string.IsNullOrEmpty(LabelInBrackets) ? "" : " (" + LabelInBrackets + ")");
        public virtual bool ShouldRemove => Severity <= 0f;

        public string GetUniqueLoadID() => "Hediff_" + loadID;

        internal void SetLoadId() => loadID = nextLoadId++;

        public virtual void PostMake()
        {
            severityInt = Mathf.Clamp(def.initialSeverity, def.minSeverity, def.maxSeverity);
        }

        public virtual void PostAdd(DamageInfo? dinfo) { }
        public virtual void PostRemoved() { }
        public virtual void Tick() { ageTicks++; }
        public virtual void PostTick() { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref ageTicks, "ageTicks");
            Scribe_Values.Look(ref severityInt, "severity");
        }

        public override string ToString() => def?.defName + " " + Severity;
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        public override void PostMake()
        {
            base.PostMake();
            InitializeComps();
            foreach (HediffComp comp in comps.ToList())
            {
                comp.CompPostMake();
            }
        }

        public void InitializeComps()
        {
            comps = new List<HediffComp>();
            foreach (HediffCompProperties props in def.comps)
            {
                HediffComp comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.props = props;
                comp.parent = this;
                comps.Add(comp);
            }
        }

        public override void PostAdd(DamageInfo? dinfo)
        {
            foreach (HediffComp comp in comps.ToList())
            {
                comp.CompPostPostAdd(dinfo);
            }
        }

        public override void PostRemoved()
        {
            foreach (HediffComp comp in comps.ToList())
            {
                comp.CompPostPostRemoved();
            }
        }

        public override void PostTick()
        {
            float severityAdjustment = 0f;
            foreach (HediffComp comp in comps.ToList())
            {
                comp.CompPostTick(ref severityAdjustment);
            }
            if (severityAdjustment != 0f)
            {
                Severity += severityAdjustment;
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                InitializeComps();
            }
            foreach (HediffComp comp in comps)
            {
                comp.CompExposeData();
            }
        }
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;

        public Pawn Pawn => parent?.pawn;
        public HediffDef Def => parent.def;

        public virtual void CompPostMake() { }
        public virtual void CompPostPostAdd(DamageInfo? dinfo) { }
        public virtual void CompPostPostRemoved() { }
        public virtual void CompPostTick(ref float severityAdjustment) { }
        public virtual void CompExposeData() { }
    }

    public class Hediff_Injury : HediffWithComps
    {
        public void Heal(float amount)
        {
            Severity -= amount;
        }
    }

    public static class HediffUtility
    {
        public static T TryGetComp<T>(this Hediff hd) where T : HediffComp =>
            (hd as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();

        public static bool IsPermanent(this Hediff hd) => false;
        public static bool CanHealNaturally(this Hediff_Injury hd) => !hd.IsPermanent();
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            hediff.SetLoadId();
            hediff.PostMake();
            return hediff;
        }
    }

    public class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();

        public HediffSet(Pawn pawn) { this.pawn = pawn; }

        public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) =>
            def == null ? null : hediffs.FirstOrDefault(h => h.def == def && (!mustBeVisible || h.Visible));

        public bool HasHediff(HediffDef def, bool mustBeVisible = false) => GetFirstHediffOfDef(def, mustBeVisible) != null;

        public float InjurySeverity => hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity);

        public void AddDirect(Hediff hediff, DamageInfo? dinfo = null)
        {
            hediffs.Add(hediff);
            hediff.PostAdd(dinfo);
        }
    }

    public class SummaryHealthHandler
    {
        private readonly Pawn pawn;
        public SummaryHealthHandler(Pawn pawn) { this.pawn = pawn; }

        public float SummaryHealthPercent => Mathf.Clamp01(1f - pawn.health.hediffSet.InjurySeverity / pawn.MaxHealth);
    }

    public class Pawn_HealthTracker
    {
        public const float DownedBelowHealthPercent = 0.4f;

        private readonly Pawn pawn;
        public HediffSet hediffSet;
        public SummaryHealthHandler summaryHealth;
        private bool dead;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
            summaryHealth = new SummaryHealthHandler(pawn);
        }

        public bool Dead => dead;
        public bool Downed => !dead && summaryHealth.SummaryHealthPercent < DownedBelowHealthPercent;

        internal void SetDead() => dead = true;

        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            Hediff hediff = HediffMaker.MakeHediff(def, pawn, part);
            AddHediff(hediff, part, dinfo, result);
            return hediff;
        }

        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            if (part != null)
            {
                hediff.Part = part;
            }
            hediff.pawn = pawn;
            hediffSet.AddDirect(hediff, dinfo);
            CheckForDeath(dinfo, hediff);
        }

        public void RemoveHediff(Hediff hediff)
        {
            if (hediffSet.hediffs.Remove(hediff))
            {
                hediff.PostRemoved();
            }
        }

        private void CheckForDeath(DamageInfo? dinfo, Hediff culprit)
        {
            if (!dead && hediffSet.InjurySeverity >= pawn.MaxHealth)
            {
                pawn.Kill(dinfo, culprit);
            }
        }

        /// <summary>Ticks each hediff and its comps, then removes those whose severity fell to zero.</summary>
        public void HealthTick()
        {
            foreach (Hediff hediff in hediffSet.hediffs.ToList())
            {
                if (dead || !hediffSet.hediffs.Contains(hediff))
                {
                    continue;
                }
                hediff.Tick();
                if (!dead && hediffSet.hediffs.Contains(hediff))
                {
                    hediff.PostTick();
                }
            }
            foreach (Hediff hediff in hediffSet.hediffs.Where(h => h.ShouldRemove).ToList())
            {
                RemoveHediff(hediff);
            }
            CheckForDeath(null, null);
        }
    }
}
