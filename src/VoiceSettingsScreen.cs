/*
 * Builds a menu with one entry for each remote gamer in the network session, followed by a resume
 * entry. The screen keeps two delegates. One reports two mute flags for a gamer id, and the other
 * sets the local flag. On each update, an entry asks the query delegate for the flags and rewrites
 * its label. Selecting an entry runs OnMute, which inverts the local flag and passes it to the set
 * delegate. Each entry draws a button sprite with the gamertag above the action label.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// Menu listing the remote gamers of the session,
    /// letting the player mute or unmute each of them.
    /// </summary>
    sealed class VoiceSettingsScreen : MenuScreen
    {
        #region Screen state

        /// <summary>
        /// Returns two flags through out parameters, which the labels show as "by Him" and "by Me".
        /// Both the entries' Update and OnMute call it.
        /// </summary>
        private PlayField.GetMutedGamerDelegate getMutedGamer;
        private PlayField.MuteGamerDelegate muteGamer;

        public VoiceSettingsScreen(NetworkSession networkSession,
                                   PlayField.GetMutedGamerDelegate getMutedGamer,
                                   PlayField.MuteGamerDelegate muteGamer)
            : base(Resources.VoiceSettings)
        {
            this.getMutedGamer = getMutedGamer;
            this.muteGamer = muteGamer;
            // Local gamers are skipped. The resume entry is added after the loop, so it is always
            // last, and with no remote gamers it is the only entry.
            foreach (NetworkGamer gamer in networkSession.AllGamers)
            {
                if (gamer.IsLocal)
                {
                    continue;
                }
                MutedMenuEntry entry = new MutedMenuEntry(gamer.Id, gamer.Gamertag);
                entry.Selected += OnMute;
                MenuEntries.Add(entry);
            }
            MenuEntry returnMenuEntry = new MenuEntry(Resources.ResumeGame);
            returnMenuEntry.Selected += OnCancel;
            MenuEntries.Add(returnMenuEntry);
        }

        sealed class MutedMenuEntry : MenuEntry
        {
            private const float VerticalScaleFactor = 1.4f;

            /// <summary>
            /// Public so that OnMute can read it from the event sender.
            /// </summary>
            public byte GamerId;
            string gamertag;

            /// <summary>
            /// The base text starts empty and Update fills it in from the current mute flags.
            /// </summary>
            public MutedMenuEntry(byte gamerId, string gamertag)
                : base(string.Empty)
            {
                this.GamerId = gamerId;
                this.gamertag = gamertag;
            }

            public override void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
            {
                base.Update(screen, isSelected, gameTime);
                // As a nested class, the entry can reach the screen's private query delegate
                // through this reference.
                VoiceSettingsScreen voiceSettingsScreen = screen as VoiceSettingsScreen;

                bool mutedByHim; bool mutedByMe;
                voiceSettingsScreen.getMutedGamer(GamerId, out mutedByHim, out mutedByMe);

                // The label chooses among four forms. With both flags set it reads "Unmute (Muted
                // by Me and Him)", and with neither set it reads "Mute".
                if (mutedByMe)
                {
                    const string mutedLocally = "Muted by Me";
                    text = mutedByHim ? string.Format("Unmute ({0} and Him)", mutedLocally) :
                                        string.Format("Unmute ({0})", mutedLocally);
                }
                else
                {
                    text = mutedByHim ? "Mute (Muted by Him)" :
                                        "Mute";
                }
            }

            public override void
            Draw(MenuScreen screen, bool isSelected, GameTime gameTime)
            {
                Color color = isSelected? GameScreen.SelectedEntryColor : GameScreen.EntryColor;
                Rectangle source = isSelected? MenuEntry.SelBttnRct : MenuEntry.BttnRct;
                color *= screen.TransitionAlpha;

                double time = gameTime.TotalGameTime.TotalSeconds;

                // pulsate runs from 0 to 2, so when selectionFade is 1 the scale swings between 1
                // and 1.1.
                float pulsate = (float)Math.Sin(time * 6) + 1;
                float scale = 1 + pulsate * 0.05f * selectionFade;

                ScreenManager screenManager = screen.ScreenManager;
                SpriteBatch spriteBatch = screenManager.SpriteBatch;
                SpriteFont font = screenManager.MenuFont;

                // The button texture is drawn about origin (123, 28) and stretched vertically 1.4
                // times its horizontal scale.
                spriteBatch.Draw(AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons),
                                 position, source, Color.White * screen.TransitionAlpha,
                                 0, new Vector2(123f, 28f), new Vector2(scale, scale * VerticalScaleFactor),
                                 SpriteEffects.None, 0);

                Vector2 origin = font.MeasureString(gamertag);
                // Text wider than 220 pixels is shrunk to fit; a 440-pixel string gets a fitScale
                // of 0.5.
                float fitScale = origin.X <= 220 ? 1 : 220 / origin.X;
                // An origin at 5/6 of the text height puts the gamertag mostly above position,
                // while the label's origin at 1/6 of its height puts it mostly below.
                origin = new Vector2(origin.X / 2, 5 * origin.Y / 6);

                spriteBatch.DrawString(font, gamertag, position, color,
                                       0, origin, scale * fitScale,
                                       SpriteEffects.None, 0);
                origin = font.MeasureString(text);
                fitScale = origin.X <= 220 ? 1 : 220 / origin.X;
                origin = new Vector2(origin.X / 2, origin.Y / 6);

                spriteBatch.DrawString(font, text, position, color,
                                       0, origin, scale * fitScale,
                                       SpriteEffects.None, 0);
            }

            /// <summary>
            /// This fixed height of 72 holds the two lines of text.
            /// </summary>
            public override int GetHeight(MenuScreen screen) { return 72; }
        }
        #endregion

        #region Handle Input

        /// <summary>
        /// Event handler for when a gamer's mute entry is selected.
        /// </summary>
        void OnMute(object sender, PlayerIndexEventArgs e)
        {
            MutedMenuEntry mne = sender as MutedMenuEntry;

            bool mutedByHim; bool mutedByMe;
            getMutedGamer(mne.GamerId, out mutedByHim, out mutedByMe);

            // The flags are read fresh and only the local flag is inverted and sent, so each
            // selection toggles muting.
            mutedByMe = !mutedByMe;
            muteGamer(mne.GamerId, mutedByMe);
        }
        #endregion
    }
}
