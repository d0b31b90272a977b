using System;
using Microsoft.Xna.Framework;

namespace Domino
{
    /// <summary>
    /// The options menu: sound effects volume, music volume and viewport size. Leaving it saves
    /// the settings and returns to the main menu.
    /// </summary>
    sealed class OptionsScreen : MenuScreen
    {
        /// <summary>
        /// Slider for the sound effects or the music volume, 0..1 in steps of 0.1.
        /// </summary>
        sealed class VolumeMenuEntry : SliderMenuEntry
        {
            bool music;

            public VolumeMenuEntry( string baseName, bool music )
                : base( baseName )
            {
                this.music = music;
            }

            float Volume
            {
                get { return music ? SoundEngine.MusicVolume : SoundEngine.SoundVolume; }
                set
                {
                    // Rounded, so repeated steps of 0.1 do not drift.
                    value = MathHelper.Clamp( (float)Math.Round( value, 1 ), 0f, 1f );
                    if ( music )
                        SoundEngine.MusicVolume = value;
                    else
                        SoundEngine.SoundVolume = value;
                }
            }

            public override void Update( MenuScreen screen, bool isSelected, GameTime gameTime )
            {
                base.Update( screen, isSelected, gameTime );
                Text = string.Format( "< {0:F0}% >", 100f * Volume );
            }

            public override void ReceiveInput( InputState input, PlayerIndex? controllingPlayer )
            {
                if ( input.IsMenuLeft( controllingPlayer ) )
                    Volume -= .1f;
                else if ( input.IsMenuRight( controllingPlayer ) )
                    Volume += .1f;
            }
        }

        public OptionsScreen()
            : base( Resources.Options )
        {
            MenuEntry backMenuEntry = new MenuEntry( Resources.Back );
            backMenuEntry.Selected += OnCancel;

            MenuEntries.Add( new VolumeMenuEntry( Resources.SoundVolume, false ) );
            MenuEntries.Add( new VolumeMenuEntry( Resources.MusicVolume, true ) );
            MenuEntries.Add( new ViewportMenuEntry( Resources.ViewportSize ) );
            MenuEntries.Add( backMenuEntry );
        }

        /// <summary>
        /// Saves the settings and goes back to the main menu (which LoadingScreen replaced).
        /// </summary>
        protected override void OnCancel( PlayerIndex playerIndex )
        {
            ( (DominoGame)ScreenManager.Game ).SaveSettings( DominoGame.DominoSettingsFileName );
            ScreenManager.ReturnToMainMenu( null );
        }
    }
}
