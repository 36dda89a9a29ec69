using Microsoft.Xna.Framework;

namespace BulletEngine
{
    // NOTE: If I ever add more funcs to this, I'm probably leaving the 'vtable' behind in favor of 'parallel arrays'...
    public interface IOctreeObject
    {
        Vector3 Position { get; }
        BoundingBox LocalAABB { get; }
        /// <summary>
        /// Unlike Position and LocalAABB, this can be written through the interface as well as
        /// read.
        /// </summary>
        uint OctNode { get; set; }
    }

    /// <summary>
    /// Every grid object is also an ICollideable, so any grid entry can be collision-tested
    /// directly.
    /// </summary>
    public interface IGridObject : ICollideable
    {
        Vector3 Position { get; }
        BoundingBox LocalAABB { get; }
        PartialArray<int> GridNodes { get; }
        bool IsSolidObject { get; }
    }

    
    public interface IEffectMatrices
    {
        Matrix World { get; set; }
        Matrix View { get; set; }
        Matrix Projection { get; set; }
    }
}
