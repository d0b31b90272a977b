/*
 * Drives the game frame by frame through a harness as a player would: it starts the game, presses
 * keys and moves the mouse, then checks the screen stack, the static SoundEngine and Resolution
 * values, and the settings file in isolated storage. The helpers at the top build each test's
 * path: StartAtMainMenu skips the intro, Choose walks the menu from its first entry, and ExitsOn
 * reads the game's exit request. Resolution.InterpolationFactor is static and keeps its value
 * between harnesses, so several tests reset it to zero before a game starts. The settings file
 * holds three floats, in the order sound volume, music volume and viewport factor.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
using static Domino.Tests.GameHarness;

namespace Domino.Tests
{
    /// <summary>
    /// The start of the program and its menus, as a player uses them: intro, first-run viewport
    /// adjustment, main menu, options, help, message boxes and the loading screen.
    /// </summary>
    [Collection("MonoGame")]
    public sealed class StartMenuTests
    {
        // Main menu entries, in their order.
        const int SinglePlayer = 0, PlayerMatch = 1, SystemLink = 2, Options = 3, Help = 4, Exit = 5;

        /// <summary>A later run (settings file with full volumes), skipped past the intro.</summary>
        static GameHarness StartAtMainMenu()
        {
            GameHarness harness = new GameHarness(false);
            harness.WaitFor<IntroScreen>();
            // Escape skips the intro so that the main menu comes up without waiting for the video
            // to end.
            harness.Press(Keys.Escape);
            harness.WaitFor<MainMenuScreen>();
            return harness;
        }

        /// <summary>Moves down to the entry and chooses it with Enter.</summary>
        static void Choose(GameHarness harness, int entry)
        {
            // The menu selection is assumed to start on the first entry. For example,
            // Choose(harness, Options) presses Down three times and then Enter.
            for (int i = 0; i < entry; i++)
                harness.Press(Keys.Down);
            harness.Press(Keys.Enter);
        }

        /// <summary>Centre of a main menu entry: a column from (VirtWidth / 8, 150), 56 apart.</summary>
        static Vector2 MainMenuEntry(int entry)
        {
            // VirtWidth / 8 is integer division before the conversion to float. For example,
            // Options (entry 3) lies at y = 150 + 56 * 3 = 318.
            return new Vector2(Resolution.VirtWidth / 8, 150 + 56 * entry);
        }

        /// <summary>
        /// Hands a key to the input screen and says whether it asked the game to exit. (Under
        /// RunOneFrame, Game.Exit only sets this flag, which the next frame clears.)
        /// </summary>
        static bool ExitsOn(GameHarness harness, Keys key)
        {
            // The key goes straight to HandleInput without a frame being run, so the exit flag can
            // be read before the next frame clears it.
            InputState input = new InputState();
            input.CurrentKeyboardState = new KeyboardState(key);
            harness.InputScreen().HandleInput(input);
            // This reads Game's private flag by reflection. It is true only if Exit was called
            // during HandleInput.
            return (bool)typeof(Game).GetField("_shouldExit", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(harness.Game);
        }

        /// <summary>
        /// Opens the settings file in the application's user store and returns its three floats in
        /// the order they were written.
        /// </summary>
        static float[] ReadSettingsFile()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = new IsolatedStorageFileStream(DominoGame.DominoSettingsFileName, FileMode.Open, store))
            using (var reader = new BinaryReader(stream))
            {
                // Twelve bytes are exactly three 4-byte singles, so the file holds nothing beyond
                // the three settings.
                Assert.Equal(12, stream.Length);
                // Array initializers run left to right, so the reads keep the file's order: sound,
                // music, viewport.
                return new[] { reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() };
            }
        }

        [Fact]
        public void FirstStartAdjustsTheViewportAndDoneSavesSoTheNextStartSkipsIt()
        {
            // The factor is static and is cleared so that only the Left press below can change it.
            Resolution.InterpolationFactor = 0f;
            using (GameHarness harness = new GameHarness(true))
            {
                // A harness built with true starts with no settings file, so the first-run flag is
                // already set before the intro.
                Assert.True(AdjustViewportScreen.GetShowFirstTime());
                harness.WaitFor<IntroScreen>();
                // On a first run, leaving the intro leads to the viewport screen instead of the
                // main menu.
                harness.Press(Keys.Enter);
                harness.WaitFor<AdjustViewportScreen>();
                Assert.IsType<OptionsBackgroundScreen>(harness.ScreenManager.GetScreens()[0]);

                harness.Press(Keys.Left);   // viewport 90 %: at once
                // The factor is 1 minus the viewport fraction, so a 90 % viewport gives 0.1. Four
                // decimals allow for float rounding.
                Assert.Equal(0.1f, Resolution.InterpolationFactor, 4);

                // Done is the second entry (index 1) of the viewport screen.
                Choose(harness, 1);         // Done
                harness.WaitFor<MainMenuScreen>();
                Assert.False(AdjustViewportScreen.GetShowFirstTime());
                // Leaving through Done clears the first-run flag and writes the file, whose third
                // float is the viewport factor.
                Assert.Equal(0.1f, ReadSettingsFile()[2], 4);

                // A back buffer resized to a narrower shape: the drawing scale follows the viewport.
                GraphicsDeviceManager graphics = (GraphicsDeviceManager)Get(harness.Game, "graphics");
                graphics.PreferredBackBufferWidth = 800;
                graphics.PreferredBackBufferHeight = 600;
                // The new back buffer size takes effect only after a frame runs, so the viewport
                // is checked after Step.
                harness.Step();
                Assert.Equal(848, Resolution.Viewport.Width);
                // The matrix's horizontal scale is the viewport width divided by the virtual
                // width.
                Assert.Equal(848f / Resolution.VirtWidth, Resolution.ScaleMatrix.M11, 4);
            }

            // The next start reads the file and, when the intro video ends, shows the main menu.
            Resolution.InterpolationFactor = 0f;
            // A harness built with null reads the file the first block left behind.
            using (GameHarness harness = new GameHarness(null))
            {
                Assert.False(AdjustViewportScreen.GetShowFirstTime());
                // The factor was reset to 0 above, so 0.1 here can only have come from the file.
                Assert.Equal(0.1f, Resolution.InterpolationFactor, 4);
                // No key is pressed here: the main menu appears once the intro ends on its own.
                harness.WaitFor<MainMenuScreen>();
                Assert.Contains(harness.ScreenManager.GetScreens(), s => s is MainBackgroundScreen);
            }
        }

        [Fact]
        public void MainMenuNetworkEntriesOpenTheSessionMenuAndExitClosesTheGame()
        {
            // Single player, Options and Help are opened by the tests below.
            using (GameHarness harness = StartAtMainMenu())
            {
                foreach (int entry in new[] { PlayerMatch, SystemLink })
                {
                    // Each network entry opens the create-or-find screen. ReturnToMainMenu then
                    // brings the main menu back before the next entry is chosen.
                    Choose(harness, entry);
                    harness.WaitFor<CreateOrFindSessionScreen>();
                    harness.ScreenManager.ReturnToMainMenu(null);
                    harness.WaitFor<MainMenuScreen>();
                }
                // Exit is reached with five Downs from the first entry.
                for (int i = 0; i < Exit; i++)
                    harness.Press(Keys.Down);
                Assert.True(ExitsOn(harness, Keys.Enter));
            }
        }

        [Fact]
        public void OptionsChangeAndAreSavedOnLeavingAndLoadedOnTheNextStart()
        {
            Resolution.InterpolationFactor = 0f;
            using (GameHarness harness = StartAtMainMenu())
            {
                Choose(harness, Options);
                harness.WaitFor<OptionsScreen>();
                Assert.IsType<OptionsBackgroundScreen>(harness.ScreenManager.GetScreens()[0]);

                harness.Press(Keys.Left);   // sound effects 90 %, 80 %, 70 %
                harness.Press(Keys.Left);
                harness.Press(Keys.Left);
                harness.Press(Keys.Down);
                harness.Press(Keys.Left);   // music 90 %
                harness.Press(Keys.Down);
                harness.Press(Keys.Left);   // viewport 80 %
                harness.Press(Keys.Left);
                // Three Lefts take sound from 1 to 0.7, and one Left takes music to 0.9.
                Assert.Equal(0.7f, SoundEngine.SoundVolume);
                Assert.Equal(0.9f, SoundEngine.MusicVolume);
                // Two Lefts on the viewport slider take the factor from 0 to 0.2.
                Assert.Equal(0.2f, Resolution.InterpolationFactor, 4);

                // Leaving the options screen is what writes the file checked below.
                harness.Press(Keys.Escape);
                harness.WaitFor<MainMenuScreen>();
                Assert.Equal(new[] { 0.7f, 0.9f, 0.2f }, ReadSettingsFile());
            }

            Resolution.InterpolationFactor = 0f;
            // A fresh start loads all three values from the file written on leaving the options
            // screen.
            using (GameHarness harness = new GameHarness(null))
            {
                Assert.Equal(0.7f, SoundEngine.SoundVolume);
                Assert.Equal(0.9f, SoundEngine.MusicVolume);
                Assert.Equal(0.2f, Resolution.InterpolationFactor, 4);
            }
        }

        /// <summary>Slide index and state of a help topic's slideshow.</summary>
        static Tuple<int, Slideshow.State> Slide(HelpScreen help, int topic)
        {
            // The topic is reached through HelpScreen's private topics array, then the topic's
            // public Slideshow field, then the slideshow's private index and state fields.
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            object topicObject = ((Array)typeof(HelpScreen).GetField("topics", Private).GetValue(help)).GetValue(topic);
            object slideshow = topicObject.GetType().GetField("Slideshow").GetValue(topicObject);
            return Tuple.Create((int)typeof(Slideshow).GetField("crtSlideIdx", Private).GetValue(slideshow),
                                (Slideshow.State)typeof(Slideshow).GetField("state", Private).GetValue(slideshow));
        }

        /// <summary>Steps (up to two seconds) until the topic shows the slide.</summary>
        static void WaitForSlide(GameHarness harness, HelpScreen help, int topic, int slide)
        {
            // At most 120 frames are stepped; the loop stops as soon as the slide matches. The
            // assert fails if the slide is never reached.
            for (int i = 0; i < 120 && Slide(help, topic).Item1 != slide; i++)
                harness.Step();
            Assert.Equal(slide, Slide(help, topic).Item1);
        }

        [Fact]
        public void HelpTopicsShowTheirSlidesAndBackReturnsToTheMainMenu()
        {
            using (GameHarness harness = StartAtMainMenu())
            {
                Choose(harness, Help);
                HelpScreen help = harness.WaitFor<HelpScreen>();
                // Help sits on a plain BackgroundScreen, whereas the options screens use
                // OptionsBackgroundScreen.
                Assert.IsType<BackgroundScreen>(harness.ScreenManager.GetScreens()[0]);

                // Each topic, once chosen, goes to its next slide on D and stops there.
                for (int topic = 0; topic < 4; topic++)
                {
                    // Topic 0 is selected on entry, and each later topic is one Down further on.
                    if (topic > 0)
                        harness.Press(Keys.Down);
                    harness.Press(Keys.D);
                    WaitForSlide(harness, help, topic, 1);
                    // A slide changed by D leaves the slideshow stopped, so it does not move on by
                    // itself.
                    Assert.Equal(Slideshow.State.Stopped, Slide(help, topic).Item2);
                }

                // Topic 3 is still selected, so A takes it back from slide 1 to slide 0.
                harness.Press(Keys.A);       // previous
                WaitForSlide(harness, help, 3, 0);
                harness.Press(Keys.Y);       // auto: it moves on by itself
                Assert.Equal(Slideshow.State.Auto, Slide(help, 3).Item2);
                WaitForSlide(harness, help, 3, 1);
                // A second Y toggles auto off again.
                harness.Press(Keys.Y);
                Assert.Equal(Slideshow.State.Stopped, Slide(help, 3).Item2);

                // Back is the entry right after the four topics.
                harness.Press(Keys.Down);    // Back
                harness.Press(Keys.Enter);
                harness.WaitFor<MainMenuScreen>();
            }
        }

        /// <summary>Shows a message box over the main menu, answers it, and says how it was answered.</summary>
        static string Answer(GameHarness harness, Action answer)
        {
            // The result stays "none" if the box closes with neither event raised.
            string result = "none";
            MessageBoxScreen box = new MessageBoxScreen("Sure?");
            box.Accepted += (sender, e) => result = "accepted";
            box.Cancelled += (sender, e) => result = "cancelled";
            harness.ScreenManager.AddScreen(box, null);
            harness.WaitFor<MessageBoxScreen>();
            answer();
            // The result is read only after the box has left the stack, that is, once its answer
            // has been handled.
            StepUntilGone(harness, box);
            return result;
        }

        static void StepUntilGone(GameHarness harness, GameScreen screen)
        {
            // At most 60 frames are stepped; the assert fails if the screen is still on the stack
            // after that.
            for (int i = 0; i < 60 && harness.ScreenManager.GetScreens().Contains(screen); i++)
                harness.Step();
            Assert.DoesNotContain(screen, harness.ScreenManager.GetScreens());
        }

        [Fact]
        public void MessageBoxAcceptsOrCancelsAndTheBusyScreenGoesWhenTheOperationEnds()
        {
            using (GameHarness harness = StartAtMainMenu())
            {
                Assert.Equal("accepted", Answer(harness, () => harness.Press(Keys.Enter)));
                // A left click at this point answers the box the same way Enter does.
                Assert.Equal("accepted", Answer(harness, () => MouseAt(harness, new Vector2(512, 288), true)));
                Assert.Equal("cancelled", Answer(harness, () => harness.Press(Keys.Escape)));

                // The busy screen watches a task that the test completes by hand, so its lifetime
                // is under the test's control.
                TaskCompletionSource<bool> operation = new TaskCompletionSource<bool>();
                NetworkBusyScreen busy = new NetworkBusyScreen(operation.Task);
                int completed = 0;
                busy.OperationCompleted += (sender, e) => completed++;
                harness.ScreenManager.AddScreen(busy, null);
                harness.Step(20);
                Assert.Contains(busy, harness.ScreenManager.GetScreens());
                // After 20 frames with the task unfinished, the screen is still up and the event
                // has not fired.
                Assert.Equal(0, completed);
                operation.SetResult(true);
                StepUntilGone(harness, busy);
                // Completing the task raises OperationCompleted exactly once, and the screen is
                // removed.
                Assert.Equal(1, completed);
            }
        }

        [Fact]
        public void SettingsFileRoundTripAndTheFirstRunFlag()
        {
            using (GameHarness harness = new GameHarness(true))
            {
                // No file: LoadSettings says first run and leaves the settings alone.
                SoundEngine.SoundVolume = 0.4f;
                // A harness built with true has no settings file, so LoadSettings returns true and
                // keeps the 0.4 volume set just above.
                Assert.True(harness.Game.LoadSettings(DominoGame.DominoSettingsFileName));
                Assert.Equal(0.4f, SoundEngine.SoundVolume);

                SoundEngine.MusicVolume = 0.6f;
                Resolution.InterpolationFactor = 0.3f;
                harness.Game.SaveSettings(DominoGame.DominoSettingsFileName);
                // All three values are set to 1, so the load below must restore each of them from
                // the file.
                SoundEngine.SoundVolume = SoundEngine.MusicVolume = Resolution.InterpolationFactor = 1f;

                // Now the file exists, so LoadSettings returns false and restores the saved
                // values.
                Assert.False(harness.Game.LoadSettings(DominoGame.DominoSettingsFileName));
                Assert.Equal(new[] { 0.4f, 0.6f, 0.3f },
                    new[] { SoundEngine.SoundVolume, SoundEngine.MusicVolume, Resolution.InterpolationFactor });
            }
        }

        [Fact]
        public void MenuSelectionWrapsFollowsTheMouseAndCancelGoesBack()
        {
            using (GameHarness harness = StartAtMainMenu())
            {
                // Up from the first entry wraps to Exit, Down from Exit back to the first.
                harness.Press(Keys.Up);
                // After the wrap, Enter opens single player, which shows that the selection is
                // back on the first entry.
                harness.Press(Keys.Down);
                harness.Press(Keys.Enter);
                harness.WaitFor<SinglePlayerScreen>();
                harness.Press(Keys.Escape);
                harness.WaitFor<MainMenuScreen>();

                // Moving over an entry selects it; a click chooses it.
                MouseAt(harness, MainMenuEntry(Help), false);
                harness.Press(Keys.Enter);
                harness.WaitFor<HelpScreen>();
                harness.Press(Keys.Escape);
                harness.WaitFor<MainMenuScreen>();
                // A click both selects and chooses, with no key pressed.
                MouseAt(harness, MainMenuEntry(Options), true);
                harness.WaitFor<OptionsScreen>();
                harness.Press(Keys.Escape);
                harness.WaitFor<MainMenuScreen>();

                // Escape on the main menu closes the game.
                Assert.True(ExitsOn(harness, Keys.Escape));
            }
        }

        [Fact]
        public void SlidersStopAtZeroAndOne()
        {
            Resolution.InterpolationFactor = 0f;
            using (GameHarness harness = StartAtMainMenu())
            {
                Choose(harness, Options);
                harness.WaitFor<OptionsScreen>();
                // Sound starts at 1, and Right keeps it there.
                harness.Press(Keys.Right);                  // sound effects already 100 %
                Assert.Equal(1f, SoundEngine.SoundVolume);
                // Ten Lefts reach 0, and the eleventh checks that the slider does not go below
                // zero.
                for (int i = 0; i < 11; i++)
                    harness.Press(Keys.Left);
                Assert.Equal(0f, SoundEngine.SoundVolume);

                // Two Downs move from sound effects to the viewport slider.
                harness.Press(Keys.Down);
                harness.Press(Keys.Down);
                // A 100 % viewport is a factor of 0, so Right leaves the factor unchanged.
                harness.Press(Keys.Right);                  // viewport already 100 %
                Assert.Equal(0f, Resolution.InterpolationFactor);
                // Eleven Lefts raise the factor to 1, and the last press checks that it stays
                // there.
                for (int i = 0; i < 11; i++)
                    harness.Press(Keys.Left);
                Assert.Equal(1f, Resolution.InterpolationFactor);
            }
        }

        [Fact]
        public void LoadingScreenReplacesTheWholeStack()
        {
            using (GameHarness harness = StartAtMainMenu())
            {
                // The message box makes the old stack hold more than the main menu screens.
                harness.ScreenManager.AddScreen(new MessageBoxScreen("Sure?"), null);
                harness.Step();
                GameScreen[] before = harness.ScreenManager.GetScreens();
                LoadingScreen.Load(harness.ScreenManager, true, PlayerIndex.Two,
                    new OptionsBackgroundScreen(), new OptionsScreen());

                // The old screens go, the loading screen stands alone for a while, then the new ones come.
                bool alone = false;
                // Steps until the options screen is on top, for at most 120 frames.
                for (int i = 0; i < 120 && !(harness.InputScreen() is OptionsScreen); i++)
                {
                    harness.Step();
                    GameScreen[] screens = harness.ScreenManager.GetScreens();
                    // alone stays true once any frame has shown the loading screen as the only
                    // screen.
                    alone |= screens.Length == 1 && screens[0] is LoadingScreen;
                }
                Assert.True(alone);
                GameScreen[] after = harness.ScreenManager.GetScreens();
                // No screen from before the load is left on the stack.
                Assert.Empty(after.Intersect(before));
                Assert.Equal(new[] { typeof(OptionsBackgroundScreen), typeof(OptionsScreen) }, after.Select(s => s.GetType()));
                // Each new screen takes the controlling player passed to Load.
                Assert.All(after, s => Assert.Equal(PlayerIndex.Two, s.ControllingPlayer));
            }
        }
    }
}
