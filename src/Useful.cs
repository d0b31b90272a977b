/*
 * Static helpers shared across the game: angles between unit vectors, row-vector transforms with
 * XNA matrices, axis extraction and rebuilding, an axis-aligned 2D box (Limits), scalar vector
 * math, random numbers from one shared Random, and invariant-culture float parsing. The drawing
 * helpers wrap SpriteBatch.Begin with Resolution.ScaleMatrix, and the text helpers must run
 * between BeginSpriteDraw and EndSpriteDraw. KeyProcessor keeps static state between calls and
 * reports a key only once per press.
 */
using System;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    static class Useful
    {
        public static float DegBetweenNormals(Vector2 n1, Vector2 n2)
        {
            // Rounding can push the dot of two unit vectors slightly past ±1, where Acos returns
            // NaN; the clamp prevents that. The inputs are expected to be unit length: parallel
            // vectors give 0°, opposite vectors give 180°.
            float dot = Vector2.Dot(n1, n2);
            //clamp dot to [-1: 1]
            if (dot < -1.0f)
                dot = -1.0f;
            else if (dot > 1.0f)
                dot = 1.0f;
            return MathHelper.ToDegrees((float)Math.Acos(dot));
        }

        public static float DegBetweenNormals(Vector3 n1, Vector3 n2)
        {
            // Same clamp as the 2D version, applied to the 3D dot product.
            float dot = Vector3.Dot(n1, n2);
            //clamp dot to [-1: 1]
            if (dot < -1.0f)
                dot = -1.0f;
            else if (dot > 1.0f)
                dot = 1.0f;
            return MathHelper.ToDegrees((float)Math.Acos(dot));
        }

        public static float RadBetweenNormals(Vector2 n1, Vector2 n2)
        {
            // Same as DegBetweenNormals but without the degree conversion; the result is in [0,
            // π].
            float dot = Vector2.Dot(n1, n2);
            //clamp dot to [-1: 1]
            if (dot < -1.0f)
                dot = -1.0f;
            else if (dot > 1.0f)
                dot = 1.0f;
            return (float)Math.Acos(dot);
        }

        public static float RadBetweenNormals(Vector3 n1, Vector3 n2)
        {
            // The 3D radian variant; same clamp and [0, π] range.
            float dot = Vector3.Dot(n1, n2);
            //clamp dot to [-1: 1]
            if (dot < -1.0f)
                dot = -1.0f;
            else if (dot > 1.0f)
                dot = 1.0f;
            return (float)Math.Acos(dot);
        }

        // Multiply a vector times a matrix. The w-component is set to 0.
        public static Vector2 TransformNormal(float nx, float ny, ref Matrix m)
        {
            // Row-vector convention: the result is (nx, ny) times the upper-left 2×2 block.
            // Translation (M41, M42) is ignored, so a pure translation matrix returns the input
            // unchanged.
            return new Vector2(nx * m.M11 + ny * m.M21,
                               nx * m.M12 + ny * m.M22
                               );
        }
        // Multiply a vector times a matrix. The w-component is set to 1.
        public static Vector2 TransformCoordinate(float x, float y, ref Matrix m)
        {
            // Adds the translation row, treating Z as 0 so M31 and M32 are not used. For example,
            // the point (1,0) with a translation of (5,0,0) gives (6,0).
            return new Vector2(x * m.M11 + y * m.M21 + m.M41,
                               x * m.M12 + y * m.M22 + m.M42
                               );
        }

        // Multiply a vector times a matrix. The w-component is set to 0.
        public static Vector2 TransformNormal(Vector2 n, ref Matrix m)
        {
            return new Vector2(n.X * m.M11 + n.Y * m.M21,
                               n.X * m.M12 + n.Y * m.M22
                               );
        }
        // Multiply a vector times a matrix. The w-component is set to 1.
        public static Vector2 TransformCoordinate(Vector2 p, ref Matrix m)
        {
            return new Vector2(p.X * m.M11 + p.Y * m.M21 + m.M41,
                               p.X * m.M12 + p.Y * m.M22 + m.M42
                               );
        }

        // Multiply a vector times a matrix. The w-component is set to 0.
        public static Vector3 TransformNormal(Vector3 n, ref Matrix m)
        {
            // Uses only the upper-left 3×3 block; no division by a W term is done, so the result
            // is only correct for affine matrices.
            return new Vector3(n.X * m.M11 + n.Y * m.M21 + n.Z * m.M31,
                               n.X * m.M12 + n.Y * m.M22 + n.Z * m.M32,
                               n.X * m.M13 + n.Y * m.M23 + n.Z * m.M33
                               );
        }
        // Multiply a vector times a matrix. The w-component is set to 1.
        public static Vector3 TransformCoordinate(Vector3 p, ref Matrix m)
        {
            // Like the 3D TransformNormal plus the translation row M41 to M43; again there is no W
            // divide.
            return new Vector3(p.X * m.M11 + p.Y * m.M21 + p.Z * m.M31 + m.M41,
                               p.X * m.M12 + p.Y * m.M22 + p.Z * m.M32 + m.M42,
                               p.X * m.M13 + p.Y * m.M23 + p.Z * m.M33 + m.M43
                               );
        }

        // x1y2z3: 1 (x), 2 (y) or 3 (z)
        public static Vector3 ExtractAxis(ref Matrix matrix, int x1y2z3)
        {
            Vector3 axis;

            // In XNA's row layout, rows 1, 2 and 3 hold the X, Y and Z axes. Any value other than
            // 1 or 2 falls through to Z.
            if (x1y2z3 == 1)
                axis = new Vector3(matrix.M11, matrix.M12, matrix.M13);
            else if (x1y2z3 == 2)
                axis = new Vector3(matrix.M21, matrix.M22, matrix.M23);
            else
                axis = new Vector3(matrix.M31, matrix.M32, matrix.M33);

            // Normalizing strips any scale stored in the row, so a matrix scaled by 3 still yields
            // a unit axis.
            axis.Normalize();
            return axis;
        }

        public static void ExtractAllAxis(ref Matrix matrix,
            out Vector3 xAxis, out Vector3 yAxis, out Vector3 zAxis)
        {
            // The same rows as ExtractAxis, all three at once; the results are only mutually
            // perpendicular if the matrix has no shear.
            xAxis = new Vector3(matrix.M11, matrix.M12, matrix.M13);
            yAxis = new Vector3(matrix.M21, matrix.M22, matrix.M23);
            zAxis = new Vector3(matrix.M31, matrix.M32, matrix.M33);

            xAxis.Normalize();
            yAxis.Normalize();
            zAxis.Normalize();
        }

        public static Matrix MatrixFromPerpendicularNormals(Vector3 pos,
            Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            // Starting from Identity leaves M14, M24 and M34 at 0 and M44 at 1. The axes are
            // copied as given with no normalization or perpendicularity check, so the caller must
            // supply perpendicular unit axes.
            Matrix m = Matrix.Identity;

            m.M11 = xAxis.X; m.M12 = xAxis.Y; m.M13 = xAxis.Z;
            m.M21 = yAxis.X; m.M22 = yAxis.Y; m.M23 = yAxis.Z;
            m.M31 = zAxis.X; m.M32 = zAxis.Y; m.M33 = zAxis.Z;

            m.M41 = pos.X; m.M42 = pos.Y; m.M43 = pos.Z;
            return m;
        }

        /// <summary>
        /// An axis-aligned box in 2D. Methods assume Min ≤ Max on each axis; otherwise Width and
        /// Height come out negative.
        /// </summary>
        public struct Limits
        {
            public float MinX, MinY, MaxX, MaxY;
            public float Width { get { return MaxX - MinX; } }
            public float Height { get { return MaxY - MinY; } }
            public float CenterX { get { return (MaxX + MinX) * 0.5f; } }
            public float CenterY { get { return (MaxY + MinY) * 0.5f; } }
            public Limits(float x, float y)
            {
                // Starts as a zero-size box at one point, ready to be grown with IncreaseToFit.
                MinX = x; MinY = y; MaxX = x; MaxY = y;
            }
            public Limits(float cx, float cy, float dimP2)
            {
                // dimP2 is the half-size, so (10, 10, 5) spans 5 to 15 on both axes.
                MinX = cx - dimP2; MinY = cy - dimP2;
                MaxX = cx + dimP2; MaxY = cy + dimP2;
            }
            public Limits(float minX, float minY, float maxX, float maxY)
            {
                MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
            }
            public Limits(float minX, float minY,
                float width, float height, float offsetIn)
            {
                // Insets each side by offsetIn. For example, (0, 0, 100, 50, 5) spans X from 5 to
                // 95 and Y from 5 to 45.
                MinX = minX + offsetIn; MinY = minY + offsetIn;
                MaxX = minX + width - offsetIn;
                MaxY = minY + height - offsetIn;
            }
            public Limits(Limits src, float offsetX, float offsetY)
            {
                MinX = src.MinX + offsetX; MinY = src.MinY + offsetY;
                MaxX = src.MaxX + offsetX; MaxY = src.MaxY + offsetY;
            }
            public void TranslateWith(float dx, float dy)
            {
                MinX = MinX + dx; MinY = MinY + dy;
                MaxX = MaxX + dx; MaxY = MaxY + dy;
            }
            public void TranslateTo(float x, float y)
            {
                // Keeps the current width and height and recenters the box on (x, y).
                float half = (MaxX - MinX) * 0.5f; MinX = x - half; MaxX = x + half;
                half = (MaxY - MinY) * 0.5f; MinY = y - half; MaxY = y + half;
            }
            public void ModifySize(float sx, float sy)
            {
                // Each side moves by sx or sy, so the width grows by 2·sx; negative values shrink
                // the box.
                MinX -= sx; MinY -= sy;
                MaxX += sx; MaxY += sy;
            }
            public void IncreaseToFit(float x, float y)
            {
                // The else-if is enough while Min ≤ Max, since a point cannot lie both below Min
                // and above Max. For example, X 0..10 fitted to x = −3 becomes −3..10.
                if (MinX > x)
                    MinX = x;
                else if (MaxX < x)
                    MaxX = x;
                if (MinY > y)
                    MinY = y;
                else if (MaxY < y)
                    MaxY = y;
            }
            public void IncreaseWidth(float halfInc)
            {
                MinX = MinX - halfInc; MaxX = MaxX + halfInc;
            }
            public void IncreaseHeight(float halfInc)
            {
                MinY = MinY - halfInc; MaxY = MaxY + halfInc;
            }
            public bool Overlap(Limits limits)
            {
                // Comparisons are strict, so boxes that only touch along an edge still count as
                // overlapping.
                if (MaxX < limits.MinX || MaxY < limits.MinY ||
                    MinX > limits.MaxX || MinY > limits.MaxY)
                    return false;
                return true;
            }
            public bool IsPointInside(float x, float y)
            {
                // Edges are inclusive: a point exactly on MinX is inside.
                if (x < MinX || x > MaxX || y < MinY || y > MaxY)
                    return false;
                return true;
            }
            public bool IsPointInside(float x, float y, float outerTolerance)
            {
                // The tolerance widens every side by the same amount before testing.
                if (x < MinX - outerTolerance || x > MaxX + outerTolerance ||
                    y < MinY - outerTolerance || y > MaxY + outerTolerance)
                    return false;
                return true;
            }
            public void ClipPointInside(ref float x, ref float y)
            {
                // Moves the point to the nearest position on or inside the box; points already
                // inside are left untouched.
                if (x < MinX)
                    x = MinX;
                else if (x > MaxX)
                    x = MaxX;
                if (y < MinY)
                    y = MinY;
                else if (y > MaxY)
                    y = MaxY;
            }
            /// <summary>
            /// Casts a ray from an inside point along (normX, normY) and returns the distance to
            /// the box edge, or −1 for a point outside. The direction need not be unit length,
            /// because the result is measured between the start point and the hit point.
            /// </summary>
            public float DistToEdge(float x, float y, float normX, float normY)
            {
                float hitY;
                if (!IsPointInside(x, y))
                    return -1;
                if (normX != 0)
                {
                    if (normY != 0)
                    {
                        // Tries the vertical edge first; if the hit lies above or below the box,
                        // it snaps to the horizontal edge instead. With box 0..10, point (5,5) and
                        // direction (1,2): hitY = 15 > 10, so hitY = 10 and hitX = 7.5, giving
                        // about 5.59.
                        float hitX = normX > 0 ? MaxX : MinX;
                        hitY = y + (hitX - x) * normY / normX;
                        if (hitY < MinY)
                        {
                            hitY = MinY;
                            hitX = x + (hitY - y) * normX / normY;
                        }
                        else if (hitY > MaxY)
                        {
                            hitY = MaxY;
                            hitX = x + (hitY - y) * normX / normY;
                        }
                        return Useful.Length2D(hitX - x, hitY - y);
                    }
                    // Axis-aligned directions skip the division. A zero direction falls through to
                    // y − MinY.
                    return normX > 0 ? MaxX - x : x - MinX;
                }
                return normY > 0 ? MaxY - y : y - MinY;
            }
        }

        public static int RandomInt(int min, int max)
        {
            // The upper bound is exclusive, so RandomInt(1, 7) returns 1 through 6.
            return random.Next(min, max);
        }
        public static float RandomFloat(float min, float max)
        {
            float rand = (float)random.NextDouble();
            // NextDouble is in [0, 1), so the result lies in [min, max).
            return min + rand * (max - min);
        }
        public static bool IsOdd(int number)
        {
            // Tests the lowest bit, which also works for negatives in two's complement; for
            // example, −3 is odd.
            return (number & 0x00000001) != 0 ? true : false;
        }
        public static float Length2D(float vx, float vy)
        {
            return (float)Math.Sqrt(vx * vx + vy * vy);
        }
        public static float Length3D(float vx, float vy, float vz)
        {
            return (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
        }
        public static float LengthSquare2D(float vx, float vy)
        {
            return vx * vx + vy * vy;
        }
        public static float LengthSquare3D(float vx, float vy, float vz)
        {
            return vx * vx + vy * vy + vz * vz;
        }
        /// <summary>
        /// Returns the original length. A zero vector is left as is and 0 is returned, avoiding a
        /// division by zero.
        /// </summary>
        public static float Normalize2D(ref float vx, ref float vy)
        {
            float dist = Length2D(vx, vy);
            if (dist > 0.0f)
            {
                float inv = 1.0f / dist;
                vx = vx * inv;
                vy = vy * inv;
            }
            return dist;
        }
        public static float Normalize3D(ref float vx, ref float vy, ref float vz)
        {
            float dist = Length3D(vx, vy, vz);
            if (dist > 0.0f)
            {
                float inv = 1.0f / dist;
                vx = vx * inv;
                vy = vy * inv;
                vz = vz * inv;
            }
            return dist;
        }
        public static float DotProd2D(float vx1, float vy1, float vx2, float vy2)
        {
            return vx1 * vx2 + vy1 * vy2;
        }
        public static float CrossProd2D(float vx1, float vy1, float vx2, float vy2)
        {
            // The sign gives the turn direction: positive when the second vector lies
            // counter-clockwise from the first.
            return vx1 * vy2 - vy1 * vx2;
        }
        public static float CrossProd2D(Vector2 v1, Vector2 v2)
        {
            return v1.X * v2.Y - v1.Y * v2.X;
        }
        public static Vector2 DotCross2D(float vx1, float vy1,
            float vx2, float vy2, bool crossSigned)
        {
            float dot = vx1 * vx2 + vy1 * vy2;
            float cross = vx1 * vy2 - vy1 * vx2;
            // X holds the dot product and Y the cross product; with crossSigned false, Y is the
            // absolute value. For example, (1,0) and (0,−1) give (0, 1).
            return new Vector2(dot, (crossSigned || cross >= 0) ? cross : -cross);
        }
        public static Vector2 NormFromAngleDeg(float degrees)
        {
            float rad = MathHelper.ToRadians(degrees);
            // The angle is measured from +X toward +Y, so 90 gives roughly (0, 1).
            return new Vector2((float)Math.Cos(rad), (float)Math.Sin(rad));
        }
        public static Vector2 NormFromAngleRad(float rads)
        {
            return new Vector2((float)Math.Cos(rads), (float)Math.Sin(rads));
        }
        /// <summary>
        /// One shared instance serves both RandomInt and RandomFloat, so successive calls continue
        /// a single sequence.
        /// </summary>
        private static Random random = new Random();

        public static bool TryParseFloat(string s, out float result)
        {
            // The invariant culture fixes '.' as the decimal separator whatever the system locale.
            // NumberStyles.Float allows a sign, surrounding whitespace and an exponent, but not
            // thousands separators.
            return float.TryParse(s,
                NumberStyles.Float, // flags
                CultureInfo.InvariantCulture.NumberFormat, out result); //provider
        }

        public static void BeginSpriteDraw(IGraphicsAccess ga, BlendState blendState)
        {
            // Drawing is in virtual coordinates scaled by Resolution.ScaleMatrix, and the null
            // states fall back to SpriteBatch defaults. Each Begin must be closed with
            // EndSpriteDraw before the next Begin.
            ga.SpriteBatch.Begin(SpriteSortMode.Deferred, blendState,
                null, null, null, null, Resolution.ScaleMatrix);
        }

        public static void BeginSpriteDraw(IGraphicsAccess ga)
        {
            ga.SpriteBatch.Begin(SpriteSortMode.Deferred, null,
                null, null, null, null, Resolution.ScaleMatrix);
        }

        public static void EndSpriteDraw(IGraphicsAccess ga)
        {
            ga.SpriteBatch.End();
        }

        public static void BeginSpriteDraw(SpriteBatch spriteBatch)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, null,
                null, null, null, null, Resolution.ScaleMatrix);
        }

        public static void EndSpriteDraw(SpriteBatch spriteBatch)
        {
            spriteBatch.End();
        }

        public static void DrawStringCentered(IGraphicsAccess ga, string str, 
            SpriteFont font, float x, float y, float s, Color c)
        {
            // An origin of half the measured size centers the text on (x, y), and scaling happens
            // around that center.
            Vector2 origin = font.MeasureString(str);
            ga.SpriteBatch.DrawString(font, str, new Vector2(x, y),
                c, 0, origin * 0.5f, s, SpriteEffects.None, 0f);
        }

        public static void DrawStringCentered(IGraphicsAccess ga, string str,
           SpriteFont font, float x, float y, float s, Color c, bool yOnly)
        {
            Vector2 origin = font.MeasureString(str);
            // yOnly zeroes the X origin, so the text starts at x but is centered vertically on y.
            // Otherwise it is centered horizontally with its top at y.
            if (yOnly)
                origin.X = 0f;
            else
                origin.Y = 0f;
            ga.SpriteBatch.DrawString(font, str, new Vector2(x, y),
                c, 0, origin * 0.5f, s, SpriteEffects.None, 0f);
        }

        public static void DrawStringCentered(IGraphicsAccess ga, string str,
            SpriteFont font, Vector2 p, float s, Color c)
        {
            Vector2 origin = font.MeasureString(str);
            ga.SpriteBatch.DrawString(font, str, p, c, 0, origin * 0.5f, s,
                SpriteEffects.None, 0f);
        }

        public static void DrawStringToFit(IGraphicsAccess ga, string str,
            SpriteFont font, float x, float y, float s, Color c,
            float maxWidth, bool xyCentered)
        {
            Vector2 origin = font.MeasureString(str);
            // Only ever shrinks: a 500-wide string at s = 1 with maxWidth 400 is drawn at s = 0.8.
            // Without xyCentered the text is left-aligned at x but still vertically centered.
            if (origin.X * s > maxWidth)
                s = maxWidth / origin.X;
            if (!xyCentered)
                origin.X = 0f;
            ga.SpriteBatch.DrawString(font, str, new Vector2(x, y),
                c, 0, origin * 0.5f, s, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Turns held keys into single press events. GetPressEvent returns true only on the first
        /// call that sees the key down. The key is cleared from pressedKeys only by a call made
        /// while it is up, so it must be polled after release before the next press can report
        /// again.
        /// </summary>
        public static class KeyProcessor
        {
            private static ArrayR<Keys> pressedKeys = new ArrayR<Keys>(0, 4);
            public static bool GetPressEvent(Keys key)
            {
                if (Keyboard.GetState().IsKeyDown(key))
                {
                    if (pressedKeys.FindByValue(key) == -1)
                    {
                        pressedKeys.Add(key);
                        return true;
                    }
                }
                else
                {
                    int pos = pressedKeys.FindByValue(key);
                    if (pos >= 0)
                        pressedKeys.ReplaceWithLast(pos);
                }
                return false;
            }
        }
    }
}
