using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;


namespace BulletEngine
{
    /// <summary>
    /// Anything that exists in the game (and doesn't belong to another object)
    /// </summary>
    public abstract class GameObjectBase
    {
        /// <summary>
        /// Every object holds the game it was built for; Initialize reads its GraphicsDevice, so it
        /// must be ready before Initialize runs.
        /// </summary>
        public readonly GameBase Game;
        private GameObjectBase m_ParentObject;      // stored for validation purposes only, parents don't know about their children (until destroyed)

        /// <summary>
        /// Set by Initialize and never cleared, so a removed and re-added component does not load
        /// its content again.
        /// </summary>
        private bool m_IsInitialized;
        public bool IsInitialized { get { return m_IsInitialized; } }

        /// <summary>
        /// True only while this object's Update walks m_Components; AddComponent checks it to queue
        /// additions instead of changing the list mid-loop.
        /// </summary>
        private bool m_InUpdate = false;
        public bool Enabled = true;     // if false, objects and child components will NOT be updated or drawn
        public bool Visible = true;     // if false, objects and child components will be updated, but not drawn

        private List<GameObjectBase> m_Components = new List<GameObjectBase>();     // components of this object. Updated and drawn before...
        private List<GameObjectBase> m_AdditionList = new List<GameObjectBase>(1);  // ...these components are added/removed, after iteration of m_Components List
        private List<GameObjectBase> m_RemovalList = new List<GameObjectBase>(1);   // ...these components are added/removed, after iteration of m_Components List


        public GameObjectBase(GameBase game)
        {
            this.Game = game;
        }

        /// <summary>
        /// Initializes this object, passes Init() to it's children
        /// </summary>
        public virtual void Initialize()
        {
            // Content loads before the flag is set and before the children, so a child's
            // Initialize runs after its parent's content exists.
            LoadContent(Game.GraphicsDevice);
            m_IsInitialized = true;

            // Init child components
            foreach (GameObjectBase comp in m_Components)
                if (!comp.m_IsInitialized)
                    comp.Initialize();
        }

        /// <summary>
        /// Loads any content that's required for this object (can have textures/fonts/models/etc)
        /// </summary>
        protected virtual void LoadContent(GraphicsDevice graphicsDevice) { }

        /// <summary>
        /// Destroys any content that's loaded (textures/models/etc)
        /// </summary>
        protected virtual void UnloadContent() { }


        /// <summary>
        /// Updates this object, then all child components
        /// </summary>
        public virtual void Update(DualGameTime gameTime)
        {
            // From here until the end of Update, components added to this object go to
            // m_AdditionList, not m_Components.
            m_InUpdate = true;

            // Add any objects that await addition
            if (m_AdditionList.Count > 0)
            {
                // Queued components join at the start of the next Update, so one added during an
                // update is first updated a frame later.
                foreach (GameObjectBase comp in m_AdditionList)
                    m_Components.Add(comp);
                m_AdditionList.Clear();
            }

            // Remove any objects that await removal
            FinalRemoveObjects();

            // Update child components
            foreach (GameObjectBase comp in m_Components)
            {
                // This catches children added before the parent was initialized, or added while
                // they were queued.
                if (!comp.m_IsInitialized)    // if the child component wasn't initialized, do it now!
                    comp.Initialize();

                if (comp.Enabled)
                    comp.Update(gameTime);
            }

            // Remove any objects that ask for removal during update
            FinalRemoveObjects();
            m_InUpdate = false;
        }


        /// <summary>
        /// Draws this object, then all child components
        /// </summary>
        public virtual void Draw(DualGameTime gameTime, GraphicsDevice graphicsDevice)
        {
            // Draw child components
            foreach (GameObjectBase comp in m_Components)
            {
                // Draw can reach a child that Update has not touched yet; it is initialized and
                // updated once here so it is never drawn with no content or state.
                if (!comp.m_IsInitialized)    // if the child component wasn't initialized, do it now!
                {
                    comp.Initialize();
                    if (comp.Enabled)
                        comp.Update(gameTime);
                }

                if (comp.Enabled && comp.Visible)
                    comp.Draw(gameTime, graphicsDevice);
            }
        }

        /// <summary>
        /// Removes this object from the game
        /// </summary>
        public virtual void RemoveFromGame()
        {
            // Remove all child objects
            foreach (GameObjectBase comp in m_Components)
            {
                // Children are torn down depth first, then queued; RemoveComponent only queues, so
                // the foreach over m_Components stays valid.
                comp.RemoveFromGame();
                RemoveComponent(comp);
            }

            // Clears the queue filled just above, so m_Components is empty when this returns.
            FinalRemoveObjects();   // removes any children that just got 'queued' for deletion

            UnloadContent();
        }



        #region Protected Functions


        /// <summary>
        /// Adds a child component to this object
        /// </summary>
        protected void AddComponent(GameObjectBase comp)
        {
            // A component has at most one parent; adding it twice, to this or another object,
            // throws.
            if (comp.m_ParentObject != null)
                throw new ArgumentException("Cannot add a component that already has a parent");

            comp.m_ParentObject = this;
            // Changing m_Components while Update walks it would throw an InvalidOperationException
            // from the enumerator.
            if (m_InUpdate)
                m_AdditionList.Add(comp);       // too dangerous to add in update, so "queue" it up
            else
                m_Components.Add(comp);

            // Late additions to a live object are initialized at once; before the parent is
            // initialized, the parent's own Initialize does it.
            if (m_IsInitialized && !comp.m_IsInitialized)       // if this game object is already initialized, but the component isn't, call it's Init()
                comp.Initialize();
        }

        /// <summary>
        /// Removes a child component from this object
        /// </summary>
        protected void RemoveComponent(GameObjectBase comp)
        {
            // The parent link is cleared at once, so a second RemoveComponent of the same
            // component throws even though it is still in the list.
            if (comp.m_ParentObject != this)
                throw new ArgumentException("Cannot remove a component that we don't own");

            comp.m_ParentObject = null;
            // Removal always waits for FinalRemoveObjects, so the component stays in m_Components
            // and may still be drawn until then.
            m_RemovalList.Add(comp);     // too dangerous to remove in update, so "queue" it up
        }

        /// <summary>
        /// This returns the live list, not a copy; a caller that changes it skips the add/remove
        /// queues.
        /// </summary>
        protected List<GameObjectBase> GetComponents()
        {
            return m_Components;
        }

        #endregion


        /// <summary>
        /// Does the final removal of game objects, called at safe times. This is only called when it is safe
        /// to make changes to m_Components array.
        /// </summary>
        private void FinalRemoveObjects()
        {
            // Only call this when nothing is walking m_Components: before or after the child loop
            // in Update, or at the end of RemoveFromGame.
            if (m_RemovalList.Count > 0)
            {
                foreach (GameObjectBase comp in m_RemovalList)
                    m_Components.Remove(comp);
                m_RemovalList.Clear();
            }
        }
    }
}
