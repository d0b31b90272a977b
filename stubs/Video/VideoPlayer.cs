// Video stand-in: takes the place of MonoGame's Microsoft.Xna.Framework.Media.VideoPlayer, which
// DesktopGL does not implement. It plays a video for the Duration its content gives, in real time,
// and every frame is one plain dark texture of the video's size.
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>
    /// Plays a Video: Play, Pause, Resume, Stop, IsLooped, Volume and State as XNA's player.
    /// </summary>
    public sealed class VideoPlayer : IDisposable
    {
        private static readonly Color FrameColor = new Color(16, 20, 32);

        private Video video;
        private Texture2D frame;
        private readonly Stopwatch playTime = new Stopwatch();
        private bool stopped = true;

        /// <summary>
        /// A looped video starts again when it reaches its end, so it keeps Playing.
        /// </summary>
        public bool IsLooped { get; set; }

        /// <summary>
        /// Kept for the caller; the stand-in has no sound.
        /// </summary>
        public float Volume { get; set; } = 1f;

        /// <summary>
        /// Stopped before Play, after Stop, and when a video that does not loop has run out.
        /// </summary>
        public MediaState State
        {
            get
            {
                if (stopped)
                    return MediaState.Stopped;
                if (!IsLooped && playTime.Elapsed >= video.Duration)
                {
                    Stop();
                    return MediaState.Stopped;
                }
                return playTime.IsRunning ? MediaState.Playing : MediaState.Paused;
            }
        }

        /// <summary>
        /// Plays the video from its start.
        /// </summary>
        public void Play(Video video)
        {
            if (this.video != video && frame != null)
            {
                frame.Dispose();
                frame = null;
            }
            this.video = video;
            stopped = false;
            playTime.Restart();
        }

        public void Pause()
        {
            playTime.Stop();
        }

        public void Resume()
        {
            if (!stopped)
                playTime.Start();
        }

        public void Stop()
        {
            stopped = true;
            playTime.Reset();
        }

        /// <summary>
        /// The current frame: a plain dark texture of the video's size, made once per video.
        /// </summary>
        public Texture2D GetTexture()
        {
            if (frame == null)
            {
                frame = new Texture2D(video.GraphicsDevice, video.Width, video.Height);
                var pixels = new Color[video.Width * video.Height];
                Array.Fill(pixels, FrameColor);
                frame.SetData(pixels);
            }
            return frame;
        }

        public void Dispose()
        {
            Stop();
            if (frame != null)
            {
                frame.Dispose();
                frame = null;
            }
        }
    }
}
