/*
 * Builds a menu screen from a SelectionList: one entry per list item, then a final "<Cancel>"
 * entry. Item text comes from the caller's description function. Choosing an item passes its list
 * index to the selection callback and then closes the screen. Each time the screen is added,
 * RefreshEntries rereads the text and locked state from the list, so changes made since
 * construction are shown. Before the menu is drawn, Draw hands the highlighted item to an optional
 * callback.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace BulletEngine.Menu
{
    /// <summary>
    /// Uses plain MenuEntry as the entry type and forwards every argument to the two-parameter form
    /// unchanged.
    /// </summary>
    public class ListSelectScreen<T> : ListSelectScreen<T, MenuEntry>
    {
        public ListSelectScreen(String menuTitle, SelectionList<T> itemList,  // must be a live list as data may reorder items during user selection
                                GetStringDescription stringFunc,
                                IsItemLocked itemLockFunc,
                                OnItemSelected itemSelectFunc,
                                DrawHighlightedItem itemHighlightDrawFunc,
                                OnItemDraw itemDrawFunc)
            : base(menuTitle, itemList, stringFunc, itemLockFunc, itemSelectFunc, itemHighlightDrawFunc, itemDrawFunc)
        { }
    }

    /// <summary>
    /// The new() constraint lets the constructor create entries of the caller's entry type.
    /// </summary>
    public class ListSelectScreen<T, TMenuEntry> : MenuScreen
        where TMenuEntry : MenuEntry, new()
    {
        private SelectionList<T> m_ItemList;
        
        private GetStringDescription m_StringFunc;
        private OnItemSelected m_ItemSelectFunc;
        private DrawHighlightedItem m_ItemHighlightDrawFunc;
        private IsItemLocked m_ItemLockFunc;

        // Pass null if not interested
        public delegate String GetStringDescription(T t);
        public delegate void OnItemSelected(Int32 listIndex, MenuScreen screen);
        public delegate void DrawHighlightedItem(T t, Int32 listIndex, MenuScreen screen, GraphicsDevice device);       
        public delegate Boolean IsItemLocked(T t);
        /// <summary>
        /// The position and alpha are passed by ref, so the callback can change where and how
        /// visibly its entry is drawn.
        /// </summary>
        public delegate void OnItemDraw(T t, ref Vector2 pos, ref Single alpha, Vector2 textSize, ListSelectScreen<T, TMenuEntry> screen);

        public ListSelectScreen(String menuTitle, SelectionList<T> itemList,  // must be a live list as data may reorder items during user selection
                                GetStringDescription stringFunc,
                                IsItemLocked itemLockFunc,
                                OnItemSelected itemSelectFunc,
                                DrawHighlightedItem itemHighlightDrawFunc,
                                OnItemDraw itemDrawFunc)
            : base(menuTitle)
        {
            m_StringFunc = stringFunc;
            m_ItemSelectFunc = itemSelectFunc;
            m_ItemHighlightDrawFunc = itemHighlightDrawFunc;
            m_ItemList = itemList;
            m_ItemLockFunc = itemLockFunc;

            // Entries are created only here, so index i of MenuEntries matches index i of the list
            // for as long as the list length stays the same.
            for (Int32 i = 0; i < m_ItemList.Length; i++)
            {
                MenuEntry.DrawEventHandler drawEvent = null;

                // A for-loop variable is shared across iterations. Each closure below therefore
                // captures its own copy, or every handler would see the final value of i.
                Int32 x = i;
                String itemString = m_StringFunc(m_ItemList[x]);
                TMenuEntry item = new TMenuEntry() { Text = itemString };
                if (itemDrawFunc != null)
                {
                    if (drawEvent == null)
                        drawEvent = delegate(MenuEntry entry, ref Vector2 pos, ref Single alpha, Vector2 size)
                        {
                           // The item is read from the list at draw time, not at construction, so
                           // the callback gets whatever item currently sits at that position.
                           itemDrawFunc(m_ItemList[x], ref pos, ref alpha, size, this);
                        };
                    item.OnDraw = drawEvent;
                }
                item.Selected += delegate(Object sender, PlayerIndexEventArgs e)
                {
                    // The callback receives the list index, not the item. The screen then starts
                    // its exit, after any transition.
                    m_ItemSelectFunc(x, this);
                    this.ExitScreen();
                };
                
                MenuEntries.Add(item);
            }

            // The cancel entry sits at index m_ItemList.Length, one past the last item. Choosing
            // it goes through MenuScreen's cancel path, which exits the screen.
            MenuEntry cancelMenuItem = new MenuEntry("<Cancel>");
            cancelMenuItem.Selected += OnCancel;
            MenuEntries.Add(cancelMenuItem);

            // The SelectedEntry setter throws if the list's selection is at or beyond the entry
            // count, which is the item count plus one.
            SelectedEntry = m_ItemList.Selection;
        }

        public override void Draw(DualGameTime gameTime)
        {
            // The bounds check skips the callback when nothing is selected (-1) or when the cancel
            // entry, at index Length, is highlighted.
            if (m_ItemHighlightDrawFunc != null && SelectedEntry >= 0 && SelectedEntry < m_ItemList.Length)
            {
                m_ItemHighlightDrawFunc(m_ItemList[SelectedEntry], SelectedEntry, this, ScreenManager.Game.GraphicsDevice);
            }
            base.Draw(gameTime);
        }

        public override void OnAddScreen()
        {
            // Runs before the base call, so the entries are current before the screen's own add
            // handling.
            RefreshEntries();
            base.OnAddScreen();
        }

        protected void RefreshEntries()
        {
            for (Int32 i = 0; i < m_ItemList.Length; i++)
            {
                String itemString = m_StringFunc(m_ItemList[i]);
                // The cast is valid only for item entries. The loop stops before the cancel entry,
                // which is a plain MenuEntry.
                TMenuEntry item = (TMenuEntry)MenuEntries[i];
                item.Text = itemString;

                // With no lock function, each entry keeps whatever Locked value it already has.
                if (m_ItemLockFunc != null)
                {
                    item.Locked = m_ItemLockFunc(m_ItemList[i]);
                }
            }
            // The selection is read again, so a list reordered in the meantime reopens on its
            // current choice.
            SelectedEntry = m_ItemList.Selection;
        }
    }

}
