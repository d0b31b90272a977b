// Video stand-in: takes the place of MonoGame's Microsoft.Xna.Framework.Media.Video, which
// DesktopGL does not implement. A video here is only a size and a duration, read from its .xnb by
// VideoStandInReader; there are no frames to decode.
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>
    /// A video as loaded from content: its frame size and how long it plays.
    /// </summary>
    public sealed class Video
    {
        internal Video(GraphicsDevice graphicsDevice, int width, int height, TimeSpan duration)
        {
            GraphicsDevice = graphicsDevice;
            Width = width;
            Height = height;
            Duration = duration;
        }

        /// <summary>
        /// The device the player makes the video's frame texture on.
        /// </summary>
        internal GraphicsDevice GraphicsDevice { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public TimeSpan Duration { get; private set; }
    }
}
