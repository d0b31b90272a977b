using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    /// <summary>
    /// Background placed under OptionsScreen and AdjustViewportScreen.
    /// </summary>
    sealed class OptionsBackgroundScreen : BackgroundScreen
    {
        protected override Texture2D Tex
        {
            get { return AssetsLibrary.GetTexture( AssetsLibrary.Textures.Background ); }
        }
    }
}
