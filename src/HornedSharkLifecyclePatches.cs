/*
 * Registers a Harmony postfix on Pawn.Kill at startup. Any pawn that still carries the summoned
 * hediff after being killed is destroyed with DestroyMode.Vanish, together with its corpse.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace Mature_Moelotl;

[StaticConstructorOnStartup]
public static class HornedSharkLifecyclePatches
{
    static HornedSharkLifecyclePatches()
    {
        var harmony = new Harmony("Mature_Moelotl.HornedSharkLifecycle");
        harmony.Patch(
            original: AccessTools.Method(typeof(Pawn), "Kill"),
            postfix: new HarmonyMethod(typeof(HornedSharkLifecyclePatches), nameof(PawnKillPostfix)));
    }

    private static void PawnKillPostfix(Pawn __instance)
    {
        Pawn pawn = __instance;
        // Pawns that are already destroyed, or have no health set, are skipped.
        if (pawn == null || pawn.Destroyed || pawn.health?.hediffSet == null)
        {
            return;
        }

        HediffDef lifeStateDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_HornedShark_Summoned");
        if (lifeStateDef == null || pawn.health.hediffSet.GetFirstHediffOfDef(lifeStateDef) == null)
        {
            return;
        }

        // A pawn killed on a map lies in its corpse, which is destroyed with it.
        ((Thing)pawn.Corpse ?? pawn).Destroy(DestroyMode.Vanish);
    }
}
