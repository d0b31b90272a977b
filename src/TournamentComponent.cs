using System.Collections.Generic;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// The tournament in progress. Its state is static, so it outlives the sessions: a tournament
    /// is a chain of sessions (one at a time), its lobby and games, tied by TournamentId.
    /// The gamers are kept in registration order, the creator first. Each game seats the first
    /// TableSize gamers still in; when it ends, the other gamers of that table are out. Every
    /// machine gets the same list from the host, so every machine seats the same table.
    /// </summary>
    static class TournamentComponent
    {
        #region Fields and Properties

        static List<TournamentGamer> gamers = new List<TournamentGamer>();

        public static bool IsTournamentOn { get; private set; }

        public static int TournamentId { get; private set; }

        public static SessionTournamentType TournamentType { get; private set; }

        /// <summary>
        /// Gamers seated at each game (2, 3 or 4), the creator's choice.
        /// </summary>
        public static int TableSize { get; private set; }

        /// <summary>
        /// Number of games started so far; the RoomId of the current game.
        /// </summary>
        public static int GameNumber { get; private set; }

        public static IList<TournamentGamer> Gamers
        {
            get { return gamers; }
        }

        /// <summary>
        /// The creator, who hosts the lobby and every game; null until the list is known.
        /// </summary>
        public static string HostGamertag
        {
            get { return gamers.Count > 0 ? gamers[0].Gamertag : null; }
        }

        /// <summary>
        /// The last gamer still in once a game has been played, otherwise null.
        /// </summary>
        public static TournamentGamer Winner
        {
            get
            {
                if (GameNumber == 0)
                    return null;

                TournamentGamer winner = null;
                foreach (TournamentGamer gamer in gamers)
                {
                    if (!gamer.IsOut)
                    {
                        if (winner != null)
                            return null;
                        winner = gamer;
                    }
                }
                return winner;
            }
        }

        #endregion

        #region Starting and Ending

        public static void Start(int tournamentId, SessionTournamentType tournamentType, int tableSize)
        {
            IsTournamentOn = true;
            TournamentId = tournamentId;
            TournamentType = tournamentType;
            TableSize = tableSize;
            GameNumber = 0;
            gamers.Clear();
        }

        /// <summary>
        /// Ends the tournament for this machine. The list stays, for showing it.
        /// </summary>
        public static void End()
        {
            IsTournamentOn = false;
        }

        #endregion

        #region Gamers

        public static TournamentGamer FindTournamentGamerByTag(string gamertag)
        {
            foreach (TournamentGamer gamer in gamers)
                if (gamer.Gamertag == gamertag)
                    return gamer;
            return null;
        }

        /// <summary>
        /// Host, while registration is open: a gamer joined the lobby.
        /// </summary>
        public static void Register(string gamertag)
        {
            if (FindTournamentGamerByTag(gamertag) == null)
            {
                gamers.Add(new TournamentGamer(gamertag));
                Seat();
            }
        }

        /// <summary>
        /// Host, while registration is open: a gamer left the lobby.
        /// </summary>
        public static void Unregister(string gamertag)
        {
            gamers.Remove(FindTournamentGamerByTag(gamertag));
            Seat();
        }

        /// <summary>
        /// Host: the next game starts with the gamers present in the lobby; a gamer missing is out.
        /// Returns false when fewer than two gamers are still in (then one of them may be the
        /// winner).
        /// </summary>
        public static bool BeginGame(ICollection<string> presentGamertags)
        {
            int count = 0;
            foreach (TournamentGamer gamer in gamers)
            {
                if (!presentGamertags.Contains(gamer.Gamertag))
                    gamer.IsOut = true;
                if (!gamer.IsOut)
                    count++;
            }

            Seat();
            if (count < 2)
                return false;

            GameNumber++;
            return true;
        }

        /// <summary>
        /// Called by PlayField on every machine when a tournament game ends: the other gamers of the
        /// table are out. When the winner was not seated (an AI player), nobody is out. The local
        /// gamertag is not needed, since every machine knows the whole table.
        /// </summary>
        public static void SetTournamentGameResult(string winnerGamertag, string localGamertag)
        {
            TournamentGamer winner = FindTournamentGamerByTag(winnerGamertag);
            if (winner == null || winner.IsSpectating)
                return;

            foreach (TournamentGamer gamer in gamers)
                if (!gamer.IsSpectating && gamer != winner)
                    gamer.IsOut = true;

            Seat();
        }

        /// <summary>
        /// Seats the first TableSize gamers still in; all the others spectate.
        /// </summary>
        static void Seat()
        {
            int freeSeats = TableSize;
            foreach (TournamentGamer gamer in gamers)
            {
                gamer.IsSpectating = gamer.IsOut || freeSeats == 0;
                if (!gamer.IsSpectating)
                    freeSeats--;
            }
        }

        #endregion

        #region State Packets

        /// <summary>
        /// The host's state, sent to the other gamers: the game number and the ordered gamers.
        /// </summary>
        public static void WriteState(PacketWriter packetWriter)
        {
            packetWriter.Write(GameNumber);
            packetWriter.Write(gamers.Count);
            foreach (TournamentGamer gamer in gamers)
            {
                packetWriter.Write(gamer.Gamertag);
                packetWriter.Write(gamer.IsOut);
            }
        }

        /// <summary>
        /// Takes the host's state in place of this machine's.
        /// </summary>
        public static void ReadState(PacketReader packetReader)
        {
            GameNumber = packetReader.ReadInt32();
            int count = packetReader.ReadInt32();
            gamers.Clear();
            for (int i = 0; i < count; i++)
            {
                TournamentGamer gamer = new TournamentGamer(packetReader.ReadString());
                gamer.IsOut = packetReader.ReadBoolean();
                gamers.Add(gamer);
            }
            Seat();
        }

        #endregion
    }
}
