using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// The game lobby screen keeps track of the list of people who have joined
    /// the session, and lets each player mark themselves as ready or not.
    /// </summary>
    sealed class LobbyScreen : GameScreen
    {
        #region Fields

        NetworkSession networkSession;     
        int scoreOnBoard;
        string selectedGamertag;

        #endregion

        #region Initialization

        /// <summary>
        /// Constructs the lobby screen
        /// </summary>
        public LobbyScreen(NetworkSession networkSession)
        {
            this.networkSession = networkSession;

            // The ScoreOnBoard session property can be unset, in which case the target score falls
            // back to 10.
            int? sobHolder = networkSession.SessionProperties[(int)SessionProp.OptionScoreOnBoard];
            scoreOnBoard = sobHolder.HasValue ? sobHolder.Value : Player.DefaultOnBoardScore10;

            // Wire up screen transition timings
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }

        #endregion

        #region Updating

        public override void Update(GameTime gameTime, bool otherScreenHasFocus,
                                                       bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Skipping this while exiting keeps the loading screen from being launched again
            // during this screen's transition off.
            if (!IsExiting)
            {
                // Every machine, host or not, moves to gameplay here once the session reports
                // Playing, whether the start was automatic or forced.
                if (networkSession.SessionState == NetworkSessionState.Playing)
                {
                    LoadingScreen.Load(ScreenManager, true, ControllingPlayer,
                                           new GameplayScreen(networkSession));
                }
                else
                {
                    // Automatic start needs a host, every gamer ready and at least two gamers. The
                    // forced start in HandleMenuSelect skips the readiness and count checks.
                    if (networkSession.IsHost && networkSession.IsEveryoneReady &&
                        networkSession.AllGamers.Count >= 2)
                        // more than one gamer is needed
                    {
                        networkSession.StartGame();
                    }
                }                    
            }
        }

        #endregion

        #region Handle Input

        /// <summary>
        /// Responds to user input, for either selecting ready, or leaving the session.
        /// </summary>
        public override void HandleInput(InputState input)
        {
            // See if one of our local players pressed a button.
            LocalNetworkGamer localGamer = networkSession.LocalGamers[0];
            PlayerIndex dummyIdx;
            // The host uses up and down to cycle through the remote gamers. A null selection means
            // the host's own entry has focus, and select and cancel then act on the host.
            if (localGamer.IsHost)
            {
                // this host is navigating between a remote gamer entries
                int changeNdx = 0;
                if (input.IsMenuDown(ControllingPlayer)) changeNdx = 1;
                else if (input.IsMenuUp(ControllingPlayer)) changeNdx = -1;
                if (changeNdx != 0)
                {
                    // there have to be at least another player in the lobby
                    int numGamers = networkSession.AllGamers.Count;
                    // With the host alone there is nothing to select, so the key press is ignored.
                    if (numGamers > 1)
                    {
                        int gIdx = 0;
                        int selectedIndex = -1; // remote selection index                      
                        // There is one slot per non-host gamer, in AllGamers order.
                        string[] names = new string[numGamers - 1];
                        foreach (NetworkGamer gamer in networkSession.AllGamers)
                        {
                            if (gamer.IsHost) continue;
                            // The selection is kept by gamertag rather than by index, so it
                            // follows the same gamer when others join or leave. If the selected
                            // gamer has left, selectedIndex stays -1 and selection restarts as if
                            // nothing were selected.
                            if (selectedGamertag == gamer.Gamertag)
                                selectedIndex = gIdx;
                            names[gIdx++] = gamer.Gamertag;
                        }

                        // ok, change the current index
                        if (selectedIndex == -1)
                        {
                            // From no selection, down picks the first remote gamer and up picks
                            // the last.
                            if (changeNdx == 1) selectedGamertag = names[0];
                            else selectedGamertag = names[names.Length - 1];
                        }
                        else
                        {
                            selectedIndex += changeNdx;
                            // Stepping past either end returns focus to the host. For example,
                            // with 3 names, index 2 plus 1 gives 3, which clears the selection.
                            if (selectedIndex == -1 || selectedIndex >= names.Length)
                                selectedGamertag = null;
                            else
                                selectedGamertag = names[selectedIndex];
                        }
                    }
                }
                else
                {
                    if (selectedGamertag == null)
                    {
                        if (input.IsMenuSelect(ControllingPlayer, out dummyIdx))
                        {
                            HandleMenuSelect(localGamer);
                        }
                        else if (input.IsMenuCancel(ControllingPlayer, out dummyIdx))
                        {
                            HandleMenuCancel(localGamer);
                        }
                    }
                    else
                    {
                        // While a remote gamer is selected, select asks to remove that gamer and
                        // cancel is ignored.
                        if (input.IsMenuSelect(ControllingPlayer, out dummyIdx))
                        {
                            MessageBoxScreen confirmRemoveGamerMessageBox = new MessageBoxScreen(Resources.ConfirmRemoveGamer);
                            // The gamertag is read when the box is accepted. If no gamer has it by
                            // then, nothing is removed, but the selection is still cleared.
                            confirmRemoveGamerMessageBox.Accepted +=
                                (_, e) =>
                                {
                                    foreach (NetworkGamer gamer in networkSession.AllGamers)
                                    {
                                        if (selectedGamertag == gamer.Gamertag)
                                        {
                                            // This removes the whole machine, so every gamer on
                                            // that machine leaves the session.
                                            gamer.Machine.RemoveFromSession();
                                            break;
                                        }
                                    }
                                    selectedGamertag = null;
                                };
                            ScreenManager.AddScreen(confirmRemoveGamerMessageBox, ControllingPlayer);
                        }
                    }
                }
            }
            else
            {
                if (input.IsMenuSelect(ControllingPlayer, out dummyIdx))
                {
                    HandleMenuSelect(localGamer);
                }
                else if (input.IsMenuCancel(ControllingPlayer, out dummyIdx))
                {
                    HandleMenuCancel(localGamer);
                }
            }
        }

        /// <summary>
        /// The first select marks the gamer ready. Once ready, only the host gets a further action,
        /// which is a prompt to force the start.
        /// </summary>
        void HandleMenuSelect(LocalNetworkGamer gamer)
        {
            if (!gamer.IsReady)
            {
                // Change our status to ready.
                gamer.IsReady = true;
            }
            else
            {
                // allow the host to force the game to start
                if (gamer.IsHost)
                {
                    MessageBoxScreen confirmStartGameMessageBox = new MessageBoxScreen(Resources.ConfirmForceStartGame);
                    confirmStartGameMessageBox.Accepted += ConfirmStartGameMessageBoxAccepted;
                    ScreenManager.AddScreen(confirmStartGameMessageBox, gamer.SignedInGamer.PlayerIndex);
                }
            }
        }

        void ConfirmStartGameMessageBoxAccepted(object sender, PlayerIndexEventArgs e)
        {
            // The session may already have left the lobby through the automatic start in Update
            // while the box was open. StartGame is only called from Lobby.
            if (networkSession.SessionState == NetworkSessionState.Lobby)
            {
                networkSession.StartGame();
            }
        }

        /// <summary>
        /// Cancel first withdraws readiness, and only a second cancel leaves the session.
        /// </summary>
        void HandleMenuCancel(LocalNetworkGamer gamer)
        {
            if (gamer.IsReady)
            {
                // Change our status to not ready.
                gamer.IsReady = false;
            }
            else
            {
                // Leave the lobby
                PlayerIndex playerIndex = gamer.SignedInGamer.PlayerIndex;

                NetworkSessionComponent.LeaveSession(ScreenManager, null,
                                                            playerIndex, true);
            }
        }

        #endregion

        #region Draw

        public override void Draw(GameTime gameTime)
        {
            IGraphicsAccess ga = ScreenManager;

            SpriteFont font = ga.MenuFont;

            int halfScreenWidth = Resolution.VirtWidthOver2;

            // this is the line height
            int lineSpacing = ga.MenuFont.LineSpacing;

            Vector2 position = new Vector2(0, 150 + lineSpacing / 4);

            // Transition from off to on.
            float transition = (float)Math.Pow(TransitionPosition, 2.0);

            // Squaring TransitionPosition eases the slide. Entries come in from the left by up to
            // 256 and leave to the right by up to 512. For example, a position of 0.5 gives 0.25,
            // which is a 64 pixel offset on the way in.
            if (ScreenState == ScreenState.TransitionOn)
                position.X -= transition * 256; // the newly displayed screen
            else
                position.X += transition * 512;  // the alredy displaying screen

            // The host always sits on the top row at Y 150, a quarter of the screen in from the
            // slid X.
            Vector2 hostPosition = new Vector2(position.X + halfScreenWidth / 2, 150);

            Useful.BeginSpriteDraw(ga);

            // the other gamers are listed below the host
            position.X = hostPosition.X;
            position.Y = hostPosition.Y + lineSpacing;

            // The host is drawn on its fixed row wherever it appears in AllGamers. Only remote
            // gamers advance the row.
            foreach (NetworkGamer gamer in networkSession.AllGamers)
            {
                if (gamer.IsHost)
                {
                    DrawGamer(gamer, hostPosition, halfScreenWidth);
                }
                else
                {
                    // Draw this gamer.
                    DrawGamer(gamer, position, halfScreenWidth);

                    // Move down for the next entry.
                    position.Y += lineSpacing;
                }
            }

            // Draw the menu title
            Useful.DrawStringCentered(ga, Resources.Lobby, font,
                                      Resolution.VirtWidthOver2, titleLocationY - 100 * transition,
                                      TitleScale, TitleColor);

            // display the score to reach
            string scoreText = string.Format(Resources.ScoreOnBoard, scoreOnBoard);
            Useful.DrawStringCentered(ga, scoreText, font, Resolution.VirtWidthOver2,
                                      titleLocationY + 25 - 100 * transition, 0.5f, EntryColor);

            Useful.EndSpriteDraw(ga);
        }

        void DrawGamer(NetworkGamer gamer, Vector2 position, float maxWidth)
        {
            SpriteBatch sb = ScreenManager.SpriteBatch;
            SpriteFont font = ScreenManager.MenuFont;

            float iconsWidth = 28; // image size for the next info

            // The briefInfo can be longer than the name and there won't be an ellipses; we need to cut it a decent length
            GamerInfo gi = GamersDatabase.GetGamerInfo(gamer);
            // The text width leaves room for the two icon columns drawn before it.
            string briefInfo = gi.GetBriefInfo(maxWidth - 2 * iconsWidth, font, gamer.IsHost);

            // Draw the gamer
            Color entryColor;
            // While a remote gamer is selected, only that entry is highlighted, in red with the
            // remove hint. Otherwise local gamers are highlighted.
            if (selectedGamertag != null)
            {
                if (gamer.Gamertag == selectedGamertag)
                {
                    entryColor = Color.Red;
                    briefInfo += Resources.RemoveGamer;
                }
                else
                    entryColor = EntryColor;
            }
            else
                entryColor = gamer.IsLocal ? SelectedEntryColor : EntryColor;

            entryColor *= TransitionAlpha;   // fade when transitioning

            Texture2D t = AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons);
            sb.Draw(t, position, GamerEntryRct, entryColor, 0, new Vector2(0, 15), new Vector2(1, 1.4f), SpriteEffects.None, 0);

            // Draw the remote gamer's ready status
            Vector2 iconOrigin = new Vector2(0, iconsWidth / 2);
            // The row has a ready icon column, then a voice icon column, then the text, each
            // iconsWidth apart. A missing icon still keeps its column.
            position.X += 8;  // move it a little into the position
            
            if (gamer.IsReady)
            {
                Texture2D t1 = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Ready);
                sb.Draw(t1, position, null, Color.Lime * TransitionAlpha, 0, iconOrigin, 1, SpriteEffects.None, 0);
            }
                
            position.X += iconsWidth;

            // Draw the remote voice status
            if (gamer.IsMutedByLocalUser)
            {
                Texture2D t1 = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Mute);
                sb.Draw(t1, position, null, Color.Red * TransitionAlpha, 0, iconOrigin, 1, SpriteEffects.None, 0);
            }
            else if (gamer.IsTalking)
            {
                Texture2D t1 = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Talking);
                sb.Draw(t1, position, null, Color.Yellow * TransitionAlpha, 0, iconOrigin, 1, SpriteEffects.None, 0);
            }
            else
            {
                if (gamer.HasVoice)
                {
                    Texture2D t1 = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Able);
                    sb.Draw(t1, position, null, Color.White * TransitionAlpha, 0, iconOrigin, 1, SpriteEffects.None, 0);
                }
            }

            // Draw the remote gamertag
            position.X += iconsWidth;
            // Using half the text height as the origin centres the text vertically on the row,
            // matching the icons' iconsWidth / 2 origin.
            float textOriginY = font.MeasureString(briefInfo).Y * 0.5f;                 
            sb.DrawString(font,briefInfo, position, entryColor, 0f, new Vector2(0, textOriginY), 1f, SpriteEffects.None, 0f);
        }
        #endregion
    }
}
