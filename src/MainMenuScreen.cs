#region File Description
//-----------------------------------------------------------------------------
// MainMenuScreen.cs
//-----------------------------------------------------------------------------
#endregion

#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Net;
#endregion

namespace Domino
{
    /// <summary>
    /// The main menu screen
    /// </summary>
    internal class MainMenuScreen : MenuScreen
    {
        /// <summary>
        /// Integer division runs before the conversion to float, so any remainder of VirtWidth / 8
        /// is dropped from the X start.
        /// </summary>
        protected override Vector2 EntriesStartPos
        {
            get { return new Vector2(Resolution.VirtWidth / 8, 150f); } //ordinal menu entries are placed starting from entries[0]
        }

        /// <summary>
        /// Constructor fills in the menu contents.
        /// </summary>
        public MainMenuScreen() : base(Resources.MainMenu)
        {
            // Create our menu entries.
            MenuEntry singlePlayerMenuEntry = new MenuEntry(Resources.SinglePlayer);
            // Each entry's text comes from Resources, so the labels shown depend on those strings
            // rather than on this code.
            MenuEntry liveMenuEntry = new MenuEntry(Resources.PlayerMatch);
            MenuEntry systemLinkMenuEntry = new MenuEntry(Resources.SystemLink);
            MenuEntry optionsMenuEntry = new MenuEntry(Resources.Options);
            MenuEntry helpMenuEntry = new MenuEntry(Resources.Help);
            MenuEntry exitMenuEntry = new MenuEntry(Resources.Exit);

            // Hook up menu event handlers.
            singlePlayerMenuEntry.Selected += SinglePlayerMenuEntrySelected;
            // Player Match and System Link have separate handlers but share CreateOrFindSession,
            // differing only in the NetworkSessionType they pass.
            liveMenuEntry.Selected += LiveMenuEntrySelected;
            systemLinkMenuEntry.Selected += SystemLinkMenuEntrySelected;
            optionsMenuEntry.Selected += OptionsMenuEntrySelected;
            helpMenuEntry.Selected += HelpMenuEntrySelected;
            // Exit has no handler of its own and is routed into the base class OnCancel overload
            // that takes sender and event arguments.
            exitMenuEntry.Selected += OnCancel;

            // Add entries to the menu.
            MenuEntries.Add(singlePlayerMenuEntry);
            // The order of these Add calls is the on-screen order, starting at EntriesStartPos.
            MenuEntries.Add(liveMenuEntry);
            MenuEntries.Add(systemLinkMenuEntry);
            MenuEntries.Add(optionsMenuEntry);
            MenuEntries.Add(helpMenuEntry);
            MenuEntries.Add(exitMenuEntry);
        }

        private void SinglePlayerMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            SinglePlayerScreen singlePlayerScreen = new SinglePlayerScreen();
            // The new screen is loaded together with its own background screen, which replaces
            // this menu's stack through LoadingScreen.
            LoadingScreen.Load(ScreenManager, false, e.PlayerIndex, new SinglePlayerBackgroundScreen(), singlePlayerScreen);
        }

        private void LiveMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            CreateOrFindSession(NetworkSessionType.PlayerMatch, e.PlayerIndex);
        }

        private void SystemLinkMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            CreateOrFindSession(NetworkSessionType.SystemLink, e.PlayerIndex);
        }
        
        /// <summary>
        /// Works in two stages. The sign-in screen is loaded first over a multiplayer background.
        /// Only when it raises ProfileSignedIn does the handler load CreateOrFindSessionScreen over
        /// the lobby background.
        /// </summary>
        private void CreateOrFindSession(NetworkSessionType sessionType, PlayerIndex playerIndex)
        {
            var signInScreen = new ProfileSignInScreen(sessionType);
            // The handler is attached before the sign-in screen is loaded, so the event cannot
            // fire before anyone listens. The anonymous method captures sessionType and
            // playerIndex, so the second load uses the player who chose the menu entry.
            signInScreen.ProfileSignedIn += delegate(object sender, EventArgs e)
            {
                GameScreen createOrFindScreen = new CreateOrFindSessionScreen(sessionType);
                LoadingScreen.Load(ScreenManager, false, playerIndex, new LobbyBackgroundScreen(), createOrFindScreen);
            };
            LoadingScreen.Load(ScreenManager, false, playerIndex, new MultiplayerBackgroundScreen(), signInScreen);
        }

        private void OptionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            OptionsScreen optionsScreen = new OptionsScreen();
            // Options and Help each get a different background; Help uses the plain
            // BackgroundScreen.
            LoadingScreen.Load(ScreenManager, false, e.PlayerIndex, new OptionsBackgroundScreen(), optionsScreen);
        }

        private void HelpMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            HelpScreen helpScreen = new HelpScreen();
            LoadingScreen.Load(ScreenManager, false, e.PlayerIndex, new BackgroundScreen(), helpScreen);
        }

        /// <summary>
        /// When the user cancels the main menu, exit the game.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Cancelling ends the game at once, with no confirmation step.
            ScreenManager.Game.Exit();
        }

        private void ConfirmExitMessageBoxAccepted(object sender, PlayerIndexEventArgs e)
        {
            // Ends the game the same way OnCancel does.
            ScreenManager.Game.Exit();
        }


    }
}
