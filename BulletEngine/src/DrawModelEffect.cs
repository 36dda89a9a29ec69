/*
 * Wraps a loaded shader effect so model and GUI drawing code can set its inputs through typed
 * properties instead of by parameter name. The constructor looks up each named parameter once and
 * keeps the handle, and each property then reads or writes through that handle. Setting World also
 * derives and uploads the inverse-transpose matrix, and colors reach the shader as Vector4. The
 * forward subclass adds camera, light, diffuse color and shadow map inputs for single-pass
 * lighting, while the deferred subclass adds nothing beyond the shared set.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace BulletEngine
{
    /// <summary>
    /// Common Effect - can be applied to any .fx file, used for GUI drawing and 3d model instances
    /// </summary>
    public abstract class DrawModelEffect : Effect, IEffectMatrices
    {
        /// <summary>
        /// Handles are resolved once by name in the constructor, so the shader must declare
        /// parameters with exactly these names for the properties below to reach them.
        /// </summary>
        private EffectParameter m_World;
        private EffectParameter m_WorldInvTrans;
        private EffectParameter m_View;
        private EffectParameter m_Projection;

        private EffectParameter m_DiffuseTexture;
        private EffectParameter m_DiffuseColorMask;

        private EffectParameter m_EmissiveValue;

        private EffectParameter m_FogDist;
        private EffectParameter m_FogColor;

        public DrawModelEffect(Effect baseEffect)
            : base(baseEffect)
        {
            m_World = Parameters["World"];
            m_WorldInvTrans = Parameters["WorldInvTrans"];
            m_View = Parameters["View"];
            m_Projection = Parameters["Projection"];

            m_DiffuseTexture = Parameters["DiffuseTexture"];
            m_DiffuseColorMask = Parameters["DiffuseColorMask"];

            m_EmissiveValue = Parameters["EmissiveValue"];

            m_FogDist = Parameters["FogDist"];
            m_FogColor = Parameters["FogColor"];

            // Gives each new instance a white diffuse mask before any caller sets one.
            DiffuseColorMask = Color.White;
        }

        public Matrix World
        {
            get { return m_World.GetValueMatrix(); }
            set
            {
                Parameters["World"].SetValue(value);

                // Calculate and set the inv transpose world matrix too (without the translations)
                Matrix matTmpWorld = value;
                // Translation is cleared first so only rotation and scale go into the inverse,
                // since translation has no effect on how directions transform.
                matTmpWorld.Translation = Vector3.Zero;
                // The inverse transpose of that part keeps transformed normals perpendicular to
                // surfaces under non-uniform scale; for example a scale of (2,1,1) becomes
                // (0.5,1,1) here.
                m_WorldInvTrans.SetValue(Matrix.Transpose(Matrix.Invert(matTmpWorld)));
            }
        }
        /// <summary>
        /// Read-only because the World setter is its only writer in this class, which keeps the two
        /// matrices in step.
        /// </summary>
        public Matrix WorldInvTrans
        { get { return m_WorldInvTrans.GetValueMatrix(); } }
        public Matrix View
        {
            get { return m_View.GetValueMatrix(); }
            set { m_View.SetValue(value); }
        }
        public Matrix Projection
        {
            get { return m_Projection.GetValueMatrix(); }
            set { m_Projection.SetValue(value); }
        }
        public Texture2D DiffuseTexture
        {
            get { return m_DiffuseTexture.GetValueTexture2D(); }
            set { m_DiffuseTexture.SetValue(value); }
        }
        public Vector2 FogDist
        {
            get { return m_FogDist.GetValueVector2(); }
            set { m_FogDist.SetValue(value); }
        }
        public Color FogColor
        {
            // Colors round-trip through Vector4, so a value read back is rebuilt from the shader's
            // float components at byte precision.
            get { return new Color(m_FogColor.GetValueVector4()); }
            set { m_FogColor.SetValue(value.ToVector4()); }
        }
        public Color DiffuseColorMask
        {
            get { return new Color(m_DiffuseColorMask.GetValueVector4()); }
            set { m_DiffuseColorMask.SetValue(value.ToVector4()); }
        }
        public float EmissiveValue
        {
            get { return m_EmissiveValue.GetValueSingle(); }
            set { m_EmissiveValue.SetValue(value); }
        }
    }

    /// <summary>
    /// Forward Rendering Techniques, using Lighting is performed in the same shader
    /// </summary>
    public class DrawModelEffect_Forward : DrawModelEffect
    {
        /// <summary>
        /// Extra handles for the forward techniques, looked up after the base constructor has
        /// cached the shared ones.
        /// </summary>
        private EffectParameter m_CameraWorldPos;
        private EffectParameter m_DiffuseColor;
        private EffectParameter m_LightDirection;
        private EffectParameter m_ShadowMapTexture;

        public DrawModelEffect_Forward(Effect baseEffect)
            : base(baseEffect)
        {
            m_CameraWorldPos = Parameters["CameraWorldPos"];
            m_DiffuseColor = Parameters["DiffuseColor"];
            m_LightDirection = Parameters["LightDirection"];
            m_ShadowMapTexture = Parameters["ShadowMapTexture"];
        }

        public Vector3 CameraWorldPos
        {
            get { return m_CameraWorldPos.GetValueVector3(); }
            set { m_CameraWorldPos.SetValue(value); }
        }
        public Color DiffuseColor
        {
            get { return new Color(m_DiffuseColor.GetValueVector4()); }
            set { m_DiffuseColor.SetValue(value.ToVector4()); }
        }
        public Vector3 LightDirection
        {
            get { return m_LightDirection.GetValueVector3(); }
            set { m_LightDirection.SetValue(value); }
        }
        public Texture2D ShadowMapTexture
        {
            get { return m_ShadowMapTexture.GetValueTexture2D(); }
            set { m_ShadowMapTexture.SetValue(value); }
        }
    }

    /// <summary>
    /// Deferred Rendering Techniques, first pass, does not compute lighting
    /// </summary>
    public class DrawModelEffect_Deferred : DrawModelEffect
    {
        /// <summary>
        /// Exposes only the shared parameters set up by the base constructor.
        /// </summary>
        public DrawModelEffect_Deferred(Effect baseEffect)
            : base(baseEffect)
        {
        }
    }
}
