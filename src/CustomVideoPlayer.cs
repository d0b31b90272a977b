/*
 * Plays one video loaded from content as a small state machine: the constructor leaves it
 * Disposed, LoadContent moves it to Loaded, and each Update call advances it. From Loaded, Update
 * starts the video and then either pauses it at once (Prepared) or lets it run (Playing),
 * depending on whether Play has been requested; a later Play resumes a Prepared video. Stop and
 * PrepareForNextTime put the state back to Loaded, so the next Update starts the video again.
 * Callers read the current frame through FrameTex, which falls back to a blank texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Media;


namespace Domino
{
	/// <summary>
	/// Wrapper Video class around the XNA one to avoid crash clashes with sound
	/// </summary>
	sealed class CustomVideoPlayer
	{
		public static readonly string VideoFileNameIntro = "MainComp";
		public static readonly string VideoFileNameMainBackground = "Main";
		public static readonly string VideoFileNameGameplayBack = "MainComp1";
		public static readonly string VideoFileNameScore = "Placeholder";
		public static readonly string VideoFileNameScoreBig = "Placeholder";
		public static readonly string VideoFileNameScoreBiggest = "Placeholder";
		public static readonly string VideoFileNameWonRound1 = "Placeholder";
		public static readonly string VideoFileNameWonRound2 = "Placeholder";
		public static readonly string VideoFileNameWonRound3 = "Placeholder";
		public static readonly string VideoFileNameWonGame = "Placeholder";
		string videoFileName;
		Video video;
		VideoPlayer player;

		/// <summary>
		/// Disposed means no player exists or it was released, and Update does nothing in that
		/// state.
		/// </summary>
		enum State { Disposed, Loaded, Prepared, Playing }
		State state;

		/// <summary>
		/// A pending request, consumed by Update once the video actually starts or resumes.
		/// </summary>
		enum Command { None, ToPlay }
		Command command;

		bool looped;

		Texture2D blank;

		public Texture2D FrameTex
		{
			get
			{
				// Prepared counts as not playing, so a paused first frame is never shown.
				if (state != State.Playing)
					return blank;
				Texture2D f = player.GetTexture();
				return f != null ? f : blank;
			}
		}

		public bool Looped { get { return looped; } set { looped = value; } }

		/// <summary>
		/// Only a non-looped video reaches Stopped on its own, so this turns true once such a video
		/// has played to its end.
		/// </summary>
		public bool Finished { get { return state == State.Playing && player.State == MediaState.Stopped; } }

		public CustomVideoPlayer(string videoFileName, bool startImmediate)
		{
			this.videoFileName = videoFileName;

			state = State.Disposed;
			// Starting immediately also forces looping; otherwise Looped must be set before the
			// first Update to take effect.
			if (startImmediate)
			{
				command = Command.ToPlay;
				looped = true;
			}
			else
			{
				command = Command.None;
				looped = false;
			}
		}


		public void Play()
		{
			command = Command.ToPlay;
		}


		/// <summary>
		/// Does nothing before LoadContent or after UnloadContent, because player is null then.
		/// </summary>
		public void Stop()
		{
			if (player != null)
			{
				player.Stop();
				command = Command.None;
				state = State.Loaded;
			}
		}


		/// <summary>
		/// Unlike Stop, this leaves the player and the pending command untouched; the next Update
		/// still restarts the video.
		/// </summary>
		public void PrepareForNextTime()
		{
			if (player != null)
			{
				state = State.Loaded;
			}
		}


		public void LoadContent(ContentManager content)
		{
			// Initialize textures

			blank = content.Load<Texture2D>(@"Textures\Blank");

			// Load the video, then make a video player for it

			video = content.Load<Video>(videoFileName);
			player = new VideoPlayer();
			state = State.Loaded;
		}


		public void UnloadContent()
		{
			if (player != null)
			{
				// Setting Disposed first keeps Update from touching the player after this point.
				state = State.Disposed;

				player.Pause();
				player.Stop();
				player.Dispose();
				player = null;
			}
		}


		public void Update()
		{
			if (state == State.Loaded)
			{
				// Looping and volume are applied each time the video is restarted, so changes made
				// while it plays wait until then.
				player.IsLooped = looped;

				player.Play(video);

				player.Volume = SoundEngine.MusicVolume;

				if (command == Command.None)
				{
					player.Pause();

					state = State.Prepared;
				}
				else if (command == Command.ToPlay)
				{
					state = State.Playing;

					command = Command.None;
				}
			}
			else if (state == State.Prepared)
			{
				if (command == Command.ToPlay)
				{
					player.Resume();

					state = State.Playing;

					command = Command.None;
				}
			}
		}
	}
}
