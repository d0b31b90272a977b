#region File Description
//-----------------------------------------------------------------------------
// DominoTile.cs
//-----------------------------------------------------------------------------
#endregion

#region Using Statements

using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

#endregion

namespace Domino
{
    internal abstract class DominoTileBase
    {
        protected const float ScaleFactor = 1f;
        public const float Width = 2.6f;
        public const float Height = 5.2f;
        public const float Thickness = 0.8f;
        public const float WidthOver2 = 1.3f;
        public const float HeightOver2 = 2.6f;
        public const float WidthOver4 = 0.65f;
        public const float HeightOver4 = 1.3f;
        /// <summary>
        /// This equals WidthOver2 squared plus HeightOver2 squared (1.69 + 6.76 = 8.45), which makes
        /// it the squared half-diagonal of the tile.
        /// </summary>
        public const float RadOver2Sq = 8.45f;
        /// <summary>
        /// AttLocW is Width plus this gap (2.6 + 0.1733 = 2.7733), and AttLocH is Height plus the
        /// gap (5.2 + 0.1733 = 5.3733). Tiles placed next to each other therefore leave a small gap
        /// between them.
        /// </summary>
        protected const float AttLocSpacing = 0.17333333f;
        protected const float AttLocW = 2.7733333f;
        protected const float AttLocH = 5.373333f;
        /// <summary>
        /// This is half of AttLocW plus AttLocH: (2.7733 + 5.3733) / 2 = 4.0733. It is the distance
        /// between the centers of a crossways tile and a lengthways tile laid end to end.
        /// </summary>
        protected const float AttLocWHOver2 = 4.0733333f;
        protected const float AttLocH3Over4 = 4.0733333f;
        protected const float AttLocSides = 1.3f;
        public const float BranchNormalLimit = 8f;
        public const float BranchMaxLimit = 9.75f;
        public const float MaxOffset = 1.75f;
        public const float DefaultZ = -0f;
        public const float IndentedZ = -0f;
        public const float OnTopOfHandZ = 5f;
        public const float BeforePlaceZ = 8f;
        protected static readonly Matrix DefaultTilesMatrix = Matrix.CreateRotationX(MathHelper.PiOver2);
        protected const float UsableRotX = 10f;
        /// <summary>
        /// These are running counts of tiles in a double-six set, grouped by the small number. The
        /// differences are 7, 6, 5, 4, 3, 2.
        /// </summary>
        protected static readonly int[] SizePrev = { 0, 7, 13, 18, 22, 25, 27 };
        public enum Branch { Left, Down, Right, Up };
        public struct AttachLocation
        {
            public float X, Y;       //cursor "free" location
            public float SX, SY;     //cursor location breaking a sequence
            public float LX, LY;     //just attaching location on the left
            public float RX, RY;     //just attaching location on the right

            public void Offset(float dx) { X += dx; SX += dx; LX += dx; RX += dx; }
        }
        protected float angle;
        /// <summary>
        /// Angle measured relative to the X-axis.
        /// </summary>
        public float Angle
        {
            get { return angle; }
        }
        /// <summary>
        /// Angle of a final tile, so that the animation is visually completed.
        /// </summary>
        public virtual float AngleFinal
        {
            get { return angle; }
        }
        public abstract Vector3 Pos { get; }
        public abstract Vector3 PosFinal { get; }
        protected int smallN;
        protected int bigN;
        public bool IsDouble
        {
            get { return bigN == smallN; }
        }
        public int SmallNumber
        {
            get { return smallN; }
        }
        public int BigNumber
        {
            get { return bigN; }
        }
        public int SumNumbers
        {
            get { return smallN + bigN; }
        }
        public int Valor
        {
            // Doubles always sort above every other tile. For example, 0|0 scores 100, while 6|5
            // scores 65, and 6|6 scores 166.
            get { return smallN == bigN ? 100 + bigN * 11 : smallN + bigN * 10; }
        }
        public bool CompareNumbers(DominoTileBase other)
        {
            return smallN == other.SmallNumber && bigN == other.BigNumber;
        }
        /// <summary>
        /// Returns the second number of the tile (the other item of the pair).
        /// </summary>
        /// <param name="number">A number of interest</param>
        /// <returns>If any of the two numbers is equal to a query number, returns the second number
        /// of the tile (the other item of the pair). Otherwise, returns -1.</returns>
        public int HasNumber(int number)
        {
            if (smallN == number) return bigN;
            if (bigN == number) return smallN;
            return -1;
        }
        public abstract void TranslateWith(float dx, float dy);
        public abstract void TranslateTo(float x, float y);
        /// <summary>
        /// Returns an axis in which the tile lays.
        /// </summary>
        /// <returns>An "orientation" axis of the tile</returns>
        public Vector2 GetAxis()
        {
            float angle = this.AngleFinal;
            if (angle <= 45f || angle >= 315f) return new Vector2(0f, 1f);
            if (angle <= 135f) return new Vector2(-1f, 0f);
            if (angle <= 225f) return new Vector2(0f, -1f);
            return new Vector2(1f, 0f);
        }
        /// <summary>
        /// Computes an "attach location" for a freshly added tile.
        /// </summary>
        /// <param name="number">Chosen number for attaching</param>
        /// <param name="firstDoublePos">When attaching to a (first) double tile, tells if the tile is attach at its top (0),
        /// right (1), bottom (2) or left (3)</param>
        /// <returns>The location of a tile to be added with a new number attached</returns>
        public AttachLocation ComputeAttachLocation(int number, int firstDoublePos)
        {
            Vector3 pos = this.PosFinal;
            Vector2 dir = GetAxis();                //from where the attachement comes
            AttachLocation attachLoc = new AttachLocation();
            if (smallN == number)           //attached to small number
            {
                if (this.IsDouble)          //attaching to double
                {
                    // A value of zero or less counts as top. Any value other than 0, 1 or 2 falls
                    // through to the left branch.
                    if (firstDoublePos <= 0 || firstDoublePos == 2)         //to top or bottom
                    {
                        float sign = firstDoublePos <= 0 ? 1 : -1;
                        dir *= sign;
                        // A double lies across the line of play. To continue through its top or
                        // bottom, the new tile is therefore offset along the perpendicular of the
                        // axis (-dir.Y, dir.X), not along the axis itself.
                        attachLoc.X = pos.X - (dir.Y * AttLocW);
                        attachLoc.Y = pos.Y + (dir.X * AttLocW);
                        attachLoc.SX = pos.X - (dir.Y * AttLocWHOver2);
                        attachLoc.SY = pos.Y + (dir.X * AttLocWHOver2);
                        attachLoc.LX = attachLoc.X - (dir.X * AttLocSides);
                        attachLoc.LY = attachLoc.Y - (dir.Y * AttLocSides);
                        attachLoc.RX = attachLoc.X + (dir.X * AttLocSides);
                        attachLoc.RY = attachLoc.Y + (dir.Y * AttLocSides);
                    }
                    else                    //to right or left
                    {
                        float sign = firstDoublePos == 1 ? 1 : -1;
                        dir *= sign;
                        attachLoc.X = pos.X - (dir.X * AttLocWHOver2);
                        attachLoc.Y = pos.Y - (dir.Y * AttLocWHOver2);
                        attachLoc.SX = pos.X - (dir.X * AttLocH);
                        attachLoc.SY = pos.Y - (dir.Y * AttLocH);
                        attachLoc.LX = attachLoc.X + (dir.Y * AttLocSides);
                        attachLoc.LY = attachLoc.Y - (dir.X * AttLocSides);
                        attachLoc.RX = attachLoc.X - (dir.Y * AttLocSides);
                        attachLoc.RY = attachLoc.Y + (dir.X * AttLocSides);
                    }
                }
                else                        //attaching to normal: not a double
                {
                    attachLoc.X = pos.X - (dir.X * AttLocWHOver2);
                    attachLoc.Y = pos.Y - (dir.Y * AttLocWHOver2);
                    attachLoc.SX = pos.X - (dir.X * AttLocH);
                    attachLoc.SY = pos.Y - (dir.Y * AttLocH);
                    attachLoc.LX = attachLoc.X + (dir.Y * AttLocSides);
                    attachLoc.LY = attachLoc.Y - (dir.X * AttLocSides);
                    attachLoc.RX = attachLoc.X - (dir.Y * AttLocSides);
                    attachLoc.RY = attachLoc.Y + (dir.X * AttLocSides);
                }
            }
            else if (bigN == number)        //attached to big number
            {
                attachLoc.X = pos.X + (dir.X * AttLocWHOver2);
                attachLoc.Y = pos.Y + (dir.Y * AttLocWHOver2);
                attachLoc.SX = pos.X + (dir.X * AttLocH);
                attachLoc.SY = pos.Y + (dir.Y * AttLocH);
                attachLoc.LX = attachLoc.X - (dir.Y * AttLocSides);
                attachLoc.LY = attachLoc.Y + (dir.X * AttLocSides);  
                attachLoc.RX = attachLoc.X + (dir.Y * AttLocSides);
                attachLoc.RY = attachLoc.Y - (dir.X * AttLocSides);
            }

            return attachLoc;
        }
        /// <summary>
        /// Finally computes location (and angle) at which a new tile is attached.
        /// </summary>
        /// <param name="attachLoc">Attach location of a new tile</param>
        /// <param name="number">Chosen number for attaching</param>
        /// <param name="branch">Branch associated with attachment: when a sequence is broken - Left, Down, Right, Up</param>
        /// <param name="spinnerTile">"Center" tile</param>
        /// <param name="offsetLeftRight">Gives additional "left/right" offset for Left/Right direction when break node occurs</param>
        /// <returns></returns>
        public DominoTileBase ComputeAttachData(AttachLocation attachLoc,
            int number, Branch branch, DominoTileBase spinnerTile, float offsetLeftRight)
        {
            float newAngle;
            Vector2 actAxis;
            if (this.IsDouble)
            {
                // When attaching to a double, the fallback point is always X/Y. The angle comes
                // from the direction from X/Y toward SX/SY, measured against +Y.
                Vector2 tiePointS = new Vector2(attachLoc.X, attachLoc.Y);
                actAxis = tiePointS;
                Vector2 tiePointSOne = new Vector2(tiePointS.X, tiePointS.Y + AttLocSides);
                Vector2 vecS = Vector2.Subtract(tiePointSOne, tiePointS);
                Vector2 vecSST = Vector2.Subtract(new Vector2(attachLoc.SX, attachLoc.SY), tiePointS);
                vecS.Normalize();
                vecSST.Normalize();
                float srSTDeg = Useful.DegBetweenNormals(vecS, vecSST);
                // The thresholds are 30 and 120 degrees. Directions from 30 to 120 degrees count
                // as sideways, and the sign of the cross product chooses which side.
                if (srSTDeg < 30f)
                {
                    newAngle = 270f;
                }
                else if (srSTDeg < 120f)
                {
                    if (Useful.CrossProd2D(vecS.X, vecS.Y, vecSST.X, vecSST.Y) < 0f) newAngle = 180f;
                    else newAngle = 0f;
                }
                else
                {
                    newAngle = 90f;
                }
            }
            else
            {
                float pTX = attachLoc.X, pTY = attachLoc.Y;
                float pTSX = attachLoc.SX, pTSY = attachLoc.SY;
                float offset, theta = 0.1f;
                if (spinnerTile == null)
                {
                    // Without a spinner, the chain turns only when the point lies within theta of
                    // the horizontal offset and more than one tile height above or below the
                    // origin.
                    offset = offsetLeftRight * Height;
                    if (pTX > offset - theta && pTX < offset + theta)
                    {
                        if (pTY > Height || pTY < -Height) actAxis = new Vector2(attachLoc.LX, attachLoc.LY);
                        else actAxis = new Vector2(pTSX, pTSY);
                    }
                    else actAxis = new Vector2(pTSX, pTSY);
                }
                else
                {
                    float spX = spinnerTile.PosFinal.X, spY = spinnerTile.PosFinal.Y;
                    // Half the thickness is 0.4, so theta is 0.52. Near the spinner, positions can
                    // drift by small amounts, and this margin absorbs them when testing limits.
                    theta = Thickness / 2f + 0.12f;      //a little more than half thickness
                    // With a zero offset, both limits are 8 * 5.2 + 0.52 = 42.12. Past that
                    // distance from the spinner, a branch may wrap around a corner.
                    float breakLimitL = (BranchNormalLimit + offsetLeftRight) * Height + theta;    //spinner center target location +- limit
                    float breakLimitR = (BranchNormalLimit - offsetLeftRight) * Height + theta;
                    if (branch == Branch.Up)        //up attachments
                    {
                        float umPTLX = attachLoc.LX, umPTLY = attachLoc.LY;
                        // Exact equality of floats is not reliable after repeated offsets, so X
                        // values within 0.001 count as the same column.
                        if (Math.Abs(pTX - spX) < 0.001f)     //attaches from above
                        {
                            if (pTY > spY + Height + theta) actAxis = new Vector2(umPTLX, umPTLY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                        else if (spX - pTX > breakLimitL)        //"left" break" maybe
                        {
                            if (umPTLY < pTY || pTY + HeightOver2 + theta < spY && umPTLX > pTX) actAxis = new Vector2(umPTLX, umPTLY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                        else actAxis = new Vector2(pTSX, pTSY);
                    }
                    else if (branch == Branch.Down)  //down attachments
                    {
                        float umPTLX = attachLoc.LX, umPTLY = attachLoc.LY;
                        if (Math.Abs(pTX - spX) < 0.001f)     //attaches from below
                        {
                            if (pTY < spY - Height - theta) actAxis = new Vector2(umPTLX, umPTLY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                        else if (pTX - spX > breakLimitR)        //"right break" maybe
                        {
                            if (umPTLY > pTY || pTY - HeightOver2 - theta > spY && umPTLX < pTX) actAxis = new Vector2(umPTLX, umPTLY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                        else actAxis = new Vector2(pTSX, pTSY);
                    }
                    else if (branch == Branch.Left) //left attachments
                    {
                        float umPTRX = attachLoc.RX, umPTRY = attachLoc.RY;
                        if (spX - pTX > breakLimitL)        //attaches on above
                        {
                            if (umPTRY > pTY || pTY - HeightOver2 - theta > spY && umPTRX > pTX) actAxis = new Vector2(umPTRX, umPTRY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                        else if (Math.Abs(pTY - spY) < 0.001f)      //aligned attachments
                        {
                            if (spX - pTX > Height + theta && attachLoc.LY < pTY) actAxis = new Vector2(attachLoc.LX, attachLoc.LY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                        else
                        {
                            if (umPTRX < pTX && spY - pTY > Height + theta) actAxis = new Vector2(umPTRX, umPTRY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                    }
                    else        //right attachments
                    {
                        float umPTRX = attachLoc.RX, umPTRY = attachLoc.RY;
                        if (pTX - spX > breakLimitR)        //attaches on below
                        {
                            if (umPTRY < pTY || pTY + HeightOver2 + theta < spY && umPTRX < pTX) actAxis = new Vector2(umPTRX, umPTRY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                        else if (Math.Abs(pTY - spY) < 0.001f)      //aligned attachments
                        {
                            if (pTX - spX > Height + theta && attachLoc.LY > pTY) actAxis = new Vector2(attachLoc.LX, attachLoc.LY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                        else
                        {
                            if (umPTRX > pTX && pTY - spY > Height + theta) actAxis = new Vector2(umPTRX, umPTRY);
                            else actAxis = new Vector2(pTSX, pTSY);
                        }
                    }
                }
                Vector2 tiePointS;
                // Joining on the small number points the reference vector along -Y, and joining on
                // the big number points it along +Y. Because of this, the two ends produce
                // opposite angles for the same geometry.
                if (smallN == number) tiePointS = new Vector2(actAxis.X, actAxis.Y - AttLocSides);            //smaller number
                else tiePointS = new Vector2(actAxis.X, actAxis.Y + AttLocSides);       //larger number
                Vector2 vecS = Vector2.Subtract(tiePointS, actAxis);
                Vector2 vecSST = Vector2.Subtract(new Vector2(pTX, pTY), actAxis);

                vecS.Normalize();
                vecSST.Normalize();
                float srSTDeg = Useful.DegBetweenNormals(vecS, vecSST);
                // Since actAxis can equal the X/Y point, vecSST may be zero before it is
                // normalized. Any new branch must keep actAxis apart from X/Y.
                if (srSTDeg < 30f)       //along the same axes ~ 0 deg
                {
                    newAngle = 0f;
                }
                else if (srSTDeg < 120f)      //orthogonal ~ 90 deg
                {
                    if (Useful.CrossProd2D(vecS.X, vecS.Y, vecSST.X, vecSST.Y) < 0f) newAngle = 270f;
                    else newAngle = 90f;
                }
                else
                {
                    newAngle = 180f;
                }
            }

            // The new tile keeps the Z value of this tile, not of the tile being placed.
            return new DominoTileLight(this, actAxis.X, actAxis.Y, newAngle);
        }
        public override string ToString()
        {
            return String.Format("{0} | {1}", smallN, bigN);
        }
    }

    internal sealed class DominoTileLight : DominoTileBase
    {
        public override Vector3 Pos
        {
            get { return this.pos; }
        }

        // light tiles have one position only - taken from the moment of creation
        public override Vector3 PosFinal
        {
            get { return this.pos; }
        }

        Vector3 pos;

        public DominoTileLight(DominoTileBase src, float x, float y, float angle)
        {
            this.pos = new Vector3(x, y, src.Pos.Z);
            this.angle = angle;
            this.smallN = src.SmallNumber;
            this.bigN = src.BigNumber;
        }

        public override void TranslateWith(float dx, float dy)
        {
            this.pos.X += dx;
            this.pos.Y += dy;
        }

        public override void TranslateTo(float x, float y)
        {
            this.pos.X = x;
            this.pos.Y = y;
        }
    }
}
