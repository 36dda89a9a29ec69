using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace BulletEngine
{
    /// <summary>
    /// Fixed-depth octree that keeps every node of every level in one flat array, so nothing is
    /// allocated when objects are inserted or moved.
    /// </summary>
    public sealed class FixedOctree : ICollideable
    {
        /// <summary>
        /// NumContents counts the objects in this node and all its descendants, while
        /// ContainedObjects holds only the objects stored directly in this node.
        /// </summary>
        struct OctNode
        {
            public int NumContents;
            public PartialArrayList<IOctreeObject> ContainedObjects;

            public void Init(int arraySize)
            {
                NumContents = 0;
                ContainedObjects = new PartialArrayList<IOctreeObject>(arraySize);
            }
        };

        public readonly int MaxDepth;
        public readonly BoundingBox Extents;
        private readonly OctNode[] m_Nodes;
        private readonly uint[] m_LevelBases;

        // Constructor
        public FixedOctree(BoundingBox extents, int maxDepth)
        {
            this.Extents = extents;
            this.MaxDepth = maxDepth;

            // Fill LevelBases so we don't need to call the pow() function at runtime
            uint arrayLength = 0;
            // Level i holds 8^i nodes and m_LevelBases[i] is the index of its first node. For
            // maxDepth 2 the bases are 0, 1 and 9, and the array length is 73.
            m_LevelBases = new uint[MaxDepth + 1];
            for (int i = 0; i <= MaxDepth; i++)
            {
                // The shift is 32 bits wide, so 3 * i must stay below 32, which limits MaxDepth to
                // 10.
                uint numAtThisLevel = 1U << (3 * i);
                m_LevelBases[i] = arrayLength;
                arrayLength += numAtThisLevel;
            }

            // Allocate node array and initialize all the elements of it
            m_Nodes = new OctNode[arrayLength];
            for (int i = 0; i < m_Nodes.Length; i++)
            {
                // Every node gets its own list up front, so insert and remove never need to check
                // for a missing list.
                m_Nodes[i].Init(16);
            }
        }

        // Nodes are stored level by level in one array: the root is 0 and the children of node n
        // are at n * 8 + 1 + octant, where octant bit 0 is the x + side, bit 1 the y + side and bit 2 the z + side.

        // Insert
        public void InsertObject(IOctreeObject obj)
        {
            // Remove the object in case it's in there already, 
            // this mostly exists to be sure that a top level is added to the parent correctly
            RemoveObject(obj);

            // temp storage of obj's AABB and the current octree child node's AABB
            Vector3 position = obj.Position;
            BoundingBox tempAABB = obj.LocalAABB;
            tempAABB.Min += position;
            tempAABB.Max += position;
            BoundingBox childAABB = Extents;

            uint octIndex = 0, octPart = 0;

            // Work down the hierarchy from the root node, picking the new child node
            // to be containing it as we go, until there are no smaller children to add into
            for (int i = 0; i < MaxDepth; i++)
            {
                Vector3 center = 0.5f * (childAABB.Min + childAABB.Max);

                // All ones is the sentinel for "no single child holds the box". The comparisons
                // are strict, so a box that touches the center plane on any axis also stays at
                // this level.
                octPart = 0xffffffff;

                // X axis checks
                if (tempAABB.Max.X < center.X) // aabb is on x - side, move extents to x - side
                {
                    childAABB.Max.X = center.X;
                    // Starting X neg side

                    // Y axis checks
                    if (tempAABB.Max.Y < center.Y)  // aabb is on y - side
                    {
                        childAABB.Max.Y = center.Y;
                        // Starting Y neg side

                        // Z axis checks
                        if (tempAABB.Max.Z < center.Z)  // aabb is on z - side
                        {
                            childAABB.Max.Z = center.Z;
                            // Starting Z neg side
                            octPart = 0;
                        }
                        else if (tempAABB.Min.Z > center.Z) // aabb is on z + side
                        {
                            childAABB.Min.Z = center.Z;
                            // Starting Z pos side
                            octPart = 4;
                        }
                    }
                    else if (tempAABB.Min.Y > center.Y) // aabb is on y + side, move extents to y + side
                    {
                        childAABB.Min.Y = center.Y;
                        // Starting Y pos side

                        // Z axis checks
                        if (tempAABB.Max.Z < center.Z)  // aabb is on z - side
                        {
                            childAABB.Max.Z = center.Z;
                            // Starting Z neg side
                            octPart = 2;
                        }
                        else if (tempAABB.Min.Z > center.Z) // aabb is on z + side, move extents to z + side
                        {
                            childAABB.Min.Z = center.Z;
                            // Starting Z pos side
                            octPart = 6;
                        }
                    }
                }
                else if (tempAABB.Min.X > center.X) // aabb is on x + side, move extents to x + side
                {
                    childAABB.Min.X = center.X;
                    // Starting X pos side

                    // Y Axis checks
                    if (tempAABB.Max.Y < center.Y)  // aabb is on y - side
                    {
                        childAABB.Max.Y = center.Y;
                        // Starting Y neg side

                        // Z axis checks
                        if (tempAABB.Max.Z < center.Z)  // aabb is on z - side
                        {
                            childAABB.Max.Z = center.Z;
                            // Starting Z neg side
                            octPart = 1;
                        }
                        else if (tempAABB.Min.Z > center.Z) // aabb is on z + side
                        {
                            childAABB.Min.Z = center.Z;
                            // Starting Z pos side
                            octPart = 5;
                        }
                    }
                    else if (tempAABB.Min.Y > center.Y) // aabb is on y + side, move extents to y + side
                    {
                        childAABB.Min.Y = center.Y;
                        // Starting Y pos side
                        // Z axis checks

                        if (tempAABB.Max.Z < center.Z)  // aabb is on z - side
                        {
                            childAABB.Max.Z = center.Z;
                            // Starting Z neg side
                            octPart = 3;
                        }
                        else if (tempAABB.Min.Z > center.Z) // aabb is on z + side, move extents to z + side
                        {
                            childAABB.Min.Z = center.Z;
                            // Starting Z pos side
                            octPart = 7;
                        }
                    }
                }

                // AABB crossed center of parent, so assume it doesn't fit in any children so can't be lower in this tree
                if (octPart == 0xffffffff)
                    break;

                octIndex = GetChildIndex(octIndex, octPart);
            }

            obj.OctNode = octIndex;
            m_Nodes[octIndex].ContainedObjects.AppendWithResize(obj);

            // This walks from the node up to the root but stops before the root itself, which is
            // why the root is counted on the next line.
            for (uint parent = octIndex; parent > 0; parent = GetParentIndex(parent))
                m_Nodes[parent].NumContents++;

            m_Nodes[0].NumContents++;
        }

        // Remove
        public void RemoveObject(IOctreeObject obj)
        {
            // Only the node recorded in OctNode is searched. If the object is not there, nothing
            // changes, including the counts.
            uint index = obj.OctNode;
            PartialArrayList<IOctreeObject> list = m_Nodes[index].ContainedObjects;

            // find the object, remove it from the list and update the parents
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == obj)
                {
                    // Swapping in the last element keeps removal O(1), so the order of objects
                    // within a node is not kept.
                    list.RemoveAt(i, true);

                    for (uint parent = index; parent > 0; parent = GetParentIndex(parent))
                        m_Nodes[parent].NumContents--;

                    m_Nodes[0].NumContents--; // remove from root node's count too
                    break;
                }
            }
        }

        // Move
        public void MoveObject(IOctreeObject obj)
        {
            uint objNodeInd = obj.OctNode;

            // Try to work out the octree level of the passed obj
            uint levelBase = 0;

            int i;
            // This scans from the deepest level up, and the first level whose base is not above
            // the index is the node's level. Index 0 falls through to i == 0, the root.
            for (i = m_LevelBases.Length - 1; i > 0; i--)
            {
                levelBase = m_LevelBases[i];

                // if this level's position is smaller than the obj's current
                // node, then this is the current tree level it's on
                if (objNodeInd >= levelBase)
                    break;
            }

            // if it's at the top level, do a simple check to see if it's still within the node's bounds first
            if (i == m_LevelBases.Length - 1)
            {
                Vector3 position = obj.Position;
                BoundingBox tempAABB = obj.LocalAABB;
                tempAABB.Min += position;
                tempAABB.Max += position;

                // Find the child AABB
                uint levelSize = 1U << i;
                uint localIndex = objNodeInd - levelBase;
                // The local index holds one octant per level, three bits each with the root's
                // child highest, so each level adds one bit to every cell coordinate.
                uint xInd = 0, yInd = 0, zInd = 0;
                for (int bit = 0; bit < i; bit++)
                {
                    uint octant = (localIndex >> (3 * bit)) & 7;
                    xInd |= (octant & 1) << bit;
                    yInd |= ((octant >> 1) & 1) << bit;
                    zInd |= (octant >> 2) << bit;
                }
                Vector3 octreeSize = Extents.Max - Extents.Min;
                Vector3 octreeObjOctantSize = octreeSize / levelSize;
                Vector3 objOctantStart = Extents.Min + (new Vector3(xInd, yInd, zInd) * octreeObjOctantSize);
                BoundingBox childAABB = new BoundingBox(objOctantStart, objOctantStart + octreeObjOctantSize);
                if (childAABB.Contains(tempAABB) == ContainmentType.Contains)
                        return; // don't need to move it
            }

            // otherwise remove at the current location and do a full insert from root again
            InsertObject(obj);
        }

        #region Child and parent functions
        /// <summary>
        /// This equals parent * 8 + 1 + octant. For example, child 7 of the root is index 8.
        /// </summary>
        internal static uint GetChildIndex(uint parentIndex, uint childOctantNum)
        {
            return ((parentIndex + 1) * 8) + (childOctantNum) - 7;
        }

        /// <summary>
        /// This is the inverse of GetChildIndex and equals (child - 1) / 8. For example, (8 + 7) /
        /// 8 - 1 = 0.
        /// </summary>
        internal static uint GetParentIndex(uint childIndex)
        {
            return ((childIndex + 7) / 8) - 1;
        }
        #endregion

        #region ICollidable Members

        /// <summary>
        /// The tree reports no hit and returns an output built only from the input ray.
        /// </summary>
        public bool CollisionTest(ref CollisionInput collideInput, out CollisionOutput collideOutput)
        {
            collideOutput = new CollisionOutput(ref collideInput);
            return false;
        }

        #endregion

    }
}
