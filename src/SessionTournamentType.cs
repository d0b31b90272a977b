/*
 * Names the two tournament kinds, generic and exclusive, as integers.
 */
namespace Domino {   
    enum SessionTournamentType : int
    {
        Generic,
        Exclusive
     }

}
