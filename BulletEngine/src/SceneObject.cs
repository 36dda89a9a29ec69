using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace BulletEngine
{
    /// <summary>
    /// GameObject that is within a SceneManager
    /// </summary>
    public abstract class SceneObject : GameObjectBase
    {
        public enum ETechnique
        {
            Deferred = 0,
            Transparency,
            Unlit,
            CreateShadowMap,
            LightWithShadowMap,
            Wireframe,
            CreateDepthMap,
        }
        /// <summary>
        /// This holds only three names, while ETechnique has seven values, so it cannot be indexed
        /// directly by (int)ETechnique.
        /// </summary>
        public static string[] TechniqueNames = new string[] { "Unlit", "CreateShadowMap", "LightWithShadowMap" };

        public struct RenderSettings
        {
            public GraphicsDevice GraphicsDevice;
            public Vector3 CameraWorldPos;
            public Matrix ViewMatrix;
            public Matrix ProjectionMatrix;
            public float DepthSliceDist;
            public SceneLight CurrentLight;
            public bool ReflectedWinding;

            public RenderSettings(RenderSettings other)
            {
                GraphicsDevice = other.GraphicsDevice;
                CameraWorldPos = other.CameraWorldPos;
                ViewMatrix = other.ViewMatrix;
                ProjectionMatrix = other.ProjectionMatrix;
                DepthSliceDist = other.DepthSliceDist;
                CurrentLight = other.CurrentLight;
                ReflectedWinding = other.ReflectedWinding;
            }
        }


        public readonly int DrawOrder;

        protected BoundingSphere m_BoundingSphere;
        protected Vector3 m_Position;
        protected Vector3 m_LocalScale;
        protected Matrix m_LocalRotation;
        protected bool m_CastShadow;
        protected SceneManager m_SceneManager;

        public Vector3 Position { get { return m_Position; } }
        public Vector3 LocalScale { get { return m_LocalScale; } }
        public Matrix LocalRotation { get { return m_LocalRotation; } }
        public BoundingSphere BoundingSphere { get { return m_BoundingSphere; } }
        /// <summary>
        /// A hidden object casts no shadow, whatever m_CastShadow says.
        /// </summary>
        public bool CastShadow { get { return m_CastShadow && Visible; } }


        public SceneObject(SceneManager sceneManager, int drawOrderPriority)
            : base(sceneManager.Game)
        {
            DrawOrder = drawOrderPriority;
            m_SceneManager = sceneManager;

            m_LocalScale = new Vector3(1, 1, 1);
            m_LocalRotation = Matrix.Identity;

            // Automatically add this object to the Scenemanager
            m_SceneManager.Add(this);
        }


        public override void RemoveFromGame()
        {
            // Removes this object from the manager - doesn't happen automatically
            m_SceneManager.Remove(this);

            base.RemoveFromGame();
        }

        /// <summary>
        /// The sphere centre moves by the change in position since the last update, so its offset
        /// from the position is kept.
        /// </summary>
        public override void Update(DualGameTime gameTime)
        {
            // Move the bounding sphere along with the position
            m_BoundingSphere.Center += m_Position - m_PrevPosition;
            m_PrevPosition = m_Position;

            // Update any internal logic here
            base.Update(gameTime);
        }

        /// <summary>
        /// Starts at zero, so a position set before the first update moves the sphere by the full
        /// position.
        /// </summary>
        private Vector3 m_PrevPosition = Vector3.Zero;

        public virtual void Draw3D(ref RenderSettings settings, ETechnique technique)
        {
            // This function doesn't do anything, must be derived
        }

        public virtual void PreDraw3D(ref RenderSettings settings, ETechnique technique)
        {
            // Defined by derived classes
        }

        public virtual bool CanDrawTechnique(ETechnique technique)
        {
            // Default accepts every technique; overrides refuse the ones they cannot draw.
            return true;    // Only (for example) Shadow objects can draw for shadow maps
        }
    }
}
