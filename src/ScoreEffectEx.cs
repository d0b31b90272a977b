using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Domino
{
    /// <summary>
    /// A score (or a message) flying along a path of points in virtual-screen pixels, with a trail
    /// of stars. It appears at the first point once its delay is over; at each point it credits
    /// that point's score, waits the point's time, then flies to the next point at its velocity.
    /// The summed score is handed over once, on arrival at the last point (GetFinalScore). The
    /// caller owns SpriteBatch Begin/End for DrawFX (additive) and DrawText.
    /// </summary>
    internal sealed class ScoreEffectEx
    {
        const float TrailAreaDim = 10f;
        const float TrailRadius = 30f;
        const float TrailEmissionAngle = 270f;    // up the screen
        const float TrailEmissionRate = 30f;

        ArrayR<ScoreEffectParams> points;
        /// <summary>
        /// travelTimes[i] is the flight time of the leg that ends at points[i]; 0 for the first.
        /// </summary>
        ArrayR<float> travelTimes;
        float delay;
        float duration;

        int crtIdx;             // the point reached, or the one being left while travelling
        bool travelling;
        float legTime;
        float legElapsed;
        float waitLeft;
        bool ended;             // last wait over, or terminated
        Vector2 pos;

        int score;
        bool scoreRetrieved;

        string text;
        float textScale;
        Vector2 textOffset;

        VisualFX trail;
        int trailIdx;

        /// <summary>
        /// Shows the running score ("+N"). Nothing moves or draws for the first delay seconds.
        /// </summary>
        public ScoreEffectEx(LinkedList<ScoreEffectParams> points, float velocity, float delay)
        {
            Init(points, velocity, delay, null, 0f);
        }

        /// <summary>
        /// Shows text instead of the score ("" shows nothing), drawn textOffsetY pixels ahead of
        /// the trail's head, in the vertical direction the path goes from its first point to its
        /// last.
        /// </summary>
        public ScoreEffectEx(string text, float textOffsetY, LinkedList<ScoreEffectParams> points,
                             float velocity)
        {
            Init(points, velocity, 0f, text, textOffsetY);
        }

        /// <summary>
        /// Time from the end of the delay to the end of the last wait, as built.
        /// </summary>
        public float Duration
        {
            get { return duration; }
        }

        /// <summary>
        /// True once GetFinalScore has handed the score over.
        /// </summary>
        public bool ScoreRetrieved
        {
            get { return scoreRetrieved; }
        }

        void Init(LinkedList<ScoreEffectParams> source, float velocity, float delay, string text,
                  float textOffsetY)
        {
            // The caller reuses its list, so the points are copied.
            points = new ArrayR<ScoreEffectParams>(0, source.Count);
            travelTimes = new ArrayR<float>(0, source.Count);
            duration = 0f;
            foreach (ScoreEffectParams point in source)
            {
                float travelTime = 0f;
                if (points.Count > 0)
                {
                    ScoreEffectParams previous = points.LastElement;
                    travelTime = Vector2.Distance(new Vector2(previous.X, previous.Y),
                                                  new Vector2(point.X, point.Y)) / velocity;
                }
                points.Add(point);
                travelTimes.Add(travelTime);
                duration += travelTime + point.Time;
            }

            this.delay = delay;
            this.text = text;
            textScale = 1f;
            float direction = points.LastElement.Y > points[0].Y ? 1f : -1f;
            textOffset = new Vector2(0f, direction * textOffsetY);

            score = 0;
            Arrive(0);

            trail = new VisualFX();
            trailIdx = trail.AddInstance(VisualFX.ID.Stars, pos.X, pos.Y, TrailAreaDim, TrailRadius, 0f,
                                         VisualFX.ParticleMotion.Leave, float.MaxValue,
                                         TrailEmissionAngle, TrailEmissionRate);
        }

        void Arrive(int idx)
        {
            crtIdx = idx;
            travelling = false;
            pos = new Vector2(points[idx].X, points[idx].Y);
            score += points[idx].Score;
            waitLeft = points[idx].Time;
        }

        void StartLeg()
        {
            travelling = true;
            legElapsed = 0f;
            legTime = travelTimes[crtIdx + 1];
        }

        /// <summary>
        /// Returns false once the effect is over: the last wait has run out (or Terminate was
        /// called) and the trail has faded.
        /// </summary>
        public bool Update(float dt)
        {
            if (delay > 0f)
            {
                delay -= dt;
                if (delay > 0f)
                    return true;
                dt = -delay;
                delay = 0f;
            }

            float dtLeft = dt;
            while (!ended)
            {
                if (travelling)
                {
                    if (dtLeft < legTime - legElapsed)
                    {
                        legElapsed += dtLeft;
                        ScoreEffectParams from = points[crtIdx];
                        ScoreEffectParams to = points[crtIdx + 1];
                        pos = Vector2.Lerp(new Vector2(from.X, from.Y), new Vector2(to.X, to.Y),
                                           legElapsed / legTime);
                        break;
                    }
                    dtLeft -= legTime - legElapsed;
                    Arrive(crtIdx + 1);
                }
                else
                {
                    if (dtLeft < waitLeft)
                    {
                        waitLeft -= dtLeft;
                        break;
                    }
                    dtLeft -= waitLeft;
                    waitLeft = 0f;
                    if (crtIdx == points.Count - 1)
                        Terminate();
                    else
                        StartLeg();
                }
            }

            trail.SetDestination(trailIdx, pos.X, pos.Y, 0f);
            trail.Update(dt);

            return !ended || trail.NumValidInstances > 0;
        }

        /// <summary>
        /// The summed score of all points, returned once, when the effect has arrived at its last
        /// point; -1 otherwise.
        /// </summary>
        public int GetFinalScore()
        {
            if (scoreRetrieved || delay > 0f || !ReachedTheEndDest())
                return -1;

            scoreRetrieved = true;
            return score;
        }

        /// <summary>
        /// A non-null text replaces the score ("" hides it); null shows the score again.
        /// </summary>
        public void SetText(string text, float scale)
        {
            this.text = text;
            textScale = scale;
        }

        /// <summary>
        /// Appends a point reached travelTime seconds after leaving the point before it.
        /// </summary>
        public void AddNewDestination(ScoreEffectParams destination, float travelTime)
        {
            points.Add(destination);
            travelTimes.Add(travelTime);
        }

        /// <summary>
        /// Cuts the wait at the current point and flies on to the next one.
        /// </summary>
        public void GoToNextDestination()
        {
            if (!ended && !travelling && crtIdx < points.Count - 1)
                StartLeg();
        }

        /// <summary>
        /// At the last point and not moving (true from the start for a one-point path).
        /// </summary>
        public bool ReachedTheEndDest()
        {
            return crtIdx == points.Count - 1 && !travelling;
        }

        /// <summary>
        /// Hides the text and stops the trail, which fades out.
        /// </summary>
        public void Terminate()
        {
            ended = true;
            trail.TerminateAllInstances(false);
        }

        public void DrawFX(IGraphicsAccess ga)
        {
            if (delay <= 0f)
                trail.Draw(ga);
        }

        public void DrawText(IGraphicsAccess ga)
        {
            if (delay > 0f || ended)
                return;

            string s = text != null ? text : "+" + score.ToString();
            if (s.Length > 0)
                Useful.DrawStringCentered(ga, s, ga.GameFont, pos + textOffset, textScale,
                                          PlayField.TextScoreEffectColor);
        }
    }
}
