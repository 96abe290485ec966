// Stand-in for one type of the base axolotl race mod, not that mod: a bare ThingComp whose UseEffect does
// nothing of its own, so that the mod's finalizer on it has a method to patch.
using Verse;

namespace Axolotl
{
    public class ThingComp_UseAxolotlEnergyThing : ThingComp
    {
        public void UseEffect(Pawn usedBy)
        {
        }
    }
}
