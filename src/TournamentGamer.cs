namespace Domino
{
    /// <summary>
    /// A gamer registered in the tournament, known by gamertag. PlayField seats no gamer that is
    /// spectating.
    /// </summary>
    sealed class TournamentGamer
    {
        public TournamentGamer(string gamertag)
        {
            Gamertag = gamertag;
        }

        public string Gamertag { get; private set; }

        /// <summary>
        /// Lost a game, or was missing when a game started. A gamer that is out only watches.
        /// </summary>
        public bool IsOut { get; set; }

        /// <summary>
        /// Takes no seat in the current game: out, or not among the first TableSize gamers still in.
        /// </summary>
        public bool IsSpectating { get; set; }
    }
}
