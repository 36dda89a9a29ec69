using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BulletEngine.Performance
{
    /// <summary>
    /// Generic object pooling class to help reduce GC.
    /// </summary>
    /// <typeparam name="T">type of object to be stored. Must include a default constructor</typeparam>
    public class Pool<T> where T : class, new()
    {
        /// <summary>
        /// object storage stack
        /// </summary>
        private Stack<T> items;


        private static Pool<T> instance;
        /// <summary>
        /// Lazily creates one shared pool per T; two racing threads may each build a pool, but
        /// CompareExchange keeps only the first and the other is discarded.
        /// </summary>
        public static Pool<T> Instance
        {
            get
            {
                if(instance == null)
                {
                    var temp = new Pool<T>();
                    // use atomic to initialize instance
                    Interlocked.CompareExchange(ref instance, temp, null);
                }
                // Reads the field again so a thread that lost the race returns the winner's pool.
                return instance;
            }
        }

        public Pool() : this(0)
        {
        }

        /// <param name="initialCapacity">the initial capacity of this pool's storage.</param>
        public Pool(int initialCapacity)
        {
            // Computed once per pool so Get can skip the interface check on every call.
            isResetableType = TypeIsResetable();
            items = new Stack<T>(initialCapacity);

            for (int i = 0; i < initialCapacity; i++)
            {
                items.Push(new T());
            }
        }

        /// <summary>
        /// used to skip a virtual method call on IResetable's Reset function
        /// </summary>
        private bool isResetableType;

        /// <summary>
        /// determines if a type implements IResetable via reflection
        /// </summary>
        private static bool TypeIsResetable()
        {
            Type thisType = typeof(T);
            var interfaces = thisType.GetInterfaces();
            foreach(var i in interfaces)
            {
                // Compares by assembly-qualified name, so an IResetable from another assembly with
                // the same name and version also matches.
                bool isResetable = i.AssemblyQualifiedName == typeof(IResetable).AssemblyQualifiedName;
                if (isResetable)
                {
                    // type is resetable
                    return true;
                }
            }
            // type is not resetable
            return false;
        }
        
        /// <summary>
        /// returns an object of type T from the stash.
        /// an object is newly-allocated if the stash is empty
        /// </summary>
        public T Get()
        {
            // Only reused objects are reset; freshly constructed ones are assumed to start in a
            // clean state.
            if(items.Count > 0)
            {
                // return item from stash
                
                T item = items.Pop();

                // Reset the type so it behaves like new
                if(isResetableType)
                {
                    (item as IResetable).Reset();
                }

                return item;
            }

            // need to allocate a new object
            return new T();
        }

        /// <summary>
        /// return an object of type T to this pool
        /// </summary>
        public void Return(T item)
        {
            // Nothing stops the same item being returned twice, in which case two later Get calls
            // hand out the same object.
            items.Push(item);
        }
    }
}
