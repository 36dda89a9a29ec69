using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace BulletEngine
{
    /// <summary>
    /// Base class for any light object in the engine
    /// </summary>
    public abstract class SceneLight : SceneObject
    {
        public enum ELightType
        {
            Directional = 0,
            Point,
            Spot,
        };

        private ELightType m_LightType;
        private Color m_Color;

        public ELightType LightType { get { return m_LightType; } }
        public Color Color { get { return m_Color; } set { m_Color = value; } }

        public SceneLight(SceneManager scene, ELightType lightType, Color color)
            : base(scene, 0)
        {
            m_LightType = lightType;
            m_Color = color;
        }
    }

    /// <summary>
    /// A Ray Aligned Parallel Light
    /// </summary>
    public class SceneLightDirectional : SceneLight
    {
        private Vector3 m_Direction;
        public Vector3 Direction { get { return m_Direction; } }

        public SceneLightDirectional(SceneManager scene, Vector3 direction, Color color)
            : base(scene, ELightType.Directional, color)
        {
            m_Direction = direction;
        }
    }

    public class SceneLightPoint : SceneLight
    {
        private float m_Radius;
        private float m_Intensity;

        public float Radius { get { return m_Radius; } set { m_Radius = value; } }
        public float Intensity { get { return m_Intensity; } set { m_Intensity = value; } }
        /// <summary>
        /// Hides SceneObject.Position to add a setter; the bounding sphere follows on the next
        /// Update.
        /// </summary>
        public Vector3 Position { get { return m_Position; } set { m_Position = value; } }

        public SceneLightPoint(SceneManager scene, Vector3 position, float radius, Color color, float intensity)
            : base(scene, ELightType.Point, color)
        {
            m_Position = position;
            m_Radius = radius;
            m_Intensity = intensity;
        }
    }

    /// <summary>
    /// Directional light with shadows
    /// </summary>
    public class SceneLightShadow : SceneLightDirectional
    {
        /// <summary>
        /// Square shadow map side in texels: 512 x 512.
        /// </summary>
        private const int shadowMapWidthHeight = 512;
        private RenderTarget2D m_ShadowMapRT;   // Points to a shadow map render target, which gets passed around to anything that needs it for rendering
        private Texture2D m_ShadowMap;          // Points to a pre-rendered shadow map, which is passed around anything that needs it for rendering(like ModelInstances)
        private SceneObject.RenderSettings m_ShadowRenderSettings;    // Shadow map render projection matrixes

        public RenderTarget2D ShadowMapRT { get { return m_ShadowMapRT; } }
        public Texture2D ShadowMap { get { return m_ShadowMap; } }
        public SceneObject.RenderSettings ShadowRenderSettings { get { return m_ShadowRenderSettings; } }

        public SceneLightShadow(SceneManager scene, Vector3 direction, Color color)
            : base(scene, direction, color)
        {
        }
        protected override void LoadContent(GraphicsDevice GraphicsDevice)
        {
            // Create the shadowmap Render Target surface
            m_ShadowMapRT = new RenderTarget2D(GraphicsDevice,
                shadowMapWidthHeight, shadowMapWidthHeight, false, SurfaceFormat.Single, DepthFormat.Depth24,
                1, RenderTargetUsage.PlatformContents);

            base.LoadContent(GraphicsDevice);
        }
        /// <summary>
        /// Create a view and projection matrix used by the directional light to create a shadow cascade
        /// </summary>
        /// <param name="shadowCasters">A list of shadow casting objects that will be encompassed in this shadow frustrum</param>
        /// <param name="lightView">Set to the view matrix of the frustrum</param>
        /// <param name="lightProjection">Set to the projection matrix of the frustrum</param>
        public void CreateLightViewProjectionMatrix(List<SceneObject> shadowCasters, out Matrix lightView, out Matrix lightProjection)
        {
            // View space with the light at the origin looking along Direction, used only to
            // measure the casters.
            Matrix view = Matrix.CreateLookAt(Vector3.Zero, Direction, Vector3.Up);

            // Create an AAABB that encompasses all the shadow casters
            BoundingBox shadowBox = new BoundingBox();
            // With no casters the box stays empty (all zero), so size is zero and the projection
            // is degenerate.
            if (shadowCasters.Count > 0)
            {
                bool first = true;
                foreach (SceneObject obj in shadowCasters)
                {
                    // The sphere radius is kept, so the box is the world sphere's bounds in light
                    // space.
                    BoundingSphere bs = new BoundingSphere(obj.BoundingSphere.Center, obj.BoundingSphere.Radius);
                    bs.Center = Vector3.Transform(bs.Center, view);
                    BoundingBox bb = BoundingBox.CreateFromSphere(bs);

                    if (first)
                    {
                        shadowBox = bb;
                        first = false;
                    }
                    else
                        shadowBox = BoundingBox.CreateMerged(shadowBox, bb);
                }
            }

            // Now create a projection bounding box size that encompasses all the shadow objects
            Vector3 size = shadowBox.Max - shadowBox.Min;
            // Example: Min (-2,-1,-10), Max (4,3,-4) gives size (6,4,6) and centre (1,1,-7).
            Vector3 half = size * .5f;
            Vector3 center = shadowBox.Min + half;

            // So that the shadows don't get clipped, set the camera position to be in front of the object. Don't set the camera position
            // to the center (because we need the region behind the camera to be visible for shadow casting)
            center.Z = shadowBox.Min.Z;

            // Move to world space
            center = Vector3.Transform(center, Matrix.Invert(view));

            // Create views and projections
            lightView = Matrix.CreateLookAt(center, center + Direction, Vector3.Up);
            // Depth runs from -size.Z to size.Z, twice the box depth, centred on the eye.
            lightProjection = Matrix.CreateOrthographic(size.X, size.Y, -size.Z, size.Z);
        }
        /// <summary>
        /// Set the Shadow Map Texture2D for this light, when instantiates ask for a shadow map, it will point them at this
        /// </summary>
        public void SetShadowMapTexture(Texture2D shadowMap)
        {
            m_ShadowMap = shadowMap;
        }
        public void SetShadowRenderSettings(SceneObject.RenderSettings settings)
        {
            m_ShadowRenderSettings = settings;
        }
    }
}
