/*
 * Models one domino tile as a 3D model plus a queue of animations that move, turn, flip, scale and
 * wobble it. Update advances only the animation at the head of the queue and drops it once it
 * reports it is done, then updates the model. Each new animation reads PosFinal and AngleFinal
 * when it is built, so it starts where the one queued before it ends. The nested Anim classes work
 * out a position or a whole matrix on each step and write it back through TranslateAndIndentTo or
 * ResetMatrix. Draw sets ModelFbx's static light settings from the tile's state just before
 * drawing it, and all tiles share one static light direction that UpdateLightDirUsableTiles
 * rotates.
 */
namespace Domino
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// GetDefaultMatrix always supplies DefaultTilesMatrix as the default matrix for this model.
    /// </summary>
    sealed class DominoTile: DominoTileBase, IController, IMatrixDefaulter // responds to animate
    {
        // statics
        public enum State { TurnedBack, TurnedSide, NotUsable, Used, Usable }

        /// <summary>
        /// Names the values that ModifyAnimationTo and ModifyAnimationWith can change on the last
        /// queued animation. Only AnimRegular reacts to them, and its ModifyParameterWith handles
        /// just DestX, DestY and DestAngle. Every other animation kind ignores them through the
        /// empty base methods.
        /// </summary>
        public enum AnimParam { DestX, DestY, DestAngle, ScaleIncrease, SuppressRoll }

        public const float AnimationScaleIncrease = 0.5f;

        /// <summary>
        /// Height of a tile lying at rest. Final positions, shadow placement and the shadow's lift
        /// offset are all measured from it.
        /// </summary>
        private const float RestingZ = 0f;

        /// <summary>
        /// These reciprocals turn texel coordinates into UVs for a 256x256 shadow texture.
        /// </summary>
        private static readonly float ShadowTexWidthInv  = 1 / 256f;
        private static readonly float ShadowTexHeightInv = 1 / 256f;
        /// <summary>
        /// Added to each half-extent so that the shadow quad reaches a little past the tile's
        /// edges.
        /// </summary>
        private static readonly float ShadowPenumbraDim = 0.4f;
        private static readonly float ShadowInset = 10f;
        /// <summary>
        /// The shadow covers texels 0..86 by 200..256, shrunk by ShadowInset on every side. For
        /// example, ShadowUMax is (86 - 10) / 256, about 0.297.
        /// </summary>
        private static readonly float ShadowUMin = (0 + ShadowInset) * ShadowTexWidthInv;
        private static readonly float ShadowVMin = (200 + ShadowInset) * ShadowTexHeightInv;
        private static readonly float ShadowUMax = (86 - ShadowInset) * ShadowTexWidthInv;
        private static readonly float ShadowVMax = (256 - ShadowInset) * ShadowTexHeightInv;

        /// <summary>
        /// Primary light colour used for tiles in the TurnedSide state, which draws them dimmer.
        /// </summary>
        private static readonly Vector3 PrimLightColorTurnedTiles  = new Vector3(0.5f);
        private static readonly Vector3 SecLightColorUsableTiles  = new Vector3(0, 0.4f, 1);
        /// <summary>
        /// Static and mutable, so every usable tile is lit from the same turning direction.
        /// UpdateLightDirUsableTiles should be called once per frame, not once per tile.
        /// </summary>
        private static Vector3          lightDirUsableTiles       = new Vector3(0, 1f, 0);

        /// <summary>
        /// One full turn per second. A dt of 0.25 s turns the direction by 90 degrees.
        /// </summary>
        private const float LightDirRotationSpeed = 2 * MathHelper.Pi; // rad/s

        // instance
        private ModelFbx                    model;
        /// <summary>
        /// Read by Draw to choose the lighting and by IsInteractive. The constructor starts it at
        /// NotUsable.
        /// </summary>
        private State                       usable;
        /// <summary>
        /// Work queue of animations. Only First runs. Later entries wait untouched until everything
        /// before them is removed.
        /// </summary>
        private LinkedList<Anim>            anims;

        public override Vector3 Pos
        {
            get { return model.Pos; }
        }

        public override Vector3 PosFinal
        {
            // Where the tile will be once every queued animation has finished: the last
            // animation's Dest, or the current position if the queue is empty.
            get { return anims.Last == null ? model.Pos : anims.Last.Value.Dest; }
        }

        public override float AngleFinal
        {
            // When the last animation has no angle target, its DestAngle falls back to the tile's
            // current angle.
            get { return anims.Last == null ? angle : anims.Last.Value.DestAngle; }
        }

        public State Usable
        {
            get { return usable; }
        }
        
        public bool IsInteractive
        {
            get { return usable == State.Usable; }
        }
        
        /// <summary>
        /// An AnimWobble never ends by itself, so after TranslateSelect this stays false until
        /// ForceRemoveAnims is called.
        /// </summary>
        public bool AnimOver
        {
            get { return anims.Count == 0; }
        }

        public bool AnimIsWobble
        {
            // Needs a non-empty queue. With no animations First is null, and reading Value throws.
            // The same holds for AnimIsJump.
            get { return anims.First.Value is AnimWobble; }
        }

        public bool AnimIsJump
        {
            get { return anims.First.Value is AnimJump; }
        }

        /// <summary>
        /// The two numbers are sorted so that bigN &gt;= smallN. This makes (2,5) and (5,2) pick
        /// the same model.
        /// </summary>
        public DominoTile(int firstN, int secondN, float x, float y, float angle) // usable by default
        {
            if (firstN > secondN) 
            {
                bigN = firstN;  smallN = secondN;
            }
            else
            {
                bigN = secondN; smallN = firstN;
            }
    
            // Offset of the pair within the model list: SizePrev gives the start of smallN's
            // block, and bigN - smallN is the place inside it, so a double lands at offset 0.
            int index = SizePrev[smallN] + (bigN - smallN);
            AssetsLibrary.FbxModels modelType = (AssetsLibrary.FbxModels) (1 + index);
            // The C# remainder keeps the sign: 450 gives 90, and -90 stays -90.
            this.angle = angle % 360f;
            // The tile is created lying at RestingZ.
            model = new ModelFbx(new Vector3(x, y, RestingZ), this, modelType);
            model.RotateYWith(angle);

            usable  = State.NotUsable;
            anims   = new LinkedList<Anim>();
        }

        /// <summary>
        /// An animation's first Update call happens on the frame after the one before it was
        /// removed, because only one animation steps per call.
        /// </summary>
        public void Update(float dt)
        {
            if (anims.Count > 0)
            {
                Anim anim = anims.First.Value;
                // An animation returns false on its last step and is dropped at once.
                if (!anim.Update(dt)) 
                    anims.RemoveFirst();
            }

            model.Update(dt);
        }

        /// <summary>
        /// Rotates the shared light direction about Z by dt * 2π. Normalizing afterwards stops the
        /// length drifting over many repeated transforms.
        /// </summary>
        public static void UpdateLightDirUsableTiles(float dt)
        {
            Matrix m = Matrix.CreateRotationZ(dt * LightDirRotationSpeed);
            lightDirUsableTiles = Useful.TransformNormal(lightDirUsableTiles, ref m);
            lightDirUsableTiles.Normalize();
        }

        /// <summary>
        /// ModelFbx's light settings are static, so each tile sets them just before its own draw.
        /// Otherwise the previous tile's lighting would carry over.
        /// </summary>
        public void Draw(IGraphicsAccess ga)
        {
            switch (usable)
            {
                case State.Usable: 
                {
                    ModelFbx.PrimaryLightColor      = ModelFbx.UseDefaultLightColor;
                    ModelFbx.SecondaryLightColor    = SecLightColorUsableTiles;
                    ModelFbx.SecondaryLightDirection = lightDirUsableTiles;
                }
                break;
                default: 
                { 
                    // Only TurnedSide tiles get the dimmer 0.5 primary light. Every other
                    // non-usable state uses the default colour. The secondary direction is left as
                    // it is, since its colour is reset to the default.
                    if (usable == State.TurnedSide)
                        ModelFbx.PrimaryLightColor  = PrimLightColorTurnedTiles;
                    else
                        ModelFbx.PrimaryLightColor  = ModelFbx.UseDefaultLightColor;

                    ModelFbx.SecondaryLightColor    = ModelFbx.UseDefaultLightColor; 
                }
                break;
            }
            
            model.Draw(ga);
        }

        /// <summary>
        /// Appends one quad (4 vertices, 6 indices) for the tile's shadow to the renderer's dynamic
        /// buffers. The quad is laid along the tile's own x and z axes, flattened onto the table.
        /// </summary>
        public void SendToDrawShadow(DynamicRenderer renderer, bool selected)
        {
            Vector3 x, y, z;
            model.ExtractAllAxis(out x, out y, out z);
            if (y.Z < 0) // flip - when up = down, the shadow should still be at the bottom
                x = -x;
     
            z.Z = x.Z = 0; // project on flat surface

            float shadowZ = -0.8f;
            float scale = 1f;
            // Half the height above rest moves the shadow toward -Y as the tile rises. For
            // example, Pos.Z = 4 gives zNorm = 2, so the shadow sits at Y - 2 with Z = -0.8. A
            // tile below rest, such as Pos.Z = -1, lowers shadowZ to -1.3 instead and gets no Y
            // shift.
            float zNorm = (Pos.Z - RestingZ) * 0.5f;
            if (zNorm < 0)
            {
                shadowZ += zNorm;
                zNorm = 0;
            }

            // New vertices and indices are written after the renderer's current counts. The counts
            // are raised only after all writes, which keeps the indices relative to this quad's
            // first vertex.
            int nextFreeV = renderer.NumCrtVertices;
            int nextFreeI = renderer.NumCrtIndices;
            Vector3 t = new Vector3(Pos.X, Pos.Y - zNorm, shadowZ);
            // s runs along the tile's long side (HeightOver2) and h along its short side
            // (WidthOver2), each widened by the penumbra.
            Vector3 s = z * scale * (HeightOver2 + ShadowPenumbraDim);
            Vector3 h = x * scale * (WidthOver2 + ShadowPenumbraDim);
            renderer.InsertVertex(nextFreeV + 0, t + s + h, ShadowUMin, ShadowVMax);
            renderer.InsertVertex(nextFreeV + 1, t + s - h, ShadowUMin, ShadowVMin);
            renderer.InsertVertex(nextFreeV + 2, t - s - h, ShadowUMax, ShadowVMin);
            renderer.InsertVertex(nextFreeV + 3, t - s + h, ShadowUMax, ShadowVMax);
            // The quad is split into two triangles along the diagonal from vertex 0 to vertex 2.
            renderer.InsertIndices(nextFreeI, nextFreeV, nextFreeV + 1, nextFreeV + 2);
            renderer.InsertIndices(nextFreeI + 3, nextFreeV, nextFreeV + 2, nextFreeV + 3);
            renderer.NumCrtVertices += 4;
            renderer.NumCrtIndices  += 6;
        }

        /// <summary>
        /// The new state takes effect at the next Draw and the next IsInteractive read.
        /// </summary>
        public void ResetUsable(State usableNew)
        {
            usable = usableNew;
        }

        public void SetUsable(State usableNew, float sideSign)
        {
            usable = usableNew;
        }
        
        /// <summary>
        /// Does nothing while any animation is queued, so a flip never starts halfway through a
        /// motion.
        /// </summary>
        public void Flip(bool bigNumberUp, float animTime)
        {
            if (anims.Count > 0) return;

            Vector2 x = GetAxis();
            
            // The tile is turned only when the Y component from GetAxis is exactly 1 with
            // bigNumberUp false, or exactly -1 with it true. Any other value leaves the tile as it
            // is.
            if ((x.Y == 1 && !bigNumberUp) || (x.Y == -1 && bigNumberUp))
            {
                // For example, 270 gives 90, and -90 gives 90.
                float newAngle = (angle + 180) % 360f;

                // With no time, the turn is applied to the model at once. Otherwise an AnimRegular
                // that stays in place is queued and turns the tile about its y axis to newAngle.
                if (animTime <= 0)
                {
                    angle = newAngle;
                    model.RotateYWith(180);
                }
                else
                {
                    Vector3 s = Pos;
                    anims.AddLast(new AnimRegular(this, animTime, s.X, s.Y, s.Z, newAngle));
                }
            }
        }
               
        /// <summary>
        /// Rebuilds the matrix from scratch: reset, move to (x, y, z), turn about Y by the reduced
        /// angle, then turn 180 about X when the tile should be face down.
        /// </summary>
        public void ResetPos(float x, float y, float z, float angAbsolute, bool faceUp)
        {
            angle = angAbsolute % 360;
            model.ResetMatrix();
            model.TranslateTo(x, y, z);
            // A negative angle turns the model the other way, as in the constructor.
            if (angle != 0) model.RotateYWith(angle);
            if (!faceUp)   model.RotateXWith(180);
        }
        
        /// <summary>
        /// Replaces the model matrix without looking at it. The angle is passed in separately
        /// because the angle field is kept apart from the matrix, and AngleFinal and later
        /// animations read that field.
        /// </summary>
        public void ResetMatrix(Matrix m, float angAbsolute)
        {
            angle = angAbsolute % 360;
            model.ResetMatrix(m);
        }

        /// <summary>
        /// Changes only the stored angle. The model is not rotated.
        /// </summary>
        public void ResetAngle(float angAbsolute)
        {
            angle = angAbsolute % 360f;
        }

        /// <summary>
        /// Keeps the current Z and moves only in the table plane.
        /// </summary>
        public override void TranslateTo(float x, float y)
        {
            model.TranslateTo(x, y, model.Pos.Z);
        }

        /// <summary>
        /// With a positive time, this queues an AnimRegular with no Z target, so Z stays at
        /// PosFinal.Z.
        /// </summary>
        public void TranslateTo(float x, float y, float animTime)
        {
            if (animTime > 0)
                anims.AddLast(new AnimRegular(this, animTime, x, y));
            else
                model.TranslateTo(x, y, model.Pos.Z);
        }

        public void TranslateTo(float x, float y, float z, float animTime)
        {
            if (animTime > 0)
                anims.AddLast(new AnimRegular(this, animTime, x, y, z));
            else
                model.TranslateTo(x, y, z);
        }

        /// <summary>
        /// Sets the full 3D position and leaves the orientation alone. This is the call the
        /// animations use to move the tile.
        /// </summary>
        public void TranslateAndIndentTo(Vector3 p)
        {
            model.TranslateTo(p);
        }

        public override void TranslateWith(float dx, float dy)
        {
            model.TranslateWith(dx, dy, 0);
        }

        /// <summary>
        /// The animated target is worked out from the current Pos, not PosFinal. For example, with
        /// Pos (1,2), PosFinal (5,5) and dx = dy = 1, the queued move goes to (2,3).
        /// </summary>
        public void TranslateWith(float dx, float dy, float animTime)
        {
            if (animTime > 0)
                anims.AddLast(new AnimRegular(this, animTime, Pos.X + dx, Pos.Y + dy));
            else
                model.TranslateWith(dx, dy, 0);
        }

        /// <summary>
        /// Queues up to three phases: an optional straight lift to pLift, a move to p at
        /// BeforePlaceZ that also undoes any tilt, then an AnimRegular down to RestingZ that turns
        /// to angAbsolute. The total time is split in proportion to distStart, distFinal and
        /// zFinal.
        /// </summary>
        public void TranslateRotatePlace(Vector3 p, Vector3? pLift, float angAbsolute, float speed, Vector3 pStandard,
                                         float minAnimTime, out float animTime)
        {
            float zStart = RestingZ;
            if (speed > 0)
            {
                // The Z passed in with p is overwritten in the animated branch. The non-animated
                // branch uses p.X and p.Y with RestingZ.
                p.Z = BeforePlaceZ;
                float distStart = 0;
                Vector3 pLiftReal = Vector3.Zero;
                // Without pLift, distStart stays 0, so animTime1 is 0 and no lift animation is
                // queued.
                if (pLift != null)
                {
                    pLiftReal = (Vector3) pLift;                   
                    distStart = Vector3.Distance(PosFinal, pLiftReal);
                }
                // distFinal is measured from pStandard, not from the tile. This makes the timing
                // the same wherever the tile starts.
                float distFinal = Vector3.Distance(pStandard, p);
                // zFinal is the larger of the drop height and 2 * 2.6 * the angle in radians. At
                // 90 degrees that second term is about 8.17.
                float zFinal = Math.Max(p.Z - zStart, 2 * MathHelper.ToRadians(angAbsolute) * 2.6f);
                // Example: distStart 0, distFinal 10, zFinal 5 and speed 5 give animTime 3, split
                // into 0, 2 and 1. distStart is left out of this numerator, so a lift takes its
                // share out of the same total.
                animTime = Math.Max((distFinal + zFinal) / speed, minAnimTime);
                float animTime1 = animTime * distStart / (distStart + distFinal + zFinal);
                float animTime2 = animTime * distFinal / (distStart + distFinal + zFinal);
                float animTime3 = animTime - animTime1 - animTime2;

                if (animTime1 > 0)
                    anims.AddLast(new AnimSimple(this, animTime1, pLiftReal.X, pLiftReal.Y, pLiftReal.Z));
                anims.AddLast(new AnimCorrectFlip(this, animTime2, p.X, p.Y, p.Z));
                anims.AddLast(new AnimRegular(this, animTime3, p.X, p.Y, zStart, angAbsolute));
            }
            else
            {
                // Without speed, the queue is cleared (notifying the running animation) and the
                // tile snaps face up to its place.
                ForceRemoveAnims();
                ResetPos(p.X, p.Y, zStart, angAbsolute, true);
                animTime = 0;
            }
        }

        /// <summary>
        /// The deal takes three phases. First it rises to Z 8 above the current final XY. Then an
        /// AnimDeal moves it to the indent point at Z 5 while turning and flipping. Last it drops
        /// to (x, y, RestingZ).
        /// </summary>
        public void TranslateRotateDeal(float x, float y, float angAbsolute, float xIndent, float yIndent, bool faceUp,
                                        float animTime)
        {
            if (animTime > 0)
            {
                // For animTime 1 the split is 0.1, 0.63 (0.9 * 0.7) and 0.27.
                float animTime1 = animTime * 0.1f;
                float animTime2 = (animTime - animTime1) * 0.7f;
                float animTime3 = animTime - animTime2 - animTime1;
                Vector3 o = PosFinal;

                anims.AddLast(new AnimRegular(this, animTime1, o.X, o.Y, 8f));
                anims.AddLast(new AnimDeal(this, animTime2, xIndent, yIndent, 5f, angAbsolute, faceUp));
                anims.AddLast(new AnimRegular(this, animTime3, x, y, RestingZ));
            }
            else
            {
                ForceRemoveAnims();
                ResetPos(x, y, RestingZ, angAbsolute, faceUp);
            }
        }

        /// <summary>
        /// Queues a straight move up to OnTopOfHandZ, then an endless wobble. AnimWobble never
        /// returns false, so anything queued after it never runs until ForceRemoveAnims is called.
        /// There is no time check here, because an AnimSimple with a time of zero or less jumps on
        /// its first step.
        /// </summary>
        public void TranslateSelect(float x, float y, float animTime)
        {
            anims.AddLast(new AnimSimple(this, animTime, x, y, OnTopOfHandZ));
            anims.AddLast(new AnimWobble(this));    
        }

        /// <summary>
        /// A time of zero or less queues nothing.
        /// </summary>
        public void TranslateJump(float heightZ, float delay, float animTime)
        {
            if (animTime > 0)
                anims.AddLast(new AnimJump(this, animTime, heightZ, delay));
        }

        /// <summary>
        /// Lifts the tile in place to zLift, then swirls it around pivot down to (x, y, RestingZ).
        /// animTime reports the lift time plus the swirl's full time, which it still has because it
        /// has not started.
        /// </summary>
        public void TranslateShuffle(float x, float y, Vector2 pivot, float swirlAngularSpeed, float zLift,
                                     float liftAnimTime, out float animTime)
        {
            Vector3 p = PosFinal;
            anims.AddLast(new AnimSimple(this, liftAnimTime, p.X, p.Y, zLift));
            AnimSwirl swirl = new AnimSwirl(this, swirlAngularSpeed, new Vector3(x, y, RestingZ), pivot);
            anims.AddLast(swirl);
            animTime = liftAnimTime + swirl.GetRemainingAnimTime();
        }

        /// <summary>
        /// Queues a tilt correction that keeps the tile at its final position.
        /// </summary>
        public void RotateFaceUp(float animTime)
        {
            if (animTime > 0)
            {
                Vector3 p = PosFinal;
                anims.AddLast(new AnimCorrectFlip(this, animTime, p.X, p.Y, p.Z));
            }
        }

        /// <summary>
        /// Only the last queued animation is changed. AnimRegular works out its position from start
        /// and dest on every step, so a change to a running one takes effect on its next Update.
        /// </summary>
        public void ModifyAnimationTo(AnimParam param, float val)
        {
            if (anims.Count > 0)
                anims.Last.Value.ModifyParameterTo(param, val);
        }

        public void ModifyAnimationWith(AnimParam param, float val)
        {
            if (anims.Count > 0)
                anims.Last.Value.ModifyParameterWith(param, val);
        }
        
        /// <summary>
        /// Only the running head gets OnForcefulRemoval, because queued entries have not started
        /// and have nothing to undo. A wobble restores its saved axes and a jump restores its base
        /// height. Other kinds leave the tile wherever it stopped.
        /// </summary>
        public void ForceRemoveAnims()
        {
            if (anims.First != null)
            {
                anims.First.Value.OnForcefulRemoval();
                anims.Clear();
            }
        }
        
        /// <summary>
        /// Tests the point in two stages. A cheap circle test comes first. Then the offset is
        /// projected in XY onto the tile's long and short axes and compared with the half-sizes. A
        /// hit reports the tile's current Z.
        /// </summary>
        public InputState.Hover MouseOverIt(Vector2 m)
        {
            // Gonna use a round collider first
            float dx = m.X - Pos.X;             // delta between center and mouse
            float dy = m.Y - Pos.Y;
            if (Useful.LengthSquare2D(dx, dy) < RadOver2Sq)  // The mouse is found in the round collider
            {
                // The question: is there a tile, or is that just a round shadow with no tile?
                Vector3 axis = model.ExtractAxis(3);        // vector3 on larger dimension
                float dot = Useful.DotProd2D(dx, dy, axis.X, axis.Y);
                if (dot < HeightOver2 && dot > -HeightOver2) // mouse inside tile on this axis (one axis of rectangle)
                {
                    axis = model.ExtractAxis(1);                       // vector3 on smaller dimension
                    dot = Useful.DotProd2D(dx, dy, axis.X, axis.Y);

                    if (dot < WidthOver2 && dot > -WidthOver2) // mouse inside tile
                        return new InputState.Hover(Pos.Z, true);
                }
            }

            return InputState.Hover.Empty;
        }
        
        public Vector3 ExtractAxis(float x, float y, float z)
        {
            return model.ExtractAxis(x, y, z);
        }
        
        public Vector3 ExtractAxis(int x1y2z3)
        {
            return model.ExtractAxis(x1y2z3);
        }

        /// <summary>
        /// Always writes DefaultTilesMatrix and reports success.
        /// </summary>
        public bool GetDefaultMatrix(ref Matrix matrix)
        {
            matrix = DefaultTilesMatrix;
            return true;
        }

        /// <summary>
        /// Turns the model 180 degrees about Z and leaves the stored angle unchanged.
        /// </summary>
        public void DebugCommand()
        {
            model.RotateZWith(180);
        }

        /// <summary>
        /// Contract: Update returns true while running and false on its final step, and
        /// DominoTile.Update then drops it. Dest and DestAngle are read through PosFinal and
        /// AngleFinal by animations built after this one.
        /// </summary>
        private abstract class Anim // polymorphic class controlling the animation
        {
            protected DominoTile tile;
            /// <summary>
            /// Marker for a value that is not set. AnimRegular uses it for Z, angle and scale
            /// targets.
            /// </summary>
            public static float InvalidVal = float.MaxValue;
            protected abstract bool IsStarted { get; }
            public abstract bool Update(float dt);

            public virtual Vector3 Dest
            {
                get { return tile.Pos; }
            }
            
            public virtual float DestAngle
            {
                get { return tile.Angle; }
            }
            
            public virtual void OnForcefulRemoval()
            {}

            public virtual void ModifyParameterTo(AnimParam param, float val)
            {}
            public virtual void ModifyParameterWith(AnimParam param, float val)
            {}
            /// <summary>
            /// An animation that does not override this leaves the tile at scale 1.
            /// </summary>
            public virtual float GetCurrentScale()
            {
                return 1f;
            }
        }

        /// <summary>
        /// Moves the tile at a constant speed, with no easing and no change to its orientation.
        /// </summary>
        private sealed class AnimSimple : Anim // translation on a straight line
        {
            /// <summary>
            /// Holds the destination until the first Update, then the velocity.
            /// </summary>
            private Vector3         speedOrTempDest; 
            private float           totalTime;
            private float           remainingTime;

            public override Vector3 Dest
            {
                // Before starting, this is the stored destination. After that it is rebuilt as the
                // current position plus velocity times the remaining time.
                get { return IsStarted ? tile.Pos + (speedOrTempDest * remainingTime) : speedOrTempDest; }       
            }

            protected override bool IsStarted
            {
                get { return remainingTime < totalTime; }
            }

            public AnimSimple(DominoTile tile, float animTime, float destX, float destY, float destZ)
            {
                this.tile           = tile;
                totalTime           = animTime;
                remainingTime       = animTime;
                speedOrTempDest     = new Vector3(destX, destY, destZ);
            }
            
            public override bool Update(float dt)
            {
                // A zero or negative step changes nothing and keeps the animation alive.
                if (dt <= 0) return true;

                // A zero-time move lands on the destination at once.
                if (totalTime <= 0)
                {
                    tile.TranslateAndIndentTo(speedOrTempDest);
                    return false;
                }

                Vector3 p = tile.Pos;
                if (!IsStarted)
                {
                    // The velocity is taken from the position at the first step, not at
                    // construction, so the move reaches its target from wherever earlier
                    // animations left the tile. For example, target (10,0,0), position (0,0,0) and
                    // time 2 give velocity (5,0,0).
                    speedOrTempDest  = (speedOrTempDest - p) / totalTime;
                }

                bool retVal;
                // The last step is cut down to the remaining time so that the tile lands exactly
                // on the target.
                if (remainingTime > dt)
                {
                    retVal          = true;
                    remainingTime   -= dt;
                }
                else
                {
                    retVal          = false;
                    dt              = remainingTime;
                    remainingTime   = 0;
                }

                tile.TranslateAndIndentTo(p + speedOrTempDest * dt);
                return retVal;
            }
        }

        /// <summary>
        /// Moves from start to dest with cosine easing. With no angle and no scale it only
        /// translates. With a scale it rebuilds the matrix from the saved axes. With an angle it
        /// also turns about the saved y axis and, unless suppressRoll is set, rolls a full turn.
        /// </summary>
        private sealed class AnimRegular : Anim // animation of translation and rotation
        {
            /// <summary>
            /// Bounds of the scale bump, as eased progress: grow from 0 to 0.3, hold until 0.7,
            /// shrink back to 1 at the end.
            /// </summary>
            private const float AnimScaleIncrease = 0.3f;
            private const float AnimScaleDecrease = 0.7f;

            private Vector3         start;
            private Vector3         dest;
            private float           startAngle;
            private float           destAngle;
            
            /// <summary>
            /// The eased factor (1 + cos animAng) / 2 goes from 0 at π to 1 at 0.
            /// </summary>
            private float           animAng;    // from pi to 0
            private float           animSpeed;  // >0 for forward anim, <0 for backwards anim

            private float           scaleIncrease;
            private bool            suppressRoll;

            // Some temporary values, needed to be passed between business methods
            private Vector3         xAxis;
            private Vector3         yAxis;
            private Vector3         zAxis;

            public override Vector3 Dest
            {
                get { return dest; }       
            }
            
            public override float DestAngle
            {
                // With no angle target, this reports the tile's current angle.
                get { return destAngle == InvalidVal ? base.DestAngle : destAngle; }
            }

            protected override bool IsStarted
            {
                get { return animAng < MathHelper.Pi; }
            }

            public AnimRegular(DominoTile tile, float animTime, float destX, float destY)
                :this(tile, animTime, destX, destY, InvalidVal, InvalidVal)
            {}
            
            public AnimRegular(DominoTile tile, float animTime, float destX, float destY, float destZ)
                :this(tile, animTime, destX, destY, destZ, InvalidVal)
            {}

            /// <summary>
            /// Start position and angle come from PosFinal and AngleFinal at construction, so a
            /// queued chain carries on from the previous animation's end. A Z of InvalidVal keeps
            /// start.Z.
            /// </summary>
            public AnimRegular(DominoTile tile, float animTime, float destX, float destY, float destZ, float destAngle)
            {
                this.tile       = tile;
                start           = tile.PosFinal;
                dest            = new Vector3(destX, destY, destZ == InvalidVal ? start.Z : destZ);
                startAngle      = tile.AngleFinal;
                this.destAngle  = destAngle;
                
                animAng         = MathHelper.Pi;
                // A time of 0 makes the speed infinite, so the first Update ends the animation at
                // once.
                animSpeed       = animAng / animTime;

                scaleIncrease   = InvalidVal;
                suppressRoll    = true;
            }

            public override void ModifyParameterTo(AnimParam param, float val)
            {
                if (param == AnimParam.DestX)
                    dest.X = val;
                else if (param == AnimParam.DestY)
                    dest.Y = val;
                else if (param == AnimParam.DestAngle)
                    destAngle = val;
                else if (param == AnimParam.ScaleIncrease)
                    scaleIncrease = val;
                else if (param == AnimParam.SuppressRoll)
                    suppressRoll  = val > 0;
            }

            public override void ModifyParameterWith(AnimParam param, float val)
            {
                if (param == AnimParam.DestX)
                    dest.X += val;
                else if (param == AnimParam.DestY)
                    dest.Y += val;
                else if (param == AnimParam.DestAngle)
                    destAngle += val;
            }
            
            public override float GetCurrentScale()
            {
                float scale = base.GetCurrentScale();
                if (scaleIncrease == InvalidVal)
                {
                    return scale;
                }

                float anim = GetNormalizedAnimFactor();
                
                if (anim < AnimScaleIncrease)
                    return scale * (1 + scaleIncrease * anim / AnimScaleIncrease);
                
                if (anim < AnimScaleDecrease)
                    return scale * (1 + scaleIncrease);
                
                // Example: scaleIncrease 0.5 at progress 0.85 gives 1 + 0.5 * 0.15 / 0.3 = 1.25.
                // The 0.3 divisor matches the width of the last span, 1 - 0.7.
                return scale * (1 + scaleIncrease * (1 - anim) / AnimScaleIncrease);
            }

            public override bool Update(float dt)
            {
                if (dt <= 0) return true;

                if (!IsStarted)
                    tile.model.ExtractAllAxis(out xAxis, out yAxis, out zAxis);

                bool retVal = true;

                animAng -= animSpeed * dt;
                if (animAng <= 0)
                {
                    animAng = 0;
                    retVal = false;
                }

                float animVar   = GetNormalizedAnimFactor();
                float scale     = GetCurrentScale();
                Vector3 pos     = start + animVar * (dest - start);
               
                if (destAngle == InvalidVal)
                {
                    if (scaleIncrease == InvalidVal)
                    {
                        tile.TranslateAndIndentTo(pos);
                    }
                    else
                    {
                        // Rebuilds the matrix from the saved axes at the new position, at the
                        // current scale, and leaves the angle unchanged.
                        Matrix m = Useful.MatrixFromPerpendicularNormals(pos, xAxis, yAxis, zAxis) * Matrix.CreateScale(scale);
                        tile.ResetMatrix(m, tile.Angle);
                    }
                }
                else
                {
                    // The saved axes already hold startAngle, so only the difference is applied.
                    // For example, start 90, target 180 and progress 0.5 give angle 135 and a turn
                    // of 45 degrees.
                    float angle = startAngle + animVar * (destAngle - startAngle); // current angle from the tile, not object
                    Matrix rot = Matrix.CreateFromAxisAngle(yAxis, MathHelper.ToRadians(angle - startAngle));
                    Vector3 xAxisTP, zAxisTP;
                    Vector3.TransformNormal(ref xAxis, ref rot, out xAxisTP);
                    Vector3.TransformNormal(ref zAxis, ref rot, out zAxisTP);
                   
                    Vector3 yAxisTP;
                    if (!suppressRoll)
                    {
                        // The roll reaches 360 degrees about the turned z axis at the end, so the
                        // tile ends facing as it would without it.
                        rot = Matrix.CreateFromAxisAngle(zAxisTP, MathHelper.ToRadians(animVar * 360));
                        Vector3.TransformNormal(ref yAxis, ref rot, out yAxisTP);
                        xAxisTP = Vector3.TransformNormal(xAxisTP, rot);
                    }
                    else
                        yAxisTP = yAxis;

                    Matrix m = Useful.MatrixFromPerpendicularNormals(pos, xAxisTP, yAxisTP, zAxisTP) * Matrix.CreateScale(scale);
                    // Passing angle keeps the stored angle in step with the matrix on every step.
                    tile.ResetMatrix(m, angle);
                }

                return retVal;
            }

            // flattened to max=1.0 and min=0.0. At first, changes abruptly, at the end - smoothly
            private float GetNormalizedAnimFactor()
            {
                // animAng π gives 0, π/2 gives 0.5, and 0 gives 1.
                return (float) ((1.0f + Math.Cos(animAng)) * 0.5f);
            }
        }

        /// <summary>
        /// Progress is linear in time. The tile moves at a constant velocity, turns about its saved
        /// y axis toward angDest, and flips about the turned x axis.
        /// </summary>
        private sealed class AnimDeal : Anim // for distribution anims. Fast translation, rotation and flip
        {
            private Vector3 speedOrTempDest; 
            private float angStart;
            private float angDest;
            private float flipStart;
            private float flipDest;
            private float totalTime;
            private float remainingTime;
            private Vector3 xAxis;
            private Vector3 yAxis;
            private Vector3 zAxis;

            public override Vector3 Dest
            {
                get { return IsStarted ? tile.Pos + (speedOrTempDest * remainingTime) : speedOrTempDest; }       
            }

            public override float DestAngle
            {
                get { return angDest; }
            }

            protected override bool IsStarted
            {
                get { return remainingTime < totalTime; }
            }

            public AnimDeal(DominoTile tile, float animTime, float destX, float destY, float destZ, float destAng, bool faceUp)
            {
                this.tile           = tile;
                totalTime           = animTime;
                remainingTime       = animTime;
                speedOrTempDest     = new Vector3(destX, destY, destZ);
                
                angStart            = tile.AngleFinal;
                angDest             = destAng;
                // flipStart first holds only a sign. On the first Update that sign becomes the Z
                // of the reference up vector, and flipStart is then replaced by the signed angle
                // in degrees.
                flipStart           = faceUp ? 1 : -1;
                flipDest            = 0;
            }
            
            public override bool Update(float dt)
            {
                if (dt <= 0) return true;

                Vector3 p = tile.Pos; 
                if (!IsStarted)
                {
                    speedOrTempDest = (speedOrTempDest - p) / totalTime;

                    tile.model.ExtractAllAxis(out xAxis, out yAxis, out zAxis); 
                    Vector3 yAxisUpAn = new Vector3(0, 0, flipStart);
                    flipStart  = Useful.DegBetweenNormals(yAxis, yAxisUpAn);
                    // The X part of the cross product sets the sign, telling which way round the
                    // tilt lies.
                    if (Vector3.Cross(yAxisUpAn, yAxis).X < 0)
                        flipStart = -flipStart;
                }

                bool retVal;
                if (remainingTime > dt)
                {
                    retVal          = true;
                    remainingTime   -= dt;
                }
                else
                {
                    retVal          = false;
                    dt              = remainingTime;
                    remainingTime   = 0;
                }

                p += speedOrTempDest * dt;
                // beta runs from 0 to 1. The flip angle goes from 0 to -flipStart, undoing the
                // tilt measured at the start.
                float beta = (totalTime - remainingTime) / totalTime;
                float deltaAng = beta * (angDest - angStart);
                float angle = angStart + deltaAng;

                // position with clockwise roll around y axis
                Matrix m = Matrix.CreateFromAxisAngle(yAxis, MathHelper.ToRadians(deltaAng));
                Vector3 xAxisTP, zAxisTP, yAxisTP;
                Vector3.TransformNormal(ref xAxis, ref m, out xAxisTP);
                Vector3.TransformNormal(ref zAxis, ref m, out zAxisTP);

                // position with clockwise flip around new x axis
                m = Matrix.CreateFromAxisAngle(xAxisTP, MathHelper.ToRadians(beta * (flipDest - flipStart)));
                Vector3.TransformNormal(ref yAxis, ref m, out yAxisTP);
                Vector3.TransformNormal(ref zAxisTP, ref m, out zAxisTP);
    
                m = Useful.MatrixFromPerpendicularNormals(p, xAxisTP, yAxisTP, zAxisTP);
                // Records the angle reached so far, so AngleFinal and later animations see it.
                tile.ResetMatrix(m, angle);

                return retVal;
            }
        }

        /// <summary>
        /// Measures the signed tilt between the tile's y axis and world up, then turns about the
        /// saved x axis by an eased share of its negative while moving from start to dest. The
        /// stored angle is not changed.
        /// </summary>
        private sealed class AnimCorrectFlip : Anim // flipping only with angle below 90
        {
            private Vector3         start;
            private Vector3         dest;
            
            private float           flipStart;
            private float           flipDest;
            
            private float           animAng;    // from pi to 0
            private float           animSpeed;  // >0 for forward anim, <0 for backwards anim

            private Vector3         xAxis;
            private Vector3         yAxis;
            private Vector3         zAxis;

            public override Vector3 Dest
            {
                get { return dest; }       
            }
            
            protected override bool IsStarted
            {
                get { return animAng < MathHelper.Pi; }
            }

            public AnimCorrectFlip(DominoTile tile, float animTime, float destX, float destY, float destZ)
            {
                this.tile       = tile;
                // The start is taken at construction from PosFinal, while the axes are saved only
                // on the first Update.
                start           = tile.PosFinal;
                dest            = new Vector3(destX, destY, destZ);
                flipDest        = 0;
                animAng         = MathHelper.Pi;
                animSpeed       = animAng / animTime;
            }
            
            public override bool Update(float dt)
            {
                if (dt <= 0) return true;

                if (!IsStarted)
                {
                    tile.model.ExtractAllAxis(out xAxis, out yAxis, out zAxis);              
                    Vector3 zAxisUp = new Vector3(0, 0, 1);
                    flipStart   = Useful.DegBetweenNormals(yAxis, zAxisUp);
                    if (Vector3.Cross(zAxisUp, yAxis).X < 0)
                        flipStart = -flipStart;
                    // Inverts the flip's sign when the stored angle is between 90 and 270.
                    if (tile.Angle > 90 && tile.Angle < 270)
                        flipStart = -flipStart;
                }

                animAng -= animSpeed * dt;

                bool retVal;
                float val;
                Vector3 pos;
                // The last step snaps to dest with the full flip, so rounding in the easing cannot
                // leave the tile short.
                if (animAng <= 0)
                {
                    animAng = 0;
                    val     = 1f;
                    pos     = dest;
                    retVal  = false;
                }
                else
                {
                    val     = GetNormalizedAnimFactor();
                    pos     = start + val * (dest - start);
                    retVal  = true;
                }
                
                Matrix m = Matrix.CreateFromAxisAngle(xAxis, MathHelper.ToRadians(val * (flipDest - flipStart)));
                Vector3 yAxisTP, zAxisTP;
                Vector3.TransformNormal(ref yAxis, ref m, out yAxisTP);
                Vector3.TransformNormal(ref zAxis, ref m, out zAxisTP);

                m = Useful.MatrixFromPerpendicularNormals(pos, xAxis, yAxisTP, zAxisTP);
                tile.ResetMatrix(m, tile.Angle);

                return retVal;
            }
            
            // flattened to max=1.0 and min=0.0. At first, changes abruptly, at the end - smoothly
            private float GetNormalizedAnimFactor()
            {
                return (float) ((1.0f + Math.Cos(animAng)) * 0.5f);
            }
        }
        
        /// <summary>
        /// Rocks the tile about its saved x axis at 40 degrees per second, reversing once it passes
        /// ±15 degrees. A full swing takes about 1.5 s. Update always returns true, so it runs
        /// until forcibly removed.
        /// </summary>
        private sealed class AnimWobble : Anim
        {
            private const float     MaxFlipAngle    = 15;
            private const float     FlipSpeed       = 40; // deg/s
            private Vector3         xAxis;
            private Vector3         yAxis;
            private Vector3         zAxis;
            
            private float           crtFlipAngle;
            private float           dir;
            
            protected override bool IsStarted
            {
                // dir is 0 only before the first Update, which sets it to 1.
                get { return dir != 0; }      
            }
        
            public AnimWobble(DominoTile tile)
            {
                this.tile = tile;
                crtFlipAngle = 0;
                dir          = 0;
            }
            
            /// <summary>
            /// Puts the saved axes back at the current position so that the tile stops level.
            /// </summary>
            public override void OnForcefulRemoval()
            {
                Matrix m = Useful.MatrixFromPerpendicularNormals(tile.Pos, xAxis, yAxis, zAxis);
                tile.ResetMatrix(m, tile.Angle);
            }
            
            public override bool Update(float dt)
            {
                if (dt <= 0) return true;

                if (!IsStarted)
                {
                    dir = 1;
                    tile.model.ExtractAllAxis(out xAxis, out yAxis, out zAxis);
                }
                
                crtFlipAngle += dir * FlipSpeed * dt;
                if (dir == 1)
                {
                    // The direction switches only after the limit is passed, so the angle can go
                    // slightly beyond 15.
                    if (crtFlipAngle > MaxFlipAngle)
                        dir = -1;
                }
                else
                {
                    if (crtFlipAngle < -MaxFlipAngle)
                        dir = 1;
                }

                Matrix m = Matrix.CreateFromAxisAngle(xAxis, MathHelper.ToRadians(-crtFlipAngle));
                Vector3 yAxisTP, zAxisTP;
                Vector3.TransformNormal(ref yAxis, ref m, out yAxisTP);
                Vector3.TransformNormal(ref zAxis, ref m, out zAxisTP);

                m = Useful.MatrixFromPerpendicularNormals(tile.Pos, xAxis, yAxisTP, zAxisTP);
                tile.ResetMatrix(m, tile.Angle);

                return true;
            }
        }
        
        /// <summary>
        /// After a delay, raises Z from its base to heightZ and back down. Each half takes animTime
        /// / 2, following cos animAng.
        /// </summary>
        private sealed class AnimJump : Anim
        {
            private float       z;
            private float       heightZ;
            private float       animAng;    // from pi/2 to 0
            private float       animSpeed;  // >0 towards high point, <0 towards start
            private float       delay;

            /// <summary>
            /// Reports the base height at the current XY, because that is where the tile ends.
            /// </summary>
            public override Vector3 Dest
            {
                get
                {
                    Vector3 dest  = tile.Pos;
                    dest.Z        = z;
                    return dest;
                }       
            }

            protected override bool IsStarted
            {
                get { return delay <= 0; }
            }
        
            public AnimJump(DominoTile tile, float animTime, float heightZ, float delay)
            {
                this.tile   = tile;
                z           = tile.PosFinal.Z;
                this.heightZ= heightZ;
                animAng     = MathHelper.PiOver2;
                animSpeed   = animAng / (animTime / 2);
                // Any delay of zero or less becomes 0.01, so at least one call is spent waiting
                // before the motion begins.
                this.delay  = delay > 0 ? delay : 0.01f;
            }
        
            public override bool Update(float dt)
            {
                if (dt <= 0) return true;
                
                // The frame that uses up the delay only counts it down, even when dt is larger
                // than the delay.
                if (delay > 0)
                {
                    delay -= dt;
                    return true;
                }
                
                bool retVal = true;
                animAng -= animSpeed * dt;
                
                // animAng goes from π/2 to 0 on the way up (cos rises from 0 to 1). At the top the
                // speed changes sign, and animAng climbs back to π/2 on the way down.
                if (animSpeed > 0)
                {
                    if (animAng <= 0)
                    {
                        animAng = 0;
                        animSpeed = -animSpeed;
                    }
                }
                else
                {
                    if (animAng >= MathHelper.PiOver2)
                    {
                        animAng = MathHelper.PiOver2;
                        retVal  = false;
                    }
                }

                Vector3 p  = tile.Pos;
                float cos  = (float) Math.Cos(animAng);
                // Example: base 0, heightZ 4 and animAng π/3 give cos 0.5, so Z is 2.
                p.Z         = z + cos * (heightZ - z);
                tile.TranslateAndIndentTo(p);
            
                return retVal;
            }
            
            public override void OnForcefulRemoval()
            {
                // Returns the tile to its base height at its current XY.
                tile.TranslateAndIndentTo(Dest);
            }
        }

        /// <summary>
        /// Turns the start direction around pivot by an eased share of swirlAngle, while the radius
        /// and Z are eased between their start and end values. The final step snaps to dest.
        /// </summary>
        private sealed class AnimSwirl : Anim // Like a spiral, translation + rotation from within
        {
            private float       startZ;
            private Vector3     dest;
            private Vector2     pivot;
            private Vector2     normStart;
            private float       swirlAngle;
            private float       startRadius;
            private float       endRadius;
            private float       animAng;    // from pi to 0
            private float       animSpeed;  // >0 for forward anim, <0 for backwards anim

            public override Vector3 Dest
            {
                get { return dest; }       
            }

            protected override bool IsStarted
            {
                get { return animAng < MathHelper.Pi; }
            }

            public AnimSwirl(DominoTile tile, float swirlAngularSpeed, Vector3 dest, Vector2 pivot)
            {
                this.tile       = tile;
                this.dest       = dest;
                this.pivot      = pivot;
                
                // Start values come from PosFinal at construction, so the swirl follows on from a
                // lift queued just before it.
                Vector3 p       = tile.PosFinal;
                startZ          = p.Z;
                Vector2 normSt  = new Vector2(p.X - pivot.X, p.Y - pivot.Y);
                startRadius     = Useful.Normalize2D(ref normSt.X, ref normSt.Y);
                Vector2 normDt  = new Vector2(dest.X - pivot.X, dest.Y - pivot.Y);
                endRadius       = Useful.Normalize2D(ref normDt.X, ref normDt.Y);
                
                normStart       = normSt;
                swirlAngle      = Useful.DegBetweenNormals(normSt, normDt);
                
                // Always gives a positive total that includes two extra full turns. An angle of 90
                // becomes 810 when the cross product is positive, and 990 otherwise.
                if (Useful.CrossProd2D(normSt, normDt) > 0)
                    swirlAngle += 720;
                else
                    swirlAngle = 360 - swirlAngle + 720;
                
                // Example: 810 degrees at 360 degrees per second takes 2.25 s.
                float animTime  = swirlAngle / swirlAngularSpeed;
                animAng         = MathHelper.Pi;
                animSpeed       = animAng / animTime;
            }

            public float GetRemainingAnimTime()
            {
                // Before the first step animAng is π, so this gives the full swirl time.
                return animAng / animSpeed;
            }

            public override bool Update(float dt)
            {
                if (dt <= 0) return true;
                
                bool     retVal = true;
                animAng -= animSpeed * dt;
                if (animAng <= 0)
                {
                    // The last step places the tile exactly on dest and skips the spiral formula.
                    tile.TranslateAndIndentTo(dest);
                    animAng = 0;
                    retVal  = false;
                }
                else
                {
                    float   v = GetNormalizedAnimFactor();
                    Matrix  s = Matrix.CreateRotationZ(MathHelper.ToRadians(v * swirlAngle));
                    Vector2 t = Vector2.TransformNormal(normStart, s);
                    float   r = startRadius + v * (endRadius - startRadius);
                    float   z = startZ + v * (dest.Z - startZ);
                    Vector2 o = pivot + t*r;
                    tile.TranslateAndIndentTo(new Vector3(o, z));
                }

                return retVal;
            }
            
            // flattened to max=1.0 and min=0.0. At first, changes abruptly, at the end - smoothly
            private float GetNormalizedAnimFactor()
            {
                return (float) ((1.0f + Math.Cos(animAng)) * 0.5f);
            }
        }
    }
}
