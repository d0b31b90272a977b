using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    /// <summary>
    /// Shows notification messages (such as "X joined the session") for a few seconds at the top
    /// right corner of the screen, on top of every screen. Registered as the IMessageDisplay game
    /// service.
    /// </summary>
    sealed class MessageDisplayComponent : DrawableGameComponent, IMessageDisplay
    {
        const float FadeInTime = 0.25f;
        const float ShowTime = 5f;
        const float FadeOutTime = 0.5f;
        const float Margin = 24f;
        const float Scale = 0.6f;

        sealed class Message
        {
            public string Text;
            public float Age;
        }

        List<Message> messages = new List<Message>();
        SpriteBatch spriteBatch;
        SpriteFont font;

        public MessageDisplayComponent( Game game )
            : base( game )
        {
            game.Services.AddService( typeof( IMessageDisplay ), this );

            // Drawn after the screens.
            DrawOrder = 1000;
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch( GraphicsDevice );
            font = Game.Content.Load<SpriteFont>( "Fonts\\MenuFont" );
        }

        /// <summary>
        /// Queues a message; message is a format string for parameters.
        /// </summary>
        public void ShowMessage( string message, params object[] parameters )
        {
            Message newMessage = new Message();
            newMessage.Text = string.Format( message, parameters );
            messages.Add( newMessage );
        }

        public override void Update( GameTime gameTime )
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            for ( int i = messages.Count - 1; i >= 0; i-- )
            {
                messages[i].Age += dt;
                if ( messages[i].Age > FadeInTime + ShowTime + FadeOutTime )
                    messages.RemoveAt( i );
            }
        }

        public override void Draw( GameTime gameTime )
        {
            if ( messages.Count == 0 )
                return;

            Vector2 position = new Vector2( Resolution.VirtWidth - Margin, Margin );

            Useful.BeginSpriteDraw( spriteBatch );

            foreach ( Message message in messages )
            {
                // Fade in, stay, then fade out.
                float alpha = 1f;
                if ( message.Age < FadeInTime )
                    alpha = message.Age / FadeInTime;
                else if ( message.Age > FadeInTime + ShowTime )
                    alpha = 1f - ( message.Age - FadeInTime - ShowTime ) / FadeOutTime;

                // Right-aligned, with a drop shadow.
                Vector2 size = font.MeasureString( message.Text ) * Scale;
                Vector2 origin = new Vector2( size.X / Scale, 0 );
                spriteBatch.DrawString( font, message.Text, position + new Vector2( 2 ), Color.Black * alpha,
                                        0, origin, Scale, SpriteEffects.None, 0 );
                spriteBatch.DrawString( font, message.Text, position, Color.White * alpha,
                                        0, origin, Scale, SpriteEffects.None, 0 );

                // A fading message makes room for the next one gradually.
                position.Y += size.Y * alpha;
            }

            Useful.EndSpriteDraw( spriteBatch );
        }
    }
}
