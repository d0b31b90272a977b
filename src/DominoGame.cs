/*
 * Runs the game. Initialize sets up the resolution and the screen and message components, shows
 * the intro screen first, and loads saved settings. Each frame SoundEngine is advanced before the
 * components update, and Resolution prepares drawing before they draw. Settings are three floats
 * written and read in one fixed order in per-user isolated storage: sound volume, music volume and
 * interpolation factor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework.Net;
using System.IO;


namespace Domino
{
	public sealed class DominoGame : Game
	{
		public const float VersionNumber = 56f;
		GraphicsDeviceManager graphics;
		ScreenManager screenManager;

		public static readonly string DominoSettingsFileName = "DominoSettings.stg";
		PacketWriter packetWriter;
		PacketReader packetReader;

		public PacketWriter PacketWriter { get { return packetWriter; } }
		public PacketReader PacketReader { get { return packetReader; } }

		public DominoGame()
		{
			graphics = new GraphicsDeviceManager(this);
			Content.RootDirectory = "Content";
		}


		protected override void Initialize()
		{
			Resolution.Initialize(graphics, 1024, 576, 1280, 720, false);

			IsMouseVisible = true;

			screenManager = new ScreenManager(this);
			Components.Add(screenManager);
			Components.Add(new MessageDisplayComponent(this));
			Components.Add(new GamerServicesComponent(this));

			// Activate the first screen.
			screenManager.AddScreen(new IntroScreen(), null);

			// An accepted invite is passed to NetworkSessionComponent together with the screen
			// manager, so the game can switch screens to join the session.
			NetworkSession.InviteAccepted += (sender, e) =>
				NetworkSessionComponent.InviteAccepted(screenManager, e);

			packetWriter = new PacketWriter();
			packetReader = new PacketReader();

			SoundEngine.Initialize();

			// LoadSettings returns true only when no settings file exists, which turns on the
			// first-time viewport adjustment screen; it runs after SoundEngine.Initialize, so any
			// volumes read are set afterwards.
			AdjustViewportScreen.SetShowFirstTime(LoadSettings(DominoSettingsFileName));

			base.Initialize();
		}


		protected override void LoadContent()
		{
			AssetsLibrary.LoadContent(screenManager);
		}

		protected override void UnloadContent()
		{
			AssetsLibrary.UnloadContent();
		}

		protected override void Update(GameTime gameTime)
		{
			// Elapsed time in seconds; at 60 frames per second this is about 0.0167.
			float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

			SoundEngine.Update(dt);
			base.Update(gameTime);
		}


		protected override void Draw(GameTime gameTime)
		{
			Resolution.PrepareDraw();
			base.Draw(gameTime);
		}


		/// <summary>
		/// Load setting
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public bool LoadSettings(string fileName)
		{
			// Stays false when the file exists and is read.
			bool retVal = false;

			using (IsolatedStorageFile store = GetStore())
			{
				if (store.FileExists(fileName))
				{
					// The settings file must be there, let's read it
					using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(fileName, FileMode.Open, FileAccess.Read, store))
					{
						using (BinaryReader br = new BinaryReader(isfs))
						{
							// The read order must match SaveSettings exactly, since the file holds
							// bare floats with no names or header.
							SoundEngine.SoundVolume = br.ReadSingle();
							SoundEngine.MusicVolume = br.ReadSingle();
							Resolution.InterpolationFactor = br.ReadSingle();
						}
					}
				}
				else
				{
					retVal = true;
				}

			}

			return retVal;
		}


		/// <summary>
		/// Save setting
		/// </summary>
		/// <param name="fileName"></param>
		public void SaveSettings(string fileName)
		{
			using (IsolatedStorageFile store = GetStore())
			{
				// Create the file.
				using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(fileName, FileMode.Create, FileAccess.Write, store))
				{
					using (BinaryWriter bw = new BinaryWriter(isfs))
					{
						// Same order that LoadSettings reads back.
						bw.Write(SoundEngine.SoundVolume);
						bw.Write(SoundEngine.MusicVolume);
						bw.Write(Resolution.InterpolationFactor);
					}
				}
			}
		}


		/// <summary>
		/// Get standard store
		/// </summary>
		/// <returns></returns>
		private IsolatedStorageFile GetStore()
		{
			return IsolatedStorageFile.GetUserStoreForApplication();
		}
	}
}
