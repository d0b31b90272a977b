using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;
using static Domino.Tests.GameHarness;

namespace Domino.Tests
{
	/// <summary>
	/// System Link tournaments through the tournament screens, PlayField and the stand-in's sessions.
	/// The harness's game is one machine. TournamentComponent is static, one per process, so the
	/// other machines are bare sessions in this process (OtherMachine) that read and write the
	/// tournament's state packets.
	/// </summary>
	[Collection("MonoGame")]
	public sealed class TournamentTests : IDisposable
	{
		public TournamentTests()
		{
			// Ports of their own, clear of a game running on this machine (31400 on) and of
			// NetworkSessionTests (31800 on).
			Environment.SetEnvironmentVariable("DOMINO_NET_PORT", "31760");
		}

		/// <summary>The tournament state outlives the game: no other test may find one running.</summary>
		public void Dispose()
		{
			TournamentComponent.End();
		}

		static string LocalGamertag
		{
			get { return Gamer.SignedInGamers[PlayerIndex.One].Gamertag; }
		}

		[Fact]
		public void CreateHostsTheLobbyAndRegistersTheGamersInJoinOrder()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				NetworkSession session = CreateTournament(harness, string.Format(Resources.CreateGenericTour, 3));
				Assert.True(session.IsHost);
				Assert.True(TournamentComponent.IsTournamentOn);
				Assert.Equal((int)SessionGameMode.TournamentLobbyFirst, session.SessionProperties[(int)SessionProp.GameMode]);
				Assert.Equal(TournamentComponent.TournamentId, session.SessionProperties[(int)SessionProp.TournamentId]);
				Assert.Equal((int)SessionTournamentType.Generic, session.SessionProperties[(int)SessionProp.TournamentType]);
				Assert.Equal(3, session.SessionProperties[(int)SessionProp.TournamentGamers]);
				Assert.Equal(new[] { LocalGamertag }, Gamertags());

				OtherMachine bob = OtherMachine.Join(harness, "Bob", TournamentScreen.DefineLobbySessionProp(null));
				OtherMachine carol = OtherMachine.Join(harness, "Carol", TournamentScreen.DefineLobbySessionProp(null));
				Assert.Equal(new[] { LocalGamertag, "Bob", "Carol" }, Gamertags());
				Assert.Equal(LocalGamertag, TournamentComponent.HostGamertag);

				// A gamer who leaves before the first game is no longer registered.
				bob.Session.Dispose();
				harness.Step(5);
				Assert.Equal(new[] { LocalGamertag, "Carol" }, Gamertags());
				// Carol's machine gets the host's list from its state packet.
				AssertReadsTheHostsState(harness, carol);
			}
		}

		[Fact]
		public void BrowseListsTheOpenTournamentsOnlyAndJoinsTheChosenOne()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OpenTournaments(harness);
				Choose(harness, Resources.FindTournaments);
				Assert.Equal(Resources.NoSessionsFound, Message(WaitFor<MessageBoxScreen>(harness)));
				harness.Press(Keys.Enter);
				WaitFor<CreateFindTournamentScreen>(harness);

				OtherMachine alice = OtherMachine.Host(harness, "Alice", LobbyProperties(SessionGameMode.TournamentLobbyFirst, 11, SessionTournamentType.Exclusive, 2));
				OtherMachine.Host(harness, "Erin", LobbyProperties(SessionGameMode.TournamentLobby, 12, SessionTournamentType.Generic, 2));
				NetworkSessionProperties regular = new NetworkSessionProperties();
				regular[(int)SessionProp.GameMode] = (int)SessionGameMode.Regular;
				OtherMachine.Host(harness, "Dave", regular);

				// The ordinary Browse lists no tournament.
				harness.Press(Keys.Escape);
				WaitFor<CreateOrFindSessionScreen>(harness);
				Choose(harness, Resources.FindSessions);
				Assert.Equal(new[] { "Dave 1/" + NetworkSessionComponent.MaxGamers, Resources.Back },
					Entries(WaitFor<JoinSessionScreen>(harness)).Select(entry => entry.Text));
				harness.Press(Keys.Escape);
				WaitFor<CreateOrFindSessionScreen>(harness);

				// Browse Open Tournaments lists only the registration lobby, not the one between games.
				Choose(harness, Resources.Tournaments);
				WaitFor<CreateFindTournamentScreen>(harness);
				Choose(harness, Resources.FindTournaments);
				string aliceEntry = "Alice 1/" + NetworkSessionComponent.MaxGamers + " Exclusive";
				Assert.Equal(new[] { aliceEntry, Resources.Back },
					Entries(WaitFor<JoinTournamentScreen>(harness)).Select(entry => entry.Text));

				NetworkSession session = JoinTournament(harness, aliceEntry);
				Assert.Equal("Alice", session.Host.Gamertag);
				Assert.Equal(new[] { "Alice", LocalGamertag }, alice.Session.AllGamers.Select(gamer => gamer.Gamertag));
				Assert.True(TournamentComponent.IsTournamentOn);
				Assert.Equal((11, SessionTournamentType.Exclusive, 2),
					(TournamentComponent.TournamentId, TournamentComponent.TournamentType, TournamentComponent.TableSize));

				// The host's list replaces this machine's.
				alice.SendState(0, ("Alice", false), (LocalGamertag, false));
				harness.Step(5);
				Assert.Equal(new[] { "Alice", LocalGamertag }, Gamertags());
				Assert.Equal("Alice", TournamentComponent.HostGamertag);

				// In an Exclusive tournament a gamer's Select starts nothing.
				harness.Press(Keys.Enter);
				harness.Step(5);
				Assert.False(alice.Session.AllGamers[1].IsReady);
			}
		}

		[Fact]
		public void TheHostPlaysTheTableTheLosersAreOutAndTheLastGamerWins()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				NetworkSession session = CreateTournament(harness, string.Format(Resources.CreateGenericTour, 2));
				OtherMachine bob = OtherMachine.Join(harness, "Bob", TournamentScreen.DefineLobbySessionProp(null));
				OtherMachine carol = OtherMachine.Join(harness, "Carol", TournamentScreen.DefineLobbySessionProp(null));

				// The host's Select turns the lobby into the first game, at which two gamers sit.
				harness.Press(Keys.Enter);
				Assert.Equal(NetworkSessionState.Playing, session.SessionState);
				Assert.Equal((int)SessionGameMode.TournamentGame, session.SessionProperties[(int)SessionProp.GameMode]);
				Assert.Equal(1, session.SessionProperties[(int)SessionProp.RoomId]);
				Assert.Equal(new[] { false, false, true }, TournamentComponent.Gamers.Select(gamer => gamer.IsSpectating));
				GameplayScreen game = WaitFor<GameplayScreen>(harness);
				object playField = Get(game, "playField");

				// Bob asks for his seat as his PlayField would; Carol watches, and the game starts without her.
				bob.SendWantToPlay();
				for (int frame = 0; frame < 120 && Players(playField).Count < 2; frame++)
					harness.Step();
				Assert.Equal(new[] { LocalGamertag, "Bob" }, Players(playField).Select(player => player.Gamertag));

				// Bob leaves: the game is over, he is out, and the host goes back to the tournament
				// and gathers the gamers still in in a new lobby.
				bob.Session.Dispose();
				TournamentScreen tournament = WaitFor<TournamentScreen>(harness);
				Assert.Equal(new[] { false, true, false }, TournamentComponent.Gamers.Select(gamer => gamer.IsOut));
				Assert.Equal(NetworkSessionState.Ended, carol.Session.SessionState);
				session = WaitForSession(harness);
				Assert.Equal((int)SessionGameMode.TournamentLobby, session.SessionProperties[(int)SessionProp.GameMode]);
				carol = OtherMachine.Join(harness, "Carol", TournamentScreen.DefineLobbySessionProp(SessionGameMode.TournamentLobby));
				AssertReadsTheHostsState(harness, carol);

				// Carol is gone when the next game starts: she is out and the host has won.
				carol.Session.Dispose();
				harness.Step(5);
				harness.Press(Keys.Enter);
				harness.Step();
				Assert.Equal(LocalGamertag, TournamentComponent.Winner.Gamertag);
				Assert.False(TournamentComponent.IsTournamentOn);
				Assert.Equal(NetworkSessionState.Lobby, session.SessionState);
				Assert.Same(tournament, harness.InputScreen());

				harness.Press(Keys.Escape);
				WaitFor<CreateOrFindSessionScreen>(harness);
				Assert.True(session.IsDisposed);
			}
		}

		[Fact]
		public void AfterAGameWhoseHostLeftFirstTheGamerFindsTheNextLobbyAndTakesTheHostsResult()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OtherMachine alice = OtherMachine.Host(harness, "Alice", LobbyProperties(SessionGameMode.TournamentLobbyFirst, 21, SessionTournamentType.Exclusive, 2));
				JoinTournament(harness, "Alice 1/" + NetworkSessionComponent.MaxGamers + " Exclusive");
				alice.SendState(0, ("Alice", false), (LocalGamertag, false), ("Bob", false));
				harness.Step(5);

				// The host starts the game: the lobby session becomes the game, on this machine too.
				alice.SendState(1, ("Alice", false), (LocalGamertag, false), ("Bob", false));
				alice.Session.SessionProperties[(int)SessionProp.GameMode] = (int)SessionGameMode.TournamentGame;
				alice.Session.SessionProperties[(int)SessionProp.RoomId] = 1;
				alice.Session.StartGame();
				WaitFor<GameplayScreen>(harness);
				Assert.Equal(new[] { false, false, true }, TournamentComponent.Gamers.Select(gamer => gamer.IsSpectating));

				// The host leaves the game first: back to the tournament, with no message.
				alice.Session.Dispose();
				WaitFor<TournamentScreen>(harness);
				Assert.DoesNotContain(harness.ScreenManager.GetScreens(), screen => screen is MessageBoxScreen);
				Assert.True(TournamentComponent.IsTournamentOn);

				// The host's next lobby is found by the tournament id; its state says who is out.
				alice = OtherMachine.Host(harness, "Alice", LobbyProperties(SessionGameMode.TournamentLobby, 21, SessionTournamentType.Exclusive, 2));
				NetworkSession session = WaitForSession(harness);
				Assert.Equal("Alice", session.Host.Gamertag);
				alice.SendState(1, ("Alice", false), (LocalGamertag, true), ("Bob", false));
				harness.Step(5);
				Assert.Equal(new[] { false, true, false }, TournamentComponent.Gamers.Select(gamer => gamer.IsOut));
				Assert.True(TournamentComponent.IsTournamentOn);

				// The host leaves the lobby: the tournament is over, and the gamer is told.
				alice.Session.Dispose();
				Assert.Equal(Resources.ErrorHostEndedSession, Message(WaitFor<MessageBoxScreen>(harness)));
				Assert.False(TournamentComponent.IsTournamentOn);
				harness.Press(Keys.Enter);
				WaitFor<CreateOrFindSessionScreen>(harness);
			}
		}

		[Fact]
		public void LeavingAsksFirstAndEndsTheTournamentForThatGamer()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OtherMachine alice = OtherMachine.Host(harness, "Alice", LobbyProperties(SessionGameMode.TournamentLobbyFirst, 31, SessionTournamentType.Generic, 4));
				NetworkSession session = JoinTournament(harness, "Alice 1/" + NetworkSessionComponent.MaxGamers + " Generic");
				alice.SendState(0, ("Alice", false), (LocalGamertag, false));
				harness.Step(5);

				harness.Press(Keys.Escape);
				Assert.StartsWith(string.Format(Resources.ConfirmLeaveTournament, "Alice"), Message(WaitFor<MessageBoxScreen>(harness)));
				harness.Press(Keys.Escape);
				WaitFor<TournamentScreen>(harness);
				Assert.True(TournamentComponent.IsTournamentOn);
				Assert.False(session.IsDisposed);

				harness.Press(Keys.Escape);
				WaitFor<MessageBoxScreen>(harness);
				harness.Press(Keys.Enter);
				WaitFor<CreateOrFindSessionScreen>(harness);
				Assert.False(TournamentComponent.IsTournamentOn);
				Assert.True(session.IsDisposed);
				harness.Step(5);
				Assert.Equal(new[] { "Alice" }, alice.Session.AllGamers.Select(gamer => gamer.Gamertag));
			}
		}

		/// <summary>
		/// The rules every machine applies to the same list: the first gamers still in, up to the
		/// table size, sit; the others at the table lose; a gamer missing at a start is out.
		/// </summary>
		[Fact]
		public void TableSpectatorsResultsAndTheWinner()
		{
			TournamentComponent.Start(7, SessionTournamentType.Generic, 2);
			foreach (string gamertag in new[] { "A", "B", "C", "D", "E", "B" })
				TournamentComponent.Register(gamertag);
			TournamentComponent.Unregister("E");
			Assert.Equal(new[] { "A", "B", "C", "D" }, Gamertags());
			Assert.Null(TournamentComponent.Winner);

			Assert.True(TournamentComponent.BeginGame(new[] { "A", "B", "C", "D" }));
			Assert.Equal("AB", Seated());

			// An AI player's win, or a spectator's, puts nobody out.
			TournamentComponent.SetTournamentGameResult(string.Format(Resources.AIPlayer, 1), "A");
			TournamentComponent.SetTournamentGameResult("C", "C");
			Assert.Equal("AB", Seated());

			// The spectators record the result too (no local gamer at the table).
			TournamentComponent.SetTournamentGameResult("B", null);
			Assert.Equal("BC", Seated());
			Assert.Null(TournamentComponent.Winner);

			Assert.True(TournamentComponent.BeginGame(new[] { "B", "C", "D", "X" }));
			Assert.Equal(2, TournamentComponent.GameNumber);
			TournamentComponent.SetTournamentGameResult("C", "B");
			Assert.Equal("CD", Seated());

			// D is missing at the next start: no game, and C has won.
			Assert.False(TournamentComponent.BeginGame(new[] { "C" }));
			Assert.Equal(2, TournamentComponent.GameNumber);
			Assert.Equal("C", TournamentComponent.Winner.Gamertag);
		}

		[Fact]
		public void InAGenericTournamentAnyGamerStartsTheNextGameInAnExclusiveOneOnlyTheHost()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				NetworkSession session = CreateTournament(harness, string.Format(Resources.CreateExclusiveTour, 2));
				OtherMachine bob = OtherMachine.Join(harness, "Bob", TournamentScreen.DefineLobbySessionProp(null));
				bob.Session.LocalGamers[0].IsReady = true;
				harness.Step(10);
				Assert.Equal(NetworkSessionState.Lobby, session.SessionState);
				harness.Press(Keys.Escape);
				WaitFor<MessageBoxScreen>(harness);
				harness.Press(Keys.Enter);
				WaitFor<CreateOrFindSessionScreen>(harness);

				Choose(harness, Resources.Tournaments);
				WaitFor<CreateFindTournamentScreen>(harness);
				session = CreateTournament(harness, string.Format(Resources.CreateGenericTour, 2));
				bob = OtherMachine.Join(harness, "Bob", TournamentScreen.DefineLobbySessionProp(null));
				bob.Session.LocalGamers[0].IsReady = true;
				harness.Step(10);
				Assert.Equal(NetworkSessionState.Playing, session.SessionState);
				Assert.Equal(1, bob.Session.SessionProperties[(int)SessionProp.RoomId]);
				WaitFor<GameplayScreen>(harness);
			}
		}

		/// <summary>
		/// Each create entry gives its tournament type and the table size its text names.
		/// </summary>
		[Fact]
		public void TheCreateEntriesGiveTheirTypeAndTableSize()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				OpenTournaments(harness);
				CreateFindTournamentScreen menu = WaitFor<CreateFindTournamentScreen>(harness);
				List<MenuEntry> entries = Entries(menu);
				for (int i = 0; i < 6; i++)
				{
					entries[i].OnSelectEntry(PlayerIndex.One);
					Assert.Equal(i % 2 == 0 ? SessionTournamentType.Generic : SessionTournamentType.Exclusive,
						TournamentComponent.TournamentType);
					Assert.Equal(2 + i / 2, TournamentComponent.TableSize);
				}
			}
		}

		#region Going through the screens

		/// <summary>From the intro through System Link to the tournament menu.</summary>
		static void OpenTournaments(GameHarness harness)
		{
			WaitFor<IntroScreen>(harness);
			harness.Press(Keys.Enter);
			WaitFor<MainMenuScreen>(harness);
			Choose(harness, Resources.SystemLink);
			WaitFor<CreateOrFindSessionScreen>(harness);
			Choose(harness, Resources.Tournaments);
			WaitFor<CreateFindTournamentScreen>(harness);
		}

		/// <summary>Creates a tournament with the create entry; returns its lobby session.</summary>
		static NetworkSession CreateTournament(GameHarness harness, string createEntry)
		{
			if (!(harness.InputScreen() is CreateFindTournamentScreen))
				OpenTournaments(harness);
			Choose(harness, createEntry);
			WaitFor<TournamentScreen>(harness);
			return WaitForSession(harness);
		}

		/// <summary>Joins the tournament of this Browse entry; returns its lobby session.</summary>
		static NetworkSession JoinTournament(GameHarness harness, string tournamentEntry)
		{
			if (!(harness.InputScreen() is JoinTournamentScreen))
			{
				OpenTournaments(harness);
				Choose(harness, Resources.FindTournaments);
				WaitFor<JoinTournamentScreen>(harness);
			}
			Choose(harness, tournamentEntry);
			WaitFor<TournamentScreen>(harness);
			return WaitForSession(harness);
		}

		/// <summary>The session the tournament screen gets, once it is there.</summary>
		static NetworkSession WaitForSession(GameHarness harness)
		{
			for (int frame = 0; frame < 300; frame++)
			{
				NetworkSession session = (NetworkSession)harness.Game.Services.GetService(typeof(NetworkSession));
				if (session != null)
					return session;
				harness.StepFast(4);
			}
			throw new TimeoutException("The tournament screen got no session.");
		}

		/// <summary>
		/// GameHarness.WaitFor on a fast game clock: steps until a screen of type T is on top and
		/// active.
		/// </summary>
		static T WaitFor<T>(GameHarness harness) where T : GameScreen
		{
			for (int step = 0; step < 300; step++)
			{
				T screen = harness.InputScreen() as T;
				if (screen != null && screen.ScreenState == ScreenState.Active)
					return screen;
				harness.StepFast(4);
			}
			throw new TimeoutException("No active " + typeof(T).Name + "; screens: " +
				string.Join(", ", harness.ScreenManager.GetScreens().Select(s => s.GetType().Name)));
		}

		#endregion

		#region Reading the state

		static string[] Gamertags()
		{
			return TournamentComponent.Gamers.Select(gamer => gamer.Gamertag).ToArray();
		}

		/// <summary>The gamertags of the seated gamers.</summary>
		static string Seated()
		{
			return string.Concat(TournamentComponent.Gamers.Where(gamer => !gamer.IsSpectating).Select(gamer => gamer.Gamertag));
		}

		static string Describe()
		{
			return TournamentComponent.GameNumber + ": " + string.Join(", ", TournamentComponent.Gamers.Select(gamer =>
				gamer.Gamertag + (gamer.IsOut ? " out" : "") + (gamer.IsSpectating ? " watching" : "")));
		}

		/// <summary>
		/// The other machine's last state packet, read by a tournament that knows nothing yet (as
		/// the joining machine's), gives the host's state.
		/// </summary>
		static void AssertReadsTheHostsState(GameHarness harness, OtherMachine other)
		{
			harness.Step(5);
			string hostState = Describe();
			PacketReader packet = other.LastPacket();
			TournamentComponent.Start(TournamentComponent.TournamentId, TournamentComponent.TournamentType, TournamentComponent.TableSize);
			TournamentComponent.ReadState(packet);
			Assert.Equal(hostState, Describe());
		}

		static NetworkSessionProperties LobbyProperties(SessionGameMode gameMode, int tournamentId,
			SessionTournamentType tournamentType, int tableSize)
		{
			NetworkSessionProperties properties = new NetworkSessionProperties();
			properties[(int)SessionProp.GameMode] = (int)gameMode;
			properties[(int)SessionProp.TournamentId] = tournamentId;
			properties[(int)SessionProp.TournamentType] = (int)tournamentType;
			properties[(int)SessionProp.TournamentGamers] = tableSize;
			return properties;
		}

		#endregion

		/// <summary>
		/// Another machine: a gamer of its own and a bare NetworkSession in this process (the
		/// stand-in allows several), updated every frame as NetworkSessionComponent does.
		/// </summary>
		sealed class OtherMachine : GameComponent
		{
			public readonly NetworkSession Session;
			readonly PacketWriter packetWriter = new PacketWriter();

			OtherMachine(GameHarness harness, NetworkSession session) : base(harness.Game)
			{
				Session = session;
				harness.Game.Components.Add(this);
			}

			static SignedInGamer[] Gamers(string gamertag)
			{
				return new[] { new SignedInGamer { Gamertag = gamertag } };
			}

			public static OtherMachine Host(GameHarness harness, string gamertag, NetworkSessionProperties properties)
			{
				return new OtherMachine(harness, NetworkSession.EndCreate(NetworkSession.BeginCreate(
					NetworkSessionType.SystemLink, Gamers(gamertag), NetworkSessionComponent.MaxGamers, 0, properties, null, null)));
			}

			/// <summary>Finds the one System Link session that matches and joins it.</summary>
			public static OtherMachine Join(GameHarness harness, string gamertag, NetworkSessionProperties filter)
			{
				AvailableNetworkSessionCollection found = NetworkSession.EndFind(NetworkSession.BeginFind(
					NetworkSessionType.SystemLink, Gamers(gamertag), filter, null, null));
				IAsyncResult joining = NetworkSession.BeginJoin(found.Single(), null, null);
				// The host lets him in during its Update.
				for (int frame = 0; !joining.IsCompleted; frame++)
				{
					Assert.True(frame < 300, "The join does not complete.");
					harness.Step();
				}
				found.Dispose();
				OtherMachine other = new OtherMachine(harness, NetworkSession.EndJoin(joining));
				harness.Step(3);
				return other;
			}

			/// <summary>The last packet that arrived.</summary>
			public PacketReader LastPacket()
			{
				LocalNetworkGamer gamer = Session.LocalGamers[0];
				PacketReader packetReader = new PacketReader();
				Assert.True(gamer.IsDataAvailable, "No packet arrived.");
				while (gamer.IsDataAvailable)
				{
					NetworkGamer sender;
					gamer.ReceiveData(packetReader, out sender);
				}
				return packetReader;
			}

			/// <summary>
			/// As a host, sends every other gamer the tournament state, in the form of
			/// TournamentComponent.WriteState (this process's component is the harness's machine's).
			/// </summary>
			public void SendState(int gameNumber, params (string Gamertag, bool IsOut)[] gamers)
			{
				foreach (NetworkGamer gamer in Session.RemoteGamers)
				{
					packetWriter.Write(gameNumber);
					packetWriter.Write(gamers.Length);
					foreach ((string Gamertag, bool IsOut) entry in gamers)
					{
						packetWriter.Write(entry.Gamertag);
						packetWriter.Write(entry.IsOut);
					}
					Session.LocalGamers[0].SendData(packetWriter, SendDataOptions.ReliableInOrder, gamer);
				}
			}

			/// <summary>The package a PlayField sends the host for a seat at the next game.</summary>
			public void SendWantToPlay()
			{
				Type flags = typeof(PlayField).GetNestedType("PlayerPackage", BindingFlags.NonPublic).GetNestedType("DescFlag");
				LocalNetworkGamer gamer = Session.LocalGamers[0];
				packetWriter.Write((byte)(int)Enum.Parse(flags, "WantToPlay"));
				packetWriter.Write((int)gamer.Id);
				packetWriter.Write(0);
				gamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, Session.Host);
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
