/*
 * Holds a fixed array of items and the index of the chosen one. Out-of-range selections are
 * ignored, so the index stays where it was, starting at 0.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace BulletEngine.Menu
{
    public class SelectionList<T>
    {
        private readonly T[] Items;
        public int Selection { get; private set; }

        public SelectionList(int initialSelection, T[] items)
        {
            Items = items;
            Selection = 0;
            SetSelectedItem(initialSelection);
        }

        public T GetSelectedItem()
        {
            // Reached for an empty array, where Selection stays 0; in that case it returns
            // default.
            if (Selection >= Items.Length)
            {
                return default(T);
            }

            return Items[Selection];
        }

        public void SetSelectedItem(int index)
        {
            if (index >= 0 && index < Items.Length)
            {
                Selection = index;
            }
        }

        public T this[int index] => Items[index];

        public int Length => Items.Length;
    }
}
