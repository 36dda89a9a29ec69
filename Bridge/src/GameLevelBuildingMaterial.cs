/*
 * Per-material tables for maximum length, breaking stress, thickness, tint, cost per unit and mass
 * per unit, used by joint creation, cost accounting and drawing. Each switch returns a neutral
 * default (0, white or 0.01) for values it does not list, such as _Count.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Collision;
using FarseerPhysics.Factories;

namespace Bridge
{
    /// <summary>
    /// Class designated to game engine considerations of materials, cost, construction, deconstruction, etc
    /// </summary>
    public partial class GameLevel
    {
        ///<summary>
        ///Building materials
        ///</summary>
        public enum BuildingMaterial : uint
        {
            Roadway,
            WoodBeam,
            SteelBeam,
            SteelCable,
            ConcreteBeam,
            BuoyantBeam,
            ImperviumCable,
            /// <summary>
            /// A count sentinel, not a material: LevelData uses it to size and fill
            /// AllowedMaterials, and every table gives it the default.
            /// </summary>
            _Count,
        };

        /// <summary>
        /// Shared thickness for both cable kinds.
        /// </summary>
        private const float bridgeThickness = 0.1f;// originally 0.25f

        /// <summary>
        /// The maximum distance allowed per material piece. This is measured in world-unit-scale
        /// </summary>
        public static float GetMaxMaterialLength(BuildingMaterial material)
        {
            // Each limit adds half a unit to a whole length, so grid diagonals slightly longer
            // than the whole number still fit. For example, for wood, (0,0) to (5,4) has length
            // 6.40 and passes under 6.5.
            switch (material)
            {
                case BuildingMaterial.Roadway:
                    return 6.0f + 1.0f / 2.0f;
                case BuildingMaterial.WoodBeam:
                    return 6.0f + 1.0f / 2.0f;
                case BuildingMaterial.SteelBeam:
                    return 8.0f + 1.0f / 2.0f;
                case BuildingMaterial.BuoyantBeam:
                    return 6.0f + 1.0f / 2.0f;
                case BuildingMaterial.SteelCable:
                    return 20f + 1.0f / 2.0f;
                case BuildingMaterial.ConcreteBeam:
                    return 7.0f + 1.0f / 2.0f;
                case BuildingMaterial.ImperviumCable:
                    return 100f + 1.0f / 2.0f;
            };
            // Unlisted materials get 0, so CreatePlayerJointPhysics rejects every non-zero-length
            // joint made from them.
            return 0;
        }
        /// <summary>
        /// The maximum stress of force this material can take
        /// </summary>
        public static float GetMaxMaterialStress(BuildingMaterial material)
        {
            // The raw values are joint breakpoints, compared with the joint reaction-force
            // magnitude.
            float result = 0;
            switch (material)
            {
                case BuildingMaterial.Roadway:
                    result = 1f;
                    break;
                case BuildingMaterial.WoodBeam:
                    result = 0.5f;
                    break;
                case BuildingMaterial.SteelBeam:
                    result = 1.25f;
                    break;
                case BuildingMaterial.BuoyantBeam:
                    result = 0.5f;
                    break;
                case BuildingMaterial.SteelCable:
                    result = 1.5f;
                    break;
                case BuildingMaterial.ConcreteBeam:
                    result = 1f;
                    break;
                case BuildingMaterial.ImperviumCable:
                    result = 50f;
                    break;
                default:
                    result = 0;
                    break;
            };
            {// data-driven
                // Every value is scaled by 1.5, giving 1.5 for roadway and concrete, 0.75 for wood
                // and buoyant beams, 1.875 for steel beams, 2.25 for steel cable and 75 for
                // ImperviumCable.
                result *= 1.5f;
            }
            return result;
        }
        /// <summary>
        /// The width of this material when drawn on screen or thrown into the physics engine
        /// </summary>
        public static float GetMaterialDrawThickness(BuildingMaterial material)
        {
            // Used as the physical height of edit-mode rectangles and roadway planks, not only for
            // drawing.
            float result;
            switch (material)
            {
                case BuildingMaterial.Roadway:
                    result = 0.300f;
                    break;
                case BuildingMaterial.WoodBeam:
                    result = 0.2f;
                    break;
                case BuildingMaterial.SteelBeam:
                    result = 0.2f;
                    break;
                case BuildingMaterial.BuoyantBeam:
                    result = 0.300f;
                    break;
                case BuildingMaterial.SteelCable:
                    result = bridgeThickness;
                    break;
                case BuildingMaterial.ConcreteBeam:
                    result = 0.300f;
                    break;
                case BuildingMaterial.ImperviumCable:
                    result = bridgeThickness;
                    break;
                default:
                    result = 0.01f;
                    break;
            };

            return result;
        }
        /// <summary>
        /// The tint color for this material when drawn
        /// </summary>
        public static Color GetMaterialColor(BuildingMaterial material)
        {
            switch (material)
            {
                case BuildingMaterial.Roadway:
                    return Color.White;
                case BuildingMaterial.WoodBeam:
                    return Color.SaddleBrown;
                case BuildingMaterial.SteelBeam:
                    return Color.Gray;
                case BuildingMaterial.BuoyantBeam:
                    return Color.SeaGreen;
                case BuildingMaterial.SteelCable:
                    return Color.LightGray;
                case BuildingMaterial.ConcreteBeam:
                    return Color.DimGray;
                case BuildingMaterial.ImperviumCable:
                    return Color.Blue;
                default:
                    return Color.White;
            };
        }
        /// <summary>
        /// The cost of the material, used in filtering valid usages of materials to prevent over-spending
        /// </summary>
        public static int GetMaterialCost(BuildingMaterial material)
        {
            // Cost per whole unit of length, which CalcJointCost multiplies by the truncated
            // length. For example, a 6-unit roadway costs 300.
            switch (material)
            {
                case BuildingMaterial.Roadway:
                    return 50;
                case BuildingMaterial.WoodBeam:
                    return 10;
                case BuildingMaterial.SteelBeam:
                    return 30;
                case BuildingMaterial.BuoyantBeam:
                    return 10;
                case BuildingMaterial.SteelCable:
                    return 15;
                case BuildingMaterial.ConcreteBeam:
                    return 20;
                case BuildingMaterial.ImperviumCable:
                    return 1000;
                default:
                    return 0;
            };
        }
        /// <summary>
        /// The mass (weight) of a unit of this material. Used in calculating overall structure weight
        /// </summary>
        public static float GetMaterialUnitMass(BuildingMaterial material)
        {
            // Unit masses before rebalancing.
            float result = 0;
            switch (material)
            {
                case BuildingMaterial.Roadway:
                    result = 10f;
                    break;
                case BuildingMaterial.WoodBeam:
                    result = 1f;
                    break;
                case BuildingMaterial.SteelBeam:
                    result = 4f;
                    break;
                case BuildingMaterial.BuoyantBeam:
                    result = 1f;
                    break;
                case BuildingMaterial.SteelCable:
                    result = 2f;
                    break;
                case BuildingMaterial.ConcreteBeam:
                    result = 10f;
                    break;
                case BuildingMaterial.ImperviumCable:
                    result = 3f;
                    break;
                default:
                    result = 0f;
                    break;
            };
            // Dividing by 10000 keeps members light next to the 0.00015 base junction mass. For
            // example, a 5-unit roadway weighs 5 * 0.001 = 0.005, adding 0.0025 to each end.
            return result / 10000;// heavy-handed rebalancing
        }
    }
}
