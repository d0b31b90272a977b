namespace Domino
{
    /// <summary>
    /// One point on the path of a ScoreEffectEx, in virtual-screen pixels. Score is credited when
    /// the effect arrives at the point; Time is how long it then waits there before flying on.
    /// </summary>
    internal struct ScoreEffectParams
    {
        public int Score;
        public float X, Y;
        public float Time;

        public ScoreEffectParams(int score, float x, float y, float time)
        {
            Score = score;
            X = x;
            Y = y;
            Time = time;
        }
    }
}
