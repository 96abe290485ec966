/*
 * Two hediff types, one plain and one with comps, whose Visible always returns false.
 */
using Verse;

namespace Mature_Moelotl
{
    public class Hediff_HiddenInternal : Hediff
    {
        public override bool Visible => false;
    }

    public class HediffWithComps_HiddenInternal : HediffWithComps
    {
        public override bool Visible => false;
    }
}
