/*
 * Shows the tournament menu, where the player can create a tournament of one of two kinds for 2, 3
 * or 4 players per team, or search for existing tournaments. A create entry reads the team size
 * back out of its own label and then loads the lobby background and a TournamentScreen. Find
 * starts an asynchronous session search and hands it to a NetworkBusyScreen. That screen's
 * OperationCompleted handler ends the search and pushes a message box, a join screen or an error
 * screen. The layout code depends on entry order: all create entries come first, then Find, then
 * Back last.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// Sceen represents a menu for creating a new tournament session or finding an existing.
    /// </summary>
    sealed class CreateFindTournamentScreen : MenuScreen
    {
        #region Fields

        /// <summary>
        /// Kept from the constructor and passed to every network call and every follow-up screen,
        /// so the whole flow stays on one session type; also used to return to the previous screen.
        /// </summary>
        private NetworkSessionType sessionType;
        /// <summary>
        /// Applied to the create and Find entries only; Back keeps its default width.
        /// </summary>
        private const float TourBttnWidth = 380f;
        /// <summary>
        /// Also sets the horizontal centering: the left column starts half this distance left of
        /// screen center, so the two columns sit at center − 200 and center + 200.
        /// </summary>
        private const float DistBetweenColumns = 400f;

        #endregion

        #region Initialization

        /// <summary>
        /// Constructor.
        /// </summary>
        public CreateFindTournamentScreen(NetworkSessionType sessionType) : base(Resources.Tournaments)
        {
            this.sessionType = sessionType;

            // Create menu entries for each team tournament type (generic and exclusive) and its
            // limits (2, 3 or 4 players per team).

            for (int i = 2; i <= 4; i++)
            {
                MenuEntry createMenuEntry = new MenuEntry(
                    String.Format(Resources.CreateGenericTour, i));
                createMenuEntry.Width = TourBttnWidth;
                createMenuEntry.Selected += CreateGenericMenuEntrySelected;
                menuEntries.Add(createMenuEntry);

                createMenuEntry = new MenuEntry(
                    String.Format(Resources.CreateExclusiveTour, i));
                createMenuEntry.Width = TourBttnWidth;
                createMenuEntry.Selected += CreateExclusiveMenuEntrySelected;
                menuEntries.Add(createMenuEntry);
            }

            // Search tournament.
            MenuEntry findMenuEntry = new MenuEntry(Resources.FindTournaments);
            findMenuEntry.Width = TourBttnWidth;
            findMenuEntry.Selected += FindMenuEntrySelected;
            menuEntries.Add(findMenuEntry);

            // Return to the create/find session screen.
            MenuEntry backMenuEntry = new MenuEntry(Resources.Back);
            backMenuEntry.Selected += BackMenuEntrySelected;
            // Back must stay the last entry and Find the second-to-last, because
            // UpdateMenuEntryLocations indexes both from the end of the list.
            MenuEntries.Add(backMenuEntry);
        }

        #endregion

        #region Handle Input

        /// <summary>
        /// Overrides base class OnCancel handler.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Cancel leaves this menu entirely, returning to the create/find session screen for
            // the same session type with null as its second argument.
            ScreenManager.ReturnToCreateFindSession(sessionType, null);
        }


        /// <summary>
        /// Event handler for when the Create Generic Tournament menu entry is selected.
        /// </summary>
        void CreateGenericMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            CreateTournament(sender, SessionTournamentType.Generic);
        }


        /// <summary>
        /// Event handler for when the Create Exclusive Tournament menu entry is selected.
        /// </summary>
        void CreateExclusiveMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            CreateTournament(sender, SessionTournamentType.Exclusive);
        }


        /// <summary>
        /// Create a tournament session with the gotten parameters from menu entry.
        /// </summary>
        void CreateTournament(object sender, SessionTournamentType tourType)
        {
            // The cast holds because only the create entries subscribe to the handlers that call
            // this method.
            MenuEntry senderEntry = (MenuEntry)sender;
            string senderText = senderEntry.Text;
            // The team size is recovered from the displayed text, so each formatted label must
            // contain its team-size digit before any other '2', '3' or '4'. If none is found, idx
            // is −1 and the next line throws.
            int idx = senderText.IndexOfAny(new char[] { '2', '3', '4' });
            // GetNumericValue returns a double for the digit character; for example '3' gives 3.0,
            // which is cast to 3.
            int maxTeamMembers = (int)Char.GetNumericValue(senderText[idx]);

            // Both screens are loaded together, with the lobby background placed beneath the
            // tournament screen that will host the new session.
            LoadingScreen.Load(ScreenManager, false, ControllingPlayer,
                    new GameScreen[] { new LobbyBackgroundScreen(),
                        new TournamentScreen(sessionType, tourType, maxTeamMembers) });
        }


        /// <summary>
        /// Event handler for when the Find Tournaments menu entry is selected.
        /// </summary>
        void FindMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            try
            {
                // ControllingPlayer.Value throws if no controlling player is set; that exception,
                // like any network failure here, lands in the catch below.
                IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(
                    sessionType, ControllingPlayer.Value);

                // The search properties come from the same TournamentScreen helper, called with
                // null, so the search matches on the properties that screen defines.
                NetworkSessionProperties searchProperties =
                    TournamentScreen.DefineLobbySessionProp(null);

                // No callback is passed. Completion is observed by the NetworkBusyScreen through
                // the returned IAsyncResult, and it then raises OperationCompleted.
                IAsyncResult findResult = NetworkSession.BeginFind(
                    sessionType, gamers, searchProperties, null, null);

                NetworkBusyScreen networkScreen =
                    new NetworkBusyScreen(findResult);
                networkScreen.OperationCompleted +=
                    FindSessionsOperationCompleted;

                ScreenManager.AddScreen(networkScreen, ControllingPlayer);
            }
            catch (Exception exc)
            {
                // Only errors thrown while starting the search land here; failures of the search
                // itself surface in EndFind inside FindSessionsOperationCompleted.
                ScreenManager.AddScreen(new NetworkErrorScreen(exc), ControllingPlayer);
            }
        }


        /// <summary>
        /// Each path assigns nextScreen exactly once, so the single AddScreen at the end covers
        /// success, the empty result and failure.
        /// </summary>
        void FindSessionsOperationCompleted
            (object sender, OperationCompletedEventArgs e)
        {
            GameScreen nextScreen;

            try
            {
                AvailableNetworkSessionCollection availableSessions =
                    NetworkSession.EndFind(e.AsyncResult);

                if (availableSessions.Count == 0)
                {
                    // An empty result is disposed here because nothing takes ownership of it. A
                    // non-empty collection is handed to JoinTournamentScreen, which then owns it.
                    availableSessions.Dispose();
                    nextScreen = new MessageBoxScreen(Resources.NoSessionsFound, false);
                }
                else
                {
                    nextScreen = new JoinTournamentScreen(sessionType, availableSessions);
                }
            }
            catch (Exception exc)
            {
                nextScreen = new NetworkErrorScreen(exc);
            }

            ScreenManager.AddScreen(nextScreen, ControllingPlayer);
        }

        #endregion
        

        #region Update and Draw

        /// <summary>
        /// Organize the menu entries horizontally defining their positions in the screen.
        /// </summary>
        protected override void UpdateMenuEntryLocations()
        {
            // Squaring TransitionPosition eases the slide. When transitioning on, entries come in
            // from the left by up to 256 units; when transitioning off, they leave to the right by
            // up to 512. For example, a position of 0.5 gives 0.25, which is −64 on and +128 off.
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);
            transitionOffset = ScreenState == ScreenState.TransitionOn ?
                -transitionOffset * 256f : transitionOffset * 512f;

            int columnCount = 2; // number of columns
            float distBetweenEntries = DistBetweenColumns;
            float distBetweenRows = 52f;
            Vector2 position = new Vector2(
                Resolution.VirtWidthOver2 - DistBetweenColumns / 2f + transitionOffset,
                150f);

            // With six create entries plus Find and Back, the count is 8, so lastEntry is 6 and
            // the loop lays out indices 0 to 5.
            int lastEntry = menuEntries.Count - 2; // Find, Back
            int columnNumber = 0;
            MenuEntry menuEntry;
            for (int i = 0; i < lastEntry; i++)
            {
                menuEntry = menuEntries[i];

                menuEntry.Position = position;

                // Move down each even entry and move to right each odd entry.
                if (columnNumber + 1 < columnCount)
                {
                    columnNumber++;
                    position.X = position.X + distBetweenEntries;
                }
                else
                {
                    columnNumber = 0;
                    position.X =
                        position.X - (columnCount - 1) * distBetweenEntries;
                    position.Y = position.Y + distBetweenRows;
                }
            }

            // Find menu entry.
            position.X = Resolution.VirtWidthOver2 + transitionOffset;
            menuEntry = menuEntries[lastEntry];
            menuEntry.Position = position;
            position.Y = position.Y + distBetweenRows; // Back menu entry.
            menuEntry = menuEntries[lastEntry + 1];
            menuEntry.Position = position;
        }


        #endregion

        /// <summary>
        /// Routing through OnCancel makes the Back entry behave exactly like the cancel input.
        /// </summary>
        private void BackMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            OnCancel(e.PlayerIndex);
        }
    }
}
