// Plain stand-in for the XNAnimation skinned-animation library (not served by any registry).
// It holds only the members AnimatedModel calls; skinned model content cannot be built here,
// so nothing plays a real animation through it.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAnimation.Controllers;

namespace XNAnimation
{
    public class SkinnedModelBone
    {
        public string Name { get; set; }
    }

    public class SkinnedModelBoneCollection : List<SkinnedModelBone> { }

    public class AnimationClip
    {
    }

    public class AnimationClipDictionary : Dictionary<string, AnimationClip> { }

    public class SkinnedModel
    {
        public Model Model { get; set; }
        public SkinnedModelBoneCollection SkeletonBones { get; } = new SkinnedModelBoneCollection();
        public AnimationClipDictionary AnimationClips { get; } = new AnimationClipDictionary();

        public void Draw(Matrix world, Matrix view, Matrix projection, Matrix[] bones)
        {
            if (Model != null)
                Model.Draw(world, view, projection);
        }
    }
}

namespace XNAnimation.Controllers
{
    public enum InterpolationMode
    {
        None,
        Linear,
    }

    public class AnimationController
    {
        public AnimationController(SkinnedModelBoneCollection bones)
        {
            SkinnedBoneTransforms = new Matrix[bones.Count];
            InvertedBoneTransforms = new Matrix[bones.Count];
            for (int i = 0; i < bones.Count; i++)
                SkinnedBoneTransforms[i] = InvertedBoneTransforms[i] = Matrix.Identity;
        }

        public float Speed { get; set; }
        public bool LoopEnabled { get; set; }
        public InterpolationMode TranslationInterpolation { get; set; }
        public InterpolationMode OrientationInterpolation { get; set; }
        public InterpolationMode ScaleInterpolation { get; set; }
        public Matrix[] SkinnedBoneTransforms { get; }
        public Matrix[] InvertedBoneTransforms { get; }
        /// <summary>
        /// StartClip, PlayClip and Update do nothing in this stub, so SkinnedBoneTransforms stay
        /// the identity matrices set in the constructor. XNAnimation's controller plays the clip
        /// and recomputes them on each Update.
        /// </summary>
        public void StartClip(AnimationClip clip) { }
        public void PlayClip(AnimationClip clip) { }
        public void Update(TimeSpan elapsedTime, Matrix parent) { }
    }
}

namespace XNAnimation.Effects
{
    public enum EnabledLights
    {
        One,
        Two,
        All,
    }

    public class SkinnedModelBasicEffect : Effect
    {
        protected SkinnedModelBasicEffect(Effect cloneSource) : base(cloneSource) { }

        public EnabledLights EnabledLights { get; set; }
        public bool LightEnabled { get; set; }
    }
}
