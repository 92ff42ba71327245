/*
 * Gives the factor that turns one model unit into meters, treating missing or custom units as
 * meters; millimeters, for example, give 0.001.
 */
using Rhino;

namespace RHINO2IFC
{
    internal static class Units
    {
        public static double MetersPerUnit(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.None:
                case UnitSystem.CustomUnits:
                case UnitSystem.Unset:
                    return 1.0;
                default:
                    return RhinoMath.UnitScale(u, UnitSystem.Meters);
            }
        }
    }
}
