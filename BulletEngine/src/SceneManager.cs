#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace BulletEngine
{
    public class SceneManager
    {
        #region Members

        public readonly GameBase Game;

        /// <summary>
        /// This value is given to every camera pass, while shadow map passes use 0.
        /// </summary>
        private static float DepthSliceDist = 10000;

        /// <summary>
        /// This list is kept in ascending DrawOrder by Add and is the input order for every pass
        /// before the distance sort.
        /// </summary>
        private List<SceneObject> m_ObjectList = new List<SceneObject>();
        private List<SceneLight> m_LightList = new List<SceneLight>();

        // Shadow-casting objects list; kept as a data member and re-used
        // for every shadow map to avoid allocating a new list each time
        private List<SceneObject> tempShadowCasters = new List<SceneObject>();

        // bounding frustum used to check light visibility
        private BoundingFrustum viewFrustum = new BoundingFrustum(Matrix.Identity);

        // to minimize garbage pressure we re-use a sorted list to store obj
        // sorting during drawing; this list doesn't have to be thread safe
        // because each Scene is owned by only one thread, nor does it have
        // to be reentrant safe because we don't do recursive Draw3Ds
        private ClaimReleaseArray<PartialArray<SceneObjectComparable>> sortedListClaims =
            new ClaimReleaseArray<PartialArray<SceneObjectComparable>>(
                1, () => new PartialArray<SceneObjectComparable>(1024));

        #endregion
        #region Constructor
      
        public SceneManager(GameBase game)
        {
            this.Game = game;
        }
        #endregion
        #region Drawing

        public void Add(SceneObject obj)
        {
            // Lights are kept apart from objects. They are never drawn as objects, and only they
            // drive the shadow and lighting passes.
            if (obj is SceneLight)
            {
                this.m_LightList.Add(obj as SceneLight);
            }
            else
            {
                // Find where to add based on drawing order
                int insertIndex = 0;
                // The new object is inserted before the first one whose DrawOrder is greater than
                // or equal to its own. An equal DrawOrder therefore goes ahead of existing
                // entries. For example, adding 3 to [1,3,3] gives index 1. The scan is linear in
                // the list size.
                foreach (SceneObject so in this.m_ObjectList)
                {
                    if (obj.DrawOrder <= so.DrawOrder)
                        break;

                    ++insertIndex;
                }

                this.m_ObjectList.Insert(insertIndex, obj);
            }
        }

        public void Remove(SceneObject obj)
        {
            if (obj is SceneLight)
            {
                this.m_LightList.Remove(obj as SceneLight);
            }
            else
            {
                this.m_ObjectList.Remove(obj);
            }
        }

        // Given a view frustum, determine which lights will affect it
        public void GetDeferredPointLights(
            PartialArray<DeferredRenderer.PointLightData> outputLightData,
            Matrix view, Matrix proj, out bool needMore)
        {
            needMore = false;
            // The frustum is rebuilt from view * proj on every call, so one shared instance serves
            // every camera.
            this.viewFrustum.Matrix = view * proj;
            outputLightData.Clear();
            foreach (SceneLight light in this.m_LightList)
            {
                // The room check runs before each light is inspected. needMore therefore means the
                // array filled up while lights were still unchecked, even if none of those lights
                // would have been visible.
                if (outputLightData.Length >= outputLightData.Capacity)
                {
                    // we ran out of room!
                    needMore = true;
                    break;
                }

                SceneLightPoint lp = light as SceneLightPoint;
                // Only visible point lights with positive intensity are collected. Other light
                // types never go into the deferred list.
                if (lp != null && lp.Visible && lp.Intensity > 0)
                {
                    // Is this light may be seen within our view?
                    BoundingSphere vis = new BoundingSphere(lp.Position, lp.Radius);
                    if (Collision.TestBSphereVisible(this.viewFrustum, vis))
                    {
                        DeferredRenderer.PointLightData data;
                        data.Position = lp.Position;
                        data.Radius = lp.Radius;
                        data.Color = lp.Color;
                        data.Intensity = lp.Intensity;
                        outputLightData.Append(data);
                    }
                }
            }
        }

        public void DrawScene(
            Matrix View, Matrix Proj, Vector3 CameraWorldPos, Viewport viewport,
            GraphicsDevice GraphicsDevice, bool TopLevel, bool ReflectedWindingOrder)
        {
            // Save the current viewport temporarily
            Viewport oldViewport = GraphicsDevice.Viewport;

            // Default set of rendering settings
            SceneObject.RenderSettings baseSettings =
                new SceneObject.RenderSettings()
                {
                    GraphicsDevice = GraphicsDevice,
                    CameraWorldPos = CameraWorldPos,
                    ViewMatrix = View,
                    ProjectionMatrix = Proj,
                    DepthSliceDist = DepthSliceDist,
                    ReflectedWinding = ReflectedWindingOrder
                };
            // The caller's viewport is saved above and restored at the end of this method.
            baseSettings.GraphicsDevice.Viewport = viewport;

            // Draw lights into shadow maps, if there are any light sources
            if (this.m_LightList.Count > 0)
            {
                // When TopLevel is true, this value is also passed as clearBetweenPasses. A
                // top-level draw therefore clears target and depth before each light's pass.
                if (TopLevel)
                {
                    // only draw into the shadow maps if we are the top-most
                    // scene manager; child ones generally get their shadow maps
                    // provided by their parent, to save re-computing them
                    this.DrawIntoShadowMaps(ref baseSettings);
                    // Unbinding the shadow map's render target reset the viewport.
                    baseSettings.GraphicsDevice.Viewport = viewport;
                }

                // Draw regular objects, with lighting and shadow maps turned on
                this.DrawWithShadowMaps(ref baseSettings, TopLevel);
            }
            else
            {
                // No light sources -- only draw opaque and transparent states.
                this.DrawObjectsWithSettings(this.m_ObjectList, ref baseSettings, SceneObject.ETechnique.Unlit, true);
            }

            // Revert to original viewport
            GraphicsDevice.Viewport = oldViewport;
        }

        public void DrawSceneDeferred(
            Matrix View, Matrix Proj, Vector3 CameraWorldPos, Viewport viewport,
            GraphicsDevice GraphicsDevice, DeferredRenderer deferredRenderer,
            SceneObject.ETechnique deferredTechnique)
        {
            // Save the current viewport temporarily
            Viewport oldViewport = GraphicsDevice.Viewport;

            // Default set of rendering settings
            SceneObject.RenderSettings baseSettings =
                new SceneObject.RenderSettings()
                {
                    GraphicsDevice = GraphicsDevice,
                    CameraWorldPos = CameraWorldPos,
                    ViewMatrix = View,
                    ProjectionMatrix = Proj,
                    DepthSliceDist = DepthSliceDist
                };
            // The caller's viewport is saved above and restored at the end of this method.
            baseSettings.GraphicsDevice.Viewport = viewport;

            // Draw regular objects with the requested deferred technique
            this.DrawObjectsWithSettings(this.m_ObjectList, ref baseSettings, deferredTechnique, false);

            // Revert to original viewport
            GraphicsDevice.Viewport = oldViewport;
        }

        public void PrepareShadowMaps(
            Matrix View, Matrix Proj, Vector3 CameraWorldPos, Viewport viewport,
            GraphicsDevice GraphicsDevice)
        {
            // Draw lights into shadow maps, if there are any light sources
            if (this.m_LightList.Count > 0)
            {
                // Default set of rendering settings
                SceneObject.RenderSettings baseSettings =
                    new SceneObject.RenderSettings()
                    {
                        GraphicsDevice = GraphicsDevice,
                        CameraWorldPos = CameraWorldPos,
                        ViewMatrix = View,
                        ProjectionMatrix = Proj,
                        DepthSliceDist = DepthSliceDist,
                    };
                // Unlike DrawScene, this method does not restore the previous viewport afterwards.
                baseSettings.GraphicsDevice.Viewport = viewport;

                // Draw into the shadow maps
                this.DrawIntoShadowMaps(ref baseSettings);
            }
        }

        /// <summary>
        /// The returned basis uses -vecy as its first column and vecx as its second, not the x and
        /// y of a standard look-at. The translation row is the negated dot of each column with eye,
        /// matching those columns. Face directions in DrawCubemapScene are paired with this layout,
        /// so changing one without the other sends views to the wrong faces.
        /// </summary>
        private static Matrix CreateLookAtForTexCube(
            Vector3 eye, Vector3 at, Vector3 up)
        {
            // Can't use Matrix.CreateLookAt because we want to settle
            // complex confusions about orientation of textures (argh)

            // Why the hell are cubemaps in XNA flipped by default; note that
            // the D3DXMatrixPerspectiveFovRH function does the same verticalness
            // flipping.. this is worth researching because it's def. causing
            // confusion when we use cubemaps and RT's
            Vector3 vecz = Vector3.Normalize(at - eye);
            Vector3 vecy = Vector3.Normalize(Vector3.Cross(up, vecz));
            Vector3 vecx = Vector3.Cross(vecz, vecy);
           
            // D3DXMatrixLookAtRH:
           	// zaxis = normal(At - Eye)
            //    xaxis = normal(cross(Up, zaxis))
            //    yaxis = cross(zaxis, xaxis)

            //     xaxis.x           yaxis.x           zaxis.x          0
            //     xaxis.y           yaxis.y           zaxis.y          0
            //     xaxis.z           yaxis.z           zaxis.z          0
            //    -dot(xaxis, eye)  -dot(yaxis, eye)  -dot(zaxis, eye)  1

            return new Matrix(
                -vecy.X,            vecx.X,            vecz.X,           0,
                -vecy.Y,            vecx.Y,            vecz.Y,           0,
                -vecy.Z,            vecx.Z,            vecz.Z,           0,
                 Vector3.Dot(vecy, eye), -Vector3.Dot(vecx, eye), -Vector3.Dot(vecz, eye), 1);
        }

        public void DrawCubemapScene(
            RenderTargetCube Target, Vector3 CameraWorldPos, float nearPlane,
            GraphicsDevice GraphicsDevice, bool ReflectedWindingOrder,
            Color? clearColor)
        {
            // Save the current viewport temporarily
            Viewport oldViewport = GraphicsDevice.Viewport;

            // Create a 90 degree field-of-view perspective transformation matrix
            Matrix Proj = Matrix.CreatePerspectiveFieldOfView(
                (float)Math.PI / 2, 1, nearPlane, 100000 * nearPlane);
         
            // Draw all six faces
            CubeMapFace[] cubeFaces = new CubeMapFace[6]
            {
                CubeMapFace.PositiveX, CubeMapFace.NegativeX,
                CubeMapFace.PositiveY, CubeMapFace.NegativeY,
                CubeMapFace.PositiveZ, CubeMapFace.NegativeZ
            };
            // Each face is drawn with TopLevel false, so the faces reuse the existing shadow maps
            // instead of re-rendering them. Each face also receives the opposite of the caller's
            // winding flag.
            foreach (CubeMapFace face in cubeFaces)
            {
                Vector3 dir = new Vector3(0, 0, 0);
                Vector3 up = new Vector3(0, 0, 0);

                // Calculate the direction of the camera and up vector for this
                // cubemap face ("Geometric Tools For Computer Graphics")
                switch (face)
                {
                    // Each Negative face looks along the positive axis and each Positive face
                    // along the negative axis. This pairing belongs with CreateLookAtForTexCube
                    // and must change together with it.
                    case CubeMapFace.NegativeX:
                        dir = Vector3.UnitX;
                        up = Vector3.UnitY;
                        break;
                    case CubeMapFace.PositiveX:
                        dir = -Vector3.UnitX;
                        up = Vector3.UnitY;
                        break;
                    case CubeMapFace.NegativeY:
                        dir = Vector3.UnitY;
                        up = Vector3.UnitZ;
                        break;
                    case CubeMapFace.PositiveY:
                        dir = -Vector3.UnitY;
                        up = -Vector3.UnitZ;
                        break;
                    case CubeMapFace.NegativeZ:
                        dir = Vector3.UnitZ;
                        up = Vector3.UnitY;
                        break;
                    case CubeMapFace.PositiveZ:
                        dir = -Vector3.UnitZ;
                        up = Vector3.UnitY;
                        break;
                }
                // Calculate the camera view matrix
                Matrix View = CreateLookAtForTexCube(
                    CameraWorldPos, CameraWorldPos + dir, up);

                // Set up the viewport
                Viewport viewport = new Viewport()
                {
                    X = 0,
                    Y = 0,
                    Width = Target.Size,
                    Height = Target.Size,
                    MinDepth = 0, MaxDepth = 1
                };

                // Choose the target face and set it for rendering
                GraphicsDevice.SetRenderTarget(Target, face);

                // Clear on request
                Color lclColor = Color.LimeGreen;
                // Depth is cleared for every face. Colour is cleared only when clearColor is
                // given, and LimeGreen is passed but has no effect without ClearOptions.Target.
                ClearOptions options = ClearOptions.DepthBuffer;
                if (clearColor != null)
                {
                    lclColor = ((Color)clearColor);
                    options |= ClearOptions.Target;
                }

                GraphicsDevice.Clear(options, lclColor, 1, 0);

                // Finally, draw the scene!
                this.DrawScene(View, Proj, CameraWorldPos, viewport,
                                GraphicsDevice, false, !ReflectedWindingOrder);
            }
          
            // Restore the GraphicsDevice back to normal
            GraphicsDevice.SetRenderTarget(null);
            // The render target is unbound before the old viewport is restored, so the viewport
            // applies to the back buffer.
            GraphicsDevice.Viewport = oldViewport;
        }

        private void DrawIntoShadowMaps(ref SceneObject.RenderSettings baseSettings)
        {
            foreach (SceneLight light in this.m_LightList)
            {
                // We only care about a very specific kind of light
                if (light is SceneLightShadow)
                {
                  this.CreateShadowMap(light as SceneLightShadow, ref baseSettings); 
                }
            }
        }

        private void CreateShadowMap(SceneLightShadow light, ref SceneObject.RenderSettings baseSettings)
        {
            // Set the render target to be the shadowmap
            baseSettings.GraphicsDevice.SetRenderTarget(light.ShadowMapRT);

            // Clear the shadow map
            baseSettings.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1, 0);

            // Collect all shadow casters
            tempShadowCasters.Clear();
            // Only objects with CastShadow set are collected. Visibility and technique support are
            // checked later, in DrawObjectsWithSettings.
            foreach (SceneObject so in this.m_ObjectList)
            {
                if (so.CastShadow)
                {
                    // This object can cast a super-awesome shadow
                    tempShadowCasters.Add(so);
                }
            }

            // Only draw the shadow if there are objects to cast it!
            if (tempShadowCasters.Count > 0)
            {
                // Calculate a view/proj matrix for the light
                Matrix lightView, lightProjection;
                // The light frames its view and projection around the collected casters only.
                light.CreateLightViewProjectionMatrix(tempShadowCasters, out lightView, out lightProjection);

                SceneObject.RenderSettings shadowMapSettings = new SceneObject.RenderSettings()
                {
                    GraphicsDevice = baseSettings.GraphicsDevice,
                    ViewMatrix = lightView,
                    ProjectionMatrix = lightProjection,
                    DepthSliceDist = 0,
                    CurrentLight = light,
                };

                // Apply the settings requested by the light source
                light.SetShadowRenderSettings(shadowMapSettings);

                // Draw all shadow casters using the shadow map technique
                this.DrawObjectsWithSettings(tempShadowCasters, ref shadowMapSettings,
                    SceneObject.ETechnique.CreateShadowMap, false);
            }
            else
            {
                // With no casters, the light still receives settings, with CurrentLight set to
                // null. Its map has already been cleared to white.
                SceneObject.RenderSettings nullSettings = new SceneObject.RenderSettings();
                nullSettings.CurrentLight = null;
                light.SetShadowRenderSettings(nullSettings);
            }

            // Clear all references to the shadow-casting objects
            tempShadowCasters.Clear();

            // Revert to normal drawing mode..
            baseSettings.GraphicsDevice.SetRenderTarget(null);

            // Convert the RT to a texture! Amazing.
            light.SetShadowMapTexture(light.ShadowMapRT);
        }
    
        private void DrawWithShadowMaps(
            ref SceneObject.RenderSettings baseSettings, bool clearBetweenPasses)
        {
            // Prepare a set of rendering settings
            SceneObject.RenderSettings passSettings =
                new SceneObject.RenderSettings(baseSettings);

            foreach (SceneLight light in this.m_LightList)
            {
                // The same settings copy is reused for every light; only CurrentLight changes
                // between passes.
                passSettings.CurrentLight = light;

                // Draw all objects for this light
                this.DrawObjectsWithSettings(
                    this.m_ObjectList,
                    ref passSettings,
                    SceneObject.ETechnique.LightWithShadowMap,
                    clearBetweenPasses);
            }
        }

        private void DrawObjectsWithSettings(
            List<SceneObject> objects, ref SceneObject.RenderSettings settings,
            SceneObject.ETechnique technique, bool clearBetweenPasses)
        {
            // The claim array holds a single list. Every path through this method must release the
            // claim at the end, or the next call cannot get one.
            PartialArray<SceneObjectComparable> sortedObjectsList = sortedListClaims.GetClaim();

            // Make a pre-pass and obtain view-space distances for all visible
            // objects so that we know which objects to render first in the case
            // of transparency (objects with more positive z's have to be rendered
            // later, thus, the -1)
            float viewDistanceModifier = (technique == SceneObject.ETechnique.Transparency ? 1.0f : -1.0f);
          

            // Construct an array of object/viewdistance pairs
            SceneObjectComparable nextSceneObj;
            foreach (SceneObject sceneObject in objects)
            {
                // Don't draw it if it's hidden
                if (!sceneObject.Visible)
                    continue;

                if (!sceneObject.CanDrawTechnique(technique))
                    continue;

                // Calculate the view-space Z position
                nextSceneObj.viewDistance =
                    Vector3.Transform(
                        sceneObject.Position, settings.ViewMatrix).Z * viewDistanceModifier;
                nextSceneObj.obj = sceneObject;

                // The list grows as needed beyond its initial 1024 entries and keeps that size for
                // later claims.
                sortedObjectsList.AppendWithResize(nextSceneObj);
            }

            // Sort the array if we have anything to sort
            if (sortedObjectsList.Length > 0)
            {
               sortedObjectsList.Sort();
            }

            // Allow objects to make adjustments to the rendering states
            // before we draw any of them
            SceneObject sobj;
            foreach (SceneObjectComparable objPair in sortedObjectsList)
            {
                sobj = objPair.obj;
                // Every object gets PreDraw3D before the optional clear and before any Draw3D.
                // Work done there therefore comes before the pass's clear.
                if (sobj.Visible)
                {

                    sobj.PreDraw3D(ref settings, technique);
                }
            }

            // Clear the content in between each pass
            if (clearBetweenPasses)
            {
                settings.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.SkyBlue, 1, 0);
            }

            // Now we can draw all of the objects in order
            foreach (SceneObjectComparable objPair in sortedObjectsList)
            {
                // only draw if visible -- somehow, some objects get stuck into
                // the list even while they're invisible!
                sobj = objPair.obj;
                // Visibility is checked again because it can change between sorting and drawing.
                if (sobj.Visible)
                {
                    sobj.Draw3D(ref settings, technique);
                }
            }

            // Clear the claims list.
            sortedObjectsList.ClearToNull();
            // ClearToNull above drops the object references before the list is returned, so the
            // shared list does not keep objects alive.
            sortedListClaims.ReleaseClaim(sortedObjectsList);
        }

        #endregion

        public struct SceneObjectComparable : IComparable<SceneObjectComparable>
        {
            public SceneObject obj;
            public float viewDistance;

            public int CompareTo(SceneObjectComparable other)
            {
                // Ascending order, so the smallest key is drawn first. Which object that is
                // depends on the sign chosen in DrawObjectsWithSettings.
                return this.viewDistance.CompareTo(other.viewDistance);
            }
        }
    }
}
