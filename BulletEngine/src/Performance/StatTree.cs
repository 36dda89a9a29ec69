/*
 * Holds one row of the performance display with its child rows, taken from and returned to
 * Pool<StatTree>. Draw renders the row as text over a red bar, then renders its children indented,
 * and returns where the next row goes. Merge folds another tree's totals into this one, matches
 * children by name, and keeps a count so that Draw can show averages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BulletEngine.Performance
{
    class StatTree
    {
        /// <summary>
        /// This counts the trees folded into this one, so Draw divides the summed values by
        /// mergeCount + 1.
        /// </summary>
        private int mergeCount;

        public string Name { get; set; }
        public float ValueTime { get; set; }
        public float ValuePct { get; set; }

        public bool DrawTime { get; set; }
        public bool DrawPct { get; set; }

        public List<StatTree> Children { get; private set; }

        public StatTree()
        {
            Children = new List<StatTree>();
        }

        public Vector2 Draw(SpriteBatch spriteBatch, SpriteFont font, Vector2 position, StringBuilderNG strBuilder)
        {
            strBuilder.Clear();
            strBuilder.Append(Name);

            if (mergeCount > 0)
            {
                strBuilder.Append(" (");
                strBuilder.AppendInt(mergeCount+1);
                strBuilder.Append(")");
            }

            // For example, merging trees with times of 3 and 5 gives a ValueTime of 8 and a
            // mergeCount of 1, so the row reads "(2)" and 4.00ms.
            var valueTime = mergeCount > 0 ? ValueTime / (mergeCount + 1) : ValueTime;
            var valuePct = mergeCount > 0 ? ValuePct / (mergeCount + 1) : ValuePct;

            if (DrawTime)
            {
                strBuilder.Append(" - ");
                strBuilder.AppendFloat(valueTime, 2);
                strBuilder.Append("ms");
            }

            if (DrawPct)
            {
                strBuilder.Append(" - ");
                strBuilder.AppendFloat(valuePct, 1);
                strBuilder.Append("%");
            }

            // The cast applies before the doubling, so 37.8% gives a bar 37 * 2 = 74 pixels wide.
            var barArea = new Rectangle { X = (int)position.X, Y = (int)position.Y, Width = (int)valuePct * 2, Height = font.LineSpacing };

            spriteBatch.Draw(GameShellBase.TheGameShell.whiteTex, barArea, Color.Red);

            // The black copy, offset by one pixel, acts as a drop shadow behind the white text.
            spriteBatch.DrawString(font, strBuilder.StringBuilderValue, position + Vector2.One, Color.Black);
            spriteBatch.DrawString(font, strBuilder.StringBuilderValue, position, Color.White);

            position.Y += font.LineSpacing;

            for (int i=0;i < Children.Count;i++)
                position.Y = Children[i].Draw(spriteBatch, font, position + new Vector2(10, 0), strBuilder).Y;

            return position;
        }

        public void Merge(StatTree tree)
        {
            // Merging a tree into itself would double its values and then return it to the pool
            // while it is still in use.
            if (this == tree) throw new Exception("wtf");
            
            ValueTime += tree.ValueTime;
            ValuePct += tree.ValuePct;

            for (int i = 0; i < tree.Children.Count; i++)
                MergeChild(tree.Children[i]);

            // The merged tree may itself already hold merged entries, so its count is carried over.
            mergeCount += tree.mergeCount + 1;

            // Only the merged node returns to the pool, because each of its children has either
            // been adopted here or already recycled by its own merge.
            tree.Recycle(false);
        }

        private void MergeChild(StatTree tree)
        {
            for (int i=0;i < Children.Count;i++)
                if (Children[i].Name == tree.Name)
                {
                    Children[i].Merge(tree);
                    return;
                }

            // A child with no matching name is moved over whole, keeping its subtree and its own
            // merge count.
            Children.Add(tree);
        }

        public void Recycle()
        {
            Recycle(true);
        }

        /// <summary>
        /// Name and the values are not reset here, only the children and the merge count.
        /// </summary>
        private void Recycle(bool recycleChildren)
        {
            if (recycleChildren)
                for (int i = 0; i < Children.Count; i++)
                    Children[i].Recycle(true);

            Children.Clear();
            mergeCount = 0;

            Pool<StatTree>.Instance.Return(this);
        }
    }
}
