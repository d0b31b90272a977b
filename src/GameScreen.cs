using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

namespace Domino
{
    /// <summary>
    /// A screen is a layer with its own update, input and draw logic; the ScreenManager stacks
    /// them. A screen slides on and off with a transition: TransitionPosition goes from 1 (fully
    /// off) to 0 (fully on) while it appears, and back to 1 while it disappears.
    /// </summary>
    public abstract class GameScreen
    {
        #region Shared look

        /// <summary>Colour of the text of a menu entry that is not selected.</summary>
        public static Color EntryColor { get { return Color.White; } }

        /// <summary>Colour of the text of the selected menu entry (and of local gamers).</summary>
        public static Color SelectedEntryColor { get { return Color.Gold; } }

        /// <summary>Colour of a menu title.</summary>
        public static Color TitleColor { get { return Color.Orange; } }

        /// <summary>Scale of a menu title, relative to the menu font.</summary>
        public static float TitleScale { get { return 1.25f; } }

        /// <summary>
        /// Source rectangle of the gamer row sprite in Textures.MenuButtons, below the two button
        /// sprites of MenuEntry.
        /// </summary>
        public static Rectangle GamerEntryRct { get { return new Rectangle(0, 112, 512, 30); } }

        /// <summary>The centre of GamerEntryRct, for drawing a gamer row centred on a point.</summary>
        public static Vector2 GamerEntryOrigin { get { return new Vector2(256f, 15f); } }

        /// <summary>
        /// Y of the title's centre once the screen is fully on; screens that need room lower it.
        /// </summary>
        protected float titleLocationY = 80f;

        #endregion

        #region Properties

        /// <summary>
        /// A popup leaves the screens below it visible: they are not told they are covered.
        /// </summary>
        public bool IsPopup { get; protected set; }

        /// <summary>How long the screen takes to come on.</summary>
        public TimeSpan TransitionOnTime { get; protected set; }

        /// <summary>How long the screen takes to go off; zero removes it at once on ExitScreen.</summary>
        public TimeSpan TransitionOffTime { get; protected set; }

        /// <summary>0 when fully on, 1 when fully off.</summary>
        public float TransitionPosition { get { return transitionPosition; } }

        /// <summary>1 when fully on, 0 when fully off.</summary>
        public float TransitionAlpha { get { return 1f - transitionPosition; } }

        public ScreenState ScreenState { get { return screenState; } }

        /// <summary>
        /// True once the screen is going away for good: when its transition off ends, it removes
        /// itself from the ScreenManager.
        /// </summary>
        public bool IsExiting { get; set; }

        /// <summary>
        /// True while the screen is on (or coming on) and no other screen has the focus.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return !otherScreenHasFocus &&
                       ( screenState == ScreenState.TransitionOn || screenState == ScreenState.Active );
            }
        }

        /// <summary>The manager this screen belongs to, set by ScreenManager.AddScreen.</summary>
        public ScreenManager ScreenManager { get; set; }

        /// <summary>
        /// The player whose input this screen takes; null means any player.
        /// </summary>
        public PlayerIndex? ControllingPlayer { get; set; }

        /// <summary>Touch gestures this screen wants; none by default.</summary>
        public GestureType EnabledGestures { get; protected set; }

        #endregion

        #region Fields

        float transitionPosition = 1f;
        ScreenState screenState = ScreenState.TransitionOn;
        bool otherScreenHasFocus;

        #endregion

        #region Methods

        public virtual void LoadContent() { }

        public virtual void UnloadContent() { }

        /// <summary>
        /// Moves the transition on. Unlike HandleInput, this runs whether or not the screen is
        /// active.
        /// </summary>
        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            this.otherScreenHasFocus = otherScreenHasFocus;

            if (IsExiting)
            {
                // Going away for good: once off, leave the manager.
                screenState = ScreenState.TransitionOff;
                if (!StepTransition(gameTime, TransitionOffTime, 1))
                    ScreenManager.RemoveScreen(this);
            }
            else if (coveredByOtherScreen)
            {
                // Another screen is on top: slide off and stay hidden.
                screenState = StepTransition(gameTime, TransitionOffTime, 1) ? ScreenState.TransitionOff
                                                                             : ScreenState.Hidden;
            }
            else
            {
                screenState = StepTransition(gameTime, TransitionOnTime, -1) ? ScreenState.TransitionOn
                                                                             : ScreenState.Active;
            }
        }

        /// <summary>
        /// Moves TransitionPosition one frame towards 0 (direction -1) or 1 (direction 1).
        /// Returns false once it has arrived.
        /// </summary>
        bool StepTransition(GameTime gameTime, TimeSpan time, int direction)
        {
            float delta = time == TimeSpan.Zero ? 1f
                : (float)( gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds );

            transitionPosition += delta * direction;

            if (( direction < 0 && transitionPosition <= 0 ) || ( direction > 0 && transitionPosition >= 1 ))
            {
                transitionPosition = MathHelper.Clamp(transitionPosition, 0f, 1f);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called only on the topmost active screen.
        /// </summary>
        public virtual void HandleInput(InputState input) { }

        public virtual void Draw(GameTime gameTime) { }

        /// <summary>
        /// Makes the screen go away, after its transition off if it has one.
        /// </summary>
        public void ExitScreen()
        {
            if (TransitionOffTime == TimeSpan.Zero)
                ScreenManager.RemoveScreen(this);
            else
                IsExiting = true;
        }

        #endregion
    }
}
