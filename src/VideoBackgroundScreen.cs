/*
 * Backs a background screen with a CustomVideoPlayer, exposing the player's current frame through
 * Tex and tying its content loading, unloading and per-frame update to the screen's lifecycle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace Domino
{
    class VideoBackgroundScreen : BackgroundScreen
    {
        protected CustomVideoPlayer videoPlayer;

        protected override Texture2D Tex
        { get { return videoPlayer.FrameTex; } }

        public VideoBackgroundScreen( string videoFileName )
        {
            videoPlayer = new CustomVideoPlayer( videoFileName, true );
        }

        public override void LoadContent()
        {
            videoPlayer.LoadContent( ScreenManager.Content );

            base.LoadContent();
        }

        public override void UnloadContent()
        {
            videoPlayer.UnloadContent();

            base.UnloadContent();
        }

        public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
        {
            // The player advances before the base update, so subclasses checking Finished after
            // calling base.Update, as IntroScreen does, see this frame's state.
            videoPlayer.Update();

            base.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );
        }
    }
}
