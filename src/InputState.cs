using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Domino
{
    /// <summary>
    /// Reads the keyboard, the four gamepads and the mouse once per frame and keeps the previous
    /// frame's states, so that new presses can be told from held keys. The keyboard counts for
    /// every player: a key press is reported for the controlling player, or for player one when
    /// any player is accepted.
    /// </summary>
    public class InputState
    {
        /// <summary>
        /// Result of a mouse hit test against a tile: the depth of what is under the mouse.
        /// Empty (Z = float.MaxValue) means nothing.
        /// </summary>
        public struct Hover
        {
            public static readonly Hover Empty = new Hover(float.MaxValue, false);

            public float Z;
            public bool IsOver;

            public Hover(float z, bool isOver)
            {
                Z = z;
                IsOver = isOver;
            }
        }

        /// <summary>
        /// View units per tile unit (the tiles' view space is the view space scaled down by this).
        /// </summary>
        const float ViewUnitsPerTileUnit = 14.6f;

        public const int MaxInputs = 4;

        public KeyboardState CurrentKeyboardState;
        public KeyboardState LastKeyboardState;

        public readonly GamePadState[] CurrentGamePadStates = new GamePadState[MaxInputs];
        public readonly GamePadState[] LastGamePadStates = new GamePadState[MaxInputs];

        /// <summary>Once a pad has been seen connected, its entry stays true.</summary>
        public readonly bool[] GamePadWasConnected = new bool[MaxInputs];

        public MouseState CurrentMouseState;
        public MouseState LastMouseState;

        /// <summary>
        /// Reads the devices; called once per frame by the ScreenManager.
        /// </summary>
        public void Update()
        {
            LastKeyboardState = CurrentKeyboardState;
            CurrentKeyboardState = Keyboard.GetState();

            for (int i = 0; i < MaxInputs; i++)
            {
                LastGamePadStates[i] = CurrentGamePadStates[i];
                CurrentGamePadStates[i] = GamePad.GetState((PlayerIndex)i);

                if (CurrentGamePadStates[i].IsConnected)
                    GamePadWasConnected[i] = true;
            }

            LastMouseState = CurrentMouseState;
            CurrentMouseState = Mouse.GetState();
        }

        #region Mouse

        /// <summary>
        /// The mouse in virtual screen pixels (0..VirtWidth, 0..VirtHeight).
        /// </summary>
        public Vector2 MousePosScreenSpace
        {
            get { return Resolution.RealScreenToVirtScreen(CurrentMouseState.X, CurrentMouseState.Y); }
        }

        /// <summary>
        /// The mouse in the tiles' space: origin at the screen centre, y up, in tile units.
        /// </summary>
        public Vector2 MousePosViewSpace
        {
            get { return Resolution.RealScreenToView(CurrentMouseState.X, CurrentMouseState.Y) / ViewUnitsPerTileUnit; }
        }

        /// <summary>
        /// Returns whether the left button is down now; changed tells whether that differs from
        /// the last frame. So true/true is a new click, true/false a drag, false/true a release
        /// and false/false a plain hover.
        /// </summary>
        public bool IsLeftMouseButtonPress(out bool changed)
        {
            bool down = CurrentMouseState.LeftButton == ButtonState.Pressed;
            changed = down != ( LastMouseState.LeftButton == ButtonState.Pressed );
            return down;
        }

        #endregion

        #region Keys and buttons

        /// <summary>
        /// A key pressed this frame and not the last. playerIndex reports the controlling player,
        /// or player one when controllingPlayer is null (any player).
        /// </summary>
        public bool IsNewKeyPress(Keys key, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            playerIndex = controllingPlayer ?? PlayerIndex.One;
            return CurrentKeyboardState.IsKeyDown(key) && LastKeyboardState.IsKeyUp(key);
        }

        /// <summary>
        /// A button pressed this frame and not the last, on the controlling player's pad, or on
        /// any pad when controllingPlayer is null; playerIndex reports which pad.
        /// </summary>
        public bool IsNewButtonPress(Buttons button, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            if (controllingPlayer.HasValue)
            {
                playerIndex = controllingPlayer.Value;
                int i = (int)playerIndex;
                return CurrentGamePadStates[i].IsButtonDown(button) && LastGamePadStates[i].IsButtonUp(button);
            }

            for (int i = 0; i < MaxInputs; i++)
            {
                if (IsNewButtonPress(button, (PlayerIndex)i, out playerIndex))
                    return true;
            }
            playerIndex = PlayerIndex.One;
            return false;
        }

        /// <summary>Enter, Space, A or Start.</summary>
        public bool IsMenuSelect(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            return IsNewKeyPress(Keys.Enter, controllingPlayer, out playerIndex) ||
                   IsNewKeyPress(Keys.Space, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.A, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex);
        }

        /// <summary>Escape, B or Back.</summary>
        public bool IsMenuCancel(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            return IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.B, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex);
        }

        public bool IsMenuUp(PlayerIndex? controllingPlayer)
        {
            return IsNewPress(Keys.Up, Buttons.DPadUp, Buttons.LeftThumbstickUp, controllingPlayer);
        }

        public bool IsMenuDown(PlayerIndex? controllingPlayer)
        {
            return IsNewPress(Keys.Down, Buttons.DPadDown, Buttons.LeftThumbstickDown, controllingPlayer);
        }

        public bool IsMenuLeft(PlayerIndex? controllingPlayer)
        {
            return IsNewPress(Keys.Left, Buttons.DPadLeft, Buttons.LeftThumbstickLeft, controllingPlayer);
        }

        public bool IsMenuRight(PlayerIndex? controllingPlayer)
        {
            return IsNewPress(Keys.Right, Buttons.DPadRight, Buttons.LeftThumbstickRight, controllingPlayer);
        }

        /// <summary>Escape, Back or Start.</summary>
        public bool IsPauseGame(PlayerIndex? controllingPlayer)
        {
            PlayerIndex playerIndex;
            return IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex);
        }

        bool IsNewPress(Keys key, Buttons pad, Buttons stick, PlayerIndex? controllingPlayer)
        {
            PlayerIndex playerIndex;
            return IsNewKeyPress(key, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(pad, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(stick, controllingPlayer, out playerIndex);
        }

        #endregion
    }
}
