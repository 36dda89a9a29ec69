/*
 * Draws one textured Quad with a lit BasicEffect; the texture is fixed at construction, while the
 * public World matrix and the colors are applied on each Draw call.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine
{
    public class TexturedQuad
    {
        public Quad Quad;
        public Matrix World;

        private BasicEffect m_Effect = null;

        public TexturedQuad(GraphicsDevice device, Texture2D texture, Quad quad)
        {
            this.Quad = quad;
            World = Matrix.Identity;

            m_Effect = new BasicEffect(device);
            m_Effect.EnableDefaultLighting();
            m_Effect.PreferPerPixelLighting = true;

            m_Effect.World = Matrix.Identity;
            m_Effect.TextureEnabled = true;
            m_Effect.Texture = texture;
        }

        public Texture2D GetTexture()
        {
            return m_Effect.Texture;
        }

        /// <summary>
        /// Uses white as the diffuse color.
        /// </summary>
        public void Draw(GraphicsDevice device, Matrix View, Matrix Projection, Color Emissive)
        {
            Draw(device, View, Projection, Emissive, Microsoft.Xna.Framework.Color.White);
        }
        public void Draw(GraphicsDevice device, Matrix View, Matrix Projection, Color Emissive, Color Diffuse)
        {
            m_Effect.View = View;
            m_Effect.Projection = Projection;
            m_Effect.World = World;
            m_Effect.EmissiveColor = Emissive.ToVector3();
            // Ambient, specular and the three directional lights are set to fixed values on every
            // call; EnableDefaultLighting in the constructor supplies the light directions and
            // colors.
            m_Effect.AmbientLightColor = new Vector3(0.05f, 0.1f, 0.15f);
            m_Effect.DiffuseColor = Diffuse.ToVector3();
            m_Effect.SpecularColor = new Vector3(0.5f);
            m_Effect.DirectionalLight0.Enabled = true;
            m_Effect.DirectionalLight1.Enabled = true;
            m_Effect.DirectionalLight2.Enabled = true;

            foreach (EffectPass pass in m_Effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Draws four vertices as two triangles, so Quad.Vertices needs at least four
                // entries and Quad.Indexes at least six.
                device.DrawUserIndexedPrimitives<VertexPositionNormalTexture>(PrimitiveType.TriangleList,
                    Quad.Vertices, 0, 4, Quad.Indexes, 0, 2);
            }
        }
    }
}
