/*
 * Holds one bridge-building level (terrain, anchors, budget, allowed materials) together with the
 * player's joints, and turns them into Farseer physics bodies and XNA draw calls. A level comes
 * either from XML through LoadLevelFile or from the random generator in the Random constructor.
 * CreateGraphics must run before the draw methods, and CreatePhysics must run before any edit or
 * lookup, because it allocates the junction grid that GetJunctionPoint indexes. Two
 * LevelRepresentation snapshots exist: slot 0 is active, and slot 1 is the undo copy that
 * SaveUndoPoint fills and UndoSwap exchanges. The edit methods keep three things in step: the
 * JointStorage, each JunctionPoint's joint list and TotalMaterialsCost. In simulation mode the
 * joints are real Farseer joints whose Broke events queue into the active representation for
 * SimUpdate to drain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Collision;
using FarseerPhysics.Factories;
using BulletEngine;

namespace Bridge
{
    /// <summary>
    /// This class represents a "level", which is to say the starting state of the bridge-building problem.
    /// It's topographical height, the budget, valid materials, and so on
    /// </summary>
    public partial class GameLevel
    {
        /// <summary>
        /// Equality comparer for materials: two values are equal when the enum values match, and
        /// the hash comes from the underlying uint, so equal materials always hash alike.
        /// </summary>
        public struct MaterialComparer : IEqualityComparer<BuildingMaterial>
        {
            public bool Equals(BuildingMaterial a, BuildingMaterial b) { return a == b; }
            public int GetHashCode(BuildingMaterial mat) { return ((UInt32)mat).GetHashCode(); }
        }

        /// <summary>
        /// Running total of CalcJointCost over the built joints. It is zeroed and rebuilt only when
        /// CreatePhysics runs in edit mode, and increased only by edit-mode joint creation, while
        /// every removal path subtracts.
        /// </summary>
        public int TotalMaterialsCost { get; private set; }

        /// <summary>
        /// Starts as LevelData.Default, then is replaced whole by the XML constructor or set field
        /// by field by the random constructor. Because the field is readonly, its struct members
        /// can only be reassigned inside constructors, although the arrays it points to stay
        /// mutable.
        /// </summary>
        public readonly LevelData m_LevelData = LevelData.Default;
        

        /// <summary>
        /// Offsets that FindNearbyPoint tries in this order: the exact spot, then four half-unit
        /// axis steps, then four diagonals. After rounding, the half steps can land on adjacent
        /// grid cells, and the first existing junction in this order wins.
        /// </summary>
        static Vector2[] nearbyNeighborhood = new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2(0.5f, 0),
            new Vector2(-0.5f,0),
            new Vector2(0,0.5f),
            new Vector2(0,-0.5f),
            new Vector2(0.5f,0.5f),
            new Vector2(0.5f,-0.5f),
            new Vector2(-0.5f,0.5f),
            new Vector2(-0.5f,-0.5f),
        };

        /// <summary>
        /// 0.25 radians (about 14.3 degrees) is the rotation limit for roadway revolute joints at
        /// fixed anchors. CreateGraphics also uses this value to scale ground texture coordinates,
        /// so changing it changes both.
        /// </summary>
        const float jointBreakAngle = 0.25f;

        /// <summary>
        /// Loaded only when the XML names a background image and a ContentManager is given;
        /// otherwise it stays null and DrawBackgroundImage draws nothing.
        /// </summary>
        Texture2D m_BackgroundTexture;

        VertexBuffer m_GroundVBuffer;
        
        BasicEffect m_GroundEffect;
        BasicEffect m_PolygonEffect;
        SamplerState m_PolygonTexSampler;

        /// <summary>
        /// Scratch vertex list shared by DrawLinePolygon and DrawPolygon. Each call clears it
        /// first, so its contents last for one draw only.
        /// </summary>
        PartialArray<VertexPositionColorTexture> m_TempPolygonVertexData = new PartialArray<VertexPositionColorTexture>(100);
        /// <summary>
        /// Scratch lists used only inside RepositionPoint: the joints it has created, and the
        /// originals they replace, kept for commit or rollback.
        /// </summary>
        PartialArrayList<PlayerJoint> RepositionedJointsAdded = new PartialArrayList<PlayerJoint>(PlayerJointCapacity);
        PartialArrayList<PlayerJoint> RepositionedJointsDeleted = new PartialArrayList<PlayerJoint>(PlayerJointCapacity);
        /// <summary>
        /// Scratch list of candidate grid points, refilled by each FindUnrelatedPoint call.
        /// </summary>
        PartialArray<Vector2Int> tempVecArray = new PartialArray<Vector2Int>(1024);

        /// <summary>
        /// Two representations: index 0 is the live one that every edit and the simulation act on,
        /// and index 1 holds the undo snapshot.
        /// </summary>
        LevelRepresentation[] m_ActiveData;

        LevelRepresentation ActiveRepresentation { get { return m_ActiveData[0]; } }
        

        /// <summary>
        /// Shared by both public construction paths. It only allocates the two empty
        /// representations; their junction grids stay null until CreatePhysics.
        /// </summary>
        private GameLevel()
        {
            m_ActiveData = new LevelRepresentation[2];
            for (int k = 0; k < m_ActiveData.Length; ++k)
            {
                m_ActiveData[k] = new LevelRepresentation();
            }
        }

        /// <summary>
        /// Newly created level similar to one level loaded from Level*.xml (same starting configuration etc)
        /// Used in tutorial mode
        /// </summary>
        public GameLevel(Random randGen)
            : this()
        {
            {
                // Tutorial levels allow every material except ImperviumCable and use a fixed 100
                // by 50 grid and a budget of 90000.
                m_LevelData.AllowedMaterials = new BuildingMaterial[] { BuildingMaterial.Roadway, BuildingMaterial.WoodBeam, BuildingMaterial.SteelBeam, BuildingMaterial.SteelCable, BuildingMaterial.ConcreteBeam, BuildingMaterial.BuoyantBeam };
                m_LevelData.BackgroundImageIsTutorial = false;
                m_LevelData.Budget = 90000;
                m_LevelData.Dimensions = new Vector2Int(100, 50);
                // BridgeStart falls in 5..14, and BridgeWidth in 10..(94 - BridgeStart), so the
                // far bank column BridgeStart + BridgeWidth is at most 94 and stays inside the
                // 100-wide grid.
                m_LevelData.BridgeStart = randGen.Next(5, 15);
                m_LevelData.BridgeWidth = randGen.Next(10, 95 - m_LevelData.BridgeStart);

                // Two anchors go on the bank edges, plus one per 30 units of gap, plus 0 to 4
                // random ones. For example, width 40 gives 2 + 1 + (0..4), that is 3 to 7 anchors.
                int totalAnchors = 2 + m_LevelData.BridgeWidth / 30 + randGen.Next(5);
                m_LevelData.Anchors = new Vector2Int[totalAnchors];

                // The array ends at the far bank edge, so the far bank is a single column. Readers
                // elsewhere reuse the last entry for any x beyond the array.
                m_LevelData.GroundHeights = new int[m_LevelData.BridgeStart + m_LevelData.BridgeWidth + 1];
                // WaterHeight still holds the default of 8 here, so each bank height is drawn from
                // 9 to 20.
                int highSideHeight = randGen.Next(m_LevelData.WaterHeight + 1, 21);
                int lowSideHeight = randGen.Next(m_LevelData.WaterHeight + 1, 21);
                int minHeight = Math.Min(highSideHeight, lowSideHeight);
                // Water is then set to 1..minHeight-1, so it always lies strictly below both bank
                // tops.
                m_LevelData.WaterHeight = randGen.Next(1, minHeight);

                // don't do addition passes past the max height allowed, for simplicity's sake
                for (int i = 0; i < m_LevelData.GroundHeights.Length; ++i)
                {
                    int newHeight;

                    // Columns up to BridgeStart take one bank height, columns from the far edge on
                    // take the other, and the gap starts at 0 before noise is added.
                    if (i <= m_LevelData.BridgeStart)
                        newHeight = highSideHeight;
                    else if (i >= m_LevelData.BridgeStart + m_LevelData.BridgeWidth)
                        newHeight = lowSideHeight;
                    else
                        newHeight = 0;

                    m_LevelData.GroundHeights[i] = newHeight;
                }

                // Four noise passes with run lengths 2, 4, 8 and 16. Each run adds the same 0 or 1
                // to consecutive gap columns, so the gap floor ends between 0 and 4. For example,
                // in pass 3 the first eight gap columns all get the same bit.
                for (int pass = 1; pass < 5; ++pass)
                {
                    int passValue = randGen.Next(2);// 0 or 1
                    int valueInterval = (int)Math.Pow(2, pass);
                    int curInterval = 0;
                    // Only interior gap columns are touched, so both banks stay flat at their
                    // chosen heights.
                    for (int i = m_LevelData.BridgeStart + 1; i < m_LevelData.BridgeStart + m_LevelData.BridgeWidth && i < m_LevelData.GroundHeights.Length; ++i)
                    {
                        if (curInterval >= valueInterval)
                        {
                            passValue = randGen.Next(2);
                            curInterval = 0;
                        }
                        m_LevelData.GroundHeights[i] += passValue;
                        ++curInterval;
                    }
                }

                int startAnchorX = m_LevelData.BridgeStart;
                int endAnchorX = m_LevelData.BridgeStart + m_LevelData.BridgeWidth;

                // The first two anchors always sit on the ground surface at the two bank edges.
                m_LevelData.Anchors[0] = new Vector2Int(startAnchorX, m_LevelData.GroundHeights[startAnchorX]);
                m_LevelData.Anchors[1] = new Vector2Int(endAnchorX, m_LevelData.GroundHeights[endAnchorX]);
                for (int i=2; i<m_LevelData.Anchors.Length; ++i)
                {
                    // Extra anchors take a random x in [0, BridgeStart + BridgeWidth + 5). Any x
                    // past the heights array uses the last height, and positions may repeat, in
                    // which case GetJunctionPoint returns the same junction.
                    int anchorX = randGen.Next(0, m_LevelData.BridgeStart + m_LevelData.BridgeWidth + 5);
                    int anchorY = anchorX < m_LevelData.GroundHeights.Length ? m_LevelData.GroundHeights[anchorX] : m_LevelData.GroundHeights[m_LevelData.GroundHeights.Length - 1];
                    m_LevelData.Anchors[i] = new Vector2Int(anchorX, anchorY);
                }
            }
        }

        /// <summary>
        /// Read level from XML
        /// </summary>
        GameLevel(LevelData levelData, ContentManager contentMgr)
            : this()
        {
            // The loaded data replaces the default wholesale, including its array references.
            m_LevelData = levelData;
            if (m_LevelData.WaterHeight == 0) // hack; waterheight mis-set in editor at times
                m_LevelData.WaterHeight = 8;

            // With no ContentManager no texture is loaded, so the level can still be built without
            // graphics content.
            if (contentMgr != null)
            {
                if (!String.IsNullOrEmpty(m_LevelData.BackgroundImageName))
                {
                    try
                    {
                        m_BackgroundTexture = contentMgr.Load<Texture2D>(m_LevelData.BackgroundImageName);
                    }
                    catch(ContentLoadException e)
                    {
                        Logger.Instance.WriteLine(Logger.eLogLevel.Warning, "GameLevel: Failure loading " + m_LevelData.BackgroundImageName);
                        Logger.Instance.WriteLine(Logger.eLogLevel.Warning, e.ToString());
                        // A missing background texture is logged and then rethrown, so
                        // LoadLevelFile does not catch it and the caller sees the exception.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Reads "Level/" plus the file name through XmlSource. On failure it logs the name and any
        /// exception and returns null, so callers must check for null.
        /// </summary>
        static public GameLevel LoadLevelFile(string levelFilename, ContentManager contentMgr)
        {
            LevelData ld;
            Exception e;
            if(XmlSource.ReadXmlContent("Level/" + levelFilename, contentMgr, out ld, out e))
                return new GameLevel(ld, contentMgr);

            Logger.Instance.WriteLine(Logger.eLogLevel.Warning, "Failure loading level: " + levelFilename);
            if (e != null)
                Logger.Instance.WriteLine(Logger.eLogLevel.Warning, e.ToString());

            return null;
        }


        /// <summary>
        /// Builds a color array with one pixel per world unit, where the row index equals world y:
        /// water rows first, then ground columns painted over them, then anchors as red pixels.
        /// </summary>
        public Color[] CreatePreviewTexture(Vector2Int textureSize)
        {
            Color[] result = new Color[textureSize.X * textureSize.Y];
            for (int x = 0; x < textureSize.X; ++x)
            {
                for (int y = 0; y < textureSize.Y; ++y)
                {
                    int i = x + y * textureSize.X;
                    // Rows with y at or below WaterHeight are water. Multiplying a Color by a
                    // float scales all four channels including alpha, which is why alpha is reset
                    // to 255 afterwards.
                    result[i] = (y < m_LevelData.WaterHeight+1)?(Color.DarkBlue):(Color.SkyBlue * 0.6f);
                    result[i].A = 255;
                }
            }

            int groundRefY = m_LevelData.GroundHeights.Length-1;
            for (int x = 0; x < textureSize.X; ++x)
            {
                // Fills rows 0..groundHeight inclusive, capped at the texture height; for example,
                // a height of 10 paints 11 rows. Columns past the heights array reuse the last
                // height.
                int yDelta = 1 + m_LevelData.GroundHeights[m_LevelData.GroundHeights.Length > x ? x : groundRefY];
                for (int h = 0; h < yDelta && h < textureSize.Y; ++h)
                {
                    int i = x + h * textureSize.X;
                    result[i] = Color.SandyBrown * 0.5f;
                    result[i].A = 255;
                }
            }

            foreach (Vector2Int pt in m_LevelData.Anchors)
            {
                // Anchors outside the texture rectangle are skipped instead of indexing out of
                // range.
                if (pt.X >= 0 && pt.X < textureSize.X && pt.Y >= 0 && pt.Y < textureSize.Y)
                {
                    int i = pt.X + pt.Y * textureSize.X;
                    result[i] = Color.Red;
                    result[i].A = 255;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the ground and polygon effects, the wrap/clamp sampler and a static ground
        /// vertex buffer built from GroundHeights. If the heights change, this must be called
        /// again.
        /// </summary>
        public void CreateGraphics(GraphicsDevice device)
        {
            m_GroundEffect = new BasicEffect(device);
            m_GroundEffect.LightingEnabled = false;
            m_GroundEffect.FogEnabled = false;
            m_GroundEffect.VertexColorEnabled = true;
            m_GroundEffect.TextureEnabled = true;
            m_PolygonEffect = new BasicEffect(device);
            m_PolygonEffect.TextureEnabled = true;
            m_PolygonEffect.LightingEnabled = false;
            m_PolygonEffect.VertexColorEnabled = true;
            m_PolygonEffect.FogEnabled = false;

            // U wraps so line textures repeat along their length, while V clamps across the
            // thickness.
            m_PolygonTexSampler = new SamplerState();
            m_PolygonTexSampler.AddressU = TextureAddressMode.Wrap;
            m_PolygonTexSampler.AddressV = TextureAddressMode.Clamp;
            m_PolygonTexSampler.Filter = TextureFilter.Linear;



            // The strip is laid out as (top, bottom) pairs: the left extension, one pair per
            // column, then the right extension. For n heights that gives 2n+4 vertices and 2n+2
            // triangles; for example, 101 heights give 206 vertices and 204 triangles.
            VertexPositionColorTexture[] groundVData = new VertexPositionColorTexture[m_LevelData.GroundHeights.Length * 2 + 4];
            float polyZ = -1.0f;
            // The extensions at x = -1000 and x = 1000, with the bottom at y = -100, carry the
            // ground well past the level on both sides and below.
            Vector2 leftPoint = new Vector2(-1000, m_LevelData.GroundHeights[0]);
            Vector2 leftPointBottom = new Vector2(-1000, -100);
            // Texture coordinates are world position times 0.25, so with the PointWrap sampler
            // used in DrawLandscape the ground texture repeats every 4 world units.
            groundVData[0] = new VertexPositionColorTexture(new Vector3(leftPoint, polyZ), Color.White, leftPoint * jointBreakAngle);
            groundVData[1] = new VertexPositionColorTexture(new Vector3(leftPointBottom, polyZ), Color.White, leftPointBottom * jointBreakAngle);
            for (int i = 0; i < m_LevelData.GroundHeights.Length; ++i)
            {
                Vector2 curPoint = new Vector2(i, m_LevelData.GroundHeights[i]);
                Vector2 curPointBottom = new Vector2(i, -100);
                groundVData[i * 2 + 2] = new VertexPositionColorTexture(new Vector3(curPoint, polyZ), Color.White, curPoint * jointBreakAngle);
                groundVData[i * 2 + 3] = new VertexPositionColorTexture(new Vector3(curPointBottom, polyZ), Color.White, curPointBottom * jointBreakAngle);
            }
            // The right pair keeps the same top-then-bottom order as every column pair; its second
            // vertex lies at y = -100.
            Vector2 rightPoint = new Vector2(1000, m_LevelData.GroundHeights[m_LevelData.GroundHeights.Length - 1]);
            Vector2 rightPointTop = new Vector2(1000, -100);
            groundVData[groundVData.Length - 2] = new VertexPositionColorTexture(new Vector3(rightPoint, polyZ), Color.White, rightPoint * jointBreakAngle);
            groundVData[groundVData.Length - 1] = new VertexPositionColorTexture(new Vector3(rightPointTop, polyZ), Color.White, rightPointTop * jointBreakAngle);
            m_GroundVBuffer = new VertexBuffer(device, VertexPositionColorTexture.VertexDeclaration, groundVData.Length, BufferUsage.WriteOnly);
            m_GroundVBuffer.SetData(groundVData);
        }

        public void DrawLandscape(GraphicsDevice device, WorldViewport worldView, Texture2D groundTexture)
        {
            // Translating by the viewport's left and bottom, then projecting 0..Width by
            // 0..Height, maps the visible world rectangle onto the screen. The camera at the
            // origin looks down -Z, so z = -1 falls inside the 0..10 depth range.
            m_GroundEffect.World = Matrix.CreateTranslation(-worldView.Left,-worldView.Bottom,0);
            m_GroundEffect.View = Matrix.CreateLookAt(Vector3.Zero, -Vector3.UnitZ, Vector3.UnitY);
            m_GroundEffect.Projection = Matrix.CreateOrthographicOffCenter(0.0f, worldView.Width, 0.0f, worldView.Height, 0.0f, 10);

            m_GroundEffect.Texture = groundTexture;

            // CullNone draws triangles whatever their winding, and opaque blending ignores texture
            // alpha for the ground.
            device.RasterizerState = RasterizerState.CullNone;
            device.DepthStencilState = DepthStencilState.None;
            device.BlendState = BlendState.Opaque;
            foreach (EffectPass pass in m_GroundEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // A strip of v vertices draws v-2 triangles, so a buffer with fewer than 3
                // vertices has nothing to draw.
                if (m_GroundVBuffer.VertexCount > 2)
                {
                    device.SamplerStates[0] = SamplerState.PointWrap;
                    device.SetVertexBuffer(m_GroundVBuffer);
                    device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, m_GroundVBuffer.VertexCount - 2);
                }
            }
        }


        /// <summary>
        /// The dot products with the unit axes just read the components of the normalized vector.
        /// Atan2 then gives the direction in radians counter-clockwise from +X; for example, (0, 2)
        /// gives pi/2. The result is used as a Farseer body rotation.
        /// </summary>
        public static float GetAngle(ref Vector2 delta)
        {
            Vector2 deltaNorm = Vector2.Normalize(delta);
            float deltaDotX = Vector2.Dot(deltaNorm, Vector2.UnitX);
            float deltaDotY = Vector2.Dot(deltaNorm, Vector2.UnitY);

            return (float)(Math.Atan2(deltaDotY, deltaDotX));
        }

        /// <summary>
        /// Draws a textured band of the given thickness from start to end as two triangles, built
        /// in the shared scratch list and sent through DrawPolygonHelper.
        /// </summary>
        public void DrawLinePolygon(Vector2 start, Vector2 end, float thickness, Texture2D polyTexture, Color polyColor, GraphicsDevice device, WorldViewport worldView)
        {
            Vector2 delta = end - start;
            Vector2 deltaNorm;
            float deltaMag = VecUtils.NormalizeGetLength(delta, out deltaNorm);
            float deltaNormDotX = Vector2.Dot(deltaNorm, Vector2.UnitX);
            float deltaNormDotY = Vector2.Dot(deltaNorm, Vector2.UnitY);
            
            // (y, -x) is the normalized direction turned by 90 degrees, scaled by half the
            // thickness. For a line from (0,0) to (2,0) with thickness 0.2 it is (0, -0.1), so the
            // corners sit at y = plus or minus 0.1.
            Vector2 orthoDelta = new Vector2(deltaNormDotY, -deltaNormDotX) * thickness * 0.5f;


            float polyZ = 0;
            // U runs from 0 to length / thickness / 4, so the wrapped texture tiles along the
            // line. For example, length 4 and thickness 0.2 give U = 5, or five repeats.
            float texRatio = deltaMag / thickness / 4;

            m_TempPolygonVertexData.Clear();
            int polyVertCount = 2 * 3;
            if (polyVertCount > m_TempPolygonVertexData.Capacity)
                m_TempPolygonVertexData.SetCapacity(polyVertCount);
            m_TempPolygonVertexData.AppendWithResize(new VertexPositionColorTexture(new Vector3((start + orthoDelta), polyZ), polyColor, new Vector2(0.0f, 0.0f)));
            m_TempPolygonVertexData.AppendWithResize(new VertexPositionColorTexture(new Vector3((start - orthoDelta), polyZ), polyColor, new Vector2(0.0f, 1.0f)));
            m_TempPolygonVertexData.AppendWithResize(new VertexPositionColorTexture(new Vector3((end - orthoDelta), polyZ), polyColor, new Vector2(texRatio, 1.0f)));
            // The second triangle reuses corners 0 and 2, so both triangles share the diagonal
            // from start+ortho to end-ortho and together cover the quad.
            m_TempPolygonVertexData.AppendWithResize(m_TempPolygonVertexData[0]);
            m_TempPolygonVertexData.AppendWithResize(m_TempPolygonVertexData[2]);
            m_TempPolygonVertexData.AppendWithResize(new VertexPositionColorTexture(new Vector3((end + orthoDelta), polyZ), polyColor, new Vector2(texRatio, 0.0f)));
            DrawPolygonHelper(m_TempPolygonVertexData, polyTexture, device, worldView);
        }

        /// <summary>
        /// Fan-triangulates a body's local vertex list into world space and draws it. Lists with
        /// fewer than three vertices are skipped.
        /// </summary>
        public void DrawPolygon(Vertices polyVerts, Body physicsBody, Texture2D polyTexture, Color polyColor, GraphicsDevice device, WorldViewport worldView)
        {
            if (polyVerts.Count < 3)
                return;
            // n vertices give n-2 fan triangles and therefore 3(n-2) list vertices; for example, a
            // 4-vertex box needs 6.
            int polyVertCount = (polyVerts.Count - 2) * 3;

            m_TempPolygonVertexData.Clear();
            if (polyVertCount > m_TempPolygonVertexData.Capacity)
                m_TempPolygonVertexData.SetCapacity(polyVertCount);

            // Without a body, identity rotation and zero offset are used, so the vertices are
            // treated as world coordinates.
            Mat22 physicsOrientation = physicsBody==null?new Mat22(1,0,0,1):new Mat22(physicsBody.Rotation);
            Vector2 physicsPosition = physicsBody==null?Vector2.Zero:(physicsBody.Position);
            float polyZ = -1.0f;
            VertexPositionColorTexture? v1 = null;
            VertexPositionColorTexture? v2 = null;
            foreach (Vector2 vert in polyVerts)
            {
                Vector2 texCoord = Vector2.Zero;
                // Each texture axis is 1 where the local coordinate is positive and 0 otherwise,
                // so a shape centred on its body origin maps the whole texture once.
                texCoord.X = (vert.X > 0) ? 1 : 0;
                texCoord.Y = (vert.Y > 0) ? 1 : 0;
                Vector2 tr = MathUtils.Multiply(ref physicsOrientation, vert) + physicsPosition;
                VertexPositionColorTexture v3 = new VertexPositionColorTexture(new Vector3(tr, polyZ), polyColor, texCoord);

                // v1 holds the first vertex and v2 the previous one, and each later vertex emits
                // (v1, v2, v3). For vertices A, B, C, D this yields ABC and ACD.
                if (v1!=null)
                {
                    if (v2!=null)
                    {
                        m_TempPolygonVertexData.AppendWithResize((VertexPositionColorTexture)v1);
                        m_TempPolygonVertexData.AppendWithResize((VertexPositionColorTexture)v2);
                        m_TempPolygonVertexData.AppendWithResize(v3);
                    }
                    v2 = v3;
                }
                else
                    v1 = v3;
            }
            DrawPolygonHelper(m_TempPolygonVertexData, polyTexture, device, worldView);
        }

        /// <summary>
        /// Shared camera and state setup for the polygon draws, matching DrawLandscape's
        /// view-to-world mapping. It draws nothing when there are fewer than three vertices.
        /// </summary>
        void DrawPolygonHelper(PartialArray<VertexPositionColorTexture> polyVerts, Texture2D polyTexture, GraphicsDevice device, WorldViewport worldView)
        {
            if(polyVerts.Length < 3)
                return;

            m_PolygonEffect.World = Matrix.CreateTranslation(-worldView.Left, -worldView.Bottom, 0);
            m_PolygonEffect.View = Matrix.CreateLookAt(Vector3.Zero, -Vector3.UnitZ, Vector3.UnitY);
            m_PolygonEffect.Projection = Matrix.CreateOrthographicOffCenter(0.0f, worldView.Width, 0.0f, worldView.Height, 0.0f, 10);
            m_PolygonEffect.Texture = polyTexture;
            device.RasterizerState = RasterizerState.CullNone;
            device.DepthStencilState = DepthStencilState.None;
            // Alpha blending lets transparent texels of material textures show what lies behind
            // them.
            device.BlendState = BlendState.AlphaBlend;
            foreach (EffectPass pass in m_PolygonEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.SamplerStates[0] = m_PolygonTexSampler;

                // Draws a triangle list from the raw backing array, with the primitive count equal
                // to the used length divided by 3.
                device.DrawUserPrimitives(PrimitiveType.TriangleList, polyVerts.GetRawArray(), 0, polyVerts.Length/3);
            }
        }

        /// <summary>
        /// Rebuilds the undo slot from the live joint list. The slot receives references to the
        /// same PlayerJoint objects, not copies, and no junction grid.
        /// </summary>
        public void SaveUndoPoint()
        {
            // Only one level of undo exists. The earlier snapshot is kept only so that
            // RevertRefusedEdit can put it back.
            m_ReplacedUndoPoint = m_ActiveData[1];
            m_ActiveData[1] = new LevelRepresentation();
            m_ActiveData[1].m_PointWeights = null;
            foreach(PlayerJoint pj in ActiveRepresentation.m_PlayerJoints)
            {
                m_ActiveData[1].m_PlayerJoints.AddJoint(pj);
            }
        }

        /// <summary>
        /// Exchanges the live and undo representations and rebuilds the whole physics world in edit
        /// mode from the newly live joints. Because the PlayerJoint objects are shared between
        /// slots, the rebuild rewrites their physicsBody fields, and a second call returns to the
        /// first state.
        /// </summary>
        public void UndoSwap(World physicsWorld)
        {
            LevelRepresentation old = m_ActiveData[0];
            m_ActiveData[0] = m_ActiveData[1];
            m_ActiveData[1] = old;
            CreatePhysics(physicsWorld, true);

        }

        public void DrawBackgroundImage(SpriteBatch _batch, WorldViewport view, bool isEditMode)
        {
            // Tutorial backgrounds appear only in edit mode, and other backgrounds only outside
            // it.
            if (m_BackgroundTexture != null && isEditMode == m_LevelData.BackgroundImageIsTutorial)
            {
                Vector2 topLeft = view.ConvertWorldToView(m_LevelData.BackgroundImagePos);

                // On-screen size is the pixel size divided by BackgroundImageScale, giving world
                // units that are then converted to view units. For example, a 1000-pixel-wide
                // image at scale 10 spans 100 world units.
                Vector2 bgSizeInViewCoords = new Vector2(view.ConvertSize_WorldToView(m_BackgroundTexture.Width / m_LevelData.BackgroundImageScale), view.ConvertSize_WorldToView(m_BackgroundTexture.Height / m_LevelData.BackgroundImageScale));
                Rectangle destRect = new Rectangle((int)(topLeft.X), (int)(topLeft.Y), (int)(bgSizeInViewCoords.X), (int)(bgSizeInViewCoords.Y));
                _batch.Draw(m_BackgroundTexture, destRect, Color.White);
            }
        }

        /// <summary>
        /// Rebuilds the physics world from scratch: clear the world, make a fresh junction grid,
        /// add the ground edges, the anchors, then every stored player joint. Edit mode builds
        /// plain rectangle bodies and recomputes cost; simulation mode builds breakable joints and
        /// pins the anchors.
        /// </summary>
        public void CreatePhysics(World physicsWorld, bool editMode)
        {
            physicsWorld.Clear();

            // Only the live representation's grid is reallocated, sized to the level dimensions.
            // Every junction from earlier calls is dropped along with the cleared world.
            m_ActiveData[0].m_PointWeights = new JunctionPoint[m_LevelData.Dimensions.X, m_LevelData.Dimensions.Y];

            // Cost is recomputed only in edit mode; simulation keeps the total left from editing.
            if (editMode)
                TotalMaterialsCost = 0;
            // One static edge joins each pair of adjacent columns, with full friction so loads do
            // not slide along the ground.
            for (int i = 1; i < m_LevelData.GroundHeights.Length; ++i)
            {
                Body prevSeg = BodyFactory.CreateEdge(physicsWorld, new Vector2(i - 1, m_LevelData.GroundHeights[i - 1]), new Vector2(i, m_LevelData.GroundHeights[i]));
                prevSeg.BodyType = BodyType.Static;
                prevSeg.CollisionCategories = Category.Cat2;// ground collides with participants (red) but not the sim (blue)
                prevSeg.Friction = 1.0f;
            }

            if (m_LevelData.GroundHeights != null)
            {
                // If the heights array is empty, both extensions default to height 10.
                int lowEdgeY = m_LevelData.GroundHeights.Length == 0 ? 10 : m_LevelData.GroundHeights[0];
                int highEdgeY = m_LevelData.GroundHeights.Length == 0 ? 10 : m_LevelData.GroundHeights[m_LevelData.GroundHeights.Length - 1];
                int lastElement = m_LevelData.GroundHeights.Length - 1;

                // Flat edges extend the ground 1000 units beyond each end at the end heights. The
                // right edge starts at the last column index.
                Body prevSeg = BodyFactory.CreateEdge(physicsWorld, new Vector2(-1000, lowEdgeY), new Vector2(0, lowEdgeY));
                Body nextSeg = BodyFactory.CreateEdge(physicsWorld, new Vector2(lastElement, highEdgeY), new Vector2(lastElement + 1000, highEdgeY));

                prevSeg.BodyType = BodyType.Static;
                prevSeg.CollisionCategories = Category.Cat2;
                prevSeg.Friction = 1.0f;

                nextSeg.BodyType = BodyType.Static;
                nextSeg.CollisionCategories = Category.Cat2;
                nextSeg.Friction = 1.0f;
            }


            // Anchors are requested with createAnchor true, so positions exactly on the ground are
            // accepted. Positions outside the grid or below ground give null, which FixPointWeight
            // ignores.
            foreach (Vector2Int pt in m_LevelData.Anchors)
            {
                JunctionPoint junc = GetJunctionPoint(pt.X, pt.Y, physicsWorld, true, true);
                FixPointWeight(junc, editMode, physicsWorld);
            }

            // Joints are rebuilt in storage order. A joint whose creation returns false stays in
            // storage but gets no physics.
            foreach (PlayerJoint pj in ActiveRepresentation.m_PlayerJoints)
            {
                CreatePlayerJointPhysics(pj, editMode, physicsWorld);
            }
        }

        /// <summary>
        /// Looks up, and with shouldCreate true creates, the junction at a grid cell, returning
        /// null when the cell fails TestValidJunctionPointPlacement. Lookups never touch
        /// physicsWorld, so callers pass null for it.
        /// </summary>
        private JunctionPoint GetJunctionPoint(int x, int y, World physicsWorld, bool shouldCreate, bool createAnchor)
        {
            if (!TestValidJunctionPointPlacement(x, y, createAnchor))
                return null;

            // return weightpoint at location, creating it if it doesn't exist
            if (shouldCreate && ActiveRepresentation.m_PointWeights[x, y] == null)
            {
                // A tiny circle with radius 0.01 and density 0.01, whose mass is then overridden
                // to a base of 0.00015. CreatePlayerJointPhysics adds half of each attached
                // member's mass on top.
                Body weightPoint = BodyFactory.CreateCircle(physicsWorld, 0.01f, 0.01f, new Vector2(x, y), null);
                weightPoint.Friction = 0.5f;
                weightPoint.BodyType = BodyType.Dynamic;
                weightPoint.Mass = 0.00015f;
                weightPoint.CollisionCategories = Category.Cat3;
                // Junctions are in Cat3 and collide only with Cat2 bodies, which include the
                // ground edges.
                weightPoint.CollidesWith = Category.Cat2;
                weightPoint.UserData = 0;
                ActiveRepresentation.m_PointWeights[x, y] = new JunctionPoint {
                    PointWeight = weightPoint,
                    Joints = new List<PlayerJoint>(),
                    IsFixedAnchor = false
                };
            }
            return ActiveRepresentation.m_PointWeights[x, y];
        }

        /// <summary>
        /// Marks a junction as an anchor and stops it from colliding. In simulation mode it pins
        /// the junction with two fixed distance joints to world points 0.01 to its right and 0.01
        /// above, which hold it in both x and y. A null junction is ignored.
        /// </summary>
        private void FixPointWeight(JunctionPoint junc, bool editMode, World physicsWorld)
        {
            if (junc == null)
                return;

            junc.IsFixedAnchor = true;

            Body weightPoint = junc.PointWeight;
            weightPoint.UserData = 0f;
            weightPoint.CollidesWith = Category.None;

            if (!editMode)
            {
                FixedDistanceJoint weightJointX = JointFactory.CreateFixedDistanceJoint(physicsWorld, weightPoint, Vector2.Zero, weightPoint.Position + Vector2.UnitX * 0.01f);
                FixedDistanceJoint weightJointY = JointFactory.CreateFixedDistanceJoint(physicsWorld, weightPoint, Vector2.Zero, weightPoint.Position + Vector2.UnitY * 0.01f);
            }
        }

        /// <summary>
        /// Builds an edit-mode rectangle spanning two points, or returns null when they coincide,
        /// since a zero-length rectangle cannot be made.
        /// </summary>
        private Body CreateRectangleJoint(Vector2 start, Vector2 end, float thickness, World physicsWorld)
        {
            Vector2 delta = (end - start);
            float deltaLen = delta.Length();

            if (deltaLen > 0.0f)
            {
                float angle = GetAngle(ref delta);

                Body rect = BodyFactory.CreateRectangle(physicsWorld, deltaLen, thickness, 0.01f);
                rect.Rotation = angle;
                // Centred at the midpoint and lowered by 0.05.
                rect.Position = (start + end) * 0.5f - new Vector2(0f, 0.05f);

                return rect;
            }
            return null;
        }

        /// <summary>
        /// Cost is the per-unit material cost times the length truncated to a whole number. For
        /// example, a steel beam from (0,0) to (3,4) costs 30 * 5 = 150, and one from (0,0) to
        /// (1,1) costs 30 * 1 = 30.
        /// </summary>
        private int CalcJointCost(PlayerJoint pj)
        {
            Vector2 delta = (pj.end - pj.start).AsVector2();
            float deltaLen = delta.Length();
            int cost = GetMaterialCost(pj.material) * (int)deltaLen;

            return cost;
        }

        /// <summary>
        /// Handler attached to every simulation joint's Broke event. It only queues the joint in
        /// the live representation, and SimUpdate hands the queue on and clears it.
        /// </summary>
        private void JointBroke(Joint joint, float forceValue)
        {
            ActiveRepresentation.m_NewBrokenJoints.AppendWithResize(joint);
        }

        /// <summary>
        /// Builds physics for one joint and registers it in both end junctions, but does not add it
        /// to JointStorage; the caller does that. It returns false for zero length, excess length,
        /// an invalid endpoint, an anchor-to-anchor span lying along the ground, or an unhandled
        /// material in simulation mode.
        /// </summary>
        private bool CreatePlayerJointPhysics(PlayerJoint pj, bool editMode, World physicsWorld)
        {
            // Adding 0.5 before truncating rounds the endpoints, and the integer coordinates come
            // through unchanged.
            Point pStart = new Point( (int)(pj.start.X + 0.5f), (int)(pj.start.Y + 0.5f));
            Point pEnd = new Point( (int)(pj.end.X + 0.5f), (int)(pj.end.Y + 0.5f));

            // A Manhattan distance of 0 means both ends are the same cell, so the joint is
            // rejected.
            if (0 < Math.Abs(pStart.X - pEnd.X) + Math.Abs(pStart.Y - pEnd.Y))
            {
                Vector2 delta = new Vector2( (pEnd.X - pStart.X), (pEnd.Y - pStart.Y) );
                float deltaLen = delta.Length();

                // For example, a wood beam allows 6.5: (0,0) to (6,2) has length 6.32 and passes,
                // while (6,3) has length 6.71 and fails.
                if (deltaLen <= GetMaxMaterialLength(pj.material))
                {

                    // With createAnchor false, an end exactly on the ground is accepted only if a
                    // junction, such as an anchor, already exists there.
                    JunctionPoint juncStart = GetJunctionPoint(pStart.X, pStart.Y, physicsWorld, true, false);
                    JunctionPoint juncEnd = GetJunctionPoint(pEnd.X, pEnd.Y, physicsWorld, true, false);
                    if (juncStart == null || juncEnd == null)
                    {// can't build the joint correctly using this material
                        return false;
                    }

                    // For two anchors at the same y, the columns between them are scanned. If
                    // every scanned column's ground height equals that y, the joint is rejected,
                    // and one differing column is enough to allow it.
                    if (juncStart.IsFixedAnchor && juncEnd.IsFixedAnchor && pStart.Y == pEnd.Y)
                    {// can't build a joint from anchor to anchor if it is entirely underground
                        {// data-driven
                            bool hasAirSpace = false;
                            for (int i = Math.Min(pStart.X, pEnd.X); i < m_LevelData.GroundHeights.Length && i <= Math.Max(pStart.X, pEnd.X); ++i)
                            {
                                int groundHeight = m_LevelData.GroundHeights[i];
                                if (groundHeight != pStart.Y)
                                    hasAirSpace = true;
                            }
                            if (!hasAirSpace)
                                return false;
                        }
                    }

                    Body body;
                    // Edit mode makes only a rectangle body between the two junctions, with no
                    // joints, and its UserData links the body back to the PlayerJoint.
                    if (editMode)
                    {
                        float thickness = GetMaterialDrawThickness(pj.material);
                        body = CreateRectangleJoint(juncStart.PointWeight.Position, juncEnd.PointWeight.Position, thickness, physicsWorld);
                        body.UserData = pj;
                        pj.physicsBody = body;
                    }
                    else
                    {
                        switch (pj.material)
                        {
                            case BuildingMaterial.Roadway:
                                {
                                    {
                                        float angle = GetAngle(ref delta);
                                        float thickness = GetMaterialDrawThickness(BuildingMaterial.Roadway);

                                        // A dynamic deck plank with density 1/300, set in Cat2 and
                                        // colliding with Cat1. Lowering it by half its thickness
                                        // puts the top face of a level plank on the line between
                                        // the junctions.
                                        Body rect = BodyFactory.CreateRectangle(physicsWorld, deltaLen, thickness, 1.0f / 300.0f);
                                        rect.Rotation = angle;
                                        rect.Position = (pj.start + pj.end).AsVector2() * 0.5f - new Vector2(0f, thickness / 2f);
                                        rect.BodyType = BodyType.Dynamic;
                                        rect.CollisionCategories = Category.Cat2;
                                        rect.CollidesWith = Category.Cat1;// collide with the usual

                                        FragileRevoluteJoint revJointStart = FragileRevoluteJoint.CreateRevoluteJoint(physicsWorld, rect, juncStart.PointWeight, Vector2.Zero);
                                        // Angle limits apply only where the plank meets a fixed
                                        // anchor; at free junctions the plank turns freely.
                                        revJointStart.LimitEnabled = juncStart.IsFixedAnchor;
                                        revJointStart.LowerLimit = -jointBreakAngle;
                                        revJointStart.UpperLimit = jointBreakAngle;
                                        revJointStart.Breakpoint = GetMaxMaterialStress(pj.material);
                                        revJointStart.UserData = pj;

                                        FragileRevoluteJoint revJointEnd = FragileRevoluteJoint.CreateRevoluteJoint(physicsWorld, rect, juncEnd.PointWeight, Vector2.Zero);
                                        revJointEnd.LimitEnabled = juncEnd.IsFixedAnchor;
                                        revJointEnd.LowerLimit = -jointBreakAngle;
                                        revJointEnd.UpperLimit = jointBreakAngle;
                                        revJointEnd.Breakpoint = GetMaxMaterialStress(pj.material);
                                        revJointEnd.UserData = pj;

                                        // sync-up the end results
                                        pj.physicsBody = rect;
                                        rect.UserData = pj;
                                        revJointStart.Broke += new Action<Joint, float>(JointBroke);
                                        revJointEnd.Broke += new Action<Joint, float>(JointBroke);
                                    }
                                }
                                break;
                            case BuildingMaterial.WoodBeam:
                            case BuildingMaterial.SteelBeam:
                            case BuildingMaterial.ConcreteBeam:
                            case BuildingMaterial.BuoyantBeam:
                                {
                                    // Beams become distance joints that hold the length between
                                    // junctions. Their breakpoint is the material's maximum
                                    // stress, and breaking raises JointBroke.
                                    DistanceJoint basicJoint = JointFactory.CreateDistanceJoint(physicsWorld, juncStart.PointWeight, juncEnd.PointWeight, Vector2.Zero, Vector2.Zero);
                                    basicJoint.Breakpoint = GetMaxMaterialStress(pj.material);
                                    pj.physicsJoint = basicJoint;

                                    basicJoint.UserData = pj;
                                    basicJoint.Broke += new Action<Joint, float>(JointBroke);
                                }
                                break;
                            case BuildingMaterial.SteelCable:
                            case BuildingMaterial.ImperviumCable:
                                {
                                    // Cables become rope joints, which limit only the maximum
                                    // separation of the two junctions, with the same breakpoint
                                    // and break wiring.
                                    RopeJoint basicJoint = JointFactory.CreateRopeJoint(physicsWorld, juncStart.PointWeight, juncEnd.PointWeight, Vector2.Zero, Vector2.Zero);
                                    basicJoint.Breakpoint = GetMaxMaterialStress(pj.material);
                                    pj.physicsJoint = basicJoint;

                                    basicJoint.UserData = pj;
                                    basicJoint.Broke += new Action<Joint, float>(JointBroke);
                                }
                                break;
                            default:
                                return false;
                        }
                    }

                    juncStart.Joints.Add(pj);
                    juncEnd.Joints.Add(pj);
                    // Member mass is length times unit mass, split evenly between the two ends.
                    // For example, a 5-unit steel beam weighs 5 * 0.0004 = 0.002, adding 0.001 to
                    // each junction.
                    float thisJointMass = deltaLen * GetMaterialUnitMass(pj.material);
                    juncStart.PointWeight.Mass = juncStart.PointWeight.Mass + thisJointMass / 2.0f;
                    juncEnd.PointWeight.Mass = juncEnd.PointWeight.Mass + thisJointMass / 2.0f;
                    if (editMode)
                        TotalMaterialsCost += CalcJointCost(pj);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// returns true if a point has a representation at point x,y
        /// </summary>
        public bool TestJunctionPointExists(int x, int y)
        {
            // TestValidPoint runs first, so out-of-range or below-ground cells return false before
            // the grid is indexed.
            bool isGroundHeight;
            if (!TestValidPoint(x, y, out isGroundHeight))
                return false;

            return !(ActiveRepresentation.m_PointWeights[x, y] == null);
        }
        /// <summary>
        /// Scans every grid cell in the square of touchSlopRadius around (fx, fy) and returns the
        /// existing junction nearest in straight-line distance, or null when none lies in the
        /// square.
        /// </summary>
        public Vector2? TestJunctionPointExists(float fx, float fy, float touchSlopRadius)
        {
            int low_x = VecUtils.Round_fast(fx - touchSlopRadius);
            int low_y = VecUtils.Round_fast(fy - touchSlopRadius);
            int high_x = VecUtils.Round_fast(fx + touchSlopRadius);
            int high_y = VecUtils.Round_fast(fy + touchSlopRadius);

            Vector2 sourcePt = new Vector2(fx, fy);
            Vector2? bestTarget = null;
            float bestTargetSq = float.MaxValue;
            for (int x = low_x; x <= high_x; ++x)
            {
                for (int y = low_y; y <= high_y; ++y)
                {
                    if (TestJunctionPointExists(x, y))
                    {
                        Vector2 targetPt = new Vector2(x, y);
                        float newBestTargetSq = (targetPt - sourcePt).LengthSquared();
                        if (newBestTargetSq < bestTargetSq)
                        {
                            bestTargetSq = newBestTargetSq;
                            bestTarget = targetPt;
                        }
                    }
                }
            }
            return bestTarget;
        }

        /// <summary>
        /// Test whether a new point weight can exist there
        /// </summary>
        public bool TestValidJunctionPointPlacement(int x, int y)
        {
            // Public callers always test as non-anchor, so ground-level cells pass only where a
            // junction already exists.
            return TestValidJunctionPointPlacement(x, y, false);
        }

        /// <summary>
        /// Test whether a new point weight can exist there
        /// </summary>
        private bool TestValidJunctionPointPlacement(int x, int y, bool isAnchor)
        {
            bool isGroundHeight;
            if (!TestValidPoint(x, y, out isGroundHeight))
                return false;

            // Above ground is always valid and below ground never is. Exactly on the ground is
            // valid only when creating an anchor or when a junction is already there.
            if (isGroundHeight && !isAnchor)
                if (!TestJunctionPointExists(x, y))
                    return false;

            return true;
        }

        /// <summary>
        /// Add a player-created joint at the point (x,y). Returns true if the joint was created
        /// </summary>
        internal bool AddPlayerJoint(Vector2Int start, Vector2Int end, BuildingMaterial material, World physicsWorld, out PlayerJoint outPJ)
        {
            // Always builds edit-mode physics for the new joint. On success the joint is stored
            // and returned through outPJ; otherwise outPJ stays null.
            outPJ = null;

            PlayerJoint pj = new PlayerJoint
            {
                start = start,
                end = end,
                material = material
            };
            PlayerJoint pjReverse;

            // Storage equality ignores direction and material, so a joint between the same two
            // points is replaced whatever its material. The old one is removed first, and it stays
            // removed if the new one then fails to build.
            if (ActiveRepresentation.m_PlayerJoints.Contains(pj))
            {
                // The lookup returns the stored instance, which may be a different object from pj
                // or reversed, and that instance is what gets removed.
                pjReverse = ActiveRepresentation.m_PlayerJoints[pj];
                RemovePlayerJoint(pjReverse, physicsWorld);
            }

            if (CreatePlayerJointPhysics(pj, true, physicsWorld))
            {
                ActiveRepresentation.m_PlayerJoints.AddJoint(pj);
                outPJ = pj;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless an equal joint is stored. Otherwise it subtracts cost, unstores the
        /// joint, detaches it from both junctions and releases its physics body and joint.
        /// </summary>
        internal void RemovePlayerJoint(PlayerJoint pj, World physicsWorld)
        {
            if (ActiveRepresentation.m_PlayerJoints.Contains(pj))
            {
                this.TotalMaterialsCost -= CalcJointCost(pj);
                ActiveRepresentation.m_PlayerJoints.RemoveJoint(pj);

                {
                    // A junction left with no joints is deleted through RemovePoint. Anchors keep
                    // their body there but lose all their Farseer joints.
                    JunctionPoint oldJP = GetJunctionPoint(pj.start.X, pj.start.Y, physicsWorld, false, false);
                    if (oldJP != null)
                    {
                        oldJP.Joints.Remove(pj);
                        if (oldJP.Joints.Count == 0)
                        {
                            RemovePoint(pj.start.X, pj.start.Y, physicsWorld);
                        }
                    }
                }
                {
                    JunctionPoint oldJP = GetJunctionPoint(pj.end.X, pj.end.Y, physicsWorld, false, false);
                    if (oldJP != null)
                    {
                        oldJP.Joints.Remove(pj);
                        if (oldJP.Joints.Count == 0)
                        {
                            RemovePoint(pj.end.X, pj.end.Y, physicsWorld);
                        }
                    }
                }

                if (pj.physicsBody != null)
                {
                    pj.physicsBody.Dispose();
                    pj.physicsBody = null;
                }
                // Simulation-mode joints are removed from the world as well, and both references
                // are cleared.
                if (pj.physicsJoint != null)
                {
                    physicsWorld.RemoveJoint(pj.physicsJoint);
                    pj.physicsJoint = null;
                }
            }
        }

        /// <summary>
        /// Moves the junction at startPos to endPos by re-creating every joint touching it with its
        /// far end joined to endPos, all or nothing. It returns false without changes when either
        /// cell is invalid, the cells are equal or no junction exists at startPos.
        /// </summary>
        public bool RepositionPoint(bool finalMove, Vector2Int startPos, Vector2Int endPos, World physicsWorld)
        {
            bool isGroundHeight;
            if (!TestValidPoint(startPos.X, startPos.Y, out isGroundHeight))
                return false;
            if (!TestValidPoint(endPos.X, endPos.Y, out isGroundHeight))
                return false;

            if (startPos == endPos)
                return false;

            if (ActiveRepresentation.m_PointWeights[startPos.X, startPos.Y] == null)
                return false;

            // Records whether endPos already had a junction, so a rollback deletes it only if this
            // call created it.
            JunctionPoint endPointExisted = GetJunctionPoint(endPos.X, endPos.Y, physicsWorld, false, false);
            bool allClear = true;

            RepositionedJointsAdded.ClearToNull();
            RepositionedJointsDeleted.ClearToNull();

            // AddPlayerJoint appends to the live storage during this loop, but every new joint
            // ends at endPos, not startPos, so none of them is matched again.
            for (int i = 0; i < ActiveRepresentation.m_PlayerJoints.Length; ++i)
            {
                PlayerJoint pj = ActiveRepresentation.m_PlayerJoints[i];
                Vector2Int? replacementStart = null;
                if (pj.start == startPos)
                    replacementStart = pj.end;
                else if (pj.end == startPos)
                    replacementStart = pj.start;
                if (replacementStart != null)
                {
                    PlayerJoint newPJ;
                    // This may also replace an existing joint between the far end and endPos.
                    bool validJoint = AddPlayerJoint(((Vector2Int)replacementStart), endPos, pj.material, physicsWorld, out newPJ);
                    if (!validJoint)
                    {
                        allClear = false;
                        break;
                    }

                    RepositionedJointsAdded.AppendWithResize(newPJ);
                    RepositionedJointsDeleted.AppendWithResize(pj);
                }
            }
            // On success each original joint's body is released, its cost subtracted, and it is
            // unstored and detached from its far junction. RemovePoint then deletes the startPos
            // junction and anything still attached there.
            if (allClear)
            {// commit changes
                foreach (PlayerJoint oldPJ in RepositionedJointsDeleted)
                {
                    if (oldPJ.physicsBody != null)
                    {
                        oldPJ.physicsBody.Dispose();
                        oldPJ.physicsBody = null;
                    }
                    this.TotalMaterialsCost -= CalcJointCost(oldPJ);
                    ActiveRepresentation.m_PlayerJoints.RemoveJoint(oldPJ);
                    Vector2Int farEnd = oldPJ.start == startPos ? oldPJ.end : oldPJ.start;
                    GetJunctionPoint(farEnd.X, farEnd.Y, physicsWorld, false, false)?.Joints.Remove(oldPJ);
                }
                RemovePoint(startPos.X, startPos.Y, physicsWorld);
            }
            else
            {// revert changes
                foreach (PlayerJoint newPJ in RepositionedJointsAdded)
                {
                    if (newPJ.physicsBody != null)
                    {
                        newPJ.physicsBody.Dispose();
                        newPJ.physicsBody = null;
                    }
                    this.TotalMaterialsCost -= CalcJointCost(newPJ);
                    ActiveRepresentation.m_PlayerJoints.RemoveJoint(newPJ);
                }

                // On failure the joints created so far are released and unstored. The endPos
                // junction is deleted only if it did not exist before.
                if (endPointExisted == null)
                {
                    RemovePoint(endPos.X, endPos.Y, physicsWorld);
                }
            }
            return allClear;
        }

        /// <summary>
        /// Remove any weightpoint and playerjoints present at point X,Y
        /// </summary>
        public void RemovePoint(int x, int y, World physicsWorld)
        {
            // Out-of-grid coordinates are ignored.
            if (x < 0 || y < 0 || x >= m_LevelData.Dimensions.X || y >= m_LevelData.Dimensions.Y)
                return;

            {// do the point
                if (ActiveRepresentation.m_PointWeights[x, y] != null)
                {
                    JunctionPoint junc = ActiveRepresentation.m_PointWeights[x, y];
                    // The junction's joint list is emptied first, whatever kind of junction it is.
                    junc.Joints.Clear();
                    if (!junc.IsFixedAnchor)
                    {
                        junc.PointWeight.Dispose();
                        ActiveRepresentation.m_PointWeights[x, y] = null;
                    }
                    else
                    {// anchors are to remain, but the joints have to go
                        // Anchors keep their body and fixed flag but lose every Farseer joint
                        // attached to them, including the simulation-mode pins.
                        for (JointEdge je = junc.PointWeight.JointList; je != null; je = je.Next)
                        {
                            physicsWorld.RemoveJoint(je.Joint);
                        }
                    }
                }
            }

            {// do the player joints
                Vector2Int testPos = new Vector2Int(x, y);
                // Every stored joint with an end at this cell is released, its cost subtracted,
                // and it is unstored and detached from its far-end junction.
                for (int i = 0; i < ActiveRepresentation.m_PlayerJoints.Length; ++i)
                {
                    PlayerJoint pj = ActiveRepresentation.m_PlayerJoints[i];
                    if(pj.start == testPos || ActiveRepresentation.m_PlayerJoints[i].end == testPos)
                    {
                        if(pj.physicsBody!=null)
                        {
                            pj.physicsBody.Dispose();
                            pj.physicsBody = null;
                        }
                        this.TotalMaterialsCost -= CalcJointCost(pj);
                        ActiveRepresentation.m_PlayerJoints.RemoveJoint(pj);
                        Vector2Int farEnd = pj.start == testPos ? pj.end : pj.start;
                        GetJunctionPoint(farEnd.X, farEnd.Y, physicsWorld, false, false)?.Joints.Remove(pj);
                        // RemoveJoint moves another joint into the freed index, so the same index
                        // is checked again.
                        --i;
                    }
                }
            }
        }

        /// <summary>
        /// Lookup only, with no creation: returns the first existing junction found by trying the
        /// neighbourhood offsets in order, or null.
        /// </summary>
        public Vector2Int? FindNearbyPoint(Vector2 currentPos)
        {
            foreach(Vector2 vu in nearbyNeighborhood)
            {
                Vector2Int newPos = VecUtils.Round_fast(currentPos + vu);
                if(GetJunctionPoint(newPos.X, newPos.Y, null, false, false) != null)
                {
                    return newPos;
                }
            }
            return null;
        }

        /// <summary>
        /// Locate a point weight registered at currentPos...
        /// </summary>
        public Vector2Int? FindRelatedPoint(Vector2Int currentPos, Vector2 direction)
        {
            // direction is a copy, so normalizing it does not affect the caller.
            direction.Normalize();

            JunctionPoint junX = GetJunctionPoint(currentPos.X, currentPos.Y, null, false, false);
            if (junX == null)
                return null;

            // search for an attached joint and return its partner ending
            Vector2Int? finalPos = null;
            // The starting threshold of 0.5 accepts only connected ends within 60 degrees of the
            // direction, and the highest cosine wins. For example, with direction (1,0), a
            // neighbour at offset (3,1) (cosine about 0.95) beats one at (0,2) (cosine 0).
            float bestDot = 0.5f;

            foreach (PlayerJoint pjX in junX.Joints)
            {
                Vector2Int connector = pjX.start == currentPos ? pjX.end : pjX.start;

                Vector2 delta = (connector - currentPos).AsVector2();
                Vector2 deltaNorm = Vector2.Normalize(delta);
                float deltaNormDot = Vector2.Dot(deltaNorm, direction);

                if (deltaNormDot > bestDot)
                {
                    bestDot = deltaNormDot;
                    finalPos = connector;
                }
            }
            return finalPos;
        }

        /// <summary>
        /// Locate a point weight registered on a different line (with no attachment structure)...
        /// </summary>
        public Vector2Int? FindUnrelatedPoint(Vector2 currentPos, Vector2 direction)
        {
            direction.Normalize();

            Vector2Int? finalPos = null;
            float smallestScore = float.MaxValue;
            tempVecArray.Clear();
            // Candidates are every joint end plus every anchor. Repeats are allowed and only cost
            // extra checks.
            foreach (PlayerJoint pj in ActiveRepresentation.m_PlayerJoints)
            {
                tempVecArray.AppendWithResize(pj.start);
                tempVecArray.AppendWithResize(pj.end);
            }
            foreach (Vector2Int target in m_LevelData.Anchors)
            {
                tempVecArray.AppendWithResize(target);
            }
            foreach (Vector2Int target in tempVecArray)
            {
                // Only cells that still hold a junction count. Each must also lie within 20 units
                // and within about 45 degrees, meaning a cosine above 0.7.
                if (TestJunctionPointExists(target.X, target.Y))
                {
                    Vector2 deltaOrig = target.AsVector2() - currentPos;
                    Vector2 deltaNorm;
                    float mag = VecUtils.NormalizeGetLength(deltaOrig, out deltaNorm);
                    // if we're nearby (clamping-speed has that effect too)
                    if (mag <= 20)
                    {
                        float deltaNormDot = Vector2.Dot(deltaNorm, direction);
                        // and it's reasonable to expect we're going that way
                        if (deltaNormDot > 0.7f)
                        {
                            // compute a deficiency score and score it (lower is better)
                            float deltaNormDotClamped = Math.Max(0.01f, 1.0f - deltaNormDot);
                            // The score is the angular deviation times distance, and lower wins. A
                            // point straight ahead at distance 10 scores 0.01 * 10 = 0.1 because
                            // of the floor, beating one at distance 5 with cosine 0.8, which
                            // scores 0.2 * 5 = 1.
                            float newDeviationScore = deltaNormDotClamped * mag;
                            if (newDeviationScore < smallestScore)
                            {
                                smallestScore = newDeviationScore;
                                finalPos = target;
                            }
                        }
                    }
                }
            }
            return finalPos;
        }

        /// <summary>
        /// Level description read from XML by LoadLevelFile or generated by the Random constructor.
        /// It also feeds the preview texture, ground geometry and validity checks.
        /// </summary>
        public struct LevelData
        {
            public Vector2Int Dimensions;
            public bool BackgroundImageIsTutorial;
            public string BackgroundImageName;
            public Vector2 BackgroundImagePos;
            public float BackgroundImageScale;
            public string BackgroundTileImage;
            public string BackgroundLeftImage;
            public string BackgroundRightImage;
            public string BackgroundLandmarkImage;
            public int BridgeStart;
            public int BridgeWidth;
            public int Budget;
            public int WaterHeight;
            public int[] GroundHeights;
            public Vector2Int[] Anchors;
            public BuildingMaterial[] AllowedMaterials;

            /// <summary>
            /// Builds a flat default level: a 100 by 50 grid, banks at height 10, a gap floor at 2,
            /// eight fixed anchors and a budget of 100 per gap unit.
            /// </summary>
            public LevelData(int inBridgeWidth)
            {
                Dimensions = new Vector2Int(100, 50);
                BackgroundImageIsTutorial = false;
                BackgroundImageName = null;
                BackgroundImagePos = new Vector2();
                BackgroundImageScale = 10.0f;
                BackgroundTileImage = @"Texture/BackgroundMountains";
                BackgroundLeftImage = @"Texture/BackgroundTrees";
                BackgroundRightImage = @"Texture/BackgroundCityLow";
                BackgroundLandmarkImage = null;
                this.BridgeStart = 20;
                this.BridgeWidth = inBridgeWidth;
                this.Budget = 100 * this.BridgeWidth;
                this.WaterHeight = 8;
                // Sized by the _Count sentinel and filled with every value below it, so every
                // material is allowed.
                this.AllowedMaterials = new BuildingMaterial[(uint)BuildingMaterial._Count];
                this.GroundHeights = new int[this.Dimensions.X];
                // Columns up to BridgeStart and from BridgeStart + BridgeWidth on are bank; only
                // columns strictly between them form the gap floor.
                for (int i = 0; i < this.GroundHeights.Length; ++i)
                {
                    if(i<=this.BridgeStart)
                        this.GroundHeights[i] = 10;
                    else if(i>=this.BridgeStart+this.BridgeWidth)
                        this.GroundHeights[i] = 10;
                    else
                        this.GroundHeights[i] = 2;
                }
                List<Vector2Int> startAnchors = new List<Vector2Int>();
                startAnchors.Add(new Vector2Int(this.BridgeStart + this.BridgeWidth, 10));
                startAnchors.Add(new Vector2Int(this.BridgeStart, 10));
                startAnchors.Add(new Vector2Int(this.BridgeStart, 8));
                startAnchors.Add(new Vector2Int(this.BridgeStart + this.BridgeWidth, 8));
                startAnchors.Add(new Vector2Int(this.BridgeStart - 4, 10));
                startAnchors.Add(new Vector2Int(this.BridgeStart + 4 + this.BridgeWidth, 10));

                startAnchors.Add(new Vector2Int(this.BridgeStart + this.BridgeWidth / 2 - 2, 2));
                startAnchors.Add(new Vector2Int(this.BridgeStart + this.BridgeWidth / 2 + 2, 2));
                this.Anchors = startAnchors.ToArray();
                for(int i=0; i<AllowedMaterials.Length;++i)
                    AllowedMaterials[i] = (BuildingMaterial)i;
            }

            /// <summary>
            /// A new copy on every read with a two-unit gap, so no two levels share the arrays.
            /// </summary>
            public static LevelData Default
            {
                get {return new LevelData(2);}
            }
        }

        // Determines an equal point for PointWeights and Joints
        struct PointComparer : IComparer<Vector2Int>
        {
            /// <summary>
            /// Orders points by X, then by Y.
            /// </summary>
            public int Compare(Vector2Int a, Vector2Int b)
            {
                if (a.X < b.X)
                    return -1;
                if (a.X > b.X)
                    return 1;
                if (a.Y < b.Y)
                    return -1;
                if (a.Y > b.Y)
                    return 1;

                return 0;
            }
        }
        /// <summary>
        /// Orders joints by their smaller endpoint, then their larger one, so a joint and its
        /// reverse compare equal. Material is ignored.
        /// </summary>
        struct PlayerJointComparer : IComparer<PlayerJoint>
        {
            PointComparer ptCompare;
            public int Compare(PlayerJoint a, PlayerJoint b)
            {
                bool swapA = 0 > ptCompare.Compare(a.start, a.end);
                Vector2Int minXA = swapA ? a.start : a.end;
                Vector2Int maxXA = swapA ? a.end : a.start;
                bool swapB = 0 > ptCompare.Compare(b.start, b.end);
                Vector2Int minXB = swapB ? b.start : b.end;
                Vector2Int maxXB = swapB ? b.end : b.start;

                int ptCompareResult = ptCompare.Compare(minXA, minXB);
                if (ptCompareResult != 0)
                    return ptCompareResult;
                int xCompareResult = ptCompare.Compare(maxXA, maxXB);
                return xCompareResult;
            }
        }
        /// <summary>
        /// Joints are equal when they join the same two points in either direction, whatever their
        /// material.
        /// </summary>
        struct PlayerJointEqualityComparer : IEqualityComparer<PlayerJoint>
        {
            public bool Equals(PlayerJoint a, PlayerJoint b)
            {
                return (a.start == b.start && a.end == b.end) || (a.start == b.end && a.end == b.start);
            }

            public int GetHashCode(PlayerJoint pj)
            {
                // Summing the endpoint hashes is symmetric, so a joint and its reverse land in the
                // same bucket, as Equals requires.
                return pj.start.GetHashCode() + pj.end.GetHashCode();
            }
        }

        /// <summary>
        /// One player-built member. Instances are shared by reference between the storage, the
        /// junction lists and the undo snapshot.
        /// </summary>
        internal class PlayerJoint
        {
            public Vector2Int start;
            public Vector2Int end;
            public BuildingMaterial material;
            /// <summary>
            /// physicsBody is set for edit-mode rectangles and simulated roadway planks;
            /// physicsJoint is set for simulated beams and cables.
            /// </summary>
            public Body physicsBody;
            public Joint physicsJoint;

            public float currentForcePct; // proportion of force applied over breakpoint value
            public float peakForce; // highest force value ever applied
        }
        /// <summary>
        /// One grid cell's physics point and the player joints attached to it.
        /// </summary>
        private class JunctionPoint
        {
            public bool IsFixedAnchor;
            public Body PointWeight;
            public List<PlayerJoint> Joints;
        }

        /// <summary>
        /// A class wrapping PartialArrayList for fast deltas, Dictionary for fast searches, and IEnumberable allowing minimal garbage generation
        /// </summary>
        private class JointStorage : IEnumerable<PlayerJoint>
        {
            /// <summary>
            /// The array gives indexed, allocation-free iteration, and the dictionary maps each
            /// joint to its array index for constant-time lookup and removal.
            /// </summary>
            PartialArrayList<PlayerJoint> m_JointArray = new PartialArrayList<PlayerJoint>(PlayerJointCapacity);
            Dictionary<PlayerJoint, int> m_JointDict = new Dictionary<PlayerJoint, int>(PlayerJointCapacity, new PlayerJointEqualityComparer());

            public bool Contains(PlayerJoint pj) { return m_JointDict.ContainsKey(pj); }

            public void AddJoint(PlayerJoint pj)
            {
                // Dictionary.Add throws if an equal joint is already stored, so callers check
                // Contains first.
                m_JointDict.Add(pj, m_JointArray.Length);
                m_JointArray.AppendWithResize(pj);
            }
            public void RemoveJoint(PlayerJoint pj)
            {
                // RemoveAt with true fills the hole with another element, so only the joint now at
                // removingIndex needs its stored index corrected.
                int removingIndex = m_JointDict[pj];
                m_JointDict.Remove(pj);
                m_JointArray.RemoveAt(removingIndex, true);
                if (removingIndex < m_JointArray.Length)
                    m_JointDict[m_JointArray[removingIndex]] = removingIndex;
            }

            public int Length { get { return m_JointArray.Length; } }
            public PlayerJoint this[int index] { get { return m_JointArray[index]; } }
            /// <summary>
            /// Returns the stored instance equal to the key, which may be reversed or a different
            /// object.
            /// </summary>
            public PlayerJoint this[PlayerJoint otherJoint] { get { int index = m_JointDict[otherJoint]; return m_JointArray[index]; } }

            public PartialArray<PlayerJoint>.PAEnumerator GetEnumerator() { return m_JointArray.GetEnumerator(); }
            IEnumerator<PlayerJoint> IEnumerable<PlayerJoint>.GetEnumerator() { return GetEnumerator(); }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
        /// <summary>
        /// One complete edit state. The junction grid is null until CreatePhysics runs on the live
        /// slot.
        /// </summary>
        private class LevelRepresentation
        {
            public JunctionPoint[,] m_PointWeights;
            public JointStorage m_PlayerJoints = new JointStorage();

            /// <summary>
            /// Broken joints queued by JointBroke until SimUpdate copies them out and clears this
            /// list.
            /// </summary>
            public PartialArray<Joint> m_NewBrokenJoints = new PartialArray<Joint>(64);
        }


        /// <summary>
        /// Starting capacity for the joint arrays and dictionaries; appends grow past it.
        /// </summary>
        const int PlayerJointCapacity = 1024;
    }
}
