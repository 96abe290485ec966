/*
 * Registers two Harmony patches at startup, each only when its target type and method can be found
 * by name. A postfix on Pawn_MeleeVerbs.TryMeleeAttack reads the attacker from the instance's pawn
 * field through reflection. It then hands the attacker and the target pawn to FirePunchUtility. A
 * finalizer on Axolotl.ThingComp_UseAxolotlEnergyThing.UseEffect turns any exception thrown there
 * into a logged warning.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace Mature_Moelotl
{
    [StaticConstructorOnStartup]
    public static class FirePunchAndCompatibilityPatches
    {
        static FirePunchAndCompatibilityPatches()
        {
            Harmony harmony = new Harmony("Mature_Moelotl.FirePunchAndCompatibility");

            // Tries the namespace-qualified name first and falls back to the bare type name.
            Type pawnMeleeVerbsType = AccessTools.TypeByName("Verse.Pawn_MeleeVerbs")
                                      ?? AccessTools.TypeByName("Pawn_MeleeVerbs");
            if (pawnMeleeVerbsType != null)
            {
                MethodInfo tryMeleeAttack = AccessTools.Method(pawnMeleeVerbsType, "TryMeleeAttack");
                if (tryMeleeAttack != null)
                {
                    harmony.Patch(tryMeleeAttack, postfix: new HarmonyMethod(typeof(FirePunchAndCompatibilityPatches), nameof(PostTryMeleeAttack)));
                }
            }

            Type useThingType = AccessTools.TypeByName("Axolotl.ThingComp_UseAxolotlEnergyThing");
            if (useThingType != null)
            {
                MethodInfo useEffect = AccessTools.Method(useThingType, "UseEffect");
                if (useEffect != null)
                {
                    harmony.Patch(useEffect, finalizer: new HarmonyMethod(typeof(FirePunchAndCompatibilityPatches), nameof(UseEffectFinalizer)));
                }
            }
        }

        private static void PostTryMeleeAttack(object __instance, Thing target, bool __result)
        {
            // A false result means the melee attack did not go through, so no burn is attempted.
            if (!__result)
            {
                return;
            }

            // If the instance has no field called pawn, the field lookup returns null and the ?.
            // chain leaves attacker null.
            Pawn attacker = AccessTools.Field(__instance?.GetType(), "pawn")?.GetValue(__instance) as Pawn;
            Pawn victim = target as Pawn;
            if (attacker == null || victim == null)
            {
                return;
            }

            FirePunchUtility.TryApplyOnMeleeHit(attacker, victim);
        }

        /// <summary>UseEffect 内若有异常，不要把异常传给 Harmony 当成致命错误。</summary>
        private static Exception UseEffectFinalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Log.Warning("[Mature_Moelotl] Suppressed upstream UseAxolotlEnergyThing exception: " + __exception);
            }

            // Returning null tells Harmony the exception is handled, so UseEffect's caller carries
            // on as if it had returned normally.
            return null;
        }
    }
}
