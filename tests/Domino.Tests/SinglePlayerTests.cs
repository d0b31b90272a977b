using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Domino.Tests
{
	/// <summary>
	/// A PlayField seen from a test: its private state and rule methods (reached by reflection, as
	/// they are private), tiles by their numbers, and positions built the way PlayField builds them.
	/// </summary>
	internal sealed class PlayFieldView
	{
		const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

		public readonly PlayField Field;

		public PlayFieldView(PlayField field)
		{
			Field = field;
		}

		public static PlayFieldView Of(GameplayScreen screen)
		{
			return new PlayFieldView((PlayField)typeof(GameplayScreen).GetField("playField", AnyInstance).GetValue(screen));
		}

		public static object Get(object owner, string name)
		{
			return owner.GetType().GetField(name, AnyInstance).GetValue(owner);
		}

		public T Get<T>(string name)
		{
			return (T)Get(Field, name);
		}

		/// <summary>Sets a field; a string given for an enum field names the value.</summary>
		public void Set(string name, object value)
		{
			FieldInfo field = typeof(PlayField).GetField(name, AnyInstance);
			if (field.FieldType.IsEnum && value is string)
				value = Enum.Parse(field.FieldType, (string)value);
			field.SetValue(Field, value);
		}

		public object Call(string name, params object[] args)
		{
			MethodInfo method = typeof(PlayField).GetMethods(AnyInstance)
				.Single(m => m.Name == name && m.GetParameters().Length == args.Length);
			return method.Invoke(Field, BindingFlags.DoNotWrapExceptions, null, args, null);
		}

		public string State { get { return Get<object>("state").ToString(); } }
		public string DealPhase { get { return Get<object>("dealPhase").ToString(); } }
		public int Current { get { return Get<int>("crtPlayerIdx"); } }
		public ArrayR<Player> Players { get { return Get<ArrayR<Player>>("players"); } }
		public ArrayR<OpenEnd> OpenEnds { get { return Get<ArrayR<OpenEnd>>("openEnds"); } }
		public ArrayR<DominoTile> Boneyard { get { return Get<ArrayR<DominoTile>>("boneyard"); } }
		public DominoTile Spinner { get { return Get<DominoTile>("spinnerTile"); } }

		public DominoTile[] Tiles { get { return Get<DominoTile[]>("tiles"); } }

		public DominoTile Tile(int a, int b)
		{
			return Tiles.Single(t => t.SmallNumber == Math.Min(a, b) && t.BigNumber == Math.Max(a, b));
		}

		public DominoTile[] Hand(int player)
		{
			Player p = Players[player];
			return Enumerable.Range(0, p.NumTiles).Select(i => p.GetTile(i)).ToArray();
		}

		/// <summary>
		/// A new game's first round at the point where play begins: players seated, the boneyard
		/// laid out, these hands dealt from it (hands[0] is the human), an empty board.
		/// </summary>
		public void Deal(params DominoTile[][] hands)
		{
			foreach (DominoTile tile in Tiles)
				tile.ForceRemoveAnims();
			Field.StartRound(true);
			Call("PrepareBoneyardInitial");
			Set("boneyardMoveDir", 0f);
			Set("motionFieldTimeLeft", 0f);
			for (int p = 0; p < hands.Length; p++)
				foreach (DominoTile tile in hands[p])
				{
					Boneyard.RemAt(Boneyard.FindByValue(tile));
					Call("ReplaceTileSystemOfReference", tile, false);
					Players[p].AddTile(tile, Field.IsLocal(Players[p]), 0);
				}
			Set("state", "Playing");
			Set("dealPhase", "None");
			Set("timeGoToNext", 0f);
		}

		/// <summary>Keeps only these tiles in the boneyard.</summary>
		public void BoneyardOnly(params DominoTile[] keep)
		{
			for (int i = Boneyard.Count - 1; i >= 0; i--)
				if (!keep.Contains(Boneyard[i]))
					Boneyard.RemAt(i);
		}

		/// <summary>
		/// Lays a boneyard tile on the board for the given player as PlayField does: the first tile,
		/// or on the first open end that gets a preview and that the filter accepts.
		/// </summary>
		public OpenEnd Lay(int player, DominoTile tile, Func<OpenEnd, bool> where = null)
		{
			Set("crtPlayerIdx", player);
			if (Boneyard.FindByValue(tile) >= 0)
				Boneyard.RemAt(Boneyard.FindByValue(tile));
			if (OpenEnds.Count == 0)
			{
				Call("PlaceFirstTile", tile);
				return null;
			}
			Call("SetResetAttachDataOnOpenEnds", tile);
			OpenEnd end = OpenEnds.First(e => e.AttachData != null && (where == null || where(e)));
			Call("PlaceTile", tile, end, null);
			Call("SetResetAttachDataOnOpenEnds", (DominoTile)null);
			return end;
		}

		/// <summary>What the open ends score now (PlayField's own count).</summary>
		public int Score()
		{
			return (int)Call("CalculateScore", OpenEnds);
		}

		/// <summary>
		/// Runs PlayField.Update in steps of dt until the condition holds; returns the messages.
		/// Fails after maxSeconds of game time.
		/// </summary>
		public List<PlayField.OutputMessage> RunUntil(Func<bool> condition, float maxSeconds = 300, float dt = 0.05f)
		{
			List<PlayField.OutputMessage> messages = new List<PlayField.OutputMessage>();
			for (float time = 0; !condition(); time += dt)
			{
				Assert.True(time < maxSeconds, "Timed out; state " + State + "/" + DealPhase + ", player " + Current);
				PlayField.OutputMessage message = Field.Update(dt);
				if (message != PlayField.OutputMessage.None)
					messages.Add(message);
			}
			return messages;
		}

		/// <summary>
		/// All Fives, written from the rules: the pips on the open ends, a double at an end counting
		/// both halves, the spinner only while one of its main sides is still open; only a multiple
		/// of five scores.
		/// </summary>
		public static int AllFives(IEnumerable<OpenEnd> ends, DominoTile spinner)
		{
			int sum = 0;
			bool spinnerCounted = false;
			foreach (OpenEnd end in ends)
			{
				if (end.Tile == spinner)
				{
					if (!spinnerCounted && end.SpinnerSide != 1 && end.SpinnerSide != 3)
					{
						sum += 2 * end.Number;
						spinnerCounted = true;
					}
				}
				else
					sum += end.Tile.IsDouble ? 2 * end.Number : end.Number;
			}
			return sum % 5 == 0 ? sum : 0;
		}

		/// <summary>A pip total rounded to the nearest five, halves down.</summary>
		public static int RoundToFive(int pips)
		{
			return (pips + 2) / 5 * 5;
		}
	}

	/// <summary>
	/// Single-player play, from the main menu, through GameplayScreen and its PlayField. Game
	/// time is run by calling GameplayScreen.Update with a chosen frame time (MonoGame's own clock
	/// runs in real time); real frames are stepped for input and drawing.
	/// </summary>
	[Collection("MonoGame")]
	public sealed class SinglePlayerTests
	{
		const float FrameTime = 0.05f;

		/// <summary>Past the intro, main menu, Single Player, then the entry for that many opponents.</summary>
		static GameplayScreen StartGame(GameHarness harness, int opponents)
		{
			harness.Press(Keys.Escape);
			harness.WaitFor<MainMenuScreen>();
			return ChooseOpponents(harness, opponents);
		}

		static GameplayScreen ChooseOpponents(GameHarness harness, int opponents)
		{
			harness.Press(Keys.Enter);
			harness.WaitFor<SinglePlayerScreen>();
			for (int i = 1; i < opponents; i++)
				harness.Press(Keys.Down);
			harness.Press(Keys.Enter);
			return harness.WaitFor<GameplayScreen>();
		}

		/// <summary>One update of the screen, FrameTime of game time, without drawing.</summary>
		static void Frame(GameplayScreen screen)
		{
			screen.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(FrameTime)), false, false);
		}

		static void Run(GameplayScreen screen, PlayFieldView table, Func<bool> until, float maxSeconds)
		{
			for (float time = 0; !until(); time += FrameTime)
			{
				Assert.True(time < maxSeconds, "Timed out; state " + table.State + "/" + table.DealPhase);
				Frame(screen);
			}
		}

		[Fact]
		public void AGameAgainstTheComputerPlaysARoundToItsEnd()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				GameplayScreen screen = StartGame(harness, 1);
				PlayFieldView table = PlayFieldView.Of(screen);
				Assert.Equal(2, table.Players.Count);

				Run(screen, table, () => table.State == "Dealing" && table.Boneyard.Count == PlayField.TotalNumTiles, 10);
				Run(screen, table, () => table.State == "Playing", 200);
				Assert.All(table.Players, p => Assert.Equal(PlayField.NumTilesPerPlayer, p.NumTiles));
				int highest = table.Players.Max(p => p.GetMaxValor());

				// Every tile laid matches the end it joins, and each player's score follows the
				// All Fives count of the board after each of its moves.
				int[] expected = new int[2];
				HashSet<DominoTile> board = new HashSet<DominoTile>();
				while (table.State == "Playing")
				{
					Dictionary<OpenEnd, int> before = table.OpenEnds.ToDictionary(e => e, e => e.Number);
					Frame(screen);
					DominoTile placed = table.Tiles.FirstOrDefault(t => t.Usable == DominoTile.State.Used && !board.Contains(t));
					if (placed == null)
						continue;
					board.Add(placed);
					if (board.Count == 1)
						Assert.Equal(highest, placed.Valor);
					else
					{
						OpenEnd end = table.OpenEnds.Single(e => e.Tile == placed && before.ContainsKey(e));
						Assert.Equal(end.Number, placed.HasNumber(before[end]));
					}
					int points = PlayFieldView.AllFives(table.OpenEnds, table.Spinner);
					int player = table.Current;
					if (points > 0)
						Assert.NotNull(table.Get<ScoreEffectEx>("scoreEffect"));
					if (points >= Player.MinOnBoardScore || points > 0 && expected[player] > 0)
						expected[player] += points;
				}

				// The round ends on an empty hand or a blocked board; the winner's bonus is the
				// others' pips, rounded to five, once he has a score.
				Assert.Equal("RoundOver", table.State);
				Assert.Equal(expected, table.Players.Select(p => p.Score));
				int[] sums = table.Players.Select(p => p.GetHandSum()).ToArray();
				int winner = table.Players.FindByValue(table.Players.FirstOrDefault(p => p.NumTiles == 0));
				if (winner < 0)
					winner = sums[0] == sums[1] ? -1 : (sums[0] < sums[1] ? 0 : 1);
				WinningAnim winning = table.Get<WinningAnim>("winningAnim");
				Assert.Same(winner >= 0 ? table.Players[winner] : null, winning.Winner);
				if (winner >= 0 && expected[winner] > 0)
					expected[winner] += PlayFieldView.RoundToFive(sums.Sum() - sums[winner]);

				// The summary comes up (drawn once), then the next round is dealt.
				Run(screen, table, () => (float)PlayFieldView.Get(winning, "phase") >= 7.1f, 60);
				harness.Step();
				Run(screen, table, () => table.State != "RoundOver", 60);
				Assert.Equal(2, table.Field.RoundNumber);
				Assert.Equal(expected, table.Players.Select(p => p.Score));
			}
		}

		[Fact]
		public void TheHumanPlaysWithTheKeyboardAndAnIdleTurnPlaysItself()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				GameplayScreen screen = StartGame(harness, 1);
				PlayFieldView t = PlayFieldView.Of(screen);

				// The computer has laid 1-0 and 0-5: ends 1 and 5. The human's turn.
				t.Deal(new[] { t.Tile(1, 2), t.Tile(3, 3), t.Tile(5, 1) }, new[] { t.Tile(5, 3), t.Tile(6, 6) });
				t.Lay(1, t.Tile(1, 0));
				t.Lay(1, t.Tile(0, 5), e => e.Number == 0);
				t.Set("beginWithHighestValue", false);
				t.Call("StartTurn", false);
				Assert.Equal(0, t.Current);

				// Left and right go through the tiles that can be played (3-3 cannot).
				Assert.Same(t.Tile(5, 1), t.Get<DominoTile>("crtSelectedTile"));
				harness.Press(Keys.Left);
				Assert.Same(t.Tile(1, 2), t.Get<DominoTile>("crtSelectedTile"));
				harness.Press(Keys.Right);
				Assert.Same(t.Tile(5, 1), t.Get<DominoTile>("crtSelectedTile"));

				// Space lifts it; then left and right choose the end, and space lays it there.
				harness.Press(Keys.Space);
				for (int i = 0; i < 60 && !t.Tile(5, 1).AnimIsWobble; i++)
					harness.Step();
				OpenEnd first = t.Get<OpenEnd>("crtOpenEnd");
				harness.Press(Keys.Right);
				Assert.NotSame(first, t.Get<OpenEnd>("crtOpenEnd"));
				if (t.Get<OpenEnd>("crtOpenEnd").Number != 1)
					harness.Press(Keys.Right);
				OpenEnd one = t.Get<OpenEnd>("crtOpenEnd");
				Assert.Equal(1, one.Number);
				harness.Press(Keys.Space);
				Assert.Same(t.Tile(5, 1), one.Tile);
				Assert.Equal(2, t.Players[0].NumTiles);
				Run(screen, t, () => t.Players[0].Score == 10, 10);    // 5 + 5

				// In the computer's turn, Y arranges the hand: the last tile moves left (keys wait
				// for the hand to stand still).
				Run(screen, t, () => t.Current == 1, 5);
				Func<bool> still = () => t.Players[0].AllTilesAnimOver();
				foreach (Keys key in new[] { Keys.Y, Keys.Left, Keys.Y })
				{
					Run(screen, t, still, 5);
					harness.Press(key);
				}
				Assert.Equal(new[] { t.Tile(3, 3), t.Tile(1, 2) }, t.Hand(0));
				Assert.Null(t.Get<DominoTile>("arrangeTile"));

				// The computer lays 5-3; the idle human's 3-3 is laid for him after 20 s.
				Run(screen, t, () => t.Current == 0 && t.Get<float>("crtTransitionTime") <= 0, 20);
				Run(screen, t, () => t.Get<float>("timeGoToNext") < 1, 20);
				Assert.Equal(2, t.Players[0].NumTiles);
				Run(screen, t, () => t.Players[0].NumTiles == 1, 2);
				Assert.Contains(t.OpenEnds, e => e.Tile == t.Tile(3, 3));
			}
		}

		[Fact]
		public void PauseResumesRestartsAndQuits()
		{
			using (GameHarness harness = new GameHarness(false))
			{
				// Back on the opponents menu returns to the main menu.
				harness.Press(Keys.Escape);
				harness.WaitFor<MainMenuScreen>();
				harness.Press(Keys.Enter);
				harness.WaitFor<SinglePlayerScreen>();
				harness.Press(Keys.Up);
				harness.Press(Keys.Enter);
				harness.WaitFor<MainMenuScreen>();
				GameplayScreen screen = ChooseOpponents(harness, 3);
				PlayFieldView t = PlayFieldView.Of(screen);
				Assert.Equal(4, t.Players.Count);

				// While paused the game stands still; Resume goes on with it.
				Run(screen, t, () => t.DealPhase == "ChooseOrder" && t.Current == 0 && t.Get<float>("timeGoToNext") < 7, 30);
				harness.Press(Keys.Escape);
				harness.WaitFor<PauseMenuScreen>();
				float left = t.Get<float>("timeGoToNext");
				harness.Step(10);
				Assert.Equal(left, t.Get<float>("timeGoToNext"));
				harness.Press(Keys.Enter);
				harness.WaitFor<GameplayScreen>();
				harness.Step(10);
				Assert.True(t.Get<float>("timeGoToNext") < left);

				// Restart Game deals a new game.
				Run(screen, t, () => t.Players[0].NumTiles == 1, 10);
				Player human = t.Players[0];
				harness.Press(Keys.Escape);
				harness.WaitFor<PauseMenuScreen>();
				harness.Press(Keys.Down);
				harness.Press(Keys.Enter);
				harness.WaitFor<GameplayScreen>();
				Assert.NotSame(human, t.Players[0]);
				Assert.All(t.Players, p => Assert.Equal(0, p.NumTiles));
				Assert.Equal(1, t.Field.RoundNumber);

				// Quit Game asks first; Yes returns to the main menu.
				harness.Press(Keys.Escape);
				harness.WaitFor<PauseMenuScreen>();
				harness.Press(Keys.Up);
				harness.Press(Keys.Enter);
				harness.WaitFor<MessageBoxScreen>();
				harness.Press(Keys.Enter);
				harness.WaitFor<MainMenuScreen>();
			}
		}
	}

	/// <summary>One game for the rule tests, which each build a PlayField of their own.</summary>
	public sealed class SinglePlayerGameFixture : IDisposable
	{
		internal readonly GameHarness Harness = new GameHarness(false);

		public void Dispose()
		{
			Harness.Dispose();
		}
	}

	/// <summary>
	/// The rules a single-player game rests on, in positions built with the PlayField's own tiles
	/// and methods, run through PlayField.Update.
	/// </summary>
	[Collection("MonoGame")]
	public sealed class SinglePlayerRulesTests : IClassFixture<SinglePlayerGameFixture>
	{
		readonly GameHarness harness;

		public SinglePlayerRulesTests(SinglePlayerGameFixture fixture)
		{
			harness = fixture.Harness;
		}

		PlayField NewField(int opponents)
		{
			return new PlayField(harness.ScreenManager, null, PlayerIndex.One, opponents);
		}

		static void Press(PlayFieldView view, Keys key)
		{
			InputState input = new InputState();
			input.CurrentKeyboardState = new KeyboardState(key);
			view.Field.HandlePlayerInput(input, PlayerIndex.One);
		}

		[Fact]
		public void AllFivesCountsTheOpenEnds()
		{
			using (PlayField field = NewField(1))
			{
				PlayFieldView t = new PlayFieldView(field);
				t.Deal();

				// A first double is the spinner: four ends, counted as both halves.
				t.Lay(0, t.Tile(5, 5));
				Assert.Same(t.Tile(5, 5), t.Spinner);
				Assert.Equal(4, t.OpenEnds.Count);
				Assert.Equal(10, t.Score());
				t.Lay(0, t.Tile(5, 3));
				Assert.Equal(0, t.Score());             // 3 + 10
				// Its lateral sides take no tile while a main side is open.
				t.Call("SetResetAttachDataOnOpenEnds", t.Tile(5, 2));
				Assert.Equal(new[] { 2 }, t.OpenEnds.Where(e => e.AttachData != null).Select(e => e.SpinnerSide));
				t.Lay(0, t.Tile(5, 2));
				Assert.Equal(5, t.Score());             // 3 + 2: the spinner no longer counts
				t.Lay(0, t.Tile(5, 1));
				Assert.Equal(0, t.Score());             // 3 + 2 + 1 on a lateral side
				t.Lay(0, t.Tile(5, 4));
				Assert.Equal(10, t.Score());            // 3 + 2 + 1 + 4
				// A double at an end counts both halves.
				t.Lay(0, t.Tile(4, 4));
				Assert.Equal(0, t.Score());             // 3 + 2 + 1 + 8
				t.Lay(0, t.Tile(1, 1));
				Assert.Equal(15, t.Score());            // 3 + 2 + 2 + 8

				// A double laid later in the line becomes the spinner there.
				t.Deal();
				t.Lay(0, t.Tile(6, 2));
				t.Lay(0, t.Tile(2, 2), e => e.Number == 2);
				Assert.Same(t.Tile(2, 2), t.Spinner);
				Assert.Equal(10, t.Score());            // 6 + 4
				t.Call("SetResetAttachDataOnOpenEnds", t.Tile(2, 3));
				Assert.Equal(new[] { t.Tile(2, 2) }, t.OpenEnds.Where(e => e.AttachData != null).Select(e => e.Tile));
				t.Lay(0, t.Tile(2, 3), e => e.Number == 2);
				Assert.Equal(0, t.Score());             // 6 + 3
				t.Lay(0, t.Tile(2, 1));
				Assert.Equal(10, t.Score());            // 6 + 3 + 1 on a lateral side
			}
		}

		[Fact]
		public void TheHighestTileBeginsAndThenTheRoundWinner()
		{
			using (PlayField field = NewField(1))
			{
				PlayFieldView t = new PlayFieldView(field);

				// The computer holds the highest tile (a double beats any other), so it begins with
				// it, though another tile would score.
				t.Deal(new[] { t.Tile(6, 5), t.Tile(1, 2) }, new[] { t.Tile(6, 4), t.Tile(3, 3), t.Tile(2, 4) });
				t.Call("StartTurn", true);
				Assert.Equal(1, t.Current);
				t.RunUntil(() => t.OpenEnds.Count > 0, 5);
				Assert.Same(t.Tile(3, 3), t.OpenEnds[0].Tile);

				// The human holding it may play that tile only.
				t.Deal(new[] { t.Tile(6, 5), t.Tile(6, 6), t.Tile(1, 2) }, new[] { t.Tile(3, 3) });
				t.Call("StartTurn", true);
				Assert.Equal(0, t.Current);
				Assert.Equal(new[] { t.Tile(6, 6) }, t.Hand(0).Where(x => x.IsInteractive));

				// The computer wins the round by playing its last tile; it begins the next round.
				t.Deal(new[] { t.Tile(6, 6), t.Tile(1, 2) }, new[] { t.Tile(4, 0) });
				t.Lay(0, t.Tile(4, 4));
				t.Set("beginWithHighestValue", false);
				t.Set("crtTransitionTime", 0.1f);
				t.RunUntil(() => t.State == "RoundOver", 10);
				Assert.Same(t.Players[1], t.Get<WinningAnim>("winningAnim").Winner);
				t.RunUntil(() => t.State == "Playing", 300);
				Assert.Equal(2, field.RoundNumber);
				Assert.Equal(1, t.Current);
				Assert.All(t.Hand(1), x => Assert.NotEqual(DominoTile.State.TurnedSide, x.Usable));
			}
		}

		[Fact]
		public void APlayerWithNoMoveDrawsAndIsSkippedWhenTheBoneyardIsEmpty()
		{
			using (PlayField field = NewField(1))
			{
				PlayFieldView t = new PlayFieldView(field);
				t.Deal(new[] { t.Tile(4, 4), t.Tile(3, 4) }, new[] { t.Tile(1, 2), t.Tile(2, 3), t.Tile(1, 3) });
				t.Lay(1, t.Tile(6, 6));
				t.Set("beginWithHighestValue", false);
				t.Boneyard.Clear();
				t.Boneyard.Add(t.Tile(1, 1));
				t.Boneyard.Add(t.Tile(2, 2));
				t.Boneyard.Add(t.Tile(6, 0));
				t.Set("crtTransitionTime", 0.1f);

				// The human has no 6: the boneyard comes out and he picks with the keyboard, from
				// the middle tile; he draws until he can play.
				Func<bool> picking = () => t.DealPhase == "ChoosePlayTiles" && t.Get<int>("dealCrtBoneyardTileIdx") >= 0;
				t.RunUntil(picking, 10);
				Assert.Equal(0, t.Current);
				Press(t, Keys.Left);
				Press(t, Keys.Space);
				Assert.Contains(t.Tile(1, 1), t.Hand(0));
				t.RunUntil(picking, 10);
				Assert.Equal(new[] { t.Tile(2, 2), t.Tile(6, 0) }, t.Boneyard);
				Press(t, Keys.Space);
				t.RunUntil(() => t.DealPhase == "None", 10);
				Assert.Equal(new[] { t.Tile(6, 0) }, t.Hand(0).Where(x => x.IsInteractive));
				t.RunUntil(() => t.OpenEnds.Any(e => e.Tile == t.Tile(6, 0)), 25);

				// The computer draws the last tile, still has no move, and is skipped; so is the
				// human then.
				t.RunUntil(() => t.Current == 1, 5);
				t.RunUntil(() => t.Current == 0, 20);
				Assert.Equal(0, t.Boneyard.Count);
				Assert.Equal(4, t.Players[1].NumTiles);
				Assert.Equal(2, t.Tiles.Count(x => x.Usable == DominoTile.State.Used));
				Assert.Equal(2, t.Get<int>("noMovesIteration"));
			}
		}
	
		[Fact]
		public void ABlockedRoundGoesToTheLowestHandUnlessTied()
		{
			using (PlayField field = NewField(2))
			{
				PlayFieldView t = new PlayFieldView(field);

				// Nobody holds a 6 and the boneyard is empty: each is skipped in turn, then the
				// lowest hand (4 pips) wins the others' 7 + 11 pips rounded to 20.
				t.Deal(new[] { t.Tile(0, 1), t.Tile(1, 2) }, new[] { t.Tile(0, 2), t.Tile(2, 3) }, new[] { t.Tile(1, 4), t.Tile(2, 4) });
				t.Lay(0, t.Tile(6, 6));
				t.Set("beginWithHighestValue", false);
				t.BoneyardOnly();
				t.Players[0].AddScore(10);
				t.Set("crtTransitionTime", 0.1f);
				List<PlayField.OutputMessage> messages = t.RunUntil(() => t.State == "RoundOver", 10);
				Assert.Contains(PlayField.OutputMessage.WonRound, messages);
				Assert.Same(t.Players[0], t.Get<WinningAnim>("winningAnim").Winner);
				t.RunUntil(() => t.State != "RoundOver", 60);
				Assert.Equal(new[] { 30, 0, 0 }, t.Players.Select(p => p.Score));

				// After a block the next round begins with the highest tile again.
				t.RunUntil(() => t.State == "Playing", 300);
				Assert.Equal(t.Players.Max(p => p.GetMaxValor()), t.Players[t.Current].GetMaxValor());

				// Two lowest hands alike: nobody wins the round.
				t.Deal(new[] { t.Tile(0, 1), t.Tile(1, 2) }, new[] { t.Tile(0, 4) }, new[] { t.Tile(3, 4) });
				t.Lay(0, t.Tile(6, 6));
				t.BoneyardOnly();
				t.Players[0].AddScore(10);
				t.Set("crtTransitionTime", 0.1f);
				messages = t.RunUntil(() => t.State == "RoundOver", 10);
				Assert.DoesNotContain(PlayField.OutputMessage.WonRound, messages);
				Assert.Null(t.Get<WinningAnim>("winningAnim").Winner);
				t.RunUntil(() => t.State != "RoundOver", 60);
				Assert.Equal(new[] { 10, 0, 0 }, t.Players.Select(p => p.Score));

				// An abandoned player's hand has gone back to the boneyard: his empty hand does not
				// take the round, the lowest hand of those still playing does.
				t.Deal(new[] { t.Tile(0, 1), t.Tile(1, 2) }, new[] { t.Tile(0, 2), t.Tile(2, 3) }, new DominoTile[0]);
				t.Lay(0, t.Tile(6, 6));
				t.BoneyardOnly();
				t.Call("OnPlayerAbandon", t.Players[2]);
				t.Set("crtTransitionTime", 0.1f);
				t.RunUntil(() => t.State == "RoundOver", 20);
				Assert.Same(t.Players[0], t.Get<WinningAnim>("winningAnim").Winner);
			}
		}

		[Fact]
		public void ReachingTwoHundredEndsTheGameAndANewOneFollows()
		{
			using (PlayField field = NewField(1))
			{
				PlayFieldView t = new PlayFieldView(field);
				t.Deal(new[] { t.Tile(1, 2), t.Tile(5, 5) }, new[] { t.Tile(3, 3), t.Tile(0, 1) });
				t.Players[0].AddScore(190);
				Player human = t.Players[0];

				// The idle human's opening 5-5 scores 10 (played for him after 20 s).
				t.Call("StartTurn", true);
				List<PlayField.OutputMessage> messages = t.RunUntil(() => t.State == "GameOver", 60);
				Assert.Equal(200, human.Score);
				Assert.Equal(new[] { PlayField.OutputMessage.WonRound, PlayField.OutputMessage.WonGame }, messages);
				WinningAnim winning = t.Get<WinningAnim>("winningAnim");
				Assert.Same(human, winning.Winner);
				Assert.True((bool)PlayFieldView.Get(winning, "gameWon"));   // the summary is the game's

				t.RunUntil(() => t.State != "GameOver", 10);
				Assert.NotSame(human, t.Players[0]);
				Assert.Equal(1, field.RoundNumber);
				Assert.All(t.Players, p => Assert.Equal(0, p.Score));
			}
		}

		[Fact]
		public void TheOrderTilesSetTheDrawingOrder()
		{
			using (PlayField field = NewField(3))
			{
				PlayFieldView t = new PlayFieldView(field);
				field.PrepareStartGame();

				// Each player picks one tile in seat order; the highest of those picks his seven
				// tiles first, and the rest are dealt out.
				List<int> orderPicks = new List<int>(), draws = new List<int>(), dealt = new List<int>();
				int[] counts = new int[4];
				DominoTile[] orderTiles = null;
				t.RunUntil(() =>
				{
					for (int p = 0; p < 4; p++)
					{
						if (t.Players[p].NumTiles > counts[p])
							(t.DealPhase == "ChooseOrder" ? orderPicks : t.DealPhase == "ChoosePlayTiles" ? draws : dealt).Add(p);
						counts[p] = t.Players[p].NumTiles;
					}
					if (orderTiles == null && t.DealPhase == "AnimationChooseOrder")
						orderTiles = t.Players.Select(p => p.GetTile(0)).ToArray();
					return t.State == "Playing";
				}, 300);

				Assert.Equal(new[] { 0, 1, 2, 3 }, orderPicks);
				int[] order = Enumerable.Range(0, 4).OrderByDescending(p => orderTiles[p].Valor).ToArray();
				Assert.Equal(order[0], draws[0]);
				Assert.Equal(PlayField.NumTilesPerPlayer, draws.Count(p => p == order[0]));
				Assert.DoesNotContain(order[0], dealt);
				Assert.All(t.Players, p => Assert.Equal(PlayField.NumTilesPerPlayer, p.NumTiles));
				Assert.Equal(0, t.Boneyard.Count);

				// The holder of the highest tile begins.
				Assert.Equal(t.Players.Max(p => p.GetMaxValor()), t.Players[t.Current].GetMaxValor());
			}
		}

		[Fact]
		public void TheComputerPlaysItsOnlyTileWhereItScores()
		{
			using (PlayField field = NewField(1))
			{
				PlayFieldView t = new PlayFieldView(field);

				// Ends 1 and 5; the computer can play 5-1 only. On the 1 it leaves 5 + 5 = 10,
				// on the 5 it would leave 1 + 1.
				t.Deal(new[] { t.Tile(3, 3) }, new[] { t.Tile(5, 1), t.Tile(2, 2), t.Tile(3, 4) });
				t.Lay(0, t.Tile(1, 0));
				t.Lay(0, t.Tile(0, 5), e => e.Number == 0);
				t.Set("beginWithHighestValue", false);
				t.Set("crtTransitionTime", 0.1f);
				t.RunUntil(() => t.OpenEnds.Any(e => e.Tile == t.Tile(5, 1)), 10);
				Assert.Equal(10, t.Score());
			}
		}
	}
}
