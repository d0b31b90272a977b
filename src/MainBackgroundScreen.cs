/*
 * Supplies the main menu background by handing the main background video file name to
 * VideoBackgroundScreen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino
{
    sealed class MainBackgroundScreen : VideoBackgroundScreen
    {
        public MainBackgroundScreen()
            : base (CustomVideoPlayer.VideoFileNameMainBackground)
        { }
    }
}
