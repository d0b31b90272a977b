using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// Owns the active NetworkSession: it updates the session every frame, shows a message when a
    /// gamer joins or leaves, and when the session ends or is left it disposes the session and
    /// returns to the create/find session screen (or the main menu).
    /// </summary>
    sealed class NetworkSessionComponent : GameComponent
    {
        #region Fields

        public const int MaxGamers = 8;

        ScreenManager screenManager;
        NetworkSession networkSession;
        IMessageDisplay messageDisplay;

        /// <summary>
        /// Set once SessionEnded has fired; its message is shown after leaving, if any.
        /// </summary>
        bool sessionEnded;
        string sessionEndMessage;

        #endregion

        #region Initialization

        NetworkSessionComponent(ScreenManager screenManager, NetworkSession networkSession)
            : base(screenManager.Game)
        {
            this.screenManager = screenManager;
            this.networkSession = networkSession;

            networkSession.GamerJoined += GamerJoined;
            networkSession.GamerLeft += GamerLeft;
            networkSession.SessionEnded += SessionEnded;
            networkSession.GameStarted += ClearGamerTags;
            networkSession.GameEnded += ClearGamerTags;
        }

        /// <summary>
        /// Registers the session as a game service and adds the component that updates it.
        /// </summary>
        public static void Create(ScreenManager screenManager, NetworkSession networkSession)
        {
            Game game = screenManager.Game;
            game.Services.AddService(typeof(NetworkSession), networkSession);
            game.Components.Add(new NetworkSessionComponent(screenManager, networkSession));
        }

        /// <summary>
        /// Registers the session (Create) and replaces the screens with its lobby.
        /// </summary>
        public static void EnterLobby(ScreenManager screenManager, NetworkSession networkSession, PlayerIndex? controllingPlayer)
        {
            Create(screenManager, networkSession);
            LoadingScreen.Load(screenManager, false, controllingPlayer,
                               new LobbyBackgroundScreen(), new LobbyScreen(networkSession));
        }

        public override void Initialize()
        {
            base.Initialize();
            messageDisplay = (IMessageDisplay)Game.Services.GetService(typeof(IMessageDisplay));
        }

        /// <summary>
        /// Disposes the session, also when the game exits with a session still open.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && networkSession != null)
            {
                networkSession.Dispose();
                networkSession = null;
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Update

        public override void Update(GameTime gameTime)
        {
            if (networkSession == null)
                return;

            try
            {
                networkSession.Update();
            }
            catch (Exception)
            {
                sessionEndMessage = Resources.ErrorNetwork;
                sessionEnded = true;
            }

            if (sessionEnded)
                ReturnFromSession();
        }

        #endregion

        #region Event Handlers

        void GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            if (messageDisplay != null && !sessionEnded)
                messageDisplay.ShowMessage(Resources.MessageGamerJoined, e.Gamer.Gamertag);
        }

        void GamerLeft(object sender, GamerLeftEventArgs e)
        {
            if (messageDisplay != null && !sessionEnded)
                messageDisplay.ShowMessage(Resources.MessageGamerLeft, e.Gamer.Gamertag);
        }

        /// <summary>
        /// Remembers why the session ended; Update leaves it in the same frame.
        /// </summary>
        void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            switch (e.EndReason)
            {
                case NetworkSessionEndReason.ClientSignedOut:
                    sessionEndMessage = null;
                    break;
                case NetworkSessionEndReason.HostEndedSession:
                    sessionEndMessage = Resources.ErrorHostEndedSession;
                    break;
                case NetworkSessionEndReason.RemovedByHost:
                    sessionEndMessage = Resources.ErrorRemovedByHost;
                    break;
                default:
                    sessionEndMessage = Resources.ErrorDisconnected;
                    break;
            }
            sessionEnded = true;
        }

        /// <summary>
        /// PlayField keeps a gamer's seat index in Tag and reads null as "not seated", so seats
        /// from an earlier game must not carry over.
        /// </summary>
        void ClearGamerTags(object sender, EventArgs e)
        {
            foreach (NetworkGamer gamer in networkSession.AllGamers)
                gamer.Tag = null;
        }

        #endregion

        #region Leaving

        /// <summary>
        /// Leaves the current session, asking first when confirm is true. The handler runs just
        /// before the session is disposed. Does nothing when there is no session (any more).
        /// </summary>
        public static void LeaveSession(ScreenManager screenManager, EventHandler leftSessionHandler,
                                        PlayerIndex playerIndex, bool confirm)
        {
            NetworkSessionComponent self = FindSessionComponent(screenManager.Game);
            if (self == null)
                return;

            if (!confirm)
            {
                self.Leave(leftSessionHandler);
                return;
            }

            string message = self.networkSession.IsHost ? Resources.ConfirmEndSession :
                                                          Resources.ConfirmLeaveSession;
            MessageBoxScreen confirmMessageBox = new MessageBoxScreen(message);
            confirmMessageBox.Accepted += (sender, e) => self.Leave(leftSessionHandler);
            screenManager.AddScreen(confirmMessageBox, playerIndex);
        }

        void Leave(EventHandler leftSessionHandler)
        {
            if (networkSession == null)
                return;

            if (leftSessionHandler != null)
                leftSessionHandler(this, EventArgs.Empty);

            ReturnFromSession();
        }

        /// <summary>
        /// Disposes the session and goes back to the create/find screen (or the tournament screen,
        /// or the main menu) with the end message, if any, on top. While a tournament is on (a
        /// tournament game ended under this gamer), the tournament screen that comes back deals
        /// with a lost host itself, so there is no message.
        /// </summary>
        void ReturnFromSession()
        {
            NetworkSessionType sessionType = networkSession.SessionType;
            string message = TournamentComponent.IsTournamentOn ? null : sessionEndMessage;

            Close();

            MessageBoxScreen messageBox = message != null ? new MessageBoxScreen(message, false) : null;
            if (!screenManager.ReturnToCreateFindSession(sessionType, messageBox))
                screenManager.ReturnToMainMenu(messageBox);
        }

        /// <summary>
        /// Removes the component and the service and disposes the session.
        /// </summary>
        void Close()
        {
            Game.Components.Remove(this);
            Game.Services.RemoveService(typeof(NetworkSession));
            Dispose();
        }

        static NetworkSessionComponent FindSessionComponent(Game game)
        {
            return game.Components.OfType<NetworkSessionComponent>().FirstOrDefault();
        }

        #endregion

        #region Gamers and Invites

        /// <summary>
        /// The local gamers that take part in a session: only the controlling player's profile,
        /// since the lobby and the play field assume a single local gamer.
        /// </summary>
        public static IEnumerable<SignedInGamer> ChooseGamers(NetworkSessionType sessionType,
                                                              PlayerIndex playerIndex)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[playerIndex];
            if (gamer == null)
                throw new GamerPrivilegeException();

            return new SignedInGamer[] { gamer };
        }

        /// <summary>
        /// Player Match is played over Xbox LIVE; System Link on the local network.
        /// </summary>
        public static bool IsOnlineSessionType(NetworkSessionType sessionType)
        {
            return sessionType == NetworkSessionType.PlayerMatch;
        }

        /// <summary>
        /// Joins the session of an invite accepted through the Guide, leaving any current one.
        /// </summary>
        public static void InviteAccepted(ScreenManager screenManager, InviteAcceptedEventArgs e)
        {
            if (e.IsCurrentSession)
                return;

            NetworkSessionComponent self = FindSessionComponent(screenManager.Game);
            if (self != null)
                self.Close();

            PlayerIndex playerIndex = e.Gamer.PlayerIndex;
            try
            {
                IAsyncResult asyncResult = NetworkSession.BeginJoinInvited(
                    ChooseGamers(NetworkSessionType.PlayerMatch, playerIndex), null, null);

                NetworkBusyScreen busyScreen = new NetworkBusyScreen(asyncResult);
                busyScreen.OperationCompleted += (sender, args) =>
                {
                    try
                    {
                        NetworkSession networkSession = NetworkSession.EndJoinInvited(args.AsyncResult);
                        EnterLobby(screenManager, networkSession, playerIndex);
                    }
                    catch (Exception exception)
                    {
                        screenManager.ReturnToMainMenu(new NetworkErrorScreen(exception));
                    }
                };

                LoadingScreen.Load(screenManager, false, playerIndex, new LobbyBackgroundScreen(), busyScreen);
            }
            catch (Exception exception)
            {
                screenManager.ReturnToMainMenu(new NetworkErrorScreen(exception));
            }
        }

        #endregion
    }
}
