/*
 * A networked object with position, orientation and velocity, each held in a DeltaField so that
 * setting a different value flags both the field and the object as changed. NetSerialize moves
 * these three before the base data, and ClearObjectUpdatedBit resets their flags. Ray tests check
 * against a local bounding box placed at Position.
 */
using System;
using Microsoft.Xna.Framework;


namespace BulletEngine.Net
{
    /// <summary>
    /// Network Object that exists in the game world
    /// </summary>
    public abstract class NetworkWorldObject : NetworkObject, IGridObject, ICollideable
    {
        private DeltaField<Vector3> _pos;
        public Vector3 Position { get { return _pos.Data; } set { _pos.SetData(value, this); } }

        private DeltaField<Vector3> _orn;
        public Vector3 Orientation { get { return _orn.Data; } set { _orn.SetData(value, this); } }

        private DeltaField<Vector3> _vel;
        public Vector3 Velocity { get { return _vel.Data; } set { _vel.SetData(value, this); } }

        /// <summary>
        /// The Axis Aligned Bounding box about position
        /// </summary>
        public BoundingBox LocalAABB { get; protected set; }


        public PartialArray<int> GridNodes { get; private set; }
        public bool IsSolidObject { get; protected set; }
        protected NetworkWorldObject(GameBase game, int remoteId, byte ownerId, NetworkClient localClient)
            : base(game, remoteId, ownerId, localClient)
        {
            GridNodes = new PartialArray<int>(8);
            IsSolidObject = true;
        }

        /// <summary>
        /// Field order is the wire order, and a reader must consume exactly what the writer
        /// produced: position, orientation, velocity, then the base owner byte.
        /// </summary>
        public override void NetSerialize(NetPacket dataBuffer, bool fullUpdate, NetworkClient clientConnection)
        {
            // NetObject these properties must be declared first
            dataBuffer.SerializeReadWrite(ref _pos, fullUpdate, this);
            dataBuffer.SerializeReadWrite(ref _orn, fullUpdate, this);
            dataBuffer.SerializeReadWrite(ref _vel, fullUpdate, this);

            base.NetSerialize(dataBuffer, fullUpdate, clientConnection);
        }
        /// <summary>
        /// Each field flag is cleared along with the object-wide flag, so the next send only
        /// carries fields set after this call.
        /// </summary>
        public override void ClearObjectUpdatedBit()
        {
            _pos.ClearUpdatedBit();
            _vel.ClearUpdatedBit();
            _orn.ClearUpdatedBit();
            base.ClearObjectUpdatedBit();
        }

        public virtual bool CollisionTest(ref CollisionInput collideInput, out CollisionOutput collideOutput)
        {
            // The box is local, so Position is passed to place it in the world; the hit flag from
            // the output becomes the result.
            Collision.RayAABBCollision(ref collideInput, Position, LocalAABB, this, out collideOutput);
            return collideOutput.CollisionHit;
        }
    }
}
