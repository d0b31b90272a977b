using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// Invisible popup that makes sure the controlling player has a profile fit for the session
    /// type: it raises ProfileSignedIn as soon as there is one, otherwise it shows the Guide's
    /// sign-in, and goes back to the main menu if the Guide closes without a suitable sign-in.
    /// </summary>
    sealed class ProfileSignInScreen : GameScreen
    {
        #region Fields

        NetworkSessionType sessionType;
        bool haveShownGuide;

        #endregion

        #region Events

        public event EventHandler ProfileSignedIn;

        #endregion

        #region Initialization

        public ProfileSignInScreen(NetworkSessionType sessionType)
        {
            this.sessionType = sessionType;
            IsPopup = true;
        }

        #endregion

        #region Update

        public override void Update(GameTime gameTime, bool otherScreenHasFocus,
                                                       bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // The event is raised only once, not again while the screen transitions off.
            if (IsExiting)
                return;

            if (ValidProfileSignedIn())
            {
                if (ProfileSignedIn != null)
                    ProfileSignedIn(this, EventArgs.Empty);

                ExitScreen();
            }
            else if (IsActive && !Guide.IsVisible)
            {
                if (!haveShownGuide)
                {
                    Guide.ShowSignIn(1, NetworkSessionComponent.IsOnlineSessionType(sessionType));
                    haveShownGuide = true;
                }
                else
                {
                    // The Guide was closed without a suitable sign-in. The main menu was replaced
                    // when this screen loaded, so load it again.
                    ScreenManager.ReturnToMainMenu(null);
                }
            }
        }

        /// <summary>
        /// A signed-in profile on the controlling pad; for an online session it must also be
        /// signed in to LIVE and allowed to play online.
        /// </summary>
        bool ValidProfileSignedIn()
        {
            SignedInGamer gamer = Gamer.SignedInGamers[ControllingPlayer.Value];
            if (gamer == null)
                return false;

            if (NetworkSessionComponent.IsOnlineSessionType(sessionType))
                return gamer.IsSignedInToLive && gamer.Privileges.AllowOnlineSessions;

            return true;
        }

        #endregion
    }
}
