/*
 * Lets an item be notified through Bought once it is purchased.
 */
using Android.Widget;

namespace GalleNix.Droid
{
    public interface IBuyable
    {
        void Bought();
    }
}
