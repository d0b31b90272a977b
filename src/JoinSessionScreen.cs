using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// Lists the game sessions that were found and lets the user join one. The twin of
    /// JoinTournamentScreen for regular sessions.
    /// </summary>
    internal sealed class JoinSessionScreen : MenuScreen
    {
        AvailableNetworkSessionCollection availableSessions;
        /// <summary>
        /// At most 24 sessions are listed, then the Back entry.
        /// </summary>
        private const int MaxSearchResults = 24;
        /// <summary>
        /// Past this number of sessions the grid starts one line higher.
        /// </summary>
        private const int NumEntriesNormal = 22;

        private sealed class JoinSessionMenuEntry : MenuEntry
        {
            private AvailableNetworkSession availableSession;

            public AvailableNetworkSession AvailableSession
            {
                get { return availableSession; }
            }

            public JoinSessionMenuEntry(AvailableNetworkSession availableSession)
                : base(GetMenuItemText(availableSession))
            {
                this.availableSession = availableSession;
            }

            /// <summary>
            /// Host gamertag and gamers / public slots, for example "Alice 2/8".
            /// </summary>
            private static string GetMenuItemText(AvailableNetworkSession session)
            {
                int maxGamers = session.CurrentGamerCount + session.OpenPublicGamerSlots;
                return string.Format("{0} {1}/{2}", session.HostGamertag, session.CurrentGamerCount, maxGamers);
            }

            /// <summary>
            /// Draws the session list entry on a button background, as the tournament list does.
            /// </summary>
            public override void Draw(MenuScreen screen, bool isSelected, GameTime gameTime)
            {
                Color color = isSelected ? GameScreen.SelectedEntryColor : GameScreen.EntryColor;
                color *= screen.TransitionAlpha;

                ScreenManager screenManager = screen.ScreenManager;
                SpriteBatch spriteBatch = screenManager.SpriteBatch;
                SpriteFont font = screenManager.MenuFont;

                Texture2D buttonsTexture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons);
                spriteBatch.Draw(buttonsTexture, position, GameScreen.GamerEntryRct, color, 0, GameScreen.GamerEntryOrigin, new Vector2(1f, 1.4f), SpriteEffects.None, 0);
                Useful.DrawStringToFit(screenManager, text, font, position.X, position.Y, 1f, color, 468f, true);
            }
        }

        public JoinSessionScreen(AvailableNetworkSessionCollection availableSessions) : base(Resources.JoinSession)
        {
            this.availableSessions = availableSessions;
            titleLocationY = 40f;

            // Add a menu entry for each available session.
            foreach (AvailableNetworkSession availableSession in availableSessions)
            {
                var entry = new JoinSessionMenuEntry(availableSession);
                entry.Selected += AvailableSessionMenuEntrySelected;
                MenuEntries.Add(entry);
                if (MenuEntries.Count >= MaxSearchResults) break;
            }

            // Add a menu entry to go back.
            var backEntry = new MenuEntry(Resources.Back);
            backEntry.Selected += BackMenuEntrySelected;
            MenuEntries.Add(backEntry);
        }

        /// <summary>
        /// Cancelling the list disposes the available sessions and exits the screen.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            DisposeAvailableSessions();
            ExitScreen();
        }

        void DisposeAvailableSessions()
        {
            if (availableSessions != null)
            {
                availableSessions.Dispose();
                availableSessions = null;
            }
        }

        /// <summary>
        /// Lays the sessions out in two columns, the Back entry centred below them.
        /// </summary>
        protected override void UpdateMenuEntryLocations()
        {
            // The menu slides in from the left and out to the right.
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            if (ScreenState == ScreenState.TransitionOn)
                transitionOffset *= -256;
            else
                transitionOffset *= 512;

            int numCols = 2;
            int colWidth = Resolution.VirtWidth / numCols;
            int lineSpacing = ScreenManager.MenuFont.LineSpacing;
            Vector2 position = new Vector2(colWidth / 2 + transitionOffset, 150f - lineSpacing / 2);

            int numEntries = menuEntries.Count - 1;     // last entry is "Back"
            if (numEntries > NumEntriesNormal) position.Y -= lineSpacing;

            int col = 0;
            for (int i = 0; i < numEntries; i++)
            {
                menuEntries[i].Position = position;

                if (col + 1 < numCols)
                {
                    col++;
                    position.X += colWidth;
                }
                else
                {
                    col = 0;
                    position.X -= (numCols - 1) * colWidth;
                    position.Y += lineSpacing;
                }
            }

            // Back is centred, clear of a half-full last row.
            position.X = Resolution.VirtWidthOver2 + transitionOffset;
            position.Y += Useful.IsOdd(numEntries) ? 1.5f * lineSpacing : 0.5f * lineSpacing;
            menuEntries[numEntries].Position = position;
        }

        /// <summary>
        /// Joins the selected session; the list stays until the join has succeeded.
        /// </summary>
        private void AvailableSessionMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            var entry = (JoinSessionMenuEntry)sender;
            try
            {
                IAsyncResult asyncResult = NetworkSession.BeginJoin(entry.AvailableSession, null, null);

                NetworkBusyScreen busyScreen = new NetworkBusyScreen(asyncResult);
                busyScreen.OperationCompleted += JoinSessionOperationCompleted;
                ScreenManager.AddScreen(busyScreen, ControllingPlayer);
            }
            catch (Exception exception)
            {
                ScreenManager.AddScreen(new NetworkErrorScreen(exception), ControllingPlayer);
            }
        }

        void JoinSessionOperationCompleted(object sender, OperationCompletedEventArgs e)
        {
            try
            {
                NetworkSession networkSession = NetworkSession.EndJoin(e.AsyncResult);
                DisposeAvailableSessions();

                NetworkSessionComponent.EnterLobby(ScreenManager, networkSession, ControllingPlayer);
            }
            catch (Exception exception)
            {
                ScreenManager.AddScreen(new NetworkErrorScreen(exception), ControllingPlayer);
            }
        }

        /// <summary>
        /// Event handler for when the Back button is selected.
        /// </summary>
        void BackMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            OnCancel(e.PlayerIndex);
        }
    }
}
