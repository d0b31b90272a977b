using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Domino
{
    /// <summary>
    /// A screen holding a list of menu entries and a title. Up and down (keys, pad, stick) move
    /// the selection, which wraps; the mouse selects the entry it moves over. Enter, Space, A or
    /// a left click on an entry chooses it; Escape, B or Back cancels the menu.
    /// </summary>
    public abstract class MenuScreen : GameScreen
    {
        #region Fields

        protected List<MenuEntry> menuEntries = new List<MenuEntry>();
        protected int selectedEntry = 0;
        protected string menuTitle;

        #endregion

        #region Properties

        protected IList<MenuEntry> MenuEntries
        {
            get { return menuEntries; }
        }

        /// <summary>
        /// Centre of the first entry once the screen is fully on; the others go below it.
        /// </summary>
        protected virtual Vector2 EntriesStartPos
        {
            get { return new Vector2(Resolution.VirtWidthOver2, 150f); }
        }

        #endregion

        #region Initialization

        protected MenuScreen(string menuTitle)
        {
            this.menuTitle = menuTitle;

            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }

        #endregion

        #region Handle Input

        public override void HandleInput(InputState input)
        {
            if (menuEntries.Count == 0)
                return;

            // Keys and pads move the selection, wrapping at both ends.
            if (input.IsMenuUp(ControllingPlayer))
                SelectEntry(selectedEntry == 0 ? menuEntries.Count - 1 : selectedEntry - 1);

            if (input.IsMenuDown(ControllingPlayer))
                SelectEntry(selectedEntry == menuEntries.Count - 1 ? 0 : selectedEntry + 1);

            // The mouse selects the entry it moves over, and a click chooses that entry. A mouse
            // that stays still leaves the keyboard's selection alone.
            bool changed;
            bool clicked = input.IsLeftMouseButtonPress(out changed) && changed;
            if (clicked || input.CurrentMouseState.Position != input.LastMouseState.Position)
            {
                int entryUnderMouse = GetEntryAt(input.MousePosScreenSpace);
                if (entryUnderMouse >= 0)
                {
                    SelectEntry(entryUnderMouse);
                    if (clicked)
                    {
                        OnSelectEntry(selectedEntry, ControllingPlayer ?? PlayerIndex.One);
                        return;
                    }
                }
            }

            PlayerIndex playerIndex;

            if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
                OnSelectEntry(selectedEntry, playerIndex);
            else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
                OnCancel(playerIndex);
            else
                menuEntries[selectedEntry].ReceiveInput(input, ControllingPlayer);
        }

        /// <summary>
        /// The index of the entry whose button holds the point, or -1.
        /// </summary>
        int GetEntryAt(Vector2 point)
        {
            for (int i = 0; i < menuEntries.Count; i++)
            {
                MenuEntry entry = menuEntries[i];
                float halfWidth = entry.GetWidth(this) / 2f;
                float halfHeight = entry.GetHeight(this) / 2f;

                if (Math.Abs(point.X - entry.Position.X) <= halfWidth &&
                    Math.Abs(point.Y - entry.Position.Y) <= halfHeight)
                    return i;
            }
            return -1;
        }

        void SelectEntry(int entryIndex)
        {
            if (entryIndex == selectedEntry)
                return;

            selectedEntry = entryIndex;
            SoundEngine.PlaySFX(AssetsLibrary.SFX.ButtonHighlight);
        }

        /// <summary>
        /// Chooses an entry: raises its Selected event.
        /// </summary>
        protected virtual void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            SoundEngine.PlaySFX(AssetsLibrary.SFX.ButtonPress);
            menuEntries[entryIndex].OnSelectEntry(playerIndex);
        }

        /// <summary>
        /// Called when the user cancels the menu; by default the screen exits.
        /// </summary>
        protected virtual void OnCancel(PlayerIndex playerIndex)
        {
            ExitScreen();
        }

        /// <summary>
        /// OnCancel as an event handler, for an entry such as "Back".
        /// </summary>
        protected void OnCancel(object sender, PlayerIndexEventArgs e)
        {
            OnCancel(e.PlayerIndex);
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Places the entries in a column from EntriesStartPos. While the screen comes on they
        /// slide in from the left, and while it goes off they slide out to the right.
        /// </summary>
        protected virtual void UpdateMenuEntryLocations()
        {
            // Squaring the position slows the slide down as it nears the end.
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            Vector2 position = EntriesStartPos;

            if (ScreenState == ScreenState.TransitionOn)
                position.X -= transitionOffset * 256;
            else
                position.X += transitionOffset * 512;

            foreach (MenuEntry entry in menuEntries)
            {
                entry.Position = position;
                position.Y += entry.GetHeight(this);
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            for (int i = 0; i < menuEntries.Count; i++)
                menuEntries[i].Update(this, IsActive && i == selectedEntry, gameTime);
        }

        /// <summary>
        /// Draws the entries and the title above them (no background).
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            UpdateMenuEntryLocations();

            IGraphicsAccess graphics = ScreenManager;

            Useful.BeginSpriteDraw(graphics);

            for (int i = 0; i < menuEntries.Count; i++)
                menuEntries[i].Draw(this, IsActive && i == selectedEntry, gameTime);

            // The title slides up while the screen transitions.
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);
            Useful.DrawStringCentered(graphics, menuTitle, graphics.MenuFont, Resolution.VirtWidthOver2,
                titleLocationY - transitionOffset * 100, TitleScale, TitleColor * TransitionAlpha);

            Useful.EndSpriteDraw(graphics);
        }

        #endregion
    }
}
