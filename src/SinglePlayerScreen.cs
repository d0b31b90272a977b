/*
 * Shows a single-player menu whose first three entries each start a game against one, two or three
 * computer opponents, and whose last entry leaves for the main menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Domino
{
    sealed class SinglePlayerScreen : MenuScreen
    {
        public SinglePlayerScreen() : base(Resources.SinglePlayer)
        {
            MenuEntry singlePlayerMenuEntry1 = new MenuEntry(Resources.OneOpponent);
            MenuEntry singlePlayerMenuEntry2 = new MenuEntry(Resources.TwoOpponents);
            MenuEntry singlePlayerMenuEntry3 = new MenuEntry(Resources.ThreeOpponents);
            MenuEntry back = new MenuEntry(Resources.Back);
            
            singlePlayerMenuEntry1.Selected += new EventHandler<PlayerIndexEventArgs>(OneOpponentMenuEntrySelected);
            singlePlayerMenuEntry2.Selected += new EventHandler<PlayerIndexEventArgs>(TwoOpponentsMenuEntrySelected);
            singlePlayerMenuEntry3.Selected += new EventHandler<PlayerIndexEventArgs>(ThreeOpponentsMenuEntrySelected);
            // The Back entry is wired to the same handler as cancel input, so both end up in the
            // same place.
            back.Selected += OnCancel;
            
            MenuEntries.Add(singlePlayerMenuEntry1);
            MenuEntries.Add(singlePlayerMenuEntry2);
            MenuEntries.Add(singlePlayerMenuEntry3);
            MenuEntries.Add(back);
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Cancelling, whether by input or by the Back entry, goes to the main menu through
            // ScreenManager.
            ScreenManager.ReturnToMainMenu(null);
        }
        
        void OneOpponentMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            StartSinglePlayerGame(1,e.PlayerIndex);
        }

        void TwoOpponentsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            StartSinglePlayerGame(2, e.PlayerIndex);
        }

        void ThreeOpponentsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            StartSinglePlayerGame(3, e.PlayerIndex);
        }

       
        void StartSinglePlayerGame(int numOpponents,PlayerIndex? playerIndex)
        {            
            // Every opponent entry ends here: the chosen count builds a new GameplayScreen, which
            // LoadingScreen.Load shows, passing along the player index from the entry's Selected
            // event.
            LoadingScreen.Load(ScreenManager, true, playerIndex, new GameplayScreen(numOpponents));
        }
    }
}
