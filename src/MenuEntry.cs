using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    /// <summary>
    /// One entry of a MenuScreen: a button sprite with its text, centred on Position. Choosing
    /// it raises Selected.
    /// </summary>
    public class MenuEntry
    {
        /// <summary>Source rectangle of the normal button sprite in Textures.MenuButtons.</summary>
        public static Rectangle BttnRct { get { return new Rectangle(0, 0, 246, 56); } }

        /// <summary>Source rectangle of the selected button sprite in Textures.MenuButtons.</summary>
        public static Rectangle SelBttnRct { get { return new Rectangle(0, 56, 246, 56); } }

        /// <summary>Room left on each side of the text inside the button.</summary>
        const float TextMargin = 12f;

        protected string text;

        /// <summary>Centre of the entry, in virtual screen pixels.</summary>
        protected Vector2 position;

        /// <summary>
        /// 0 when not selected, 1 when selected; it moves between the two over a quarter second,
        /// so the pulsing of a newly selected entry fades in.
        /// </summary>
        protected float selectionFade;

        public event EventHandler<PlayerIndexEventArgs> Selected;

        public MenuEntry(string text)
        {
            this.text = text;
        }

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public Vector2 Position
        {
            get { return position; }
            set { position = value; }
        }

        /// <summary>
        /// Width of the button; 0 (the default) means the sprite's own width.
        /// </summary>
        public float Width { get; set; }

        /// <summary>The text drawn on the button.</summary>
        protected virtual string DisplayText
        {
            get { return text; }
        }

        /// <summary>
        /// Raises Selected, with this entry as the sender.
        /// </summary>
        protected internal virtual void OnSelectEntry(PlayerIndex playerIndex)
        {
            if (Selected != null)
                Selected(this, new PlayerIndexEventArgs(playerIndex));
        }

        /// <summary>
        /// Input for the selected entry beyond select and cancel (sliders use left and right).
        /// </summary>
        public virtual void ReceiveInput(InputState input, PlayerIndex? controllingPlayer) { }

        public virtual void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            float fadeSpeed = (float)gameTime.ElapsedGameTime.TotalSeconds * 4;

            if (isSelected)
                selectionFade = Math.Min(selectionFade + fadeSpeed, 1);
            else
                selectionFade = Math.Max(selectionFade - fadeSpeed, 0);
        }

        /// <summary>
        /// Draws the button sprite, pulsing while selected, and the text centred on it.
        /// Called between Begin and End of the screen manager's sprite batch.
        /// </summary>
        public virtual void Draw(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            Color color = ( isSelected ? GameScreen.SelectedEntryColor : GameScreen.EntryColor ) * screen.TransitionAlpha;
            Rectangle source = isSelected ? SelBttnRct : BttnRct;

            double time = gameTime.TotalGameTime.TotalSeconds;
            float pulsate = (float)Math.Sin(time * 6) + 1;
            float scale = 1 + pulsate * 0.05f * selectionFade;

            float width = GetWidth(screen);
            ScreenManager screenManager = screen.ScreenManager;

            screenManager.SpriteBatch.Draw(AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons),
                position, source, Color.White * screen.TransitionAlpha, 0,
                new Vector2(source.Width / 2f, source.Height / 2f),
                new Vector2(scale * width / source.Width, scale), SpriteEffects.None, 0);

            Useful.DrawStringToFit(screenManager, DisplayText, screenManager.MenuFont, position.X, position.Y,
                scale, color, ( width - 2 * TextMargin ) * scale, true);
        }

        /// <summary>Vertical room the entry takes in a column of entries.</summary>
        public virtual int GetHeight(MenuScreen screen)
        {
            return BttnRct.Height;
        }

        /// <summary>Width of the entry's button.</summary>
        public virtual int GetWidth(MenuScreen screen)
        {
            return Width > 0 ? (int)Width : BttnRct.Width;
        }
    }
}
