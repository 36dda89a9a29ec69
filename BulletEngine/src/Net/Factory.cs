/*
 * Builds a registry of factory delegates by reflection: a subclass's constructor scans the
 * assembly holding this class for subclasses of T and binds each one's single public static method
 * whose signature fits D. A delegate's position in the list becomes that type's integer ID, and
 * the two static stores keep the mapping in both directions. Lookups run from ID to delegate and
 * type, or from Type to ID to delegate. The stores are static per closed generic type, so every
 * instance of one Factory<T, D> shares them.
 */
using System;
using System.Collections.Generic;

namespace BulletEngine.Net
{
    public abstract class Factory<T, D>
        where T : class
        where D : class
    {
        #region Constants

        /// <summary>
        /// Starting size handed to both static stores; for the dictionary it is only a capacity
        /// hint, not a limit.
        /// </summary>
        public const int MAX_EXPECTED_TYPES = 256;

        #endregion

        #region Member Objects

        /// <summary>
        /// Indexed by type ID; each entry pairs the registered type with its bound delegate.
        /// </summary>
        private static PartialArray<KeyValuePair<Type, D>> s_FactoryMethods;
        /// <summary>
        /// Reverse index from type to ID, also used to skip types that are already registered.
        /// </summary>
        private static Dictionary<Type, int> s_TypeIDs;
        protected static string s_FactoryMethodName;

        #endregion
        
        #region Constructor

        static Factory()
        {
            // Set up static members
            s_FactoryMethods = new PartialArray<KeyValuePair<Type, D>>(MAX_EXPECTED_TYPES);
            s_TypeIDs = new Dictionary<Type, int>(MAX_EXPECTED_TYPES);
            s_FactoryMethodName = null;
        }
        
        protected Factory(string factoryMethodName)
        {
            // Shared by every instance of this closed generic type; registration below matches by
            // delegate signature, not by this name.
            s_FactoryMethodName = factoryMethodName;

            // Figure out what assembly this object is in
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Only the assembly containing this class is scanned here; other assemblies must be
            // passed to RegisterAssemblyTypes.
            RegisterAssemblyTypes(asm);
        }

        #endregion

        #region Registration

        private static int RegisterTypeFactory(D factoryMethod, Type type)
        {
            int typeId;
            
            lock (s_FactoryMethods)
            {
                s_FactoryMethods.AppendWithResize(new KeyValuePair<Type, D>(type, factoryMethod));
                // IDs follow registration order, so the first type gets 0 and the next gets 1; two
                // processes agree on an ID only if they register the same types in the same order.
                typeId = s_FactoryMethods.Length - 1;
            }

            return typeId;
        }

        public void RegisterAssemblyTypes(System.Reflection.Assembly asm)
        {
            Type[] types = asm.GetTypes();
            foreach (Type type in types)
            {
                // Skips T itself and types already registered, so scanning the same assembly twice
                // adds nothing.
                if (typeof(T).IsAssignableFrom(type) && type != typeof(T) && !s_TypeIDs.ContainsKey(type))
                {
                    bool foundMethod = false;
                    System.Reflection.MethodInfo[] methodInfos = type.GetMethods(
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Static);
                    foreach (System.Reflection.MethodInfo methodInfo in methodInfos)
                    {
                        Delegate factoryMethodDelegate = null;
                        try
                        {
                            // With throwOnBindFailure false, a mismatched signature yields null;
                            // the catch handles mismatches that are reported by exception instead.
                            factoryMethodDelegate = Delegate.CreateDelegate(typeof(D), methodInfo, false);    //throwOnBindFailure is false
                        }
                        catch (ArgumentException)
                        {
                            factoryMethodDelegate = null;     //method signature mismatch
                        }

                        if (factoryMethodDelegate != null)
                        {
                            // A second matching method throws, but by then the first match has
                            // already been registered.
                            if (foundMethod)
                            {
                                throw new InvalidOperationException(string.Format("Type {0} has multiple methods matching factory signature", type.Name));
                            }
                            int typeId = Factory<T, D>.RegisterTypeFactory(factoryMethodDelegate as D, type);
                            s_TypeIDs.Add(type, typeId);
                            foundMethod = true;
                        }
                    }
                }
            }
        }

        #endregion

        #region Public Methods

        protected D GetFactoryMethod(int typeId)
        {
            // Out-of-range IDs return null rather than throwing.
            if (typeId < 0 || typeId >= s_FactoryMethods.Length)
            {
                return null;
            }
            return s_FactoryMethods[typeId].Value;
        }

        protected D GetFactoryMethod(int typeId, out Type t)
        {
            if (typeId < 0 || typeId >= s_FactoryMethods.Length)
            {
                t = null;
                return null;
            }
            KeyValuePair<Type, D> entry = s_FactoryMethods[typeId];

            t = entry.Key;
            return entry.Value;
        }

        protected D GetFactoryMethod(Type type)
        {
            return GetFactoryMethod(GetTypeId(type));
        }

        /// <summary>
        /// Throws KeyNotFoundException for a type that was never registered, and
        /// GetFactoryMethod(Type) passes that on.
        /// </summary>
        public int GetTypeId(Type type)
        {
            return s_TypeIDs[type];
        }

        #endregion
    }
}
