/*
 * Keeps a 3D object's world transform as a matrix plus a cached position that mirrors the matrix's
 * translation row (M41, M42, M43). Every translate method writes both together so they stay in
 * step. The rotate methods premultiply, which turns the object about its own axes and leaves the
 * translation row unchanged. Subclasses supply Update and Draw, and may set defaultMatrixStore to
 * change the pose that ResetMatrix() restores.
 */
using Microsoft.Xna.Framework;

namespace Domino
{
    abstract class Model3DBase : IController
    {
        protected Vector3 pos;
        protected Matrix matrix;

        /// <summary>
        /// Optional source of the reset pose; when it is null, ResetMatrix() uses the fixed
        /// half-turn pitch.
        /// </summary>
        protected IMatrixDefaulter defaultMatrixStore;

        public Vector3 Pos { get { return pos; } }

        public void ResetMatrix(Matrix matrix)
        {
            this.matrix = matrix;
            // In XNA's row-vector layout the fourth row holds the translation, so pos is read from
            // it here.
            this.pos = new Vector3(matrix.M41, matrix.M42, matrix.M43);
        }

        public virtual void ResetMatrix()
        {
            if (defaultMatrixStore != null)
            {
                // When the store supplies a matrix it wins. Otherwise a half-turn pitch is used.
                // Either way pos follows the new matrix's translation row.
                if (defaultMatrixStore.GetDefaultMatrix(ref matrix)) { ResetMatrix(matrix); return; }
            }
            // This rotation carries no translation, so the reset also moves the object back to the
            // origin.
            ResetMatrix(Matrix.CreateFromYawPitchRoll(0, MathHelper.Pi, 0));
        }

        public abstract void Update(float dt);

        public abstract void Draw(IGraphicsAccess ga);

        #region Transformations

        public virtual void TranslateTo(Vector3 newPos)
        {
            pos = newPos;
            matrix.M41 = pos.X;
            matrix.M42 = pos.Y;
            matrix.M43 = pos.Z;
        }
        public virtual void TranslateTo(float x, float y, float z)
        {
            pos = new Vector3(x, y, z);
            matrix.M41 = pos.X;
            matrix.M42 = pos.Y;
            matrix.M43 = pos.Z;
        }
        /// <summary>
        /// The offset is added straight to the translation row, so it is in world axes whatever the
        /// current rotation; for example, pos (1,2,3) plus (0,0,-1) gives (1,2,2).
        /// </summary>
        public virtual void TranslateWith(Vector3 inc) // world instruction
        {
            pos += inc;
            matrix.M41 = pos.X;
            matrix.M42 = pos.Y;
            matrix.M43 = pos.Z;
        }

        public virtual void TranslateWith(float dx, float dy, float dz) // world instruction
        {
            pos.X += dx;
            pos.Y += dy;
            pos.Z += dz;
            matrix.M41 = pos.X;
            matrix.M42 = pos.Y;
            matrix.M43 = pos.Z;
        }

        public virtual void RotateXWith(float angleDegrees)
        {
            // rot matrix
            Matrix rotX = Matrix.CreateRotationX(MathHelper.ToRadians(angleDegrees));
            // With the rotation on the left, it applies before the existing transform, so the turn
            // is about the object's local X axis; row four of the product equals row four of
            // matrix, so pos stays valid.
            matrix = Matrix.Multiply(rotX, matrix);
        }
        public virtual void RotateYWith(float angleDegrees)
        {
            // rot matrix
            Matrix rotY = Matrix.CreateRotationY(MathHelper.ToRadians(angleDegrees));
            matrix = Matrix.Multiply(rotY, matrix);
        }

        public virtual void RotateZWith(float angleDegrees)
        {
            // rot matrix
            Matrix rotZ = Matrix.CreateRotationZ(MathHelper.ToRadians(angleDegrees));
            matrix = Matrix.Multiply(rotZ, matrix);
        }

        public virtual void RotateAxisWith(float angleDegrees, Vector3 axis)
        {
            // rot matrix
            Matrix rot = Matrix.CreateFromAxisAngle(axis, MathHelper.ToRadians(angleDegrees));
            matrix = Matrix.Multiply(rot, matrix);
        }

        public Vector3 ExtractAxis(float x, float y, float z)
        {
            Vector3 v = new Vector3(x, y, z);
            Vector3 axis;
            // TransformNormal ignores translation, so (0,0,1) yields the object's current Z
            // direction in world space, then scaled to unit length.
            Vector3.TransformNormal(ref v, ref matrix, out axis);
            axis.Normalize();
            return axis;
        }
        public Vector3 ExtractAxis(int x1y2z3)
        {
            return Useful.ExtractAxis(ref matrix, x1y2z3);
        }

        public void ExtractAllAxis(out Vector3 xAxis, out Vector3 yAxis, out Vector3 zAxis)
        {
            Useful.ExtractAllAxis(ref matrix, out xAxis, out yAxis, out zAxis);
        }


        #endregion

    }
}
