/*
 * Two alerts driven by GetColonistsBySeverity: a yellow warning for colonists in the middle band
 * and a red critical alert above it. The warning hides whenever any colonist is critical, so the
 * two never show together. The report bounds are nudged up by 0.00001, while the explanation text
 * uses plain bounds.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Mature_Moelotl;

/// <summary>
/// 黄色预警：甲状腺素异常值高于 50%（Normal）但未达到危急线。
/// </summary>
public class Alert_ThyroxineAbnormalityWarning : Alert
{
    public Alert_ThyroxineAbnormalityWarning()
    {
        defaultLabel = "甲状腺素异常预警";
        defaultPriority = AlertPriority.High;
    }

    public override TaggedString GetExplanation()
    {
        return "以下殖民者甲状腺素异常超过 50%，请尽快处理：\n" +
               string.Join("\n", ThyroxineAbnormalityUtility.GetColonistsBySeverity(0.5f, 0.9f).Select(p => "  - " + p.LabelShortCap));
    }

    public override AlertReport GetReport()
    {
        // With these bounds, a severity of exactly 0.5 is left out and exactly 0.9 counts as a
        // warning.
        List<Pawn> pawns = ThyroxineAbnormalityUtility.GetColonistsBySeverity(0.50001f, 0.90001f).ToList();
        // Any critical colonist hides the whole warning, even for other colonists who are only in
        // the warning band.
        if (ThyroxineAbnormalityUtility.GetColonistsBySeverity(0.90001f, 1f).Any())
        {
            return false; // 危急由 Alert_ThyroxineAbnormalityCritical 处理
        }
        return pawns.Count == 0 ? false : AlertReport.CulpritsAre(pawns);
    }
}

/// <summary>
/// 红色预警：甲状腺素异常值高于 90%（Critical）。
/// </summary>
public class Alert_ThyroxineAbnormalityCritical : Alert_Critical
{
    public Alert_ThyroxineAbnormalityCritical()
    {
        defaultLabel = "甲状腺素异常危急";
        defaultPriority = AlertPriority.Critical;
    }

    public override TaggedString GetExplanation()
    {
        return "以下殖民者甲状腺素异常超过 90%，即将黑螈嬗变：\n" +
               string.Join("\n", ThyroxineAbnormalityUtility.GetColonistsBySeverity(0.9f, 1f).Select(p => "  - " + p.LabelShortCap));
    }

    public override AlertReport GetReport()
    {
        // Example: 0.95 counts. Exactly 0.9 is left to the warning.
        List<Pawn> pawns = ThyroxineAbnormalityUtility.GetColonistsBySeverity(0.90001f, 1f).ToList();
        return pawns.Count == 0 ? false : AlertReport.CulpritsAre(pawns);
    }
}
