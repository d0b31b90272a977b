using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Domino.Tests
{
	/// <summary>
	/// Runs the real DominoGame frame by frame (under Xvfb in CI) and hands keys to the screen that
	/// has the input, as ScreenManager does.
	/// </summary>
	internal sealed class GameHarness : IDisposable
	{
		public readonly DominoGame Game;
		public readonly ScreenManager ScreenManager;

		/// <summary>
		/// firstRun: start with no settings file (the viewport adjustment comes first); otherwise
		/// a settings file with full volumes and no viewport shrink. Null keeps the settings file
		/// as the last run left it (a restart).
		/// </summary>
		public GameHarness(bool? firstRun)
		{
			if (firstRun.HasValue)
			{
				using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
				{
					if (store.FileExists(DominoGame.DominoSettingsFileName))
						store.DeleteFile(DominoGame.DominoSettingsFileName);
					if (!firstRun.Value)
						WriteSettings(store, 1f, 1f, 0f);
				}
			}
			Game = new DominoGame();
			Game.RunOneFrame();
			ScreenManager = Game.Components.OfType<ScreenManager>().First();
		}

		public static void WriteSettings(IsolatedStorageFile store, float sound, float music, float viewport)
		{
			using (var stream = new IsolatedStorageFileStream(DominoGame.DominoSettingsFileName, FileMode.Create, store))
			using (var writer = new BinaryWriter(stream))
			{
				writer.Write(sound);
				writer.Write(music);
				writer.Write(viewport);
			}
		}

		public void Step(int frames = 1)
		{
			for (int i = 0; i < frames; i++)
				Game.RunOneFrame();
		}

		static readonly MethodInfo DoUpdate = typeof(Microsoft.Xna.Framework.Game).GetMethod("DoUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
		static readonly MethodInfo DoDraw = typeof(Microsoft.Xna.Framework.Game).GetMethod("DoDraw", BindingFlags.NonPublic | BindingFlags.Instance);
		TimeSpan fastClock;

		/// <summary>
		/// Runs frames updates whose game clock moves frameSeconds each without waiting for the wall
		/// clock as RunOneFrame does (each gives it only a millisecond, so that background threads such
		/// as the network stand-in's keep up), then draws once, as MonoGame does for a game running
		/// behind: for long timed sequences such as a network deal.
		/// </summary>
		public void StepFast(int frames, double frameSeconds = 1 / 60.0)
		{
			TimeSpan elapsed = TimeSpan.FromSeconds(frameSeconds);
			GameTime gameTime = null;
			for (int i = 0; i < frames; i++)
			{
				fastClock += elapsed;
				gameTime = new GameTime(fastClock, elapsed);
				DoUpdate.Invoke(Game, new object[] { gameTime });
				Thread.Sleep(1);
			}
			DoDraw.Invoke(Game, new object[] { gameTime });
			Game.ResetElapsedTime();
		}

		/// <summary>Steps until a screen of type T is on top of the stack and active.</summary>
		public T WaitFor<T>(int maxFrames = 600) where T : GameScreen
		{
			for (int i = 0; i < maxFrames; i++)
			{
				T screen = InputScreen() as T;
				if (screen != null && screen.ScreenState == ScreenState.Active)
					return screen;
				Step();
			}
			throw new TimeoutException("No active " + typeof(T).Name + "; screens: " +
				string.Join(", ", ScreenManager.GetScreens().Select(s => s.GetType().Name)));
		}

		/// <summary>The topmost screen that is transitioning on or active: the one that takes input.</summary>
		public GameScreen InputScreen()
		{
			return ScreenManager.GetScreens().LastOrDefault(s =>
				s.ScreenState == ScreenState.TransitionOn || s.ScreenState == ScreenState.Active);
		}

		/// <summary>Newly presses the keys for the input screen, then runs a frame.</summary>
		public void Press(params Keys[] keys)
		{
			InputState input = new InputState();
			input.CurrentKeyboardState = new KeyboardState(keys);
			InputScreen().HandleInput(input);
			Step();
		}

		/// <summary>Hands the input screen a mouse at a point of the virtual screen, then runs a frame.</summary>
		public static void MouseAt(GameHarness harness, Vector2 point, bool click)
		{
			Microsoft.Xna.Framework.Graphics.Viewport viewport = Resolution.Viewport;
			InputState input = new InputState();
			input.CurrentMouseState = new MouseState(
				viewport.X + (int)(point.X * viewport.Width / Resolution.VirtWidth),
				viewport.Y + (int)(point.Y * viewport.Height / Resolution.VirtHeight), 0,
				click ? ButtonState.Pressed : ButtonState.Released,
				ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
			harness.InputScreen().HandleInput(input);
			harness.Step();
		}

		/// <summary>Moves the menu selection to the entry with this text and selects it.</summary>
		public static void Choose(GameHarness harness, string entryText)
		{
			MenuScreen menu = (MenuScreen)harness.InputScreen();
			List<MenuEntry> entries = Entries(menu);
			int index = entries.FindIndex(entry => entry.Text == entryText);
			Assert.True(index >= 0, entryText + " is not in " + string.Join(" | ", entries.Select(entry => entry.Text)));
			int selected = (int)Get(menu, "selectedEntry");
			for (int i = 0; i < (index - selected + entries.Count) % entries.Count; i++)
				harness.Press(Keys.Down);
			harness.Press(Keys.Enter);
		}

		/// <summary>A non-public field, where the game offers no other way to see it.</summary>
		public static object Get(object target, string field)
		{
			for (Type type = target.GetType(); type != null; type = type.BaseType)
			{
				FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (info != null)
					return info.GetValue(target);
			}
			throw new MissingFieldException(target.GetType().Name, field);
		}

		public static List<MenuEntry> Entries(MenuScreen menu)
		{
			return ((IEnumerable)Get(menu, "menuEntries")).Cast<MenuEntry>().ToList();
		}

		public static string Message(MessageBoxScreen box)
		{
			return (string)Get(box, "message");
		}

		public static List<Player> Players(object playField)
		{
			return ((IEnumerable)Get(playField, "players")).Cast<Player>().ToList();
		}

		public void Dispose()
		{
			Game.Dispose();
		}
	}
}
