// Video stand-in: the content reader the placeholder video .xnb files name
// ("Microsoft.Xna.Framework.Media.VideoStandInReader, Domino"). It reads the width, the height and
// the duration in milliseconds that content/ContentBuilder writes.
using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>
    /// Reads a Video for ContentManager.Load&lt;Video&gt;.
    /// </summary>
    public sealed class VideoStandInReader : ContentTypeReader<Video>
    {
        protected override Video Read(ContentReader input, Video existingInstance)
        {
            var graphics = (IGraphicsDeviceService)input.ContentManager.ServiceProvider.GetService(typeof(IGraphicsDeviceService));
            int width = input.ReadInt32();
            int height = input.ReadInt32();
            TimeSpan duration = TimeSpan.FromMilliseconds(input.ReadInt32());
            return new Video(graphics.GraphicsDevice, width, height, duration);
        }
    }
}
