/*
 * Sorts objects into a fixed 3D grid of equal cubic cells that spans a bounding box, so collision
 * queries only test objects in the cells a query sweeps through. Each object sits in a master list
 * and also in the list of every cell its world-space box overlaps. The object's own GridNodes
 * array records those cell indices so it can be unlinked later. Insert, move and remove all go
 * through the private grid-only helpers, and MoveObject is a remove followed by an insert based on
 * the recorded indices. A collision query turns a swept box into a cell range, filters candidates
 * by flags, origin and callback, and keeps the nearest hit.
 */
using Microsoft.Xna.Framework;
using System;

namespace BulletEngine
{
    /// <summary>
    /// 3D spatial partitioning grid for objects of type T
    /// Cannot resize.
    /// </summary>
    public sealed class FixedObjectGrid<T> : ICollideable where T : class, IGridObject
    {
        /// <summary>
        /// One cell of the grid; its list holds every object whose box overlaps the cell.
        /// </summary>
        private struct GridNode
        {
            public PartialArrayList<T> ContainedObjects;

            public void Init(int startingCapacity)
            {
                ContainedObjects = new PartialArrayList<T>(startingCapacity);
            }
        }

        /// <summary>
        /// World-space box covered by the grid; its Min is the origin of grid space in
        /// GetCoveredGridNodes.
        /// </summary>
        public readonly BoundingBox Extents;

        public readonly float GridElementSize;

        /// <summary>
        /// Cell counts per axis. Each is the ceiling of extent divided by cell size, so the last
        /// cell on an axis may reach past Extents.Max.
        /// </summary>
        public readonly Vector3Int GridSize;


        /// <summary>
        /// Used for the duplicate check on insert and for UpdateAllObjects; removal swaps the last
        /// entry into the freed slot, so order is not kept.
        /// </summary>
        private readonly PartialArrayList<T> m_ObjectList; // all objects in this grid
        private readonly GridNode[] m_Nodes; // all nodes in this grid


        public FixedObjectGrid(
            BoundingBox extents, float gridElemSize, int defaultObjectCapacity)
        {
            Extents = extents;
            GridElementSize = gridElemSize;

            Vector3 extent = Extents.Max - Extents.Min;
            // Example: extents -8..8 with cell size 4 give 16/4 = 4 cells per axis, while an
            // extent of 10 with size 4 gives ceil(2.5) = 3.
            GridSize = new Vector3Int(
                VecUtils.Ceil_fast(extent.X / GridElementSize),
                VecUtils.Ceil_fast(extent.Y / GridElementSize),
                VecUtils.Ceil_fast(extent.Z / GridElementSize));


            int totalGridSize = GridSize.X * GridSize.Y * GridSize.Z;
            // Flat array addressed through GetGridIndex; a 4x4x4 grid gives 64 nodes.
            m_Nodes = new GridNode[totalGridSize];
            // Init is called on the array element itself, so the struct stored in the array is the
            // one that receives the list.
            for (int i = 0; i < m_Nodes.Length; i++)
            {
                // initialize nodes
                m_Nodes[i].Init(startingCapacity: defaultObjectCapacity);
            }

            // must support at least insertion of objects at some defaultObjectCapacity (at least worst case of 1 object per node)
            int totalObjectCapacity = Math.Max(
                256, 
                defaultObjectCapacity * totalGridSize / 16);
            // With capacity 10 on 64 cells, 10*64/16 = 40, so the floor of 256 applies.
            m_ObjectList = new PartialArrayList<T>(totalObjectCapacity);
        }

        /// <summary>
        /// Inserts an object into the grid.
        /// 
        /// PREREQUISITE: object's GridNodes is already allocated if needed, and object is already .Add()'d
        /// </summary>
        /// <param name="obj">object to insert</param>
        public void InsertObject(T obj)
        {
            // make sure objects are only added once!
            int index;
            // This is a linear scan of the master list, so insert cost grows with the object
            // count; inserting the same instance twice throws.
            if(FindObjectInList(obj, out index))
            {
                throw new InvalidOperationException();
            }
            // The cell indices are appended to obj.GridNodes, which is not cleared here, so it
            // should be empty for a fresh insert.
            m_ObjectList.AppendWithResize(obj);
            InsertObjectToGridOnly(obj);
        }

        /// <summary>
        /// Moves an object that has already been .Add()'d in a different position
        /// </summary>
        public void MoveObject(T obj)
        {
            // Relies on obj.GridNodes still listing the cells from the previous insert; removal
            // clears it, so the insert records only the new cells.
            RemoveObjectFromGridOnly(obj);
            InsertObjectToGridOnly(obj);
        }

        /// <summary>
        /// removes an object from the grid
        /// </summary>
        public void RemoveObject(T obj)
        {
            // Cell unlinking happens even when the object is absent from the master list.
            RemoveObjectFromGridOnly(obj);
            int index;
            if(FindObjectInList(obj, out index))
            {
                m_ObjectList.RemoveAt(index, bSwapLast: true);
            }
        }


        public void UpdateAllObjects()
        {
            // MoveObject touches only cell lists and obj.GridNodes, never m_ObjectList, so this
            // iteration is unaffected; every object is re-bucketed whether it moved or not.
            foreach(var obj in m_ObjectList)
            {
                // move/remove/insert if needed
                MoveObject(obj);
            }
        }


        #region Collision Stuff


        public bool CollisionQuery(ref CollisionInput collideInput, PartialArray<CollisionOutput> outputArray, int maxResults)
        {
            // Reports only whether this call appended entries. It returns false when outputArray
            // already holds maxResults entries, even if objects were hit, because maxResults caps
            // the total length including earlier entries.
            int prevLen = outputArray.Length;

            CollisionOutput tmp;
            // tmp receives the nearest hit but is not used here.
            CollisionHelper(ref collideInput, out tmp, outputArray, maxResults);

            int newLen = outputArray.Length;
            return newLen > prevLen;
        }

        public bool CollisionTest(
            ref CollisionInput collideInput,
            out CollisionOutput collideOutput
        )
        {
            // No output array is passed, so only the nearest hit is kept in collideOutput.
            return CollisionHelper(ref collideInput, out collideOutput, null, 1);
        }

        bool CollisionHelper(
            ref CollisionInput collideInput,
            out CollisionOutput collideOutput,
            PartialArray<CollisionOutput> outputArray,
            int maxResults
        )
        {
            collideOutput = new CollisionOutput(ref collideInput);
            // A null BBox turns the query into a point sweep along the ray.
            var bbox = collideInput.BBox ?? new BoundingBox
            {
                Min = Vector3.Zero,
                Max = Vector3.Zero
            };
            var start = collideInput.moveRay.Position;
            var end = start + collideInput.moveDist * collideInput.moveRay.Direction;
            var startAABB = new BoundingBox(
                start + bbox.Min,
                start + bbox.Max
            );
            var endAABB = new BoundingBox(
                end + bbox.Min,
                end + bbox.Max
            );

            // Bounds both the start and end boxes, so it includes every cell touched anywhere
            // along the straight path.
            var sweepAABB = new BoundingBox(
                Vector3.Min(startAABB.Min, endAABB.Min),
                Vector3.Max(startAABB.Max, endAABB.Max)
            );

            Vector3Int gridMin, gridMax;
            // The sweep box is already in world space, hence the zero position.
            GetCoveredGridNodes(Vector3.Zero, sweepAABB, out gridMin, out gridMax);

            for (int x = gridMin.X; x <= gridMax.X; x++)
            {
                for (int y = gridMin.Y; y <= gridMax.Y; y++)
                {
                    for (int z = gridMin.Z; z <= gridMax.Z; z++)
                    {
                        int gridIndex = GetGridIndex(x, y, z);
                        PartialArrayList<T> list = m_Nodes[gridIndex].ContainedObjects;
                        // An object spanning several cells is met once per cell and can be tested
                        // several times; the HitObject check below records it only once in
                        // outputArray.
                        foreach (T obj in list)
                        {
                            // prevent self-collision during checks
                            if (obj == collideInput.OriginatingObject)
                            {
                                continue;
                            }

                            // apply collision flags
                            bool skipObj = false;
                            // Solid objects pass only with the SolidObjects flag, and non-solid
                            // ones only with EphemeralObjects; anything else is skipped.
                            if(obj.IsSolidObject && (collideInput.Flags & CollisionInput.CollideFlags.SolidObjects) != 0)
                            {
                                // collide with solid objects
                                skipObj = false;
                            }
                            else if(!obj.IsSolidObject && (collideInput.Flags & CollisionInput.CollideFlags.EphemeralObjects) != 0)
                            {
                                // collide with ephemeral objects
                                skipObj = false;
                            }
                            else
                            {
                                // ignore collision
                                skipObj = true;
                            }

                            if (skipObj) { continue; }

                            // custom filter for collidable object collision
                            if (collideInput.ObjectCallback != null && !collideInput.ObjectCallback(obj))
                            {
                                // skip this object
                                continue;
                            }

                            // run collision test on object
                            CollisionOutput result;
                            // The object's own test decides the hit; the grid only pre-filters
                            // candidates by cell.
                            bool hit = obj.CollisionTest(ref collideInput, out result);

                            if (hit)
                            {
                                // Once outputArray reaches maxResults, later hits still compete
                                // for the nearest result but are not recorded.
                                if(outputArray != null && outputArray.Length < maxResults)
                                {
                                    // check if this object has already been added
                                    bool skip = false;
                                    foreach (var item in outputArray)
                                    {
                                        if(item.HitObject == result.HitObject)
                                        {
                                            skip = true;
                                            break;
                                        }
                                    }

                                    if(!skip)
                                    {
                                        outputArray.AppendWithResize(result);
                                    }
                                }

                                // Only a strictly smaller distance replaces the best, so the first
                                // hit found wins ties; the starting distance comes from
                                // CollisionOutput's constructor.
                                if(result.CollisionMoveDist < collideOutput.CollisionMoveDist)
                                {
                                    collideOutput = result;
                                }
                            }
                        }
                    }
                }
            }

            return collideOutput.CollisionHit;
        }


        #endregion
        #region Helpers


        /// <summary>
        /// returns the range of grid ID that are covered by the axis-aligned bounding box specified
        /// (assuming rotation are not used for occlusion)
        /// </summary>
        /// <param name="gridMin">minimum grid ID (inclusive)</param>
        /// <param name="gridMax">maximum grid ID (inclusive)</param>
        private void GetCoveredGridNodes(
            Vector3 position, // position of GridBBox component
            BoundingBox aabb,
            out Vector3Int gridMin,
            out Vector3Int gridMax
        )
        {
            // add correction factor so that worldPosition(0, 0, 0) is not in the middle of a grid node
            Vector3 correctionFactor = position - Extents.Min;
            // Shifts the box into grid space: world position plus local box minus Extents.Min.
            BoundingBox shiftedBBox = aabb;
            shiftedBBox.Min += correctionFactor;
            shiftedBBox.Max += correctionFactor;

            // convert from world -> grid space by dividing by grid element size
            Vector3 scaledMin, scaledMax;
            // Example: extents -8..8, cell 4, and an object at -4 with box ±0.475. Min is
            // (-4.475+8)/4 = 0.88, which floors to 0, and max is (-3.525+8)/4 = 1.12, which floors
            // to 1, so cells 0..1 are covered on each axis.
            scaledMin = new Vector3(
                shiftedBBox.Min.X / GridElementSize,
                shiftedBBox.Min.Y / GridElementSize,
                shiftedBBox.Min.Z / GridElementSize);
            scaledMax = new Vector3(
                shiftedBBox.Max.X / GridElementSize,
                shiftedBBox.Max.Y / GridElementSize,
                shiftedBBox.Max.Z / GridElementSize);


            // floor the min, ceil the max (just use Floor)

            // clamp to the valid range
            gridMin.X = Math.Max(0, Math.Min(this.GridSize.X - 1, VecUtils.Floor_fast(scaledMin.X)));
            // Clamping maps boxes that lie partly or fully outside the extents onto edge cells
            // instead of out-of-range indices. Max is floored too, so a box ending exactly on a
            // cell boundary also includes the next cell.
            gridMax.X = Math.Max(0, Math.Min(this.GridSize.X - 1, VecUtils.Floor_fast(scaledMax.X)));
            gridMin.Y = Math.Max(0, Math.Min(this.GridSize.Y - 1, VecUtils.Floor_fast(scaledMin.Y)));
            gridMax.Y = Math.Max(0, Math.Min(this.GridSize.Y - 1, VecUtils.Floor_fast(scaledMax.Y)));
            gridMin.Z = Math.Max(0, Math.Min(this.GridSize.Z - 1, VecUtils.Floor_fast(scaledMin.Z)));
            gridMax.Z = Math.Max(0, Math.Min(this.GridSize.Z - 1, VecUtils.Floor_fast(scaledMax.Z)));
        }

        void InsertObjectToGridOnly(T obj)
        {
            Vector3Int gridMin, gridMax;
            GetCoveredGridNodes(obj.Position, obj.LocalAABB, out gridMin, out gridMax);
            
            // Refers to obj.GridNodes; every cell the object is appended to is recorded here for
            // later removal.
            PartialArray<int> gridIndices = obj.GridNodes;
            // Single-cell fast path, giving the same result as the loop with one iteration.
            if(gridMin.X == gridMax.X && gridMin.Y == gridMax.Y && gridMin.Z == gridMax.Z)
            {
                int gridIndex = GetGridIndex(gridMin.X, gridMin.Y, gridMin.Z);
                m_Nodes[gridIndex].ContainedObjects.AppendWithResize(obj);
                gridIndices.AppendWithResize(gridIndex);
            }
            else
            {
                // loop from bbox min to max
                for (int j = gridMin.X; j <= gridMax.X; j++)
                {
                    for (int k = gridMin.Y; k <= gridMax.Y; k++)
                    {
                        for (int l = gridMin.Z; l <= gridMax.Z; l++)
                        {
                            int gridIndex = GetGridIndex(j, k, l);

                            m_Nodes[gridIndex].ContainedObjects.AppendWithResize(obj);
                            gridIndices.AppendWithResize(gridIndex);
                        }
                    }
                }

            }
        }

        void RemoveObjectFromGridOnly(T obj)
        {
            // Cleared at the end so a following insert starts from an empty record.
            var existingGrids = obj.GridNodes;
            // Each recorded cell holds obj once per insert, so the first match is removed and the
            // scan stops; swap-removal reorders the cell list.
            foreach(var index in existingGrids)
            {
                var list = m_Nodes[index].ContainedObjects;

                // find and remove
                for(int i = 0; i < list.Length; i++)
                {
                    if(list[i] == obj)
                    {
                        // found; remove
                        list.RemoveAt(i, bSwapLast: true);
                        break;
                    }
                }
            }

            // clear original grid references
            existingGrids.Clear();
        }

        /// <summary>
        /// Uses reference comparison because T is a class; index is -1 when the object is absent.
        /// </summary>
        bool FindObjectInList(T obj, out int index)
        {
            for(int i = 0; i < m_ObjectList.Length; i++)
            {
                if(m_ObjectList[i] == obj)
                {
                    index = i;
                    return true;
                }
            }
            index = -1;
            return false;
        }

        internal int GetGridIndex(int x, int y, int z)
        {
            // x varies fastest, then y, then z. On a 4x4x4 grid, (3,2,1) gives 3 + 4*(2 + 4*1) =
            // 27.
            return x + GridSize.X * (y + GridSize.Y * z);
        }

        internal int GetGridIndex(Vector3Int pos)
        {
            // Same formula as the three-int overload.
            return pos.X + GridSize.X * (pos.Y + GridSize.Y * pos.Z);
        }

        internal void GetGridPosition(int gridIndex, out int x, out int y, out int z)
        {
            // Inverse of GetGridIndex: 27 gives x = 27%4 = 3, y = (27/4)%4 = 6%4 = 2, z = 27/16 =
            // 1.
            x = gridIndex % GridSize.X;
            y = (gridIndex / GridSize.X) % GridSize.Y;
            z = gridIndex / (GridSize.X * GridSize.Y);
        }

        internal Vector3Int GetGridPosition(int gridIndex)
        {
            // Same arithmetic as the out-parameter overload.
            return new Vector3Int(
                gridIndex % GridSize.X, 
                (gridIndex / GridSize.X) % GridSize.Y, 
                gridIndex / (GridSize.X * GridSize.Y));
        }
        #endregion
    }
}
