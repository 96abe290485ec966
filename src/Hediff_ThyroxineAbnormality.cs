/*
 * A hediff that shows once severity reaches about 0.01, labelled as a rounded percentage, so a
 * severity of 0.456 reads 46%.
 */
using RimWorld;
using Verse;
using UnityEngine;

namespace Mature_Moelotl
{
    public class Hediff_ThyroxineAbnormality : HediffWithComps
    {
        public override bool Visible => Severity >= 0.009999f;

        public override string LabelInBrackets => $"{Mathf.RoundToInt(Severity * 100)}%";
    }
}
