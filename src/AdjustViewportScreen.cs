using Microsoft.Xna.Framework;

namespace Domino
{
    /// <summary>
    /// Viewport adjustment shown on the first run (when no settings file exists yet): the viewport
    /// size changes live with left/right. Done, or cancel, saves the settings and goes on to the
    /// main menu.
    /// </summary>
    sealed class AdjustViewportScreen : MenuScreen
    {
        static bool showFirstTime;

        public static bool GetShowFirstTime()
        {
            return showFirstTime;
        }

        public static void SetShowFirstTime( bool value )
        {
            showFirstTime = value;
        }

        public AdjustViewportScreen()
            : base( Resources.AdjustViewportSize )
        {
            MenuEntry doneMenuEntry = new MenuEntry( Resources.Done );
            doneMenuEntry.Selected += OnCancel;

            MenuEntries.Add( new ViewportMenuEntry( Resources.ViewportSize ) );
            MenuEntries.Add( doneMenuEntry );
        }

        protected override void OnCancel( PlayerIndex playerIndex )
        {
            ( (DominoGame)ScreenManager.Game ).SaveSettings( DominoGame.DominoSettingsFileName );
            SetShowFirstTime( false );
            ScreenManager.ReturnToMainMenu( null );
        }

        public override void Draw( GameTime gameTime )
        {
            base.Draw( gameTime );

            IGraphicsAccess ga = ScreenManager;

            Useful.BeginSpriteDraw( ga );
            Useful.DrawStringCentered( ga, Resources.ViewportSizeNote, ga.MenuFont, Resolution.VirtWidthOver2,
                                       Resolution.VirtHeight * 0.7f, 0.6f, EntryColor * TransitionAlpha );
            Useful.EndSpriteDraw( ga );
        }
    }
}
