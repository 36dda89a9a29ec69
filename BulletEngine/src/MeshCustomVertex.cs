using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using System.Reflection;

namespace BulletEngine
{
    public struct VertexPosition : IVertexType
    {
        public static readonly VertexDeclaration vertexDeclaration = new VertexDeclaration(
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0)
        );

        public Vector3 Position;

        public static int SizeInBytes { get { return 12; } }

        VertexDeclaration IVertexType.VertexDeclaration { get { return vertexDeclaration; } }

        public VertexPosition(Vector3 pos)
        {
            Position = pos;
        }
    }

    /// <summary>
    /// VTX must expose a public field named exactly "Position" of type Vector3, because the
    /// bounding sphere reads it through reflection.
    /// </summary>
    public class MeshCustomVertex<VTX> : SceneObject where VTX : struct, IVertexType
    {
        private VTX[] m_VertexData;
        private BoundingSphere m_PointCloudBoundingSphere;
        private Func<Effect, SceneObject.RenderSettings, SceneObject.ETechnique, bool> m_EffectDrawSetup;
        private Action<Effect, EffectPass, SceneObject.RenderSettings> m_EffectPassOverride;

        public PrimitiveType PrimitiveType { private get; set; }
        public VTX[] VertexData
        {
            private get { return m_VertexData; }
            // Assigning a new array is the only thing that rebuilds the point-cloud sphere;
            // changing elements of the array already assigned leaves the sphere stale.
            set
            {
                m_VertexData = value;
                GenerateBoundingSphere();
            }
        }
        public int[] IndexData { private get; set; }
        public Effect Effect { get; set; }

        // the effect draw setup method should return false if we do not want to draw (e.g. if couldn't load effect or some parameter)
        // optional Effect Pass Override - used for batch rendering text, may not be necessary if you create vertex arrays sensibly
        public MeshCustomVertex(SceneManager scene, Func<Effect, SceneObject.RenderSettings, SceneObject.ETechnique, bool> effectDrawSetup,
            Action<Effect, EffectPass, SceneObject.RenderSettings> effectPassOverride, int drawOrderPriority)
            : base(scene, drawOrderPriority)
        {
            m_EffectDrawSetup = effectDrawSetup;
            m_EffectPassOverride = effectPassOverride;
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent(GraphicsDevice GraphicsDevice)
        {
            base.LoadContent(GraphicsDevice);
        }

        public override void Update(DualGameTime gameTime)
        {
            UpdateBoundingSphere();
            base.Update(gameTime);
        }

        /// <summary>
        /// Returns -1 for any other primitive type, and 0 or less when there are too few vertices
        /// for one primitive, such as 1 vertex in a LineStrip.
        /// </summary>
        private int CalcPrimCount(int vertCount)
        {
            switch (PrimitiveType)
            {
                // A strip shares vertices between neighbours, so 5 vertices give 4 lines; a list
                // uses its own pair per line, so 5 give 2 and the odd one is ignored.
                case PrimitiveType.LineStrip: return vertCount - 1;
                case PrimitiveType.LineList: return vertCount / 2;
                case PrimitiveType.TriangleStrip: return vertCount - 2;
                case PrimitiveType.TriangleList: return vertCount / 3;
                default: return -1;
            }
        }

        public override void Draw3D(ref SceneObject.RenderSettings settings, ETechnique technique)
        {
            // IMPORTANT: any built-in parameters (e.g. "World") should be set in an initialization method for that mesh object type, 
            // but very small number of effects are shared across different mesh types so just make sure you're passing in the effect 
            // that you want.

            if (m_VertexData != null && m_VertexData.Length > 0 &&
                m_EffectDrawSetup.Invoke(Effect, settings, technique))
            {
                foreach (EffectPass EffectPass in Effect.CurrentTechnique.Passes)
                {
                    EffectPass.Apply();    // must go here. If any draw overrides are prompted, they need to happen after pass.Apply.

                    if (m_EffectPassOverride != null)
                        m_EffectPassOverride(Effect, EffectPass, settings);

                    if (IndexData == null)
                    {
                        // With no indices the primitive count comes from the vertex count;
                        // otherwise it comes from the index count, so 6 indices in a TriangleList
                        // give 2 triangles.
                        int primCount = CalcPrimCount(VertexData.Length);
                        settings.GraphicsDevice.DrawUserPrimitives(PrimitiveType, VertexData, 0, primCount);
                    }
                    else
                    {
                         int primCount = CalcPrimCount(IndexData.Length);
                         settings.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType, VertexData, 0, VertexData.Length, IndexData, 0, primCount);
                    }
                }
            }

            base.Draw3D(ref settings, technique);
        }

        /// <summary>
        /// An empty or null array, or a VTX without a Vector3 "Position" field, makes this throw
        /// when the array is assigned.
        /// </summary>
        private void GenerateBoundingSphere()
        {
            Vector3[] points = new Vector3[VertexData.Length];

            FieldInfo field = typeof(VTX).GetField("Position");

            for (int i = 0; i < VertexData.Length; ++i)
            {
                Vector3? vec = field.GetValue(VertexData[i]) as Vector3?;
                points[i] = vec.Value;
            }

            m_PointCloudBoundingSphere = BoundingSphere.CreateFromPoints(points);

            UpdateBoundingSphere();
        }

        private void UpdateBoundingSphere()
        {
            // Starts from the untransformed sphere each time so that scaling and offset are never
            // applied twice.
            m_BoundingSphere = m_PointCloudBoundingSphere;

            //update the bounding sphere size if we are changing scaling
            float scale = Math.Max(m_LocalScale.X, Math.Max(m_LocalScale.Y, m_LocalScale.Z));

            m_BoundingSphere.Radius *= scale;
            // Only translation is applied to the centre; the centre is not multiplied by the
            // scale.
            m_BoundingSphere.Center += Position;
        }
    }
}
