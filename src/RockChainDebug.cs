/*
 * Logging helpers with a rock-chain prefix. Log prints only while Enabled is true; Cell and Vec
 * format coordinates for messages, Vec to three decimals.
 */
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    internal static class RockChainDebug
    {
        public static bool Enabled = true;

        public static void Log(string message)
        {
            if (!Enabled)
            {
                return;
            }

            Verse.Log.Message("[Mature_Moelotl][RockChain] " + message);
        }

        public static string Cell(IntVec3 c)
        {
            return "(" + c.x + "," + c.y + "," + c.z + ")";
        }

        public static string Vec(Vector3 v)
        {
            return "(" + v.x.ToString("F3") + "," + v.y.ToString("F3") + "," + v.z.ToString("F3") + ")";
        }
    }
}
