/*
 * Names session properties, such as game mode, tournament details and room.
 */
namespace Domino {   
    enum SessionProp : int
    {
        GameMode,
        TournamentId,
        TournamentType, //normal, exclusive
        TournamentGamers,
        RoomId,
        OptionScoreOnBoard,   
    }

}
