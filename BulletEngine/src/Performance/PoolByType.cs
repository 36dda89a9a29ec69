/*
 * Keeps a separate stack of reusable objects for each runtime type, creating each stack on first
 * use. Get pops a stored instance or constructs a new one.
 */
using System;
using System.Collections.Generic;

namespace BulletEngine.Performance
{
    public class Pool
    {
        private Dictionary<Type, Stack<object>> items;

        public Pool()
        {
            items = new Dictionary<Type, Stack<object>>();
        }

        private Stack<object> GetStack(Type type)
        {
            Stack<object> stack;
            if(!items.TryGetValue(type, out stack))
            {
                stack = new Stack<object>();
                items.Add(type, stack);
            }

            return stack;
        }

        public T Get<T>() where T : class, new()
        {
            var stack = GetStack(typeof(T));

            if(stack.Count > 0)
            {
                return stack.Pop() as T;
            }
            return new T();
        }

        public void Return(object item)
        {
            // Keyed by runtime type, so an instance of a derived class is handed out only by Get
            // for that exact derived type. Items are pushed as they are, without a reset.
            var stack = GetStack(item.GetType());

            stack.Push(item);
        }
    }
}
