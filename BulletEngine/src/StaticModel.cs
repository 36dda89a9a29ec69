/*
 * Loads a named model through the content manager and renders it with the SceneModelObject
 * pipeline. The model is loaded before the base LoadContent so the effect wrapping and bone buffer
 * see it. Public setters for position, scale, rotation, colour mask and emissive value write the
 * protected fields directly. Setting the scale recomputes the bounding radius, which is also
 * computed right after loading.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine
{
    /// <summary>
    /// Renders static model (no animation)
    /// </summary>
    public class StaticModel : SceneModelObject
    {
        private string m_ModelName;

        /// <summary>
        /// These hide the base properties with new so they can be set here; only the scale setter
        /// also updates the bounding sphere.
        /// </summary>
        new public Microsoft.Xna.Framework.Vector3 Position { get { return base.Position; } set { m_Position = value; } }
        new public Microsoft.Xna.Framework.Vector3 LocalScale { get { return base.LocalScale; } set { m_LocalScale = value; UpdateBoundingSphere(); } }
        new public Microsoft.Xna.Framework.Matrix LocalRotation { get { return base.LocalRotation; } set { m_LocalRotation = value; } }
        public Microsoft.Xna.Framework.Color DiffuseColorMask { get { return m_DiffuseColorMask; } set { m_DiffuseColorMask = value; } }
        public float EmissiveValue { get { return m_EmissiveValue; } set { m_EmissiveValue = value; } }

        public StaticModel(SceneManager scene, string modelName, int drawOrderPriority)
            : base(scene, drawOrderPriority)        {
            m_ModelName = modelName;
        }

        public StaticModel(SceneManager scene, string modelName, int drawOrderPriority, OverrideModelDrawDeviceState deviceStateOverride)
            : this(scene, modelName, drawOrderPriority)
        {
            m_OverrideModelDrawDeviceState = deviceStateOverride;
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent(GraphicsDevice GraphicsDevice)
        {
            m_Model = Game.Content.Load<Model>(m_ModelName);
            // Before loading, the model is null and the radius comes out zero.
            UpdateBoundingSphere();

            base.LoadContent(GraphicsDevice);
        }

        private void UpdateBoundingSphere()
        {
            float biggestRadius = 0.0f;
            if (m_Model != null)
            {
                foreach (ModelMesh mesh in m_Model.Meshes)
                {
                    // Distance from the origin to the far side of each mesh sphere: a center at
                    // (3,4,0) with radius 2 gives 5 + 2 = 7.
                    biggestRadius = Math.Max(biggestRadius, mesh.BoundingSphere.Center.Length() + mesh.BoundingSphere.Radius);
                }
            }

            float biggestScale = Math.Max(m_LocalScale.X, Math.Max(m_LocalScale.Y, m_LocalScale.Z));
            // The largest axis scale keeps the sphere enclosing: with radius 7 and scale (1,2,0.5)
            // the radius becomes 14.
            m_BoundingSphere.Radius = biggestRadius * biggestScale;// scale by most x y or z
        }
    }
}
