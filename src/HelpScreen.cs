/*
 * Shows a help menu whose entries each select a topic, and plays the selected topic's slideshow in
 * a frame to the right of the menu. Each Topic adds its own menu entry while it is built, so the
 * topics array and the first entries of menuEntries share indices, and the Back entry added
 * afterwards sits at index topics.Length. Input handling and drawing act only when the selected
 * index falls inside topics. Switching topics resets the newly selected slideshow the next time
 * the screen draws.
 */
using System.Linq;
using Textures = Domino.AssetsLibrary.Textures;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Domino
{
    sealed class HelpScreen : MenuScreen
    {
        /// <summary>
        /// Size in pixels of the slide frame, used both to centre it horizontally and as the drawn
        /// rectangle.
        /// </summary>
        private const int ImageWidth = 720;
        private const int ImageHeight = 405;

        sealed class Topic
        {
            public Slideshow Slideshow;

            /// <summary>
            /// Adds the topic's menu entry as a side effect, so topics must be built in the order
            /// their entries should appear and before any other entry is added. slideParams is read
            /// as a texture optionally followed by a float time, and any value that is not a
            /// Textures is skipped. For (DominoRules, 20F, DominoRules1, 20F) this adds two slides
            /// with time 20 to a slideshow sized 4 / 2 + 1 = 3.
            /// </summary>
            public Topic( string entryName, System.Collections.Generic.List<MenuEntry> menuEntries, params object[] slideParams )
            {
                menuEntries.Add( new MenuEntry( entryName ) );

                Slideshow = new Slideshow( slideParams.Length / 2 + 1 );

                for ( int i = 0; i < slideParams.Length; )
                {
                    if ( slideParams[ i ] is Textures )
                    {
                        var texture = ( Textures )slideParams[ i ];
                        i++;
                        if ( slideParams[ i ] is float )
                        {
                            var timeOnScreen = ( float )slideParams[ i ];
                            Slideshow.AddSlide( texture, timeOnScreen );
                            i++;
                        }
                        else
                        {
                            // A texture with no float after it is added without a time, and i is
                            // not advanced, so the next item is examined as a possible texture.
                            Slideshow.AddSlide( texture );
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
            }
        }

        private Topic[] topics;
        private float entriesX;
        private Rectangle rectangle;
        /// <summary>
        /// Index of the topic whose slideshow was last drawn. It starts at 0, so the first topic is
        /// not reset the first time it is shown.
        /// </summary>
        private int prevSelectedEntry;

        public HelpScreen()
            : base( Resources.Help )
        {
            // Half of Resolution.VirtWidthOver2 is reserved on the left for the menu, and entriesX
            // is the middle of that zone.
            float leftZoneWidth = Resolution.VirtWidthOver2 / 2;
            this.entriesX = 0 + leftZoneWidth / 2;

            // Centrer l'image
            int x = ( int )( leftZoneWidth + ( Resolution.VirtWidth - leftZoneWidth - ImageWidth ) / 2 );
            int y = 124;

            // x centres the frame in the space to the right of the menu zone. For a virtual width
            // of 1280, the zone is 320 and x = 320 + (1280 - 320 - 720) / 2 = 440.
            this.rectangle = new Rectangle( x, y, ImageWidth, ImageHeight );

            this.topics = new[]
            {
                new Topic(
                    Resources.HelpControls, menuEntries,
                    AssetsLibrary.Textures.Background, 2F,
                    AssetsLibrary.Textures.Gradient, 3F ),

                new Topic(
                    Resources.HelpPlayRules, menuEntries,
                    AssetsLibrary.Textures.DominoRules, 20F,
                    AssetsLibrary.Textures.DominoRules1, 20F ),

                new Topic(
                    Resources.HelpScoring, menuEntries,
                    AssetsLibrary.Textures.DominoScoring, 2F,
                    AssetsLibrary.Textures.DominoScoring, 3F ),

                new Topic(
                    Resources.HelpWinning, menuEntries,
                    AssetsLibrary.Textures.DominoCredits, 2F,
                    AssetsLibrary.Textures.DominoCredits, 3F,
                    AssetsLibrary.Textures.DominoCredits, 1F ),
            };

            // Added after every topic so that it is last in menuEntries, which
            // UpdateMenuEntryLocations relies on. Selecting it calls OnCancel.
            MenuEntry backEntry = new MenuEntry( Resources.Back );
            backEntry.Selected += OnCancel;
            menuEntries.Add( backEntry );
        }

        public override void HandleInput( InputState input )
        {
            base.HandleInput( input );

            // Runs after the base menu handling, so selectedEntry already reflects this frame's
            // navigation. The Back entry's index equals topics.Length and has no slideshow.
            if ( this.selectedEntry < topics.Length )
            {
                var slideshow = topics[ selectedEntry ].Slideshow;

                PlayerIndex playerIndex;

                // Y on the gamepad or keyboard toggles the slideshow. The A and D keys mirror the
                // left and right triggers.
                if ( input.IsNewButtonPress( Buttons.Y, ControllingPlayer, out playerIndex ) || input.IsNewKeyPress( Keys.Y, ControllingPlayer, out playerIndex ) )
                {
                    slideshow.SetState( Slideshow.State.Toggle );
                }

                if ( input.IsNewButtonPress( Buttons.LeftTrigger, ControllingPlayer, out playerIndex ) || input.IsNewKeyPress( Keys.A, ControllingPlayer, out playerIndex ) )
                {
                    slideshow.SetState( Slideshow.State.GoToPrev );
                }

                if ( input.IsNewButtonPress( Buttons.RightTrigger, ControllingPlayer, out playerIndex ) || input.IsNewKeyPress( Keys.D, ControllingPlayer, out playerIndex ) )
                {
                    slideshow.SetState( Slideshow.State.GoToNext );
                }
            }
        }

        protected override void OnCancel( PlayerIndex playerIndex )
        {
            // Goes straight back to the main menu from this single-level screen.
            this.ScreenManager.ReturnToMainMenu( null );
        }

        protected override void UpdateMenuEntryLocations()
        {
            // Transition offset
            float transitionOffset = ( float )System.Math.Pow( TransitionPosition, 2 );

            // Squaring TransitionPosition eases the slide. At 0.5 the offset is 0.25, which moves
            // entries 64 pixels left while transitioning on, or 128 pixels right otherwise.
            Vector2 position = new Vector2( this.entriesX, 150 );

            // Update each nested MenuEntry object.

            if ( ScreenState == ScreenState.TransitionOn )
                position.X -= transitionOffset * 256;
            else
                position.X += transitionOffset * 512;

            // Stacks every entry but the last downward from Y 150. The Back entry then gets an
            // extra 20-pixel gap above it.
            for ( int i = 0; i < menuEntries.Count - 1; i++ )
            {
                MenuEntry menuEntry = menuEntries[ i ];

                menuEntry.Position = position;

                position.Y += menuEntry.GetHeight( this );
            }

            position.Y += 20;

            menuEntries.Last().Position = position;
        }

        public override void Draw( GameTime gameTime )
        {
            base.Draw( gameTime );



            if ( this.selectedEntry < topics.Length )
            {
                var slideshow = topics[ selectedEntry ].Slideshow;

                // Resets the slideshow on the first draw after its topic becomes selected. Because
                // this is done in Draw and not in HandleInput, the reset waits until the screen is
                // drawn.
                if ( this.prevSelectedEntry != this.selectedEntry )
                {
                    slideshow.Reset();
                    this.prevSelectedEntry = this.selectedEntry;
                }

                // Transition offset
                float transitionOffset = ( float )System.Math.Pow( TransitionPosition, 2 );

                // slide this entry.
                float entryOffset = ( ScreenState == ScreenState.TransitionOn ) ? -transitionOffset * 256 : transitionOffset * 512;

                Rectangle rect = this.rectangle;
                // Shifts the frame by the same eased offset as the menu entries, so the frame and
                // the menu slide together.
                rect.X += ( int )entryOffset;

                IGraphicsAccess graphics = this.ScreenManager;

                // The slideshow and the hint text share one sprite batch, begun and ended here
                // after base.Draw has drawn the menu.
                Useful.BeginSpriteDraw( graphics );

                slideshow.Draw( graphics, gameTime, ref rect, this.TransitionAlpha );

                // Hint text centred 15 pixels below the frame, at scale 0.8.
                Useful.DrawStringCentered( graphics, "L Trigger - Previous Slide, R Trigger - Next Slide, Y - Toggle Auto",
                    graphics.MenuFont, new Vector2( rect.Center.X, rect.Bottom + 15 ), 0.8F, EntryColor );

                Useful.EndSpriteDraw( graphics );
            }
        }
    }
}
