/*
 * Sets the master volumes for sound effects and music, plays sound effects either at once or after
 * a delay, and starts or stops a song. Delayed effects wait in a list that Update counts down by
 * the elapsed time it is given, so Update must be called each frame for them to play. Initialize
 * creates that list, so it must run before any delayed PlaySFX call or Update. A flag remembers
 * whether PlaySong started music, so StopSong only acts after a song was started.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace Domino
{
    #region SoundEngine

    internal static class SoundEngine
    {
        public static float SoundVolume
        {
            get { return SoundEffect.MasterVolume; }
            set { SoundEffect.MasterVolume = value; }
        }
        public static float MusicVolume
        {
            get { return MediaPlayer.Volume; }
            set { MediaPlayer.Volume = value; }
        }

        public static void Initialize()
        {
            SoundEffect.MasterVolume = 0.1f;
            MediaPlayer.Volume = 0.1f;

            sfxInstances = new ArrayR<SfxInst>(0, 16);
        }

        public static void Update(float dt)
        {
            // Update delayed sounds.
            for (int i = sfxInstances.Count - 1; i >= 0; i--)
            {
                SfxInst next = sfxInstances[i];
                // SfxInst is a struct, so next is a copy and the reduced delay is kept only
                // because the else branch writes it back. For example, a delay of 0.5 with dt 0.3
                // stores 0.2, and on the next frame 0.2 - 0.3 = -0.1 plays it.
                next.Delay -= dt;

                // Play it if delay expired.
                if (next.Delay <= 0)
                {
                    PlaySFX(next.Label);
                    // The loop runs backwards because ReplaceWithLast moves the last entry into
                    // slot i, and that entry has already been handled this frame.
                    sfxInstances.ReplaceWithLast(i);
                }
                else // Save decrement.
                    sfxInstances[i] = next;
            }
        }

        public static void PlaySFX(AssetsLibrary.SFX sfxLabel)
        {
            // No SFX if the user selected an SFX volume of 0.
            if (SoundEffect.MasterVolume == 0f)
                return;

            AssetsLibrary.GetSFX(sfxLabel).Play();
        }

        /// <summary>
        /// The volume is checked here when the effect is queued, and PlaySFX checks it again when
        /// the delay runs out.
        /// </summary>
        public static void PlaySFX(AssetsLibrary.SFX sfxLabel, float delay)
        {
            // No SFX if the user selected an SFX volume of 0.
            if (SoundEffect.MasterVolume == 0f)
                return;

            // Store the sfx to be played later.
            sfxInstances.Add(new SfxInst(sfxLabel, delay));
        }

        public static void PlaySong(AssetsLibrary.Songs songLabel)
        {
            // Stop current song if any.
            StopSong();

            Song song = AssetsLibrary.GetSong(AssetsLibrary.Songs.Placeholder);

            MediaPlayer.Play(song);
            songPlaying = true;
        }

        public static void StopSong()
        {
            if (songPlaying)
            {
                MediaPlayer.Pause();
                MediaPlayer.Stop();
                songPlaying = false;
            }
        }

        /// <summary>
        /// Do not use. Made to be used internally.
        /// </summary>
        private struct SfxInst
        {
            public AssetsLibrary.SFX Label;
            public float Delay;

            public SfxInst(AssetsLibrary.SFX label, float delay)
            {
                Label = label;
                Delay = delay;
            }
        }

        private static ArrayR<SfxInst> sfxInstances;
        private static bool songPlaying = false;
    }

    #endregion
}
