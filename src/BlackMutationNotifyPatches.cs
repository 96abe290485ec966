/*
 * Patches RimWorld's hediff and ability methods, and an optional skill utility, at startup so that
 * changes that can affect the black mutation or Lotl Qi style state call into
 * HediffComp_BlackMutationState. Severity changes and additions of the Lotl Qi hediff first
 * normalize it against the meridians and then notify. Additions and removals of the listed
 * mutation, Qi and style hediffs notify, and every ability gain notifies. Removing a style hediff
 * or uninstalling a main style skill clears the matching activated style before notifying, unless
 * the state class reports that it is removing the style hediff itself.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace Mature_Moelotl
{
	[StaticConstructorOnStartup]
	internal static class BlackMutationNotifyPatches
	{
		/// <summary>
		/// A single Harmony instance under its own id holds every patch made below.
		/// </summary>
		private static readonly Harmony Harmony = new Harmony("Mature_Moelotl.BlackMutationNotify");

		static BlackMutationNotifyPatches()
		{
			PatchHediffSeveritySetter();
			PatchHediffAddsAndRemoves();
			PatchAbilities();
			PatchMoeLotlQiSkillRemoval();
		}

		private static void PatchHediffSeveritySetter()
		{
			// The setter postfix fires on every severity write of every hediff, so PostSetSeverity
			// filters by defName before doing any work.
			MethodInfo severitySetter = AccessTools.PropertySetter(typeof(Hediff), nameof(Hediff.Severity));
			if (severitySetter != null)
			{
				Harmony.Patch(
					severitySetter,
					postfix: new HarmonyMethod(typeof(BlackMutationNotifyPatches), nameof(PostSetSeverity))
				);
			}
		}

		private static void PatchHediffAddsAndRemoves()
		{
			// Each declared AddHediff overload is sorted by shape. One taking a HediffDef and
			// returning the new Hediff gets the __result postfix, and one taking an existing
			// Hediff and returning void gets the parameter postfix; any other shape is left
			// unpatched.
			foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Pawn_HealthTracker))
				.Where(m => m.Name == "AddHediff"))
			{
				ParameterInfo[] parameters = method.GetParameters();
				if (parameters.Length == 0)
				{
					continue;
				}

				Type firstParam = parameters[0].ParameterType;
				if (firstParam == typeof(HediffDef) && method.ReturnType == typeof(Hediff))
				{
					Harmony.Patch(
						method,
						postfix: new HarmonyMethod(typeof(BlackMutationNotifyPatches), nameof(PostAddHediffFromDef))
					);
					continue;
				}

				if (firstParam == typeof(Hediff) && method.ReturnType == typeof(void))
				{
					Harmony.Patch(
						method,
						postfix: new HarmonyMethod(typeof(BlackMutationNotifyPatches), nameof(PostAddHediffExisting))
					);
				}
			}

			MethodInfo removeMethod = AccessTools.Method(typeof(Pawn_HealthTracker), "RemoveHediff");
			if (removeMethod != null)
			{
				Harmony.Patch(
					removeMethod,
					postfix: new HarmonyMethod(typeof(BlackMutationNotifyPatches), nameof(PostRemoveHediff))
				);
			}
		}

		private static void PatchAbilities()
		{
			foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Pawn_AbilityTracker))
				.Where(m => m.Name == "GainAbility"))
			{
				Harmony.Patch(
					method,
					postfix: new HarmonyMethod(typeof(BlackMutationNotifyPatches), nameof(PostGainAbility))
				);
			}
		}

		private static void PatchMoeLotlQiSkillRemoval()
		{
			// Types are resolved by name, so this class needs no compile-time reference to them;
			// if a lookup fails, the patches that need it are skipped.
			Type utilityType = AccessTools.TypeByName("Axolotl.MoeLotlQiSkillUtility");
			Type skillType = AccessTools.TypeByName("Axolotl.MoeLotlQiSkill");
			Type skillDefType = AccessTools.TypeByName("Axolotl.MoeLotlQiSkillDef");
			if (utilityType != null && skillType != null)
			{
				MethodInfo uninstallMethod = AccessTools.Method(utilityType, "Action_UninstallSkill", new Type[]
				{
					typeof(Pawn),
					skillType
				});
				if (uninstallMethod != null)
				{
					Harmony.Patch(
						uninstallMethod,
						postfix: new HarmonyMethod(typeof(BlackMutationNotifyPatches), nameof(PostUninstallMoeLotlQiSkill))
					);
				}
			}

			if (utilityType != null && skillDefType != null)
			{
				MethodInfo removeByDefMethod = AccessTools.Method(utilityType, "RemoveMoeLotlQiSkillFromPawn", new Type[]
				{
					typeof(Pawn),
					skillDefType
				});
				if (removeByDefMethod != null)
				{
					Harmony.Patch(
						removeByDefMethod,
						postfix: new HarmonyMethod(typeof(BlackMutationNotifyPatches), nameof(PostRemoveMoeLotlQiSkillFromPawn))
					);
				}
			}
		}

		private static void PostSetSeverity(Hediff __instance)
		{
			Pawn pawn = __instance?.pawn;
			if (pawn == null)
			{
				return;
			}

			// Only Lotl Qi severity matters here; normalization runs before the notification, so
			// the state change sees the adjusted hediff.
			if (__instance.def?.defName == "Axolotl_LotlQi")
			{
				HediffComp_BlackMutationState.NormalizeLotlQiToMeridians(pawn);
				HediffComp_BlackMutationState.NotifyMutationStateChanged(pawn);
			}
		}

		private static void PostAddHediffFromDef(Pawn_HealthTracker __instance, Hediff __result)
		{
			Pawn pawn = GetPawnFromHealthTracker(__instance);
			if (pawn == null || __result?.def == null)
			{
				return;
			}

			ProcessAddedHediff(pawn, __result);
		}

		/// <summary>
		/// Harmony fills hediff by matching the patched method's parameter name, so renaming it
		/// breaks the binding.
		/// </summary>
		private static void PostAddHediffExisting(Pawn_HealthTracker __instance, Hediff hediff)
		{
			Pawn pawn = GetPawnFromHealthTracker(__instance);
			if (pawn == null || hediff?.def == null)
			{
				return;
			}

			ProcessAddedHediff(pawn, hediff);
		}

		private static void ProcessAddedHediff(Pawn pawn, Hediff hediff)
		{
			if (pawn == null || hediff?.def == null)
			{
				return;
			}

			// Lotl Qi is also in the relevant list, so an added Qi hediff is normalized first and
			// then notified.
			if (hediff.def.defName == "Axolotl_LotlQi")
			{
				HediffComp_BlackMutationState.NormalizeLotlQiToMeridians(pawn);
			}

			if (IsRelevantHediff(hediff.def.defName))
			{
				HediffComp_BlackMutationState.NotifyMutationStateChanged(pawn);
			}
		}

		private static void PostRemoveHediff(Pawn_HealthTracker __instance, Hediff hediff)
		{
			Pawn pawn = GetPawnFromHealthTracker(__instance);
			if (pawn == null || hediff?.def == null)
			{
				return;
			}

			if (IsRelevantHediff(hediff.def.defName))
			{
				if (IsStyleHediff(hediff.def.defName))
				{
					// The flag is set while the mutation state removes a style hediff itself;
					// returning skips both the style clearing and the notify, so that removal does
					// not feed back into the state.
					if (HediffComp_BlackMutationState.IsInternallyRemovingStyleHediff)
					{
						return;
					}
					HediffComp_BlackMutationState.ClearActivatedStyleForRemovedStyleHediff(pawn, hediff.def.defName);
				}
				HediffComp_BlackMutationState.NotifyMutationStateChanged(pawn);
			}
		}

		private static void PostGainAbility(Pawn_AbilityTracker __instance)
		{
			Pawn pawn = __instance?.pawn;
			if (pawn == null)
			{
				return;
			}

			// There is no ability filter, so any gained ability triggers a state check.
			HediffComp_BlackMutationState.NotifyMutationStateChanged(pawn);
		}

		/// <summary>
		/// Harmony binds user and skill to the original method's parameters by name; skill is typed
		/// object because its type is known only by reflection.
		/// </summary>
		private static void PostUninstallMoeLotlQiSkill(Pawn user, object skill)
		{
			string defName = GetMoeLotlQiSkillDefName(skill);
			// Only the five main style skills clear an activated style; other skills return
			// without notifying.
			if (!IsMainStyleSkill(defName))
			{
				return;
			}

			HediffComp_BlackMutationState.ClearActivatedStyleForUninstalledSkill(user, defName);
			HediffComp_BlackMutationState.NotifyMutationStateChanged(user);
		}

		private static void PostRemoveMoeLotlQiSkillFromPawn(Pawn targetPawn, object def)
		{
			string defName = GetDefName(def);
			if (!IsMainStyleSkill(defName))
			{
				return;
			}

			HediffComp_BlackMutationState.ClearActivatedStyleForUninstalledSkill(targetPawn, defName);
			HediffComp_BlackMutationState.NotifyMutationStateChanged(targetPawn);
		}

		private static string GetMoeLotlQiSkillDefName(object skill)
		{
			if (skill == null)
			{
				return null;
			}

			// Reads a field named def by reflection; a missing field or a value that is not a Def
			// yields null, which fails the main-style check.
			FieldInfo defField = AccessTools.Field(skill.GetType(), "def");
			object def = defField?.GetValue(skill);
			return GetDefName(def);
		}

		private static string GetDefName(object def)
		{
			return (def as Def)?.defName;
		}

		/// <summary>
		/// These are the five style names plus the mutation and Qi hediffs; IsStyleHediff is this
		/// list minus those two.
		/// </summary>
		private static bool IsRelevantHediff(string defName)
		{
			return defName == "Axolotl_BlackMutation"
				|| defName == "Axolotl_LotlQi"
				|| defName == "Axolotl_LotlQiChangeStyle_Thunder"
				|| defName == "Axolotl_LotlQiChangeStyle_Water"
				|| defName == "Axolotl_LotlQiChangeStyle_Fire"
				|| defName == "Axolotl_LotlQiChangeStyle_Flower"
				|| defName == "Axolotl_LotlQiChangeStyle_Rock";
		}

		private static bool IsStyleHediff(string defName)
		{
			return defName == "Axolotl_LotlQiChangeStyle_Thunder"
				|| defName == "Axolotl_LotlQiChangeStyle_Water"
				|| defName == "Axolotl_LotlQiChangeStyle_Fire"
				|| defName == "Axolotl_LotlQiChangeStyle_Flower"
				|| defName == "Axolotl_LotlQiChangeStyle_Rock";
		}

		private static bool IsMainStyleSkill(string defName)
		{
			return defName == "Axolotl_MainSkill_Thunder"
				|| defName == "Axolotl_MainSkill_Water"
				|| defName == "Axolotl_MainSkill_Fire"
				|| defName == "Axolotl_MainSkill_Flower"
				|| defName == "Axolotl_MainSkill_Rock";
		}

		private static Pawn GetPawnFromHealthTracker(Pawn_HealthTracker tracker)
		{
			if (tracker == null) return null;
			// Reads the tracker's field named pawn through Traverse.
			return Traverse.Create(tracker).Field("pawn").GetValue<Pawn>();
		}
	}
}
