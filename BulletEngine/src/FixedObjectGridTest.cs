/*
 * Builds a 4x4x4 grid over -8..8 with 4-unit cells, round-trips a few cell coordinates through an
 * index and back, then inserts one small object and moves it across the grid. Nothing is compared,
 * so only an exception would reveal a failure.
 */
using Microsoft.Xna.Framework;

namespace BulletEngine
{
    static class FixedObjectGridTest
    {
        class TestObj : IGridObject, ICollideable
        {
            public Vector3 Position { get; set; }

            public BoundingBox LocalAABB { get; set; }

            public PartialArray<int> GridNodes { get; set; }


            public bool IsSolidObject { get; set; }

            /// <summary>
            /// Always reports no hit.
            /// </summary>
            public bool CollisionTest(ref CollisionInput collideInput, out CollisionOutput collideOutput)
            {
                collideOutput = new CollisionOutput(ref collideInput);
                return false;
            }
        }

        public static void Test()
        {
            var bb = new BoundingBox(
                Vector3.One * -8,
                Vector3.One * 8);
            var grid = new FixedObjectGrid<TestObj>(
                bb, 4, defaultObjectCapacity: 10);

            // test grid indexing
            {
                int i0 = grid.GetGridIndex(0, 0, 0);
                var g0 = grid.GetGridPosition(i0);

                int i1 = grid.GetGridIndex(1, 1, 1);
                var g1 = grid.GetGridPosition(i1);

                int i2 = grid.GetGridIndex(0, 1, 2);
                var g2 = grid.GetGridPosition(i2);

                int i3 = grid.GetGridIndex(3, 2, 1);
                var g3 = grid.GetGridPosition(i3);
            }

            // test insertion/move/remove
            {
                var obj = new TestObj();
                obj.LocalAABB = new BoundingBox(Vector3.One * -0.475f, Vector3.One * 0.475f);
                // GridNodes must be allocated before InsertObject, which appends cell indices to
                // it.
                obj.GridNodes = new PartialArray<int>(10);
                // A box of ±0.475 at -7.5 spans -7.975..-7.025, which lies entirely inside cell 0.
                obj.Position = Vector3.One * -7.5f;
                grid.InsertObject(obj);

                obj.Position = Vector3.One * 7.5f;
                // At 7.5 the box falls in the last cell, index 63.
                grid.MoveObject(obj);

                obj.Position = Vector3.One * -4;
                // At -4 the box straddles the boundary between cells 0 and 1 on each axis, so it
                // is linked into 8 cells.
                grid.MoveObject(obj);

                obj.Position = Vector3.One * 0;
                grid.MoveObject(obj);

                obj.Position = Vector3.One * -7.5f;
                grid.MoveObject(obj);
            }
        }
    }
}
