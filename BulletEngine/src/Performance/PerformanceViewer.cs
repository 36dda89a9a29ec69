/*
 * Draws an on-screen performance readout: a mode button at the top left with a list of stat trees
 * beneath it, rebuilt on every Update from the performance trackers. ByTracker mode gives one flat
 * row per tracker with its average time. The other modes give one tree per thread group, whose
 * children mirror the tracker-instance hierarchy. Two of those modes merge the trees, either all
 * into one or only those sharing a name. Trees are taken from a shared pool and recycled before
 * each rebuild, so Draw only reads what the latest Update built.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace BulletEngine.Performance
{
    public class PerformanceViewer : DrawableGameComponent
    {
        private Button switchModeButton;
        private StringBuilderNG strBuilder;
        private SpriteBatch spriteBatch;

        private SpriteFont font;
        private PerformanceViewerMode mode;

        private List<StatTree> trees;

        /// <summary>
        /// These names are built once for thread groups without a name, so the per-frame rebuild
        /// does not build new strings.
        /// </summary>
        private static readonly string[] unnamedNames;
        static PerformanceViewer()
        {
            unnamedNames = new string[100];
            for (int i = 0; i < unnamedNames.Length; i++)
                unnamedNames[i] = "Unnamed" + i;
        }

        public PerformanceViewerMode Mode
        {
            get { return mode; }
            set { mode = value; UpdateButton(); }
        }

        public PerformanceViewer(Game game)
            : base(game)
        {
            strBuilder = new StringBuilderNG(1024);
            spriteBatch = new SpriteBatch(game.GraphicsDevice);

            font = game.Content.Load<SpriteFont>("PerformanceFont");

            trees = new List<StatTree>();
            switchModeButton = new Button(font);
        }

        public override void Initialize()
        {
            TrackerInstance.UpdateFrequency = TimeSpan.FromSeconds(0.5);

            switchModeButton.Clicked = () =>
            {
                // Clicking steps to the next of the four modes and wraps, so index 3 becomes 0.
                var index = (int)Mode;
                index = (index + 1) % 4;
                Mode = (PerformanceViewerMode)index;

                UpdateButton();
            };

            // Setting the property rather than the field also labels and sizes the button before
            // the first Draw.
            Mode = PerformanceViewerMode.ByThread;

            base.Initialize();
        }

        private void UpdateButton()
        {
            switchModeButton.Text = ("Mode: " + EngineStrings.GetLocalString(Mode));

            var measure = font.MeasureString(switchModeButton.Text);

            // The clickable area is exactly the measured text box, placed at (45, 45).
            switchModeButton.Area = new Rectangle(45, 45, (int)measure.X, (int)measure.Y);
        }

        public override void Update(GameTime gameTime)
        {
            // The tracker data is updated before the trees are rebuilt, so the rows shown reflect
            // this frame's update.
            PerformanceTracker.Update();
            switchModeButton.Update();
            
            CreateTrees();

            base.Update(gameTime);
        }

        private void CreateTrees()
        {
            // Recycle the old trees
            for (int i=0;i < trees.Count;i++) trees[i].Recycle();
            // Each tree and all its children go back to the pool before the list is emptied.
            trees.Clear();

            // Every mode other than ByTracker starts from the per-thread trees.
            if (Mode == PerformanceViewerMode.ByTracker)
                CreateTrackerTree();
            else
                CreateThreadTree();

            if (trees.Count == 0)
                return;

            if (Mode == PerformanceViewerMode.ByThreadMergeAll)
            {
                // Trees are folded from the back into their predecessors. With three trees, 2 goes
                // into 1, then 1 into 0, leaving one tree that Draw labels "(3)".
                for (int i = trees.Count - 1; i >= 1; i--)
                {
                    trees[i - 1].Merge(trees[i]);
                    trees.RemoveAt(i);
                }

                trees[0].Name = "All Threads";
            }

            if (Mode == PerformanceViewerMode.ByThreadMergeNames)
            {
                // The loop rereads Count on each pass, because MergeByName removes the trees it
                // folds in.
                for (int i=0;i < trees.Count;i++)
                    MergeByName(i);
            }
        }

        private void MergeByName(int index)
        {
            var tree = trees[index];
            // Scanning backward keeps RemoveAt from shifting indices that are still to be checked.
            for (int i = trees.Count - 1; i > index; i--)
                if (trees[i].Name == tree.Name)
                {
                    tree.Merge(trees[i]);
                    trees.RemoveAt(i);
                }
        }

        private void CreateTrackerTree()
        {
            var pool = Pool<StatTree>.Instance;

            // The tracker collection is locked while it is enumerated, matching other code that
            // locks the same object.
            lock (PerformanceTracker.Trackers)
            {
                foreach (var tracker in PerformanceTracker.Trackers)
                {
                    var tree = pool.Get();

                    tree.Name = tracker.Name;
                    tree.ValueTime = (float)tracker.AverageDuration.TotalMilliseconds;
                    tree.DrawTime = true;
                    tree.DrawPct = false;

                    trees.Add(tree);
                }
            }
        }

        private void CreateThreadTree()
        {
            var unnamedId = 0;

            var pool = Pool<StatTree>.Instance;

            foreach (var kv in TrackerInstance.ThreadGroups)
            {
                var tree = pool.Get();

                // Groups with no name take the next prebuilt name, numbered from 0 in each
                // rebuild.
                tree.Name = kv.Key.Name ?? unnamedNames[unnamedId++];
                // A thread's root row shows only its name, and its children carry the values.
                tree.ValueTime = 0;
                tree.ValuePct = 0;
                tree.DrawTime = false;
                tree.DrawPct = false;

                AddTreeChildren(tree, kv.Value.Roots);

                trees.Add(tree);
            }
        }

        /// <summary>
        /// Each tracker instance becomes a child row holding its thread usage and time, and its own
        /// children are added recursively below it.
        /// </summary>
        private void AddTreeChildren(StatTree parent, List<TrackerInstance> list)
        {
            var pool = Pool<StatTree>.Instance;

            for (int i = 0; i < list.Count; i++)
            {
                var child = list[i];

                var tree = pool.Get();

                tree.Name = child.Tracker.Name;
                tree.ValuePct = child.ThreadUsage;
                tree.ValueTime = child.ThreadTime;
                tree.DrawTime = true;
                tree.DrawPct = true;

                parent.Children.Add(tree);

                AddTreeChildren(tree, child.Children);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            spriteBatch.Begin();

            switchModeButton.Draw(spriteBatch);

            // The trees stack below the button, and each Draw returns the position just under its
            // last row.
            var position = new Vector2(switchModeButton.Area.Left, switchModeButton.Area.Bottom);

            for (int i = 0; i < trees.Count; i++)
                position = trees[i].Draw(spriteBatch, font, position, strBuilder);

            spriteBatch.End();
            
            base.Draw(gameTime);
        }
    }
}
