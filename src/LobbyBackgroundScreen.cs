using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    /// <summary>
    /// Background placed under the session and tournament screens and the lobby.
    /// </summary>
    sealed class LobbyBackgroundScreen : BackgroundScreen
    {
        protected override Texture2D Tex
        {
            get { return AssetsLibrary.GetTexture( AssetsLibrary.Textures.LobbyBackground ); }
        }
    }
}
