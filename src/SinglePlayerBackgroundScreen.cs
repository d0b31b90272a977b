/*
 * Supplies BackgroundScreen with the same Background texture that OptionsBackgroundScreen uses,
 * asking AssetsLibrary for it on every read of Tex.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    /// <summary>
    /// Background placed under SinglePlayerScreen.
    /// </summary>
    sealed class SinglePlayerBackgroundScreen : BackgroundScreen
    {
        protected override Texture2D Tex
        {
            get { return AssetsLibrary.GetTexture( AssetsLibrary.Textures.Background ); }
        }
    }
}
