/*
 * Holds the XML-settable settings for the swallowing leap: the largest body size it accepts and
 * the def name of the digest hediff. Its constructor binds these settings to
 * CompAbilityEffect_WaterConsumeLeap.
 */
using Verse;
using UnityEngine;
using RimWorld;

namespace Mature_Moelotl
{
    public class CompProperties_AbilityWaterConsumeLeap : CompProperties_AbilityEffect
    {
        // 最大体型限制
        public int maxBodySize = 3; 

        // 读取 DefName，方便 XML 直接填字符串
        public string digestHediffDefName = "Axolotl_WaterDigestState";

        public CompProperties_AbilityWaterConsumeLeap()
        {
            compClass = typeof(CompAbilityEffect_WaterConsumeLeap);
        }
    }
}
