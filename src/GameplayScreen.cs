using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace Domino
{
    /// <summary>
    /// Gameplay screen hosting the PlayField, either against numAIOpponents local AI opponents or
    /// inside a NetworkSession. The background is the current video frame when videoPlayers is set,
    /// otherwise a static texture.
    /// </summary>
    sealed class GameplayScreen : GameScreen
    {
        #region Fields

        NetworkSession networkSession;
        int numAIOpponentsSinglePlayer;

        PlayField playField;

        float pauseAlpha;

        #endregion

        #region Initialization

        /// <summary>
        /// Hides GameScreen.IsActive. In a network session the game keeps running while a pause
        /// menu covers it, because the other machines cannot be paused; only exiting stops it.
        /// </summary>
        bool IsActive
        {
            get
            {
                if (networkSession == null)
                {
                    // If we have no network session, we are active when the screen is.
                    return base.IsActive;
                }
                else
                {
                    // If we have a network session, we are active as long
                    // as the screen is not exiting.
                    return !IsExiting;
                }
            }
        }

        public GameplayScreen(NetworkSession networkSession)
            : this(networkSession, 0)
        { }

        public GameplayScreen(int numAIOpponents)
            : this(null, numAIOpponents)
        { }

        /// <summary>
        /// numAIOpponents is passed to PlayField in both modes; the network constructor always
        /// supplies 0.
        /// </summary>
        GameplayScreen(NetworkSession networkSession, int numAIOpponents)
        {
            this.networkSession = networkSession;
            numAIOpponentsSinglePlayer = numAIOpponents;

            TransitionOnTime = TimeSpan.FromSeconds(1.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);

            randomVid = new System.Random();
        }

        public override void LoadContent()
        {
            playField = new PlayField(ScreenManager, networkSession, ControllingPlayer, numAIOpponentsSinglePlayer);
            playField.PrepareStartGame();

            // Resets the game clock so the next update's ElapsedGameTime does not include the time
            // spent loading.
            ScreenManager.Game.ResetElapsedTime();

            // Every video path checks videoPlayers for null, so with no players the screen falls
            // back to the static background.
            if (videoPlayers != null)
            {
                foreach (CustomVideoPlayer video in videoPlayers)
                {
                    video.LoadContent(ScreenManager.Content);
                }
            }
        }

        public override void UnloadContent()
        {
            playField.Dispose();

            if (videoPlayers != null)
            {
                foreach (CustomVideoPlayer video in videoPlayers)
                {
                    video.UnloadContent();
                }
            }
        }
        #endregion

        #region Handle Input

        /// <summary>
        /// Handles input for pausing the game and for the play field.
        /// </summary>
        public override void HandleInput( InputState input )
        {
            if ( input == null )
                throw new ArgumentNullException( "input" );

            // A controlling player takes priority. Otherwise each local gamer is checked in turn,
            // stopping at the first one that pauses so only one pause menu is pushed per update.
            if ( ControllingPlayer.HasValue )
                HandlePlayerInput( input, ControllingPlayer.Value );
            else if ( networkSession != null )
                foreach ( LocalNetworkGamer gamer in networkSession.LocalGamers )
                    if ( !HandlePlayerInput( input, gamer.SignedInGamer.PlayerIndex ) )
                        break;
        }

        private bool HandlePlayerInput( InputState input, PlayerIndex playerIndex )
        {
            GamePadState pad = input.CurrentGamePadStates[(int)playerIndex];

            // Detect a "pause" gamepad disconnect.
            bool gamePadDisconnected = !pad.IsConnected && input.GamePadWasConnected[(int)playerIndex];

            // Only the host gets the return-to-lobby handler; clients get null in that slot.
            // Single player gets quit and restart instead of session and voice handlers.
            if ( input.IsPauseGame( playerIndex ) || gamePadDisconnected )
            {
                // Depending on whether this is a single player or multiplayer
                // game, we want to pause either locally, or in the network session.
                if ( networkSession == null )
                    ScreenManager.AddScreen( new PauseMenuScreen( OnQuitGame, null, OnRestartGame ), playerIndex );

                else if ( networkSession.IsHost )
                    ScreenManager.AddScreen( new PauseMenuScreen( OnReturnToLobby, OnQuitSession, OnVoiceSettings ), playerIndex );
                else
                    ScreenManager.AddScreen( new PauseMenuScreen( null, OnQuitSession, OnVoiceSettings ), playerIndex );

                // Inform the game that we have paused
                return false;
            }
            else
            {
                // Otherwise move the player around.
                playField.HandlePlayerInput( input, playerIndex );

                // Continue checking inputs
                return true;
            }
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Updates the state of the game. This method checks the IsActive
        /// property, so the game will stop updating when the pause menu is active.
        /// 
        /// When we are connected to the network, we can't pause or bring up the
        /// menu, so the game timer should continue to run.
        /// </summary>
        public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
        {
            // Passing false keeps this screen from transitioning off while the pause menu covers
            // it; the darkening is done through pauseAlpha instead.
            base.Update( gameTime, otherScreenHasFocus, false );

            // Gradually fade in or out depending on whether we are covered by the pause screen
            if ( coveredByOtherScreen )
                pauseAlpha = Math.Min( pauseAlpha + 1f / 32, 1 );
            else
                pauseAlpha = Math.Max( pauseAlpha - 1f / 32, 0 );

            if ( IsActive )
            {
                float elapsedSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
                // The range test below relies on Scored through WonGame being declared next to
                // each other in PlayField.OutputMessage.
                PlayField.OutputMessage outputMessage = playField.Update( elapsedSeconds );

                // In a session, the first local gamer's index is used. Without one, quitting goes
                // through the confirmation box in OnQuitGame.
                if ( outputMessage == PlayField.OutputMessage.ReturnToLobby )
                {
                    // Return to the lobby
                    if ( networkSession != null )
                        OnReturnToLobby( this, new PlayerIndexEventArgs( networkSession.LocalGamers[0].SignedInGamer.PlayerIndex ) );

                    // There should always be a controlling player, but better safe than sorry...
                    else if ( ControllingPlayer.HasValue )
                        OnQuitGame( this, new PlayerIndexEventArgs( ControllingPlayer.Value ) );
                    else
                        OnQuitGame( this, new PlayerIndexEventArgs( PlayerIndex.One ) );
                }
                else if ( outputMessage >= PlayField.OutputMessage.Scored
                        && outputMessage <= PlayField.OutputMessage.WonGame )
                {
                    // Play a video sequence

                    if ( videoPlayers != null )
                    {
                        // The running video is stopped before the index switches, so only one clip
                        // plays at a time.
                        videoPlayers[crtIdxVid].Stop();
                        // WonRound picks uniformly among indices 4, 5 and 6: Next's upper bound is
                        // exclusive, hence the + 1.
                        if ( outputMessage == PlayField.OutputMessage.Scored )
                            crtIdxVid = IdxVidScore;
                        else if ( outputMessage == PlayField.OutputMessage.ScoredBig )
                            crtIdxVid = IdxVidScoreBig;
                        else if ( outputMessage == PlayField.OutputMessage.ScoredBiggest )
                            crtIdxVid = IdxVidScoreBiggest;
                        else if ( outputMessage == PlayField.OutputMessage.WonRound )
                            crtIdxVid = randomVid.Next( IdxVidWonRound1, IdxVidWonRound3 + 1 );
                        else if ( outputMessage == PlayField.OutputMessage.WonGame )
                            crtIdxVid = IdxVidWonGame;

                        videoPlayers[crtIdxVid].Play();
                    }
                }
            }

            // If the network session went back to the lobby, show the lobby screen.
            if ( networkSession != null && !IsExiting )
            {
                // This is how clients follow the host's EndGame. The IsExiting guard above stops
                // it from firing again once this screen is leaving.
                if ( networkSession.SessionState == NetworkSessionState.Lobby )
                {
                    // Go to the lobby screen.
                    LoadingScreen.Load( ScreenManager, true, ControllingPlayer,
                        new LobbyBackgroundScreen(),
                        new LobbyScreen( networkSession ) );
                }
            }

            // Video processing
            if ( videoPlayers != null )
            {
                // A one-shot clip that has ended is rewound and playback returns to IdxVidNormal.
                if ( videoPlayers[crtIdxVid].Finished )
                {
                    videoPlayers[crtIdxVid].PrepareForNextTime();
                    crtIdxVid = IdxVidNormal;
                    videoPlayers[IdxVidNormal].Play();
                }

                // Every player is updated, not just the current one.
                for ( int i = 0; i < videoPlayers.Length; i++ )
                    videoPlayers[i].Update();
            }
        }

        public override void Draw( GameTime gameTime )
        {
            IGraphicsAccess graphicsAccess = ScreenManager;

            Useful.BeginSpriteDraw( graphicsAccess );

            Texture2D background;
            if ( videoPlayers != null )
                background = videoPlayers[crtIdxVid].FrameTex;
            else
                background = AssetsLibrary.GetTexture( AssetsLibrary.Textures.Background );
            Rectangle fullscreen = new Rectangle( 0, 0, Resolution.VirtWidth, Resolution.VirtHeight );
            graphicsAccess.SpriteBatch.Draw( background, fullscreen, Color.White );

            Useful.EndSpriteDraw( graphicsAccess );

            // Draw the PlayField
            playField.Draw( graphicsAccess );

            // If the game is transitioning between screens, or if it is paused, we fade it out
            if ( TransitionPosition > 0 || pauseAlpha > 0 )
            {
                // Worked example: fully on screen (TransitionAlpha 1) and fully paused (pauseAlpha
                // 1) gives Lerp(0, 1, 0.5) = 0.5, half dark. Not paused, halfway through the
                // transition, gives 0.5 from the transition term alone.
                float alpha = MathHelper.Lerp( 1f - TransitionAlpha, 1f, pauseAlpha / 2 );

                ScreenManager.FadeBackBufferToBlack( alpha );
            }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Event handler for when the user selects the "Restart" menu entry.
        /// </summary>
        void OnRestartGame( object sender, PlayerIndexEventArgs e )
        {
            // Unpause all the PauseMenuScreen(s)
            GameScreen[] screens = ScreenManager.GetScreens();
            // Scans from the top of the stack and closes only the topmost PauseMenuScreen.
            for ( int i = screens.Length - 1; i >= 0; --i )
                if ( screens[i] is PauseMenuScreen )
                {
                    screens[i].ExitScreen();
                    break;
                }

            playField.PrepareStartGame();
        }

        /// <summary>
        /// Event handler for when the user selects the "Quit" menu entry.
        /// </summary>
        void OnQuitGame( object sender, PlayerIndexEventArgs e )
        {
            // Quitting needs confirmation; accepting replaces the whole stack with the main menu.
            MessageBoxScreen confirmQuitMessageBox = new MessageBoxScreen( Resources.ConfirmQuitGame );

            confirmQuitMessageBox.Accepted += delegate( object send, PlayerIndexEventArgs eve )
            {
                ScreenManager.ReturnToMainMenu( null );
            };

            // Shown to the controlling player, not to e.PlayerIndex.
            ScreenManager.AddScreen( confirmQuitMessageBox, ControllingPlayer );
        }

        void OnQuitSession( object sender, PlayerIndexEventArgs e )
        {
            NetworkSessionComponent.LeaveSession( ScreenManager, new EventHandler( OnLeavingSession ), e.PlayerIndex, false );
        }

        /// <summary>
        /// Event handler for when the user selects the "Return to Lobby" menu entry.
        /// Available for game host only.
        /// </summary>
        void OnReturnToLobby( object sender, PlayerIndexEventArgs e )
        {
            // Requires networkSession to be non-null. In tournament mode, returning to the lobby
            // becomes leaving the session.
            if ( !TournamentComponent.IsTournamentOn )
            {
                if ( networkSession.SessionState == NetworkSessionState.Playing )
                {
                    OnLeavingSession( this, e );
                    // EndGame puts the session back in the Lobby state, which Update then detects
                    // to load the lobby screen on every machine.
                    networkSession.EndGame();
                }
            }
            else
            {
                OnQuitSession( sender, e );
            }
        }

        void OnVoiceSettings( object sender, PlayerIndexEventArgs e )
        {
            // Unpause all the PauseMenuScreen(s)
            GameScreen[] screens = ScreenManager.GetScreens();
            for ( int i = screens.Length - 1; i >= 0; --i )
                if ( screens[i] is PauseMenuScreen )
                {
                    screens[i].ExitScreen();
                    break;
                }

            // The voice screen reads and changes mute state through the PlayField's delegates.
            ScreenManager.AddScreen( new VoiceSettingsScreen( networkSession, playField.GetMutedGamer, playField.MuteGamer ), e.PlayerIndex );
        }

        void OnLeavingSession( object sender, EventArgs e )
        {
            // Seems sufficient not to do anything special here.
        }

        #endregion

        // Videos processing
        const int IdxVidNormal = 0;
        const int IdxVidScore = 1;
        const int IdxVidScoreBig = 2;
        const int IdxVidScoreBiggest = 3;
        /// <summary>
        /// WonRound1 to WonRound3 must stay consecutive, because a won round picks randomly across
        /// that range.
        /// </summary>
        const int IdxVidWonRound1 = 4;
        const int IdxVidWonRound2 = 5;
        const int IdxVidWonRound3 = 6;
        const int IdxVidWonGame = 7;

        /// <summary>
        /// When set, the array needs an entry for every index 0 through 7. crtIdxVid starts at 0,
        /// which is IdxVidNormal.
        /// </summary>
        CustomVideoPlayer[] videoPlayers = null;
        int crtIdxVid;          // index of the current playing video
        System.Random randomVid;
    }
}
