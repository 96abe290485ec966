/*
 * A mod settings page and the saved settings behind it, choosing one of three appearance modes
 * separately for female and male pawns. The mod constructor loads the settings into a static
 * property. The window draws a radio group per gender, writes the settings as soon as any button
 * is clicked, and shows a closing note label. Other code reads the choice through
 * GetVisualModeForGender. ExposeData also reads a single-key mode and, after loading, copies it
 * into both genders.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    public enum BlackMutationVisualMode
    {
        Auto,
        HumanHeadHumanBody,
        AxolotlHeadSalamanderBody,
        SalamanderHeadSalamanderBodyNoHair
    }

    public class BlackMutationMod : Mod
    {
        /// <summary>
        /// Assigned in the mod constructor; null until it runs.
        /// </summary>
        public static BlackMutationSettings Settings { get; private set; }

        public BlackMutationMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<BlackMutationSettings>();
        }

        public override string SettingsCategory()
        {
            return "黑螈外观";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("成体螈 认知滤镜");
            listing.Gap(6f);

            // Rows are drawn with absolute rects starting below the listing's heading, so y is
            // advanced by hand rather than by the listing.
            float y = listing.CurHeight;
            // Each row is one text line plus 6 of spacing; the gaps after the female and male
            // groups add 8 and 10 more.
            float lineHeight = Text.LineHeight + 6f;
            bool changed = false;

            Widgets.Label(new Rect(0f, y, inRect.width, Text.LineHeight), "女性 认知滤镜");
            y += lineHeight;

            // RadioButtonLabeled returns true on the frame the button is clicked; the matching
            // mode is then stored and a save is requested.
            if (Widgets.RadioButtonLabeled(new Rect(0f, y, inRect.width, lineHeight), "黑皮性感", Settings.femaleBlackMutationVisualMode == BlackMutationVisualMode.HumanHeadHumanBody))
            {
                changed = true;
                Settings.femaleBlackMutationVisualMode = BlackMutationVisualMode.HumanHeadHumanBody;
            }
            y += lineHeight;

            if (Widgets.RadioButtonLabeled(new Rect(0f, y, inRect.width, lineHeight), "磁场强者", Settings.femaleBlackMutationVisualMode == BlackMutationVisualMode.AxolotlHeadSalamanderBody))
            {
                changed = true;
                Settings.femaleBlackMutationVisualMode = BlackMutationVisualMode.AxolotlHeadSalamanderBody;
            }
            y += lineHeight;

            if (Widgets.RadioButtonLabeled(new Rect(0f, y, inRect.width, lineHeight), "漆黑大鲵", Settings.femaleBlackMutationVisualMode == BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair))
            {
                changed = true;
                Settings.femaleBlackMutationVisualMode = BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair;
            }
            y += lineHeight + 8f;

            Widgets.Label(new Rect(0f, y, inRect.width, Text.LineHeight), "男性 认知滤镜");
            y += lineHeight;

            if (Widgets.RadioButtonLabeled(new Rect(0f, y, inRect.width, lineHeight), "黑皮性感", Settings.maleBlackMutationVisualMode == BlackMutationVisualMode.HumanHeadHumanBody))
            {
                changed = true;
                Settings.maleBlackMutationVisualMode = BlackMutationVisualMode.HumanHeadHumanBody;
            }
            y += lineHeight;

            if (Widgets.RadioButtonLabeled(new Rect(0f, y, inRect.width, lineHeight), "磁场强者", Settings.maleBlackMutationVisualMode == BlackMutationVisualMode.AxolotlHeadSalamanderBody))
            {
                changed = true;
                Settings.maleBlackMutationVisualMode = BlackMutationVisualMode.AxolotlHeadSalamanderBody;
            }
            y += lineHeight;

            if (Widgets.RadioButtonLabeled(new Rect(0f, y, inRect.width, lineHeight), "漆黑大鲵", Settings.maleBlackMutationVisualMode == BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair))
            {
                changed = true;
                Settings.maleBlackMutationVisualMode = BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair;
            }
            y += lineHeight + 10f;

            Widgets.Label(new Rect(0f, y, inRect.width, Text.LineHeight * 2f), "说明：更改后需要重启游戏生效");

            listing.End();

            // Settings are written to disk on the click itself, not only when the window closes.
            if (changed)
            {
                Settings.Write();
            }
        }
    }

    public class BlackMutationSettings : ModSettings
    {
        public BlackMutationVisualMode femaleBlackMutationVisualMode = BlackMutationVisualMode.HumanHeadHumanBody;
        public BlackMutationVisualMode maleBlackMutationVisualMode = BlackMutationVisualMode.AxolotlHeadSalamanderBody;
        /// <summary>
        /// Read from the single key "blackMutationVisualMode"; Auto means there is no value to
        /// apply.
        /// </summary>
        private BlackMutationVisualMode legacyBlackMutationVisualMode = BlackMutationVisualMode.Auto;

        public BlackMutationVisualMode GetVisualModeForGender(Gender gender)
        {
            // Any gender other than Female, including None, gets the male mode.
            return gender == Gender.Female ? femaleBlackMutationVisualMode : maleBlackMutationVisualMode;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref femaleBlackMutationVisualMode, "femaleBlackMutationVisualMode", BlackMutationVisualMode.HumanHeadHumanBody);
            Scribe_Values.Look(ref maleBlackMutationVisualMode, "maleBlackMutationVisualMode", BlackMutationVisualMode.AxolotlHeadSalamanderBody);
            Scribe_Values.Look(ref legacyBlackMutationVisualMode, "blackMutationVisualMode", BlackMutationVisualMode.Auto);

            // Applied only at PostLoadInit, after all values are read. A non-Auto single-key value
            // overrides both gender modes, and resetting it to Auto makes the override happen only
            // once.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && legacyBlackMutationVisualMode != BlackMutationVisualMode.Auto)
            {
                femaleBlackMutationVisualMode = legacyBlackMutationVisualMode;
                maleBlackMutationVisualMode = legacyBlackMutationVisualMode;
                legacyBlackMutationVisualMode = BlackMutationVisualMode.Auto;
            }
        }
    }
}
