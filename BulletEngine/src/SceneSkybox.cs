/*
 * Draws a cube-map sky. An 8-corner cube is built in LoadContent and drawn with the
 * "Skybox_Deferred" technique of the Skybox shader, and a fixed Y rotation is applied before the
 * camera view. Depth is tested but not written, and culling is turned off, so the sky is visible
 * from inside the cube and later geometry draws over it. The transparency technique skips it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine
{
    /// <summary>
    /// Implements the skybox 3D object.
    /// </summary>
    public class SceneSkybox : SceneObject
    {
        #region Members
        Effect m_Effect;
        /// <summary>
        /// Corners of a cube from -1 to 1 on each axis. Only positions are stored, as the shader
        /// works from the cube-map texture.
        /// </summary>
        VertexPosition[] m_Vertices;
        short[] m_Indices;
		string m_TextureName;
        TextureCube m_Texture;

        /// <summary>
        /// Built once from the constructor's angle, so the sky's rotation stays fixed for the
        /// object's lifetime.
        /// </summary>
        Matrix m_RotationOffsetMatrix;
		#endregion

        #region Properties
		public TextureCube Texture
		{
			get { return m_Texture; }
			set { m_Texture = value; }
		}
        #endregion
      
        #region Initialization
		public SceneSkybox(SceneManager sceneManager, string textureName, float rotationOffsetRadians)
			: base(sceneManager, 15)
		{
			m_TextureName = textureName;
            m_RotationOffsetMatrix = Matrix.CreateRotationY(rotationOffsetRadians);
		}

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent(GraphicsDevice GraphicsDevice)
        {
            base.LoadContent(GraphicsDevice);
            m_Effect = Game.Content.Load<Effect>("Shader/Skybox");
		    // The cube texture is loaded under the name given to the constructor, replacing any
		    // texture set earlier through the Texture property.
		    m_Texture = Game.Content.Load<TextureCube>(m_TextureName);
            // create the vertex position
            m_Vertices = new VertexPosition[8];

            // fill the vertex array
            m_Vertices[0] = new VertexPosition(new Vector3(-1, -1, -1));
            m_Vertices[1] = new VertexPosition(new Vector3(-1, -1, 1));
            m_Vertices[2] = new VertexPosition(new Vector3(-1, 1, -1));
            m_Vertices[3] = new VertexPosition(new Vector3(-1, 1, 1));
            m_Vertices[4] = new VertexPosition(new Vector3(1, -1, -1));
            m_Vertices[5] = new VertexPosition(new Vector3(1, -1, 1));
            m_Vertices[6] = new VertexPosition(new Vector3(1, 1, -1));
            m_Vertices[7] = new VertexPosition(new Vector3(1, 1, 1));

            // fill the index array
            m_Indices = new short[36] {
                0, 1, 2,
                2, 1, 3,

                1, 5, 3,
                3, 5, 7,

                5, 4, 7,
                7, 4, 6,

                4, 0, 6,
                6, 0, 2,

                3, 7, 2,
                2, 7, 6,

                0, 4, 1,
                1, 4, 5,
            };

        }

        protected override void UnloadContent()
        {
            // Only the reference is dropped. The effect and the geometry arrays stay allocated.
            m_Texture = null;
            base.UnloadContent();
        }

        public override void Update(DualGameTime gameTime)
        {
            base.Update(gameTime);
        }
        #endregion

        #region Drawing
        public override void Draw3D(ref RenderSettings settings, ETechnique technique)
        {
            // The sky is drawn in opaque passes only, never in the transparency pass.
            if (technique == ETechnique.Transparency)
                return;

            ////////////////////////
            // SKYBOX EFFECT PASS //
            ////////////////////////
            m_Effect.CurrentTechnique = m_Effect.Techniques["Skybox_Deferred"];
            // The rotation is applied in object space, before the camera's view, so it turns the
            // sky about its own vertical axis.
            m_Effect.Parameters["ViewMatrix"].SetValue(m_RotationOffsetMatrix * settings.ViewMatrix);
            m_Effect.Parameters["ProjectionMatrix"].SetValue(settings.ProjectionMatrix);
            m_Effect.Parameters["SkyboxTexture"].SetValue(m_Texture);
            // With culling off, the winding of the 36 indices does not matter, and the inside
            // faces can be seen.
            settings.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            settings.GraphicsDevice.BlendState = BlendState.Opaque;
            // DepthRead tests against depth without writing it, so objects drawn afterwards are
            // not hidden by the sky.
            settings.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            settings.GraphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;

            foreach (EffectPass CurrentPass in m_Effect.CurrentTechnique.Passes)
            {
                CurrentPass.Apply();
                // 36 indices / 3 gives 12 triangles, two for each of the six faces, taken from the
                // arrays each frame rather than from GPU buffers.
                settings.GraphicsDevice.DrawUserIndexedPrimitives<VertexPosition>(
                    PrimitiveType.TriangleList,
                    m_Vertices, 0, m_Vertices.Length,
                    m_Indices, 0, (m_Indices.Length) / 3);
            }
            
            
            base.Draw3D(ref settings, technique);
        }
        #endregion
    }

}
