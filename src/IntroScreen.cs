/*
 * Plays the intro video once as a background screen and moves on when it finishes or on a menu
 * cancel, menu select or left mouse press, both paths ending in GoToNextScreen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Domino
{
    sealed class IntroScreen : VideoBackgroundScreen
    {
        public IntroScreen()
            : base( CustomVideoPlayer.VideoFileNameIntro )
        {
            // Overrides the looping set up by the base constructor so the video can reach its end,
            // which Update detects through Finished.
            videoPlayer.Looped = false;
        }

        public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
        {
            base.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );

            if ( videoPlayer.Finished )
                GoToNextScreen();
        }

        public override void HandleInput( InputState input )
        {
            PlayerIndex playerIndex;
            bool changed;

            if ( input.IsMenuCancel( null, out playerIndex ) || input.IsMenuSelect( null, out playerIndex )
                || input.IsLeftMouseButtonPress( out changed ) )
            {
                GoToNextScreen();
            }
        }

        void GoToNextScreen()
        {
            // When GetShowFirstTime returns false the main menu loads directly; otherwise the
            // viewport adjustment screen loads over an options background.
            if ( !AdjustViewportScreen.GetShowFirstTime() )
                ScreenManager.ReturnToMainMenu( null );
            else
                LoadingScreen.Load( ScreenManager, false, ControllingPlayer,
                    new OptionsBackgroundScreen(), new AdjustViewportScreen()
                );
        }
    }
}
