/*
 * Names a session's mode: regular play or three tournament kinds.
 */
namespace Domino {   
    enum SessionGameMode : int
    {
    	Regular,
    	TournamentLobbyFirst,
    	TournamentLobby,
    	TournamentGame
    }

}
