/*
 * Keeps a pawn in a transformed state while a hediff carrying this comp exists, and undoes the
 * changes when that hediff is removed. On creation it records the pawn's hair, body type, head
 * type, hair color and skin override, then sets new looks from a visual mode and adds a matching
 * marker hediff; on removal it writes the recorded looks back. Each NotifyMutationStateChanged
 * call caps the LotlQi severity and takes any stance (style) hediff off while saving its def name
 * and severity. It then grants or strips abilities from those saved values and the configured
 * severity thresholds. On removal the saved stance is put back along with the normal abilities it
 * unlocks, and a check every 60 ticks keeps a tattoo overlay mote in line with the saved stance.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Verse;

namespace Mature_Moelotl
{
    /// <summary>
    /// State comes in two kinds: fields saved in CompExposeData, and runtime references
    /// (visualHediff, the tattoo mote) that are rebuilt on demand after a load. Any new field that
    /// must outlive a reload also needs a Scribe line there.
    /// </summary>
    public class HediffComp_BlackMutationState : HediffComp
    {
        /// <summary>
        /// Hair color seen before the change. It is written back on removal, and also whenever
        /// Props turns hair recolouring off.
        /// </summary>
        private Color originalHairColor = Color.white;
        /// <summary>
        /// Recolour chosen once by GetOrCreateBlackMutationHairColor and saved together with
        /// hasBlackMutationHairColor, so the pawn keeps the same shade across repeated updates and
        /// reloads.
        /// </summary>
        private Color blackMutationHairColor = Color.white;
        private string originalHairDefName;
        /// <summary>
        /// Besides being restored on removal, this is read by ResolveVisualMode: a male pawn whose
        /// recorded body type was Hulk gets the no-hair salamander mode.
        /// </summary>
        private string originalBodyTypeDefName;
        private string originalHeadTypeDefName;
        private bool hadOriginalHair;
        /// <summary>
        /// Original skin override. hadOriginalSkinColorOverride says whether one existed, and
        /// capturedOriginalSkinColorOverride blocks a second capture, which would otherwise record
        /// the white override this comp has already applied.
        /// </summary>
        private Color originalSkinColorOverride = Color.white;
        private bool hadOriginalSkinColorOverride;
        private bool capturedOriginalSkinColorOverride;
        private bool hasBlackMutationHairColor;
        /// <summary>
        /// Set only when EnsureBreakTailAbilityRemoved actually took the ability away.
        /// RestoreBreakTailAbility regrants it only in that case, so a pawn that never had it does
        /// not gain it.
        /// </summary>
        private bool removedBreakTailAbility;
        /// <summary>
        /// Not saved. After a load it is null until EnsureVisualHediff finds the existing marker
        /// hediff by def instead of adding a second one.
        /// </summary>
        private Hediff visualHediff;
        /// <summary>
        /// Def name and severity of the stance hediff taken off the pawn. The stance jump, black
        /// special ability and tattoo choices read these saved values rather than the live hediffs,
        /// because the live stance hediffs are removed while this state lasts.
        /// </summary>
        private string activatedStyleHediffDef;
        private float activatedStyleHediffSeverity;

        /// <summary>
        /// Runtime-only overlay and the def name it was made from. Neither is saved, so after a
        /// load the next UpdateStyleTattooMote call rebuilds the overlay.
        /// </summary>
        private Mote styleTattooMote;
        private string styleTattooMoteDefName;

        /// <summary>
        /// Static and shared by every instance. It is above zero only while
        /// RemoveStyleHediffsAndRecord is removing a stance hediff. A counter rather than a bool
        /// keeps nested removals balanced, since each level adds one and takes one.
        /// </summary>
        private static int internalStyleHediffRemovalDepth;

        public HediffCompProperties_BlackMutationState Props => (HediffCompProperties_BlackMutationState)props;

        /// <summary>
        /// ApplyVisualState must run first so the original looks are captured before any later step
        /// changes body, hair or skin. The LotlQi move and the shared update follow, then a redraw.
        /// </summary>
        public override void CompPostMake()
        {
            base.CompPostMake();

            ApplyVisualState();
            NormalizeLotlQiToMeridians(Pawn);
            NotifyMutationStateChanged();
            ForceGraphicsRefresh();
        }

        /// <summary>
        /// Runs normalization and the shared update again once the hediff is on the pawn. Each step
        /// checks before it adds or removes, so repeated passes settle on the same abilities and
        /// hediffs.
        /// </summary>
        public override void CompPostPostAdd(DamageInfo? dinfo)
        {
            base.CompPostPostAdd(dinfo);

            NormalizeLotlQiToMeridians(Pawn);
            NotifyMutationStateChanged();
        }

        public override void CompExposeData()
        {
            base.CompExposeData();

            // Original looks and the skin-capture flags are saved so removal after a reload can
            // still restore them. The Color.white and false defaults apply to saves that lack
            // these keys.
            Scribe_Values.Look(ref originalHairDefName, "originalHairDefName");
            Scribe_Values.Look(ref originalBodyTypeDefName, "originalBodyTypeDefName");
            Scribe_Values.Look(ref originalHeadTypeDefName, "originalHeadTypeDefName");
            Scribe_Values.Look(ref originalHairColor, "originalHairColor", Color.white);
            Scribe_Values.Look(ref blackMutationHairColor, "blackMutationHairColor", Color.white);
            Scribe_Values.Look(ref hasBlackMutationHairColor, "hasBlackMutationHairColor", false);
            Scribe_Values.Look(ref hadOriginalHair, "hadOriginalHair", false);
            Scribe_Values.Look(ref originalSkinColorOverride, "originalSkinColorOverride", Color.white);
            Scribe_Values.Look(ref hadOriginalSkinColorOverride, "hadOriginalSkinColorOverride", false);
            Scribe_Values.Look(ref capturedOriginalSkinColorOverride, "capturedOriginalSkinColorOverride", false);
            Scribe_Values.Look(ref removedBreakTailAbility, "removedBreakTailAbility", false);

            // Saved stance record. Without it, a reload during the state would lose which stance
            // to put back on removal and which stance jump and black ability to keep.
            Scribe_Values.Look(ref activatedStyleHediffDef, "activatedStyleHediffDef");
            Scribe_Values.Look(ref activatedStyleHediffSeverity, "activatedStyleHediffSeverity", 0f);
        }

        public override void CompPostPostRemoved()
        {
            // Order matters. The overlay goes first, then looks, then abilities: base jump, stance
            // jumps, black slash and black abilities. Next the stance hediff is re-added, and only
            // after that the normal stance abilities, because
            // RestoreNormalStyleAbilitiesForNormalForm reads the re-added stance hediff. The
            // marker hediff is removed last, then a redraw.
            base.CompPostPostRemoved();

            DestroyStyleTattooMote();
            RestoreVisualState();
            RestoreBreakTailAbility();
            RestoreGrantedAbility(Props.blackBaseJumpAbilityDefName, true);
            RemoveStyleFactionJumpAbilities();
            RestoreBlackLineageAbilityOverrides();
            RestoreLotlQiStyleForNormalForm();
            RestoreNormalStyleAbilitiesForNormalForm();
            RemoveVisualHediff();
            ForceGraphicsRefresh();
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            // IsHashIntervalTick spreads the 60-tick check over different ticks for different
            // pawns, so the overlay refresh does not run for every pawn on the same tick.
            if (Pawn?.IsHashIntervalTick(60) == true)
            {
                UpdateStyleTattooMote();
            }
        }

        /// <summary>
        /// Steps run in dependency order. The clamp comes first so later threshold checks see the
        /// capped LotlQi. Stance removal fills activatedStyleHediffDef, and the severity sync
        /// copies LotlQi into the record. The ability steps and the tattoo then read that record.
        /// </summary>
        public void NotifyMutationStateChanged()
        {
            ClampLotlQiSeverity();
            RemoveStyleHediffsAndRecord();
            SyncActivatedStyleSeverityWithLotlQi();
            EnsureBreakTailAbilityRemoved();
            EnsureBlackLineageAbilityOverrides();
            RemoveNormalStyleSpecialAbilities();
            EnsureVisualHediff();
            UpdateStyleTattooMote();
            ForceGraphicsRefresh();
        }

        /// <summary>
        /// True only while this class is removing a stance hediff itself. Code reacting to stance
        /// removal can use it to tell these internal removals from others.
        /// </summary>
        public static bool IsInternallyRemovingStyleHediff => internalStyleHediffRemovalDepth > 0;

        /// <summary>
        /// Static entry point that finds the pawn's first "Axolotl_BlackMutation" hediff and
        /// forwards to the instance update. It does nothing when the pawn, its health, the def or
        /// the hediff is missing.
        /// </summary>
        public static void NotifyMutationStateChanged(Pawn pawn)
        {
            if (pawn?.health?.hediffSet == null)
            {
                return;
            }

            HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_BlackMutation");
            if (def == null)
            {
                return;
            }

            Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def);
            hediff?.TryGetComp<HediffComp_BlackMutationState>()?.NotifyMutationStateChanged();
        }

        /// <summary>
        /// Maps a main skill name to its stance name and clears the saved stance only if it
        /// matches. An unknown skill maps to null, and ClearActivatedStyleIfMatches returns early
        /// on null.
        /// </summary>
        public static void ClearActivatedStyleForUninstalledSkill(Pawn pawn, string skillDefName)
        {
            HediffComp_BlackMutationState comp = GetBlackMutationComp(pawn);
            comp?.ClearActivatedStyleIfMatches(ResolveStyleDefNameForMainSkill(skillDefName));
        }

        public static void ClearActivatedStyleForRemovedStyleHediff(Pawn pawn, string styleDefName)
        {
            // Skips removals made by RemoveStyleHediffsAndRecord. Otherwise the record written
            // just before such a removal would be cleared at once.
            if (IsInternallyRemovingStyleHediff)
            {
                return;
            }

            HediffComp_BlackMutationState comp = GetBlackMutationComp(pawn);
            comp?.ClearActivatedStyleIfMatches(styleDefName);
        }

        private static HediffComp_BlackMutationState GetBlackMutationComp(Pawn pawn)
        {
            if (pawn?.health?.hediffSet == null)
            {
                return null;
            }

            HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_BlackMutation");
            Hediff hediff = def == null ? null : pawn.health.hediffSet.GetFirstHediffOfDef(def);
            return hediff?.TryGetComp<HediffComp_BlackMutationState>();
        }

        /// <summary>
        /// One main skill per stance. Any other name yields null, which means no stance.
        /// </summary>
        private static string ResolveStyleDefNameForMainSkill(string skillDefName)
        {
            switch (skillDefName)
            {
                case "Axolotl_MainSkill_Thunder": return "Axolotl_LotlQiChangeStyle_Thunder";
                case "Axolotl_MainSkill_Water": return "Axolotl_LotlQiChangeStyle_Water";
                case "Axolotl_MainSkill_Fire": return "Axolotl_LotlQiChangeStyle_Fire";
                case "Axolotl_MainSkill_Flower": return "Axolotl_LotlQiChangeStyle_Flower";
                case "Axolotl_MainSkill_Rock": return "Axolotl_LotlQiChangeStyle_Rock";
                default: return null;
            }
        }

        /// <summary>
        /// Collapses every LotlQi hediff on the pawn into one LotlQi hediff on the
        /// Axolotl_Meridians body part and keeps the highest severity. It returns without change
        /// when the def, the hediffs or that part is missing, or when exactly one LotlQi hediff
        /// already sits on that part.
        /// </summary>
        public static void NormalizeLotlQiToMeridians(Pawn pawn)
        {
            if (pawn?.health?.hediffSet == null)
            {
                return;
            }

            HediffDef lotlQiDef = DefDatabase<HediffDef>.GetNamedSilentFail("Axolotl_LotlQi");
            if (lotlQiDef == null)
            {
                return;
            }

            // The matches are copied into a separate list so the removal loop below does not
            // change the collection it is reading.
            List<Hediff> lotlQiHediffs = pawn.health.hediffSet.hediffs
                .Where(h => h?.def == lotlQiDef)
                .ToList();
            if (lotlQiHediffs.Count == 0)
            {
                return;
            }

            BodyPartRecord meridiansPart = pawn.RaceProps?.body?.AllParts?.FirstOrDefault(p => p?.def?.defName == "Axolotl_Meridians");
            if (meridiansPart == null)
            {
                return;
            }

            if (lotlQiHediffs.Count == 1 && lotlQiHediffs[0].Part == meridiansPart)
            {
                return;
            }

            // Example: LotlQi hediffs at 1.5 and 3.2, with def limits 0 and 3. The max, 3.2, is
            // clamped to 3. A maxSeverity of zero or less is treated as no upper bound, so only
            // minSeverity limits the value then.
            float normalizedSeverity = Mathf.Clamp(
                lotlQiHediffs.Max(h => h.Severity),
                lotlQiDef.minSeverity,
                lotlQiDef.maxSeverity > 0f ? lotlQiDef.maxSeverity : float.MaxValue);

            for (int i = lotlQiHediffs.Count - 1; i >= 0; i--)
            {
                pawn.health.RemoveHediff(lotlQiHediffs[i]);
            }

            // Severity is set after AddHediff so the new hediff takes the kept level, not the
            // def's starting value.
            Hediff lotlQi = pawn.health.AddHediff(lotlQiDef, meridiansPart);
            lotlQi.Severity = normalizedSeverity;
        }

        private void ApplyVisualState()
        {
            if (Pawn?.story == null)
            {
                return;
            }

            // Originals are recorded before any change. ResolveVisualMode reads
            // originalBodyTypeDefName, so it has to run after this capture.
            hadOriginalHair = Pawn.story.hairDef != null;
            originalHairDefName = Pawn.story.hairDef?.defName;
            originalBodyTypeDefName = Pawn.story.bodyType?.defName;
            originalHeadTypeDefName = Pawn.story.headType?.defName;
            originalHairColor = Pawn.story.HairColor;

            BlackMutationVisualMode mode = ResolveVisualMode();
            EnsureVisualHediff(mode);
            ApplyBodyAndHeadTypeForMode(mode);
        }

        private void RestoreVisualState()
        {
            if (Pawn?.story == null)
            {
                return;
            }

            // Hair is put back only if the pawn had hair and its def still resolves; otherwise the
            // current hair stays. Body and head follow the same rule: a missing name or unknown
            // def leaves the current value in place.
            if (hadOriginalHair && !string.IsNullOrEmpty(originalHairDefName))
            {
                HairDef hair = DefDatabase<HairDef>.GetNamedSilentFail(originalHairDefName);
                if (hair != null)
                {
                    Pawn.story.hairDef = hair;
                }
            }

            if (!string.IsNullOrEmpty(originalBodyTypeDefName))
            {
                BodyTypeDef bodyType = DefDatabase<BodyTypeDef>.GetNamedSilentFail(originalBodyTypeDefName);
                if (bodyType != null)
                {
                    Pawn.story.bodyType = bodyType;
                }
            }

            if (!string.IsNullOrEmpty(originalHeadTypeDefName))
            {
                HeadTypeDef headType = DefDatabase<HeadTypeDef>.GetNamedSilentFail(originalHeadTypeDefName);
                if (headType != null)
                {
                    Pawn.story.headType = headType;
                }
            }

            // The skin override is restored before the hair color, and both run even when no def
            // names were recorded.
            RestoreSkinColorOverrideToOriginal();
            Pawn.story.HairColor = originalHairColor;
        }

        private void EnsureVisualHediff()
        {
            EnsureVisualHediff(ResolveVisualMode());
        }

        /// <summary>
        /// Sets body, head, skin and hair for the mode, then makes sure exactly the matching marker
        /// hediff is present. Other marker hediffs are removed, and an existing one of the right
        /// def is reused instead of a duplicate being added.
        /// </summary>
        private void EnsureVisualHediff(BlackMutationVisualMode mode)
        {
            if (Pawn?.health?.hediffSet == null)
            {
                return;
            }

            ApplyBodyAndHeadTypeForMode(mode);

            string visualDefName = GetVisualHediffDefName(mode);
            if (string.IsNullOrEmpty(visualDefName))
            {
                return;
            }

            HediffDef visualDef = DefDatabase<HediffDef>.GetNamedSilentFail(visualDefName);
            if (visualDef == null)
            {
                return;
            }

            // Removes the marker hediffs of the other two modes by their configured names, so
            // switching modes does not leave two markers on the pawn.
            RemoveOtherVisualHediffs(visualDefName);

            // A cached marker of the wrong def is removed. This covers a marker that
            // RemoveOtherVisualHediffs did not match by name.
            if (visualHediff != null && visualHediff.def != visualDef)
            {
                Pawn.health.RemoveHediff(visualHediff);
                visualHediff = null;
            }

            // The lookup before AddHediff finds the marker after a reload, when the cached
            // reference is null but the hediff is still on the pawn.
            if (visualHediff == null || visualHediff.def != visualDef)
            {
                visualHediff = Pawn.health.hediffSet.GetFirstHediffOfDef(visualDef)
                    ?? Pawn.health.AddHediff(visualDef);
            }
        }

        private void ApplyBodyAndHeadTypeForMode(BlackMutationVisualMode mode)
        {
            if (Pawn?.story == null)
            {
                return;
            }

            // Body type depends only on gender: Male gets Hulk, and every other gender, including
            // none, gets Female. The visual mode does not affect it.
            string bodyDefName = Pawn.gender == Gender.Male ? BodyTypeDefOf.Hulk.defName : BodyTypeDefOf.Female.defName;

            BodyTypeDef bodyTypeDef = DefDatabase<BodyTypeDef>.GetNamedSilentFail(bodyDefName);
            if (bodyTypeDef != null)
            {
                Pawn.story.bodyType = bodyTypeDef;
            }

            ApplySkinColorPolicy(mode);
            ApplyHairPolicy(mode);

            HeadTypeDef headTypeDef = null;
            // Each of the three modes picks its head from Props; males and females get different
            // heads in the axolotl mode. Any other mode, or a head name that does not resolve,
            // leaves the head unchanged.
            switch (mode)
            {
                case BlackMutationVisualMode.HumanHeadHumanBody:
                    headTypeDef = DefDatabase<HeadTypeDef>.GetNamedSilentFail(Props.humanHeadTypeDefName);
                    break;
                case BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair:
                    headTypeDef = DefDatabase<HeadTypeDef>.GetNamedSilentFail(Props.salamanderHeadTypeDefName);
                    break;
                case BlackMutationVisualMode.AxolotlHeadSalamanderBody:
                    headTypeDef = DefDatabase<HeadTypeDef>.GetNamedSilentFail(
                        Pawn.gender == Gender.Male ? Props.axolotlSet2MaleHeadTypeDefName : Props.axolotlSet2FemaleHeadTypeDefName);
                    break;
            }

            if (headTypeDef != null)
            {
                Pawn.story.headType = headTypeDef;
            }
        }

        private void ApplyHairPolicy(BlackMutationVisualMode mode)
        {
            if (Pawn?.story == null)
            {
                return;
            }

            // Hair is hidden in the salamander mode, or in any mode when Props.hideHair is set. It
            // uses Bald, or Shaved if Bald is not defined; if neither exists the current hair is
            // kept.
            bool shouldShowNoHair = mode == BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair || Props.hideHair;
            if (shouldShowNoHair)
            {
                HairDef noHair = DefDatabase<HairDef>.GetNamedSilentFail("Bald")
                    ?? DefDatabase<HairDef>.GetNamedSilentFail("Shaved");
                if (noHair != null)
                {
                    Pawn.story.hairDef = noHair;
                }
            }
            else
            {
                // When hair is shown, the pawn's own recorded hair is put back. This undoes a bald
                // style set earlier under a different mode.
                if (hadOriginalHair && !string.IsNullOrEmpty(originalHairDefName))
                {
                    HairDef hair = DefDatabase<HairDef>.GetNamedSilentFail(originalHairDefName);
                    if (hair != null)
                    {
                        Pawn.story.hairDef = hair;
                    }
                }

                // The recolour uses the saved random shade; without the Props flag the original
                // color is written back.
                if (Props.recolorHairToDarkBlueBlack)
                {
                    Pawn.story.HairColor = GetOrCreateBlackMutationHairColor();
                }
                else
                {
                    Pawn.story.HairColor = originalHairColor;
                }
            }
        }

        private void RemoveOtherVisualHediffs(string keepDefName)
        {
            if (Pawn?.health?.hediffSet == null)
            {
                return;
            }

            // Iterates backwards so removing a hediff does not shift the entries still to be
            // visited.
            for (int i = Pawn.health.hediffSet.hediffs.Count - 1; i >= 0; i--)
            {
                Hediff hediff = Pawn.health.hediffSet.hediffs[i];
                if (hediff?.def == null)
                {
                    continue;
                }

                if ((hediff.def.defName == Props.visualHediffHumanName ||
                     hediff.def.defName == Props.visualHediffAxolotlBodyName ||
                     hediff.def.defName == Props.visualHediffSalamanderNoHairName)
                    && hediff.def.defName != keepDefName)
                {
                    Pawn.health.RemoveHediff(hediff);
                }
            }
        }

        private void ApplySkinColorPolicy(BlackMutationVisualMode mode)
        {
            if (Pawn?.story == null)
            {
                return;
            }

            // Capture happens before any change, and only once, so the recorded value is the
            // pre-transformation one.
            CaptureOriginalSkinColorOverrideIfNeeded();

            // The axolotl mode shows the pawn's original skin. Every other mode forces a white
            // override.
            if (mode == BlackMutationVisualMode.AxolotlHeadSalamanderBody)
            {
                RestoreSkinColorOverrideToOriginal();
                return;
            }

            SetSkinColorOverride(Color.white, true);
        }

        private void CaptureOriginalSkinColorOverrideIfNeeded()
        {
            if (capturedOriginalSkinColorOverride)
            {
                return;
            }

            // If the story has no readable override member of a supported type, the pawn is
            // treated as having had no override. Restoring then clears the override rather than
            // inventing one.
            if (TryGetSkinColorOverride(out Color color, out bool hasValue))
            {
                hadOriginalSkinColorOverride = hasValue;
                if (hasValue)
                {
                    originalSkinColorOverride = color;
                }
            }
            else
            {
                hadOriginalSkinColorOverride = false;
            }

            // Set even when reading failed, so the capture is not retried later against an already
            // altered value.
            capturedOriginalSkinColorOverride = true;
        }

        private void RestoreSkinColorOverrideToOriginal()
        {
            if (hadOriginalSkinColorOverride)
            {
                SetSkinColorOverride(originalSkinColorOverride, true);
            }
            else
            {
                // hasValue false with a default color clears the override. A plain Color member
                // receives white instead, because a non-nullable member cannot hold "no value".
                SetSkinColorOverride(default(Color), false);
            }
        }

        /// <summary>
        /// Reads the override by reflection, first as a property and then as a field, trying both
        /// capitalizations. It returns false when no member is found or its type is neither Color
        /// nor Color?, and the out values then stay default.
        /// </summary>
        private bool TryGetSkinColorOverride(out Color value, out bool hasValue)
        {
            value = default(Color);
            hasValue = false;

            if (Pawn?.story == null)
            {
                return false;
            }

            object story = Pawn.story;
            Type type = story.GetType();

            PropertyInfo property = type.GetProperty("skinColorOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? type.GetProperty("SkinColorOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.CanRead)
            {
                object raw = property.GetValue(story, null);
                return TryConvertRawSkinColor(raw, property.PropertyType, out value, out hasValue);
            }

            FieldInfo field = type.GetField("skinColorOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? type.GetField("SkinColorOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                object raw = field.GetValue(story);
                return TryConvertRawSkinColor(raw, field.FieldType, out value, out hasValue);
            }

            return false;
        }

        /// <summary>
        /// Writes the override by the same reflection lookup as the read. A property is used only
        /// when it is writable; otherwise the field is tried. It returns false when nothing could
        /// be written.
        /// </summary>
        private bool SetSkinColorOverride(Color value, bool hasValue)
        {
            if (Pawn?.story == null)
            {
                return false;
            }

            object story = Pawn.story;
            Type type = story.GetType();

            PropertyInfo property = type.GetProperty("skinColorOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? type.GetProperty("SkinColorOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.CanWrite)
            {
                return TryAssignRawSkinColor(story, property.PropertyType, property, null, value, hasValue);
            }

            FieldInfo field = type.GetField("skinColorOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? type.GetField("SkinColorOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return TryAssignRawSkinColor(story, field.FieldType, null, field, value, hasValue);
            }

            return false;
        }

        private static bool TryConvertRawSkinColor(object raw, Type rawType, out Color value, out bool hasValue)
        {
            value = default(Color);
            hasValue = false;

            if (rawType == typeof(Color))
            {
                // A plain Color member always counts as set, so a pawn whose story uses one is
                // recorded as having an override and gets that exact color back.
                Color color = raw == null ? default(Color) : (Color)raw;
                value = color;
                hasValue = true;
                return true;
            }

            // A nullable member reports success with hasValue false when it holds null, which is
            // how "no override" is told apart from a failed read.
            if (rawType == typeof(Color?))
            {
                Color? color = (Color?)raw;
                if (color.HasValue)
                {
                    value = color.Value;
                    hasValue = true;
                }
                return true;
            }

            return false;
        }

        private static bool TryAssignRawSkinColor(object target, Type targetType, PropertyInfo property, FieldInfo field, Color value, bool hasValue)
        {
            if (targetType == typeof(Color))
            {
                // A plain Color cannot hold null, so clearing it writes white instead.
                Color assign = hasValue ? value : Color.white;
                if (property != null)
                {
                    property.SetValue(target, assign, null);
                }
                else
                {
                    field?.SetValue(target, assign);
                }
                return true;
            }

            if (targetType == typeof(Color?))
            {
                // The nullable form can truly clear the override by writing null.
                Color? assign = hasValue ? new Color?(value) : null;
                if (property != null)
                {
                    property.SetValue(target, assign, null);
                }
                else
                {
                    field?.SetValue(target, assign);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the cached marker. A marker left uncached, for example after a load with no
        /// later update, is found by the configured marker names.
        /// </summary>
        private void RemoveVisualHediff()
        {
            if (Pawn?.health?.hediffSet == null)
            {
                return;
            }

            if (visualHediff == null)
            {
                RemoveOtherVisualHediffs(null);
                return;
            }

            Pawn.health.RemoveHediff(visualHediff);
            visualHediff = null;
        }

        /// <summary>
        /// Unknown modes fall back to the human marker.
        /// </summary>
        private string GetVisualHediffDefName(BlackMutationVisualMode mode)
        {
            switch (mode)
            {
                case BlackMutationVisualMode.HumanHeadHumanBody:
                    return Props.visualHediffHumanName;
                case BlackMutationVisualMode.AxolotlHeadSalamanderBody:
                    return Props.visualHediffAxolotlBodyName;
                case BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair:
                    return Props.visualHediffSalamanderNoHairName;
                default:
                    return Props.visualHediffHumanName;
            }
        }

        /// <summary>
        /// Only caps from above, and only the first LotlQi hediff. Example: with lotlQiMaxSeverity
        /// 5, a severity of 6.2 becomes 5, while 4 is left alone.
        /// </summary>
        private void ClampLotlQiSeverity()
        {
            HediffDef lotlQiDef = DefDatabase<HediffDef>.GetNamedSilentFail(Props.lotlQiDefName);
            if (lotlQiDef == null || Pawn?.health?.hediffSet == null)
            {
                return;
            }

            Hediff current = Pawn.health.hediffSet.GetFirstHediffOfDef(lotlQiDef);
            if (current != null && current.Severity > Props.lotlQiMaxSeverity)
            {
                current.Severity = Props.lotlQiMaxSeverity;
            }
        }

        private void RestoreLotlQiStyleForNormalForm()
        {
            if (Pawn?.health?.hediffSet == null)
            {
                return;
            }

            // If some stance hediff is already back on the pawn, the saved record is dropped
            // without adding another, so removal never stacks two stances.
            if (HasAnyLotlQiStyle())
            {
                activatedStyleHediffDef = null;
                activatedStyleHediffSeverity = 0f;
                return;
            }

            // The saved stance wins. Without one, the first stance whose configured default
            // ability the pawn holds is used, checked in the order Thunder, Water, Fire, Flower,
            // Rock.
            string styleDefName = ResolveStyleDefNameForRestore();
            if (string.IsNullOrEmpty(styleDefName))
            {
                activatedStyleHediffDef = null;
                activatedStyleHediffSeverity = 0f;
                return;
            }

            HediffDef styleDef = DefDatabase<HediffDef>.GetNamedSilentFail(styleDefName);
            if (styleDef != null)
            {
                Hediff styleHediff = Pawn.health.AddHediff(styleDef);
                float lotlQiSeverity = GetLotlQiSeverity();
                // Example: record 4.0 and LotlQi 2.5 give 2.5; a record of 0 falls back to the
                // LotlQi value. The restored stance never exceeds the current LotlQi.
                styleHediff.Severity = activatedStyleHediffSeverity > 0f
                    ? Mathf.Min(activatedStyleHediffSeverity, lotlQiSeverity)
                    : lotlQiSeverity;
            }

            // The record is cleared in every path, so a later state starts with no saved stance.
            activatedStyleHediffDef = null;
            activatedStyleHediffSeverity = 0f;
        }

        /// <summary>
        /// Grants the normal sword-aura and main skill of the stance now on the pawn. Its level is
        /// the lower of that stance hediff's severity and LotlQi, and the two unlocks are checked
        /// against the slash and skill thresholds from Props.
        /// </summary>
        private void RestoreNormalStyleAbilitiesForNormalForm()
        {
            if (Pawn?.abilities == null || Pawn.health?.hediffSet == null)
            {
                return;
            }

            string styleDefName = GetCurrentStyleHediffDefName();
            if (string.IsNullOrEmpty(styleDefName))
            {
                return;
            }

            // Example: stance at 3 and LotlQi at 2, with thresholds 1 and 3: the level is 2, so
            // only the sword aura is granted.
            float styleSeverity = Mathf.Min(GetStyleHediffSeverity(styleDefName), GetLotlQiSeverity());
            if (styleSeverity <= 0f)
            {
                return;
            }

            string slashAbilityDefName = null;
            string mainAbilityDefName = null;
            switch (styleDefName)
            {
                case "Axolotl_LotlQiChangeStyle_Thunder":
                    slashAbilityDefName = "Axolotl_SwordAura_Thunder";
                    mainAbilityDefName = "Axolotl_Thunder_Skill";
                    break;
                case "Axolotl_LotlQiChangeStyle_Water":
                    slashAbilityDefName = "Axolotl_SwordAura_Water";
                    mainAbilityDefName = "Axolotl_Water_Skill";
                    break;
                case "Axolotl_LotlQiChangeStyle_Fire":
                    slashAbilityDefName = "Axolotl_SwordAura_Fire";
                    mainAbilityDefName = "Axolotl_Fire_Skill";
                    break;
                case "Axolotl_LotlQiChangeStyle_Flower":
                    slashAbilityDefName = "Axolotl_SwordAura_Flower";
                    mainAbilityDefName = "Axolotl_Flower_Skill";
                    break;
                case "Axolotl_LotlQiChangeStyle_Rock":
                    slashAbilityDefName = "Axolotl_SwordAura_Rock";
                    mainAbilityDefName = "Axolotl_Rock_Skill";
                    break;
            }

            if (styleSeverity >= Props.firstMeridianSlashUnlockSeverity)
            {
                GrantAbilityIfMissing(slashAbilityDefName);
            }

            if (styleSeverity >= Props.blackSkillUnlockSeverity)
            {
                GrantAbilityIfMissing(mainAbilityDefName);
            }
        }

        /// <summary>
        /// When several stances are present, the first found in the order Thunder, Water, Fire,
        /// Flower, Rock wins.
        /// </summary>
        private string GetCurrentStyleHediffDefName()
        {
            if (HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Thunder"))
            {
                return "Axolotl_LotlQiChangeStyle_Thunder";
            }

            if (HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Water"))
            {
                return "Axolotl_LotlQiChangeStyle_Water";
            }

            if (HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Fire"))
            {
                return "Axolotl_LotlQiChangeStyle_Fire";
            }

            if (HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Flower"))
            {
                return "Axolotl_LotlQiChangeStyle_Flower";
            }

            if (HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Rock"))
            {
                return "Axolotl_LotlQiChangeStyle_Rock";
            }

            return null;
        }

        /// <summary>
        /// Checks first so an ability the pawn already has is not gained twice. Empty or unknown
        /// names do nothing.
        /// </summary>
        private void GrantAbilityIfMissing(string abilityDefName)
        {
            if (Pawn?.abilities == null || string.IsNullOrEmpty(abilityDefName))
            {
                return;
            }

            AbilityDef def = DefDatabase<AbilityDef>.GetNamedSilentFail(abilityDefName);
            if (def != null && Pawn.abilities.GetAbility(def) == null)
            {
                Pawn.abilities.GainAbility(def);
            }
        }

        private string ResolveStyleDefNameForRestore()
        {
            // The saved name counts only if it is one of the five stance names.
            if (!string.IsNullOrEmpty(activatedStyleHediffDef) && IsValidStyleHediffDef(activatedStyleHediffDef))
            {
                return activatedStyleHediffDef;
            }

            if (HasAbility(Props.defaultThunderAbilityDefName))
            {
                return "Axolotl_LotlQiChangeStyle_Thunder";
            }

            if (HasAbility(Props.defaultWaterAbilityDefName))
            {
                return "Axolotl_LotlQiChangeStyle_Water";
            }

            if (HasAbility(Props.defaultFireAbilityDefName))
            {
                return "Axolotl_LotlQiChangeStyle_Fire";
            }

            if (HasAbility(Props.defaultFlowerAbilityDefName))
            {
                return "Axolotl_LotlQiChangeStyle_Flower";
            }

            if (HasAbility(Props.defaultRockAbilityDefName))
            {
                return "Axolotl_LotlQiChangeStyle_Rock";
            }

            return null;
        }

        private bool IsValidStyleHediffDef(string hediffDefName)
        {
            return hediffDefName == "Axolotl_LotlQiChangeStyle_Thunder"
                || hediffDefName == "Axolotl_LotlQiChangeStyle_Water"
                || hediffDefName == "Axolotl_LotlQiChangeStyle_Fire"
                || hediffDefName == "Axolotl_LotlQiChangeStyle_Flower"
                || hediffDefName == "Axolotl_LotlQiChangeStyle_Rock";
        }

        private bool HasAnyLotlQiStyle()
        {
            return HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Thunder")
                || HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Water")
                || HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Fire")
                || HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Flower")
                || HasLotlQiStyle("Axolotl_LotlQiChangeStyle_Rock");
        }

        /// <summary>
        /// Removes every stance hediff and saves the def name and severity of the last one removed.
        /// The loop runs backwards, so with several stances the one earliest in the hediff list
        /// ends up saved.
        /// </summary>
        private void RemoveStyleHediffsAndRecord()
        {
            if (Pawn?.health?.hediffSet == null)
            {
                return;
            }

            bool removedAnyStyle = false;

            for (int i = Pawn.health.hediffSet.hediffs.Count - 1; i >= 0; i--)
            {
                Hediff hediff = Pawn.health.hediffSet.hediffs[i];
                string defName = hediff?.def?.defName;
                if (string.IsNullOrEmpty(defName))
                {
                    continue;
                }

                if (defName == "Axolotl_LotlQiChangeStyle_Thunder"
                    || defName == "Axolotl_LotlQiChangeStyle_Water"
                    || defName == "Axolotl_LotlQiChangeStyle_Fire"
                    || defName == "Axolotl_LotlQiChangeStyle_Flower"
                    || defName == "Axolotl_LotlQiChangeStyle_Rock")
                {
                    activatedStyleHediffDef = defName;
                    activatedStyleHediffSeverity = hediff.Severity;
                    removedAnyStyle = true;
                    // The counter is raised around the removal so
                    // ClearActivatedStyleForRemovedStyleHediff, called during it, ignores this
                    // removal. finally keeps the counter balanced even if RemoveHediff throws.
                    internalStyleHediffRemovalDepth++;
                    try
                    {
                        Pawn.health.RemoveHediff(hediff);
                    }
                    finally
                    {
                        internalStyleHediffRemovalDepth--;
                    }
                }
            }

            // When nothing was removed and nothing is saved, a stale severity is zeroed. An
            // existing record, for example one loaded from a save, keeps its severity.
            if (!removedAnyStyle && string.IsNullOrEmpty(activatedStyleHediffDef))
            {
                activatedStyleHediffSeverity = 0f;
            }
        }

        /// <summary>
        /// Overwrites the saved severity with the current LotlQi value whenever a stance is saved.
        /// If LotlQi is 0 or absent, the record's severity becomes 0 and
        /// GetEffectiveFactionSeverity then returns 0.
        /// </summary>
        private void SyncActivatedStyleSeverityWithLotlQi()
        {
            if (string.IsNullOrEmpty(activatedStyleHediffDef))
            {
                return;
            }

            activatedStyleHediffSeverity = GetLotlQiSeverity();
        }

        /// <summary>
        /// Acts only on an exact match with the saved stance. It clears the record, removes all
        /// five stance jumps and all black special abilities, and drops the tattoo.
        /// </summary>
        private void ClearActivatedStyleIfMatches(string styleDefName)
        {
            if (string.IsNullOrEmpty(styleDefName) || styleDefName != activatedStyleHediffDef)
            {
                return;
            }

            activatedStyleHediffDef = null;
            activatedStyleHediffSeverity = 0f;
            RemoveStyleFactionJumpAbilities();
            SyncBlackSpecialAbilities(false);
            DestroyStyleTattooMote();
        }

        /// <summary>
        /// The flag is set only when the ability was present and removed here.
        /// RestoreBreakTailAbility relies on it to avoid granting the ability to pawns that never
        /// had it.
        /// </summary>
        private void EnsureBreakTailAbilityRemoved()
        {
            AbilityDef breakTailAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(Props.breakTailAbilityDefName);
            if (breakTailAbility == null || Pawn?.abilities == null)
            {
                return;
            }

            Ability current = Pawn.abilities.GetAbility(breakTailAbility);
            if (current != null)
            {
                removedBreakTailAbility = true;
                Pawn.abilities.RemoveAbility(breakTailAbility);
            }
        }

        private void RestoreBreakTailAbility()
        {
            if (!removedBreakTailAbility || Pawn?.abilities == null)
            {
                return;
            }

            AbilityDef breakTailAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(Props.breakTailAbilityDefName);
            if (breakTailAbility != null && Pawn.abilities.GetAbility(breakTailAbility) == null)
            {
                Pawn.abilities.GainAbility(breakTailAbility);
            }
        }

        /// <summary>
        /// Grants the black base jump unconditionally and syncs the stance jumps. Above the slash
        /// threshold the default slash is swapped for the black one. Above the skill threshold only
        /// the saved stance's black ability is kept; below it every black special ability is
        /// removed.
        /// </summary>
        private void EnsureBlackLineageAbilityOverrides()
        {
            float severity = GetLotlQiSeverity();
            // Both thresholds compare the raw LotlQi severity, already capped by
            // ClampLotlQiSeverity earlier in the same update.
            bool aboveSlashThreshold = severity >= Props.firstMeridianSlashUnlockSeverity;
            bool aboveSkillThreshold = severity >= Props.blackSkillUnlockSeverity;
            if (Pawn.abilities.GetAbility(DefDatabase<AbilityDef>.GetNamedSilentFail(Props.blackBaseJumpAbilityDefName)) == null)
            {
                AbilityDef blackBaseJumpAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(Props.blackBaseJumpAbilityDefName);
                if (blackBaseJumpAbility != null)
                {
                    Pawn.abilities.GainAbility(blackBaseJumpAbility);
                }
            }
            // The stance jump check uses the saved stance, which RemoveStyleHediffsAndRecord has
            // filled earlier in the update.
            EnsureStyleFactionJumpAbilities();

            // Below the slash threshold nothing is swapped back here; the default slash returns
            // only on removal, through RestoreBlackLineageAbilityOverrides.
            if (aboveSlashThreshold)
            {
                ReplaceAbility(Props.defaultSlashAbilityDefName, Props.blackSlashAbilityDefName);
            }

            // Example: skill threshold 3, LotlQi 3.4, saved Fire. The saved severity was synced to
            // 3.4, so the effective value is 3.4 and the black Fire ability is granted while the
            // other four are removed. With no saved stance the effective value is 0 and all five
            // are removed.
            if (aboveSkillThreshold)
            {
                // 검은 주류 능력 승계 판정은 "활성화된" 주류(activatedStyleHediffSeverity > 0)
                // 기준으로만 이루어져야 한다.
                float effectiveFactionSeverity = GetEffectiveFactionSeverity();
                bool factionSkillUnlocked = effectiveFactionSeverity >= Props.blackSkillUnlockSeverity;
                if (factionSkillUnlocked)
                {
                    // 승계 대상은 "활성화된 주류(style)"만이다.
                    // 주류 능력을 보유하고 있더라도 활성화되지 않은(severity == 0) 주류는
                    // 자신의 권위 주류 자리를 승계할 수 없어야 한다.
                    string activatedBlackAbilityDefName = null;
                    switch (activatedStyleHediffDef)
                    {
                        case "Axolotl_LotlQiChangeStyle_Thunder": activatedBlackAbilityDefName = Props.blackThunderAbilityDefName; break;
                        case "Axolotl_LotlQiChangeStyle_Water": activatedBlackAbilityDefName = Props.blackWaterAbilityDefName; break;
                        case "Axolotl_LotlQiChangeStyle_Fire": activatedBlackAbilityDefName = Props.blackFireAbilityDefName; break;
                        case "Axolotl_LotlQiChangeStyle_Flower": activatedBlackAbilityDefName = Props.blackFlowerAbilityDefName; break;
                        case "Axolotl_LotlQiChangeStyle_Rock": activatedBlackAbilityDefName = Props.blackRockAbilityDefName; break;
                    }

                    if (!string.IsNullOrEmpty(activatedBlackAbilityDefName))
                    {
                        GrantBlackAbility(activatedBlackAbilityDefName);
                    }
                }

                // 승계 대상(활성화된 주류)이 없으면 모든 검은 주류 능력을 정리한다.
                SyncBlackSpecialAbilities(factionSkillUnlocked);
            }
            else
            {
                SyncBlackSpecialAbilities(false);
                RestoreAbility(Props.defaultThunderAbilityDefName, Props.blackThunderAbilityDefName, false);
                RestoreAbility(Props.defaultWaterAbilityDefName, Props.blackWaterAbilityDefName, false);
                RestoreAbility(Props.defaultFireAbilityDefName, Props.blackFireAbilityDefName, false);
                RestoreAbility(Props.defaultFlowerAbilityDefName, Props.blackFlowerAbilityDefName, false);
                RestoreAbility(Props.defaultRockAbilityDefName, Props.blackRockAbilityDefName, false);
            }
        }

        /// <summary>
        /// While the state lasts, all fifteen normal stance abilities are removed: five skills,
        /// five super skills and five sword auras.
        /// </summary>
        private void RemoveNormalStyleSpecialAbilities()
        {
            if (Pawn?.abilities == null)
            {
                return;
            }

            RemoveAbilityIfPresent("Axolotl_Thunder_Skill");
            RemoveAbilityIfPresent("Axolotl_Water_Skill");
            RemoveAbilityIfPresent("Axolotl_Fire_Skill");
            RemoveAbilityIfPresent("Axolotl_Flower_Skill");
            RemoveAbilityIfPresent("Axolotl_Rock_Skill");
            RemoveAbilityIfPresent("Axolotl_Thunder_SuperSkill");
            RemoveAbilityIfPresent("Axolotl_Water_SuperSkill");
            RemoveAbilityIfPresent("Axolotl_Fire_SuperSkill");
            RemoveAbilityIfPresent("Axolotl_Flower_SuperSkill");
            RemoveAbilityIfPresent("Axolotl_Rock_SuperSkill");
            RemoveAbilityIfPresent("Axolotl_SwordAura_Thunder");
            RemoveAbilityIfPresent("Axolotl_SwordAura_Water");
            RemoveAbilityIfPresent("Axolotl_SwordAura_Fire");
            RemoveAbilityIfPresent("Axolotl_SwordAura_Flower");
            RemoveAbilityIfPresent("Axolotl_SwordAura_Rock");
        }

        /// <summary>
        /// Removes only when the def resolves and the pawn holds it; empty or unknown names do
        /// nothing.
        /// </summary>
        private void RemoveAbilityIfPresent(string abilityDefName)
        {
            if (Pawn?.abilities == null || string.IsNullOrEmpty(abilityDefName))
            {
                return;
            }

            AbilityDef def = DefDatabase<AbilityDef>.GetNamedSilentFail(abilityDefName);
            if (def != null && Pawn.abilities.GetAbility(def) != null)
            {
                Pawn.abilities.RemoveAbility(def);
            }
        }

        /// <summary>
        /// On removal the black slash is swapped back to the default slash, and the five black
        /// stance abilities are removed without any replacement.
        /// </summary>
        private void RestoreBlackLineageAbilityOverrides()
        {
            RestoreAbility(Props.defaultSlashAbilityDefName, Props.blackSlashAbilityDefName, true);
            RemoveBlackAbilityOnly(Props.blackThunderAbilityDefName);
            RemoveBlackAbilityOnly(Props.blackWaterAbilityDefName);
            RemoveBlackAbilityOnly(Props.blackFireAbilityDefName);
            RemoveBlackAbilityOnly(Props.blackFlowerAbilityDefName);
            RemoveBlackAbilityOnly(Props.blackRockAbilityDefName);
        }

        private void RemoveBlackAbilityOnly(string blackAbilityDefName)
        {
            if (Pawn?.abilities == null || string.IsNullOrEmpty(blackAbilityDefName))
            {
                return;
            }

            AbilityDef blackAbilityDef = DefDatabase<AbilityDef>.GetNamedSilentFail(blackAbilityDefName);
            if (blackAbilityDef != null && Pawn.abilities.GetAbility(blackAbilityDef) != null)
            {
                Pawn.abilities.RemoveAbility(blackAbilityDef);
            }
        }

        // 검은 주류 고유 능력(Black 5종) 승계 결과를 한 곳에서 통일해서 반영한다.
        // - factionSkillUnlocked == true : 활성화된 주류의 Black 능력만 보유하고
        //   다른 Black 능력은 모두 제거한다.
        // - factionSkillUnlocked == false: 모든 Black 능력을 보유하지 않도록 정리한다.
        private void SyncBlackSpecialAbilities(bool factionSkillUnlocked)
        {
            SyncBlackAbilitySingle("Axolotl_LotlQiChangeStyle_Thunder", Props.blackThunderAbilityDefName, factionSkillUnlocked);
            SyncBlackAbilitySingle("Axolotl_LotlQiChangeStyle_Water", Props.blackWaterAbilityDefName, factionSkillUnlocked);
            SyncBlackAbilitySingle("Axolotl_LotlQiChangeStyle_Fire", Props.blackFireAbilityDefName, factionSkillUnlocked);
            SyncBlackAbilitySingle("Axolotl_LotlQiChangeStyle_Flower", Props.blackFlowerAbilityDefName, factionSkillUnlocked);
            SyncBlackAbilitySingle("Axolotl_LotlQiChangeStyle_Rock", Props.blackRockAbilityDefName, factionSkillUnlocked);
        }

        /// <summary>
        /// Only removes, never grants; granting is done by GrantBlackAbility beforehand. The
        /// ability survives only when unlocked and its stance key equals the saved stance.
        /// </summary>
        private void SyncBlackAbilitySingle(string styleKey, string blackAbilityDefName, bool factionSkillUnlocked)
        {
            if (string.IsNullOrEmpty(blackAbilityDefName))
            {
                return;
            }

            AbilityDef blackAbilityDef = DefDatabase<AbilityDef>.GetNamedSilentFail(blackAbilityDefName);
            if (blackAbilityDef == null)
            {
                return;
            }

            bool shouldKeep = factionSkillUnlocked && styleKey == activatedStyleHediffDef;
            if (!shouldKeep && Pawn.abilities.GetAbility(blackAbilityDef) != null)
            {
                Pawn.abilities.RemoveAbility(blackAbilityDef);
            }
        }

        /// <summary>
        /// If the black def does not resolve nothing changes, so the pawn keeps its default
        /// ability. The default is removed before the black one is added.
        /// </summary>
        private void ReplaceAbility(string defaultAbilityDefName, string blackAbilityDefName)
        {
            if (Pawn?.abilities == null)
            {
                return;
            }

            AbilityDef defaultAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(defaultAbilityDefName);
            AbilityDef blackAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(blackAbilityDefName);
            if (blackAbility == null)
            {
                return;
            }

            if (defaultAbility != null && Pawn.abilities.GetAbility(defaultAbility) != null)
            {
                Pawn.abilities.RemoveAbility(defaultAbility);
            }

            if (Pawn.abilities.GetAbility(blackAbility) == null)
            {
                Pawn.abilities.GainAbility(blackAbility);
            }
        }

        private void GrantBlackAbility(string blackAbilityDefName)
        {
            if (Pawn?.abilities == null || string.IsNullOrEmpty(blackAbilityDefName))
            {
                return;
            }

            AbilityDef blackAbilityDef = DefDatabase<AbilityDef>.GetNamedSilentFail(blackAbilityDefName);
            if (blackAbilityDef != null && Pawn.abilities.GetAbility(blackAbilityDef) == null)
            {
                Pawn.abilities.GainAbility(blackAbilityDef);
            }
        }

        /// <summary>
        /// Despite the name, a true flag removes the named ability. The single call uses it to take
        /// away the black base jump granted by EnsureBlackLineageAbilityOverrides.
        /// </summary>
        private void RestoreGrantedAbility(string abilityDefName, bool forceDefaultRestore)
        {
            if (Pawn?.abilities == null || string.IsNullOrEmpty(abilityDefName) || !forceDefaultRestore)
            {
                return;
            }

            AbilityDef abilityDef = DefDatabase<AbilityDef>.GetNamedSilentFail(abilityDefName);
            if (abilityDef != null && Pawn.abilities.GetAbility(abilityDef) != null)
            {
                Pawn.abilities.RemoveAbility(abilityDef);
            }
        }

        /// <summary>
        /// With a true flag it removes the black ability and gives back the default only if the
        /// black one was actually held. Example: a pawn holding the black slash gets the default
        /// slash; a pawn without it is left as it is.
        /// </summary>
        private void RestoreAbility(string defaultAbilityDefName, string blackAbilityDefName, bool forceDefaultRestore)
        {
            if (Pawn?.abilities == null)
            {
                return;
            }

            AbilityDef defaultAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(defaultAbilityDefName);
            AbilityDef blackAbility = DefDatabase<AbilityDef>.GetNamedSilentFail(blackAbilityDefName);

            if (!forceDefaultRestore)
            {
                return;
            }

            bool hadBlackAbility = false;
            if (blackAbility != null && Pawn.abilities.GetAbility(blackAbility) != null)
            {
                Pawn.abilities.RemoveAbility(blackAbility);
                hadBlackAbility = true;
            }

            if (hadBlackAbility && defaultAbility != null && Pawn.abilities.GetAbility(defaultAbility) == null)
            {
                Pawn.abilities.GainAbility(defaultAbility);
            }
        }

        /// <summary>
        /// Reads the first LotlQi hediff and returns 0 when the def, the hediff or the pawn's
        /// health is missing. Every threshold check in this class goes through this.
        /// </summary>
        private float GetLotlQiSeverity()
        {
            HediffDef lotlQiDef = DefDatabase<HediffDef>.GetNamedSilentFail(Props.lotlQiDefName);
            if (lotlQiDef == null || Pawn?.health?.hediffSet == null)
            {
                return 0f;
            }

            Hediff lotlQi = Pawn.health.hediffSet.GetFirstHediffOfDef(lotlQiDef);
            return lotlQi?.Severity ?? 0f;
        }

        private bool HasLotlQiStyle(string styleHediffDefName)
        {
            if (Pawn?.health?.hediffSet == null || string.IsNullOrEmpty(styleHediffDefName))
            {
                return false;
            }

            HediffDef styleDef = DefDatabase<HediffDef>.GetNamedSilentFail(styleHediffDefName);
            return styleDef != null && Pawn.health.hediffSet.HasHediff(styleDef);
        }

        private bool HasAbility(string abilityDefName)
        {
            if (Pawn?.abilities == null || string.IsNullOrEmpty(abilityDefName))
            {
                return false;
            }

            AbilityDef abilityDef = DefDatabase<AbilityDef>.GetNamedSilentFail(abilityDefName);
            return abilityDef != null && Pawn.abilities.GetAbility(abilityDef) != null;
        }

        /// <summary>
        /// Returns 0 for an absent stance, which makes RestoreNormalStyleAbilitiesForNormalForm
        /// return early.
        /// </summary>
        private float GetStyleHediffSeverity(string styleHediffDefName)
        {
            if (Pawn?.health?.hediffSet == null || string.IsNullOrEmpty(styleHediffDefName))
            {
                return 0f;
            }

            HediffDef styleDef = DefDatabase<HediffDef>.GetNamedSilentFail(styleHediffDefName);
            if (styleDef == null)
            {
                return 0f;
            }

            Hediff styleHediff = Pawn.health.hediffSet.GetFirstHediffOfDef(styleDef);
            return styleHediff?.Severity ?? 0f;
        }

        /// <summary>
        /// 능력 승계 판정에 사용할 "실제 주류 기세".
        /// 활성화 상태(activatedStyleHediffSeverity > 0)인 경우에만 기세를 반환하고,
        /// 활성화 기록이 없으면 0을 돌려줘 승계를 거부한다.
        /// </summary>
        private float GetEffectiveFactionSeverity()
        {
            // Example: saved Water with severity 2.8 and LotlQi 2.8 returns 2.8. With no saved
            // stance, or a saved severity of 0, it returns 0 whatever LotlQi is.
            if (string.IsNullOrEmpty(activatedStyleHediffDef) || activatedStyleHediffSeverity <= 0f)
            {
                return 0f;
            }

            return GetLotlQiSeverity();
        }

        private void UpdateStyleTattooMote()
        {
            string desiredMoteDefName = ResolveStyleTattooMoteDefName();

            // The overlay is dropped when there is no stance to show or when the pawn is dead,
            // unspawned or off-map. The 60-tick check rebuilds it once conditions return.
            if (string.IsNullOrEmpty(desiredMoteDefName) || Pawn == null || Pawn.Dead || !Pawn.Spawned || Pawn.MapHeld == null)
            {
                DestroyStyleTattooMote();
                return;
            }

            // An existing live overlay of the right def is kept, so the regular check does not
            // recreate it every 60 ticks.
            if (styleTattooMote != null && !styleTattooMote.Destroyed && styleTattooMoteDefName == desiredMoteDefName)
            {
                return;
            }

            DestroyStyleTattooMote();

            ThingDef moteDef = DefDatabase<ThingDef>.GetNamedSilentFail(desiredMoteDefName);
            if (moteDef == null)
            {
                return;
            }

            // Attached to the pawn with no offset, scale 1 and a very long solid time.
            // rotateWithTarget plus the initial rotation keep it facing with the pawn.
            styleTattooMote = MoteMaker.MakeAttachedOverlay(Pawn, moteDef, Vector3.zero, 1f, 999999f);
            styleTattooMote.link1.rotateWithTarget = true;
            styleTattooMote.Rotation = Pawn.Rotation;
            styleTattooMoteDefName = desiredMoteDefName;
        }

        /// <summary>
        /// Clears both references even when the mote was already destroyed, so the next update
        /// builds a fresh one.
        /// </summary>
        private void DestroyStyleTattooMote()
        {
            if (styleTattooMote != null && !styleTattooMote.Destroyed)
            {
                styleTattooMote.Destroy(DestroyMode.Vanish);
            }

            styleTattooMote = null;
            styleTattooMoteDefName = null;
        }

        /// <summary>
        /// A tattoo is shown only when a stance is saved and the effective severity reaches the
        /// black skill threshold. Each of the five stances has its own mote def.
        /// </summary>
        private string ResolveStyleTattooMoteDefName()
        {
            if (string.IsNullOrEmpty(activatedStyleHediffDef) || GetEffectiveFactionSeverity() < Props.blackSkillUnlockSeverity)
            {
                return null;
            }

            switch (activatedStyleHediffDef)
            {
                case "Axolotl_LotlQiChangeStyle_Fire":
                    return "Mote_Axolotl_BlackMutationTattoo_Fire";
                case "Axolotl_LotlQiChangeStyle_Water":
                    return "Mote_Axolotl_BlackMutationTattoo_Water";
                case "Axolotl_LotlQiChangeStyle_Thunder":
                    return "Mote_Axolotl_BlackMutationTattoo_Thunder";
                case "Axolotl_LotlQiChangeStyle_Flower":
                    return "Mote_Axolotl_BlackMutationTattoo_Flower";
                case "Axolotl_LotlQiChangeStyle_Rock":
                    return "Mote_Axolotl_BlackMutationTattoo_Rock";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Keeps only the saved stance's jump, and only while its effective severity is at least 2.
        /// Example: saved Water at 2.0 gains the Water jump and loses the other four; at 1.9 all
        /// five are removed.
        /// </summary>
        private void EnsureStyleFactionJumpAbilities()
        {
            if (Pawn?.abilities == null)
            {
                return;
            }

            float factionSeverity = GetEffectiveFactionSeverity();
            bool aboveThreshold = !string.IsNullOrEmpty(activatedStyleHediffDef) && factionSeverity >= 2f;

            SyncJumpAbility("Axolotl_LotlQiChangeStyle_Thunder", Props.defaultThunderAbilityDefName, aboveThreshold);
            SyncJumpAbility("Axolotl_LotlQiChangeStyle_Water", Props.defaultWaterAbilityDefName, aboveThreshold);
            SyncJumpAbility("Axolotl_LotlQiChangeStyle_Fire", Props.defaultFireAbilityDefName, aboveThreshold);
            SyncJumpAbility("Axolotl_LotlQiChangeStyle_Flower", Props.defaultFlowerAbilityDefName, aboveThreshold);
            SyncJumpAbility("Axolotl_LotlQiChangeStyle_Rock", Props.defaultRockAbilityDefName, aboveThreshold);
        }

        private void SyncJumpAbility(string styleKey, string jumpAbilityDefName, bool aboveThreshold)
        {
            if (string.IsNullOrEmpty(jumpAbilityDefName))
            {
                return;
            }

            AbilityDef jumpAbilityDef = DefDatabase<AbilityDef>.GetNamedSilentFail(jumpAbilityDefName);
            if (jumpAbilityDef == null)
            {
                return;
            }

            // The pawn holds the jump exactly when this is true; otherwise it is removed,
            // including a jump gained some other way.
            bool shouldHaveJump = aboveThreshold && styleKey == activatedStyleHediffDef;
            bool hasJump = Pawn.abilities.GetAbility(jumpAbilityDef) != null;

            if (shouldHaveJump && !hasJump)
            {
                Pawn.abilities.GainAbility(jumpAbilityDef);
            }
            else if (!shouldHaveJump && hasJump)
            {
                Pawn.abilities.RemoveAbility(jumpAbilityDef);
            }
        }

        /// <summary>
        /// Removes all five configured stance jumps regardless of the saved stance. Used on removal
        /// and when the saved stance is cleared.
        /// </summary>
        private void RemoveStyleFactionJumpAbilities()
        {
            if (Pawn?.abilities == null)
            {
                return;
            }

            AbilityDef thunderJump = DefDatabase<AbilityDef>.GetNamedSilentFail(Props.defaultThunderAbilityDefName);
            if (thunderJump != null && Pawn.abilities.GetAbility(thunderJump) != null)
            {
                Pawn.abilities.RemoveAbility(thunderJump);
            }

            AbilityDef waterJump = DefDatabase<AbilityDef>.GetNamedSilentFail(Props.defaultWaterAbilityDefName);
            if (waterJump != null && Pawn.abilities.GetAbility(waterJump) != null)
            {
                Pawn.abilities.RemoveAbility(waterJump);
            }

            AbilityDef fireJump = DefDatabase<AbilityDef>.GetNamedSilentFail(Props.defaultFireAbilityDefName);
            if (fireJump != null && Pawn.abilities.GetAbility(fireJump) != null)
            {
                Pawn.abilities.RemoveAbility(fireJump);
            }

            AbilityDef flowerJump = DefDatabase<AbilityDef>.GetNamedSilentFail(Props.defaultFlowerAbilityDefName);
            if (flowerJump != null && Pawn.abilities.GetAbility(flowerJump) != null)
            {
                Pawn.abilities.RemoveAbility(flowerJump);
            }

            AbilityDef rockJump = DefDatabase<AbilityDef>.GetNamedSilentFail(Props.defaultRockAbilityDefName);
            if (rockJump != null && Pawn.abilities.GetAbility(rockJump) != null)
            {
                Pawn.abilities.RemoveAbility(rockJump);
            }
        }

        private static bool IsStyleOrLotlQiDef(string defName)
        {
            if (string.IsNullOrEmpty(defName))
            {
                return false;
            }

            return defName == "Axolotl_LotlQi"
                || defName == "Axolotl_BlackMutation"
                || defName == "Axolotl_LotlQiChangeStyle_Thunder"
                || defName == "Axolotl_LotlQiChangeStyle_Water"
                || defName == "Axolotl_LotlQiChangeStyle_Fire"
                || defName == "Axolotl_LotlQiChangeStyle_Flower"
                || defName == "Axolotl_LotlQiChangeStyle_Rock";
        }

        /// <summary>
        /// Marks every graphic dirty so changed body, head, hair and colors are drawn on the next
        /// render. A pawn without a renderer is skipped.
        /// </summary>
        private void ForceGraphicsRefresh()
        {
            if (Pawn?.Drawer?.renderer == null)
            {
                return;
            }

            Pawn.Drawer.renderer.SetAllGraphicsDirty();
        }

        /// <summary>
        /// Example: with zero jitter the color is 90/255, 90/255, 100/255 ≈ 0.353, 0.353, 0.392.
        /// The radius-20 jitter keeps red and green within 70–110 and blue within 80–120 before
        /// dividing by 255.
        /// </summary>
        private static Color RandomDarkBlueBlack()
        {
            Vector3 baseColor = new Vector3(90f, 90f, 100f);
            Vector3 jitter = RandomPointInsideSphere(20f);
            Vector3 finalColor = baseColor + jitter;

            return new Color(
                Mathf.Clamp01(finalColor.x / 255f),
                Mathf.Clamp01(finalColor.y / 255f),
                Mathf.Clamp01(finalColor.z / 255f),
                1f);
        }

        /// <summary>
        /// Picks the shade on first use and reuses it afterwards; the field and its flag are saved,
        /// so a reload keeps it.
        /// </summary>
        private Color GetOrCreateBlackMutationHairColor()
        {
            if (!hasBlackMutationHairColor)
            {
                blackMutationHairColor = RandomDarkBlueBlack();
                hasBlackMutationHairColor = true;
            }

            return blackMutationHairColor;
        }

        /// <summary>
        /// Rejection sampling: points from the cube are retried until one falls inside the unit
        /// ball. That gives an even spread, with about 1.9 tries on average, before the point is
        /// scaled by radius.
        /// </summary>
        private static Vector3 RandomPointInsideSphere(float radius)
        {
            Vector3 point;
            do
            {
                point = new Vector3(
                    Rand.Range(-1f, 1f),
                    Rand.Range(-1f, 1f),
                    Rand.Range(-1f, 1f));
            }
            while (point.sqrMagnitude > 1f);

            return point * radius;
        }

        /// <summary>
        /// Mod settings decide first, by gender. Without them, a non-default Props mode is used;
        /// then females get the human mode. Males whose recorded body type was Hulk get the no-hair
        /// salamander mode, and everyone else gets the axolotl mode.
        /// </summary>
        private BlackMutationVisualMode ResolveVisualMode()
        {
            if (BlackMutationMod.Settings != null)
            {
                return BlackMutationMod.Settings.GetVisualModeForGender(Pawn.gender);
            }

            if (Props.visualMode != BlackMutationVisualMode.HumanHeadHumanBody)
            {
                return Props.visualMode;
            }

            if (Pawn.gender == Gender.Female)
            {
                return BlackMutationVisualMode.HumanHeadHumanBody;
            }

            // Uses the recorded original body type, not the current one, because
            // ApplyBodyAndHeadTypeForMode has already set males to Hulk.
            if (!string.IsNullOrEmpty(originalBodyTypeDefName) && originalBodyTypeDefName == BodyTypeDefOf.Hulk.defName)
            {
                return BlackMutationVisualMode.SalamanderHeadSalamanderBodyNoHair;
            }

            return BlackMutationVisualMode.AxolotlHeadSalamanderBody;
        }
    }
}
