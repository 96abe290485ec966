/*
 * Gives a hediff that tracks the damage its bearer deals and, once the recent total passes a
 * threshold, stuns the bearer, re-applies an overload hediff and calls lightning on its position.
 * A Harmony postfix on Thing.TakeDamage records each hit dealt by a pawn carrying the lock into a
 * static per-pawn sample list keyed by thing id. The comp's tick shows a mote every 60 ticks, sums
 * the window and fires the overload at most once per window. The samples live only in memory,
 * while the last overload tick is saved with the comp.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace Mature_Moelotl
{
	public class HediffCompProperties_MagneticHeavenLock : HediffCompProperties
	{
		/// <summary>
		/// This is the window for summing dealt damage, and also the minimum gap between two
		/// overloads.
		/// </summary>
		public int damageWindowTicks = 300;
		/// <summary>
		/// This is how long the damage patch keeps samples; RecordDamage raises anything under 60
		/// to 60.
		/// </summary>
		public int damageRetentionTicks = 600;
		/// <summary>
		/// The recent total must exceed this value, so a total of exactly 50 does not trigger.
		/// </summary>
		public float damageThreshold = 50f;
		public int checkInterval = 60;
		public int stunTicks = 180;
		public int minimumStunTicks = 30;
		public string overloadHediffDefName = "Axolotl_MagneticHeavenLockStun";
		public float lightningScale = 1f;

		public HediffCompProperties_MagneticHeavenLock()
		{
			compClass = typeof(HediffComp_MagneticHeavenLock);
		}
	}

	public class HediffComp_MagneticHeavenLock : HediffComp
	{
		/// <summary>
		/// The value is far in the past, so the cooldown never blocks the first overload.
		/// </summary>
		private int lastOverloadTick = -999999;

		private HediffCompProperties_MagneticHeavenLock Props
		{
			get { return (HediffCompProperties_MagneticHeavenLock)props; }
		}

		public HediffCompProperties_MagneticHeavenLock Properties
		{
			get { return Props; }
		}

		public override void CompPostTick(ref float severityAdjustment)
		{
			base.CompPostTick(ref severityAdjustment);

			Pawn pawn = parent?.pawn;
			if (pawn == null || pawn.Destroyed || pawn.Map == null)
			{
				return;
			}

			// The hash interval staggers the mote per pawn; it is purely visual and runs before
			// the damage check.
			if (pawn.IsHashIntervalTick(60))
			{
				MoteThrown mote = (MoteThrown)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Mote_MagneticHeavenLock"));
				mote.Attach(pawn);
				mote.Scale = 1.2f;
				mote.rotationRate = 0f;
				mote.exactPosition = pawn.DrawPos;
				GenSpawn.Spawn(mote, pawn.Position, pawn.Map, WipeMode.Vanish);
			}

			// With the defaults, hits of 30 and 25 within the last 300 ticks sum to 55, which is
			// above 50, so the cooldown check runs next.
			float recentDamage = MagneticHeavenLockUtility.GetRecentDamage(pawn, Props.damageWindowTicks);
			if (recentDamage <= Props.damageThreshold)
			{
				return;
			}

			int nowTick = Find.TickManager?.TicksGame ?? 0;
			// 为什么：全局持续判定按频率轮询，防止瞬时高伤导致的叠加轰炸
			if (nowTick - lastOverloadTick < Props.damageWindowTicks)
			{
				return;
			}
			// The tick is stored before triggering. The Clear inside TriggerOverload also empties
			// the samples, so a second overload needs fresh damage as well as the elapsed window.
			lastOverloadTick = nowTick;

			MagneticHeavenLockUtility.TriggerOverload(pawn, Props);
		}

		public override void CompExposeData()
		{
			base.CompExposeData();
			Scribe_Values.Look(ref lastOverloadTick, "lastOverloadTick", -999999);
		}
	}

	public static class MagneticHeavenLockUtility
	{
		private struct DamageSample
		{
			public int Tick;
			public float Amount;
		}

		/// <summary>
		/// Entries are removed only by Clear, and nothing here writes them to a save.
		/// </summary>
		private static readonly Dictionary<int, List<DamageSample>> RecentDamageByPawn = new Dictionary<int, List<DamageSample>>();

		public static void RecordDamage(Pawn pawn, float amount, int retentionTicks = 600)
		{
			if (pawn == null || pawn.Destroyed || amount <= 0f)
			{
				return;
			}

			int nowTick = Find.TickManager?.TicksGame ?? 0;
			int pawnId = pawn.thingIDNumber;

			if (!RecentDamageByPawn.TryGetValue(pawnId, out List<DamageSample> samples))
			{
				samples = new List<DamageSample>();
				RecentDamageByPawn[pawnId] = samples;
			}

			samples.Add(new DamageSample
			{
				Tick = nowTick,
				Amount = amount
			});

			// Pruning runs on every hit, so a list holds only samples from the last retention
			// span.
			PruneSamples(samples, nowTick, UnityEngine.Mathf.Max(60, retentionTicks));
		}

		public static float GetRecentDamage(Pawn pawn, int windowTicks)
		{
			if (pawn == null || pawn.Destroyed)
			{
				return 0f;
			}

			int nowTick = Find.TickManager?.TicksGame ?? 0;
			int pawnId = pawn.thingIDNumber;

			if (!RecentDamageByPawn.TryGetValue(pawnId, out List<DamageSample> samples))
			{
				return 0f;
			}

			// Pruning here uses the window rather than the retention span, so samples older than
			// the window are dropped now and the sum counts only the window.
			PruneSamples(samples, nowTick, windowTicks);

			float total = 0f;
			for (int i = 0; i < samples.Count; i++)
			{
				if (nowTick - samples[i].Tick > windowTicks)
				{
					continue;
				}
				total += samples[i].Amount;
			}

			return total;
		}

		public static void Clear(Pawn pawn)
		{
			if (pawn == null)
			{
				return;
			}

			RecentDamageByPawn.Remove(pawn.thingIDNumber);
		}

		public static void TriggerOverload(Pawn pawn, HediffCompProperties_MagneticHeavenLock props)
		{
			Map map = pawn?.MapHeld;
			if (pawn?.health == null || map == null)
			{
				return;
			}

			HediffDef overloadDef = DefDatabase<HediffDef>.GetNamedSilentFail(props.overloadHediffDefName);
			if (overloadDef != null)
			{
				Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(overloadDef);
				if (existing != null)
				{
					// Removing an existing overload hediff before adding one makes each overload
					// start a fresh hediff instead of stacking.
					pawn.health.RemoveHediff(existing);
				}

				pawn.health.AddHediff(overloadDef);
			}

			// The stun lasts the larger of the two tick settings, 180 with the defaults, and the
			// pawn itself is passed as the stun source.
			pawn.stances?.stunner?.StunFor(
				UnityEngine.Mathf.Max(props.minimumStunTicks, props.stunTicks),
				pawn,
				false,
				false,
				false
			);

			map.weatherManager.eventHandler.AddEvent(new WeatherEvent_LightningStrike(map, pawn.PositionHeld));
			Clear(pawn);
		}

		private static void PruneSamples(List<DamageSample> samples, int now, int maxAgeTicks)
		{
			if (samples == null)
			{
				return;
			}

			for (int i = samples.Count - 1; i >= 0; i--)
			{
				// A sample stamped after now, as after loading an earlier save, is dropped too.
				if (now - samples[i].Tick > maxAgeTicks || samples[i].Tick > now)
				{
					samples.RemoveAt(i);
				}
			}
		}
	}

	[StaticConstructorOnStartup]
	public static class MagneticHeavenLockDamagePatch
	{
		static MagneticHeavenLockDamagePatch()
		{
			Harmony harmony = new Harmony("Mature_Moelotl.MagneticHeavenLockDamage");
			harmony.Patch(
				AccessTools.Method(typeof(Thing), nameof(Thing.TakeDamage)),
				postfix: new HarmonyMethod(typeof(MagneticHeavenLockDamagePatch), nameof(Postfix))
			);
		}

		private static void Postfix(Thing __instance, DamageInfo dinfo)
		{
			Pawn victim = __instance as Pawn;
			if (victim == null)
			{
				return;
			}

			// Damage is credited to the attacking pawn, not the victim, and self-inflicted hits
			// are ignored.
			Pawn attacker = dinfo.Instigator as Pawn;
			if (attacker == null || attacker == victim || attacker.health?.hediffSet == null)
			{
				return;
			}

			HediffDef lockDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_MagneticHeavenLock");
			if (lockDef == null || attacker.health.hediffSet.GetFirstHediffOfDef(lockDef) == null)
			{
				return;
			}

			Hediff lockHediff = attacker.health.hediffSet.GetFirstHediffOfDef(lockDef);
			// Falls back to 600 when the lock hediff has no such comp.
			int retentionTicks = 600;
			if (lockHediff != null)
			{
				HediffComp_MagneticHeavenLock lockComp = lockHediff.TryGetComp<HediffComp_MagneticHeavenLock>();
				if (lockComp != null)
				{
					retentionTicks = lockComp.Properties.damageRetentionTicks;
				}
			}
			MagneticHeavenLockUtility.RecordDamage(attacker, UnityEngine.Mathf.Max(0f, dinfo.Amount), retentionTicks);
		}
	}
}
