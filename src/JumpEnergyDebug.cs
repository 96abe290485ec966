/*
 * Logging helpers for the energy cost. Log prints only while Enabled is set, which is off by
 * default, so callers pay only for building their message strings.
 */
using System.Linq;
using RimWorld;
using Verse;

namespace Mature_Moelotl
{
    internal static class JumpEnergyDebug
    {
        public static bool Enabled = false;

        public static void Log(string message)
        {
            if (!Enabled)
            {
                return;
            }

            Verse.Log.Message("[Mature_Moelotl][JumpEnergy] " + message);
        }

        public static float GetLotlQiSeverity(Pawn pawn)
        {
            HediffDef lotlQiDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_LotlQi");
            Hediff hediff = pawn?.health?.hediffSet?.GetFirstHediffOfDef(lotlQiDef);
            // Returns -1 when the pawn, its hediffs or the hediff are missing, so logs can tell
            // absence apart from a real severity of 0.
            return hediff?.Severity ?? -1f;
        }

        public static string DescribeEffectComps(Ability ability)
        {
            if (ability?.EffectComps == null)
            {
                return "null";
            }

            // Lists the full type names of the ability's non-null effect comps, separated by
            // commas, or returns the text null when the ability or its list is null.
            return string.Join(",", ability.EffectComps.Where(c => c != null).Select(c => c.GetType().FullName));
        }
    }
}
