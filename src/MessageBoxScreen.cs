using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    /// <summary>
    /// A popup message box screen, used to display confirmation and error messages. Enter, Space,
    /// A or a left click accepts it; Escape or B cancels it. Either way it closes itself.
    /// </summary>
    class MessageBoxScreen : GameScreen
    {
        string message;

        public event EventHandler<PlayerIndexEventArgs> Accepted;
        public event EventHandler<PlayerIndexEventArgs> Cancelled;

        /// <summary>
        /// Constructor automatically includes the standard usage text.
        /// </summary>
        public MessageBoxScreen( string message )
            : this( message, true )
        { }

        public MessageBoxScreen( string message, bool includeUsageText )
        {
            this.message = includeUsageText ? message + "\n" + Resources.MessageBoxUsage : message;

            IsPopup = true;
            TransitionOnTime = TimeSpan.FromSeconds( 0.2 );
            TransitionOffTime = TimeSpan.FromSeconds( 0.2 );
        }

        public override void HandleInput( InputState input )
        {
            PlayerIndex playerIndex;
            bool changed;

            if ( input.IsMenuSelect( ControllingPlayer, out playerIndex ) )
                Accept( playerIndex );
            else if ( input.IsLeftMouseButtonPress( out changed ) && changed )
                Accept( ControllingPlayer ?? PlayerIndex.One );
            else if ( input.IsMenuCancel( ControllingPlayer, out playerIndex ) )
            {
                if ( Cancelled != null )
                    Cancelled( this, new PlayerIndexEventArgs( playerIndex ) );
                ExitScreen();
            }
        }

        void Accept( PlayerIndex playerIndex )
        {
            if ( Accepted != null )
                Accepted( this, new PlayerIndexEventArgs( playerIndex ) );
            ExitScreen();
        }

        public override void Draw( GameTime gameTime )
        {
            IGraphicsAccess ga = ScreenManager;
            SpriteFont font = ga.MenuFont;

            // Darken down any other screens that were drawn beneath the popup.
            ScreenManager.FadeBackBufferToBlack( TransitionAlpha * 2 / 3 );

            // Centre the message, with the background padded 32 pixels left and right and 16
            // pixels top and bottom (as NetworkBusyScreen does).
            Vector2 textSize = font.MeasureString( message );
            Vector2 textPosition = new Vector2( ( Resolution.VirtWidth - textSize.X ) / 2, ( Resolution.VirtHeight - textSize.Y ) / 2 );
            Rectangle backgroundRectangle = new Rectangle( (int)textPosition.X - 32, (int)textPosition.Y - 16,
                                                           (int)textSize.X + 64, (int)textSize.Y + 32 );

            Useful.BeginSpriteDraw( ga );
            ga.SpriteBatch.Draw( AssetsLibrary.GetTexture( AssetsLibrary.Textures.Gradient ), backgroundRectangle, Color.White * TransitionAlpha );
            ga.SpriteBatch.DrawString( font, message, textPosition, EntryColor * TransitionAlpha );
            Useful.EndSpriteDraw( ga );
        }
    }
}
