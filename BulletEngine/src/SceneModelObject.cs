/*
 * Draws an XNA Model through the scene manager's technique-based passes. LoadContent wraps each
 * mesh part's custom effect in a forward or deferred DrawModelEffect, depending on whether it
 * exposes a technique named Deferred. It also sizes the bone-transform buffer, so a model must be
 * assigned before the base LoadContent runs. DrawModel sets device state, builds each mesh's world
 * matrix from scale, rotation, bone and position, and feeds the camera, light and shadow data to
 * the wrapped effects before drawing. DrawModelShadow instead draws every part with one supplied
 * BasicEffect, appending a shadow matrix.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace BulletEngine
{
    /// <summary>
    /// Wrapper around XNA Model, to allow automatic drawing with SceneManager
    /// </summary>
    public abstract class SceneModelObject : SceneObject
    {
        /// <summary>
        /// Colour mask and emissive level copied onto every wrapped effect on each draw; white and
        /// zero by default.
        /// </summary>
        protected Color m_DiffuseColorMask;
        protected float m_EmissiveValue;

        protected Model m_Model;
        /// <summary>
        /// One absolute transform per bone, allocated in LoadContent and refilled on every draw
        /// call.
        /// </summary>
        private Matrix[] modelTransforms;

        public delegate void OverrideModelDrawDeviceState(GraphicsDevice device);
        /// <summary>
        /// Optional hook run after the default device states are set in DrawModel, so it can
        /// override them per model.
        /// </summary>
        protected OverrideModelDrawDeviceState m_OverrideModelDrawDeviceState;

        public SceneModelObject(SceneManager sceneManager, int drawOrderPriority)
            : base(sceneManager, drawOrderPriority)
        {
            m_DiffuseColorMask = Color.White;
            m_EmissiveValue = 0.0f;
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent(GraphicsDevice GraphicsDevice)
        {
            if (m_Model != null)
            {
                foreach (var mesh in m_Model.Meshes)
                {
                    foreach (var part in mesh.MeshParts)
                    {
                        Effect srceffect = part.Effect;

                        // Beta Ignore Basic and Environment Mapped Effects
                        bool ignoreEffects = srceffect is BasicEffect || srceffect is EnvironmentMapEffect || srceffect is DualTextureEffect;

                        // Replace Effect with wrapper around effect if not already
                        if (!ignoreEffects)
                        {
                            bool hasDeferredTech = false;
                            foreach (var technique in srceffect.Techniques)
                            {
                                if (technique.Name == "Deferred")
                                {
                                    hasDeferredTech = true;
                                    break;
                                }
                            }

                            if (hasDeferredTech)
                                part.Effect = new DrawModelEffect_Deferred(srceffect);
                            else
                                part.Effect = new DrawModelEffect_Forward(srceffect);
                        }
                    }
                }
                // Both DrawModel and DrawModelShadow index this array by mesh parent bone, so it
                // must exist before any draw.
                modelTransforms = new Matrix[m_Model.Bones.Count];
            }
            base.LoadContent(GraphicsDevice);
        }

        protected override void UnloadContent()
        {
            // With the model cleared, Draw3D skips drawing.
            m_Model = null;
            base.UnloadContent();
        }

        public override void Update(DualGameTime gameTime)
        {
            base.Update(gameTime);
        }

        public override void PreDraw3D(ref RenderSettings settings, ETechnique technique)
        {
            base.PreDraw3D(ref settings, technique);
        }

        public override bool CanDrawTechnique(ETechnique technique)
        {
            bool canDraw = base.CanDrawTechnique(technique);
            // Narrows the base answer to the four techniques listed, so the transparency pass and
            // any others are declined.
            return canDraw && (
                technique == ETechnique.LightWithShadowMap
                || technique == ETechnique.CreateShadowMap
                || technique == ETechnique.Unlit
                || technique == ETechnique.CreateDepthMap
                );
        }

        public override void Draw3D(ref RenderSettings settings, ETechnique technique)
        {
            if (m_Model != null)
            {
                DrawModel(m_Model, ref settings, technique);
            }

            base.Draw3D(ref settings, technique);
        }

        protected void DrawModel(Model m, ref RenderSettings settings, ETechnique technique)
        {
            if (technique == ETechnique.Transparency)
                return;

            const float fogDist = 100.0f;

            Matrix viewMatrix = settings.ViewMatrix;
            Matrix projectionMatrix = settings.ProjectionMatrix;


            settings.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            settings.GraphicsDevice.BlendState = BlendState.Opaque;
            // A reflected view reverses triangle winding, so the cull direction is flipped to keep
            // the front faces visible.
            settings.GraphicsDevice.RasterizerState = settings.ReflectedWinding ? RasterizerState.CullClockwise : RasterizerState.CullCounterClockwise;
            m.CopyAbsoluteBoneTransformsTo(modelTransforms);


            if (m_OverrideModelDrawDeviceState != null)
            {
                m_OverrideModelDrawDeviceState(settings.GraphicsDevice);
            }


            // Loop thru meshes in model
            foreach (ModelMesh mesh in m.Meshes)
            {
                // Row-vector order: the mesh is scaled, rotated, placed by its bone, then moved to
                // Position in the world.
                Matrix world = Matrix.CreateScale(m_LocalScale) * m_LocalRotation * modelTransforms[mesh.ParentBone.Index] * Matrix.CreateTranslation(Position);

                // Set World/View/Projection on Effects
                foreach (Effect effect in mesh.Effects)
                {
                    DrawModelEffect drawModelEffect = effect as DrawModelEffect;
                    if (drawModelEffect != null)
                    {
                        drawModelEffect.World = world;
                        drawModelEffect.View = viewMatrix;
                        drawModelEffect.Projection = projectionMatrix;
                        // The same fixed distance is written into both components.
                        drawModelEffect.FogDist = new Vector2(fogDist, fogDist);

                        // Special Model Params
                        drawModelEffect.DiffuseColorMask = m_DiffuseColorMask;
                        drawModelEffect.EmissiveValue = m_EmissiveValue;

                        DrawModelEffect_Forward forwardDME = effect as DrawModelEffect_Forward;
                        if (forwardDME != null)
                        {
                            forwardDME.CameraWorldPos = settings.CameraWorldPos;

                            if (settings.CurrentLight != null)
                            {
                                if (technique == ETechnique.CreateShadowMap)
                                {
                                    // When the shadow map is being created, no shadow map texture
                                    // is bound to the effect.
                                    forwardDME.ShadowMapTexture = null;
                                }
                                else
                                {
                                    // The current light is read as a SceneLightDirectional to get
                                    // its direction.
                                    forwardDME.LightDirection = (settings.CurrentLight as SceneLightDirectional).Direction;

                                    bool isShadowLight = settings.CurrentLight is SceneLightShadow;
                                    if (isShadowLight)
                                    {
                                        SceneLightShadow shadowLight = settings.CurrentLight as SceneLightShadow;
                                        forwardDME.ShadowMapTexture = shadowLight.ShadowMap;

{
                                            Matrix lightMatrix = Matrix.Identity;
                                            // The light's view-projection is used only when its
                                            // shadow settings carry a light; otherwise identity is
                                            // sent.
                                            bool hasShadowSettings = shadowLight.ShadowRenderSettings.CurrentLight != null;
                                            if (hasShadowSettings)
                                            {
                                                lightMatrix = shadowLight.ShadowRenderSettings.ViewMatrix * shadowLight.ShadowRenderSettings.ProjectionMatrix;
                                            }

                                            drawModelEffect.Parameters["LightViewProj"].SetValue(lightMatrix);
                                        }
                                    }
                                }
                            }
                        }

                        // The technique is picked by indexing TechniqueNames with the pass's enum
                        // value.
                        drawModelEffect.CurrentTechnique = drawModelEffect.Techniques[TechniqueNames[(int)technique]];
                    }

                    else if (effect is BasicEffect)
                    {
                        BasicEffect basicEffect = (BasicEffect)effect;

                        basicEffect.World = world;
                        basicEffect.View = settings.ViewMatrix;
                        basicEffect.Projection = settings.ProjectionMatrix;
                    }
                    else if (effect is DualTextureEffect)
                    {
                        DualTextureEffect dualTexEffect = (DualTextureEffect)effect;

                        dualTexEffect.World = world;
                        dualTexEffect.View = settings.ViewMatrix;
                        dualTexEffect.Projection = settings.ProjectionMatrix;
                    }
                    else if (effect is EnvironmentMapEffect)
                    {
                        EnvironmentMapEffect envEffect = (EnvironmentMapEffect)effect;

                        envEffect.World = world;
                        envEffect.View = settings.ViewMatrix;
                        envEffect.Projection = settings.ProjectionMatrix;
                    }
                }

                // Drawn only after every effect of the mesh has its matrices and technique set.
                mesh.Draw();
            }
        }

        protected void DrawModelShadow(Model m, ref RenderSettings settings, BasicEffect shadowEffect, Matrix shadowMatrix)
        {
            settings.GraphicsDevice.RasterizerState = settings.ReflectedWinding ? RasterizerState.CullClockwise : RasterizerState.CullCounterClockwise;
            settings.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            // Alpha blending allows a translucent shadow effect to darken what lies beneath it.
            settings.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            shadowEffect.View = settings.ViewMatrix;
            shadowEffect.Projection = settings.ProjectionMatrix;

            m.CopyAbsoluteBoneTransformsTo(modelTransforms);

            foreach (ModelMesh mesh in m.Meshes)
            {
                // The shadow matrix comes after translation, so it acts on the model already
                // placed in world space.
                Matrix world = Matrix.CreateScale(m_LocalScale) * m_LocalRotation * modelTransforms[mesh.ParentBone.Index] * Matrix.CreateTranslation(Position) * shadowMatrix;

                shadowEffect.World = world;

                foreach (ModelMeshPart meshPart in mesh.MeshParts)
                {
                    // Each part is drawn by hand with its own buffers so the shared shadow effect
                    // stands in for the part's effect.
                    settings.GraphicsDevice.SetVertexBuffer(meshPart.VertexBuffer, meshPart.VertexOffset);
                    settings.GraphicsDevice.Indices = meshPart.IndexBuffer;

                    foreach (EffectPass pass in shadowEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        settings.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
                    }
                }
            }
        }
    }
}
