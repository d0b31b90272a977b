using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// The tournament lobby: lists the registered gamers and lets the host start the next game.
    /// A tournament is a chain of sessions, one at a time: the creator's registration lobby
    /// (TournamentLobbyFirst, the one Browse finds), then for each game the lobby session turns
    /// into the game (TournamentGame, RoomId = game number), and after it everyone gathers again
    /// in a new lobby (TournamentLobby) that the creator hosts and the others find by TournamentId.
    /// Generic and Exclusive differ only in who may start the next game: in an Exclusive
    /// tournament only its host, in a Generic one any gamer of the lobby (Select marks it ready).
    /// </summary>
    sealed class TournamentScreen : GameScreen
    {
        #region Fields

        /// <summary>
        /// A returning gamer looks for the lobby this many times, a second apart, before giving up.
        /// </summary>
        const int MaxSearches = 30;
        const float SearchInterval = 1f;

        NetworkSessionType sessionType;
        NetworkSession networkSession;
        string localGamertag;

        /// <summary>
        /// True for the creator's screen until the registration lobby is created.
        /// </summary>
        bool isCreating;

        /// <summary>
        /// The pending create, find or join, polled in Update, and what to do once it completes.
        /// </summary>
        IAsyncResult asyncResult;
        Action<IAsyncResult> asyncCompleted;
        Exception joinError;

        int searchCount;
        float searchDelay;

        /// <summary>
        /// Set once the gamer chose to leave; Update leaves when no operation is pending.
        /// </summary>
        bool isLeaving;
        PlayerIndex leavingPlayerIndex;

        PacketWriter packetWriter = new PacketWriter();
        PacketReader packetReader = new PacketReader();

        #endregion

        #region Initialization

        /// <summary>
        /// Resumes the tournament in progress: back from a game, it gathers in the lobby again.
        /// </summary>
        public TournamentScreen(NetworkSessionType sessionType)
        {
            this.sessionType = sessionType;

            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }

        /// <summary>
        /// Creates a tournament whose games seat up to maxTeamMembers gamers.
        /// </summary>
        public TournamentScreen(NetworkSessionType sessionType, SessionTournamentType tournamentType,
                                int maxTeamMembers)
            : this(sessionType)
        {
            TournamentComponent.Start(new Random().Next(), tournamentType, maxTeamMembers);
            isCreating = true;
        }

        /// <summary>
        /// Joins a tournament found by Browse. The join starts here, because the collection the
        /// session came from is disposed right after.
        /// </summary>
        public TournamentScreen(NetworkSessionType sessionType, AvailableNetworkSession availableSession)
            : this(sessionType)
        {
            NetworkSessionProperties properties = availableSession.SessionProperties;
            TournamentComponent.Start(properties[(int)SessionProp.TournamentId] ?? 0,
                (SessionTournamentType)(properties[(int)SessionProp.TournamentType] ?? 0),
                properties[(int)SessionProp.TournamentGamers] ?? 4);

            try
            {
                Begin(NetworkSession.BeginJoin(availableSession, null, null), JoinCompleted);
            }
            catch (Exception exception)
            {
                joinError = exception;
            }
        }

        /// <summary>
        /// The properties of a tournament lobby in the given game mode, for the current tournament.
        /// With null: the search filter of Browse Open Tournaments, which matches every open
        /// registration lobby, of either type and any id.
        /// </summary>
        public static NetworkSessionProperties DefineLobbySessionProp(SessionGameMode? gameMode)
        {
            NetworkSessionProperties properties = new NetworkSessionProperties();
            if (gameMode == null)
            {
                properties[(int)SessionProp.GameMode] = (int)SessionGameMode.TournamentLobbyFirst;
            }
            else
            {
                properties[(int)SessionProp.GameMode] = (int)gameMode.Value;
                properties[(int)SessionProp.TournamentId] = TournamentComponent.TournamentId;
                properties[(int)SessionProp.TournamentType] = (int)TournamentComponent.TournamentType;
                properties[(int)SessionProp.TournamentGamers] = TournamentComponent.TableSize;
            }
            return properties;
        }

        #endregion

        #region Getting the Session

        void Begin(IAsyncResult result, Action<IAsyncResult> completed)
        {
            asyncResult = result;
            asyncCompleted = completed;
        }

        /// <summary>
        /// The creator creates the lobby; the others look for it, once a second, then join it.
        /// </summary>
        void GetSession(float elapsedSeconds)
        {
            searchDelay -= elapsedSeconds;
            if (searchDelay > 0)
                return;

            IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(
                sessionType, ControllingPlayer.Value);
            NetworkSessionProperties properties = DefineLobbySessionProp(
                isCreating ? SessionGameMode.TournamentLobbyFirst : SessionGameMode.TournamentLobby);

            if (isCreating || TournamentComponent.HostGamertag == gamers.First().Gamertag)
                Begin(NetworkSession.BeginCreate(sessionType, gamers, NetworkSessionComponent.MaxGamers,
                                                 0, properties, null, null), CreateCompleted);
            else if (searchCount++ < MaxSearches)
                Begin(NetworkSession.BeginFind(sessionType, gamers, properties, null, null), FindCompleted);
            else
                Fail(new MessageBoxScreen(Resources.ErrorSessionNotFound, false));
        }

        void CreateCompleted(IAsyncResult result)
        {
            SessionReady(NetworkSession.EndCreate(result));
        }

        void FindCompleted(IAsyncResult result)
        {
            AvailableNetworkSessionCollection availableSessions = NetworkSession.EndFind(result);
            if (availableSessions.Count == 0)
                searchDelay = SearchInterval;
            else
                Begin(NetworkSession.BeginJoin(availableSessions[0], null, null), JoinCompleted);
            availableSessions.Dispose();
        }

        void JoinCompleted(IAsyncResult result)
        {
            SessionReady(NetworkSession.EndJoin(result));
        }

        void SessionReady(NetworkSession session)
        {
            networkSession = session;
            localGamertag = session.LocalGamers[0].Gamertag;
            NetworkSessionComponent.Create(ScreenManager, session);

            session.GamerJoined += GamerJoined;
            session.GamerLeft += GamerLeft;
            session.SessionEnded += SessionEnded;

            if (session.IsHost && TournamentComponent.GameNumber == 0)
                foreach (NetworkGamer gamer in session.AllGamers)
                    TournamentComponent.Register(gamer.Gamertag);
        }

        /// <summary>
        /// Without a session: the tournament ends for this gamer, who goes back to the tournament
        /// menu with the message.
        /// </summary>
        void Fail(GameScreen messageBox)
        {
            TournamentComponent.End();
            LoadingScreen.Load(ScreenManager, false, ControllingPlayer, new LobbyBackgroundScreen(),
                               new CreateFindTournamentScreen(sessionType), messageBox);
        }

        #endregion

        #region Session Events

        /// <summary>
        /// The host registers a gamer that joins while registration is open, and sends every
        /// joining gamer the tournament's state. The session goes on into the game, where this
        /// screen is gone, hence the checks.
        /// </summary>
        void GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            if (IsExiting || !networkSession.IsHost ||
                networkSession.SessionState != NetworkSessionState.Lobby)
                return;

            if (TournamentComponent.GameNumber == 0)
                TournamentComponent.Register(e.Gamer.Gamertag);
            SendState();
        }

        void GamerLeft(object sender, GamerLeftEventArgs e)
        {
            if (IsExiting || !networkSession.IsHost || TournamentComponent.GameNumber != 0 ||
                networkSession.SessionState != NetworkSessionState.Lobby)
                return;

            TournamentComponent.Unregister(e.Gamer.Gamertag);
            SendState();
        }

        /// <summary>
        /// The lobby ended under this gamer (the host left): the tournament cannot go on.
        /// </summary>
        void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            if (!IsExiting)
                TournamentComponent.End();
        }

        /// <summary>
        /// Sends the state to each remote gamer (a send to all would come back to the host too).
        /// </summary>
        void SendState()
        {
            LocalNetworkGamer localGamer = networkSession.LocalGamers[0];
            foreach (NetworkGamer gamer in networkSession.AllGamers)
            {
                if (!gamer.IsLocal)
                {
                    TournamentComponent.WriteState(packetWriter);
                    localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, gamer);
                }
            }
        }

        #endregion

        #region Update and Input

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (IsExiting)
                return;

            if (isLeaving && asyncResult == null)
            {
                LeaveTournament();
                return;
            }

            if (networkSession != null)
            {
                UpdateLobby();
                return;
            }

            try
            {
                if (joinError != null)
                    throw joinError;

                if (asyncResult != null)
                {
                    if (asyncResult.IsCompleted)
                    {
                        IAsyncResult result = asyncResult;
                        asyncResult = null;
                        asyncCompleted(result);
                    }
                }
                else
                {
                    GetSession((float)gameTime.ElapsedGameTime.TotalSeconds);
                }
            }
            catch (Exception exception)
            {
                Fail(new NetworkErrorScreen(exception));
            }
        }

        /// <summary>
        /// Reads the host's state, which comes before the game starts, then follows the session
        /// into the game, as LobbyScreen does.
        /// </summary>
        void UpdateLobby()
        {
            LocalNetworkGamer localGamer = networkSession.LocalGamers[0];
            while (localGamer.IsDataAvailable)
            {
                NetworkGamer sender;
                localGamer.ReceiveData(packetReader, out sender);
                TournamentComponent.ReadState(packetReader);
            }

            if (TournamentComponent.Winner != null)
            {
                TournamentComponent.End();
            }
            else if (networkSession.SessionState == NetworkSessionState.Playing)
            {
                LoadingScreen.Load(ScreenManager, true, ControllingPlayer,
                                   new GameplayScreen(networkSession));
            }
            else if (networkSession.IsHost &&
                     TournamentComponent.TournamentType == SessionTournamentType.Generic)
            {
                foreach (NetworkGamer gamer in networkSession.AllGamers)
                {
                    if (gamer.IsReady)
                    {
                        StartNextGame();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Host: seats the next table among the gamers present, sends everyone the state, turns the
        /// lobby into the game and starts it. With fewer than two gamers still in, no game starts.
        /// </summary>
        void StartNextGame()
        {
            if (!TournamentComponent.IsTournamentOn)
                return;

            List<string> presentGamertags = new List<string>();
            foreach (NetworkGamer gamer in networkSession.AllGamers)
                presentGamertags.Add(gamer.Gamertag);

            bool isStarting = TournamentComponent.BeginGame(presentGamertags);
            SendState();
            if (!isStarting)
                return;

            networkSession.SessionProperties[(int)SessionProp.GameMode] = (int)SessionGameMode.TournamentGame;
            networkSession.SessionProperties[(int)SessionProp.RoomId] = TournamentComponent.GameNumber;
            networkSession.StartGame();
        }

        public override void HandleInput(InputState input)
        {
            PlayerIndex playerIndex;

            if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
            {
                if (!TournamentComponent.IsTournamentOn)
                {
                    RequestLeave(playerIndex);
                    return;
                }

                string hostGamertag = networkSession != null ? networkSession.Host.Gamertag :
                                                               TournamentComponent.HostGamertag;
                MessageBoxScreen confirmLeaveMessageBox = new MessageBoxScreen(
                    string.Format(Resources.ConfirmLeaveTournament, hostGamertag));
                confirmLeaveMessageBox.Accepted += (sender, e) => RequestLeave(e.PlayerIndex);
                ScreenManager.AddScreen(confirmLeaveMessageBox, playerIndex);
            }
            else if (networkSession != null && networkSession.SessionState == NetworkSessionState.Lobby &&
                     input.IsMenuSelect(ControllingPlayer, out playerIndex))
            {
                if (networkSession.IsHost)
                    StartNextGame();
                else if (TournamentComponent.TournamentType == SessionTournamentType.Generic)
                    networkSession.LocalGamers[0].IsReady = true;
            }
        }

        /// <summary>
        /// Leaving waits for a pending create or join, which would otherwise leave a session behind.
        /// </summary>
        void RequestLeave(PlayerIndex playerIndex)
        {
            isLeaving = true;
            leavingPlayerIndex = playerIndex;
        }

        /// <summary>
        /// The tournament ends for this gamer, who leaves the session (or the search for it).
        /// </summary>
        void LeaveTournament()
        {
            TournamentComponent.End();
            if (networkSession != null)
                NetworkSessionComponent.LeaveSession(ScreenManager, null, leavingPlayerIndex, false);
            else
                ScreenManager.ReturnToCreateFindSession(sessionType, null);
        }

        #endregion

        #region Draw

        public override void Draw(GameTime gameTime)
        {
            IGraphicsAccess ga = ScreenManager;
            SpriteFont font = ga.MenuFont;
            int lineSpacing = font.LineSpacing;

            // Entries come in from the left and leave to the right, as in the lobby.
            float transition = (float)Math.Pow(TransitionPosition, 2.0);
            Vector2 position = new Vector2(Resolution.VirtWidthOver2, 150);
            if (ScreenState == ScreenState.TransitionOn)
                position.X -= transition * 256;
            else
                position.X += transition * 512;

            Useful.BeginSpriteDraw(ga);

            Useful.DrawStringCentered(ga, Resources.Tournament, font, Resolution.VirtWidthOver2,
                                      titleLocationY - 100 * transition, TitleScale, TitleColor);
            Useful.DrawStringCentered(ga, TournamentComponent.TournamentType.ToString(), font,
                                      Resolution.VirtWidthOver2, titleLocationY + 25 - 100 * transition,
                                      0.5f, EntryColor);

            // The gamers in registration order; those out are grey.
            foreach (TournamentGamer gamer in TournamentComponent.Gamers)
            {
                string text = gamer.Gamertag;
                if (gamer.Gamertag == TournamentComponent.HostGamertag)
                    text += Resources.HostSuffix;

                Color color = gamer.IsOut ? Color.Gray :
                              gamer.Gamertag == localGamertag ? SelectedEntryColor : EntryColor;
                Useful.DrawStringCentered(ga, text, font, position.X, position.Y, 1f,
                                          color * TransitionAlpha);
                position.Y += lineSpacing;
            }

            string status;
            TournamentGamer winner = TournamentComponent.Winner;
            if (winner != null)
                status = Resources.Winner + ": " + winner.Gamertag;
            else if (networkSession == null)
                status = Resources.NetworkBusy;
            else if (networkSession.IsHost)
                status = Resources.HostStartNewGame;
            else
                status = Resources.WaitingForHostNewGame;

            Useful.DrawStringCentered(ga, status, font, position.X, position.Y + lineSpacing, 0.7f,
                                      SelectedEntryColor * TransitionAlpha);

            Useful.EndSpriteDraw(ga);
        }

        #endregion
    }
}
