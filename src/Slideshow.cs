using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    #region Slideshow

    internal sealed class Slideshow
    {
        public enum State
        {
            Auto,           // Fade in the photo and out to the next one.
            Stopped,        // Just draw the current photo.
            GoToNext,       // Advance to the *next* photo as if running in Auto.
            GoToPrev,       // Advance to the *previous* photo as if running in Auto.
            Toggle,         // Moves back and forth between Stopped and Auto.
        };

        #region Default values

        private struct Slide
        {
            public const float DefaultTimeOnScreen = 2f;
            public const float DefaultTransitionTime = 1f;

            public const float MinTimeOnScreen = 0.1f;

            #region Public members

            public AssetsLibrary.Textures TexLabel;
            public float TimeOnScreen;
            public float TransitionTime;

            #endregion

            public Slide(AssetsLibrary.Textures texLabel, float timeOnScreen)
            {
                TexLabel = texLabel;
                // The time on screen is clamped to at least 0.1 second. Shorter slides fade for a
                // third of their time, so a 1.5 second slide fades for 0.5 second.
                TimeOnScreen = timeOnScreen > MinTimeOnScreen ? timeOnScreen : MinTimeOnScreen;

                // This compares the raw argument, not the clamped value; only slides of 3 seconds
                // or more get the full 1 second fade.
                if (timeOnScreen >= DefaultTimeOnScreen + DefaultTransitionTime)
                    TransitionTime = DefaultTransitionTime;
                else
                    TransitionTime = TimeOnScreen / 3;
            }

            public float GetFadeTransparency(float crtTime)
            {
                // 1 when crtTime = TimeOnScreen - TransitionTime; 0 when crtTime = TimeOnScreen.
                // Values above 1 mean that the photo is fully on the screen.
                return (TimeOnScreen - crtTime) / TransitionTime;
            }

            public float GetTimeBeforeStartFade()
            {
                return TimeOnScreen - TransitionTime;
            }
        }

        #endregion
        #region Members

        ArrayR<Slide> slides;

        int crtSlideIdx;
        float crtSlideTimer;

        State state;

        #endregion

        public Slideshow(int estimatedNumberOfSlides)
        {
            slides = new ArrayR<Slide>(0, estimatedNumberOfSlides);

            Reset();
        }

        public void Reset()
        {
            crtSlideIdx = 0;
            crtSlideTimer = 0;

            // Go!
            state = State.Auto;
        }

        public void AddSlide(AssetsLibrary.Textures texLabel)
        {
            AddSlide(texLabel, Slide.DefaultTimeOnScreen);
        }

        public void AddSlide(AssetsLibrary.Textures texLabel, float timeOnScreen)
        {
            slides.Add(new Slide(texLabel, timeOnScreen));
        }

        /// <summary>
        /// Ignored when no slides exist, which also keeps the slide indexing below inside range.
        /// </summary>
        public void SetState(State newState)
        {
            // No want or need to change state.
            if (newState == state || slides.Count == 0)
                return;

            if (state == State.Auto)
            {
                // If we're supposed to stop (go to something which will eventually turn to Stopped),
                // then just stop at this moment.
                if (newState == State.Toggle || newState == State.Stopped)
                {
                    state = State.Stopped;
                    // Moving the timer to the fade start shows the slide fully opaque when
                    // stopped, and resumes right at its fade.
                    crtSlideTimer = slides[crtSlideIdx].GetTimeBeforeStartFade();
                }
                else // The only thing afterwards is NextOrPrev.
                {
                    float tick = slides[crtSlideIdx].GetTimeBeforeStartFade();
                    // We're currently not transparent yet (still on screen), so let it hang
                    // until we fade away; then the toggle will happen.
                    if (crtSlideTimer < tick)
                        crtSlideTimer = tick;

                    state = newState;
                }
            }
            else // Not Auto.
            {
                // Go!
                if (newState == State.Toggle)
                    state = State.Auto;
                else if (newState != State.Stopped)
                    state = newState;
            }
        }

        private int GetNextSlideIdx()
        {
            return crtSlideIdx < (slides.Count - 1) ? crtSlideIdx + 1 : 0;
        }

        private int GetPrevSlideIdx()
        {
            // Wraps to the last slide, so going back from index 0 cycles.
            return crtSlideIdx > 0 ? crtSlideIdx - 1 : slides.Count - 1;
        }

        public void Draw(IGraphicsAccess ga, GameTime gameTime, ref Rectangle rct, float alpha)
        {
            if (slides.Count == 0)
                return;

            // Update our power, um, timer.
            float delta = (float)gameTime.ElapsedGameTime.TotalSeconds;

            Slide crtSlide = slides[crtSlideIdx];

            float crtTransparency;

            if (state != State.Stopped)
            {
                crtSlideTimer += delta;

                if (crtSlideTimer >= crtSlide.TimeOnScreen)
                {
                    if (state == State.Auto)
                    {
                        crtSlideIdx = GetNextSlideIdx();
                        // Keeping the excess time, instead of resetting to 0, stops the timing
                        // from drifting.
                        crtSlideTimer -= crtSlide.TimeOnScreen;
                        crtSlide = slides[crtSlideIdx];
                    }
                    else
                    {
                        if (state == State.GoToNext)
                            crtSlideIdx = GetNextSlideIdx();
                        else
                            crtSlideIdx = GetPrevSlideIdx();

                        state = State.Stopped;
                        crtSlide = slides[crtSlideIdx];

                        // Set things up so we start in our fade-in time.
                        crtSlideTimer = crtSlide.GetTimeBeforeStartFade();
                    }
                }

                crtTransparency = crtSlide.GetFadeTransparency(crtSlideTimer);
            }
            else
                crtTransparency = 1;

            // If the current one is totally visible, we can just draw it alone.
            // Otherwise, we need to fade it. We do that by just rendering the next
            // (or previous if going back) image underneath it, then fading the current
            // image over it. So as it fades, it'll bleed into the one it's fading into and show it.
            if (crtTransparency >= 1)
            {
                Texture2D tex = AssetsLibrary.GetTexture(crtSlide.TexLabel);
                // alpha dims the colour channels for an overall fade of the whole slideshow.
                ga.SpriteBatch.Draw(tex, rct, new Color(alpha, alpha, alpha));
            }
            else
            {
                // The slide underneath must be the one being faded into, so GoToPrev looks
                // backwards.
                Slide nextSlide =
                    slides[state != State.GoToPrev ? GetNextSlideIdx() : GetPrevSlideIdx()];

                Texture2D tex = AssetsLibrary.GetTexture(nextSlide.TexLabel);
                ga.SpriteBatch.Draw(tex, rct, new Color(alpha, alpha, alpha));

                if (crtTransparency > 0)
                {
                    alpha *= crtTransparency;

                    tex = AssetsLibrary.GetTexture(crtSlide.TexLabel);
                    // The alpha is scaled into every channel, which matches premultiplied-alpha
                    // blending, so the slide fades toward the one drawn underneath.
                    ga.SpriteBatch.Draw(tex, rct, new Color(alpha, alpha, alpha, alpha));
                }
            }
        }
    }

    #endregion
}
