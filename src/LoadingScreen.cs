using System;
using Microsoft.Xna.Framework;

namespace Domino
{
    /// <summary>
    /// Coordinates the move from one set of screens to another: it tells every current screen to
    /// transition off, waits until they are all gone, then adds the screens it was given. When the
    /// loading is slow, it shows a "Loading..." message in the meantime.
    /// </summary>
    class LoadingScreen : GameScreen
    {
        bool loadingIsSlow;
        bool otherScreensAreGone;
        GameScreen[] screensToLoad;

        private LoadingScreen( bool loadingIsSlow, GameScreen[] screensToLoad )
        {
            this.loadingIsSlow = loadingIsSlow;
            this.screensToLoad = screensToLoad;

            TransitionOnTime = TimeSpan.FromSeconds( 0.5 );
        }

        /// <summary>
        /// Activates the loading screen. Null entries of screensToLoad are skipped.
        /// </summary>
        public static void Load( ScreenManager screenManager, bool loadingIsSlow, PlayerIndex? controllingPlayer,
                                 params GameScreen[] screensToLoad )
        {
            // Tell all the current screens to transition off.
            foreach ( GameScreen screen in screenManager.GetScreens() )
                screen.ExitScreen();

            screenManager.AddScreen( new LoadingScreen( loadingIsSlow, screensToLoad ), controllingPlayer );
        }

        public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
        {
            base.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );

            // Once the previous screens have finished transitioning off, perform the load.
            if ( otherScreensAreGone )
            {
                ScreenManager.RemoveScreen( this );

                foreach ( GameScreen screen in screensToLoad )
                    if ( screen != null )
                        ScreenManager.AddScreen( screen, ControllingPlayer );

                // A long load would otherwise make the game try to catch up on the lost time.
                ScreenManager.Game.ResetElapsedTime();
            }
        }

        public override void Draw( GameTime gameTime )
        {
            // The check is made here rather than in Update, so the loading message has been drawn
            // at least once before a slow load freezes the game.
            if ( ScreenState == ScreenState.Active && ScreenManager.GetScreens().Length == 1 )
                otherScreensAreGone = true;

            if ( loadingIsSlow )
            {
                IGraphicsAccess ga = ScreenManager;

                Useful.BeginSpriteDraw( ga );
                Useful.DrawStringCentered( ga, Resources.Loading, ga.MenuFont, Resolution.VirtWidthOver2,
                                           Resolution.VirtHeightOver2, 1f, EntryColor * TransitionAlpha );
                Useful.EndSpriteDraw( ga );
            }
        }
    }
}
