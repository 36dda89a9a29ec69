/*
 * Adds replicated alive and health fields to a network object and hides dead objects from
 * collision tests. Both fields are serialized before the base fields, so writer and reader depend
 * on that order, and dropping health to zero marks a living object dead.
 */
using Microsoft.Xna.Framework;

namespace BulletEngine.Net
{
    /// <summary>
    /// Provides Network object with semi-physics support, collision as well as an alive / dead field and health
    /// </summary>
    public abstract class NetLivingObject : NetworkWorldOwnedObject
    {
        NetworkObject.DeltaField<bool> m_IsAlive;
        NetworkObject.DeltaField<byte> m_Health;

        public bool       IsAlive { get { return m_IsAlive.Data; } }
        public byte       Health { get { return m_Health.Data; } }
        
        public NetLivingObject(GameBase game, int remoteId, byte ownerId, NetworkClient localClient, string iconTextureName)
            : base (game, remoteId, ownerId, localClient, iconTextureName)
        {
            // New objects start dead with zero health.
            m_IsAlive.SetData(false, this);
            m_Health.SetData(0x0, this);
        }

        public override void NetSerialize(NetPacket dataBuffer, bool fullUpdate, NetworkClient clientConnection)
        {
            dataBuffer.SerializeReadWrite(ref m_IsAlive, fullUpdate, this);
            dataBuffer.SerializeReadWrite(ref m_Health, fullUpdate, this);
            base.NetSerialize(dataBuffer, fullUpdate, clientConnection);
        }

        public override void ClearObjectUpdatedBit()
        {
            m_IsAlive.ClearUpdatedBit();
            m_Health.ClearUpdatedBit();
            base.ClearObjectUpdatedBit();
        }

        public override bool CollisionTest(ref CollisionInput collideInput, out CollisionOutput collideOutput)
        {
            // Only living objects take part in collision; dead ones report a miss with the input's
            // defaults.
            if (IsAlive == true)
                return base.CollisionTest(ref collideInput, out collideOutput);

            collideOutput = new CollisionOutput(ref collideInput);
            return false;
        }

        // Health and killing functions
        public void SetHealth(byte healthVal)
        {
            m_Health.SetData(healthVal, this);
            // Reaching zero kills the object, but a nonzero health never revives it; that needs
            // SetAlive.
            if (healthVal == 0 && IsAlive == true)
                SetAlive(false);
        }

        protected void SetAlive(bool alive)
        {
            m_IsAlive.ForceSetData(alive, this);
        }

        // Filters
        static public bool CollisionFilterNetLivingObject(ICollideable collideObj)
        {
            // Filter with the ObjectCallback signature that accepts only NetLivingObject
            // instances, including subclasses.
            return collideObj as NetLivingObject != null;
        }
    }
}
