using Microsoft.Xna.Framework;

namespace BulletEngine
{
    static class OctreeTest
    {
        class TestObj : IOctreeObject
        {
            #region IOctreeObj Members

            public Vector3 Position { get; set; }
            public BoundingBox LocalAABB { get; set; }
            public uint OctNode { get; set; }

            #endregion
        }

        static public void TestOctree()
        {
            // A 16-unit cube with depth 4 gives deepest cells 1 unit wide, so the 0.95-unit test
            // box fits a single cell when it is centered in one.
            FixedOctree testO = new FixedOctree(new BoundingBox(Vector3.One * -8, Vector3.One * 8), 4);
            TestObj testObj = new TestObj();
            testObj.LocalAABB = new BoundingBox(Vector3.One * -0.475f, Vector3.One * 0.475f);
            // Starting at node 0 gives the initial RemoveObject call inside InsertObject a valid
            // node to search.
            testObj.OctNode = 0;

            // Round trip: child 7 of the root is 8, and its parent is 0 again.
            uint ch = FixedOctree.GetChildIndex(0, 7);
            uint pr = FixedOctree.GetParentIndex(ch);

            // move down to top level
            testObj.Position = Vector3.One * -7.5f;
            testO.InsertObject(testObj);
            testO.MoveObject(testObj);

            // move along to the next level
            testObj.Position = Vector3.One * 7.5f;
            testO.MoveObject(testObj);

            // move a bit so it is not fully contained in a top level box
            testObj.Position = Vector3.One * -7.0f;
            testO.MoveObject(testObj);

            // move over the origin so it's not contained in a lower level
            testObj.Position = Vector3.Zero;
            // A box centered on the origin straddles the root's center on every axis, so it must
            // end up in the root node.
            testO.MoveObject(testObj);

            // then move back to the start
            testObj.Position = Vector3.One * -7.5f;
            testO.MoveObject(testObj);
        }
    }
}
