/*
 * Builds the pause menu from the handlers the caller passes in. The first entry always resumes by
 * calling OnCancel. When index 1 is null, the menu may add a restart entry (if index 2 exists) and
 * then a quit entry bound to index 0. Otherwise it may add voice settings (if index 2 exists), a
 * return-to-lobby entry (if index 0 is non-null), and finally a leave-session entry bound to index
 * 1. Callers must pass at least two elements, because index 1 is read unconditionally.
 */
using System;
using Microsoft.Xna.Framework;

namespace Domino
{
    class PauseMenuScreen : MenuScreen
    {
        #region Initialization

        /// <summary>
        /// Constructor.
        /// </summary>
        public PauseMenuScreen(params EventHandler<PlayerIndexEventArgs>[] eventHandlers) : 
            base(Resources.Paused)
        {
            // Resume gaming menu entry.
            MenuEntry entry = new MenuEntry(Resources.ResumeGame);
            entry.Selected += OnCancel;
            MenuEntries.Add(entry);
            // Whether slot 1 is null picks the menu variant, so callers without a leave-session
            // handler still need to pass null explicitly in that position.
            if (eventHandlers[1] == null)
            {
                // Restart game menu entry.
                if (eventHandlers.Length > 2)
                {
                    entry = new MenuEntry(Resources.RestartGame);
                    entry.Selected += eventHandlers[2];
                    MenuEntries.Add(entry);
                }
                // Quit gaming menu entry.
                entry = new MenuEntry(Resources.QuitGame);
                entry.Selected += eventHandlers[0];
                MenuEntries.Add(entry);
            }
            else
            {
                // Voice setting menu entry.
                if (eventHandlers.Length > 2)
                {
                    entry = new MenuEntry(Resources.VoiceSettings);
                    entry.Selected += eventHandlers[2];
                    MenuEntries.Add(entry);
                }
                // Return to lobby menu entry.
                if (eventHandlers[0] != null)
                {
                    entry = new MenuEntry(Resources.ReturnToLobby);
                    entry.Selected += eventHandlers[0];
                    MenuEntries.Add(entry);
                }
            
                // Leave session menu entry.
                entry = new MenuEntry(Resources.LeaveSession);
                entry.Selected += eventHandlers[1];
                MenuEntries.Add(entry);
            }
        }

        #endregion
    }
}
