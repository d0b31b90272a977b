/*
 * Models one domino player: the hand of tiles laid out beside a corner panel, the score, and the
 * panel drawn in one of the four screen corners. ResetPlayerPos turns a corner given as ±1 signs
 * into view-space, screen-space and texture-atlas coordinates, and every layout helper mirrors its
 * offsets through SideSign, VerticalSign or GetLocalPos so that one set of constants serves all
 * four corners. The float field abandoned is a small state machine shared by the abandon animation
 * and the rearrange animation, which swaps the panel to the opposite vertical corner. The gamer
 * picture is fetched asynchronously and only becomes a texture inside DrawSprites.
 */
#region Using Statements
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
#endregion

namespace Domino
{
    sealed class Player : IDisposable
    {
        /// <summary>
        /// Static and writable, so one value applies to every player; CanAddScore reads it to
        /// decide whether a player with no score yet may start scoring.
        /// </summary>
        public static int MinOnBoardScore = DefaultOnBoardScore10;
        public const int DefaultOnBoardScore10 = 10;
        public const int DefaultOnBoardScore15 = 15;

        /// <summary>
        /// The positions below are offsets from the panel's screen corner, measured into the
        /// screen; GetLocalPos mirrors them for right or bottom corners.
        /// </summary>
        private static readonly Point DimHighlight = new Point(172, 138);
        private static readonly Vector2 DimHighlightOver2 = new Vector2(DimHighlight.X / 2, DimHighlight.Y / 2);
        private static readonly Vector2 TagPos = new Vector2(57.5f, 102);
        private static readonly Vector2 ScorePos = new Vector2(133, 102);
        private static readonly Vector2 MicPos = new Vector2(68, 68);
        private static readonly Rectangle PicturePos = new Rectangle(42, 42, 80, 80);
        private static readonly Vector2 AbandonBttnPos = new Vector2(115, 106);

        public static readonly Color[] ItfColors = new Color[] { new Color(177, 77, 218, 255), new Color(181, 74, 30, 255), new Color(22, 99, 224, 255), new Color(26, 156, 66, 255) };

        private const int CornerItf = 1;
        public const int WidthItf = 161;
        public const int HeightItf = 127;
        private const int WidthItfForTiles = 92;
        private const float TagWidth = 109;
        private const float ScoreIndentation = 80;

        /// <summary>
        /// Worked timeline: abandoning runs from 0.1 to 1.1 (one time unit), then is parked at
        /// 4321. Rearranging counts down from -100 to -101 while the panel retracts, jumps to -200
        /// and counts down to -201 while it deploys. DeployAnimPhase works out to -200.
        /// </summary>
        private const float AbandoningAnimOffset = 0.1f;
        private const float AbandoningAnimFinish = AbandoningAnimOffset + 1f;
        private const float AbandoningAnimComplete = 4321;
        private const float RetractAnimPhase = -100;
        private const float DeployAnimPhase = -2 * (-RetractAnimPhase);
        private const float DeployRetractAnimTime = 1;
        /// <summary>
        /// 92 * 1.75 = 161 units per time unit, equal to WidthItf, so over one time unit the panel
        /// slides by its full width.
        /// </summary>
        private const float SpeedDeployRetract = WidthItfForTiles * 1.75f;

        private string gamertag;
        private NetworkGamer networkGamer;
        private int score;
        private int roundScore;
        /// <summary>
        /// -1 means active, 0 means abandon pending (Abandoned and AbandonedDelayed both true), 0.1
        /// to 1.1 means the abandon animation is running, 4321 means it is complete, and -100 or
        /// below means rearranging.
        /// </summary>
        private float abandoned;
        private ArrayR<DominoTile> tiles;
        private Texture2D gamerPictureTex;
        private object gamerOrProfile;
        public string Gamertag { get { return gamertag; } }
        public NetworkGamer Gamer { get { return networkGamer; } }
        public int Score { get { return score; } }
        public int RoundScore { get { return roundScore; } }
        public Vector2 Pos { get { return pos; } }
        public float SideSign { get { return pos.X < 0 ? -1 : 1; } }
        public float VerticalSign { get { return pos.Y < 0 ? -1 : 1; } }
        public int NumTiles { get { return tiles.Count; } }
        public bool Abandoned { get { return abandoned >= 0; } }
        public bool AbandonedDelayed { get { return abandoned == 0; } }
        public bool IsRearranging { get { return abandoned <= RetractAnimPhase; } }

        // position in view space
        private Vector2 pos;
        // UV dimensions
        private Vector2 corner;
        /// <summary>
        /// Screen position of the panel's top-left pixel; it differs from corner by the panel size
        /// when the player sits on the right or bottom.
        /// </summary>
        private Vector2 upLeftCorner;
        /// <summary>
        /// Holds atlas quadrant indices only during ResetPlayerPos; afterwards it holds the
        /// direction signs GetLocalPos uses to offset into the screen. Zero means no position has
        /// been set yet, and DrawSprites then draws nothing.
        /// </summary>
        private Point relPos;
        /// <summary>
        /// Selects this corner's quadrant of the panel atlas; CornerItf skips a one-pixel border.
        /// </summary>
        private Rectangle uvRectangle;


        /// <summary>
        /// gamerOrGamertag is either a Gamer or a string. For a Gamer, the profile is fetched
        /// asynchronously and gamerOrProfile holds the gamer until OnGamerProfile replaces it with
        /// the profile.
        /// </summary>
        public Player(Point relativeViewSpacePos, object gamerOrGamertag)
        {
            // Any argument that is not a Gamer is cast to string, so only a Gamer or a string may
            // be passed.
            Gamer gamer = gamerOrGamertag as Gamer;
            if (gamer == null) gamertag = (string)gamerOrGamertag;
            else
            {
                gamertag = gamer.Gamertag;
                networkGamer = gamer as NetworkGamer;
                try
                {
                    gamerOrProfile = gamer;
                    gamer.BeginGetProfile(OnGamerProfile, null);
                }
                catch (Exception excep)
                {
                    string excep_ = excep.Message;
                    // Clearing the field makes DrawSprites fall back to the default picture.
                    gamerOrProfile = null;
                }
            }

            ResetAbandon();
            tiles = new ArrayR<DominoTile>(0, PlayField.NumTilesPerPlayer);
            ResetPlayerPos(relativeViewSpacePos);
        }

        public void Dispose()
        {
            if (gamerPictureTex != null)
            {
                gamerPictureTex.Dispose();
                gamerPictureTex = null;
            }
            if (gamerOrProfile != null) gamerOrProfile = null;
        }

        /// <summary>
        /// Point.Zero is ignored, leaving the current position. Example for (-1, 1): pos =
        /// (-VirtWidthOver2, VirtHeightOver2), view Y pointing up; quadrant (0, 0), so corner and
        /// upLeftCorner are both (0, 0); afterwards relPos = (1, 1), so offsets go right and down.
        /// For (1, -1): quadrant (1, 1), corner (VirtWidth, VirtHeight), upLeftCorner moved back by
        /// 161 x 127, relPos = (-1, -1).
        /// </summary>
        public void ResetPlayerPos(Point relativeViewSpacePos)
        {
            if (relativeViewSpacePos == Point.Zero) return;

            pos = new Vector2(relativeViewSpacePos.X * Resolution.VirtWidthOver2, relativeViewSpacePos.Y * Resolution.VirtHeightOver2);

            relPos = new Point((relativeViewSpacePos.X + 1) / 2, (1 - relativeViewSpacePos.Y) / 2);
            corner = new Vector2(relPos.X * Resolution.VirtWidth, relPos.Y * Resolution.VirtHeight);
            upLeftCorner = new Vector2(corner.X - relPos.X * WidthItf, corner.Y - relPos.Y * HeightItf);
            uvRectangle = new Rectangle(CornerItf + relPos.X * WidthItf, CornerItf + relPos.Y * HeightItf, WidthItf, HeightItf);

            relPos.X = -relativeViewSpacePos.X;
            relPos.Y = relativeViewSpacePos.Y;
        }

        /// <summary>
        /// Both positions are computed before the tile is added, so it gets the next free slot,
        /// index Count; the second pair is the indented variant of the same slot.
        /// </summary>
        public void AddTile(DominoTile tile, bool faceUp, float animTime)
        {
            Vector2 posTile = GetDefaultTilePos(tile, false);
            Vector2 posScreen = GetDefaultTilePos(tile, true);
            tile.TranslateRotateDeal(posTile.X, posTile.Y, 0, posScreen.X, posScreen.Y, faceUp, animTime);
            tiles.Add(tile);
        }

        public bool AllTilesAnimOver()
        {
            foreach (DominoTile tile in tiles)
                if (!tile.AnimOver) return false;
            return true;
        }

        /// <summary>
        /// For the local player this also sets every tile whose animation has finished to
        /// NotUsable, so the loop keeps going past the first unfinished tile.
        /// </summary>
        public bool AllTilesAnimOver(bool localPlayer)
        {
            if (localPlayer)
            {
                bool allOver = true;
                foreach (DominoTile tile in tiles)
                    if (tile.AnimOver)
                    {
                        if (tile.Usable != DominoTile.State.NotUsable)
                            tile.SetUsable(DominoTile.State.NotUsable, SideSign);
                    }
                    else allOver = false;
                return allOver;
            }
            else
                return AllTilesAnimOver();
        }

        /// <summary>
        /// Each tile after the removed one moves 2.6 units toward the player's side, exactly one
        /// slot in GetDefaultTilePos, which closes the gap.
        /// </summary>
        public void RemTile(DominoTile tile, float animTime)
        {
            int idx = tiles.FindByValue(tile);
            if (idx >= 0)
            {
                tiles.RemAt(idx);
                for (; idx < tiles.Count; idx++)
                    tiles[idx].TranslateWith(SideSign * 2.6f, 0, animTime);
            }
        }

        public void RemAllTiles()
        {
            tiles.Clear();
        }

        /// <summary>
        /// A tile that is not in the hand gets the next free slot, index Count. The row starts 92
        /// view units in from the panel edge, converted to tile units by dividing by 14.6. Slot i
        /// lies 1.3 + 2.6 i units toward the screen centre and 2.6 units toward the vertical
        /// centre. Example: slot 2 gives 6.5, indented 7.15 across and 6.5 vertical.
        /// </summary>
        public Vector2 GetDefaultTilePos(DominoTile tile, bool indented)
        {
            int idx = tiles.FindByValue(tile); if (idx < 0) idx = tiles.Count;

            Vector2 posTile;
            if (pos.X < 0) posTile = new Vector2(pos.X + WidthItfForTiles, pos.Y);
            else posTile = new Vector2(pos.X - WidthItfForTiles, pos.Y);

            posTile.X /= 14.6f; posTile.Y /= 14.6f;  // transform in tile space

            float xx = 1.3f + idx * 2.6f;
            float yy = 2.6f;
            if (indented) { xx += 0.65f; yy += 3.9f; }
            posTile.X -= SideSign * xx;
            posTile.Y -= VerticalSign * yy;
            return posTile;
        }

        /// <summary>
        /// Moves from the player position toward the screen centre by the score offset plus the
        /// given indent, in view space, where Y points up.
        /// </summary>
        public Vector2 GetScorePosViewSpace(float indentX, float indentY)
        {
            Vector2 localPos = new Vector2(
                Pos.X - SideSign * (ScorePos.X + indentX),
                Pos.Y - VerticalSign * (ScorePos.Y + indentY));

            return localPos;
        }

        /// <summary>
        /// Screen Y points down, so adding VerticalSign * 80 moves toward the centre for both the
        /// top player (+1) and the bottom player (-1).
        /// </summary>
        public Vector2 GetScorePosVirtScreenSpace(bool indented)
        {
            Vector2 posScreen = GetLocalPos(ScorePos.X, ScorePos.Y);
            if (indented) posScreen.Y += VerticalSign * ScoreIndentation;

            return posScreen;
        }

        /// <summary>
        /// Starts from slot Count, since that is what GetDefaultTilePos gives for a tile not found,
        /// then steps back Count / 2 + 1 slots. With 7 tiles: slot 7 minus 4 gives slot 3, the
        /// middle of slots 0 to 6; with 6 tiles it gives slot 2.
        /// </summary>
        public Vector3 GetCentralStandardTilePos()
        {
            Vector2 posTile = GetDefaultTilePos(null, false);
            posTile.X += SideSign * 2.6f * (tiles.Count / 2 + 1);
            return new Vector3(posTile, -0f);
        }

        /// <summary>
        /// Returns int.MinValue for an empty hand.
        /// </summary>
        public int GetMaxValor()
        {
            int maxV = int.MinValue;
            foreach (DominoTile tile in tiles)
            {
                int v = tile.Valor;
                if (maxV < v) { maxV = v; }
            }
            return maxV;
        }

        /// <summary>
        /// Returns null for an empty hand. Because the comparison is strict, the earliest tile wins
        /// a tie.
        /// </summary>
        public DominoTile GetMaxValorTile()
        {
            int maxV = int.MinValue;
            DominoTile maxVTile = null;
            foreach (DominoTile tile in tiles)
            {
                int v = tile.Valor;
                if (maxV < v)
                {
                    maxV = v;
                    maxVTile = tile;
                }
            }
            return maxVTile;
        }

        public void EnableTileThisValorOnly(int valor)
        {
            foreach (DominoTile tile in tiles)
                if (tile.Valor == valor) tile.SetUsable(DominoTile.State.Usable, SideSign);
                else tile.SetUsable(DominoTile.State.TurnedSide, SideSign);
        }

        /// <summary>
        /// A null list means no tile has been laid yet, so every tile is made usable and true is
        /// returned even for an empty hand. Otherwise a tile is usable when either of its numbers
        /// matches any open end, and is turned sideways when none does.
        /// </summary>
        public bool EnableTiles(ArrayR<OpenEnd> openEnds)
        {  // returns true if a tile can be played
            if (openEnds == null)
            {
                foreach (DominoTile tile in tiles) tile.SetUsable(DominoTile.State.Usable, SideSign);
                return true;
            }

            bool canBePlayed = false;
            foreach (DominoTile tile in tiles)
            {
                bool ok = false;
                foreach (OpenEnd openEnd in openEnds)
                    if (tile.HasNumber(openEnd.Number) >= 0)
                    {
                        canBePlayed = ok = true;
                        tile.SetUsable(DominoTile.State.Usable, SideSign);
                        break;
                    }
                if (!ok) tile.SetUsable(DominoTile.State.TurnedSide, SideSign);
            }

            return canBePlayed;
        }

        public void DisableAllTiles(bool localPlayer)
        {
            // Other players' tiles go to TurnedBack, the face-down state that RevealAllTiles later
            // flips.
            DominoTile.State finalState = localPlayer ? DominoTile.State.TurnedSide : DominoTile.State.TurnedBack;
            foreach (DominoTile tile in tiles) tile.SetUsable(finalState, SideSign);
        }

        public void RevealAllTiles(float animTime)
        {
            foreach (DominoTile tile in tiles)
            {
                if (tile.Usable == DominoTile.State.TurnedBack)
                    tile.RotateFaceUp(animTime);
                tile.SetUsable(DominoTile.State.NotUsable, SideSign);
            }
        }

        /// <summary>
        /// Picks, among interactive tiles under the pointer, the one with the smallest hover Z. A Z
        /// of float.MaxValue means the pointer is not over that tile.
        /// </summary>
        public DominoTile FindEnabledTile(Vector2 mViewSpace)
        {
            InputState.Hover minHover = InputState.Hover.Empty;
            DominoTile triggered = null;

            foreach (DominoTile tile in tiles)
            {
                if (!tile.IsInteractive) continue;
                InputState.Hover hover = tile.MouseOverIt(mViewSpace);
                if (hover.Z == float.MaxValue) continue;

                if (minHover.Z > hover.Z)
                {
                    minHover = hover;
                    triggered = tile;
                }
            }

            return triggered;
        }

        /// <summary>
        /// With dir &gt; 0 meaning screen-right: slots run toward the centre, so for a left player
        /// (SideSign -1) screen-right means a higher index and for a right player a lower one,
        /// which is what the sign product selects. If crtTile is not in the hand, the search starts
        /// at the last slot, nearest the centre. Returns null when nothing qualifies in that
        /// direction.
        /// </summary>
        public DominoTile GetNextTile(DominoTile crtTile, int dir, bool enabledOnly)
        {
            int idxCrt = tiles.FindByValue(crtTile);
            if (idxCrt >= 0)
            {
                if (SideSign * dir > 0)
                {
                    --idxCrt;
                    for (; idxCrt >= 0; --idxCrt)
                        if (!enabledOnly || tiles[idxCrt].IsInteractive) return tiles[idxCrt];
                }
                else
                {
                    ++idxCrt;
                    for (; idxCrt < tiles.Count; ++idxCrt)
                        if (!enabledOnly || tiles[idxCrt].IsInteractive) return tiles[idxCrt];
                }
            }
            else
            {
                for (int idx = tiles.Count - 1; idx >= 0; --idx)
                    if (!enabledOnly || tiles[idx].IsInteractive) return tiles[idx];
            }
            return null;
        }

        /// <summary>
        /// Returns null for an index at or past the end.
        /// </summary>
        public DominoTile GetTile(int idxTile)
        {
            if (idxTile < tiles.Count) return tiles[idxTile];
            return null;
        }

        /// <summary>
        /// Keeps the current selection while it is still interactive; otherwise returns the last
        /// interactive tile in slot order, or null.
        /// </summary>
        public DominoTile GetSomeEnabledTile(DominoTile crtSelectedTile)
        {
            DominoTile firstEnabled = null;

            foreach (DominoTile tile in tiles)
                if (tile.IsInteractive)
                {
                    if (tile == crtSelectedTile) return tile;
                    firstEnabled = tile;
                }
            return firstEnabled;
        }

        /// <summary>
        /// Uses the same direction convention as GetNextTile. Only the X positions are exchanged,
        /// so each tile keeps its own Y, for example an indented tile stays indented. Returns the
        /// displaced tile, or null at either end of the row.
        /// </summary>
        public DominoTile SwapTilesPositions(DominoTile tileToMove, int dir, float animTime)
        {
            int idxPrev = tiles.FindByValue(tileToMove);
            if (idxPrev < 0) return null;

            int idxNext = idxPrev - (int)(SideSign * dir);
            if (idxNext >= 0 && idxNext < tiles.Count)
            {
                DominoTile tileToSwap = tiles[idxNext];
                Vector3 tileToMovePos = tileToMove.Pos;
                Vector3 tileToSwapPos = tileToSwap.Pos;

                tileToMove.TranslateTo(tileToSwapPos.X, tileToMovePos.Y, animTime);
                tileToSwap.TranslateTo(tileToMovePos.X, tileToSwapPos.Y, animTime);

                tiles[idxNext] = tileToMove;
                tiles[idxPrev] = tileToSwap;

                return tileToSwap;
            }

            return null;
        }

        /// <summary>
        /// An empty openEnds list gives false here, while GetPossibleMoves treats an empty list as
        /// allowing every tile.
        /// </summary>
        public bool HasPossibleMoves(ArrayR<OpenEnd> openEnds)
        {
            foreach (DominoTile tile in tiles)
            {
                foreach (OpenEnd openEnd in openEnds)
                    if (tile.HasNumber(openEnd.Number) >= 0) return true;
            }
            return false;
        }

        public ArrayR<DominoTile> GetPossibleMoves(ArrayR<OpenEnd> openEnds)
        {
            ArrayR<DominoTile> sTiles = new ArrayR<DominoTile>(0, tiles.Count);

            if (openEnds.Count > 0)
            {
                foreach (DominoTile tile in tiles)
                    foreach (OpenEnd openEnd in openEnds)
                        if (tile.HasNumber(openEnd.Number) >= 0)
                        {
                            sTiles.Add(tile);
                            break;
                        }
            }
            else
                foreach (DominoTile tile in tiles) sTiles.Add(tile);
            return sTiles;
        }

        /// <summary>
        /// For each candidate, counts the other hand tiles that share a number with it. The highest
        /// count wins and the first candidate wins a tie. The -1 start means a candidate with a
        /// count of zero is still picked. Example: candidate 3-5 against hand tiles 5-6 and 1-2
        /// scores 1. Returns null when the list is empty.
        /// </summary>
        public DominoTile GetBestFollowUpTile(ArrayR<DominoTile> playableTiles)
        {
            int bestCounter = -1;
            DominoTile bestTile = null;

            foreach (DominoTile possibleTile in playableTiles)
            {
                int counter = 0;
                foreach (DominoTile tile in tiles)
                {
                    if (tile == possibleTile) continue;
                    if (possibleTile.HasNumber(tile.SmallNumber) >= 0 || possibleTile.HasNumber(tile.BigNumber) >= 0)
                        ++counter;
                }
                if (counter > bestCounter)
                {
                    bestCounter = counter;
                    bestTile = possibleTile;
                }
            }

            return bestTile;
        }

        public void ResetRoundScore()
        {
            roundScore = 0;
        }

        /// <summary>
        /// A zero gain is never added. Until the player has scored, a gain must reach
        /// MinOnBoardScore: with the default 10, a 5 is refused and a 15 is accepted; afterwards
        /// any non-zero gain counts.
        /// </summary>
        public bool CanAddScore(int scorePlus)
        {
            if (scorePlus == 0) return false;
            return score > 0 || scorePlus >= MinOnBoardScore;
        }

        public void AddScore(int scorePlus)
        {
            score += scorePlus;
            roundScore += scorePlus;
        }

        public int GetHandSum()
        {
            int sum = 0;
            foreach (DominoTile tile in tiles) sum += tile.SumNumbers;
            return sum;
        }

        /// <summary>
        /// A delayed abandon only marks the player. An immediate one starts the animation once: any
        /// state below 0.1, including pending (0) or rearranging, starts it, while a running or
        /// finished animation is left alone. Tiles move 10.4 units in Y toward the player's own
        /// screen edge, 10.4 down for a bottom player.
        /// </summary>
        public void SetAbandon(bool delayed)
        {
            if (delayed) abandoned = 0;
            else if (abandoned < AbandoningAnimOffset)
            {
                abandoned = AbandoningAnimOffset;
                float moveY = 10.4f;
                if (pos.Y < 0) moveY = -moveY;
                foreach (DominoTile tile in tiles)
                {
                    tile.ForceRemoveAnims();
                    Vector3 pos = tile.Pos;
                    tile.TranslateTo(pos.X, pos.Y + moveY, 0, 1);
                }
            }
        }

        public void ResetAbandon()
        {
            abandoned = -1;
        }


        /// <summary>
        /// Does nothing outside the running window. Each call slides the panel outward at
        /// SpeedDeployRetract. When one time unit has passed, the state is clamped at the finish
        /// value and the hand's own list is returned exactly once; later calls return null.
        /// </summary>
        public ArrayR<DominoTile> AbandonUpdate(float dt)
        {
            if (abandoned < AbandoningAnimOffset || abandoned >= AbandoningAnimFinish) return null;
            MoveDeployRetract(dt, -1);
            abandoned += dt;
            if (abandoned >= AbandoningAnimFinish)
            {
                abandoned = AbandoningAnimFinish;
                foreach (DominoTile tile in tiles) tile.ForceRemoveAnims();
                return tiles;
            }
            return null;
        }

        /// <summary>
        /// Needs two calls after the animation finishes: the first moves the state to complete and
        /// returns false, and every later call returns true.
        /// </summary>
        public bool CheckAbandonComplete()
        {
            if (abandoned == AbandoningAnimComplete) return true;
            if (abandoned == AbandoningAnimFinish)
                abandoned = AbandoningAnimComplete;
            return false;
        }

        /// <summary>
        /// Each tile is mirrored to -Y over 1.99 time units, roughly the two one-unit panel phases.
        /// </summary>
        public void SetRearrange()
        {
            abandoned = RetractAnimPhase;
            foreach (DominoTile tile in tiles)
            {
                tile.ForceRemoveAnims();
                Vector3 pos = tile.Pos;
                tile.TranslateTo(pos.X, -pos.Y, 1.99f);
            }
        }

        /// <summary>
        /// Timeline with dt = 0.3 from -100: -100.3, -100.6, -100.9, then -101.2, which overshoots
        /// by 0.2. Only the 0.1 still owed to the retract is applied, the state jumps to -200, and
        /// the panel is moved to the other vertical corner. The deploy then counts down to -201.
        /// Returns false only on the frame the deploy ends; that frame resets the state to -1 and
        /// snaps X to the exact edge, removing accumulated float drift.
        /// </summary>
        public bool UpdateRearrange(float dt)
        {
            bool posResetOver = true;
            float prev = abandoned;
            abandoned -= dt;
            if (prev <= DeployAnimPhase)
            {
                // out of deploy phase
                float overshoot = DeployAnimPhase - DeployRetractAnimTime - abandoned;
                if (overshoot >= 0)
                {
                    ResetAbandon();
                    posResetOver = false;
                    float round = SideSign * Resolution.VirtWidthOver2;
                    float snapDistance = round - pos.X;
                    pos.X = round;
                    corner.X += snapDistance;
                    upLeftCorner.X += snapDistance;
                }
                else MoveDeployRetract(dt, 1);
            }
            else if (prev <= RetractAnimPhase)
            {
                // out of retract phase
                float overshoot = RetractAnimPhase - DeployRetractAnimTime - abandoned;
                if (overshoot >= 0)
                {
                    dt -= overshoot;
                    abandoned = DeployAnimPhase;
                    // relPos.Y still equals the view-space Y sign here, so negating it selects the
                    // opposite corner, and cornerRow reuses the formula from ResetPlayerPos.
                    relPos.Y = -relPos.Y;
                    pos.Y = relPos.Y * Resolution.VirtHeightOver2;

                    int cornerRow = (1 - relPos.Y) / 2;
                    corner.Y = cornerRow * Resolution.VirtHeight;
                    upLeftCorner.Y = corner.Y - cornerRow * HeightItf;
                    uvRectangle.Y = CornerItf + cornerRow * HeightItf;
                }
                MoveDeployRetract(dt, -1);
            }
            return posResetOver;
        }

        /// <summary>
        /// SideSign matches the sign of pos.X, so sign -1 moves the panel outward off its edge and
        /// sign 1 moves it back in.
        /// </summary>
        private void MoveDeployRetract(float dt, float sign)
        {
            float moveDist = dt * SideSign * -sign * SpeedDeployRetract;
            pos.X += moveDist;
            corner.X += moveDist;
            upLeftCorner.X += moveDist;
        }

        public bool OverAbandonBttn(Vector2 mScreenSpace)
        {
            if (Abandoned) return false;
            // Hit test within a radius of 20 screen units, because 400 is 20 squared.
            if ((GetLocalPos(AbandonBttnPos.X, AbandonBttnPos.Y) - mScreenSpace).LengthSquared() < 400)
                return true;

            return false;
        }

        public Texture2D GetGamerPicture()
        {
            if (gamerPictureTex != null) return gamerPictureTex;
            else return AssetsLibrary.GetTexture(AssetsLibrary.Textures.Cat);
        }

        public void DrawSprites(IGraphicsAccess ga, bool isCurrent, bool isLocal, bool isNetworked, bool isArranging)
        {
            // Hidden until a position is set and after the abandon animation has finished.
            if (relPos == Point.Zero || abandoned >= AbandoningAnimFinish) return;

            Texture2D tex;
            if (gamerPictureTex != null)
            {
                tex = gamerPictureTex;
            }
            else
            {
                // The profile picture texture is created here because a graphics device is needed.
                // gamerOrProfile is then cleared, so a failed load falls back to the default picture
                // and is not retried.
                if (gamerOrProfile != null && gamerOrProfile is GamerProfile)
                {
                    try
                    {
                        GamerProfile gProf = gamerOrProfile as GamerProfile;
                        using (System.IO.Stream picture = gProf.GetGamerPicture())
                            gamerPictureTex = Texture2D.FromStream(ga.GraphicsDevice, picture);
                        tex = gamerPictureTex;
                    }
                    catch
                    {
                        tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Cat);
                    }
                    gamerOrProfile = null;
                }
                else
                    tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Cat);
            }
            Vector2 posG = GetLocalPos(PicturePos.X, PicturePos.Y);
            Rectangle destG = new Rectangle((int)posG.X, (int)posG.Y, PicturePos.Width, PicturePos.Height);
            // The origin is the texture centre, so PicturePos's X and Y mark the centre of the 80
            // x 80 picture.
            ga.SpriteBatch.Draw(tex, destG, tex.Bounds, Color.White, 0, new Vector2(tex.Width / 2, tex.Height/2), SpriteEffects.None, 0);

            tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.PlayersItf);
            ga.SpriteBatch.Draw(tex, upLeftCorner, uvRectangle, Color.White);

            SpriteFont font = ga.MainFont;
            Color myColor = PlayField.TextInterfaceColor;

            Useful.DrawStringCentered(ga, score.ToString(), font, GetLocalPos(ScorePos.X, ScorePos.Y), 0.8f, myColor);

            Vector2 posData = GetLocalPos(TagPos.X, TagPos.Y);
            Vector2 sizeData = font.MeasureString(gamertag);

            float scale = 0.8f;
            // Long gamertags shrink to fit 109 units. Example: measured width 160 gives 0.8 * 160
            // = 128 > 109, so the scale becomes 109 / 160, about 0.68.
            if (sizeData.X * scale > TagWidth) scale = TagWidth / sizeData.X;
            ga.SpriteBatch.DrawString(font, gamertag, posData, myColor, 0, sizeData * 0.5f, scale, SpriteEffects.None, 0);


            if (networkGamer != null)
            {
                if (!networkGamer.HasLeftSession)
                {
                    if (networkGamer.IsTalking)
                    {
                        tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Talking);
                        ga.SpriteBatch.Draw(tex, GetLocalPos(MicPos.X, MicPos.Y), null, new Color(150, 180, 255), 0, new Vector2(tex.Width / 2, tex.Height / 2), 1, SpriteEffects.None, 0);
                    }
                }
            }

            if (isCurrent)
            {
                tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.PlayerHighlight);
                SpriteEffects effect;
                // The highlight texture is laid out for the top-left corner (no flip); other
                // corners mirror it on the axes where pos is positive X or negative Y.
                if (pos.X < 0)
                {
                    if (pos.Y < 0) effect = SpriteEffects.FlipVertically;
                    else effect = SpriteEffects.None;
                }
                else
                {
                    if (pos.Y < 0) effect = SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically;
                    else effect = SpriteEffects.FlipHorizontally;
                }
                ga.SpriteBatch.Draw(tex, GetLocalPos(DimHighlightOver2.X, DimHighlightOver2.Y), new Rectangle(CornerItf, CornerItf, DimHighlight.X, DimHighlight.Y),
                    Color.White, 0, DimHighlightOver2, 1, effect, 0);
            }


            string txt;
            if (Abandoned)
            {
                txt = Resources.Abandoned;
                sizeData = font.MeasureString(txt);
                // Half the text width plus WidthItf + 10 puts the text's near edge 10 units past
                // the panel, mirrored for right-side players by GetLocalPos.
                posData = GetLocalPos(WidthItf + sizeData.X / 2 + 10, TagPos.Y);
                Useful.DrawStringCentered(ga, txt, font, posData, 1f, Color.Red);
            }
            else if (isLocal)
            {
                if (isArranging)
                {
                    for (int i = 0; i < 2; ++i)
                    {
                        txt = i == 0 ? Resources.ArrangingTilesMode : Resources.ArrangingTilesPressY;
                        sizeData = font.MeasureString(txt);
                        // The two lines are centred at -0.5 and +0.5 line spacings around
                        // ScorePos.Y + 10.
                        posData = GetLocalPos(WidthItf + sizeData.X / 2 + 10, ScorePos.Y + 10  + (i - 0.5f) * font.LineSpacing);
                        Useful.DrawStringCentered(ga, txt, font, posData, 1f, myColor);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the async callback and stores the profile in gamerOrProfile. DrawSprites turns it
        /// into a texture later.
        /// </summary>
        private void OnGamerProfile(IAsyncResult ar)
        {
            if (ar.IsCompleted)
            {
                // Acts only while the field still holds the Gamer; after Dispose has cleared it,
                // the result is dropped.
                Gamer gamer = gamerOrProfile as Gamer;
                if (gamer != null)
                {
                    try
                    {
                        GamerProfile gamerProfile = gamer.EndGetProfile(ar);
                        gamerOrProfile = gamerProfile;
                    }
                    catch (Exception excep)
                    {
                        string excep_ = excep.Message;
                        gamerOrProfile = null;
                    }
                }
            }
        }

        /// <summary>
        /// relPos holds the direction signs here, so x and y are measured from the panel's screen
        /// corner into the screen for every corner.
        /// </summary>
        private Vector2 GetLocalPos(float x, float y)
        {
            return new Vector2(corner.X + relPos.X * x, corner.Y + relPos.Y * y);
        }
    }
}
