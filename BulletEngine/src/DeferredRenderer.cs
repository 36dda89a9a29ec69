using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using BulletEngine.Performance;

namespace BulletEngine
{
    public class DeferredRenderer : GameObjectBase
    {
        public const int MAX_LIGHTS = 1024;

        private PerformanceTracker drawSceneTracker;
        private PerformanceTracker drawLightsTracker;

        private enum eGBufferTarget
        {
            Color,
            Normal,
            Depth,
        }
        private RenderTarget2D[] m_GBufferTargets;
        private RenderTargetBinding[] m_GBufferBindings;

        private RenderTarget2D m_LightingRT;
        private RenderTarget2D[] m_AmbientOcclusionRT;
        private RenderTarget2D[] m_PostProcRT;
        private RenderTarget2D m_SavedBackfaces;

        private PartialArray<PointLightData> tempPointLights;
        private PartialArray<PointLightInstanceVertex> m_UnitCubeInstanceStaging = new PartialArray<PointLightInstanceVertex>(MAX_LIGHTS);
        private PartialArray<int> m_LightsNeedingInsideFaces = new PartialArray<int>(MAX_LIGHTS);

        private Texture2D m_RandomTexture;
        private TextureCube m_EnvMap;

        private Vector3[] lightDirs = new Vector3[]
        {
            new Vector3(-0.1f, -0.9f, -0.2f),
            new Vector3(0.6f, 0.1f, 0.8f),
        };
        private Vector3[] lightColors = new Vector3[]
        {
            (Color.White * 0.125f).ToVector3(),
            (Color.White * 0.0f).ToVector3(),
        };
        private Vector2 inverseRenderTargetSize;
        private Vector2 inverseRandomMapSize;

        private int activePostProcBuffer;

        bool m_NeedNewGBuffer;

        private VertexBufferBinding[] setVBParams = new VertexBufferBinding[2];

        private Effect m_BaseEffect;
        private DeferredEffect m_Effect_Clear;
        private DeferredEffect m_Effect_SSAO;
        private DeferredEffect m_Effect_SSAO_BlurH;
        private DeferredEffect m_Effect_SSAO_BlurV;
        private DeferredEffect m_Effect_DirLight;
        private DeferredEffect m_Effect_PtLight_Instanced;
        private DeferredEffect m_Effect_CombineLighting;
        private DeferredEffect m_Effect_CopyDepth;
        private DeferredEffect m_Effect_CombineHiddenBackfaces;
        private DeferredEffect m_Effect_DepthEdgeEnhance;
        private DeferredEffect m_Effect_FXAA;
        private DeferredEffect m_Effect_FinalResolve;

        private Model m_LightSphereModel;
        private VertexBuffer m_UnitCubeVB;
        private IndexBuffer m_UnitCubeIB;
        private DynamicVertexBuffer m_UnitCubeInstanceVB;
        private VertexBuffer m_QuadVB;

        private DepthStencilState depthWriteDS;
        private DepthStencilState lightVolumeOptimizedPrePassDS;
        private DepthStencilState lightVolumeOptimizedDS;
        private DepthStencilState lightVolumeOptimizedInsideDS;
        private BlendState lightVolumeOptimizedPrePassBS;
        private BlendState lightBlendState;

        private readonly bool m_SupportSSAO;

        public DeferredRenderer(GameBase game, bool supportSSAO)
            : base(game)
        {
            drawSceneTracker = new PerformanceTracker("Deferred.DrawScene");
            drawLightsTracker = new PerformanceTracker("Deferred.DrawLights");

            m_SupportSSAO = supportSSAO;

            activePostProcBuffer = 0;

            Random rand = new Random(0);
            tempPointLights = new PartialArray<PointLightData>(50);
            for (int i = 0; i < tempPointLights.Capacity; ++i)
            {
                Vector3 rnd = new Vector3((float)rand.NextDouble(), (float)rand.NextDouble(), (float)rand.NextDouble());
                PointLightData data = new PointLightData();
                data.Position = (rnd * 2 - Vector3.One) * new Vector3(64, 32, 64);
                data.Radius = 10;
                data.Color = Color.White;
                data.Intensity = 1;
                tempPointLights.Append(data);
            }

            m_NeedNewGBuffer = true;
        }

        protected override void LoadContent(GraphicsDevice graphicsDevice)
        {
            m_BaseEffect = Game.Content.Load<Effect>("Shader/DeferredShaders");
            m_Effect_Clear = new DeferredEffect(m_BaseEffect, "ClearGBuffer");
            m_Effect_SSAO = new DeferredEffect(m_BaseEffect, "GenerateSSAO");
            m_Effect_SSAO_BlurH = new DeferredEffect(m_BaseEffect, "BlurSSAO_H");
            m_Effect_SSAO_BlurV = new DeferredEffect(m_BaseEffect, "BlurSSAO_V");
            m_Effect_DirLight = new DeferredEffect(m_BaseEffect, "DirectionalLight");
            m_Effect_PtLight_Instanced = new DeferredEffect(m_BaseEffect, "PointLight_Instanced");
            m_Effect_CombineLighting = new DeferredEffect(m_BaseEffect, "CombineLighting");
            m_Effect_CopyDepth = new DeferredEffect(m_BaseEffect, "CopyDepth");
            m_Effect_CombineHiddenBackfaces = new DeferredEffect(m_BaseEffect, "CombineHiddenBackfaces");
            m_Effect_DepthEdgeEnhance = new DeferredEffect(m_BaseEffect, "DepthEdgeEnhance");
            m_Effect_FXAA = new DeferredEffect(m_BaseEffect, "FXAA");
            m_Effect_FinalResolve = new DeferredEffect(m_BaseEffect, "FinalResolve");

            m_LightSphereModel = Game.Content.Load<Model>("Model/LightSphere");
            if (m_LightSphereModel != null)
            {
                // use our instanced point light shader on the sphere model
                foreach (ModelMesh mesh in m_LightSphereModel.Meshes)
                {
                    foreach (ModelMeshPart part in mesh.MeshParts)
                    {
                        Effect e = part.Effect;
                        if (!(e is BasicEffect))
                            part.Effect = m_Effect_PtLight_Instanced;
                    }
                }
            }

            // full screen quad mesh used for full screen passes
            {
                VertexPositionTexture[] quadVB = new VertexPositionTexture[]
                {
                    new VertexPositionTexture(new Vector3(-1, 1, 0), new Vector2(0, 0)),
                    new VertexPositionTexture(new Vector3(1, 1, 0), new Vector2(1, 0)),
                    new VertexPositionTexture(new Vector3(-1, -1, 0), new Vector2(0, 1)),
                    new VertexPositionTexture(new Vector3(1, -1, 0), new Vector2(1, 1)),
                };

                m_QuadVB = new VertexBuffer(Game.GraphicsDevice, typeof(VertexPositionTexture), quadVB.Length, BufferUsage.None);
                m_QuadVB.SetData(quadVB);
            }

            // unit cube mesh for rendering light volumes
            {
                VertexPosition[] cubeVB = new VertexPosition[]
                {
                    new VertexPosition(new Vector3(-1, -1, -1)),        // 0
                    new VertexPosition(new Vector3(1, -1, -1)),         // 1
                    new VertexPosition(new Vector3(-1, 1, -1)),         // 2
                    new VertexPosition(new Vector3(1, 1, -1)),          // 3
                    new VertexPosition(new Vector3(-1, -1,  1)),        // 4
                    new VertexPosition(new Vector3(1, -1,  1)),         // 5
                    new VertexPosition(new Vector3(-1, 1,  1)),         // 6
                    new VertexPosition(new Vector3(1, 1, 1)),           // 7
                };

                m_UnitCubeVB = new VertexBuffer(Game.GraphicsDevice, typeof(VertexPosition), cubeVB.Length, BufferUsage.None);
                m_UnitCubeVB.SetData(cubeVB);

                short[] cubeIB = new short[]
                {
                    2, 6, 0,   0, 6, 4,    // -X
                    7, 3, 5,   5, 3, 1,    // +X
                    1, 0, 5,   5, 0, 4,    // -Y
                    2, 3, 6,   6, 3, 7,    // +Y
                    3, 2, 1,   1, 2, 0,    // -Z
                    6, 7, 4,   4, 7, 5,    // +Z
                };

                m_UnitCubeIB = new IndexBuffer(Game.GraphicsDevice, IndexElementSize.SixteenBits, cubeIB.Length, BufferUsage.None);
                m_UnitCubeIB.SetData(cubeIB);

                m_UnitCubeInstanceVB = new DynamicVertexBuffer(Game.GraphicsDevice, typeof(PointLightInstanceVertex), MAX_LIGHTS, BufferUsage.WriteOnly);
            }

            depthWriteDS = new DepthStencilState
            {
                DepthBufferEnable = true,
                DepthBufferFunction = CompareFunction.Always,
                DepthBufferWriteEnable = true,
                StencilEnable = false,
            };

            lightVolumeOptimizedPrePassDS = new DepthStencilState
            {
                DepthBufferEnable = true,
                DepthBufferFunction = CompareFunction.Less,
                DepthBufferWriteEnable = false,
                StencilEnable = true,
                StencilFunction = CompareFunction.Always,
                StencilDepthBufferFail = StencilOperation.Replace,
                ReferenceStencil = 1
            };

            lightVolumeOptimizedDS = new DepthStencilState
            {
                DepthBufferEnable = true,
                DepthBufferFunction = CompareFunction.Less,
                DepthBufferWriteEnable = false,
                StencilEnable = true,
                StencilFunction = CompareFunction.Equal,
                ReferenceStencil = 1
            };

            lightVolumeOptimizedInsideDS = new DepthStencilState
            {
                DepthBufferEnable = false,
                DepthBufferFunction = CompareFunction.Less,
                DepthBufferWriteEnable = false,
                StencilEnable = true,
                StencilFunction = CompareFunction.Equal,
                ReferenceStencil = 1
            };

            lightVolumeOptimizedPrePassBS = new BlendState
            {
                // disable all color writes so only stencil will be written in pre-pass
                ColorWriteChannels = ColorWriteChannels.None,
                ColorWriteChannels1 = ColorWriteChannels.None,
                ColorWriteChannels2 = ColorWriteChannels.None,
                ColorWriteChannels3 = ColorWriteChannels.None,
            };

            lightBlendState = new BlendState
            {
                // additive blend state to combine our lights
                ColorBlendFunction = BlendFunction.Add,
                AlphaBlendFunction = BlendFunction.Add,
                ColorSourceBlend = Blend.One,
                ColorDestinationBlend = Blend.One,
                AlphaSourceBlend = Blend.One,
                AlphaDestinationBlend = Blend.One,
            };

            m_NeedNewGBuffer = true;
            CheckValidGBuffer();

            {
                int randomSize = 128;
                m_RandomTexture = new Texture2D(graphicsDevice, randomSize, randomSize, false, SurfaceFormat.Vector2);
                {
                    Random random = new Random(0);
                    {
                        Vector2[] randomNormals = new Vector2[m_RandomTexture.Width * m_RandomTexture.Height];
                        {
                            for (int i = 0; i < randomNormals.Length; ++i)
                            {
                                randomNormals[i] = Vector2.Normalize(new Vector2((float)random.NextDouble(), (float)random.NextDouble()) * 2 - Vector2.One);
                            }
                            m_RandomTexture.SetData(randomNormals);
                            inverseRandomMapSize = new Vector2(1f / m_RandomTexture.Width, 1f / m_RandomTexture.Height);
                        }

                        m_EnvMap = Game.Content.Load<TextureCube>("Texture/BasicSkybox");

                        // now call up to base to finish loading
                        base.LoadContent(graphicsDevice);
                    }
                }
            }
        }

        protected void CheckValidGBuffer()
        {
            if (m_NeedNewGBuffer)
            {
                int width = Game.GraphicsDevice.PresentationParameters.BackBufferWidth;
                int height = Game.GraphicsDevice.PresentationParameters.BackBufferHeight;

                width = 1024;
                height = 576;

                inverseRenderTargetSize = new Vector2(1f / width, 1f / height);
                CreateGBuffer(width, height);
            }
        }

        protected void CreateGBuffer(int width, int height)
        {
            // The targets of an earlier build are released before new ones replace them.
            if (m_GBufferTargets != null)
            {
                foreach (RenderTarget2D[] targets in new[] { m_PostProcRT, m_AmbientOcclusionRT, m_GBufferTargets, new[] { m_LightingRT, m_SavedBackfaces } })
                    if (targets != null)
                        foreach (RenderTarget2D rt in targets)
                            rt.Dispose();
            }

            m_PostProcRT = new RenderTarget2D[2];
            for (int i = 0; i < m_PostProcRT.Length; ++i)
            {
                m_PostProcRT[i] = new RenderTarget2D(Game.GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None);
            }

            if (m_SupportSSAO)
            {
                m_AmbientOcclusionRT = new RenderTarget2D[3];
                m_AmbientOcclusionRT[0] = new RenderTarget2D(Game.GraphicsDevice, width / 2, height / 2, false, SurfaceFormat.Single, DepthFormat.None);
                m_AmbientOcclusionRT[1] = new RenderTarget2D(Game.GraphicsDevice, width, height, false, SurfaceFormat.Single, DepthFormat.None);
                m_AmbientOcclusionRT[2] = new RenderTarget2D(Game.GraphicsDevice, width, height, false, SurfaceFormat.Single, DepthFormat.None);
            }

            m_LightingRT = new RenderTarget2D(Game.GraphicsDevice, width, height, false, SurfaceFormat.HdrBlendable, DepthFormat.Depth24Stencil8);
            m_GBufferTargets = new RenderTarget2D[3];
            m_GBufferTargets[0] = new RenderTarget2D(Game.GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24, 0, RenderTargetUsage.PlatformContents);
            m_GBufferTargets[1] = new RenderTarget2D(Game.GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PlatformContents);
            m_GBufferTargets[2] = new RenderTarget2D(Game.GraphicsDevice, width, height, false, SurfaceFormat.Single, DepthFormat.None, 0, RenderTargetUsage.PlatformContents);

            m_GBufferBindings = new RenderTargetBinding[m_GBufferTargets.Length];
            for (int i = 0; i < m_GBufferBindings.Length; ++i)
            {
                m_GBufferBindings[i] = new RenderTargetBinding(m_GBufferTargets[i]);
            }

            m_SavedBackfaces = new RenderTarget2D(Game.GraphicsDevice, width, height, false, SurfaceFormat.Single, DepthFormat.None);

            ClearDeviceTextures();

            m_NeedNewGBuffer = false;
        }

        protected void ClearDeviceTextures()
        {
            for (int i = 0; i < 16; ++i)
            {
                Game.GraphicsDevice.Textures[i] = null;
            }
        }

        protected void SetRenderTarget(ref RenderTarget2D rt2d)
        {
            if (rt2d.IsContentLost)
            {
                m_NeedNewGBuffer = true;
                RenderTarget2D newRT = new RenderTarget2D(Game.GraphicsDevice, rt2d.Width, rt2d.Height, false, rt2d.Format, rt2d.DepthStencilFormat, rt2d.MultiSampleCount, rt2d.RenderTargetUsage);
                rt2d.Dispose();
                rt2d = newRT;
                ClearDeviceTextures();
            }

            Game.GraphicsDevice.SetRenderTarget(rt2d);
        }

        public void SetGBufferTargets()
        {
            CheckValidGBuffer();

            for (int i = 0; i < m_GBufferTargets.Length; ++i)
            {
                RenderTarget2D rt2d = m_GBufferTargets[i];
                if (rt2d.IsContentLost)
                {
                    m_NeedNewGBuffer = true;
                    RenderTarget2D newRT = new RenderTarget2D(Game.GraphicsDevice, rt2d.Width, rt2d.Height, false, rt2d.Format, rt2d.DepthStencilFormat, rt2d.MultiSampleCount, rt2d.RenderTargetUsage);
                    m_GBufferTargets[i] = newRT;
                    m_GBufferBindings[i] = new RenderTargetBinding(newRT);
                    ClearDeviceTextures();
                }
            }
            Game.GraphicsDevice.SetRenderTargets(m_GBufferBindings);
        }

        public void ClearGBuffer()
        {
            Game.GraphicsDevice.BlendState = BlendState.Opaque;
            DrawFullScreenQuad(m_Effect_Clear, false);

            Game.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.Violet, 1, 0);
        }

        // angle bias units are in cosine theta
        // occluder max distance is measured in world space units
        public void GenerateSSAO(float angleBias, float occluderMaxDist, float sampleRadius, float occlusionIntensity, Matrix view, Matrix proj)
        {
            if (!m_SupportSSAO)
            {
                throw new InvalidOperationException("SSAO support was not enabled at creation time");
            }

            Game.GraphicsDevice.BlendState = BlendState.Opaque;

            Matrix viewProj = view * proj;
            Matrix invViewProj = Matrix.Invert(viewProj);

            SetRenderTarget(ref m_AmbientOcclusionRT[0]);

            m_Effect_SSAO.ColorMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Color]);
            m_Effect_SSAO.NormalMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Normal]);
            m_Effect_SSAO.DepthMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Depth]);
            m_Effect_SSAO.InverseRenderTargetSize.SetValue(inverseRenderTargetSize * 2);
            m_Effect_SSAO.InverseViewProjection.SetValue(invViewProj);
            m_Effect_SSAO.View.SetValue(view);
            m_Effect_SSAO.Parameters["RandomMap"].SetValue(m_RandomTexture);
            m_Effect_SSAO.Parameters["InverseRandomMapSize"].SetValue(inverseRandomMapSize);
            m_Effect_SSAO.Parameters["SSAO_Bias"].SetValue(angleBias);
            m_Effect_SSAO.Parameters["SSAO_Scale"].SetValue(occluderMaxDist);
            m_Effect_SSAO.Parameters["SSAO_Intensity"].SetValue(occlusionIntensity);
            m_Effect_SSAO.Parameters["SSAO_SampleRadius"].SetValue(sampleRadius);

            DrawFullScreenQuad(m_Effect_SSAO, false);

            SetRenderTarget(ref m_AmbientOcclusionRT[1]);
            m_Effect_SSAO_BlurH.ColorMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Color]);
            m_Effect_SSAO_BlurH.NormalMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Normal]);
            m_Effect_SSAO_BlurH.DepthMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Depth]);
            m_Effect_SSAO_BlurH.SSAOMap.SetValue(m_AmbientOcclusionRT[0]);
            m_Effect_SSAO_BlurH.InverseRenderTargetSize.SetValue(inverseRenderTargetSize);
            DrawFullScreenQuad(m_Effect_SSAO_BlurH, false);

            SetRenderTarget(ref m_AmbientOcclusionRT[2]);
            m_Effect_SSAO_BlurV.ColorMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Color]);
            m_Effect_SSAO_BlurV.NormalMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Normal]);
            m_Effect_SSAO_BlurV.DepthMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Depth]);
            m_Effect_SSAO_BlurV.SSAOMap.SetValue(m_AmbientOcclusionRT[1]);
            m_Effect_SSAO_BlurV.InverseRenderTargetSize.SetValue(inverseRenderTargetSize);
            DrawFullScreenQuad(m_Effect_SSAO_BlurV, false);

            Game.GraphicsDevice.SetRenderTarget(null);
        }

        public void DrawDirectionalLights(Vector3[] lightDirsMax4, Vector3[] lightColorsMax4, Color localLightColor, float localLightRadius, Vector3 cameraPosition, Matrix invViewProj)
        {
            m_Effect_DirLight.ColorMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Color]);
            m_Effect_DirLight.NormalMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Normal]);
            m_Effect_DirLight.DepthMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Depth]);
            m_Effect_DirLight.InverseRenderTargetSize.SetValue(inverseRenderTargetSize);
            m_Effect_DirLight.InverseViewProjection.SetValue(invViewProj);

            Vector3 ambientLight = new Vector3(0.05f, 0.05f, 0.075f);

            m_Effect_DirLight.Parameters["CameraPosition"].SetValue(cameraPosition);
            m_Effect_DirLight.Parameters["DirLightDirections"].SetValue(lightDirsMax4);
            m_Effect_DirLight.Parameters["DirLightColors"].SetValue(lightColorsMax4);
            m_Effect_DirLight.Parameters["DirLightLocalLightColor_Radius"].SetValue(new Vector4(localLightColor.ToVector3(), localLightRadius));
            m_Effect_DirLight.Parameters["AmbientLight"].SetValue(ambientLight);
            m_Effect_DirLight.Parameters["EnvMap"].SetValue(m_EnvMap);

            // setup the gbuffer into the graphics device
            // draw the full screen quad to generate directional lighting where depth > 0
            DrawFullScreenQuad(m_Effect_DirLight, true);
        }

        public struct PointLightData
        {
            public Vector3 Position;
            public float Radius;
            public Color Color;
            public float Intensity;
        }
        public void DrawPointLights(PartialArray<PointLightData> lightData, Vector3 cameraPosition, Matrix view, Matrix proj, Matrix invViewProj)
        {
            if (lightData.Length == 0)
            {
                return;
            }

            // setup the gbuffer into the graphics device
            // draw all the point lights as instanced  meshes
            m_Effect_PtLight_Instanced.ColorMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Color]);
            m_Effect_PtLight_Instanced.NormalMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Normal]);
            m_Effect_PtLight_Instanced.DepthMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Depth]);
            m_Effect_PtLight_Instanced.InverseRenderTargetSize.SetValue(inverseRenderTargetSize);
            m_Effect_PtLight_Instanced.InverseViewProjection.SetValue(invViewProj);

            m_Effect_PtLight_Instanced.View.SetValue(view);
            m_Effect_PtLight_Instanced.Projection.SetValue(proj);

            m_Effect_PtLight_Instanced.Parameters["CameraPosition"].SetValue(cameraPosition);

            // fill the buffer with per-point light data
            m_LightsNeedingInsideFaces.Clear();
            m_UnitCubeInstanceStaging.Clear();
            for (int index = 0; index < lightData.Length && index < m_UnitCubeInstanceStaging.Capacity; ++index)
            {
                PointLightData pld = lightData[index];

                if (!(pld.Intensity > 0))
                    continue;
                if (pld.Color.ToVector3() == Color.Black.ToVector3())
                    continue;

                Vector3 diff = VecUtils.Abs_fast(cameraPosition - pld.Position);
                bool camNearEdgeX = diff.X - 0.25f < pld.Radius;
                bool camNearEdgeY = diff.Y - 0.25f < pld.Radius;
                bool camNearEdgeZ = diff.Z - 0.25f < pld.Radius;
                bool camNearEdge = !(camNearEdgeX && camNearEdgeY && camNearEdgeZ);
                if (camNearEdge)
                {
                    m_UnitCubeInstanceStaging.Append(new PointLightInstanceVertex(pld.Position, pld.Radius, pld.Color, pld.Intensity));
                }
                else
                {
                    m_LightsNeedingInsideFaces.Append(index);
                }
            }

            if (m_UnitCubeInstanceStaging.Length > 0)
            {
                for (int i = 0; i < m_UnitCubeInstanceStaging.Length; ++i)
                {
                    m_UnitCubeInstanceVB.SetData(m_UnitCubeInstanceStaging.GetRawArray(), i, 1, SetDataOptions.Discard);
                    DrawPointLightVolumes(m_Effect_PtLight_Instanced, false, 1, i);
                }
            }

            if (m_LightsNeedingInsideFaces.Length > 0)
            {
                m_UnitCubeInstanceStaging.Clear();
                for (int i = 0; i < m_LightsNeedingInsideFaces.Length; ++i)
                {
                    int index = m_LightsNeedingInsideFaces[i];
                    PointLightData pld = lightData[index];
                    m_UnitCubeInstanceStaging.Append(new PointLightInstanceVertex(pld.Position, pld.Radius, pld.Color, pld.Intensity));
                }
                if (m_UnitCubeInstanceStaging.Length > 0)
                {
                    m_UnitCubeInstanceVB.SetData(m_UnitCubeInstanceStaging.GetRawArray(), 0, m_UnitCubeInstanceStaging.Length, SetDataOptions.Discard);
                    DrawPointLightVolumes(m_Effect_PtLight_Instanced, true, m_UnitCubeInstanceStaging.Length, 255);
                }
            }
        }

        public void DrawLights(PartialArray<PointLightData> pointLights, Vector3 cameraPosition, Matrix view, Matrix proj)
        {
            Matrix viewProj = view * proj;
            Matrix invViewProj = Matrix.Invert(viewProj);

            SetRenderTarget(ref m_LightingRT);
            Game.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer | ClearOptions.Stencil, Color.Black * 0, 1, 0);
            Game.GraphicsDevice.BlendState = lightBlendState;

            // mostly global directional lights (no falloff)
            DrawDirectionalLights(lightDirs, lightColors, Color.White * 0.25f, 10f, cameraPosition, invViewProj);

            // local point lights (limited radius, falloff)
            DrawPointLights(pointLights, cameraPosition, view, proj, invViewProj);

            // next up draw to the post-proc color buffer
            activePostProcBuffer = 0;
            SetRenderTarget(ref m_PostProcRT[activePostProcBuffer]);

            // finally combine light diffuse + specular + GBuffer.Color to get the final color
            Vector2 inverseScreenSize = new Vector2(1f / m_PostProcRT[activePostProcBuffer].Width, 1f / m_PostProcRT[activePostProcBuffer].Height);
            Vector3 ambientLight = new Vector3(0.05f, 0.05f, 0.075f);
            m_Effect_CombineLighting.ColorMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Color]);
            m_Effect_CombineLighting.NormalMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Normal]);
            m_Effect_CombineLighting.LightMap.SetValue(m_LightingRT);
            m_Effect_CombineLighting.SSAOMap.SetValue(m_SupportSSAO ? m_AmbientOcclusionRT[2] : null);
            m_Effect_CombineLighting.InverseRenderTargetSize.SetValue(inverseScreenSize);
            m_Effect_CombineLighting.Parameters["AmbientLight"].SetValue(ambientLight);
            Game.GraphicsDevice.BlendState = BlendState.Opaque;
            DrawFullScreenQuad(m_Effect_CombineLighting, false);
        }

        public void SaveBackfacesDepth()
        {
            Game.GraphicsDevice.SetRenderTarget(m_SavedBackfaces);
            m_Effect_CopyDepth.DepthMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Depth]);
            m_Effect_CopyDepth.InverseRenderTargetSize.SetValue(inverseRenderTargetSize);
            Game.GraphicsDevice.BlendState = BlendState.Opaque;
            DrawFullScreenQuad(m_Effect_CopyDepth, false);
        }

        public void CombineHiddenBackfaces(Vector3 cameraPosition, Matrix view, Matrix proj, float maxDist, float fadeAmount)
        {
            Matrix viewProj = view * proj;
            Matrix invViewProj = Matrix.Invert(viewProj);

            activePostProcBuffer = 1 - activePostProcBuffer;
            SetRenderTarget(ref m_PostProcRT[activePostProcBuffer]);

            m_Effect_CombineHiddenBackfaces.ColorMap.SetValue(m_PostProcRT[1 - activePostProcBuffer]);
            m_Effect_CombineHiddenBackfaces.DepthMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Depth]);
            m_Effect_CombineHiddenBackfaces.LightMap.SetValue(m_SavedBackfaces);
            m_Effect_CombineHiddenBackfaces.InverseRenderTargetSize.SetValue(inverseRenderTargetSize);
            m_Effect_CombineHiddenBackfaces.InverseViewProjection.SetValue(invViewProj);
            m_Effect_CombineHiddenBackfaces.Parameters["CameraPosition"].SetValue(cameraPosition);
            m_Effect_CombineHiddenBackfaces.Parameters["FogDist"].SetValue(new Vector2(maxDist));
            m_Effect_CombineHiddenBackfaces.Parameters["FogColor"].SetValue(new Vector3(fadeAmount));

            Game.GraphicsDevice.BlendState = BlendState.Opaque;
            DrawFullScreenQuad(m_Effect_CombineHiddenBackfaces, false);
        }

        public void FinalResolve()
        {
            // combine depth vision and traditional color back to our display window
            bool combinedDepthEdges = true;
            if (combinedDepthEdges)
            {
                activePostProcBuffer = 1 - activePostProcBuffer;
                SetRenderTarget(ref m_PostProcRT[activePostProcBuffer]);
                Vector2 inverseScreenSize = new Vector2(1f / m_PostProcRT[activePostProcBuffer].Width, 1f / m_PostProcRT[activePostProcBuffer].Height);

                m_Effect_DepthEdgeEnhance.ColorMap.SetValue(m_PostProcRT[1 - activePostProcBuffer]);
                m_Effect_DepthEdgeEnhance.DepthMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Depth]);
                m_Effect_DepthEdgeEnhance.InverseRenderTargetSize.SetValue(inverseScreenSize);
                Game.GraphicsDevice.BlendState = BlendState.Opaque;
                DrawFullScreenQuad(m_Effect_DepthEdgeEnhance, false);
            }

            bool runFXAA = false;
            if (runFXAA)
            {
                activePostProcBuffer = 1 - activePostProcBuffer;
                SetRenderTarget(ref m_PostProcRT[activePostProcBuffer]);
                Vector2 inverseScreenSize = new Vector2(1f / m_PostProcRT[activePostProcBuffer].Width, 1f / m_PostProcRT[activePostProcBuffer].Height);

                m_Effect_FXAA.ColorMap.SetValue(m_PostProcRT[1 - activePostProcBuffer]);
                m_Effect_FXAA.InverseRenderTargetSize.SetValue(inverseScreenSize);
                Game.GraphicsDevice.BlendState = BlendState.Opaque;
                DrawFullScreenQuad(m_Effect_FXAA, false);
            }

            // route to the final gamewindow buffer
            Game.GraphicsDevice.SetRenderTarget(null);
            {
                Vector2 inverseScreenSize = new Vector2(1f / Game.GraphicsDevice.PresentationParameters.BackBufferWidth, 1f / Game.GraphicsDevice.PresentationParameters.BackBufferHeight);
                m_Effect_FinalResolve.ColorMap.SetValue(m_PostProcRT[activePostProcBuffer]);
                m_Effect_FinalResolve.DepthMap.SetValue(m_GBufferTargets[(int)eGBufferTarget.Depth]);
                m_Effect_FinalResolve.InverseRenderTargetSize.SetValue(inverseScreenSize);
                Game.GraphicsDevice.BlendState = BlendState.Opaque;
                DrawFullScreenQuad(m_Effect_FinalResolve, true);
            }
        }

        public void DrawGBufferVisualization(SpriteBatch spriteBatch)
        {
            int w, h;
            Viewport vp = Game.GraphicsDevice.Viewport;
            w = vp.Width / 4;
            h = Game.GraphicsDevice.Viewport.Height / 4;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
            spriteBatch.Draw(m_GBufferTargets[(int)eGBufferTarget.Color], new Rectangle(0, 0, w, h), Color.White);
            spriteBatch.Draw(m_GBufferTargets[(int)eGBufferTarget.Normal], new Rectangle(0, h, w, h), Color.White);
            spriteBatch.Draw(m_LightingRT, new Rectangle(w, 0, w, h), Color.White);
            spriteBatch.End();
        }

        protected void DrawFullScreenQuad(Effect effect, bool allowDepthWrite)
        {
            Game.GraphicsDevice.DepthStencilState = allowDepthWrite ? depthWriteDS : DepthStencilState.None;
            Game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();

                Game.GraphicsDevice.SetVertexBuffer(m_QuadVB);
                Game.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
            }
        }

        protected void DrawPointLightVolumes(Effect effect, bool insideVolume, int numInstances, int stencilRef)
        {
            Game.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            Game.GraphicsDevice.RasterizerState = RasterizerState.CullClockwise;

            for (int optimizationPass = 0; optimizationPass < 2; ++optimizationPass)
            {
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();

                    if (optimizationPass == 0)
                    {
                        Game.GraphicsDevice.DepthStencilState = lightVolumeOptimizedPrePassDS;
                        Game.GraphicsDevice.BlendState = lightVolumeOptimizedPrePassBS;
                        Game.GraphicsDevice.RasterizerState = RasterizerState.CullClockwise;
                    }
                    else
                    {
                        Game.GraphicsDevice.DepthStencilState = insideVolume ? lightVolumeOptimizedInsideDS : lightVolumeOptimizedDS;
                        Game.GraphicsDevice.BlendState = lightBlendState;
                        Game.GraphicsDevice.RasterizerState = insideVolume ? RasterizerState.CullClockwise : RasterizerState.CullCounterClockwise;
                    }

                    Game.GraphicsDevice.ReferenceStencil = Math.Max(1, stencilRef % 256);

                    // Render the geometry
                    ModelMeshPart part = m_LightSphereModel.Meshes[0].MeshParts[0];
                    if (part.NumVertices > 0)
                    {
                        Game.GraphicsDevice.SetVertexBuffers(null);
                        Game.GraphicsDevice.Indices = part.IndexBuffer;

                        setVBParams[0] = new VertexBufferBinding(part.VertexBuffer, part.VertexOffset);
                        setVBParams[1] = new VertexBufferBinding(m_UnitCubeInstanceVB, 0, 1);

                        Game.GraphicsDevice.SetVertexBuffers(setVBParams);
                        Game.GraphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount, numInstances);
                    }
                }
            }
        }

        private class DeferredEffect : Effect
        {
            public readonly EffectParameter World;
            public readonly EffectParameter View;
            public readonly EffectParameter Projection;
            public readonly EffectParameter InverseViewProjection;
            public readonly EffectParameter InverseRenderTargetSize;
            public readonly EffectParameter FogDist;
            public readonly EffectParameter FogColor;

            public readonly EffectParameter ColorMap;
            public readonly EffectParameter NormalMap;
            public readonly EffectParameter DepthMap;
            public readonly EffectParameter LightMap;
            public readonly EffectParameter SSAOMap;

            public DeferredEffect(Effect baseEffect, string techniqueName)
                : base(baseEffect)
            {
                World = Parameters["World"];
                View = Parameters["View"];
                Projection = Parameters["Projection"];
                InverseViewProjection = Parameters["InverseViewProjection"];
                InverseRenderTargetSize = Parameters["InverseRenderTargetSize"];
                FogDist = Parameters["FogDist"];
                FogColor = Parameters["FogColor"];

                ColorMap = Parameters["ColorMap"];
                NormalMap = Parameters["NormalMap"];
                DepthMap = Parameters["DepthMap"];
                LightMap = Parameters["LightMap"];
                SSAOMap = Parameters["SSAOMap"];

                CurrentTechnique = Techniques[techniqueName];
            }
        }

        struct PointLightInstanceVertex : IVertexType
        {
            public const int SizeInBytes = (4 + 4) * 4;
            public Vector4 Position_Radius;
            public Vector4 Color_Intensity;

            public PointLightInstanceVertex(Vector3 position, float radius, Color color, float intensity)
            {
                Position_Radius = new Vector4(position, radius);
                Color_Intensity = new Vector4(color.ToVector3(), intensity);
            }

            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return vertexDeclaration; }
            }

            public static readonly VertexDeclaration vertexDeclaration = new VertexDeclaration
                (
                new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1),
                new VertexElement(4 * 4, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 2)
                );
        }
    }
}
