/*
 * Keeps live network objects in two indexes: one by network ID, and one bucketed by object type ID
 * and then by network ID. AddObject and RemoveObjectById update both indexes together. Enumeration
 * can cover every object or only one type's bucket.
 */
using System.Collections.Generic;

namespace BulletEngine.Net
{
    public sealed class NetworkObjectMap : IEnumerable<KeyValuePair<int, NetworkObject>>
    {
        #region Member Vars

        private NetworkClient m_OwnerClient;

        private Dictionary<int, NetworkObject> m_ObjectMap;
        /// <summary>
        /// Maps each type ID to its bucket; GetTypeDictionary creates buckets on demand.
        /// </summary>
        private Dictionary<int, Dictionary<int, NetworkObject>> m_ObjectTypeMap;

        #endregion

        #region Constructors

        public NetworkObjectMap(NetworkClient ownerClient)
        {
            m_OwnerClient = ownerClient;

            m_ObjectMap = new Dictionary<int, NetworkObject>(1024);
            m_ObjectTypeMap = new Dictionary<int, Dictionary<int, NetworkObject>>(256);
        }

        #endregion

        #region Public Methods

        public NetworkObject GetObject(int netId)
        {
            // Throws KeyNotFoundException for an unknown ID; call HasObject first when the ID may
            // be absent.
            return m_ObjectMap[netId];
        }

        public void AddObject(NetworkObject newObj)
        {
            // A duplicate network ID throws here, before the type bucket is touched.
            m_ObjectMap.Add(newObj.NetworkId, newObj);
            Dictionary<int, NetworkObject> typeDict = GetTypeDictionary(newObj.NetObjTypeId);
            typeDict.Add(newObj.NetworkId, newObj);
        }

        public void RemoveObject(NetworkObject oldObj)
        {
            RemoveObjectById(oldObj.NetworkId);
        }

        public void RemoveObjectById(int netId)
        {
            // Unknown IDs are ignored.
            if (m_ObjectMap.ContainsKey(netId))
            {
                NetworkObject obj = m_ObjectMap[netId];
                m_ObjectMap.Remove(netId);
                // The bucket is found from the stored object's NetObjTypeId, so that value must
                // not change while the object is in the map.
                Dictionary<int, NetworkObject> typeDict = GetTypeDictionary(obj.NetObjTypeId);
                typeDict.Remove(netId);
            }
        }

        public bool HasObject(int netId)
        {
            return m_ObjectMap.ContainsKey(netId);
        }

        /// <summary>
        /// Returns the struct enumerator so a foreach over this class avoids boxing; adding or
        /// removing objects during enumeration invalidates it.
        /// </summary>
        public Dictionary<int, NetworkObject>.Enumerator GetEnumerator()
        {
            return m_ObjectMap.GetEnumerator();
        }

        #region IEnumerable<NetworkObject> Members

        IEnumerator<KeyValuePair<int, NetworkObject>> IEnumerable<KeyValuePair<int, NetworkObject>>.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        public Dictionary<int, NetworkObject>.Enumerator GetEnumeratorForTypeId(int typeId)
        {
            // A type with no objects yet gets an empty bucket created, so this call yields nothing
            // rather than throwing.
            Dictionary<int, NetworkObject> typeDict = GetTypeDictionary(typeId);
            return typeDict.GetEnumerator();
        }

        public void ClearAllObjects()
        {
            m_ObjectMap.Clear();
            // Each bucket is emptied before the outer map is cleared.
            foreach (KeyValuePair<int, Dictionary<int, NetworkObject>> typePair in m_ObjectTypeMap)
            {
                typePair.Value.Clear();
            }
            m_ObjectTypeMap.Clear();
        }

        #endregion

        #region Internal Methods
        
        private Dictionary<int, NetworkObject> GetTypeDictionary(int typeId)
        {
            Dictionary<int, NetworkObject> typeDict;
            if (!m_ObjectTypeMap.TryGetValue(typeId, out typeDict))
            {
                typeDict = new Dictionary<int, NetworkObject>(256);
                m_ObjectTypeMap.Add(typeId, typeDict);
            }

            return typeDict;
        }

        #endregion
    }
}
