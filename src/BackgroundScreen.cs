using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    /// <summary>
    /// Screen that sits behind the menus and draws a texture over the whole virtual screen. It is
    /// never covered: it keeps drawing whatever screens are on top of it.
    /// </summary>
    class BackgroundScreen : GameScreen
    {
        /// <summary>
        /// The texture drawn. It is looked up on every draw, because the intro screen is loaded
        /// before AssetsLibrary has loaded its textures.
        /// </summary>
        protected virtual Texture2D Tex
        {
            get { return AssetsLibrary.GetTexture( AssetsLibrary.Textures.Background ); }
        }

        public BackgroundScreen()
        {
            TransitionOnTime = TimeSpan.FromSeconds( 0.5 );
            TransitionOffTime = TimeSpan.FromSeconds( 0.5 );
        }

        public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
        {
            // Passes false for coveredByOtherScreen, so the background does not transition off
            // when the menus above it are not popups.
            base.Update( gameTime, otherScreenHasFocus, false );
        }

        public override void Draw( GameTime gameTime )
        {
            IGraphicsAccess ga = ScreenManager;

            Useful.BeginSpriteDraw( ga );
            ga.SpriteBatch.Draw( Tex, new Rectangle( 0, 0, Resolution.VirtWidth, Resolution.VirtHeight ),
                                 Color.White * TransitionAlpha );
            Useful.EndSpriteDraw( ga );
        }
    }
}
