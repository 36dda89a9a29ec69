/*
 * Loads a skinned model with the XNAnimation library, plays its animation and draws it as a scene
 * object. LoadContent loads the model, turns on its lighting, creates the animation controller and
 * starts one clip. Update advances that controller each frame and rebuilds WorldMatrix, and Draw3D
 * draws with the controller's skinned bone transforms. A model can be attached to a bone of
 * another AnimatedModel, and its animation is then advanced relative to that bone and the parent's
 * WorldMatrix. Bone lookup, SetAnimation and attaching all read the loaded model, so LoadContent
 * must run first.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAnimation;
using XNAnimation.Controllers;
using XNAnimation.Effects;

namespace BulletEngine
{
    public class AnimatedModel : SceneObject
    {
        private string m_ModelName;
        
        private SkinnedModel m_SkinnedModel;
        private AnimationController m_AnimationController;

        // parent stuff
        private AnimatedModel m_ParentModel;
        /// <summary>
        /// Position of the parent's bone within the parent's SkeletonBones, as found by
        /// GetBoneIndex; read only while m_ParentModel is set.
        /// </summary>
        private int m_ParentModelBoneIndex;

        protected Color m_DiffuseColorMask;

        /// <summary>
        /// Hides the base property so the setter writes the backing field directly; unlike
        /// LocalScale, nothing else is recomputed.
        /// </summary>
        public new Vector3 Position
        {
            get { return base.Position; }
            set { m_Position = value; }
        }
        public new Vector3 LocalScale
        {
            get { return base.LocalScale; }
            // Scale changes the culling radius, so the bounding sphere is recomputed; before
            // content is loaded that radius stays zero.
            set 
            { 
                m_LocalScale = value;
                UpdateBoundingSphere();
            }
        }
        public new Matrix LocalRotation
        {
            get { return base.LocalRotation; }
            set { m_LocalRotation = value; }
        }
        public Color DiffuseColorMask
        {
            get { return m_DiffuseColorMask; }
            set { m_DiffuseColorMask = value; }
        }
        /// <summary>
        /// Rebuilt in every Update as scale, then rotation, then translation; attached child models
        /// read it from their parent.
        /// </summary>
        public Matrix WorldMatrix { get; private set; }

        public AnimatedModel(SceneManager scene, string modelName, int drawOrderPriority)
            : base(scene, drawOrderPriority)
        {
            m_ModelName = modelName;
        }

        public override void Initialize()
        {
            base.Initialize();

        }
        protected override void LoadContent(GraphicsDevice GraphicsDevice)
        {
            m_SkinnedModel = Game.Content.Load<SkinnedModel>(m_ModelName);
            foreach (ModelMesh mesh in m_SkinnedModel.Model.Meshes)
            {
                // Every mesh effect must be a SkinnedModelBasicEffect, since the foreach casts
                // each one.
                foreach (SkinnedModelBasicEffect skinnedEffect in mesh.Effects)
                {
                    skinnedEffect.EnabledLights = EnabledLights.All;
                    skinnedEffect.LightEnabled = true;
                }
            }

            // The controller works on the skeleton's bones and produces the skinned transforms
            // that Draw3D passes to the model; playback starts at normal speed with linear
            // interpolation.
            m_AnimationController = new AnimationController(m_SkinnedModel.SkeletonBones);
            m_AnimationController.Speed = 1.0f;
            m_AnimationController.TranslationInterpolation = InterpolationMode.Linear;
            m_AnimationController.OrientationInterpolation = InterpolationMode.Linear;
            m_AnimationController.ScaleInterpolation = InterpolationMode.Linear;					

            // just play the first animation clip that we find for now
            foreach (AnimationClip clip in m_SkinnedModel.AnimationClips.Values)
            {
                // Starts whichever clip the dictionary enumerates first and then stops looking;
                // with no clips, nothing plays until SetAnimation finds one.
                m_AnimationController.StartClip(clip);
                break;
            }

            UpdateBoundingSphere();

            base.LoadContent(GraphicsDevice);
        }        
        protected override void UnloadContent()
        {
            m_SkinnedModel = null;
            m_AnimationController = null;
           

            base.UnloadContent();
        }
        public override void Update(DualGameTime gameTime)
        {
            // should we orient to a parent model or not?
            if (m_ParentModel != null)
            {
                // Reads the parent's current bone transform and WorldMatrix, so the parent should
                // update before this model; otherwise the values from the parent's previous Update
                // are used.
                Matrix parentBoneMatrix = m_ParentModel.GetBoneMatrix(m_ParentModelBoneIndex);
                m_AnimationController.Update(gameTime.ElapsedGameTime, parentBoneMatrix * m_ParentModel.WorldMatrix);
            }
            else
            {
                m_AnimationController.Update(gameTime.ElapsedGameTime, Matrix.Identity);
            }

            WorldMatrix = Matrix.CreateScale(m_LocalScale) * m_LocalRotation * Matrix.CreateTranslation(Position);

            base.Update(gameTime);
        }
        public override void Draw3D(ref RenderSettings settings, ETechnique technique)
        {
            Matrix view = settings.ViewMatrix;
            Matrix projection = settings.ProjectionMatrix;

            foreach (ModelMesh mesh in m_SkinnedModel.Model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                }
            }

            // Uses this frame's WorldMatrix and the bone transforms computed in Update, so Update
            // must run before the first draw.
            m_SkinnedModel.Draw(WorldMatrix, view, projection, m_AnimationController.SkinnedBoneTransforms);
        }
        /// <summary>
        /// Only LightWithShadowMap, CreateShadowMap, Unlit and Wireframe defer to the base check;
        /// any other technique returns false.
        /// </summary>
        public override bool CanDrawTechnique(ETechnique technique)
        {
            bool canDraw = base.CanDrawTechnique(technique);
            if (technique == ETechnique.LightWithShadowMap || technique == ETechnique.CreateShadowMap ||
                technique == ETechnique.Unlit || technique == ETechnique.Wireframe)
                return canDraw;
            return false;
        }
        private void UpdateBoundingSphere()
        {
            float radius = 0.0f;
            if (m_SkinnedModel != null && m_SkinnedModel.Model != null)
            {
                foreach (ModelMesh mesh in m_SkinnedModel.Model.Meshes)
                {
                    // Covers the whole mesh as seen from the model origin: the distance to the
                    // mesh centre plus its radius, so a centre of (3,4,0) with radius 1 gives 6.
                    radius = Math.Max(radius, mesh.BoundingSphere.Center.Length() + mesh.BoundingSphere.Radius);
                }
            }
            float localScaleMax = Math.Max(m_LocalScale.X, Math.Max(m_LocalScale.Y, m_LocalScale.Z));
            // Scaled by the largest axis so the sphere still encloses the mesh; a radius of 6 with
            // scale (2,1,1) becomes 12.
            m_BoundingSphere.Radius = radius * localScaleMax;
        }
        /// <summary>
        /// Looks the clip up by exact dictionary key, and an unknown name changes nothing,
        /// including loop and speed. startFresh selects StartClip; otherwise PlayClip is used.
        /// </summary>
        public void SetAnimation(string animName, bool startFresh, bool shouldLoop, float speed)
        {
            AnimationClip clip = null;

            // get the specified animation clip
            if (m_SkinnedModel.AnimationClips.TryGetValue(animName, out clip))
            {
                // start it
                if (startFresh)
                    m_AnimationController.StartClip(clip);
                else
                    m_AnimationController.PlayClip(clip);

                m_AnimationController.LoopEnabled = shouldLoop;
                m_AnimationController.Speed = speed;
            }
        }
        /// <summary>
        /// Returns false and keeps any current parent when the bone name is not found in the
        /// parent's skeleton.
        /// </summary>
        public bool AttachToParent(AnimatedModel parentModel, string parentBoneName)
        {
            int? boneIndex = parentModel.GetBoneIndex(parentBoneName);
            if (boneIndex.HasValue)
            {
                m_ParentModel = parentModel;
                m_ParentModelBoneIndex = boneIndex.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares names case-insensitively and returns the position of the first matching bone in
        /// SkeletonBones, or null when none matches.
        /// </summary>
        protected int? GetBoneIndex(string boneName)
        {
            boneName = boneName.ToLowerInvariant();
            bool found = false;
            int index = 0;
            foreach (SkinnedModelBone bone in m_SkinnedModel.SkeletonBones)
            {
                if (bone.Name.ToLowerInvariant() == boneName)
                {
                    found = true;
                    break;
                }
                ++index;
            }
            if (!found)
                return null;
            return index;
        }
        protected Matrix GetBoneMatrix(int boneIndex)
        {
            // Any out-of-range index, including a negative one, falls back to the identity matrix
            // instead of throwing.
            if (boneIndex >= 0 && boneIndex < m_AnimationController.InvertedBoneTransforms.Length)
            {
                return m_AnimationController.InvertedBoneTransforms[boneIndex];
            }
            return Matrix.Identity;
        }
    }
}
