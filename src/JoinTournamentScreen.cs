#region File Description
//-----------------------------------------------------------------------------
// JoinTournamentScreen.cs
//-----------------------------------------------------------------------------
#endregion

#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Net;
#endregion

namespace Domino
{
    /// <summary>
    /// Network lobby screen asks the user to choose a tournament to join.
    /// </summary>
    internal sealed class JoinTournamentScreen : MenuScreen
    {
        NetworkSessionType sessionType;
        AvailableNetworkSessionCollection availableTournaments;
        /// <summary>
        /// The count includes every entry added while the loop runs, so at most 24 tournaments are
        /// listed before the Back entry is added. That gives 25 entries in all.
        /// </summary>
        private const int MaxSearchResults = 24;
        /// <summary>
        /// Once the list grows past this number of tournaments, the grid starts one line higher so
        /// that everything stays on screen.
        /// </summary>
        private const int NumEntriesNormal = 22;

        private sealed class JoinTournamentMenuEntry : MenuEntry
        {
            private AvailableNetworkSession tournamentSession;
            
            public AvailableNetworkSession TournamentSession
            {
                get { return tournamentSession; }
            }

            public JoinTournamentMenuEntry(AvailableNetworkSession tournamentSession)
                : base(GetMenuItemText(tournamentSession))
            {
                this.tournamentSession = tournamentSession;
            }

            private static string GetMenuItemText(AvailableNetworkSession session)
            {
                NetworkSessionProperties sessionProperties = session.SessionProperties;
                // The capacity shown counts only public slots, so a tournament with two gamers and
                // four open public slots shows as 2/6. Private slots are left out.
                int maxGamers = session.CurrentGamerCount + session.OpenPublicGamerSlots;
                int? tournamentType = sessionProperties[(int)SessionProp.TournamentType];
                string tournamentTypeText = "";
                // Tournaments that do not set this property show an empty type field, and the line
                // then ends with a trailing space.
                if (tournamentType != null) tournamentTypeText = ((SessionTournamentType)tournamentType).ToString();

                return string.Format("{0} {1}/{2} {3}",
                    session.HostGamertag, session.CurrentGamerCount, maxGamers, tournamentTypeText);
            }
            
            /// <summary>
            /// Draws the tournament list entry.
            /// </summary>
            public override void Draw(MenuScreen screen, bool isSelected,
                                      GameTime gameTime)
            {
                Color color = isSelected ? GameScreen.SelectedEntryColor :
                                           GameScreen.EntryColor;
                color *= screen.TransitionAlpha;

                // Draw entry text
                ScreenManager screenManager = screen.ScreenManager;
                SpriteBatch spriteBatch = screenManager.SpriteBatch;
                SpriteFont font = screenManager.MenuFont;

                Texture2D buttonsTexture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons);
                // The button background is stretched to 1.4 times its height, so it frames the
                // line of text with room to spare. The text is then fitted into a width of 468.
                spriteBatch.Draw(buttonsTexture, position, GameScreen.GamerEntryRct, color, 0, GameScreen.GamerEntryOrigin, new Vector2(1f, 1.4f), SpriteEffects.None, 0);
                Useful.DrawStringToFit(screenManager, text, font, position.X, position.Y, 1f, color, 468f, true);
            }
        }

        public JoinTournamentScreen(NetworkSessionType sessionType, AvailableNetworkSessionCollection availableTournaments) : base(Resources.JoinTournament)
        {
            this.sessionType = sessionType;
            this.availableTournaments = availableTournaments;
            titleLocationY = 40f;

            // Add a menu entry for each available tournament.
            foreach (AvailableNetworkSession availableTournament in availableTournaments)
            {
                var entry = new JoinTournamentMenuEntry(availableTournament);
                entry.Selected += AvailableTournamentMenuEntrySelected;
                MenuEntries.Add(entry);
                // The check runs after the Add call, so the cap of 24 tournaments is reached
                // exactly.
                if (MenuEntries.Count >= MaxSearchResults) break;
            }

            // Add a menu entry to go back.
            var backEntry = new MenuEntry(Resources.Back);
            backEntry.Selected += BackMenuEntrySelected;
            MenuEntries.Add(backEntry);
        }

        /// <summary>
        /// Cancelling the tournament list disposes the available tournaments and exits the screen.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Dispose available tournamensts.
            if (availableTournaments != null)
            {
                availableTournaments.Dispose();
                availableTournaments = null;
            }

            ExitScreen();
        }

        /// <summary>
        /// Updates the locations of the menu entries.
        /// </summary>
        protected override void UpdateMenuEntryLocations()
        {
            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            if (ScreenState == ScreenState.TransitionOn)
                transitionOffset *= -256;                    //going off to the left side of the screen
            else
                transitionOffset *= 512;                      //going off to the right side

            // Tournaments fill two columns from left to right and then move down a row. Each entry
            // is centered in its own half of the screen.
            int numCols = 2;
            int colWidth = Resolution.VirtWidth / numCols;
            int lineSpacing = ScreenManager.MenuFont.LineSpacing;
            Vector2 position = new Vector2(colWidth / 2 + transitionOffset, 150f - lineSpacing / 2);
            
            //if number of items is greater than 22, shift the start upwards a little
            int numEntries = menuEntries.Count - 1;     //last entry is "Back" button
            if (numEntries > NumEntriesNormal) position.Y -= lineSpacing;

            // Update each menu entry's location in turn.
            int col = 0;
            for (int i = 0; i < numEntries; i++)
            {
                MenuEntry menuEntry = menuEntries[i];
                menuEntry.Position = position;

                // Each time we reach the edge of a column, reposition
                // the pointer back to the left, so the next entry will
                // be the first entry in the next row.
                if (col + 1 < numCols)
                {
                    col++;
                    position.X += colWidth;     // place a next entry to the right
                }
                else
                {
                    col = 0;
                    position.X -= (numCols - 1) * colWidth; // move a "pen" to the first column (left)
                    position.Y += lineSpacing;  // place a next entry (which will be the first one on the next line) below
                }
            }

            //Back entry is placed in the center
            MenuEntry backEntry = menuEntries[numEntries];
            position.X = Resolution.VirtWidthOver2 + transitionOffset;    // screen center
            // The grid loop leaves the Y position one line lower only after a full row. With an
            // odd count the last row is half full, so Back needs one extra line to clear it. For
            // example, three entries: after the loop Y has moved down once, and Back goes 1.5
            // lines lower.
            position.Y += Useful.IsOdd(numEntries) ? 1.5f * lineSpacing : 0.5f * lineSpacing; // for odd and even items
            backEntry.Position = position;
        }

        /// <summary>
        /// Event handler for when a tournament entry is selected.
        /// </summary>
        private void AvailableTournamentMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            var entry = (JoinTournamentMenuEntry)sender;
            AvailableNetworkSession session = entry.TournamentSession;
            // The selected session is passed to the next screen before the collection it came from
            // is disposed.
            LoadingScreen.Load(ScreenManager, false, ControllingPlayer, new LobbyBackgroundScreen(), new TournamentScreen(sessionType, session));

            // Dispose available tournaments.
            if (availableTournaments != null)
            {
                availableTournaments.Dispose();
                availableTournaments = null;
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
