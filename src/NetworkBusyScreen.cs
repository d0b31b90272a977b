/*
 * Shows a popup while an asynchronous network operation runs, drawing a message over a padded
 * background and a rotating wheel beneath it. Update polls the IAsyncResult each frame. When it
 * completes, the screen raises OperationCompleted with that result and then exits, and the owner
 * continues the operation from the event handler.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace Domino
{
    class NetworkBusyScreen : GameScreen
    {
        private IAsyncResult asyncResult;

        /// <summary>
        /// This event indicates that OperationCompleted has been fired.
        /// </summary>
        public event EventHandler<OperationCompletedEventArgs> OperationCompleted;

        public NetworkBusyScreen(IAsyncResult asyncResult)
        {
            this.asyncResult = asyncResult;
            this.IsPopup = true;
            // Short fades, so the popup appears and leaves quickly; TransitionAlpha in Draw
            // follows them.
            this.TransitionOnTime = TimeSpan.FromSeconds(0.1);
            this.TransitionOffTime = TimeSpan.FromSeconds(0.2);
        }


        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Update any logic first.
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Once we have an asyncResult, attempt to poll it for completion
            if (asyncResult != null)
            {
                if (asyncResult.IsCompleted)
                {
                    if (OperationCompleted != null)
                    {
                        // Handlers run before ExitScreen, so they may add further screens while
                        // this one is leaving.
                        OperationCompleted(this, new OperationCompletedEventArgs(asyncResult));
                    }
                    ExitScreen();
                    // Clearing the result stops the event from firing again on later frames while
                    // the screen fades out.
                    asyncResult = null;
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            SpriteFont font = ScreenManager.MenuFont;

            string message = Resources.NetworkBusy;
            Texture2D background = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Gradient);
            Texture2D processingWheel = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Cat);

            // Width is used for both dimensions, so the wheel image is treated as square.
            Vector2 wheelSize = new Vector2(processingWheel.Width);
            Vector2 messageSize = font.MeasureString(message);
            messageSize.X = Math.Max(messageSize.X, wheelSize.X);
            // The box is as wide as the text or the wheel, whichever is wider, and as tall as the
            // text plus the wheel plus a 16-pixel gap; a 200 by 30 text with a 64-pixel wheel
            // gives 200 by 110.
            messageSize.Y = messageSize.Y + wheelSize.Y + 16;

            Vector2 messagePosition = new Vector2((Resolution.VirtWidth - messageSize.X) / 2, (Resolution.VirtHeight - messageSize.Y) / 2);
            // Pads the box by 32 pixels on the left and right and 16 on the top and bottom, so 200
            // by 110 becomes 264 by 142.
            Rectangle backgroundDest = new Rectangle((int)messagePosition.X - 32, (int)messagePosition.Y - 16, (int)messageSize.X + 64, (int)messageSize.Y + 32);

            Color tint = Color.White * TransitionAlpha;

            IGraphicsAccess iga = ScreenManager;

            Useful.BeginSpriteDraw(iga);

            iga.SpriteBatch.Draw(background, backgroundDest, tint);
            iga.SpriteBatch.DrawString(font, message, messagePosition, EntryColor * TransitionAlpha);

            // The rotation angle grows by 3 radians per second of total game time.
            float animWheel = (float)gameTime.TotalGameTime.TotalSeconds * 3.0f;
            Vector2 wheelPos = new Vector2(messagePosition.X + messageSize.X / 2, messagePosition.Y + messageSize.Y - wheelSize.Y / 2);
            // With the origin at half the wheel size, the wheel turns about its own centre at
            // wheelPos, centred under the text.
            iga.SpriteBatch.Draw(processingWheel, wheelPos, null, tint,
                                 animWheel, wheelSize / 2.0f, 1.0f, SpriteEffects.None, 0);

            Useful.EndSpriteDraw(iga);
        }
    }
}
