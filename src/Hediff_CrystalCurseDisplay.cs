/*
 * Shows the hediff's severity as a whole percentage in its bracketed label, so severity 0.456
 * rounds to 46%.
 */
using Verse;
using UnityEngine;

namespace Mature_Moelotl
{
    public class Hediff_CrystalCurseDisplay : HediffWithComps
    {
        // This makes the HUD/Inspect tab show a percentage.
        public override string LabelInBrackets
        {
            get
            {
                return Mathf.RoundToInt(Severity * 100f) + "%";
            }
        }
    }
}
