using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// The screen manager is a component which manages one more more GameScreen
    /// instances. It maintains a stack of screens, calls their Update and Draw
    /// methods at the appropriate times, and automatically routes input to the
    /// topmost active screen.
    /// </summary>
    public sealed class ScreenManager : DrawableGameComponent, IGraphicsAccess
    {
        #region Fields

        /// <summary>
        /// The last entry is the topmost screen; Draw goes first to last and Update last to first.
        /// screensToUpdate is a scratch list reused each update.
        /// </summary>
        List<GameScreen> screens = new List<GameScreen>();
        List<GameScreen> screensToUpdate = new List<GameScreen>();

        InputState input = new InputState();

        SpriteBatch spriteBatch;
        SpriteFont mainFont, gameFont, menuFont;

        bool isInitialized;

        bool traceEnabled;

        #endregion

        #region 3D fields, constants

        /// <summary>
        /// Camera and lighting shared by every screen that draws 3D content.
        /// </summary>
        Matrix viewMatrix;
        Matrix projMatrix;
        Matrix worldMatrix;

        Vector3 lightDirection0;
        Vector3 lightDirection1;
        Vector3 lightDirection2;
        Vector3 lightColor0;
        Vector3 lightColor1;
        Vector3 lightColor2;
        Vector3 ambientLightColor;

        public const float ZNear = 1f;
        public const float ZFar = 10000f;
        public const float ZObjects = 0f;

        #endregion

        #region Properties

        public ContentManager Content
        {
            get { return Game.Content; }
        }
        public SpriteBatch SpriteBatch
        {
            get { return spriteBatch; }
        }
        public SpriteFont MainFont
        {
            get { return mainFont; }
        }
        public SpriteFont GameFont
        {
            get { return gameFont; }
        }
        public SpriteFont MenuFont
        {
            get { return menuFont; }
        }

        public Matrix ViewMatrix { get { return viewMatrix; } }
        public Matrix ProjMatrix { get { return projMatrix; } }

        /// <summary>
        /// Shared and writable: a value set by one drawer stays in effect for everything drawn
        /// after it.
        /// </summary>
        public Matrix WorldMatrix { get { return worldMatrix; } set { worldMatrix = value; } }

        public Vector3 LightDirection0 { get { return lightDirection0; } }
        public Vector3 LightDirection1 { get { return lightDirection1; } }
        public Vector3 LightDirection2 { get { return lightDirection2; } }
        public Vector3 LightColor0 { get { return lightColor0; } }
        public Vector3 LightColor1 { get { return lightColor1; } }
        public Vector3 LightColor2 { get { return lightColor2; } }
        public Vector3 AmbientLightColor { get { return ambientLightColor; } }

        public bool TraceEnabled
        {
            get { return traceEnabled; }
            set { traceEnabled = value; }
        }

        #endregion

        #region Initialization

        public ScreenManager( Game game )
            : base( game )
        {
            // No gestures are reported until a screen is added and supplies its own.
            TouchPanel.EnabledGestures = GestureType.None;
        }

        public override void Initialize()
        {
            // In XNA this call runs LoadContent, which loads the screens already in the list.
            // isInitialized is set only afterwards, so AddScreen defers loading until then.
            base.Initialize();

            // ViewMatrix
            viewMatrix = Matrix.CreateLookAt(
                new Vector3( 0, 0, 48 ),	// source, negative to see the front
                Vector3.Zero,		        // destination
                new Vector3( 0, 1, 0 ) );	// gravity up

            // ProjMatrix
            projMatrix = Matrix.CreatePerspectiveFieldOfView(
                MathHelper.PiOver4,                 // angleFOV
                Resolution.VirtAspectRatio,         // AspectRatio
                ZNear, ZFar );                      // ZNearPlane, ZFarPlane

            // WorldMatrix
            worldMatrix = Matrix.Identity;

            // light directions
            lightDirection0 = new Vector3( 0, -0.5f, -1 );      // front, down
            // Normalized (0, -0.5, -1) has length 1.118 and becomes about (0, -0.447, -0.894):
            // into the scene and downward.
            lightDirection0.Normalize();
            lightDirection1 = new Vector3( 1, 0, 0 );           // right
            lightDirection1.Normalize();
            lightDirection2 = new Vector3( -1, 0, 0 );          // left
            lightDirection2.Normalize();

            // colors
            lightColor0     = new Vector3( 0.7f );
            // The side lights have no red and half green: (0, 0.1, 0.2).
            const float singleColorValue = 0.2f;
            float colorValue = singleColorValue / 2;
            lightColor1      = new Vector3( 0, colorValue, singleColorValue );
            lightColor2      = new Vector3( 0, colorValue, singleColorValue );
            ambientLightColor = new Vector3( 0.3f );

            // From here on, AddScreen loads and RemoveScreen unloads content immediately.
            isInitialized = true;
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch( GraphicsDevice );

            mainFont = Content.Load<SpriteFont>( "Fonts\\MainFont" );
            gameFont = Content.Load<SpriteFont>( "Fonts\\GameFont" );
            menuFont = Content.Load<SpriteFont>( "Fonts\\MenuFont" );

            // Tell each of the screens to load their content.
            foreach ( GameScreen screen in screens )
                screen.LoadContent();
        }

        protected override void UnloadContent()
        {
            // Tell each of the screens to unload their content.
            foreach ( GameScreen screen in screens )
                screen.UnloadContent();
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Allows each screen to run logic.
        /// </summary>
        public override void Update( GameTime gameTime )
        {
            // Read the keyboard and gamepad.
            input.Update();

            // Make a copy of the master screen list, to avoid confusion if
            // the process of updating one screen adds or removes others.
            screensToUpdate.Clear();
            // The copy is iterated so screens added or removed during an update do not disturb the
            // loop.
            foreach ( GameScreen screen in screens )
                screensToUpdate.Add( screen );

            // Loop as long as there are screens waiting to be updated.
            bool otherScreenHasFocus = !Game.IsActive;
            bool coveredByOtherScreen = false;

            while ( screensToUpdate.Count > 0 )
            {
                // Pop the topmost screen off the waiting list.
                GameScreen screen = screensToUpdate[screensToUpdate.Count - 1];

                screensToUpdate.RemoveAt( screensToUpdate.Count - 1 );

                // Update the screen.
                screen.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );

                // Screens transitioning off or hidden neither take input nor cover the screens
                // below them.
                if ( screen.ScreenState == ScreenState.TransitionOn ||
                     screen.ScreenState == ScreenState.Active )
                {
                    // If this is the first active screen we came across,
                    // give it a chance to handle input.
                    if ( !otherScreenHasFocus )
                    {
                        // Only the first qualifying screen from the top gets input in each update.
                        screen.HandleInput( input );

                        otherScreenHasFocus = true;
                    }

                    // If this is an active non-popup, inform any subsequent
                    // screens that they are covered by it.
                    if ( !screen.IsPopup )
                        coveredByOtherScreen = true;
                }
            }

            // Print debug trace?
            if ( traceEnabled )
                TraceScreens();
        }

        /// <summary>
        /// Tells each screen to draw itself.
        /// </summary>
        public override void Draw( GameTime gameTime )
        {
            // Bottom to top, so later screens draw over earlier ones.
            foreach ( GameScreen screen in screens )
            {
                if ( screen.ScreenState == ScreenState.Hidden )
                    continue;

                screen.Draw( gameTime );
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a new screen to the screen manager.
        /// </summary>
        public void AddScreen( GameScreen screen, PlayerIndex? controllingPlayer )
        {
            // IsExiting is reset so a screen that was exited can be added again.
            screen.ControllingPlayer = controllingPlayer;
            screen.ScreenManager = this;
            screen.IsExiting = false;

            // If we have a graphics device, tell the screen to load content.
            if ( isInitialized )
            {
                // Content is loaded before the screen enters the list.
                screen.LoadContent();
            }

            screens.Add( screen );

            // update the TouchPanel to respond to gestures this screen is interested in
            TouchPanel.EnabledGestures = screen.EnabledGestures;
        }

        /// <summary>
        /// Removes a screen from the screen manager. You should normally
        /// use GameScreen.ExitScreen instead of calling this directly, so
        /// the screen can gradually transition off rather than just being
        /// instantly removed.
        /// </summary>
        public void RemoveScreen( GameScreen screen )
        {
            // If we have a graphics device, tell the screen to unload content.
            if ( isInitialized )
            {
                screen.UnloadContent();
            }

            screens.Remove( screen );
            // Also removed from the pending list, so a screen removed mid-update is not updated
            // later in the same pass.
            screensToUpdate.Remove( screen );

            // if there is a screen still in the manager, update TouchPanel
            // to respond to gestures that screen is interested in.
            if ( screens.Count > 0 )
            {
                // With no screens left, the last gesture setting stays in effect.
                TouchPanel.EnabledGestures = screens[screens.Count - 1].EnabledGestures;
            }
        }

        /// <summary>
        /// Expose an array holding all the screens. We return a copy rather
        /// than the real master list, because screens should only ever be added
        /// or removed using the AddScreen and RemoveScreen methods.
        /// </summary>
        public GameScreen[] GetScreens()
        {
            return screens.ToArray();
        }

        /// <summary>
        /// Helper draws a translucent black fullscreen sprite, used for fading
        /// screens in and out, and for darkening the background behind popups.
        /// </summary>
        public void FadeBackBufferToBlack( float alpha )
        {
            // Draw the quad.
            Useful.BeginSpriteDraw( this );
            // alpha 0 leaves the back buffer unchanged and 1 makes it fully black; 0.5 halves it.
            spriteBatch.Draw( AssetsLibrary.GetTexture( AssetsLibrary.Textures.Blank ),
                            new Rectangle( 0, 0, Resolution.VirtWidth, Resolution.VirtHeight ), Color.Black * alpha );
            Useful.EndSpriteDraw( this );
        }

        public void ReturnToMainMenu( GameScreen messageBox )
        {
            // A message box, if given, is stacked above the main menu. The menu is loaded with no
            // controlling player.
            if ( messageBox == null )
                LoadingScreen.Load( this, false, null,
                    new GameScreen[]
                    {
                        new MainBackgroundScreen(),
                        new MainMenuScreen()
                    } );
            else
                LoadingScreen.Load( this, false, null,
                    new GameScreen[]
                    {
                        new MainBackgroundScreen(),
                        new MainMenuScreen(),
                        messageBox
                    } );
        }

        public bool ReturnToCreateFindSession( NetworkSessionType sessionType, GameScreen messageBox )
        {
            // Determine ControllingPlayer from a GameScreen inside this ScreenManager that has one.
            PlayerIndex? controllingPlayer = null;
            GameScreen[] screenList = GetScreens();
            // The topmost screen with a controlling player wins.
            for ( int i = screenList.Length - 1; i >= 0; --i )
                if ( screenList[i].ControllingPlayer != null )
                {
                    controllingPlayer = screenList[i].ControllingPlayer;
                    break;
                }

            // If we found a controlling player, go back to the session screen.
            if ( controllingPlayer != null )
            {
                GameScreen backgroundOrNextScreen;

                // CreateOrFindSessionScreen or TournamentScreen for the next screen?
                if ( !TournamentComponent.IsTournamentOn )
                    backgroundOrNextScreen = new CreateOrFindSessionScreen( sessionType );
                else
                    backgroundOrNextScreen = new TournamentScreen( sessionType );

                // Activate the CreateOrFindSessionScreen (or TournamentScreen)
                if ( messageBox == null )
                    LoadingScreen.Load( this, false, controllingPlayer, new LobbyBackgroundScreen(),
                                        backgroundOrNextScreen );
                else
                    LoadingScreen.Load( this, false, controllingPlayer, new LobbyBackgroundScreen(),
                                        backgroundOrNextScreen, messageBox );

                return true;
            }

            // With no controlling player found, nothing is loaded and the caller must handle the
            // false result.
            return false;
        }

        #region AI InputState
        // by now keep the InputState here

        public InputState GetInputState()
        {
            // This returns the live instance that Update refreshes each frame, not a copy.
            return input;
        }
        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Prints a list of all the screens, for debugging.
        /// </summary>
        [System.Diagnostics.Conditional( "DEBUG" )]
        private void TraceScreens()
        {
            // Because of Conditional("DEBUG"), calls to this method, including their argument
            // evaluation, are dropped from release builds.
            List<string> screenNames = new List<string>();

            foreach ( GameScreen screen in screens )
                screenNames.Add( screen.GetType().Name );

            System.Diagnostics.Debug.WriteLine( string.Join( ", ", screenNames.ToArray() ) );
        }
        #endregion


        // The explicit implementation of the GraphicsDevice getter is written out here.
        GraphicsDevice IGraphicsAccess.GraphicsDevice
        {
            get { return base.GraphicsDevice; }
        }
    }
}
