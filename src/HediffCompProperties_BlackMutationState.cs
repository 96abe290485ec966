/*
 * Holds settings for HediffComp_BlackMutationState as public fields with defaults, which a def's
 * XML can override. They cover a visual mode with two hair options and three severity values. They
 * also name the defs for abilities, head types and visual ailments.
 */
using Verse;

namespace Mature_Moelotl
{
    public class HediffCompProperties_BlackMutationState : HediffCompProperties
    {
        /// <summary>
        /// The default mode keeps both a human head and a human body.
        /// </summary>
        public BlackMutationVisualMode visualMode = BlackMutationVisualMode.HumanHeadHumanBody;
        public bool recolorHairToDarkBlueBlack = true;
        public bool hideHair = false;
        /// <summary>
        /// The three severity values default to 1, 3 and 3.
        /// </summary>
        public float firstMeridianSlashUnlockSeverity = 1f;
        public float lotlQiMaxSeverity = 3f;
        public float blackSkillUnlockSeverity = 3f;

        /// <summary>
        /// After the first two names, the ability names come in default and black pairs for six
        /// kinds: slash, thunder, water, fire, flower and rock. One more black name follows the
        /// pairs.
        /// </summary>
        public string lotlQiDefName = "Axolotl_LotlQi";
        public string breakTailAbilityDefName = "Axolotl_BreakTaillForSurvival";
        public string defaultSlashAbilityDefName = "Axolotl_SwordAura";
        public string blackSlashAbilityDefName = "B_Axolotl_BlackDragon_Slash";
        public string defaultThunderAbilityDefName = "B_Axolotl_Thunder_Leap";
        public string blackThunderAbilityDefName = "B_Axolotl_Magnetic_Rotate";
        public string defaultWaterAbilityDefName = "B_Axolotl_Water_Leap";
        public string blackWaterAbilityDefName = "B_Axolotl_Water_HornedShark";
        public string defaultFireAbilityDefName = "B_Axolotl_Fire_Leap";
        public string blackFireAbilityDefName = "B_Axolotl_Fire_Punch";
        public string defaultFlowerAbilityDefName = "B_Axolotl_Flower_Leap";
        public string blackFlowerAbilityDefName = "B_Axolotl_Flower_DeathArray";
        public string defaultRockAbilityDefName = "B_Axolotl_Rock_Leap";
        public string blackRockAbilityDefName = "B_Axolotl_Crystal_Curse";
        public string blackBaseJumpAbilityDefName = "B_Axolotl_Black_SkillMove";

        /// <summary>
        /// There are four head-type names, two of them split by gender, and then three visual
        /// ailment names.
        /// </summary>
        public string humanHeadTypeDefName = "Axolotl_BlackMutation_HumanHead";
        public string axolotlSet2FemaleHeadTypeDefName = "Axolotl_BlackMutation_Set2Head_Female";
        public string axolotlSet2MaleHeadTypeDefName = "Axolotl_BlackMutation_Set2Head_Male";
        public string salamanderHeadTypeDefName = "Axolotl_BlackMutation_SalamanderHead";
        public string visualHediffHumanName = "Axolotl_BlackMutation_Vis_Human";
        public string visualHediffAxolotlBodyName = "Axolotl_BlackMutation_Vis_AxolotlBody";
        public string visualHediffSalamanderNoHairName = "Axolotl_BlackMutation_Vis_SalamanderNoHair";

        public HediffCompProperties_BlackMutationState()
        {
            // Ties these settings to HediffComp_BlackMutationState, so the game builds that comp
            // from them.
            compClass = typeof(HediffComp_BlackMutationState);
        }
    }
}
