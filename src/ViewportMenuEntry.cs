using Microsoft.Xna.Framework;

namespace Domino
{
    /// <summary>
    /// Menu entry for viewport size.
    /// </summary>
    sealed class ViewportMenuEntry : SliderMenuEntry
    {
        /// <summary>
        /// Constructs a new ViewportMenuEntry, the viewport interpolation factor will come from the Resolution class.
        /// </summary>
        /// <param name="baseName">Base text (normally "Viewport Size")</param>
        public ViewportMenuEntry(string baseName) : base(baseName) { }

        /// <summary>
        /// Updates the text after calling base.Update.
        /// </summary>
        /// <param name="screen">Menu screen this menu entry belongs to.</param>
        /// <param name="isSelected">Flag to indicate if this entry has been selected by user.</param>
        /// <param name="gameTime">How many elapsed time since the last game update.</param>
        public override void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            base.Update(screen, isSelected, gameTime);
            // The shown size is the complement of the interpolation factor. A factor of 0.3 shows
            // "< 70% >", and F0 hides float drift from the 0.1 steps.
            Text = string.Format("< {0:F0}% >", 100.0f * (1 - Resolution.InterpolationFactor));
        }

        /// <summary>
        /// Detects that the user is pressing left or right keys and changes the interpolation factor consequently.
        /// </summary>
        /// <param name="input">The input state.</param>
        /// <param name="controllingPlayer">The player to check the input for.</param>
        public override void ReceiveInput(InputState input, PlayerIndex? controllingPlayer)
        {
            // Save local InterpolationFactor.
            float interpolationFactor = Resolution.InterpolationFactor;

            // Adjust Interpolation Factor based on Player Input.
            if (input.IsMenuLeft(controllingPlayer))
            {
                // Left raises the factor, which lowers the shown percentage, and right does the
                // opposite. Both clamp the factor to 0..1.
                interpolationFactor += .1f;
                if (interpolationFactor > 1) interpolationFactor = 1;
                Resolution.InterpolationFactor = interpolationFactor;
            }else if (input.IsMenuRight(controllingPlayer))
            {
                interpolationFactor -= .1f;
                if (interpolationFactor < 0) interpolationFactor = 0;
                Resolution.InterpolationFactor = interpolationFactor;
            }
        }
    }
}
