/*
 * Builds the four vertices and six indexes of a flat rectangle centred on origin, spanned by up
 * and the sideways axis Cross(normal, up), with normal on every vertex.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine
{
    /// <summary>
    /// A flat rectangle facing along its normal, as four textured vertices and two triangles.
    /// </summary>
    public struct Quad
    {
        public VertexPositionNormalTexture[] Vertices;
        public short[] Indexes;

        public Quad(Vector3 origin, Vector3 normal, Vector3 up, float width, float height)
        {
            // With normal (0,0,1), up (0,1,0), width 2 and height 2, left is (-1,0,0), so the
            // corners run from (-1,1,0) upper-left to (1,-1,0) lower-right.
            Vector3 left = Vector3.Cross(normal, up);
            Vector3 upperCenter = (up * height / 2) + origin;
            Vector3 upperLeft = upperCenter + (left * width / 2);
            Vector3 upperRight = upperCenter - (left * width / 2);
            Vector3 lowerLeft = upperLeft - (up * height);
            Vector3 lowerRight = upperRight - (up * height);

            Vertices = new VertexPositionNormalTexture[]
            {
                new VertexPositionNormalTexture(lowerLeft, normal, new Vector2(0, 1)),
                new VertexPositionNormalTexture(upperLeft, normal, new Vector2(0, 0)),
                new VertexPositionNormalTexture(lowerRight, normal, new Vector2(1, 1)),
                new VertexPositionNormalTexture(upperRight, normal, new Vector2(1, 0)),
            };
            // Both triangles run clockwise when seen from the normal's side, which is the front
            // face under XNA's default culling.
            Indexes = new short[] { 0, 1, 2, 2, 1, 3 };
        }
    }
}
