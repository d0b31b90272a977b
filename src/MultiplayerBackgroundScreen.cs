/*
 * Supplies its base background screen with the general Background texture, taken from
 * AssetsLibrary.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    /// <summary>
    /// Background placed under ProfileSignInScreen.
    /// </summary>
    sealed class MultiplayerBackgroundScreen : BackgroundScreen
    {
        protected override Texture2D Tex
        {
            // The texture is looked up again on every read, not kept in a field.
            get { return AssetsLibrary.GetTexture( AssetsLibrary.Textures.Background ); }
        }
    }
}
