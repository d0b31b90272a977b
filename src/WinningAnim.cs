using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    #region WinningAnim

    /// <summary>
    /// Responsible for animating the winning hand.
    /// </summary>
    internal sealed class WinningAnim : IDisposable
    {
        #region Public properties

        /// <summary>
        /// Null when the round ended with no winner (negative index), so callers must check before
        /// using the winner's score or name.
        /// </summary>
        public Player Winner { get { return idxWinner >= 0 ? players[idxWinner] : null; } }

        #endregion

        #region Ctor and Dtor

        /// <summary>
        /// A negative idxWinner skips the whole scoring sequence and goes straight to the summary;
        /// addedScore is only kept when the winner already has a positive score.
        /// </summary>
        public WinningAnim(PlayField parent, ArrayR<Player> players, int idxWinner, int addedScore)
        {
            this.parent = parent;
            this.players = players;
            this.idxWinner = idxWinner;

            // No winner means the game was terminated (last player abandoned).
            if (idxWinner >= 0)
            {
                // Winner may get no score.
                if (Winner.Score > 0)
                    this.addedScore = addedScore;
                else
                    this.addedScore = 0;

                // A player who reaches +200 is a game winner.
                gameWon = Winner.Score + this.addedScore >= PlayField.MinScoreToWinGame;

                // Zero tiles mean the player is the winner by domino.
                dominoed = Winner.NumTiles == 0;

                #region Scores stuff

                // The winning animation message.
                phase = PhaseWinnerTextStartFly;

                // 0: Show the winner message and risen the trail up.
                // 1: Scores obtaining animation (one by one increase done by discrete intervals).
                scoreEffects = new ArrayR<ScoreEffectEx>(2, 8);
                // The same list is reused for both effects and cleared in between, so each effect
                // must take what it needs from it at construction.
                LinkedList<ScoreEffectParams> points = new LinkedList<ScoreEffectParams>();

                // 1a: Climb up the winner message trail.
                Vector2 startPos = Winner.GetScorePosVirtScreenSpace(false);
                points.AddLast(new ScoreEffectParams(0, startPos.X, startPos.Y, 0.5f));
                points.AddLast(new ScoreEffectParams(0, startPos.X,
                    startPos.Y + Winner.VerticalSign * TextOffsetY, 1000f));

                string message = Winner.NumTiles == 0 ? Resources.WinnerDomino : Resources.Winner;
                scoreEffects[IdxWinnerText] = new ScoreEffectEx(message, TextOffsetY, points,
                    1000f);
                points.Clear();

                // 1b: Added score display.
                posAddedScore = Winner.GetScorePosVirtScreenSpace(true);
                points.AddLast(new ScoreEffectParams(addedScore,
                    posAddedScore.X, posAddedScore.Y, 1000f));
                // Slot 1 holds the running "+N" total that each counted tile adds to; it stays
                // blank until the first tile's score arrives.
                scoreEffects[IdxAddedScoreText] = new ScoreEffectEx("", 0f, points, 1f);

                #endregion

                SoundEngine.PlaySFX(AssetsLibrary.SFX.WinText);
            }
            else
            {
                // Empty effect list, so the draw and update loops do nothing and the winner-text
                // indexes are never touched on this path.
                scoreEffects = new ArrayR<ScoreEffectEx>(0);

                PrepareDeploySummary();
                phase = PhaseDeploySummary;
            }

            // Initialize summary positions.
            deployedPosSummary = new Vector2((Resolution.VirtWidth - SummaryWidth) / 2,
                (Resolution.VirtHeight - SummaryHeight) / 2);
            // Retracted is one full virtual screen height below the deployed position, so the
            // panel slides in from off screen.
            retractedPosSummary = new Vector2(deployedPosSummary.X, deployedPosSummary.Y + Resolution.VirtHeight);

            posSummary = retractedPosSummary;
        }

        public void Dispose()
        {
        }

        #endregion

        #region Simulation

        /// <summary>
        /// Returns false only once the summary has fully retracted; the phase value decides which
        /// branch runs, and the effects are updated every frame afterwards.
        /// </summary>
        public bool Update(float dt)
        {
            #region Scores stuff

            // Determine whether we're in a score effect phase.
            float localPhase = phase;

            // Winning message.
            // Trail goes up and gat retrieved.
            // Nothing to do here.
            if (localPhase < PhaseWinnerTextEndFly)
            {
                // The winner-text fly lasts 1.2 seconds of real time: the phase runs from -1000 to
                // -998.8.
                phase += dt;

                if (phase >= PhaseWinnerTextEndFly)
                {
                    // Avoid waiting a virtually infinite amount of time if no score added. :)
                    if (addedScore > 0)
                    {
                        #region Calculate idxPlayerAdd

                        // The phase number when the animation starts is:
                        // -(num tiles of all players with less idx than the winner) - 1

                        // Compute total tiles.
                        int totalTiles = 0;

                        // Indexes greater than the winner.
                        int i = idxWinner + 1;

                        // Counting starts with the player after the winner and wraps to index 0,
                        // so tiles are collected in seat order around the table.
                        if (i < players.Count)
                        {
                            // Put the idx of the first player to take tiles from.
                            idxPlayerAdd = i;

                            // Accumulate the remainning tiles.
                            for (; i < players.Count; i++)
                                totalTiles += players[i].NumTiles;
                        }
                        else
                            idxPlayerAdd = 0; // If the "winner" was the last, start at 0.

                        // Indexes less than the winner.
                        for (i = 0; i < idxWinner; i++)
                            totalTiles += players[i].NumTiles;

                        #endregion
                        #region Init counter

                        // Setup where to start to count the tiles.
                        idxPlayerTileAdd = 0;

                        // Set the phase to the beginning of the animation -although it will be updated later.
                        phase = -totalTiles - 1f;

                        #endregion
                    }
                    else
                    {
                        // Early ends the score counting.
                        phase = PhaseStartMaintainText;
                    }
                }
            }
            // Another player gets a point in his score.
            // The winner computed his score based on the numbers.
            // Update the text position, the FX animation and the winner score when each effect ends.
            else if (localPhase < PhaseSubtractScore)
            {
                // Each whole unit of phase releases one tile, so two tiles are counted per second;
                // with 7 tiles left the phase climbs from -8 to 0 in 4 seconds.
                phase += dt * SpeedPhaseAddScores;
                int lastPhase = (int)Math.Floor(localPhase);
                int crtPhase = (int)Math.Floor(phase);

                // Several tiles can be released in one frame when dt is large; the loop catches up
                // on every integer the phase crossed.
                for (lastPhase++; lastPhase <= crtPhase; lastPhase++)
                {
                    // Empty hands are skipped by moving to the next player, and the loop stops on
                    // reaching the winner so it can never spin forever.
                    do
                    {
                        // Get the tile from the crt player (others).
                        DominoTile tile = players[idxPlayerAdd].GetTile(idxPlayerTileAdd);

                        if (tile == null)
                        {
                            // If the current player is depleted, go on and get the tile from next player.
                            idxPlayerAdd = idxPlayerAdd + 1 >= players.Count ? 0 : idxPlayerAdd + 1;
                            idxPlayerTileAdd = 0;
                        }
                        else
                        {
                            // Show the tile face up and indented.
                            parent.DeselectCurrentTile();
                            parent.SelectAndIndentTile(tile, players[idxPlayerAdd]);

                            float sign = players[idxPlayerAdd].VerticalSign;

                            // Point at tile.
                            Vector3 position = parent.GetVirtScreenCoordsPlayer(tile.Pos);
                            position.Y += sign * TileScoreStartOffsetY;

                            LinkedList<ScoreEffectParams> points = new LinkedList<ScoreEffectParams>();
                            points.AddLast(new ScoreEffectParams(tile.SumNumbers, position.X, position.Y,
                                0.2f));

                            // Move up a little bit.
                            position.Y += sign * 50f;
                            points.AddLast(new ScoreEffectParams(0, position.X, position.Y, 0f));

                            // Go to the winner's score.
                            points.AddLast(new ScoreEffectParams(0, posAddedScore.X, posAddedScore.Y, 0f));

                            // Add the effect to the list.
                            scoreEffects.Add(new ScoreEffectEx(points, 1000f, 0f));

                            SoundEngine.PlaySFX(AssetsLibrary.SFX.WinCount);
                            idxPlayerTileAdd++;
                            break;
                        }

                        // We check if we get back to start to avoid an infinite loop
                        // when all players have no more tiles, what should not happen really.
                    } while (idxPlayerAdd != idxWinner);

                    // Phase 0 is reached after the last tile: -totalTiles - 1 plus one step per
                    // tile lands exactly on 0.
                    if (lastPhase == 0)
                    {
                        // Jumping straight to PhaseSubtractScore keeps a large dt from running
                        // past the counting phase.
                        phase = PhaseSubtractScore;
                        parent.DeselectCurrentTile();
                        break;
                    }
                }
            }
            else if (localPhase == PhaseSubtractScore)
            {
                // Switch for a new phase before the game ends on a game win.
                // Avoid presing a button when more score effects are pending.
                phase = PhaseSetScore;
            }
            // Wait for the score FXs to vanish and then proceed on updating the score.
            else if (localPhase == PhaseSetScore)
            {
                // We need one score effect (order may change) to do this.
                if ((scoreEffects.Count == IdxAddedScoreText + 1) ||  // Pending effects not counted.
                    (scoreEffects.Count == IdxAddedScoreText + 2 &&   // One pending effect.
                    scoreEffects[IdxAddedScoreText + 1].ScoreRetrieved))
                {
                    // Setting crtAddedScore to the full total keeps the "+N" text shown, and
                    // updated each frame, while it flies to the winner's score.
                    crtAddedScore = addedScore;

                    #region Create destiny effect

                    // Get the winner score position (to return the effect with the proper score).
                    Vector2 destiny = Winner.GetScorePosVirtScreenSpace(false);

                    scoreEffects[IdxAddedScoreText].AddNewDestination(
                        new ScoreEffectParams(0, destiny.X, destiny.Y, 0f), 0.5f);

                    scoreEffects[IdxAddedScoreText].GoToNextDestination();

                    #endregion

                    scoreEffects[IdxAddedScoreText].SetText(null, 0.8f);

                    phase = PhaseStartMaintainText;
                }
            }
            // Update the score effects.
            // The score effects with the added scores die when they arrive at the destiny.
            else if (localPhase == PhaseStartMaintainText)
            {
                // The winner's score is raised only when the "+N" text reaches it, so the
                // displayed number changes on arrival.
                if (scoreEffects[IdxAddedScoreText].ReachedTheEndDest())
                {
                    // Terminate the score-retrieval effects, leaving only the winning text.
                    scoreEffects[IdxAddedScoreText].Terminate();
                    scoreEffects[IdxWinnerText].Terminate();

                    // Update score display.
                    Winner.AddScore(addedScore);

                    phase = PhaseEndMaintainText;
                }
            }
            else if (localPhase == PhaseEndMaintainText)
            {
                // In order to deploy the summary the score effects must terminate.
                if (scoreEffects.Count == 0)
                {
                    // Runs once, when every effect has been removed, so the summary order is
                    // computed from the final scores.
                    PrepareDeploySummary();

                    phase = PhaseDeploySummary;
                }
            }
            // Deploy the summary.
            else if (localPhase >= PhaseDeploySummary)
            {
                phase += dt;

                // localPhase is the value from before this frame's step, so the final deploy or
                // retract frame snaps to the exact end position.
                if (localPhase < PhaseEndDeploySummary)
                {
                    if (phase >= PhaseEndDeploySummary)
                        posSummary = deployedPosSummary;
                    else
                        posSummary = retractedPosSummary +
                            GetAnimFactorWithAcc(PhaseDeploySummary, PhaseEndDeploySummary) *
                            (deployedPosSummary - retractedPosSummary);
                }
                else if (localPhase >= PhaseRetractSummary)
                {
                    // The deployed panel stays still from 7.1 to 15.1, which is 8 seconds, then
                    // retracts over 0.6 seconds.
                    if (phase >= PhaseEnd)
                        // Ask for ending the win phase.
                        // The game will exit the win mode on the next win Update.
                        return false;

                    posSummary = deployedPosSummary +
                            GetAnimFactorWithAcc(PhaseRetractSummary, PhaseEnd) *
                            (retractedPosSummary - deployedPosSummary);
                }
            }

            #endregion

            #region Update effects

            // Iterates backwards because ReplaceWithLast moves the last item into slot i, which
            // has already been visited.
            for (int i = scoreEffects.Count - 1; i >= 0; i--)
            {
                bool alive;
                ScoreEffectEx effect;

                if (i == IdxAddedScoreText)
                {
                    // The "+N" effect does not move until the first tile score has arrived.
                    if (crtAddedScore == 0)
                        continue;

                    effect = scoreEffects[i];
                    alive = effect.Update(dt);
                }
                else
                {
                    effect = scoreEffects[i];
                    alive = effect.Update(dt);

                    // Update current score visualization.
                    if (i != IdxWinnerText)
                    {
                        int score = effect.GetFinalScore();

                        // A negative result means the tile effect has not yet delivered its score;
                        // a non-negative one is added once.
                        if (score >= 0)
                        {
                            crtAddedScore += score;
                            scoreEffects[IdxAddedScoreText].SetText("+" + crtAddedScore.ToString(),
                                0.8f);
                        }
                    }
                }

                // Remove the sprite from the visualization list if it is no more alive.
                // Unnecessary particles will go to the free list,
                // increasing the pool potential.
                if (!alive)
                    scoreEffects.ReplaceWithLast(i);
            }

            #endregion

            return true;
        }

        #endregion

        #region Visualization

        public void DrawTextAndSprites(IGraphicsAccess ga)
        {
            // The score effects and the summary panel are never drawn together; the summary phase
            // replaces them.
            if (phase < PhaseDeploySummary)
            {
                foreach (ScoreEffectEx effect in scoreEffects)
                    effect.DrawText(ga);
            }
            else
            {
                Texture2D tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.SummaryPanel);

                // Summary BG.
                ga.SpriteBatch.Draw(tex, posSummary, SummaryRct, Color.White);

                // Player's avatar.
                Vector2 pos = posSummary;
                pos.X += XBorder;
                pos.Y += YFirstPlayer;

                foreach (Player player in orderedPlayers)
                {
                    tex = player.GetGamerPicture();
                    // The origin is the picture centre and the scale maps half its size to 40, so
                    // every avatar is drawn 80 units wide whatever its source size.
                    float width = tex.Width / 2;
                    float height = tex.Height / 2;
                    Vector2 scale = new Vector2(DimOver2PlayerPicture / width, DimOver2PlayerPicture / height);
                    ga.SpriteBatch.Draw(tex, pos, default(Rectangle?), Color.White, 0f,
                        new Vector2(width, height), scale, SpriteEffects.None, 0f);

                    pos.Y += YIncPlayers;
                }

                // Title.
                Color col = new Color(120, 200, 255);

                SpriteFont font = ga.GameFont;

                string title = gameWon ? Resources.GameSummary :
                    string.Format(Resources.RoundSummary, parent.RoundNumber);

                Useful.DrawStringCentered(ga, title, font, posSummary + TitlePos, 1f, col);

                // Player info.

                float textScale = 0.8f;
                pos.X = posSummary.X;
                pos.Y = posSummary.Y + YFirstPlayer;
                tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.SummaryPanel);

                foreach (Player player in orderedPlayers)
                {
                    // BG.
                    ga.SpriteBatch.Draw(tex, pos, PlayerRct, Color.White, 0f,
                        new Vector2(0, PlayerRct.Height / 2), 1f, SpriteEffects.None, 0f);

                    // Player's gametag.
                    Color color = parent.IsLocal(player) ? GameScreen.SelectedEntryColor : col;
                    Useful.DrawStringCentered(ga, player.Gamertag, font, posSummary.X + XGamertag, pos.Y,
                        textScale, color, true);

                    // Round score.
                    Useful.DrawStringCentered(ga, player.RoundScore.ToString(), font,
                        new Vector2(posSummary.X + XRoundScore, pos.Y), textScale, color);

                    // Total score.
                    Useful.DrawStringCentered(ga, player.Score.ToString(), font,
                        new Vector2(posSummary.X + XTotalScore, pos.Y), textScale, color);

                    // Add winner/abandoned tag.
                    if (player.Abandoned)
                    {
                        string message = Resources.Abandoned;
                        Vector2 size = font.MeasureString(message);

                        // Rotate the tag to make more sense.
                        ga.SpriteBatch.DrawString(font, message, new Vector2(posSummary.X + XWinnerTag, pos.Y),
                            Color.Red, -0.3926991f, size * 0.5f, textScale, SpriteEffects.None, 0f);
                    }
                    else if (player == Winner)
                    {
                        string winnerTag = null;

                        // The game-win tag takes precedence; a plain round win that was not by
                        // domino gets no tag.
                        if (gameWon)
                            winnerTag = Resources.Winner;
                        else if (dominoed)
                            winnerTag = Resources.WinnerDomino;

                        if (winnerTag != null)
                        {
                            // Rotate the tag to make more sense.
                            Vector2 size = font.MeasureString(winnerTag);

                            ga.SpriteBatch.DrawString(font, winnerTag,
                                new Vector2(posSummary.X + XWinnerTag, pos.Y), WinnerTagColor,
                                -0.3926991f, size * 0.5f, textScale, SpriteEffects.None, 0f);
                        }
                    }

                    pos.Y += YIncPlayers;
                }
            }
        }

        public void DrawFx(IGraphicsAccess ga)
        {
            if (phase < PhaseDeploySummary)
            {
                foreach (ScoreEffectEx effect in scoreEffects)
                    effect.DrawFX(ga);
            }
        }

        public void DrawGameOver(IGraphicsAccess ga)
        {
            #region On-screen

            Vector2 pos = Resolution.ViewToVirtScreen(0, 200f);

            Useful.DrawStringCentered(ga, Resources.GameWinner, ga.GameFont, pos, 1f, MessageColor);
            pos.Y += 30f;
            Useful.DrawStringCentered(ga, Winner.Gamertag, ga.GameFont, pos, 1f, MessageColor);

            #endregion
        }

        #endregion

        #region Privates

        #region Constants

        /// <summary>
        /// Phases must stay in ascending order: Update picks its branch by comparing against these
        /// values, and the tile counting uses the negative range up to 1.
        /// </summary>
        private const float PhaseWinnerTextStartFly = -1000f;
        private const float PhaseWinnerTextEndFly = -998.8f;
        private const float PhaseSubtractScore = 1f;
        private const float PhaseSetScore = 2f;
        private const float PhaseStartMaintainText = 3f;
        private const float PhaseEndMaintainText = 5.5f;
        private const float PhaseDeploySummary = 6.5f;
        private const float PhaseEndDeploySummary = 7.1f;
        private const float PhaseRetractSummary = 15.1f;
        private const float PhaseEnd = 15.7f;
        private const float SpeedPhaseAddScores = 2f;
        /// <summary>
        /// Must match PhaseEndDeploySummary - PhaseDeploySummary, so the summary sound starts as
        /// the panel lands.
        /// </summary>
        private const float DeployRetractSummaryTime = 0.6f;

        private const float TileScoreStartOffsetY = 70;
        private const float TileScoreEndOffsetY = 120;   // The remaining is from the winning text.
        private const float TextOffsetY = 120;

        private const int IdxWinnerText = 0;
        private const int IdxAddedScoreText = 1;

        #region Summary

        private const int SummaryWidth = 800;
        private const int SummaryHeight = 500;
        private static readonly Rectangle SummaryRct = new Rectangle(0, 0, SummaryWidth, SummaryHeight);
        private static readonly Rectangle PlayerRct = new Rectangle(0, 505, 800, 90);
        private static readonly Vector2 TitlePos = new Vector2(SummaryWidth / 2, 60);
        private static readonly Color MessageColor = PlayField.TextMessageColor;
        private static readonly Color WinnerTagColor = new Color(5, 180, 100);

        private const int XBorder = 90;
        private const int YFirstPlayer = 150;
        private const int YIncPlayers = 90;
        private const int DimOver2PlayerPicture = 40;
        private const int XGamertag = 150;
        private const int XTotalScore = 696;
        private const int XRoundScore = 596;
        private const int XWinnerTag = 496;

        #endregion

        #endregion

        #region Members

        #region Data from where the animation is constructed from

        private PlayField parent;

        // Players show more than the round winning player, but just for that round statistics.
        private ArrayR<Player> players;

        // When winner by domino obtains zero point.
        // When player is abandoned.
        private bool gameWon;
        private bool dominoed;
        private int addedScore;

        private LinkedList<Player> orderedPlayers;

        #endregion
        #region Animation

        // Current phase of the anim.
        // Set positions take into account this value.
        private float phase;

        #region Turn Win

        // Currently updated score.
        private int crtAddedScore;
        // Player to retrieve the tiles from and the tiles index.
        private int idxPlayerAdd;
        private int idxPlayerTileAdd;

        #endregion
        #region Summary

        private Vector2 posSummary;
        private Vector2 deployedPosSummary;
        private Vector2 retractedPosSummary;

        #endregion

        #endregion
        #region Visualization

        // Index of the winning player.
        // Needed when winner is subtracted points.
        private int idxWinner;

        // Effects of scores related to each player.
        // 0: An effect showing the winner message and then dissipating.
        // 1: An effect converging to the winner score showing incremental scores.
        private ArrayR<ScoreEffectEx> scoreEffects;
        // The position of the added score effect.
        private Vector2 posAddedScore;

        #endregion

        #endregion

        /// <summary>
        /// Insertion sort, descending by round score then total score, or by total then round score
        /// once the game is won. Ties go before the entry already placed.
        /// </summary>
        private void PrepareDeploySummary()
        {
            #region Prepare the descending order of players for the summary

            orderedPlayers = new LinkedList<Player>();
            foreach (Player player in players)
            {
                // Search for the proper place.
                LinkedListNode<Player> node = orderedPlayers.First;
                while (node != null)
                {
                    Player placed = node.Value;

                    if (!gameWon)
                    {
                        if (player.RoundScore > placed.RoundScore)
                        {
                            orderedPlayers.AddBefore(node, player);
                            break;
                        }
                        else if (player.RoundScore == placed.RoundScore)
                        {
                            // We use others here since we want to tag the winner appropriately
                            // in case of a smooth (after -1 applied) winning.
                            if (player.Score >= placed.Score)
                            {
                                orderedPlayers.AddBefore(node, player);
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (player.Score > placed.Score)
                        {
                            orderedPlayers.AddBefore(node, player);
                            break;
                        }
                        // In case of draw, the proper winner will be tagged.
                        else if (player.Score == placed.Score)
                        {
                            if (player.RoundScore >= placed.RoundScore)
                            {
                                orderedPlayers.AddBefore(node, player);
                                break;
                            }
                        }
                    }

                    node = node.Next;
                }

                // Add it last if no place was found.
                if (node == null)
                    orderedPlayers.AddLast(player);
            }

            #endregion

            // Picks one of the summary sounds following Summary1; the enum values must be
            // consecutive.
            int summSound = Useful.RandomInt(0, 6);
            SoundEngine.PlaySFX(AssetsLibrary.SFX.WinSummary1 + summSound, DeployRetractSummaryTime);
        }

        private float GetAnimFactor(float startPhase, float endPhase)
        {
            return (phase - startPhase) / (endPhase - startPhase);
        }

        /// <summary>
        /// Cosine ease-in-out: 0 at the start phase, 1 at the end phase, with 0.5 at the midpoint.
        /// </summary>
        private float GetAnimFactorWithAcc(float startPhase, float endPhase)
        {
            float linearFactor = GetAnimFactor(startPhase, endPhase);
            // PI to 0.
            float angle = (1 - linearFactor) * (float)Math.PI;

            // 0 to 1.
            float outFactor = (float)(1.0 + Math.Cos(angle)) * 0.5f;
            return outFactor;
        }

        #endregion
    }

    #endregion
}
