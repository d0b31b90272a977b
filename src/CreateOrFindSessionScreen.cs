/*
 * Builds the menu of one network session type and drives the asynchronous session calls behind it.
 * Create first opens a nested menu that asks for the score on board and then calls back into
 * CreateSession; create and find each start an XNA asynchronous operation, and a NetworkBusyScreen
 * waits on it and raises OperationCompleted, whose handler ends the call. A created session leads
 * into the lobby, and found sessions lead to a join screen or a message when none exist. Every
 * failure, at the start or at the end of a call, becomes a NetworkErrorScreen. The stored session
 * type feeds the title, creation, search and the tournaments screen.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// Menu of a network mode (Player Match or System Link): create a game session, browse the
    /// open ones, or go to the tournaments.
    /// </summary>
    sealed class CreateOrFindSessionScreen : MenuScreen
    {
        #region Fields

        /// <summary>
        /// Fixed at construction; used for the title, for create and find, and passed on to the
        /// tournaments screen.
        /// </summary>
        NetworkSessionType sessionType;

        #endregion

        #region Score On Board Menu

        /// <summary>
        /// Asks which score on board the new session plays to, then lets the owner create it.
        /// </summary>
        private sealed class ScoreOnBoardMenuScreen : MenuScreen
        {
            /// <summary>
            /// The outer screen whose private CreateSession receives the chosen score.
            /// </summary>
            private CreateOrFindSessionScreen owner;

            public ScoreOnBoardMenuScreen(CreateOrFindSessionScreen owner) : base(Resources.ChooseScoreOnBoard)
            {
                this.owner = owner;

                MenuEntry entry = new MenuEntry(Resources.ScoreOnBoard10);
                // Each lambda carries its own constant score, so both entries share Choose.
                entry.Selected += (sender, e) => Choose(Player.DefaultOnBoardScore10);
                MenuEntries.Add(entry);

                entry = new MenuEntry(Resources.ScoreOnBoard15);
                entry.Selected += (sender, e) => Choose(Player.DefaultOnBoardScore15);
                MenuEntries.Add(entry);

                entry = new MenuEntry(Resources.Back);
                entry.Selected += OnCancel;
                MenuEntries.Add(entry);
            }

            private void Choose(int scoreOnBoard)
            {
                // This menu is closed first, and only then does the owner add its busy or error
                // screen.
                ExitScreen();
                owner.CreateSession(scoreOnBoard);
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Any type other than PlayerMatch gets the System Link title.
        /// </summary>
        public CreateOrFindSessionScreen(NetworkSessionType sessionType)
            : base(sessionType == NetworkSessionType.PlayerMatch ? Resources.PlayerMatch : Resources.SystemLink)
        {
            this.sessionType = sessionType;

            MenuEntry createSessionMenuEntry = new MenuEntry(Resources.CreateSession);
            MenuEntry findSessionsMenuEntry = new MenuEntry(Resources.FindSessions);
            MenuEntry tournamentsMenuEntry = new MenuEntry(Resources.Tournaments);
            MenuEntry backMenuEntry = new MenuEntry(Resources.Back);

            createSessionMenuEntry.Selected += CreateSessionMenuEntrySelected;
            findSessionsMenuEntry.Selected += FindSessionsMenuEntrySelected;
            tournamentsMenuEntry.Selected += TournamentsMenuEntrySelected;
            backMenuEntry.Selected += OnCancel;

            MenuEntries.Add(createSessionMenuEntry);
            MenuEntries.Add(findSessionsMenuEntry);
            MenuEntries.Add(tournamentsMenuEntry);
            MenuEntries.Add(backMenuEntry);
        }

        #endregion

        #region Handle Input

        /// <summary>
        /// The main menu was replaced when this screen loaded, so going back loads it again.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            ScreenManager.ReturnToMainMenu(null);
        }

        void CreateSessionMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // Creating goes through the score menu; the session itself is only created once a
            // score is chosen.
            ScreenManager.AddScreen(new ScoreOnBoardMenuScreen(this), ControllingPlayer);
        }

        void TournamentsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // The tournaments screen receives the same session type as this menu.
            LoadingScreen.Load(ScreenManager, false, ControllingPlayer,
                               new LobbyBackgroundScreen(), new CreateFindTournamentScreen(sessionType));
        }

        /// <summary>
        /// Creates a regular session that plays to the given score on board.
        /// </summary>
        void CreateSession(int scoreOnBoard)
        {
            try
            {
                // Reading ControllingPlayer.Value throws when no player controls the screen; that
                // exception, like any from ChooseGamers, ends in the catch below.
                IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(
                    sessionType, ControllingPlayer.Value);

                NetworkSessionProperties sessionProperties = new NetworkSessionProperties();
                // Marking the session as Regular is what lets the search in
                // FindSessionsMenuEntrySelected find it; the chosen score travels as a session
                // property.
                sessionProperties[(int)SessionProp.GameMode] = (int)SessionGameMode.Regular;
                sessionProperties[(int)SessionProp.OptionScoreOnBoard] = scoreOnBoard;

                // MaxGamers sets the size, and 0 private slots makes every place public.
                IAsyncResult asyncResult = NetworkSession.BeginCreate(sessionType, gamers,
                    NetworkSessionComponent.MaxGamers, 0, sessionProperties, null, null);

                // The busy screen waits on asyncResult and raises OperationCompleted when it
                // finishes.
                NetworkBusyScreen busyScreen = new NetworkBusyScreen(asyncResult);
                busyScreen.OperationCompleted += CreateSessionOperationCompleted;
                ScreenManager.AddScreen(busyScreen, ControllingPlayer);
            }
            catch (Exception exception)
            {
                // Errors thrown while the operation is being started are shown here, and no busy
                // screen is added.
                ScreenManager.AddScreen(new NetworkErrorScreen(exception), ControllingPlayer);
            }
        }

        void CreateSessionOperationCompleted(object sender, OperationCompletedEventArgs e)
        {
            try
            {
                // EndCreate rethrows any failure of the asynchronous creation, which the catch
                // turns into an error screen.
                NetworkSession networkSession = NetworkSession.EndCreate(e.AsyncResult);
                // The new session is handed over together with the controlling player.
                NetworkSessionComponent.EnterLobby(ScreenManager, networkSession, ControllingPlayer);
            }
            catch (Exception exception)
            {
                ScreenManager.AddScreen(new NetworkErrorScreen(exception), ControllingPlayer);
            }
        }

        /// <summary>
        /// Looks for regular sessions only: the GameMode filter leaves out tournament lobbies.
        /// </summary>
        void FindSessionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            try
            {
                IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(
                    sessionType, ControllingPlayer.Value);

                NetworkSessionProperties searchProperties = new NetworkSessionProperties();
                searchProperties[(int)SessionProp.GameMode] = (int)SessionGameMode.Regular;

                // The same GameMode property acts as the search filter.
                IAsyncResult asyncResult = NetworkSession.BeginFind(sessionType, gamers,
                    searchProperties, null, null);

                NetworkBusyScreen busyScreen = new NetworkBusyScreen(asyncResult);
                busyScreen.OperationCompleted += FindSessionsOperationCompleted;
                ScreenManager.AddScreen(busyScreen, ControllingPlayer);
            }
            catch (Exception exception)
            {
                ScreenManager.AddScreen(new NetworkErrorScreen(exception), ControllingPlayer);
            }
        }

        void FindSessionsOperationCompleted(object sender, OperationCompletedEventArgs e)
        {
            GameScreen nextScreen;

            try
            {
                AvailableNetworkSessionCollection availableSessions = NetworkSession.EndFind(e.AsyncResult);

                // With no results nothing takes over the collection, so it is disposed here.
                if (availableSessions.Count == 0)
                {
                    availableSessions.Dispose();
                    nextScreen = new MessageBoxScreen(Resources.NoSessionsFound, false);
                }
                else
                {
                    // From here JoinSessionScreen holds the collection and disposes it.
                    nextScreen = new JoinSessionScreen(availableSessions);
                }
            }
            catch (Exception exception)
            {
                nextScreen = new NetworkErrorScreen(exception);
            }

            // One AddScreen covers all three outcomes: join list, no-sessions message or error.
            ScreenManager.AddScreen(nextScreen, ControllingPlayer);
        }

        #endregion
    }
}
