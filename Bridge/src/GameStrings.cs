/*
 * Gives the display name shown for each BuildingMaterial value, and throws ArgumentException for
 * any value that has no case instead of returning a blank name.
 */
using System;

using BulletEngine;
using static Bridge.GameLevel;

namespace Bridge
{
    static class GameStrings
    {
        public static string Get(BuildingMaterial material)
        {
            switch (material)
            {
                case BuildingMaterial.Roadway:
                    return "Road";
                case BuildingMaterial.WoodBeam:
                    return "Wood Beam";
                case BuildingMaterial.SteelBeam:
                    return "Steel Beam";
                case BuildingMaterial.BuoyantBeam:
                    return "Buoyant Beam";
                case BuildingMaterial.SteelCable:
                    return "Steel Cable";
                case BuildingMaterial.ConcreteBeam:
                    return "Concrete Beam";
                case BuildingMaterial.ImperviumCable:
                    return "Impervious Cable";
                // Every material not listed above lands here, so a material added to the enum
                // needs its own case or Get will throw.
                default:
                    throw new ArgumentException();
            }
        }
    }
}
