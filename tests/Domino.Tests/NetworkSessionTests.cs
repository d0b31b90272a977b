using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;
using static Domino.Tests.GameHarness;

namespace Domino.Tests
{
	/// <summary>
	/// System Link and Player Match sessions through the game's own screens, lobby and PlayField. The
	/// harness's game is one machine; the other machine of a session is an OtherMachine: a second
	/// NetworkSession in this process and, where its screens are wanted, a ScreenManager of its own in
	/// the same game loop.
	/// </summary>
	[Collection("MonoGame")]
	public class NetworkSessionTests
	{
		public NetworkSessionTests()
		{
			// Ports of their own, clear of a game running on this machine (31400 on) and of the
			// tests of another process (a range of 16 by process id, below the ephemeral ports).
			Environment.SetEnvironmentVariable("DOMINO_NET_PORT", (31800 + Environment.ProcessId % 60 * 16).ToString());
		}

		static string LocalGamertag
		{
			get { return Gamer.SignedInGamers[PlayerIndex.One].Gamertag; }
		}

		[Fact]
		public void SystemLinkCreateJoinAndBothReadyStartTheGameOnBothMachines()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				NetworkSession session = CreateSession(harness, Resources.SystemLink, Resources.ScoreOnBoard15);
				Assert.True(session.IsHost);
				Assert.Equal(NetworkSessionType.SystemLink, session.SessionType);
				Assert.Equal((int)SessionGameMode.Regular, session.SessionProperties[(int)SessionProp.GameMode]);
				Assert.Equal(Player.DefaultOnBoardScore15, session.SessionProperties[(int)SessionProp.OptionScoreOnBoard]);

				OtherMachine bob = OtherMachine.Join(harness, "Bob");
				LobbyScreen bobLobby = bob.ShowLobby();
				Assert.Contains(string.Format(Resources.MessageGamerJoined, "Bob"), Messages(harness));
				string[] gamertags = { LocalGamertag, "Bob" };
				Assert.Equal(gamertags, session.AllGamers.Select(gamer => gamer.Gamertag));
				Assert.Equal(gamertags, bob.Session.AllGamers.Select(gamer => gamer.Gamertag));
				Assert.Equal(Player.DefaultOnBoardScore15, Get(bobLobby, "scoreOnBoard"));

				// The host's ready mark reaches the other lobby; one gamer ready starts nothing.
				harness.Press(Keys.Enter);
				StepUntil(harness, () => bob.Session.Host.IsReady);
				Assert.Equal(NetworkSessionState.Lobby, session.SessionState);

				bob.Press(Keys.Enter);
				harness.WaitFor<GameplayScreen>();
				bob.WaitFor<GameplayScreen>();
				Assert.Equal(NetworkSessionState.Playing, bob.Session.SessionState);
				// The PlayFields play to the score on board chosen at the creation.
				Assert.Equal(Player.DefaultOnBoardScore15, Player.MinOnBoardScore);
			}
		}

		[Fact]
		public void BrowseListsOnlyOpenRegularSessionsAndJoinsTheChosenOne()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OpenCreateOrFind(harness, Resources.SystemLink);
				Choose(harness, Resources.FindSessions);
				Assert.Equal(Resources.NoSessionsFound, Message(harness.WaitFor<MessageBoxScreen>()));
				harness.Press(Keys.Enter);
				harness.WaitFor<CreateOrFindSessionScreen>();

				OtherMachine.Host(harness, "Alice", SessionGameMode.TournamentLobby);
				OtherMachine dave = OtherMachine.Host(harness, "Dave", SessionGameMode.Regular);
				OtherMachine carol = OtherMachine.Host(harness, "Carol", SessionGameMode.Regular);
				Choose(harness, Resources.FindSessions);
				JoinSessionScreen list = harness.WaitFor<JoinSessionScreen>();
				Assert.Equal(Resources.JoinSession, Title(list));
				Assert.Equal(new[] { SessionEntry("Dave"), SessionEntry("Carol"), Resources.Back },
					Entries(list).Select(entry => entry.Text));

				// A session gone since the search gives an error, and the list stays.
				dave.Session.Dispose();
				Choose(harness, SessionEntry("Dave"));
				Assert.Equal(Resources.ErrorSessionNotFound, Message(harness.WaitFor<NetworkErrorScreen>()));
				harness.Press(Keys.Enter);
				harness.WaitFor<JoinSessionScreen>();

				Choose(harness, SessionEntry("Carol"));
				harness.WaitFor<LobbyScreen>();
				NetworkSession session = GameSession(harness);
				Assert.False(session.IsHost);
				Assert.Equal("Carol", session.Host.Gamertag);
				Assert.Equal(new[] { "Carol", LocalGamertag }, carol.Session.AllGamers.Select(gamer => gamer.Gamertag));
			}
		}

		[Fact]
		public void LobbySelectMarksReadyCancelUnmarksAndTheHostForcesAStartAgainstAnAIPlayer()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				NetworkSession session = CreateSession(harness, Resources.SystemLink, Resources.ScoreOnBoard10);
				LocalNetworkGamer host = session.LocalGamers[0];
				harness.Press(Keys.Enter);
				Assert.True(host.IsReady);
				harness.Press(Keys.Escape);
				Assert.False(host.IsReady);
				Assert.IsType<LobbyScreen>(harness.InputScreen());

				// Alone and ready: no start by itself.
				harness.Press(Keys.Enter);
				harness.Step(10);
				Assert.Equal(NetworkSessionState.Lobby, session.SessionState);

				// Select again asks to force the start; cancelling that changes nothing.
				harness.Press(Keys.Enter);
				Assert.StartsWith(Resources.ConfirmForceStartGame, Message(harness.WaitFor<MessageBoxScreen>()));
				harness.Press(Keys.Escape);
				harness.WaitFor<LobbyScreen>();
				Assert.Equal(NetworkSessionState.Lobby, session.SessionState);
				harness.Press(Keys.Enter);
				harness.WaitFor<MessageBoxScreen>();
				harness.Press(Keys.Enter);
				GameplayScreen game = harness.WaitFor<GameplayScreen>();
				Assert.Equal(NetworkSessionState.Playing, session.SessionState);

				// A lone gamer plays against an AI player.
				object playField = Get(game, "playField");
				for (int frame = 0; frame < 60 && Players(playField).Count < 2; frame++)
					harness.Step();
				Assert.Equal(new[] { LocalGamertag, string.Format(Resources.AIPlayer, 1) },
					Players(playField).Select(player => player.Gamertag));
			}
		}

		[Fact]
		public void LeavingIsAnnouncedAndTheHostConfirmsEndingTheSession()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				NetworkSession session = CreateSession(harness, Resources.SystemLink, Resources.ScoreOnBoard10);
				OtherMachine bob = OtherMachine.Join(harness, "Bob");
				bob.Session.Dispose();
				StepUntil(harness, () => session.AllGamers.Count == 1);
				Assert.Contains(string.Format(Resources.MessageGamerLeft, "Bob"), Messages(harness));

				// Cancel while not ready asks first; cancelling the question keeps the session.
				harness.Press(Keys.Escape);
				Assert.StartsWith(Resources.ConfirmEndSession, Message(harness.WaitFor<MessageBoxScreen>()));
				harness.Press(Keys.Escape);
				harness.WaitFor<LobbyScreen>();
				Assert.False(session.IsDisposed);

				harness.Press(Keys.Escape);
				harness.WaitFor<MessageBoxScreen>();
				harness.Press(Keys.Enter);
				harness.WaitFor<CreateOrFindSessionScreen>();
				Assert.True(session.IsDisposed);
				Assert.Null(harness.Game.Services.GetService(typeof(NetworkSession)));
				Assert.Empty(harness.Game.Components.OfType<NetworkSessionComponent>());
			}
		}

		[Fact]
		public void WhenTheHostEndsTheSessionTheClientIsToldAndBackOnCreateFind()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OtherMachine carol = OtherMachine.Host(harness, "Carol", SessionGameMode.Regular);
				NetworkSession session = JoinThroughScreens(harness, "Carol");

				// A client's cancel asks to leave; cancelling the question keeps the session.
				harness.Press(Keys.Escape);
				Assert.StartsWith(Resources.ConfirmLeaveSession, Message(harness.WaitFor<MessageBoxScreen>()));
				harness.Press(Keys.Escape);
				harness.WaitFor<LobbyScreen>();

				carol.Session.Dispose();
				Assert.Equal(Resources.ErrorHostEndedSession, Message(harness.WaitFor<MessageBoxScreen>()));
				Assert.True(session.IsDisposed);
				harness.Press(Keys.Enter);
				Assert.Equal(Resources.SystemLink, Title(harness.WaitFor<CreateOrFindSessionScreen>()));
			}
		}

		[Fact]
		public void TheHostSelectsARemoteGamerAndRemovesHisMachine()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OtherMachine carol = OtherMachine.Host(harness, "Carol", SessionGameMode.Regular);
				LobbyScreen carolLobby = carol.ShowLobby();
				NetworkSession session = JoinThroughScreens(harness, "Carol");

				// Down and up move between the host's own entry (null) and the remote gamers.
				carol.Press(Keys.Down);
				Assert.Equal(LocalGamertag, Get(carolLobby, "selectedGamertag"));
				carol.Press(Keys.Down);
				Assert.Null(Get(carolLobby, "selectedGamertag"));
				carol.Press(Keys.Up);
				Assert.Equal(LocalGamertag, Get(carolLobby, "selectedGamertag"));

				carol.Press(Keys.Enter);
				Assert.StartsWith(Resources.ConfirmRemoveGamer, Message(carol.WaitFor<MessageBoxScreen>()));
				carol.Press(Keys.Enter);
				Assert.Equal(Resources.ErrorRemovedByHost, Message(harness.WaitFor<MessageBoxScreen>()));
				Assert.True(session.IsDisposed);
				Assert.Equal(new[] { "Carol" }, carol.Session.AllGamers.Select(gamer => gamer.Gamertag));
				harness.Press(Keys.Enter);
				harness.WaitFor<CreateOrFindSessionScreen>();
			}
		}

		[Fact]
		public void PlayerMatchInTrialModeGivesTheTrialMessageAndWorksOnceBought()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				try
				{
					OpenCreateOrFind(harness, Resources.PlayerMatch);
					Choose(harness, Resources.CreateSession);
					ChooseScore(harness, Resources.ScoreOnBoard10);
					Assert.Equal(Resources.ErrorTrialMode, Message(harness.WaitFor<NetworkErrorScreen>()));
					harness.Press(Keys.Enter);
					harness.WaitFor<CreateOrFindSessionScreen>();
					Choose(harness, Resources.FindSessions);
					Assert.Equal(Resources.ErrorTrialMode, Message(harness.WaitFor<NetworkErrorScreen>()));
					harness.Press(Keys.Enter);
					harness.WaitFor<CreateOrFindSessionScreen>();

					Guide.IsTrialMode = false;
					Choose(harness, Resources.CreateSession);
					ChooseScore(harness, Resources.ScoreOnBoard10);
					harness.WaitFor<LobbyScreen>();
					Assert.Equal(NetworkSessionType.PlayerMatch, GameSession(harness).SessionType);
				}
				finally
				{
					Guide.IsTrialMode = true;
				}
			}
		}

		[Fact]
		public void BothPlayFieldsPlayTheSameGameAndAPlacementArrivesOnTheOther()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OtherMachine bob;
				GameplayScreen hostGame = StartNetworkGame(harness, out bob);
				GameplayScreen bobGame = (GameplayScreen)bob.InputScreen();
				object hostField = Get(hostGame, "playField");
				object bobField = Get(bobGame, "playField");

				// On a fast game clock, each player chooses (Space) every half second once the other
				// machine shows his last choice, until the first tile is on one board.
				for (int step = 0; step < 200 && BoardTiles(hostField).Count + BoardTiles(bobField).Count == 0; step++)
				{
					if (Progress(hostField) == Progress(bobField))
					{
						hostGame.HandleInput(Keyboard(Keys.Space));
						bobGame.HandleInput(Keyboard(Keys.Space));
					}
					harness.StepFast(30);
				}
				for (int step = 0; step < 20 && BoardTiles(hostField).Count != BoardTiles(bobField).Count; step++)
					harness.StepFast(1);

				// Same seats, hands, scores and board on both machines.
				Assert.Single(BoardTiles(hostField));
				Assert.Equal(Describe(hostField), Describe(bobField));
				Assert.Equal(new[] { LocalGamertag, "Bob" }, Players(hostField).Select(player => player.Gamertag));
			}
		}

		[Fact]
		public void PauseMenuMutesOnBothSidesReturnsBothToTheLobbyAndLeaves()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OtherMachine bob;
				GameplayScreen hostGame = StartNetworkGame(harness, out bob);
				NetworkSession session = GameSession(harness);
				object hostField = Get(hostGame, "playField");
				object bobField = Get(bob.InputScreen(), "playField");
				byte hostId = session.LocalGamers[0].Id;
				byte bobId = bob.Session.LocalGamers[0].Id;

				harness.Press(Keys.Escape);
				PauseMenuScreen pause = harness.WaitFor<PauseMenuScreen>();
				Assert.Equal(new[] { Resources.ResumeGame, Resources.VoiceSettings, Resources.ReturnToLobby, Resources.LeaveSession },
					Entries(pause).Select(entry => entry.Text));
				Choose(harness, Resources.VoiceSettings);
				VoiceSettingsScreen voice = harness.WaitFor<VoiceSettingsScreen>();
				List<MenuEntry> entries = Entries(voice);
				Assert.Equal(2, entries.Count);
				Assert.Equal("Bob", Get(entries[0], "gamertag"));
				Assert.Equal("Mute", entries[0].Text);

				harness.Press(Keys.Enter);
				StepUntil(harness, () => bob.Session.FindGamerById(hostId).IsMutedByLocalUser);
				Assert.Equal("Unmute (Muted by Me)", entries[0].Text);
				Assert.Equal((true, false, true), Muted(hostField, bobId));
				Assert.Equal((true, true, false), Muted(bobField, hostId));
				Assert.True(session.FindGamerById(bobId).IsMutedByLocalUser);
				harness.Press(Keys.Escape);
				harness.WaitFor<GameplayScreen>();

				// The host's Return to Lobby takes both machines back to the lobby.
				harness.Press(Keys.Escape);
				harness.WaitFor<PauseMenuScreen>();
				Choose(harness, Resources.ReturnToLobby);
				harness.WaitFor<LobbyScreen>();
				bob.WaitFor<LobbyScreen>();
				Assert.Equal(NetworkSessionState.Lobby, bob.Session.SessionState);

				// Leave Session leaves at once, which ends the session for the other machine.
				harness.Press(Keys.Enter);
				bob.Press(Keys.Enter);
				harness.WaitFor<GameplayScreen>();
				harness.Press(Keys.Escape);
				harness.WaitFor<PauseMenuScreen>();
				Choose(harness, Resources.LeaveSession);
				harness.WaitFor<CreateOrFindSessionScreen>();
				Assert.True(session.IsDisposed);
				StepUntil(harness, () => bob.Session.SessionState == NetworkSessionState.Ended);
			}
		}

		[Fact]
		public void AClickOnTheAbandonButtonAbandonsTheLocalSeatOnBothMachinesAndEndsAGameOfTwo()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OtherMachine bob;
				GameplayScreen hostGame = StartNetworkGame(harness, out bob);
				object hostField = Get(hostGame, "playField");
				object bobField = Get(bob.InputScreen(), "playField");
				StepUntil(harness, () => Players(hostField).Count == 2 && Players(bobField).Count == 2);

				// The host sits top left; his abandon button is 115, 106 virtual pixels into his panel.
				MouseAt(harness, new Vector2(115, 106), true);
				Assert.Null(Get(hostField, "localPlayer"));
				StepUntil(harness, () => Players(bobField)[0].Abandoned);
				Assert.True(Players(hostField)[0].Abandoned);
				Assert.False(Players(bobField)[1].Abandoned);

				// One player left: the game ends on both machines once the boneyard is away.
				for (int step = 0; step < 100 && Get(bobField, "state").ToString() != "GameOver"; step++)
					harness.StepFast(30);
				Assert.Equal("GameOver", Get(hostField, "state").ToString());
				Assert.Equal("GameOver", Get(bobField, "state").ToString());
			}
		}

		#region Going through the screens

		/// <summary>
		/// From the intro through the main menu entry (Player Match or System Link) and the sign-in to
		/// the create/find screen, whose title names the session type.
		/// </summary>
		static void OpenCreateOrFind(GameHarness harness, string sessionTypeEntry)
		{
			harness.WaitFor<IntroScreen>();
			harness.Press(Keys.Enter);
			harness.WaitFor<MainMenuScreen>();
			Choose(harness, sessionTypeEntry);
			Assert.Equal(sessionTypeEntry, Title(harness.WaitFor<CreateOrFindSessionScreen>()));
		}

		static void ChooseScore(GameHarness harness, string scoreEntry)
		{
			Assert.Equal(Resources.ChooseScoreOnBoard, Title(harness.WaitFor<MenuScreen>()));
			Choose(harness, scoreEntry);
		}

		/// <summary>Creates a session through the screens; returns it once its lobby shows.</summary>
		static NetworkSession CreateSession(GameHarness harness, string sessionTypeEntry, string scoreEntry)
		{
			OpenCreateOrFind(harness, sessionTypeEntry);
			Choose(harness, Resources.CreateSession);
			ChooseScore(harness, scoreEntry);
			harness.WaitFor<LobbyScreen>();
			return GameSession(harness);
		}

		/// <summary>Joins the System Link session that hostGamertag hosts, through the screens.</summary>
		static NetworkSession JoinThroughScreens(GameHarness harness, string hostGamertag)
		{
			OpenCreateOrFind(harness, Resources.SystemLink);
			Choose(harness, Resources.FindSessions);
			harness.WaitFor<JoinSessionScreen>();
			Choose(harness, SessionEntry(hostGamertag));
			harness.WaitFor<LobbyScreen>();
			return GameSession(harness);
		}

		/// <summary>
		/// The harness's game hosts a System Link session that Bob joins with his own lobby; both
		/// get ready, and both machines load their GameplayScreen.
		/// </summary>
		static GameplayScreen StartNetworkGame(GameHarness harness, out OtherMachine bob)
		{
			CreateSession(harness, Resources.SystemLink, Resources.ScoreOnBoard10);
			bob = OtherMachine.Join(harness, "Bob");
			bob.ShowLobby();
			harness.Press(Keys.Enter);
			bob.Press(Keys.Enter);
			GameplayScreen game = harness.WaitFor<GameplayScreen>();
			bob.WaitFor<GameplayScreen>();
			return game;
		}

		static string SessionEntry(string hostGamertag)
		{
			return hostGamertag + " 1/" + NetworkSessionComponent.MaxGamers;
		}

		/// <summary>Steps until what the other machine sent has arrived.</summary>
		static void StepUntil(GameHarness harness, Func<bool> arrived)
		{
			for (int frame = 0; !arrived(); frame++)
			{
				Assert.True(frame < 300, "Nothing arrived.");
				harness.Step();
			}
		}

		static InputState Keyboard(params Keys[] keys)
		{
			InputState input = new InputState();
			input.CurrentKeyboardState = new KeyboardState(keys);
			return input;
		}

		#endregion

		#region Reading what the screens and PlayField hold

		static NetworkSession GameSession(GameHarness harness)
		{
			return (NetworkSession)harness.Game.Services.GetService(typeof(NetworkSession));
		}

		static string Title(MenuScreen menu)
		{
			return (string)Get(menu, "menuTitle");
		}

		/// <summary>The messages MessageDisplayComponent shows now.</summary>
		static List<string> Messages(GameHarness harness)
		{
			object display = harness.Game.Components.OfType<MessageDisplayComponent>().Single();
			return ((IEnumerable)Get(display, "messages")).Cast<object>().Select(message => (string)Get(message, "Text")).ToList();
		}

		static List<DominoTile> Hand(Player player)
		{
			return Enumerable.Range(0, player.NumTiles).Select(player.GetTile).ToList();
		}

		/// <summary>The tiles neither in the boneyard nor in a hand.</summary>
		static List<DominoTile> BoardTiles(object playField)
		{
			IEnumerable<DominoTile> away = ((IEnumerable)Get(playField, "boneyard")).Cast<DominoTile>()
				.Concat(Players(playField).SelectMany(Hand));
			return ((DominoTile[])Get(playField, "tiles")).Except(away).ToList();
		}

		/// <summary>The phase of the deal and the number of tiles in each hand.</summary>
		static string Progress(object playField)
		{
			return Get(playField, "state") + " " + Get(playField, "dealPhase") + " " +
				string.Join(",", Players(playField).Select(player => player.NumTiles));
		}

		/// <summary>Seats with their hands and scores, then the board, by tile values.</summary>
		static string Describe(object playField)
		{
			IEnumerable<string> seats = Players(playField).Select(player => player.Gamertag + " " + player.Score + ": " +
				string.Join(",", Hand(player).Select(tile => tile.Valor).OrderBy(valor => valor)));
			return string.Join("; ", seats) + "; board: " +
				string.Join(",", BoardTiles(playField).Select(tile => tile.Valor).OrderBy(valor => valor));
		}

		/// <summary>PlayField.GetMutedGamer: (known, muted by him, muted by me).</summary>
		static (bool, bool, bool) Muted(object playField, byte gamerId)
		{
			bool mutedByHim, mutedByMe;
			bool known = ((PlayField)playField).GetMutedGamer(gamerId, out mutedByHim, out mutedByMe);
			return (known, mutedByHim, mutedByMe);
		}

		#endregion

		/// <summary>
		/// The other machine of a session: a gamer of its own and a NetworkSession in this process
		/// (the stand-in allows several), which it updates every frame as the game's
		/// NetworkSessionComponent does; where its screens are wanted, a ScreenManager of its own in
		/// the same game, so that its LoadingScreens replace only its own screens.
		/// </summary>
		sealed class OtherMachine : GameComponent
		{
			public readonly NetworkSession Session;
			readonly GameHarness harness;
			ScreenManager screens;

			OtherMachine(GameHarness harness, NetworkSession session) : base(harness.Game)
			{
				this.harness = harness;
				Session = session;
				harness.Game.Components.Add(this);
			}

			static SignedInGamer[] Gamers(string gamertag)
			{
				return new[] { new SignedInGamer { Gamertag = gamertag } };
			}

			/// <summary>Hosts a System Link session with the properties CreateOrFindSessionScreen sets.</summary>
			public static OtherMachine Host(GameHarness harness, string gamertag, SessionGameMode gameMode)
			{
				NetworkSessionProperties properties = new NetworkSessionProperties();
				properties[(int)SessionProp.GameMode] = (int)gameMode;
				properties[(int)SessionProp.OptionScoreOnBoard] = Player.DefaultOnBoardScore10;
				return new OtherMachine(harness, NetworkSession.EndCreate(NetworkSession.BeginCreate(
					NetworkSessionType.SystemLink, Gamers(gamertag), NetworkSessionComponent.MaxGamers, 0, properties, null, null)));
			}

			/// <summary>Finds the System Link session the harness's game hosts and joins it.</summary>
			public static OtherMachine Join(GameHarness harness, string gamertag)
			{
				AvailableNetworkSessionCollection found = NetworkSession.EndFind(NetworkSession.BeginFind(
					NetworkSessionType.SystemLink, Gamers(gamertag), null, null, null));
				IAsyncResult joining = NetworkSession.BeginJoin(
					found.Single(session => session.HostGamertag == LocalGamertag), null, null);
				// The host lets him in during its Update.
				StepUntil(harness, () => joining.IsCompleted);
				found.Dispose();
				return new OtherMachine(harness, NetworkSession.EndJoin(joining));
			}

			public LobbyScreen ShowLobby()
			{
				screens = new ScreenManager(Game);
				Game.Components.Add(screens);
				LobbyScreen lobby = new LobbyScreen(Session);
				screens.AddScreen(lobby, PlayerIndex.One);
				return lobby;
			}

			public GameScreen InputScreen()
			{
				return screens.GetScreens().LastOrDefault(screen =>
					screen.ScreenState == ScreenState.TransitionOn || screen.ScreenState == ScreenState.Active);
			}

			public T WaitFor<T>() where T : GameScreen
			{
				for (int frame = 0; frame < 600; frame++)
				{
					T screen = InputScreen() as T;
					if (screen != null && screen.ScreenState == ScreenState.Active)
						return screen;
					harness.Step();
				}
				throw new TimeoutException("No active " + typeof(T).Name + " on the other machine");
			}

			public void Press(params Keys[] keys)
			{
				InputScreen().HandleInput(Keyboard(keys));
				harness.Step();
			}

			public override void Update(GameTime gameTime)
			{
				if (!Session.IsDisposed)
					Session.Update();
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
					Session.Dispose();
				base.Dispose(disposing);
			}
		}
	}
}
