/*
 * Runs a dominoes match on a tilted 3D field, either offline against AI opponents or among the
 * gamers of a network session. Update drives a state machine from ticket collection (Preparing)
 * and seed exchange (Syncing) through dealing from an animated boneyard, turn play and round and
 * game endings. HandlePlayerInput feeds it mouse, keyboard or controller moves, and Draw renders
 * the result. The shared state is the fixed 28-tile array, the boneyard, the open ends and the
 * seated players. Remote moves arrive as 9-byte packages that are queued and replayed on the
 * sender's turn, and a host-sent seed keeps random layouts and deals identical on all peers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Input.Touch;
using System.Runtime.InteropServices;

namespace Domino
{
    /// <summary>
    /// Owns every tile and all per-round state. The constructor must run before PrepareStartGame,
    /// which leads to the first StartRound. After that, Update, HandlePlayerInput and Draw are
    /// called each frame. Dispose unhooks the session event and releases the players and renderers.
    /// </summary>
    sealed class PlayField : IDisposable
    {        
        #region types, public fields, constants
        /// <summary>
        /// Update returns one of these each frame. WonRound and WonGame are queued in crtOutputMsg,
        /// while ReturnToLobby is returned directly.
        /// </summary>
        public enum OutputMessage
        {
            None,
            Scored,
            ScoredBig,
            ScoredBiggest,
            WonRound,
            WonGame,
            ReturnToLobby
        }

        /// <summary>
        /// QueryState is the default value of the state field. Until PrepareStartGame runs, Update
        /// and HandlePlayerInput therefore skip all game logic.
        /// </summary>
        enum State
        {
            QueryState,
            Preparing,
            Syncing,
            Dealing,
            Playing,
            RoundOver,
            GameOver
        }

        /// <summary>
        /// Upper bound for seats. Tickets beyond four are not seated, and PlayersPos holds exactly
        /// four corners.
        /// </summary>
        public const int MaxNumPlayers = 4;
        /// <summary>
        /// Size of a double-six set. The constructor creates one tile per pair i &lt;= j over 0..6,
        /// which gives 7*8/2 = 28.
        /// </summary>
        public const int TotalNumTiles = 28;
        /// <summary>
        /// Hand size after dealing. Choosing ends once the first chooser holds this many tiles, and
        /// AutoDeal fills the other hands.
        /// </summary>
        public const int NumTilesPerPlayer = 7;
        /// <summary>
        /// A player whose Score reaches this ends the round at once in CheckForEndRound. A round
        /// winner at or above it ends the game.
        /// </summary>
        public const int MinScoreToWinGame = 200;

        /// <summary>
        /// Seconds before a player without moves is passed. It is also the score-effect time when
        /// the score cannot be added.
        /// </summary>
        const float SkipPlayerTime = 1.5f;

        /* @time	Timpul limita per jucator pentru a pune o piesa. */
        const float TimeLimitPerPlayer  = 20f;

        /* @time	Intr-o runda de deal fiecare player trebuie sa aleaga piesa
           @desc    intr-un interval de timp dat. Timpul e limita per rand.
         */
        const float ChooseTileTimeLimit = 8f;

        /* @time	Timpul de asteptare la inceputul rundei, inainte de desfasurarea boneyardului. */
        const float RoundStartTime      = 2f;

        /* @time	Timpul de asteptare dupa terminarea unei runde. */
        const float RoundEndingTime     = 2f;
        /// <summary>
        /// Countdown in GameOver before returning to the lobby or starting the next game.
        /// </summary>
        const float GameEndingTime      = 4f;

        /* @time	Tranzitionarea de la ecranul de inceput spre joc. */
        const float PrepareTime         = 6f;

        /// <summary>
        /// Animation time for a tile travelling from the boneyard to a hand. It is also used when
        /// hands are revealed at round end.
        /// </summary>
        const float DealTileTime        =  .8f;
        /// <summary>
        /// Pause between successive deals, and the per-item time for the flying score numbers.
        /// </summary>
        const float DealNextTileTime    =  .2f;
        /// <summary>
        /// Duration passed to TranslateRotatePlace for each tile laid on the field.
        /// </summary>
        const float MinPlaceTileTime    =  .7f;
        /// <summary>
        /// Swap and flip time while arranging. It is also the delay before the AI chooses, and the
        /// last stretch of a turn in which arranging is refused.
        /// </summary>
        const float ArrangeTileTime     =  .1f;

        /* @speed   Speed-ul pieselor cand se misca repozitionandu-se.
         */
        const float TileSpeed           = 41.6f;

        /* @speed  Viteza miscarii terenului cand se reajusteaza pozitia lui. */
        /* @speed  Viteza miscarii terenului cand se deplaseaza ca boneyardul sa iasa la iveala. */
        const float FieldLowMoveSpeed   = 10f;
        /// <summary>
        /// Both speeds are in field units per second, because SendFieldTo divides the travelled
        /// distance by them to get a duration. The high speed drives boneyard transitions and the
        /// low one boundary adjustments.
        /// </summary>
        const float FieldHighMoveSpeed  = 100f;

        /* @time   */
        const float RetractBoneyardTime = 0.7f;

        /* @time   */
        const float DisplayOrderTilesTime = 4.7f;

        /* @time   Cat dureaza animatia de indepartare a pieselor folosite la stabilirea ordinii. */
        const float RemoveOrderTilesTime = 1f;

        /* @time  Tranzitia butonului de ticket */
        const float TicketAnimTime     = 0.35f;

        /* @const   Pentru indicarea faptului ca jucatorul curent nu are nicio miscare,
                    din boneyard trebuie luata o piesa pentru a avea vreo miscare.
           @desc    S-a ales o valoare negativa ca sa nu se confunde cu valorile pozitive
                    ele avand alta semnificatie. */
        const int DealCheckHasMove     = -20;

        /* @const   Marcheaza asteptarea retragerii playerilor abandonati inainte de trecerea la urmatorul player. */
        const float WaitRetractAbandonedPlayers = 3456f;

        /* @const   */
        const float WaitRearrangePlayer = 4567f;

        /* @const   Timpul de asteptare dintre operatiile efectuate in retea. */
        const float NetResponseWaitTime = 0.1f;

        /* @const   Indica de cat e abaterea pe axa - Y cand e selectata o piesa. */
        const float YIndentSelectedTile = 0.52f;

        /* @const   Unghiul de inclinare a terenului in jurul axei - X */
        const float FieldInclineAngle   = 0.3926991f;

        /* @const   Distanta pe axa - Y dintre centrul terenului si centrul piesei 
                    cand se face o legatura. */
        const float FieldTilesOffsetY   = 2.6f;

        /* @const    */
        const float FieldZTransition    = -20f;
        /// <summary>
        /// Added to the target Z each time AdjustToBoundaries finds the played tiles larger than
        /// the screen area, so the field moves away step by step.
        /// </summary>
        const float FieldZIncStep       = - 5f;

        /* ---------------------------------------------------------------------------------- */

        const int NumBoneyardTilesX     = 8;
        /// <summary>
        /// The layout code fills up to eight columns over five rows: 4, 6, 8, 6 and 4 tiles, which
        /// adds up to the 28 tiles.
        /// </summary>
        const int NumBoneyardTilesY     = 5;
        /// <summary>
        /// Spacing between boneyard slots along a row, and also the step between rows.
        /// </summary>
        const float DistBetweenBoneyardTiles = 5.72f;
        /// <summary>
        /// Grid extent: 8 * 5.72 = 45.76 wide and 5 * 5.72 = 28.6 high.
        /// </summary>
        const float InternalBoneyardWidth = NumBoneyardTilesX * DistBetweenBoneyardTiles;
        const float InternalBoneyardHeight = NumBoneyardTilesY * DistBetweenBoneyardTiles;
        /// <summary>
        /// Height the field translation reaches when the boneyard is deployed. IsBoneyardDeployed
        /// compares against it exactly, and order tiles slide down by this amount when removed.
        /// </summary>
        const float BoneyardOffsetY     = 50f;

        /// <summary>
        /// TicketButtonPos interpolates between these Y values with ticketButtonAnim: 20 at 0 and
        /// 200 at 1.
        /// </summary>
        const float TicketButtonPosY1   = 20f;
        const float TicketButtonPosY2   = 200f;
        /// <summary>
        /// Base hit radius, multiplied in IsOverTicketButton by the button's Z scale of 0.5 to 1.
        /// </summary>
        const float TicketButtonRad     = 40f;

        /// <summary>
        /// Offline the human is always seated first, so seat 0 identifies the local player.
        /// </summary>
        const int HumanPlayerIndex      = 0;
        /// <summary>
        /// Sentinel stored in roundIndexNewGame when the host declines a new game. From then on,
        /// Update returns ReturnToLobby before doing anything else.
        /// </summary>
        const int RoundIndexNewGameQuit = -1234;

        /// <summary>
        /// Seat corners in player space. Seating advances the index by one with three or four
        /// players and by two with two, so a pair sits at opposite corners (-1,1) and (1,-1).
        /// </summary>
        static readonly Point[] PlayersPos = new Point[] 
        {
            new Point(-1, 1),
            new Point( 1, 1),
            new Point( 1,-1),
            new Point(-1,-1)
        };

        /* @const   Pozitia boneyardului */
        static readonly float XMinBoneyard  = -20.02f;
        /// <summary>
        /// The first boneyard row sits below the field origin by the deploy offset divided by the
        /// cosine of the field incline. Deploying the field along its up axis therefore brings the
        /// boneyard into view.
        /// </summary>
        static readonly float YMinBoneyard  = 14.04f - BoneyardOffsetY / (float)Math.Cos(FieldInclineAngle);

        public static readonly Color TextMessageColor        = new Color(0,  60, 200);
        public static readonly Color TextTimerColor          = new Color(0,  60, 200);
        public static readonly Color TextInterfaceColor    = new Color(0, 60, 200);
        public static readonly Color TextScoreEffectColor    = new Color(0,  60, 200);

        #endregion
        #region types

        //==============================================================
        struct MutedGamer
        {
            /// <summary>
            /// Id of a remote network gamer; the local gamer gets no entry.
            /// </summary>
            public byte Id;
            /// <summary>
            /// Set when the local player mutes this gamer through MuteGamer.
            /// </summary>
            public bool ByMe;
            /// <summary>
            /// Set when this gamer reports muting us, through ReceiveMute. Voice is sent to them
            /// only while both flags are false.
            /// </summary>
            public bool ByHim;

            public MutedGamer(byte gamerId)
            {
                Id = gamerId;
                ByMe = ByHim = false;
            }
        }
        //==============================================================
        struct Ticket
        {
            /// <summary>
            /// On the host, OrderNumber is the count of tickets held when the request arrived, so
            /// tickets sort by arrival at the host. StartRound seats players in list order.
            /// </summary>
            public byte GamerId;
            public int OrderNumber;

            public Ticket(byte gamerId, int orderNumber)
            {
                GamerId = gamerId;
                OrderNumber = orderNumber;
            }
        }
        //==============================================================
        sealed class PlayerPackage
        {
            /// <summary>
            /// One byte for the flag plus two 32-bit parameters, matching WritePackage and the
            /// reading constructor.
            /// </summary>
            public const int SizeBytes = 9;

            //----------------------------------------------------------
            public enum DescFlag : int
            {
                /// <summary>
                /// Each value travels as one byte, so the numbers must match on every peer. The
                /// History values appear only inside a current-state reply and are turned back into
                /// live flags by the copy constructor.
                /// </summary>
                PlaceFirstTile      = 0,
                PlaceTile           = 1,
                PlaceNone           = 2,
                RandomSeed          = 3,
                ChosenTile          = 4,
                GoodToGo            = 5,
                Abandoned           = 6,
                QueryCurrentState   = 7,
                CurrentState        = 8,
                WantToPlay          = 9,
                CancelPlay          = 10,
                PlayOrderNumber     = 11,
                BeginNewGame        = 12,
                Ticket              = 13,
                HistoryRandomSeed   = 14,
                HistoryPlaceTile    = 15,
                HistoryAbandoned    = 16,
                Mute                = 17,
            }

            //----------------------------------------------------------
            // byte 0            - flag
            // byte [1  .. 4]    - param1
            // byte [5  .. 8]    - param2

            int     playerIndex;
            /// <summary>
            /// playerIndex holds the sender's seat, taken from the peer's Tag when the package is
            /// read. It is -1 for a gamer without a seat.
            /// </summary>
            DescFlag flag;
            int     param1;
            int     param2;
            /// <summary>
            /// Set once a Check method has applied the package, or for echoes of local moves. The
            /// backward scans stop at the first used package.
            /// </summary>
            bool    used;

            public int PlayerIndex
            {
                get { return playerIndex; }
            }
            public DescFlag Flag
            {
                get { return flag; }
            }
            public int Param1
            {
                get { return param1; }
            }
            public int Param2
            {
                get { return param2; }
            }
            public bool Used
            {
                get { return used; }
                set { used = value; }
            }

            //----------------------------------------------------------
            public static void InitializeDebug(DominoTile[] tiles)
            {
            }

            //----------------------------------------------------------
            public static void DisposeDebug()
            {
            }

            //----------------------------------------------------------
            public PlayerPackage(DescFlag flag, int param1, int param2)
            {
                // Builds an outgoing package. Only packages read from the network get a seat
                // index.
                this.flag   = flag;
                this.param1 = param1;
                this.param2 = param2;
            }

            //----------------------------------------------------------
            public PlayerPackage(PlayerPackage package)
            {
                // Turns a history entry back into the live flag it was recorded from.
                // HistoryPlaceTile follows the encoding of SendTilePlacement: param1 -1 means
                // PlaceNone, param2 -1 with a tile index means PlaceFirstTile, and both set means
                // PlaceTile. For example, (5, -1) becomes PlaceFirstTile with tile 5.
                param1 = package.param1;
                param2 = package.param2;
                if(package.flag == DescFlag.HistoryRandomSeed)
                    flag = DescFlag.RandomSeed;
                else if(package.flag == DescFlag.HistoryPlaceTile)
                {
                    if(param1 < 0)
                        flag = DescFlag.PlaceNone;
                    else if(param2 < 0)
                        flag = DescFlag.PlaceFirstTile;
                    else
                        flag = DescFlag.PlaceTile;
                }
                else if(package.flag == DescFlag.HistoryAbandoned)
                    flag = DescFlag.Abandoned;
                else
                    flag = package.flag;
            }

            //----------------------------------------------------------
            public PlayerPackage(PacketReader packetReader, int playerIndex)
            {
                // Reads in the same order WritePackage writes: one flag byte, then param1 and
                // param2.
                this.playerIndex = playerIndex;
                flag    = (DescFlag)packetReader.ReadByte();
                param1  = packetReader.ReadInt32();
                param2  = packetReader.ReadInt32();
            
                DebugWriteData(false);
            }

            //----------------------------------------------------------
            public void WritePackage(PacketWriter packetWriter)
            {
                // The flag goes out as a single byte and the two ints follow, 9 bytes in all.
                packetWriter.Write((byte)flag);
                packetWriter.Write(param1);
                packetWriter.Write(param2);
                DebugWriteData(true);
            }

            //----------------------------------------------------------
            private void DebugWriteData(bool sent)
            {
            }
            //----------------------------------------------------------
        }
        //==============================================================
        enum DealPhase
        {
            /// <summary>
            /// Order within dealing: DeployingBoneyard, then ShuffleBoneyard, then ChooseOrder and
            /// AnimationChooseOrder (on a new game or after a tie), then ChoosePlayTiles,
            /// AutoDealPlayTiles and RetractingBoneyard. While Playing, DeployingBoneyard,
            /// ChoosePlayTiles and RetractingBoneyard are reused for drawing from the boneyard, and
            /// None means a normal turn.
            /// </summary>
            None,
            DeployingBoneyard,
            ShuffleBoneyard,
            ChooseOrder,
            AnimationChooseOrder,
            ChoosePlayTiles,
            AutoDealPlayTiles,
            RetractingBoneyard,
        }

        #endregion

        #region private fields
        /// <summary>
        /// Factor from 0 to 1 for the ticket button's position and scale in TicketButtonPos.
        /// </summary>
        float ticketButtonAnim = 0;
        /// <summary>
        /// When true, StartRound does not trim packages, and tiles are placed and dealt with zero
        /// speed or time.
        /// </summary>
        bool  simulate          = false;        /* pt. test: e true il joaca singur */
        /// <summary>
        /// Makes UsingController true even without a gamepad, which sends input through the
        /// controller paths.
        /// </summary>
        bool  emulateController = true;         /* pt. test: simuleaza controller fara controller */

        /// <summary>
        /// All 28 tiles, created once. A tile's index in this array identifies it in network
        /// packages, and Update and Draw iterate the array every frame.
        /// </summary>
        DominoTile[]        tiles;
        /// <summary>
        /// Undealt tiles, kept in the slot order of the boneyard layout. ChosenTile indices sent
        /// over the network refer to positions in this list.
        /// </summary>
        ArrayR<DominoTile>  boneyard;
        /// <summary>
        /// An entry is reset in place when a tile attaches to it, and new spinner ends are
        /// appended. An index therefore still names the same end after one placement.
        /// </summary>
        ArrayR<OpenEnd>     openEnds;           /* capete goale: dublu (maxim 4) sau simple (maxim 2)*/

        /* Atentie !!!
         * Ordinea playerilor in lista se coreleaza cu pozitia lor fata de teren.
         */
        ArrayR<Player>      players;

        /* @index   indicele playerului curent care are de ales o piesa sau sa puna o piesa aleasa. */
        int         crtPlayerIdx;

        /// <summary>
        /// Also sets the seating step: with more than one opponent, seats take consecutive corners.
        /// </summary>
        int         numAIOpponents;     /* num 1,2 sau 3. Player-ul local e mereu primul. */
        DominoTile  crtSelectedTile;    /* tila selectata in mana player-ului curent: e tila pe care utilizatorul e pe cale sa o puna. */
        bool selectedTileReady;         /* indica faptul ca o piesa selectata se pregateste sa fie pusa pe tabla. */

        DominoTile  spinnerTile;        /* tila marcata ca spinner. */

        /* @pos     Lista pieselor care sunt puse inainte de marcarea unui spinner.
         * @desc    Se foloseste cand se marcheaza un spinner, caz in care pieselor respective
                    li se recalculeaza pozitia 
         * @ins     22.08.2012 */
        LinkedList<DominoTile> preSpinnerTiles;

        /// <summary>
        /// Horizontal shift of the spinner, in tile heights. It is set when the first double
        /// becomes the spinner, signed by the way the chain faces, and passed to every later attach
        /// computation.
        /// </summary>
        float offsetLeftRight;

        State state;        /* starea jocului         */

        /// <summary>
        /// Set to 1 on a new game and incremented each round; it is shown during the deploy
        /// countdown.
        /// </summary>
        int   roundNumber;  /* numarul de ordine al rundei curente */
        
        /// <summary>
        /// One countdown shared by the phases: the turn limit, the choice limit, the shuffle wait,
        /// and the round and game endings. DrawRemainingTime shows it.
        /// </summary>
        float timeGoToNext;         /* asteapta `timeGoToNext` si executa trecerea la
                                       urmatorul player. */
        float crtTransitionTime;    /* @desc    daca e >0 asteapta ca terenul sa-si termine tranzitia
                                                si lanseaza randul urmatorului player. */
        int   noMovesIteration;     /* numarul de playeri consecutivi care nu au avut miscari de facut. */

        /// <summary>
        /// True for a new game and after a blocked round. In that case the deal starts by choosing
        /// order and the first turn goes to the highest tile.
        /// </summary>
        bool  beginWithHighestValue;/* indica modalitatea de alegere a primului player */

        /// <summary>
        /// Reseeded online from the host's seed. Boneyard layouts, shuffles and automatic deals all
        /// draw from it, so peers seeded alike compute the same results as long as they make the
        /// same calls.
        /// </summary>
        Random random;

        /// <summary>
        /// Flying score numbers of the last placement; Update credits their total when the effect
        /// ends.
        /// </summary>
        ScoreEffectEx   scoreEffect;
        /// <summary>
        /// Round-end animation. It is non-null from EndRound until it finishes, and its Winner
        /// decides between the next round and game over.
        /// </summary>
        WinningAnim     winningAnim;

        /// <summary>
        /// Used when beginWithHighestValue is false to pick the first player.
        /// </summary>
        Player previousRoundWinner;/* player-ul care a castigat runda precedenta; el incepe runda urmatoare. */

        Player previousGameWinner;  /* player-ul care a castigat jocul precedent. */
        
        DominoTile arrangeTile;     /* tila care e mutata cand player-ul local isi aranjeaza piesele. */
        /// <summary>
        /// Position arrangeTile returns to when its indent is undone; it is updated on swaps.
        /// </summary>
        Vector3 arrangeTileSavedPos;

        DynamicRenderer dynRenderer;
        OutputMessage crtOutputMsg; /* output message pending to be processed by Update */

        /// <summary>
        /// Tiles in the boneyard or on the field are drawn with matrixField, and hand tiles with
        /// matrixPlayers. ReplaceTileSystemOfReference converts a tile between the two.
        /// </summary>
        Matrix  matrixField;        /* matrix terenului principal */
        Matrix  matrixPlayers;      /* matrixul terenului jucatorilor */
        
        /// <summary>
        /// Target set by AdjustToBoundaries. Retracting the boneyard ends here, and
        /// IsBoneyardRetracted compares against its Y.
        /// </summary>
        Vector3 fieldPos;           /* pozitia curenta a terenului */
        Vector3 motionFieldDest;    /* destinatia miscarii terenului */
        /// <summary>
        /// Velocity pointing from the destination back to the start. The position is dest +
        /// timeLeft * speed, so it lands exactly on dest when the time reaches zero.
        /// </summary>
        Vector3 motionFieldSpeed;   /* viteza miscarii terenului */
        float   motionFieldTimeLeft;/* timpul pana terenul ajunge in destinatie */
        
        /// <summary>
        /// Field up direction, extracted once from the incline rotation. The boneyard slides along
        /// it.
        /// </summary>
        Vector3 fieldUpAxis;

        /// <summary>
        /// The four corners bound the played tiles in field coordinates, split at the spinner into
        /// an upper and a lower part.
        /// </summary>
        Vector3 fieldLeftUp;        /* punctul stanga sus */
        Vector3 fieldLeftDn;        /* punctul stanga jos */
        Vector3 fieldRightUp;       /* punctul dreapta sus */
        Vector3 fieldRightDn;       /* punctul dreapta jos */

        // --------------------
        IGraphicsAccess matricesSystem;

        /* @ins     05.09.2012 */
        public delegate bool GetMutedGamerDelegate(byte gamerId, out bool mutedByHim, out bool mutedByMe);
        public delegate void MuteGamerDelegate(byte gamerId, bool mute);

        /// <summary>
        /// The host tags its seed with roundIndex, and StartRound keeps the packages from that seed
        /// on.
        /// </summary>
        int  roundIndex;         /* indexul rundei curente in procesul de comunicare. */
        /// <summary>
        /// WaitForNewGame is true while this differs from roundIndex.
        /// </summary>
        int  roundIndexNewGame;  /* indexul rundei la care hostul a pornit un joc nou. */
        
        /// <summary>
        /// Null offline; IsMultiplayer is derived from it.
        /// </summary>
        NetworkSession networkSession;
        /// <summary>
        /// Used offline to find the signed-in gamer for the human seat.
        /// </summary>
        PlayerIndex? controllingPlayerIndex;

        /// <summary>
        /// Cleared when the local player abandons, or loses a networked game without a tournament.
        /// </summary>
        Player localPlayer;     /* referinta catre player-ul local in jocurile multiplayer */

        /// <summary>
        /// Shared writer and reader taken from the game object. Each Send method writes one
        /// package, or a batch, and sends it at once.
        /// </summary>
        PacketWriter packetWriter;
        PacketReader packetReader;

        /* @ins     19.12.2011      */
        ArrayR<PlayerPackage> packages;             /* pachetele primite de la jucatori */
        LinkedList<Ticket>    tickets;              /* ticketele cu numerele jucatorilor care intra in joc */
        bool ticketSelected = false;                /* daca player-ul local a pus ticket. */
        // 05.09.2012 */
        ArrayR<MutedGamer> mutedGamers;

        //-----------------------
        bool controllerConnected = false;

        OpenEnd crtOpenEnd;     /* pointeaza la capatul deschis catre care urmeaza sa se ataseze
                                   tila atunci cand player-ul curent foloseste controlerul */

        /* @pos: Cand o tila e selectata se pastreaza diferenta dintre pozitia mouseului din momentul
                 in care se face click si pozitia tilei. */
        Vector2 selectedTileClickOffset;

        /* @pos: Pozitia salvata a piesei selectate, pentru cand anulezi selectia tilei. */
        Vector3 selectedTileSavedPos;

        /* @pos:   Lista indicilor player-ilor ordonata in functie de valoarea piesei alese
                   la impartire */
        LinkedList<int> dealPlayersOrder;

        /* @pos:   faza in care se face distribuirea */
        DealPhase dealPhase;

        /* @pos:   indexul piesei selectate in boneyard: idx < 0 nicio piesa selectata */
        int dealCrtBoneyardTileIdx;

        /* @pos:  directia de miscare a boneyardului: >0 il desfasoara
                                                      0 sta pe loc
                                                      <0 il retrage */
        float boneyardMoveDir;

        #endregion

        #region properties
        //------------------------------
        DominoTile CrtSelectedTile
        {
            get { return crtSelectedTile; }
        }
        //------------------------------
        Player CrtPlayer
        {
            // Null while crtPlayerIdx is -1, which happens between phases and after a tied round.
            get { return crtPlayerIdx >=0 ? players[crtPlayerIdx] : null; }
        }
        //------------------------------
        bool IsCrtPlayerLocal
        {
            get 
            {
                // Offline, seat 0 is the local player. Online, the current seat must hold
                // localPlayer, so this is false for every seat once localPlayer is null.
                if (crtPlayerIdx < 0)
                    return false;
                else if(IsMultiplayer)
                    return players[crtPlayerIdx] == localPlayer;
                else
                    return crtPlayerIdx == HumanPlayerIndex; /* Player-ul 0 e totdeauna cel local in offline mode */
            }
        }
        //------------------------------
        public bool IsLocal(Player player)
        {
            // Offline it is false until seats exist.
            if (IsMultiplayer)
                return player == localPlayer;
            else if (players.Count > 0)
                return player == players[HumanPlayerIndex];
            else
                return false;
        }
        //------------------------------
        public int RoundNumber
        {
            get { return roundNumber; }
        }
        //------------------------------
        bool IsArranging
        {
            get { return arrangeTile != null; }
        }
        //------------------------------
        bool WaitForNewGame
        {
            // True while the host has not started the game for the current roundIndex.
            get { return roundIndex != roundIndexNewGame; }
        }
        //------------------------------
        bool IsMultiplayer
        {
            get { return networkSession != null; }
        }
        //------------------------------
        LocalNetworkGamer LocalGamer
        {
            get
            {
                // Only the first local gamer of the session is used.
                if (IsMultiplayer)
                    return networkSession.LocalGamers[0];
                else
                    return null;
            }
        }
        //------------------------------
        Vector3 TicketButtonPos
        {
            get 
            {
                 // X is centred, and Y and the Z scale move together. For example,
                 // ticketButtonAnim 0 gives Y 20 and scale 0.5, while 1 gives Y 200 and scale 1.
                 return new Vector3(Resolution.VirtWidthOver2,
                                    TicketButtonPosY1 + ticketButtonAnim * (TicketButtonPosY2 - TicketButtonPosY1),
                                    0.5f + ticketButtonAnim * (1-0.5f));
            }
        }

        //------------------------------
        bool IsSimulated
        {
            get { return simulate; }
        }

        //------------------------------
        bool UsingController
        {
            // True whenever emulateController is set, whatever the gamepad state.
            get { return controllerConnected || emulateController; }
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            // Unhooking the session event keeps a gamer leaving after disposal from reaching this
            // object.
            if (networkSession != null)
                networkSession.GamerLeft -= OnNetworkSessionGamerLeft;

            for (int i = 0; i < players.Count; i++)
                players[i].Dispose();

            // Both references are nulled after disposal, so the null checks skip them on a
            // repeated call.
            if (winningAnim != null)
            {
                winningAnim.Dispose();
                winningAnim = null;
            }

            if (dynRenderer != null)
            {
                dynRenderer.Dispose();
                dynRenderer = null;
            }

            PlayerPackage.DisposeDebug();
        }
        #endregion

        #region construction stuff
        //============================================================
        public PlayField(ScreenManager screenManager, NetworkSession networkSession, PlayerIndex? controllingPlayerIndex, int numAIOpponents)
        {
            // The screen manager serves as the matrix source for projections.
            this.matricesSystem = screenManager;
            this.networkSession = networkSession;

            if (networkSession != null)
            {
                // Online only: the shared packet objects, the gamer-left handler, and the on-board
                // score option from the session properties, with the default used when the
                // property is absent.
                packetWriter = ((DominoGame)(screenManager.Game)).PacketWriter;
                packetReader = ((DominoGame)(screenManager.Game)).PacketReader;
                networkSession.GamerLeft += OnNetworkSessionGamerLeft;
                int? minScore = networkSession.SessionProperties[(int)SessionProp.OptionScoreOnBoard];
                Player.MinOnBoardScore = minScore.HasValue ? minScore.Value : Player.DefaultOnBoardScore10;
            }
            else
            {
                // Offline play uses the default minimum on-board score.
                Player.MinOnBoardScore = Player.DefaultOnBoardScore10;
            }

            this.controllingPlayerIndex = controllingPlayerIndex;
            this.numAIOpponents = numAIOpponents;

            tiles = new DominoTile[TotalNumTiles];

            // Enumerates pairs with i <= j: index 0 is 0|0, 6 is 0|6, 7 is 1|1 and 27 is 6|6.
            // Network packages rely on this fixed order.
            for (int i = 0, index = 0; i <= 6; i++)
                for (int j = i; j <= 6; j++)
                    tiles[index++] = new DominoTile(i, j, 0, 0, 0);

            // Initial capacities: 28 tiles, 4 open ends, 4 players and 64 packages.
            boneyard            = new ArrayR<DominoTile>(0, TotalNumTiles);
            openEnds            = new ArrayR<OpenEnd>(0, 4);
            players             = new ArrayR<Player>(0, MaxNumPlayers);
            preSpinnerTiles     = new LinkedList<DominoTile>();
            random              = new Random();
            dynRenderer         = new DynamicRenderer(screenManager);
            packages            = new ArrayR<PlayerPackage>(0, 64);
            tickets             = new LinkedList<Ticket>();
            dealPlayersOrder    = new LinkedList<int>();

            // The field is tilted about X by the incline angle; the player frame stays the
            // identity.
            matrixField = Matrix.CreateRotationX(-FieldInclineAngle);
            matrixPlayers = Matrix.Identity;

            // Taken once; later translations of matrixField do not change its axes.
            fieldUpAxis = Useful.ExtractAxis(ref matrixField, 2);

            PlayerPackage.InitializeDebug(tiles);
        }
        #endregion

        #region Public functions
        //============================================================= 
        public void PrepareStartGame()
        {
            // Every tile drops its running animations and is moved to the bottom edge of the
            // virtual screen before a new game.
            foreach (DominoTile tile in tiles)
            {
                tile.ForceRemoveAnims();
                tile.TranslateTo(0, Resolution.VirtHeight);
            }
            
            if (IsMultiplayer)
            {
                // Stale moves are dropped, and no seat is current until StartRound.
                packages.Clear();
                crtPlayerIdx = -1;

                // The wait is halved when tickets already exist.
                if (tickets.Count == 0)
                    timeGoToNext = PrepareTime;
                else
                    timeGoToNext = PrepareTime * 0.5f;

                /* @pre:  spectatorii nu pun ticket. */
                if (!IsSpectator(LocalGamer))
                {
                    /* @pre:    Pune ticket implicit fiecare player care intra in sesiunea de joc. (@ins 25.08.2012) */
                    ticketSelected = true;
                    SendPlayWish(true);
                }

                // Update leaves Preparing once the host has started the game and enough tickets
                // have arrived.
                state = State.Preparing;
            }
            else
            {
                // Offline play starts a round at once.
                ticketSelected = true;
                StartRound(true);
            }
            
        }
        //============================================================= 
        public void StartRound(bool newGame)
        {
            // A new game rebuilds the seats from scratch. A following round keeps them, drops
            // abandoned players, and clears hands and round scores.
            if (newGame)
            {
                roundNumber = 1;

                for (int i = 0; i < players.Count; i++)
                    players[i].Dispose();

                // localPlayer and the current seat are cleared; they are set again from tickets or
                // by the first turn.
                players.Clear();
                localPlayer = null;
                crtPlayerIdx = -1;
                // A new game starts by choosing order in the deal, and the first turn goes to the
                // highest tile.
                beginWithHighestValue = true;
                
                if (IsMultiplayer)
                {
                    /* @pre:    prepara playerii care-si pot selecta piese */
                     int k = 0;
                    int ord = 0;

                    // Seats follow ticket order, at most four, and tickets whose gamer has left
                    // are skipped. The gamer's Tag becomes the seat index, which
                    // ReceiveNetworkData reads to learn who sent a package.
                    for (LinkedListNode<Ticket> node = tickets.First; node != null && ord < MaxNumPlayers; node = node.Next)
                    {
                        Ticket t = node.Value;
                        NetworkGamer g = networkSession.FindGamerById(t.GamerId);

                        if (g!=null)
                        {
                            Player player = new Player(Point.Zero, g);
                            players.Add(player);
                            g.Tag = ord;

                            if(g.IsLocal)
                            {
                                // The local ticket is used up by being seated.
                                ticketSelected = false;
                                localPlayer = player;
                            }

                            ord++;
                        }
                    }

                    if(players.Count==1)    /* only one player present */
                    {
                        /* Singur in sistem. Adaug un player AI. */
                        players.Add(new Player(Point.Zero, string.Format(Resources.AIPlayer, 1)));
                    }

                    // Places players on the corners: with two players k goes 0, 2; with three it
                    // goes 0, 1, 2; with four it goes 0 to 3.
                    foreach (Player p in players)
                    {
                        p.ResetPlayerPos(PlayersPos[k]);
                        
                        if (players.Count > 2)
                            k++;
                        else
                            k += 2;
                        k %= MaxNumPlayers;
                    }

                    // Built once per session, with one entry for each remote gamer present at that
                    // time.
                    if (mutedGamers == null)
                    {
                        mutedGamers = new ArrayR<MutedGamer>(0, networkSession.AllGamers.Count);

                        foreach (NetworkGamer g in networkSession.AllGamers)
                        {
                            /* Scoatem persoana locala din evidenta. */
                            if (g.IsLocal)
                                continue;
                            mutedGamers.Add(new MutedGamer(g.Id));
                        }
                    }
                }
                else
                {
                    /* @pre:    prepara playerii care-si pot selecta piese */
                     int k = 0;
                     int s = 1;
                    // Offline seating: seat 0 is the human, followed by numAIOpponents AI players
                    // numbered from 1. With a single opponent k steps by two, which gives opposite
                    // corners.
                    for (int i = 0; i < 1 + numAIOpponents; i++)
                    {
                        Player player = null;
                        
                        if (i == HumanPlayerIndex)
                        {
                            /* @desc    Cauta gamer-ul conectat care controleaza jocul */
                            bool found = false;

                            // Uses the signed-in gamer whose PlayerIndex matches the controlling
                            // one. If none matches, or the enumeration throws, a generic human
                            // name is used.
                            try
                            {
                                foreach (SignedInGamer g in Gamer.SignedInGamers)
                                {
                                    if (controllingPlayerIndex != null)
                                    {
                                        if (g.PlayerIndex == controllingPlayerIndex)
                                        {
                                            player = new Player(PlayersPos[k], g);
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                string msg = e.Message;
                            }

                            if (!found)
                                player = new Player(PlayersPos[k], Resources.HumanPlayer);
                        }
                        else
                        {
                            player = new Player(PlayersPos[k], 
                                string.Format(Resources.AIPlayer, s++));
                        }

                        players.Add(player);
                        if (numAIOpponents > 1)
                            k++;
                        else
                            k += 2;
                        k %= MaxNumPlayers;
                    }
                }

                previousRoundWinner = null;
                previousGameWinner  = null;
                
            }
            else
            {
                // Following round of the same game.
                roundNumber++;
                
                /* @desc    Scoate player-ii care au abandonat jocul.
                   @ins     04.09.2012 */
                
                bool changedPlayersPosition = false;
                // Removing at i shifts later players down, so i is decremented to revisit the slot
                // and crtPlayerIdx is kept pointing at the same player. If the current player is
                // removed, no one is current and the next deal starts by choosing order.
                for (int i = 0; i < players.Count; i++)
                {
                    if (players[i].Abandoned)
                    {
                        players[i].Dispose();
                        players.RemAt(i);
                        
                        if (crtPlayerIdx == i)
                        {
                            beginWithHighestValue = true;
                            crtPlayerIdx = -1;
                        }
                        else if (crtPlayerIdx > i)
                        {
                            crtPlayerIdx--;
                        }

                        changedPlayersPosition = true;
                        i--;
                        
                        continue;
                    }

                    // Remaining players keep their game score; only hands and round scores are
                    // reset.
                    players[i].RemAllTiles();
                    players[i].ResetRoundScore();
                    
                    // Tag is refreshed because seat indices may have shifted.
                    NetworkGamer g = players[i].Gamer;
                    
                    if (g != null)
                        g.Tag = i;
                }

                // Two remaining players are reseated at opposite corners.
                if (changedPlayersPosition && players.Count == 2)
                {
                    players[0].ResetPlayerPos(PlayersPos[0]);
                    players[1].ResetPlayerPos(PlayersPos[2]);
                }
            }

            openEnds.Clear();
            crtSelectedTile = null;
            crtOpenEnd = null;

            spinnerTile = null;
            preSpinnerTiles.Clear();
            offsetLeftRight = 0;
            
            timeGoToNext    = 0f;
            noMovesIteration= 0;
            crtTransitionTime = 0;
            // Pending effects from the previous round are dropped.
            scoreEffect = null;

            if (winningAnim != null)
                winningAnim.Dispose();
            winningAnim = null;

            /* @ins     05.09.2012 */
            dealPlayersOrder.Clear();

            /* @pre : se sterg pachetele mai vechi decat inceputul rundei curente. (@ins 29.08.2012) */
            if (!IsSimulated)
            {
                // Searches from the newest package for the RandomSeed tagged with the current
                // roundIndex. For example, with [seed r0, move, move, seed r1, chosen] and
                // roundIndex 1, the seed is found at index 3 and the three packages before it are
                // removed. If that seed has not arrived yet, everything is cleared.
                int i;
                for (i = packages.Count - 1; i >= 0; i--)
                {
                    PlayerPackage pp = packages[i];
                    
                    if (pp.Flag != PlayerPackage.DescFlag.RandomSeed)
                        continue;
                    
                    if (pp.Param2 == roundIndex)
                        break;
                }
                
                // Dupa break index-ul indica pachetul de inceput al rundei care va fi pastrat
                if (i < 0)
                    packages.Clear();   /* nu s-a gasit nimic: sterge tot */
                else
                {
                    if (i > 0)
                    {
                        packages.RemUntil(i - 1);
                    }
                }
            }

            // Syncing waits for the seed before the boneyard is laid out.
            state = State.Syncing;
        }
        //============================================================= 
        void EndRound(bool weHaveAWinner, int addedScore)
        {
            // RoundOver stops turn input. Arranging is ended first so the arranged tile returns to
            // its place before hands are revealed.
            state = State.RoundOver;

            FinishArrangeTiles(null);

            /* Toate piesele din mana playerilor se dezvaluie */
            foreach(Player p in players)
                p.RevealAllTiles(DealTileTime);

            // crtPlayerIdx is the winner here, or -1 after a tied blocked round.
            winningAnim = new WinningAnim(this, players, crtPlayerIdx, addedScore);
            // RoundOver first lets the remaining transition run out, then runs winningAnim. When
            // that finishes without a game winner, RoundEndingTime counts down to the next
            // StartRound.
            timeGoToNext = crtTransitionTime;

            // A tie queues no message.
            if(weHaveAWinner)
                crtOutputMsg = OutputMessage.WonRound;
        }
        //============================================================ 
        void StartTurn(bool first)
        {
            if (first) /* adica a inceput o runda noua */
            {
                // Looks for the largest GetMaxValor; the strict comparison gives the earliest seat
                // on ties.
                if(beginWithHighestValue)
                { 
                    /* @pre:    cand incepi un joc player-ul cu cea mai mare piesa este primul */
                    int max = 0;
                    for (int i = 0; i < players.Count; ++i)
                    {
                        int newMax = players[i].GetMaxValor();
                        if (max < newMax)
                        {
                            max = newMax;
                            crtPlayerIdx = i;
                        }
                    }

                    // Online the flag is cleared at once. Offline it stays set for an AI starter
                    // until AIPlaceTile has laid its highest tile.
                    if (IsMultiplayer)
                    {
                        if(players[crtPlayerIdx] == localPlayer)
                            players[crtPlayerIdx].EnableTileThisValorOnly(max);
                        beginWithHighestValue = false;
                    }
                    else
                    {
                        if(crtPlayerIdx == HumanPlayerIndex)
                        {
                            /* @desc    Player-ul local poate pune doar piesa cu valoarea cea mai mare. */
                            players[crtPlayerIdx].EnableTileThisValorOnly(max);
                            beginWithHighestValue = false;
                        }
                        else
                        {
                            /* @desc    player-ul AI alege singur piesa cea mai mare */
                        }
                    }
                }
                else
                {
                    /* @pre:    incepe castigatorul rundei precedente */
                    int tmpCrtPlIdx = players.FindByValue(previousRoundWinner);
                    // If the previous winner is no longer seated, crtPlayerIdx keeps its value.
                    if(tmpCrtPlIdx>=0)
                        crtPlayerIdx = tmpCrtPlIdx;

                    /* Daca e player'ul local activeaza tileurile */
                    if (IsCrtPlayerLocal)
                        players[crtPlayerIdx].EnableTiles(null);    /* toate */
                }

                // A fresh turn limit for the starting player.
                timeGoToNext = TimeLimitPerPlayer;
            }
            else
            {
                /* @desc: Iterez pana dau de playerul care nu e abandonat. */
                for(int i=0; i<players.Count; i++)
                {
                    // round robin
                    crtPlayerIdx = crtPlayerIdx + 1 < players.Count ? crtPlayerIdx + 1 : 0;
                    // Advances round robin to the next seat that has not abandoned.
                    if(!players[crtPlayerIdx].Abandoned) break;
                }
                
                bool hasPossibleMoves;
                bool checkLateralEnds = true;
                // Local players get their playable tiles enabled; for other players the check only
                // runs.
                if (IsCrtPlayerLocal)
                    hasPossibleMoves = players[crtPlayerIdx].EnableTiles(openEnds);
                else
                    hasPossibleMoves = players[crtPlayerIdx].HasPossibleMoves(openEnds);

                // A move resets the blocked counter. Without a move, a non-empty boneyard starts a
                // draw phase, while an empty one passes the player after SkipPlayerTime and counts
                // toward a blocked game.
                if (hasPossibleMoves)
                {
                    timeGoToNext = TimeLimitPerPlayer;
                    noMovesIteration = 0;
                }
                else
                {
                    if (boneyard.Count > 0)
                    {
                        dealPhase = DealPhase.DeployingBoneyard;
                        // Deploying the boneyard sends its own field motion, so AdjustToBoundaries
                        // below only updates fieldPos without moving the field.
                        DeployRetractUpdateBoneyard(0, 1);
                        checkLateralEnds = false;
                    }
                    else
                    {
                        timeGoToNext = SkipPlayerTime;
                        noMovesIteration++;
                    }
                }
                
                AdjustToBoundaries(checkLateralEnds);
            }

            // With a controller, the current local player's first enabled tile is preselected.
            SelectFirstEnabledTileUsingController();
        }
        //============================================================= 
        void EndTurn(DominoTile tilePlaced, bool firstTile)
        {
            // A null tile means the player passed.
            Player crtPlayer = players[crtPlayerIdx];

            if (tilePlaced != null)
            {
                // The sound and the hand removal are delayed by the placement animation time that
                // PlaceTile or PlaceFirstTile stored in crtTransitionTime.
                SoundEngine.PlaySFX(AssetsLibrary.SFX.PlaceTile, crtTransitionTime);
                crtPlayer.RemTile(tilePlaced, crtTransitionTime);

                LinkedList<ScoreEffectParams> scoreParams = new LinkedList<ScoreEffectParams>();

                // Scores are counted on the open ends after the tile has attached.
                int score = CalculateScore(openEnds, tilePlaced, scoreParams);

                // The ripple starts when the placement ends and extends the wait by its own
                // length.
                crtTransitionTime += RippleEffect(tilePlaced, score, crtTransitionTime);
                
                if (score > 0)
                {
                    // The effect flies the numbers to the player's score area. If the score can be
                    // added, that leg takes 0.5 s and a second point ends at the score itself;
                    // otherwise the numbers linger for SkipPlayerTime.
                    bool canAddScore = crtPlayer.CanAddScore(score);

                    /* daca poti adauga punctele atunci efectul sa fie rapid */
                    float time = canAddScore ? 0.5f : SkipPlayerTime;
                    
                    Vector2 position = crtPlayer.GetScorePosVirtScreenSpace(true);
                    scoreParams.AddLast(new ScoreEffectParams(0, position.X, position.Y, time));
                    
                    if (canAddScore)
                    {
                        position = crtPlayer.GetScorePosVirtScreenSpace(false);
                        scoreParams.AddLast(new ScoreEffectParams(0, position.X, position.Y, 0f));
                    }

                    // The effect starts after the placement and ripple. The current player must
                    // not change before Update has credited the score, which is why the turn
                    // change waits for ScoreRetrieved.
                    scoreEffect = new ScoreEffectEx(scoreParams, 1000 /*velocity*/, crtTransitionTime);
                    crtTransitionTime += scoreEffect.Duration;
                }
            }
            
            // The local player's hand is locked and the move broadcast; remote peers replay it
            // through CheckForTilePlaced.
            if (IsCrtPlayerLocal)
            {
                crtPlayer.DisableAllTiles(true);
                SendTilePlacement(tilePlaced, firstTile);
            }
            
            DeselectCurrentTile();
            
            // Stops the turn timer; from here Update's transition branch decides the next step.
            timeGoToNext = 0f;

            // A positive value is what makes Update run end-of-turn processing, so a pass with no
            // animation still gets 0.1 s.
            if (crtTransitionTime <= 0)
                crtTransitionTime = 0.1f;
        }
        //============================================================= 

        /// <summary>
        /// Verifica daca nu cumva trebuie incheiata runda. Returneaza
        /// true daca runda s-a terminat sau false in caz contrar
        /// </summary>
        /// <returns></returns>
        bool CheckForEndRound()
        {
            bool endRound = false;
            // Runs after each turn's transitions, with crtPlayerIdx still on the player who just
            // moved.
            Player thisPlayer = players[crtPlayerIdx];
            /* Player-ul care a pus ultima piesa are 200 puncte */
            if (thisPlayer.Score >= MinScoreToWinGame)
            {
                EndRound(true, 0);
                endRound = true;
            }
            else
            {
                int totalSum;
                
                /* Daca player-ul care a pus ultima piesa si-a terminat piesele din mana */
                if (thisPlayer.NumTiles == 0)
                {
                    // An abandoned player with an empty hand does not win; the check then ends
                    // without closing the round.
                    if (!thisPlayer.Abandoned)
                    {
                        totalSum = 0;
                        for (int i = 0; i < players.Count; ++i)
                        {
                            if (i == crtPlayerIdx)
                                continue;

                            totalSum += players[i].GetHandSum();
                        }

                        // The opponents' hand total is rounded to the nearest multiple of five, so
                        // a remainder of 3 or 4 rounds up. For example, 23 gives 20, and since 3 >
                        // 2, 5 is added for 25; 22 gives 20.
                        int addedScore = totalSum - totalSum % 5;
                        if (totalSum - addedScore > 2)
                            addedScore += 5;

                        EndRound(true, addedScore);
                        endRound = true;
                    }
                }
                /* Altfel, daca niciun player nu mai are miscari de facut, jocul e blocat */
                else if (noMovesIteration >= players.Count)
                {
                    // Blocked game, with everyone passing in turn. The lowest hand wins the
                    // others' total, rounded the same way. For example, hands of 12, 7 and 15
                    // total 34; the winner gets 27, rounded to 25. A tie for lowest ends the round
                    // without a winner.
                    int lowestSum = int.MaxValue;
                    int lowestSumPlayerIndex = 0;
                    int addedScore = 0;
                    bool chanceOfEquality = false;

                    // Abandoned players take no part: their hands went back to the boneyard.
                    for (int i = 0; i < players.Count; ++i)
                    {
                        if (players[i].Abandoned)
                            continue;
                        int newSum = players[i].GetHandSum();

                        // A later, strictly lower hand cancels an earlier tie.
                        if (lowestSum > newSum)
                        {
                            lowestSum = newSum;
                            lowestSumPlayerIndex = i;
                            chanceOfEquality = false;
                        }
                        else if (lowestSum == newSum)
                        {
                            chanceOfEquality = true;
                        }

                        addedScore += newSum;
                    }

                    if (!chanceOfEquality)
                    {
                        int winnerScore = addedScore - lowestSum;
                        addedScore = winnerScore - winnerScore % 5;

                        if (winnerScore - addedScore > 2)
                            addedScore += 5;

                        // The winner becomes current so EndRound and the win animation credit
                        // them.
                        crtPlayerIdx = lowestSumPlayerIndex;
                        EndRound(true, addedScore);
                    }
                    else
                    {
                        /* Game Over. No one wins */
                        crtPlayerIdx = -1;
                        EndRound(false, 0);
                    }

                    // After a blocked round the next round begins again with the highest tile.
                    beginWithHighestValue = true;
                    endRound = true;
                }
            }
            
            return endRound;
        }
        //============================================================== 
        void OnPlayerAbandon(Player playerAbandon)
        {
            // The local abandonment is broadcast once. localPlayer is cleared, so the deferred
            // second call does not send again.
            if (playerAbandon == localPlayer)
            {
                SendAbandoning();
                localPlayer = null;
            }

            // While the boneyard is out, the abandonment is only flagged;
            // DeployRetractUpdateBoneyard calls this again once the boneyard is retracted.
            if (!IsBoneyardRetracted())
            {
                /* @post abandonul se finalizeaza cand boneyardul e retras. */
                playerAbandon.SetAbandon(true);
            }
            else
            {
                // If the abandoning player is current, their selection is dropped and a short
                // transition makes Update move on to the next turn.
                if (CrtPlayer == playerAbandon)
                {
                    DeselectCurrentTile();

                    if (crtTransitionTime <= 0)
                        crtTransitionTime = 0.1f;
                }

                playerAbandon.SetAbandon(false);

                /* @pre:    daca playerul e singur in joc, jocul se termina. */
                int numActualPlayers = 0;
                // Fewer than two active players end the game after GameEndingTime.
                for (int i = 0; i < players.Count; ++i)
                {
                    if (!players[i].Abandoned)
                        ++numActualPlayers;
                }
                
                if (numActualPlayers < 2)
                {
                    timeGoToNext = GameEndingTime;
                    state = State.GameOver;
                }
            }
        }
        #endregion

        #region Hard private methodes
        //============================================================= 
        void OnNetworkSessionGamerLeft(object sender, GamerLeftEventArgs e)
        {
            NetworkGamer gamer = e.Gamer;
            
            // Local gamers are ignored here.
            if (gamer.IsLocal)
                return;

            if(gamer.Tag == null)
            {
                /* @pre: tag-ul e null: gamer-ul nu juca, il scoatem din tickets */
                for (LinkedListNode<Ticket> ticket = tickets.First; ticket != null; ticket = ticket.Next)
                {
                    if (gamer.Id == ticket.Value.GamerId)
                    {
                        tickets.Remove(ticket);
                        break;
                    }
                }
            }
            else
            {
                // Tag holds the seat index set in StartRound. It is bounds-checked because seats
                // may have changed since.
                int pIdx = (int)gamer.Tag;
        
                /* @ins     04.09.2012 */
                if(pIdx >= 0 && pIdx < players.Count)
                {
                    OnPlayerAbandon(players[pIdx]);
                }
            }
            
        }
        //==============================================================
        bool IsSpectator(Gamer gamer)
        {
            // Spectating exists only in tournaments, where a gamer without a tournament entry, or
            // one marked as spectating, is a spectator.
            bool spectator = false;
            if(TournamentComponent.IsTournamentOn)
            {
                TournamentGamer tgamer = TournamentComponent.FindTournamentGamerByTag(gamer.Gamertag);
                if(tgamer == null || tgamer.IsSpectating)
                    spectator = true;
            }
            return spectator;
        }
        //============================================================== 
        void PrepareBoneyardInitial()
        {
            // Pool of unused tile indices. ReplaceWithLast removes the picked entry by moving the
            // last one into its place, so each tile is drawn exactly once.
            ArrayR<int> available = new ArrayR<int>(TotalNumTiles);

            for (int i = 0; i < TotalNumTiles; ++i)
                available[i] = i;

            boneyard.Clear();
            // Row layout: row add runs from column nLeft up to, but excluding, nRight. The rows
            // cover columns 2-5, 1-6, 0-7, 1-6 and 2-5, which is 4+6+8+6+4 = 28 slots.
            int add = 0;
            int nLeft = 2 - add;
            int nRight = NumBoneyardTilesX - nLeft;

            while (boneyard.Count < TotalNumTiles)
            {
                // Takes two values per tile from random, so peers seeded alike lay out the same
                // boneyard.
                int idx = random.Next(available.Count);
                // Random face angle from 0 to 358.
                int angle = random.Next(359);
                DominoTile tile = tiles[available[idx]];
                
                float xPos = XMinBoneyard + nLeft * DistBetweenBoneyardTiles;
                float yPos = YMinBoneyard - add * DistBetweenBoneyardTiles;

                tile.ResetPos(xPos, yPos, 0, angle, false);
                tile.ResetAngle(360 - angle);
                // Boneyard tiles lie face down.
                tile.ResetUsable(DominoTile.State.TurnedBack);
                available.ReplaceWithLast(idx);
                boneyard.Add(tile);


                ++nLeft;
                if (nLeft == nRight)
                {
                    ++add;
                    if (add <= 2)
                        nLeft = 2 - add;
                    else
                        nLeft = add - 2;

                    nRight = NumBoneyardTilesX - nLeft;
                }
            }

            // The field returns to the origin with an empty bounding box, ready for the first
            // tile.
            fieldPos = Vector3.Zero;
            fieldLeftDn = fieldLeftUp = fieldRightDn = fieldRightUp = Vector3.Zero;
            matrixField.Translation = fieldPos;
            // DeployingBoneyard counts this down while the round number is shown.
            timeGoToNext = RoundStartTime;
        }
        //============================================================== 
        void PrepareBoneyardShuffle()
        {
            ArrayR<int> available = new ArrayR<int>(TotalNumTiles);

            for (int i = 0; i < TotalNumTiles; ++i)
                available[i] = i;

            // Tiles are shuffled around this point inside the boneyard: 22.88 is four slot widths
            // to the right and 14.3 is two and a half rows down.
            Vector2 offset = new Vector2(XMinBoneyard + 22.88f, YMinBoneyard - 14.3f);

            float maxTime = 0f;

            boneyard.Clear();
            int add = 0;
            int nLeft = 2 - add;
            int nRight = NumBoneyardTilesX - nLeft;

            while (boneyard.Count < TotalNumTiles)
            {
                int idx = random.Next(available.Count);
                DominoTile tile = tiles[available[idx]];
                
                float xPos = XMinBoneyard + nLeft * DistBetweenBoneyardTiles;
                float yPos = YMinBoneyard - add * DistBetweenBoneyardTiles;

                // Lift height varies per tile: 8 * (0.2 + 0..0.3) lies between 1.6 and 4.0. This
                // takes one more random value per tile.
                float zLift = NumBoneyardTilesX * (DealNextTileTime + (float)random.NextDouble() * 0.3f);
                float speed = 300f;
                float liftAnimTime = 0.4f;
                float tileTime;

                // Each tile reports its animation length, and the longest decides the wait.
                tile.TranslateShuffle(xPos, yPos, offset, speed, zLift, liftAnimTime, out tileTime);
                if (maxTime < tileTime)
                    maxTime = tileTime;

                available.ReplaceWithLast(idx);
                boneyard.Add(tile);

                ++nLeft;
                if (nLeft == nRight)
                {
                    ++add;
                    if (add <= 2)
                        nLeft = 2 - add;
                    else
                        nLeft = add - 2;
                    nRight = NumBoneyardTilesX - nLeft;
                }
            }

            // ShuffleBoneyard counts this down before the first deal turn, with half a second of
            // margin.
            timeGoToNext = maxTime + 0.5f;
        }
        //=============================================================== 
        void DeployRetractUpdateBoneyard(float dt, float command)
        {
            // command 1    - deploy
            // command -1   - retract
            // command 0    - nothing

            if (command == 0)
            {
                // Per-frame stage, which acts only after the first-stage field move has ended.
                // Speed along the up axis is BoneyardOffsetY / RetractBoneyardTime, about 71 units
                // per second.
                if (boneyardMoveDir != 0 && IsFieldMoveDone())
                {
                    Vector3 currentPosition = matrixField.Translation;

                    float di = dt * BoneyardOffsetY * boneyardMoveDir / RetractBoneyardTime;

                    // Retracting: at -1 the field slides down until Y reaches 0, is clamped
                    // exactly there, then is sent to fieldPos and the direction becomes -2. On a
                    // later frame, once that move ends, -2 becomes 0, which is what
                    // IsBoneyardRetracted waits for.
                    if (boneyardMoveDir < 0)    /* Cand retragem */
                    {
                        if (boneyardMoveDir == -1)
                        {
                            Vector3 newPosition = currentPosition + di * fieldUpAxis;

                            if (newPosition.Y <= 0) /* cand a ajuns in pozitia initiala */
                            {
                                // The factor along the axis that brings Y exactly to 0.
                                float newDelta = (0-currentPosition.Y)/fieldUpAxis.Y;
                                newPosition = currentPosition + newDelta * fieldUpAxis;

                                SetFieldTranslation(newPosition);
                                SendFieldTo(fieldPos, FieldHighMoveSpeed);
                                boneyardMoveDir = -2;
                            }
                            else
                                SetFieldTranslation(newPosition);
                        }
                        else
                        {
                            boneyardMoveDir = 0;
                        }
                    }
                    else                        /* Cand desfasuram */
                    {
                        // Deploying: at 1 the field slides up until Y reaches BoneyardOffsetY,
                        // clamped exactly so the equality test in IsBoneyardDeployed holds. It
                        // then moves X to 0 and Z back by the transition amount, and the direction
                        // becomes 2, which turns to 0 once that move ends.
                        if (boneyardMoveDir == 1)
                        {
                            Vector3 newPosition = currentPosition + di * fieldUpAxis;

                            if (newPosition.Y >= BoneyardOffsetY)
                            {
                                float newDelta = (BoneyardOffsetY-currentPosition.Y)/fieldUpAxis.Y;
                                newPosition = currentPosition + newDelta * fieldUpAxis;

                                SetFieldTranslation(newPosition);
                                newPosition.X = 0;
                                newPosition.Z -= FieldZTransition;
                                SendFieldTo(newPosition, FieldHighMoveSpeed);

                                boneyardMoveDir = 2;
                            }
                            else
                            {
                                SetFieldTranslation(newPosition);
                            }
                        }
                        else
                        {
                            boneyardMoveDir = 0;
                        }
                    }
                }

                /* Daca boneyardul e retras piesele playerilor abandonati revin in boneyard */

                if (IsBoneyardRetracted())
                {
                    // Deferred abandonments are completed here, and the returned hands are put
                    // back into free boneyard slots.
                    foreach (Player p in players)
                    {
                        if (!p.Abandoned)
                            continue;
                        if (p.AbandonedDelayed)
                            OnPlayerAbandon(p);
                        ArrayR<DominoTile> returnTiles = p.AbandonUpdate(dt);
        
                        if (returnTiles == null)
                            continue;
                        ReturnTilesToBoneyard(returnTiles);
                        p.RemAllTiles();
                    }
                }
            }
            else
            {
                // Command 1 or -1 starts the first stage. X goes to 0, and Z goes to
                // FieldZTransition when deploying or to Z plus FieldZTransition when retracting.
                boneyardMoveDir = command;

                /* Descoperim / ascundem boneyardul */
                Vector3 destination = matrixField.Translation;
                destination.X = 0;
                destination.Z = command == 1 ? FieldZTransition : destination.Z+FieldZTransition;
                
                SendFieldTo(destination, FieldHighMoveSpeed);
            }
        }
        //============================================================= 
        void ReturnTilesToBoneyard(ArrayR<DominoTile> returnTiles)
        {
            if (returnTiles.Count == 0)
                return;

            // Each returned tile is rotated 37 degrees further than the previous one.
            float angle = 37;
            int idx = 0;
            int add = 0;
            int nLeft = 2 - add;
            int nRight = NumBoneyardTilesX - nLeft;

            // Walks the 28-slot layout in the same row order as the boneyard list. A slot counts
            // as free when the boneyard tile at that list position sits farther than
            // FieldTilesOffsetY from it (squared distance above 6.76), or when the list has run
            // out. The last returned tile is inserted there, which keeps the list in slot order.
            while (returnTiles.Count>0)
            {
                float xPos = XMinBoneyard + nLeft * DistBetweenBoneyardTiles;
                float yPos = YMinBoneyard - add * DistBetweenBoneyardTiles;

                bool fillBoneyardRemainingSlots;
                if(idx < boneyard.Count)
                {
                    Vector3 pos = boneyard[idx].Pos;
                    fillBoneyardRemainingSlots = Useful.LengthSquare2D(pos.X-xPos, pos.Y-yPos) > FieldTilesOffsetY * FieldTilesOffsetY;
                }
                else
                {
                    fillBoneyardRemainingSlots = true;
                }

                if (fillBoneyardRemainingSlots)
                {
                    DominoTile tile = returnTiles.LastElement;
                    tile.ResetPos(xPos, yPos, 0, angle, false);
                    tile.ResetAngle(360 - angle);
                    tile.ResetUsable(DominoTile.State.TurnedBack);
                    boneyard.Insert(tile, idx);
                    returnTiles.RemLast(1);
                    angle = (angle + 37) % 360;
                }

                ++idx;
                ++nLeft;
                if (nLeft == nRight)
                {
                    ++add;
                    if (add <= 2)
                        nLeft = 2 - add;
                    else
                        nLeft = add - 2;

                    nRight = NumBoneyardTilesX - nLeft;
                }
            }
        }

        //============================================================ 
        bool IsBoneyardDeploying()
        {
            return boneyardMoveDir > 0;
        }

        //============================================================ 
        bool IsBoneyardDeployed()
        {
            // Exact comparisons, which rely on the slide clamping Y to these values.
            return boneyardMoveDir == 0 && matrixField.Translation.Y == BoneyardOffsetY;
        }

        //============================================================ 
        bool IsBoneyardRetracted()
        {
            return boneyardMoveDir == 0 && matrixField.Translation.Y == fieldPos.Y;
        }

        //============================================================ 
        bool IsBoneyardMoving()
        {
            return boneyardMoveDir != 0;
        }

        //============================================================== 
        void SendFieldTo(Vector3 p, float speed)
        {
            // Linear motion over length/speed seconds. For example, 20 units at speed 100 take 0.2
            // s.
            motionFieldDest = p;
            motionFieldSpeed = matrixField.Translation - p;

            float length = motionFieldSpeed.Length();
            float duration = length/speed;
            motionFieldSpeed /= duration;
            motionFieldTimeLeft = duration;
        }

        //============================================================== 
        void SetFieldTranslation(Vector3 t)
        {
            matrixField.Translation = t;
        }

        //============================================================== 
        void UpdateFieldMove(float dt)
        {
            if (IsFieldMoveDone())
                return;

            // The last step clamps the time left to zero, landing exactly on the destination.
            motionFieldTimeLeft -= dt;

            if(motionFieldTimeLeft <= 0)
                motionFieldTimeLeft = 0;
                
            SetFieldTranslation(motionFieldDest + motionFieldTimeLeft * motionFieldSpeed);
        }

        //============================================================== 
        bool IsFieldMoveDone()
        {
            return motionFieldTimeLeft <= 0;
        }

        //============================================================ 
        public /* for users of playfield */ Vector3 GetVirtScreenCoordsField(Vector3 pField)
        {
            // Projects a field-space point to screen pixels with the field world matrix, then maps
            // the pixels back to the virtual resolution.
            Vector3 screenPos = Resolution.Viewport.Project(pField, matricesSystem.ProjMatrix, matricesSystem.ViewMatrix, matrixField);
            return Vector3.Transform(screenPos, Resolution.ScaleMatrixInv);
        }

        //============================================================= 
        public /* for users of playfield */ Vector3 GetVirtScreenCoordsPlayer(Vector3 pPlayer)
        {
            // Same projection for a point in the player frame.
            Vector3 screenPos = Resolution.Viewport.Project(pPlayer, matricesSystem.ProjMatrix, matricesSystem.ViewMatrix, matrixPlayers);
            return Vector3.Transform(screenPos, Resolution.ScaleMatrixInv);
        }

        //============================================================= 
        Vector3 GetFieldCoords(Vector3 pVirtScreen)
        {
            // Inverse of GetVirtScreenCoordsField. The input Z is the projected depth, so a point
            // taken from a projection maps back onto the same depth.
            Vector3 screenPos = Vector3.Transform(pVirtScreen, Resolution.ScaleMatrix);
            return Resolution.Viewport.Unproject(screenPos, matricesSystem.ProjMatrix, matricesSystem.ViewMatrix, matrixField);
        }

        //============================================================ 
        void RefreshBoundaries(DominoTile tile, bool reset)
        {
            // Half-extents around a tile: 7.8 in X, and in Y 1.3 for tiles whose axis has no Y
            // component or 2.6 otherwise.
            const float offsetX = 7.8f;
            float offsetY = tile.GetAxis().Y == 0 ? 1.3f : FieldTilesOffsetY;
            Vector3 tilePosition = tile.PosFinal;

            // reset makes the box enclose just this tile; it is used for the first tile and the
            // spinner.
            if (reset)
            {
                fieldLeftUp.X = fieldLeftDn.X = tilePosition.X - offsetX;
                fieldRightUp.X = fieldRightDn.X = tilePosition.X + offsetX;
                fieldLeftUp.Y = fieldRightUp.Y = tilePosition.Y + offsetY;
                fieldLeftDn.Y = fieldRightDn.Y = tilePosition.Y - offsetY;
                fieldLeftDn.Z = fieldRightDn.Z = fieldLeftUp.Z = fieldRightUp.Z = tilePosition.Z;
            }
            else
            {
                /* spinnerTile e gol pana la prima dubla care se pune */
                float yTileRef = spinnerTile != null ? spinnerTile.PosFinal.Y : FieldTilesOffsetY;
                
                // Tiles at or above the spinner's Y, or above the first tile's Y before any
                // spinner exists, widen the upper corners; the others widen the lower ones.
                if (tilePosition.Y >= yTileRef)
                {
                    /* Partea sus */

                    /* X */
                    if (fieldLeftUp.X > tilePosition.X - offsetX)
                        fieldLeftUp.X = tilePosition.X - offsetX;
                    else if (fieldRightUp.X < tilePosition.X + offsetX)
                        fieldRightUp.X = tilePosition.X + offsetX;

                    /* Y */
                    if (fieldLeftUp.Y < tilePosition.Y + offsetY)
                        fieldLeftUp.Y = tilePosition.Y + offsetY;
                    if (fieldRightUp.Y < tilePosition.Y + offsetY)
                        fieldRightUp.Y = tilePosition.Y + offsetY;
                }
                else
                {
                    /* Partea jos */

                    /* X */
                    if (fieldLeftDn.X > tilePosition.X - offsetX)
                        fieldLeftDn.X = tilePosition.X - offsetX;
                    else if (fieldRightDn.X < tilePosition.X + offsetX)
                        fieldRightDn.X = tilePosition.X + offsetX;

                    /* Y */
                    if (fieldLeftDn.Y > tilePosition.Y - offsetY)
                        fieldLeftDn.Y = tilePosition.Y - offsetY;
                    if (fieldRightDn.Y > tilePosition.Y - offsetY)
                        fieldRightDn.Y = tilePosition.Y - offsetY;
                }
            }
        }
        //============================================================== 
        void AdjustToBoundaries(bool immediately)
        {
            // Projects the corners of the box to the virtual screen.
            Vector3 a = GetVirtScreenCoordsField(fieldLeftUp);
            Vector3 b = GetVirtScreenCoordsField(fieldLeftDn);
            Vector3 c = GetVirtScreenCoordsField(fieldRightUp);
            Vector3 d = GetVirtScreenCoordsField(fieldRightDn);

            // Allowed area: the full width, between the player interface bands at the top and
            // bottom.
            Useful.Limits limits = new Useful.Limits(0, Player.HeightItf, Resolution.VirtWidth, Resolution.VirtHeight - Player.HeightItf);

            float minX = (a.X < b.X ? a.X : b.X);
            float maxX = (c.X > d.X ? c.X : d.X);
            float minY = (a.Y < c.Y ? a.Y : c.Y);
            float maxY = (b.Y > d.Y ? b.Y : d.Y);

            // A box wider or taller than the area needs to be pushed away as well as centred.
            bool resize = maxX-minX > limits.Width || maxY-minY > limits.Height;

            if (resize ||
                minX < limits.MinX || maxX > limits.MaxX ||
                minY < limits.MinY || maxY > limits.MaxY)
            {
                // Shift that centres the box in the area. It is applied to the screen image of the
                // field origin, which is then unprojected to field space and transformed to world
                // space to give the new field translation.
                float difX = limits.CenterX - (minX + maxX) / 2;
                float difY = limits.CenterY - (minY + maxY) / 2;

                Vector3 virtOrigin = GetVirtScreenCoordsField(Vector3.Zero);

                virtOrigin.X += difX;
                virtOrigin.Y += difY;

                Vector3 originNewPos = GetFieldCoords(virtOrigin);

                fieldPos = Vector3.Transform(originNewPos, matrixField);
                
                // Pushes the field 5 units further away per oversize check.
                if(resize)
                    fieldPos.Z += FieldZIncStep;

                // Without immediately, only fieldPos changes, and the boneyard retraction later
                // sends the field there.
                if (immediately)
                    SendFieldTo(fieldPos, FieldLowMoveSpeed);
            }
        }

        //============================================================ 
        bool AllPlayersInOrder()
        {
            // The current player holds only their order tile, so its GetMaxValor is its value. The
            // seat is inserted before the first listed seat with a higher value, keeping the list
            // ascending. For example, values 12, then 30, then 5 give the list 5, 12, 30, and the
            // last entry (30) chooses first.
            int value = CrtPlayer.GetMaxValor();
                
            LinkedListNode<int> current;
            for (current = dealPlayersOrder.First; current != null; current=current.Next)
            {
                int maxValue = players[current.Value].GetMaxValor();
                if (value < maxValue)
                {
                    dealPlayersOrder.AddBefore(current, crtPlayerIdx);
                    break;
                }
            }

            if (current == null)
                dealPlayersOrder.AddLast(crtPlayerIdx);

            int nonAbandonedPlayers = 0;
            foreach (Player p in players)
            {
                if (!p.Abandoned)
                    ++nonAbandonedPlayers;
            }

            /* toti playerii ne-abandonati au fost ordonati */
            if (dealPlayersOrder.Count >= nonAbandonedPlayers)
            {
                crtPlayerIdx = -1;
                return true;
            }
            else
                return false;
        }

        //============================================================== 
        bool AllTilesChosenByFirstPlayer()
        {
            // Choosing goes round the list starting at its last entry. When that player holds
            // seven tiles, everyone else holds six, and AutoDeal hands out the rest.
            Player firstPlayer = players[dealPlayersOrder.Last.Value];
            return firstPlayer.Abandoned || firstPlayer.NumTiles == NumTilesPerPlayer;    /* all tiles chosen by the first player */
        }

        //============================================================== 
        bool AllPlayersGotTiles(out bool tilesAnimOver)
        {
            /* if we have at least one player which does not have all tiles return false */
            tilesAnimOver = true;

            // Returns false at the first active hand that is short. tilesAnimOver reports whether
            // all dealt tiles have finished animating, checked per player with their locality.
            foreach(Player p in players)
            {
                if (p.Abandoned)
                    continue;
                if (p.NumTiles < NumTilesPerPlayer)
                {
                    tilesAnimOver = false;
                    return false;
                }
                if (!p.AllTilesAnimOver(IsLocal(p)))
                    tilesAnimOver = false;
            }

            return true;
        }

        //============================================================== 
        void ResetCrtBoneyardTileIdx()
        {
            // A local chooser starts with the middle boneyard tile highlighted, while other
            // choosers get -1, meaning no local selection. Either way the choice timer restarts.
            dealCrtBoneyardTileIdx = IsCrtPlayerLocal ? boneyard.Count/2 : -1;
            timeGoToNext = ChooseTileTimeLimit;
        }

        //============================================================== 
        void StartDealTurn(bool first)
        {
            // First deal turn. Without a known starter, order is chosen by drawing one tile each,
            // starting at the first active seat. Otherwise the list is filled so its last entry is
            // the current seat and walking backward visits the next seats round robin. For
            // example, with 4 seats and current seat 2, AddFirst of 2, 3, 0, 1 gives 1, 0, 3, 2.
            if (first)
            {
                if (beginWithHighestValue || crtPlayerIdx<0)
                {
                    /* Primul player ne-abandonat alege primul piesa de ordine */

                    for (int i = 0; i < players.Count; ++i)
                        if (!players[i].Abandoned)
                        {
                            crtPlayerIdx = i;
                            break;
                        }
                    dealPhase = DealPhase.ChooseOrder;
                }
                else
                {
                    int idx = crtPlayerIdx;
                    for (int i = 0; i < players.Count; ++i)
                    {
                        dealPlayersOrder.AddFirst(idx);
                        idx = idx + 1 < players.Count ? idx + 1 : 0;
                    }

                    dealPhase = DealPhase.ChoosePlayTiles;
                }
            }
            else
            {
                // Choosing order advances round robin over the active seats.
                if (dealPhase == DealPhase.ChooseOrder)
                {
                    for (int i = 0; i < players.Count; ++i)
                    {
                        crtPlayerIdx = crtPlayerIdx + 1 < players.Count ? crtPlayerIdx + 1 : 0;
                        if (!players[crtPlayerIdx].Abandoned)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Choosing hand tiles walks the list backward, wrapping to the last entry and
                    // skipping abandoned seats.
                    if (crtPlayerIdx < 0)
                    {
                        crtPlayerIdx = dealPlayersOrder.Last.Value;
                    }
                    else
                    {
                        LinkedListNode<int> node = dealPlayersOrder.Find(crtPlayerIdx);
                        do
                        {
                            node = node.Previous;
                            if (node == null)
                                node = dealPlayersOrder.Last;
                            crtPlayerIdx = node.Value;
                        }
                        while (players[crtPlayerIdx].Abandoned);
                    }
                }
            }

            ResetCrtBoneyardTileIdx();
        }


        //============================================================== 
        void EndDealTurn()
        {
            DominoTile tile;
            
            // With no highlighted tile, after a timeout or for a remote chooser, the middle tile
            // is taken.
            int idx = dealCrtBoneyardTileIdx;
            if (idx < 0)
                idx = boneyard.Count / 2;

            tile = boneyard[idx];
            
            bool enable;
            Player crtPlayer = players[crtPlayerIdx];


            // During dealing, order tiles are enabled for everyone and hand tiles only for their
            // owner. The next step waits DealNextTileTime.
            if (state == State.Dealing)
            {
                if (dealPhase == DealPhase.ChooseOrder)
                    enable = true;
                else
                    enable = IsLocal(crtPlayer);

                dealCrtBoneyardTileIdx = -1;
                timeGoToNext  = 0f;

                crtTransitionTime = DealNextTileTime;
            }
            else
            {
                // Drawing during play: the marker makes Update check for moves once the tile
                // arrives.
                dealCrtBoneyardTileIdx = DealCheckHasMove;
                enable = IsLocal(crtPlayer);
            }

            // The tile leaves the field frame for the player frame before AddTile.
            ReplaceTileSystemOfReference(tile, false);

            if (!IsSimulated)
            {
                crtPlayer.AddTile(tile, enable, DealTileTime);
                SoundEngine.PlaySFX(AssetsLibrary.SFX.DealTile);
            }
            else
                crtPlayer.AddTile(tile, enable, 0);

            // The index is sent before RemAt, so peers resolve it against the same boneyard they
            // hold.
            if (IsLocal(crtPlayer))
                SendTileChosen(idx);
            boneyard.RemAt(idx);
        }

        //============================================================== 
        void AutoDeal()
        {
            // Finds the next active seat that still lacks tiles.
            for(int i=0; i<players.Count; i++)
            {
                crtPlayerIdx = crtPlayerIdx + 1 < players.Count ? crtPlayerIdx + 1 : 0;
                if (!players[crtPlayerIdx].Abandoned
                    && players[crtPlayerIdx].NumTiles < NumTilesPerPlayer)
                {
                    break;  /* primul player care va lua o piesa */
                }
            }
            
            Player crtPlayer = players[crtPlayerIdx];
            // The tile comes from the shared seeded random rather than from a package. Peers
            // therefore deal alike only if they reach this call with the same generator state.
            int idx = random.Next(boneyard.Count);
            DominoTile tile = boneyard[idx];
            bool enable = IsLocal(crtPlayer);

            ReplaceTileSystemOfReference(tile, false);

            if (!IsSimulated)
            {
                crtPlayer.AddTile(tile, enable, DealTileTime);
                SoundEngine.PlaySFX(AssetsLibrary.SFX.DealTile);
            }
            else
                crtPlayer.AddTile(tile, enable, 0);

            boneyard.RemAt(idx);
            crtTransitionTime = DealNextTileTime;
        }

        //============================================================== 
        void PlaceFirstTile(DominoTile tile)
        {
            Player crtPlayer = CrtPlayer;
            
            /* Animatie de aducere spre player si trecerea din sistemul
               de referinta al playerului in cel central */
            Vector3? destVirtScreen;
            // A tile still in the hand is first lifted to its default spot above the hand,
            // converted to field coordinates. A tile already readied goes straight to the field.
            if (!selectedTileReady)
            {
                Vector2 position = crtPlayer.GetDefaultTilePos(tile, true);
                Vector3 position2 = new Vector3(position.X, position.Y, DominoTile.OnTopOfHandZ);

                destVirtScreen = ReplacePointSystemOfReference(position2, true);
            }
            else
                destVirtScreen = null;

            /* Rotirea si translatarea catre pozitia de start */
            Vector3 centralPos = crtPlayer.GetCentralStandardTilePos();
            // Start point of the rotate-and-place animation, in field coordinates.
            centralPos = ReplacePointSystemOfReference(centralPos, true);

            ReplaceTileSystemOfReference(tile, true);
            // The first tile sits at (0, 2.6). The placement time is stored in crtTransitionTime
            // for EndTurn.
            tile.TranslateRotatePlace(new Vector3(0, FieldTilesOffsetY, 0), 
                destVirtScreen, 0, IsSimulated ? 0.0f : TileSpeed, centralPos, MinPlaceTileTime, out crtTransitionTime);
            tile.SetUsable(DominoTile.State.Used, crtPlayer.SideSign);
            RefreshBoundaries(tile, true);

            /* Add numbers */
            if (tile.IsDouble)
            {
                // A first double becomes the spinner, with four open ends on sides 0 to 3. A plain
                // tile opens its two numbers and starts the chain kept in preSpinnerTiles.
                int num = tile.BigNumber;

                openEnds.Add(new OpenEnd(tile, num, 0));
                openEnds.Add(new OpenEnd(tile, num, 1));
                openEnds.Add(new OpenEnd(tile, num, 2));
                openEnds.Add(new OpenEnd(tile, num, 3));

                spinnerTile = tile;
            }
            else
            {
                openEnds.Add(new OpenEnd(tile, tile.BigNumber, -1));
                openEnds.Add(new OpenEnd(tile, tile.SmallNumber, -1));
                
                preSpinnerTiles.AddFirst(tile);
            }
        }
        //============================================================== 
        void PlaceTile(DominoTile tile, OpenEnd openEnd, DominoTileBase attachData)
        {
            // Local and AI placements use the end's cached attach data; remote placements pass
            // data computed for the received tile.
            if (attachData == null)
                attachData = openEnd.AttachData;
            
            Player crtPlayer = CrtPlayer;
            
            Vector3? destVirtScreen;
            if (!selectedTileReady)
            {
                Vector2 position = crtPlayer.GetDefaultTilePos(tile, true);
                Vector3 position2 = new Vector3(position, DominoTile.OnTopOfHandZ);
                destVirtScreen = ReplacePointSystemOfReference(position2, true);
            }
            else
                destVirtScreen = null;

            /* Rotirea si translatarea catre pozitia de start */
            Vector3 centralPos = crtPlayer.GetCentralStandardTilePos();
            centralPos = ReplacePointSystemOfReference(centralPos, true);

            // Simulation places tiles instantly.
            float speed = IsSimulated ? 0 : TileSpeed;

            // Switching the frame and marking the tile Used go together, since Draw picks the
            // world matrix from that state.
            ReplaceTileSystemOfReference(tile, true);
            tile.SetUsable(DominoTile.State.Used, crtPlayer.SideSign);
            
            // Three cases: the first double becomes the spinner, a plain tile extends the chain
            // before any spinner exists, or, with a spinner in play, the tile simply attaches.
            if (spinnerTile == null)
            {
                if (tile.IsDouble)
                {
                    /* Prima dubla devine spinner: se stabilesc ramurile tuturor capetelor
                       in functie de directia capatului la care se ataseaza. */
                    
                    OpenEnd secondEnd = (openEnds[0] != openEnd ? openEnds[0] : openEnds[1]);
                    OpenEnd thirdEnd = new OpenEnd(tile, tile.BigNumber, 1);
                    OpenEnd fourthEnd = new OpenEnd(tile, tile.BigNumber, 3);

                    float signXtoFace;
                    DominoTileBase.Branch spinnerSide;
                    // The direction of the attach position decides which branch each end belongs
                    // to and which way the chain faces.
                    Vector2 openEndDir = attachData.GetAxis();
                    if (openEndDir.X < 0)
                    {
                        signXtoFace = 1;
                        spinnerSide  = DominoTileBase.Branch.Up;
                        openEnd.SetBranch(DominoTileBase.Branch.Down);
                        secondEnd.SetBranch(DominoTileBase.Branch.Up);
                        thirdEnd.SetBranch(DominoTileBase.Branch.Right);
                        fourthEnd.SetBranch(DominoTileBase.Branch.Left);
                    }
                    else if (openEndDir.X > 0)
                    {
                        signXtoFace = -1;
                        spinnerSide = DominoTileBase.Branch.Down;
                        openEnd.SetBranch(DominoTileBase.Branch.Up);
                        secondEnd.SetBranch(DominoTileBase.Branch.Down);
                        thirdEnd.SetBranch(DominoTileBase.Branch.Left);
                        fourthEnd.SetBranch(DominoTileBase.Branch.Right);
                    }
                    else if (openEndDir.Y < 0)
                    {
                        signXtoFace = 1;
                        spinnerSide = DominoTileBase.Branch.Left;
                        openEnd.SetBranch(DominoTileBase.Branch.Right);
                        secondEnd.SetBranch(DominoTileBase.Branch.Left);
                        thirdEnd.SetBranch(DominoTileBase.Branch.Up);
                        fourthEnd.SetBranch(DominoTileBase.Branch.Down);
                    }
                    else
                    {
                        // In this case the lateral ends thirdEnd and fourthEnd keep no explicit
                        // branch.
                        signXtoFace = -1;
                        spinnerSide = DominoTileBase.Branch.Right;
                        openEnd.SetBranch(DominoTileBase.Branch.Left);
                        secondEnd.SetBranch(DominoTileBase.Branch.Right);
                    }

                    openEnds.Add(thirdEnd);
                    openEnds.Add(fourthEnd);
                    spinnerTile = tile;
                    
                    /* Offset-ul trebuie calculat inainte si trebuie actualizate toate
                       piesele in pozitiile lor noi. (@ins: 22.08.2012) */
                    float offsetRatio = DominoTile.BranchNormalLimit - preSpinnerTiles.Count;
                    if (offsetRatio < 0)
                    {
                        offsetRatio = -offsetRatio;
                        if (offsetRatio > DominoTile.MaxOffset)
                            offsetRatio = DominoTile.MaxOffset;
                        offsetLeftRight = offsetRatio * signXtoFace;
                    }
                    else
                        offsetLeftRight = 0;

                    // The spinner is placed at that shift times the tile height, on the row at
                    // 2.6.
                    attachData.TranslateTo(offsetLeftRight * DominoTile.Height, FieldTilesOffsetY);

                    spinnerTile.TranslateRotatePlace(attachData.Pos, destVirtScreen,
                                            attachData.Angle, speed, centralPos, MinPlaceTileTime, out crtTransitionTime);
                    RefreshBoundaries(tile, true);

                    // Lays the earlier tiles out again from the spinner outward. The list is
                    // reversed when the attach end was its last tile, so the walk begins next to
                    // the spinner. The longest of these animations sets crtTransitionTime.
                    int prev = spinnerTile.BigNumber;
                    DominoTileBase.AttachLocation prevAttachLoc = spinnerTile.ComputeAttachLocation(prev, 2);
                    
                    IEnumerable<DominoTile> chainFromSpinner = openEnd.Tile == preSpinnerTiles.Last.Value ? preSpinnerTiles.Reverse() : preSpinnerTiles;
                    foreach (DominoTile currentTile in chainFromSpinner)
                    {
                        attachData = currentTile.ComputeAttachData(prevAttachLoc, prev, spinnerSide, spinnerTile, offsetLeftRight);
                        
                        prev = currentTile.HasNumber(prev);
                        prevAttachLoc = attachData.ComputeAttachLocation(prev, 0);

                        float crtTransitionTime;
                        currentTile.TranslateRotatePlace(attachData.Pos, null,
                           attachData.Angle, speed, currentTile.PosFinal, MinPlaceTileTime, out crtTransitionTime);
                        
                        if(this.crtTransitionTime < crtTransitionTime)
                            this.crtTransitionTime = crtTransitionTime;

                        RefreshBoundaries(currentTile, false);
                    }

                    // The chain is now anchored on the spinner and no longer tracked.
                    preSpinnerTiles.Clear();
                    openEnd.Reset(tile, tile.HasNumber(openEnd.Number), -1);
                    secondEnd.ResetAttachLocation();
                    thirdEnd.ResetAttachLocation();
                    fourthEnd.ResetAttachLocation();
                    openEnd.RemoveExceptLast();
                    secondEnd.PrependSpinner(tile);
                }
                else
                {
                    // The chain stays ordered end to end: a tile joining the first tile's end goes
                    // first, otherwise last.
                    if (preSpinnerTiles.First.Value == openEnd.Tile)
                        preSpinnerTiles.AddFirst(tile);
                    else
                        preSpinnerTiles.AddLast(tile);

                    tile.TranslateRotatePlace(attachData.Pos, destVirtScreen,
                                            attachData.Angle, speed, centralPos, MinPlaceTileTime, out crtTransitionTime);
                    
                    RefreshBoundaries(tile, false);

                    openEnd.Reset(tile, tile.HasNumber(openEnd.Number), -1);

                    OpenEnd placeHolder = openEnds[0] != openEnd ? openEnds[0] : openEnds[1];
                    placeHolder.PrependSpinner(tile);
                }

            }
            else
            {
                tile.TranslateRotatePlace(attachData.Pos, destVirtScreen,
                                            attachData.Angle, speed, centralPos, MinPlaceTileTime, out crtTransitionTime);
                
                RefreshBoundaries(tile, false);

                openEnd.Reset(tile, tile.HasNumber(openEnd.Number), -1);
            }
        }
        //============================================================== 
        void SetResetAttachDataOnOpenEnds(DominoTile overTile)
        {
            // Null clears every attach preview.
            if (overTile == null)
            {
                /* reseteaza pozitia la toate capetele vizibile */
                foreach (OpenEnd end in openEnds)
                    if (end.AttachData != null)
                        end.AttachData = null;
            }
            else
            {
                // While the spinner still has an open end on side 0, 2 or an unset side, its sides
                // 1 and 3 do not accept tiles.
                bool checkForLateralSpinnerSidesException = HasSpinnerLateralSides();
                bool updatedAnything = false;

                /* recalculeaza pozitia la toate capetele vizibile */
                foreach (OpenEnd end in openEnds)
                {
                    // Ends the tile cannot match, and blocked spinner sides, lose their preview.
                    if (overTile.HasNumber(end.Number) < 0 || 
                        checkForLateralSpinnerSidesException && 
                        (end.Tile == spinnerTile && (end.SpinnerSide == 1 || end.SpinnerSide == 3)))
                    {
                        /* reseteaza intotdeauna */
                        if (end.AttachData != null)
                            end.AttachData = null;
                        continue;
                    }

                    // Recomputed only when missing or made for different numbers, so hovering the
                    // same tile keeps the cached data.
                    if (end.AttachData == null || end.AttachData != null && !end.AttachData.CompareNumbers(overTile))
                    {
                        // previous attachment is different, recompute!
                        end.ComputeAttachData(overTile, spinnerTile, offsetLeftRight, true);
                        updatedAnything = true;
                    }
                }

                // A change reselects the open end nearest the centre for controller use.
                if (updatedAnything)
                {
                    SelectOpenEnd(0);
                }
            }
        }

        //============================================================== 
        void SelectOpenEnd(int dir)
        {
           /* Cand controlul nu e conectat se deselecteaza capatul.
             * @ins  07.09.2012 */
            if (!UsingController)
                crtOpenEnd = null;
            else
            {
                /* First, make a full list of sorted open ends */
                LinkedList<OpenEnd> lstOpenEnds = new LinkedList<OpenEnd>();

                // Insertion sort by attach location X, left to right; ends without attach data are
                // left out.
                for (int i = 0; i < openEnds.Count; i++)
                {
                    OpenEnd candidate = openEnds[i];

                    if (candidate.AttachData == null)
                        continue;

                    float value = candidate.AttachLoc.X;

                    LinkedListNode<OpenEnd> node;
                    for (node = lstOpenEnds.First; node != null; node = node.Next)
                    {
                        if (value < node.Value.AttachLoc.X)
                        {
                            lstOpenEnds.AddBefore(node, candidate);
                            break;
                        }
                    }

                    if (node == null)
                        lstOpenEnds.AddLast(candidate);
                }

                /* determine closest point to 0 */
                if (dir == 0)
                {
                    // dir 0 picks the end closest to X = 0. The result can be null when nothing
                    // can attach.
                    float minD = float.MaxValue;
                    OpenEnd minOpenEnd = null;
                    foreach (OpenEnd openEnd in lstOpenEnds)
                    {
                        float d = Math.Abs(openEnd.AttachLoc.X);
                        if (minD > d)
                        {
                            minD = d;
                            minOpenEnd = openEnd;
                        }
                    }

                    crtOpenEnd = minOpenEnd;    // set it even if it is null
                }
                else
                {
                    // dir -1 or 1 moves cyclically from the current end. For example, with ends at
                    // X -5, 2 and 9 and 9 selected, +1 wraps to -5.
                    if (lstOpenEnds.Count > 1)
                    {
                        LinkedListNode<OpenEnd> node = lstOpenEnds.Find(crtOpenEnd);

                        if (dir < 0)
                        {
                            node = node.Previous;
                            if (node == null)
                                node = lstOpenEnds.Last;
                        }
                        else
                        {
                            node = node.Next;
                            if (node == null)
                                node = lstOpenEnds.First;
                        }

                        crtOpenEnd = node.Value;
                    }
                }
            }
        }

        //============================================================== 
        bool HasSpinnerLateralSides()
        {
            // True while the spinner has an open end on side 0, 2 or a negative side.
            if (spinnerTile != null)
            {
                foreach (OpenEnd end in openEnds)
                {
                    if (end.Tile == spinnerTile && 
                        (end.SpinnerSide <= 0 || end.SpinnerSide == 2))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        //============================================================ 
        int CalculateScore(ArrayR<OpenEnd> openEndsArray)
        {
            // Scoring without effect parameters, used by the AI on surrogate ends.
            return CalculateScore(openEndsArray, null, null);
        }
        int CalculateScore(ArrayR<OpenEnd> openEndsArray, DominoTile newPlacedTile, LinkedList<ScoreEffectParams> scoreParams)
        {
            // Adds the number on each open end. A double counts once through ScoreDouble, taking
            // the first non-negative value among its ends, and later ends of that tile are
            // skipped.
            int score = 0;
            DominoTile skipHim = null;

            for (int i=0; i<openEndsArray.Count; ++i)
            {
                DominoTile tile = openEndsArray[i].Tile;
                
                if (tile == skipHim)
                    continue;
                
                int val;
                if (tile.IsDouble)
                {
                    val = openEndsArray[i].ScoreDouble;
                    for (int j = i + 1; j < openEndsArray.Count; j++)
                    {
                        if (tile == openEndsArray[j].Tile)
                        {
                            skipHim = tile;
        
                            if (val < 0)
                                val = openEndsArray[j].ScoreDouble;
                        }
                    }
                }
                else
                {
                    val = openEndsArray[i].Number;
                }

                // Negative values add nothing and get no effect entry.
                if (val >= 0) 
                {
                    score += val;

                    if (scoreParams != null)
                    {
                        Vector3 v = GetVirtScreenCoordsField(tile.PosFinal);
                        ScoreEffectParams sep = new ScoreEffectParams(
                                                        val, 
                                                        v.X,
                                                        v.Y,
                                                        DealNextTileTime);

                        // The placed tile's number leads the effect.
                        if (tile != newPlacedTile)
                            scoreParams.AddLast(sep);
                        else
                            scoreParams.AddFirst(sep);
                    }
                }
            }

            // Only totals that are multiples of five score. For example, ends 4 and 6 give 10,
            // while ends 4 and 5 give 9, which scores 0.
            return (score % 5) == 0 ? score : 0;
        }
        //============================================================ 
        void ReplaceTileSystemOfReference(DominoTile tile, bool playerToField)
        {
            // Converts the tile's matrix between the player frame and the field frame, so the tile
            // stays at the same world place when Draw switches its world matrix. With row vectors,
            // player to field is matrixPlayers times the inverse of matrixField.
            Matrix backMatrix;
            
            if (playerToField)
            {
                backMatrix = matrixPlayers * Matrix.Invert(matrixField);
            }
            else
            {
                backMatrix = matrixField * Matrix.Invert(matrixPlayers);
            }

            // Rebuilds the matrix from the transformed position and axes 1 to 3.
            Vector3 newPos = Useful.TransformCoordinate(tile.Pos, ref backMatrix);
            Vector3 newNormal2 = Useful.TransformNormal(tile.ExtractAxis(1), ref backMatrix);
            Vector3 newNormal3 = Useful.TransformNormal(tile.ExtractAxis(2), ref backMatrix);
            Vector3 newNormal4 = Useful.TransformNormal(tile.ExtractAxis(3), ref backMatrix);

            Matrix matrix = Useful.MatrixFromPerpendicularNormals(newPos,
                                                                   newNormal2, newNormal3, newNormal4);
            tile.ResetMatrix(matrix, tile.Angle);
        }

        //============================================================ 
        Vector3 ReplacePointSystemOfReference(Vector3 p, bool playerToField)
        {
            // Same conversion for a single point.
            Matrix backMatrix;
            
            if (playerToField)
            {
                backMatrix = matrixPlayers * Matrix.Invert(matrixField);
            }
            else
            {
                backMatrix = matrixField * Matrix.Invert(matrixPlayers);
            }

            return Useful.TransformCoordinate(p, ref backMatrix);
        }
        //============================================================ 
        float RippleEffect(DominoTile newTilePlaced, int score, float delay)
        {
            // The spinner itself does not start a ripple.
            if (newTilePlaced == spinnerTile)
                return 0;

            /* de gasit openEnd corespunzator */
            OpenEnd openEnd = null;
            foreach (OpenEnd end in openEnds)
            {
                if (end.Tile == newTilePlaced)
                {
                    openEnd = end;
                    break;
                }
            }

            if (openEnd == null)
                return 0;


            int maxForce = 3 + score * 17 / 35;     /* ecuatia dreptei prin puncte (5, 5), (35, 20) */
            // maxForce uses integer division: score 10 gives 3 + 4 = 7, and score 0 gives 3. The
            // jump scale then shrinks as the force grows; a force of 7 gives 8/(2.8+12), about
            // 0.54.
            float scale = 8f / (0.4f * maxForce + 12f);
            int actualForce = 0;
            bool reachedSpinner = false;

            {
                // Walks the placed tile's branch backward from the entry before its last. Each
                // step jumps a little lower and 0.05 s later, until the force is spent.
                LinkedListNode<DominoTile> current = openEnd.GetEntireBranch().Last.Previous;

                for (; current != null; current = current.Previous)
                {
                    DominoTile tile = current.Value;
                    tile.TranslateJump((maxForce-actualForce)*scale, delay + actualForce * 0.05f, 0.45f);
                    
                    if(tile == spinnerTile) reachedSpinner = true;
                    actualForce++;
                    if (actualForce == maxForce)
                        break;
                }
            }

            int maximumForce = actualForce;
            // Force left over after reaching the spinner spreads into every other branch, starting
            // after each branch's first entry.
            if (actualForce < maxForce && reachedSpinner)
            {
                foreach (OpenEnd end in openEnds)
                {
                    if(end == openEnd)
                        continue;   /* We have already processed it */
                    
                    int forceThis = actualForce;
                    {
                        LinkedListNode<DominoTile> current = end.GetEntireBranch().First.Next;
                        
                        for (; current != null; current = current.Next)
                        {
                            DominoTile tile = current.Value;
                            tile.TranslateJump((maxForce - forceThis) * scale, delay + forceThis * 0.05f, 0.45f);

                            forceThis++;
                            if (forceThis == maxForce)
                                break;
                        }
                        
                        if (maximumForce < forceThis)
                            maximumForce = forceThis;
                    }
                }
            }

            // Length of the ripple: a 0.45 s jump plus 0.05 s per step of the furthest wave. For
            // example, 7 steps give 0.8 s.
            return 0.45f + maximumForce * 0.05f;
        }

        #endregion

        #region InputTests and actions

        #region handle input
        /* -------------------------------------------------------------*/

        //============================================================= 
        public void HandlePlayerInput(InputState input, PlayerIndex playerIndex)
        {
            // Nothing happens before the first game is prepared.
            if(state == State.QueryState)
                return;
            // Ticket and abandon controls come first and consume the input.
            if (HandleGenericInput(input, playerIndex))
                return;

                if (state == State.Preparing)
                {
                    // Only the host decides: A starts a new game for the current roundIndex and
                    // tells the clients, and B leaves to the lobby.
                    if(IsMultiplayer && WaitForNewGame && networkSession.IsHost)
                    {
                        PlayerIndex pi;
                        if (input.IsNewButtonPress(Buttons.A, playerIndex, out pi) || input.IsNewKeyPress(Keys.A, playerIndex, out pi))
                        {
                            roundIndexNewGame = roundIndex;
                            SendBeginNewGame();
                        }
                        else if (input.IsNewButtonPress(Buttons.B, playerIndex, out pi) || input.IsNewKeyPress(Keys.B, playerIndex, out pi))
                        {
                            roundIndexNewGame = RoundIndexNewGameQuit;
                        }
                    }
                }
                else if (state == State.Dealing)
                {
                    // During dealing, only the current local chooser picks tiles.
                    if (IsCrtPlayerLocal)
                        HandleDealTilesInput(input, playerIndex);
                }
                else if (state == State.Playing)
                {
                    if (IsCrtPlayerLocal)
                    {
                        // A draw phase inside a turn uses the deal input.
                        if (dealPhase != DealPhase.None)
                        {
                            HandleDealTilesInput(input, playerIndex);
                        }
                        else
                        {
                            // Arranging consumes the input while active. Otherwise the controller
                            // state is refreshed and the input goes to the controller or mouse
                            // path.
                            if (HandleArrangeTilesInput(input, playerIndex))
                                return;
                            SetResetController(input, playerIndex);
                            if (UsingController)
                                HandleControllerInputOnTiles(input, playerIndex);
                            else
                                HandleMouseInputOnTiles(input);
                        }
                    }
                    else
                    {
                        // Outside their own turn, the local player may still arrange tiles.
                        HandleArrangeTilesInput(input, playerIndex);
                    }
                }
        }

        //============================================================ 
        bool HandleGenericInput(InputState input, PlayerIndex playerIndex)
        {
            if(!IsMultiplayer)
                return false;

            bool uiUsed = false;

            /* Comanda ticket */
            if (input.CurrentGamePadStates[(int)playerIndex].IsConnected)
            {
                // pune/abandoneaza ticket cu controller
                PlayerIndex player;
                // X withdraws: a seated local player abandons, and an unseated one cancels the
                // ticket. Y asks to play when the player is neither seated nor ticketed.
                if (input.IsNewButtonPress(Buttons.X, playerIndex, out player) || input.IsNewKeyPress(Keys.X, playerIndex, out player))
                {
                    if (localPlayer != null)
                    {
                        /* a primit deja ticket */
                        OnPlayerAbandon(localPlayer);
                    }
                    else if (ticketSelected)
                    {
                        /* nu primise ticket inca */
                        ticketSelected = false;
                        SendPlayWish(false);
                    }
                }

                if (input.IsNewButtonPress(Buttons.Y, playerIndex, out player) || input.IsNewKeyPress(Keys.Y, playerIndex, out player))
                {
                    if (localPlayer == null && !ticketSelected)
                    {
                        ticketSelected = true;
                        SendPlayWish(true);
                    }
                }
            }
            else
            {
                /* Comenzi cu mouse (@ins 05.09.2012) */

                do{
                    bool button;
                    bool changed;

                    // The loop body runs once, so break can skip the rest. A fresh click checks
                    // the abandon button first, then toggles the ticket.
                    button      = input.IsLeftMouseButtonPress(out changed);
                    Vector2 mp  = input.MousePosScreenSpace;

                    if (button && changed)
                    {
                        /* Click pe butonul de abandon */
                        if (localPlayer != null && localPlayer.OverAbandonBttn(mp))
                        {
                            OnPlayerAbandon(localPlayer);
                            
                            uiUsed = true;
                        }
                        /* Click pe butonul cu ticket */
                        else if (IsOverTicketButton(mp))
                        {
                            ticketSelected = !ticketSelected;
                            SendPlayWish(ticketSelected);
                            
                            uiUsed = true;
                        }
                    }
                    else if (!button && !changed)
                    {
                        /* Hover pe butonul de abandon */
                        if (localPlayer != null && localPlayer.OverAbandonBttn(mp))
                        {
                            // Hover counts only while the button is up and unchanged; the hand
                            // cursor shows over either button.
                            RefreshHandCursor(true);
                            uiUsed = true; break;
                        }
                        /* Hover pe butonul cu ticket */
                        if (IsOverTicketButton(mp))
                        {
                            RefreshHandCursor(true);
                            uiUsed = true;break;
                        }

                        RefreshHandCursor(false);
                    }
                    else
                        break;
                }
                while (false);
            }

            return uiUsed;
        }

        //============================================================ 
        void HandleDealTilesInput(InputState input, PlayerIndex playerIndex)
        {
            if (UsingController)
            {
                // A negative index means no local choice is pending, including the draw-check
                // marker.
                if (dealCrtBoneyardTileIdx < 0)
                    return;   
                
                PlayerIndex player;
                int step = 0;
                
                // Triggers or arrow keys step through the boneyard, wrapping at both ends.
                if (input.IsNewButtonPress(Buttons.LeftTrigger, playerIndex, out player) || input.IsNewKeyPress(Keys.Left, playerIndex, out player))
                    step--;
                if (input.IsNewButtonPress(Buttons.RightTrigger, playerIndex, out player) || input.IsNewKeyPress(Keys.Right, playerIndex, out player))
                    step++;

                if (step != 0)
                {
                    int idx = dealCrtBoneyardTileIdx + step;
                    
                    if (idx < 0)
                        idx = boneyard.Count - 1;
                    else if (idx >= boneyard.Count)
                        idx = 0;

                    dealCrtBoneyardTileIdx = idx;
                }

                // A or Space takes the highlighted tile.
                if (input.IsNewButtonPress(Buttons.A, playerIndex, out player) || input.IsNewKeyPress(Keys.Space, playerIndex, out player))
                {
                   
                    EndDealTurn();
                }
            }
            else
            {
                // After a draw during play, input waits for the move check.
                if (dealCrtBoneyardTileIdx == DealCheckHasMove)
                {
                    RefreshHandCursor(false);   
                    return;
                }

                bool changed;
                bool buttonPressed = input.IsLeftMouseButtonPress(out changed);
                Vector2 p = input.MousePosViewSpace;
                bool mouseOverElement = false;

                // Equal flags mean either a fresh press (true, true) or an idle button (false,
                // false); holding and releasing are ignored. The boneyard is searched from its
                // end, and a press on a hovered tile takes it.
                if (buttonPressed == changed)
                {
                    dealCrtBoneyardTileIdx = -1;
                    for (int i = boneyard.Count - 1; i >= 0; --i)
                    {
                        DominoTile tile = boneyard[i];
                        if (tile.MouseOverIt(p).Z != float.MaxValue)
                        {
                            mouseOverElement = true;
                            dealCrtBoneyardTileIdx = i;
                            if(buttonPressed)
                                EndDealTurn();
                            break;
                        }
                    }
                }
                RefreshHandCursor(mouseOverElement);
            }
        }
        //============================================================ 
        void HandleMouseInputOnTiles(InputState input)
        {
            bool changed;
            bool buttonPress = input.IsLeftMouseButtonPress(out changed);
            Vector2 p = input.MousePosViewSpace;
            bool mouseOverElement = false;

            if (buttonPress)
            {
                // A fresh press grabs an enabled tile under the cursor. With no tiles on the field
                // it is placed at once; otherwise it is indented and the grab offset is kept for
                // dragging.
                if (changed)
                {
                    DeselectCurrentTile();

                    DominoTile tilePtr = CrtPlayer.FindEnabledTile(p);
                    if (tilePtr != null)
                    {
                        if (openEnds.Count == 0)
                        {
                            PlaceFirstTile(tilePtr);
                            EndTurn(tilePtr, true);
                        }
                        else
                        {
                            SelectAndIndentTile(tilePtr, null);
                            selectedTileClickOffset.X = p.X - tilePtr.Pos.X;
                            selectedTileClickOffset.Y = p.Y - tilePtr.Pos.Y;

                            mouseOverElement = true;
                        }
                    }
                }
                else
                {
                    /* Mutarea piesei pe teren */
                    if (CrtSelectedTile != null)
                    {
                        // Dragging follows the cursor, and a tile that has stopped being
                        // interactive is dropped.
                        if (CrtSelectedTile.IsInteractive)
                        {
                            CrtSelectedTile.TranslateTo(p.X - selectedTileClickOffset.X,
                                                         p.Y - selectedTileClickOffset.Y);
                            mouseOverElement = true;
                        }
                        else
                        {
                            DeselectCurrentTile();
                            SetResetAttachDataOnOpenEnds(null);
                        }
                    }
                }
            }
            else            // live 'hover'
            {
                // On release, the tile attaches to the nearest previewed end within a squared
                // distance of 108.16, which is 10.4 units. Otherwise it goes back.
                if (changed)
                {
                    /* Piesa eliberata se ataseaza la cel mai apropiat capat. */
                    if (CrtSelectedTile != null)
                    {
                        float bestDist = 108.16f;
                        float smallest = float.MaxValue;
                        OpenEnd whoIsBest = null;

                        foreach (OpenEnd end in openEnds)
                        {
                            if (end.AttachData == null)
                                continue;

                            Vector3 tileAxis = end.AttachData.Pos;
                            
                            float dist = Useful.LengthSquare2D(
                                CrtSelectedTile.Pos.X - tileAxis.X, CrtSelectedTile.Pos.Y - tileAxis.Y);
                            if (dist <= bestDist && dist < smallest) 
                            {
                                smallest = dist;
                                whoIsBest = end;
                            }
                        }

                        if (whoIsBest != null)
                        {
                            PlaceTile(CrtSelectedTile, whoIsBest, null);
                            EndTurn(CrtSelectedTile, false);
                        }
                        
                        /* In all cases deselect the tile */
                        DeselectCurrentTile();
                    }
                }
                else
                {
                    // Hovering previews where the tile under the cursor could attach.
                    DominoTile tile = CrtPlayer.FindEnabledTile(p);
                    SetResetAttachDataOnOpenEnds(tile);
                    mouseOverElement = tile != null;
                }
            }

            RefreshHandCursor(mouseOverElement);
        }

        //============================================================ 
        void RefreshHandCursor(bool mouseOverElement)
        {
        }

        //============================================================ 
        void HandleControllerInputOnTiles(InputState input, PlayerIndex playerIndex)
        {
            int step = 0;
            PlayerIndex player;
            // Left and right change the tile before it is readied and the target end afterwards.
            if (input.IsNewButtonPress(Buttons.LeftThumbstickLeft, playerIndex, out player) || input.IsNewKeyPress(Keys.Left, playerIndex, out player))
                step--;
            if (input.IsNewButtonPress(Buttons.LeftThumbstickRight, playerIndex, out player) || input.IsNewKeyPress(Keys.Right, playerIndex, out player))
                step++;

            DominoTile tile;
            if (!selectedTileReady)
            {
                if (step != 0)
                {
                    // Next enabled tile in the given direction; previews are recomputed for it.
                    tile = CrtPlayer.GetNextTile(CrtSelectedTile, step, true);
                    if (tile != null)
                    {
                        DeselectCurrentTile();
                        SetResetAttachDataOnOpenEnds(tile);
                        SelectAndIndentTile(tile, null);
                        
                        SoundEngine.PlaySFX(AssetsLibrary.SFX.SelectTile);
                    }
                }

                // A or Space readies the selected tile.
                if (input.IsNewButtonPress(Buttons.A, playerIndex, out player) || input.IsNewKeyPress(Keys.Space, playerIndex, out player))
                {
                    tile = CrtSelectedTile;
                    if (tile != null)
                    {
                        ReadySelectedTile(true);
                        SoundEngine.PlaySFX(AssetsLibrary.SFX.LiftTile);
                    }
                }
            }
            else
            {
                if (step != 0)
                {
                    SelectOpenEnd(step);
                    SoundEngine.PlaySFX(AssetsLibrary.SFX.SelectOpenEnd);
                }

                tile = CrtSelectedTile;

                if (input.IsNewButtonPress(Buttons.A, playerIndex, out player) || input.IsNewKeyPress(Keys.Space, playerIndex, out player))
                {
                    /* @desc   Piesa se pune doar dupa ce a ajuns in pozitia de asteptare.
                       @ins     30.08.2012*/
                    if (tile != null && tile.AnimIsWobble)
                    {
                        tile.ForceRemoveAnims();

                        bool canPlaceTile = false;
                        bool firstTile = false;
                    
                        // On an empty field the tile becomes the first tile. Otherwise it needs a
                        // chosen end, and nothing happens without one.
                        if (openEnds.Count == 0)
                        {
                            PlaceFirstTile(tile);
                            canPlaceTile = true;
                            firstTile = true;
                        }
                        else
                        {
                            if (crtOpenEnd != null)
                            {
                                PlaceTile(tile, crtOpenEnd, null);
                                canPlaceTile = true;
                            }
                        }
                        
                        if (canPlaceTile)
                        {
                            // Previews are cleared once the turn ends.
                            EndTurn(tile, firstTile);
                            SetResetAttachDataOnOpenEnds(null);
                            SoundEngine.PlaySFX(AssetsLibrary.SFX.PlayTile);
                        }
                    }
                }
                else if (input.IsNewButtonPress(Buttons.B, playerIndex, out player) || input.IsNewKeyPress(Keys.S, playerIndex, out player))
                {
                    // B or S puts the tile back into its indented hand position.
                    if (tile != null)
                    {
                        ReadySelectedTile(false);
                        SoundEngine.PlaySFX(AssetsLibrary.SFX.UnliftTile);
                    }
                }
            }
            
        }

        //============================================================ 
        void SetResetController(InputState input, PlayerIndex playerIndex)
        {
            if (!controllerConnected)
            {
                // Connecting a gamepad preselects the first enabled tile, and disconnecting drops
                // the selection and previews. The assignment inside each test keeps
                // controllerConnected current.
                if ((controllerConnected = input.CurrentGamePadStates[(int)playerIndex].IsConnected) == true)
                {
                    if (CrtSelectedTile == null)
                    {
                        SelectAndIndentTile(CrtPlayer.GetNextTile(null, 0, true), null);
                        SetResetAttachDataOnOpenEnds(CrtSelectedTile);
                    }
                }
            }
            else
            {
                if (!(controllerConnected = input.CurrentGamePadStates[(int)playerIndex].IsConnected))
                {
                    if (CrtSelectedTile != null)
                    {
                        DeselectCurrentTile();
                        SetResetAttachDataOnOpenEnds(null);
                    }
                }
            }
        }

        //============================================================ 
        void SelectFirstEnabledTileUsingController()
        {
            // Called at the start of a turn and after a draw.
            if (IsCrtPlayerLocal && UsingController)
            {
                SelectAndIndentTile(CrtPlayer.GetNextTile(null, 0, true), null);
                SetResetAttachDataOnOpenEnds(CrtSelectedTile);
            }
        }

        //============================================================= 
        public void SelectAndIndentTile(DominoTile tile, Player player)
        {
            if (tile != null)
            {
                crtSelectedTile = tile;
                // While arranging, the tile is not moved; only its position is saved for the later
                // indent.
                if (!IsArranging)
                    IndentSelectedTile(true, player);
                else
                    selectedTileSavedPos = tile.Pos;
            }
            else
            {
                DeselectCurrentTile();
            }
        }

        //============================================================= 
        public void DeselectCurrentTile()
        {
            DominoTile tile = CrtSelectedTile;
            
            if (tile != null)
            {
                // A placed tile stays on the field; only hand tiles return to their saved spot.
                if (tile.Usable != DominoTile.State.Used)
                    IndentSelectedTile(false, null);
                selectedTileReady = false;
                crtSelectedTile = null;
            }
        }

        //============================================================ 
        void IndentSelectedTile(bool indent, Player player)
        {
            Vector3 destPos;

            DominoTile tile = CrtSelectedTile;

            if (indent)
            {
                // The tile moves toward the field side of its seat: down by 0.52 for a positive
                // VerticalSign, up otherwise, with Z at 0.
                if (player == null)
                    player = CrtPlayer;
                selectedTileSavedPos = tile.Pos;
                destPos = selectedTileSavedPos;
                destPos.Z = 0f;

                if(player.VerticalSign>0)
                    destPos.Y -= YIndentSelectedTile;
                else
                    destPos.Y += YIndentSelectedTile;
            }
            else
            {
                destPos = selectedTileSavedPos;
            }

            tile.ForceRemoveAnims();
            tile.TranslateAndIndentTo(destPos);
        }

        //============================================================ 
        void ReadySelectedTile(bool ready)
        {
            // Repeated calls with the same value do nothing.
            if(ready == selectedTileReady)
                return;
            selectedTileReady = ready;

            DominoTile tile = CrtSelectedTile;

            if (tile == null)
                return;

            // Readying moves the tile to its default spot within ArrangeTileTime; unreadying
            // returns it and indents it again.
            if (ready)
            {
                Vector2 pos = CrtPlayer.GetDefaultTilePos(tile, true);
                
                tile.TranslateSelect(pos.X, pos.Y, ArrangeTileTime);
            }
            else
            {
                tile.ForceRemoveAnims();
                tile.TranslateAndIndentTo(selectedTileSavedPos);
                IndentSelectedTile(true, null);
            }
        }
        // ---------------------------------------------------------
        bool HandleArrangeTilesInput(InputState input, PlayerIndex playerIndex)
        {

            // Arranging works on the local seat, and not at all once the local player has left.
            Player player = IsMultiplayer ? localPlayer : players[HumanPlayerIndex];
            if (player == null)
                return false;

            // Locked while hand animations run, and in the last 0.1 s of the player's own turn, so
            // the automatic placement finds the hand at rest.
            if (!player.AllTilesAnimOver() ||
                player == CrtPlayer && timeGoToNext <= ArrangeTileTime)
                return IsArranging;

            PlayerIndex pi;
            if (!IsArranging)
            {
                // Y starts arranging. With a controller the selected tile is the one arranged;
                // with the mouse the selection is dropped and the first tile is taken.
                if (input.IsNewButtonPress(Buttons.Y, playerIndex, out pi) || input.IsNewKeyPress(Keys.Y, playerIndex, out pi))
                {
                    if (player == CrtPlayer && CrtSelectedTile != null)
                    {
                        if (input.CurrentGamePadStates[(int)playerIndex].IsConnected || emulateController)
                        {
                            arrangeTile = CrtSelectedTile;
                            arrangeTileSavedPos = selectedTileSavedPos;
                        }
                        else
                        {
                            DeselectCurrentTile();
                            SetResetAttachDataOnOpenEnds(null);
                            arrangeTile = player.GetNextTile(null, 0, false);
                            IndentArrangeTile(true, player);
                        }
                    }
                    else
                    {
                        arrangeTile = player.GetNextTile(null, 0, false);
                        IndentArrangeTile(true, player);
                    }

                    RefreshHandCursor(false);
                }
            }
            else
            {
                // Y again ends arranging.
                if (input.IsNewButtonPress(Buttons.Y, playerIndex, out pi) || input.IsNewKeyPress(Keys.Y, playerIndex, out pi))
                {
                    FinishArrangeTiles(player);
                }
                else
                {
                    /* controller */
                    int horz = 0; // alege piesa
                    // The thumbstick or A/D moves the indent to a neighbouring tile.
                    if (input.IsNewButtonPress(Buttons.LeftThumbstickLeft, playerIndex, out pi) || input.IsNewKeyPress(Keys.A, playerIndex, out pi))
                        horz--;
                    if (input.IsNewButtonPress(Buttons.LeftThumbstickRight, playerIndex, out pi) || input.IsNewKeyPress(Keys.D, playerIndex, out pi))
                        horz++;

                    if (horz != 0)
                    {
                        DominoTile tile = player.GetNextTile(arrangeTile, horz, false);
                        if (tile != null)
                        {
                            IndentArrangeTile(false, player);
                            arrangeTile = tile;
                            IndentArrangeTile(true, player);
                        }
                    }
                    else
                    {
                        int place = 0;  // stanga dreapta
                        // The D-pad or arrows swap the tile with its neighbour. The saved X
                        // positions follow the swap, so unindenting lands on the new slots.
                        if (input.IsNewButtonPress(Buttons.DPadLeft, playerIndex, out pi) || input.IsNewKeyPress(Keys.Left, playerIndex, out pi))
                            place--;
                        if (input.IsNewButtonPress(Buttons.DPadRight, playerIndex, out pi) || input.IsNewKeyPress(Keys.Right, playerIndex, out pi))
                            place++;

                        if (place != 0)
                        {
                            DominoTile tile = player.SwapTilesPositions(arrangeTile, place, ArrangeTileTime);
                            if (tile != null)
                            {
                                arrangeTileSavedPos.X = arrangeTile.PosFinal.X;
                                if (CrtSelectedTile == arrangeTile)
                                    selectedTileSavedPos.X = arrangeTile.PosFinal.X;
                                else if (CrtSelectedTile == tile)
                                    selectedTileSavedPos.X = tile.PosFinal.X;
                            }
                        }
                        else
                        {
                            // Up and Down flip the tile.
                            if (input.IsNewButtonPress(Buttons.DPadUp, playerIndex, out pi) || input.IsNewKeyPress(Keys.Up, playerIndex, out pi))
                            {
                                arrangeTile.Flip(true, ArrangeTileTime);
                            }
                            else if (input.IsNewButtonPress(Buttons.DPadDown, playerIndex, out pi) || input.IsNewKeyPress(Keys.Down, playerIndex, out pi))
                            {
                                arrangeTile.Flip(false, ArrangeTileTime);
                            }
                        }
                    }
                }
            }

            return IsArranging;
        }

        //============================================================== 
        void FinishArrangeTiles(Player thisPlayer)
        {
            if (!IsArranging)
                return;

            // Null means the local seat.
            if (thisPlayer == null)
            {
                thisPlayer = IsMultiplayer ? localPlayer : players[HumanPlayerIndex];
                if (thisPlayer == null)
                    return;
            }

             IndentArrangeTile(false, thisPlayer);
             
             arrangeTile = null;

             // If it is this player's turn, the selected tile is indented again.
             if (thisPlayer == CrtPlayer && CrtSelectedTile != null)
                IndentSelectedTile(true, thisPlayer);
        }

        //============================================================= 
        void IndentArrangeTile(bool indent, Player player)
        {
            // Same offsets as IndentSelectedTile.
            if (indent)
            {
                arrangeTileSavedPos = arrangeTile.Pos;
                Vector3 pos = arrangeTileSavedPos;
                pos.Z = 0f;
                if (player.VerticalSign > 0)
                    pos.Y -= YIndentSelectedTile;
                else
                    pos.Y += YIndentSelectedTile;

                arrangeTile.TranslateAndIndentTo(pos);
            }
            else
            {
                arrangeTile.TranslateAndIndentTo(arrangeTileSavedPos);
            }
        }
        //============================================================== 
        bool DebugInput(InputState input, PlayerIndex playerIndex)
        {
            PlayerIndex pi;
            if (input.IsNewKeyPress(Keys.N, playerIndex, out pi))
            {
                if (players.Count > 2)
                    OnPlayerAbandon(players[2]);
            }
            

            return false;
        }
        #endregion
        #endregion

        #region Network code
        /* -------------------------------------------------------------*/

        //============================================================ 
        void ReceiveNetworkData()
        {
            if(!IsMultiplayer)
                return;

            LocalNetworkGamer localGamer = LocalGamer;
            // Drains every waiting packet each frame.
            while (localGamer.IsDataAvailable)
            {
                NetworkGamer peer;
                localGamer.ReceiveData(packetReader, out peer);

                // Seat index from the sender's Tag, or -1 for gamers without a seat.
                int playerIndex = peer.Tag!=null ? (int)peer.Tag : -1;

                PlayerPackage input = new PlayerPackage(packetReader, playerIndex);

                /* Register the game signals in packages */
                if (input.Flag == PlayerPackage.DescFlag.RandomSeed
                    || input.Flag == PlayerPackage.DescFlag.PlaceFirstTile
                    || input.Flag == PlayerPackage.DescFlag.PlaceTile
                    || input.Flag == PlayerPackage.DescFlag.PlaceNone
                    || input.Flag == PlayerPackage.DescFlag.ChosenTile)
                {
                    // Game moves are queued for the Check methods. Echoes of the local gamer's own
                    // moves are stored already used, since they were applied when made, but they
                    // stay in the history.
                    if (peer.IsLocal)
                        input.Used = true;
                    packages.Add(input);
                }
                else if (input.Flag == PlayerPackage.DescFlag.Abandoned)
                {
                    if (!peer.IsLocal)
                    {
                        // Param2 carries the abandoning gamer's id. The package also joins the
                        // history.
                        byte playerId = (byte)input.Param2;
                        foreach (Player p in players)
                        {
                            NetworkGamer g = p.Gamer;

                            if (g != null && g.Id == playerId)
                            {
                                OnPlayerAbandon(p);
                                break;
                            }
                        }
                    }

                    packages.Add(input);
                }
                else if (input.Flag == PlayerPackage.DescFlag.WantToPlay)
                {
                    // Only the host numbers tickets: the next number is the current count, and all
                    // peers are told.
                    if (localGamer.IsHost)
                    {
                        byte gamerId = peer.Id;
                        
                        /* Hostul tine evidenta playerilor pentru ordine */
                        int num = tickets.Count;
                        tickets.AddLast(new Ticket(gamerId, num));

                        SendPlayOrderNumber(gamerId, num);
                    }
                }
                else if (input.Flag == PlayerPackage.DescFlag.CancelPlay)
                {
                    byte gamerId = peer.Id;
                
                    /* e posibil sa fie trimis de 2 ori*/
                    LinkedListNode<Ticket> it = tickets.First;
                    while (it != null)
                    {
                        if (it.Value.GamerId == gamerId)
                        {
                            LinkedListNode<Ticket> ticketToRemove = it;
                            it = it.Next;
                            tickets.Remove(ticketToRemove);
                        }
                        else
                        {
                            it = it.Next;
                        }
                    }
                }
                else if (input.Flag == PlayerPackage.DescFlag.PlayOrderNumber)
                {
                    // Clients insert the host's numbered ticket in order; the host ignores its own
                    // echo.
                    if (!peer.IsLocal)
                        InsertTicket(input);
                }
                else if (input.Flag == PlayerPackage.DescFlag.BeginNewGame)
                {
                    // Clients take the host's roundIndex for the new game.
                    if (!peer.IsLocal)
                        roundIndexNewGame = input.Param1;
                }
                else if (input.Flag == PlayerPackage.DescFlag.GoodToGo)
                {
                }
                else if (input.Flag == PlayerPackage.DescFlag.QueryCurrentState)
                {
                    if(localGamer.IsHost)
                    {
                        // The host answers a joining gamer with the game state.
                        byte newGamerId = (byte)input.Param1;
                        SendCurrentState(newGamerId);
                    }             
                }
                else if (input.Flag == PlayerPackage.DescFlag.CurrentState)
                {
                    if (peer.IsHost)
                        SimulateEntireRound(input, playerIndex);
                }
                else if (input.Flag == PlayerPackage.DescFlag.Mute)
                {
                    // Mute notices from remote gamers update their entry.
                    if (!peer.IsLocal)
                        ReceiveMute(input);
                }
            }
        }

        //============================================================ 
        bool SendRandomSeed()
        {
            LocalNetworkGamer localGamer = LocalGamer;

            // Clients return false and wait for the host's seed in CheckForSeed.
            if (!localGamer.IsHost)
                return false;

            // The host reseeds itself with the value it sends, so its later random calls match
            // those of the clients.
            int seed = random.Next(100, 987654321);
            random = new Random(seed);

            // Param2 tags the round so StartRound can find this seed.
            PlayerPackage pp = new PlayerPackage(PlayerPackage.DescFlag.RandomSeed, seed, roundIndex);
            pp.WritePackage(packetWriter);

            localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);

            return true;
        }

        //============================================================ 
        void SendTileChosen(int idxBoneyardTile)
        {
            if (!IsMultiplayer)
                return;

            // Param1 is the position in the boneyard before removal.
            PlayerPackage pp = new PlayerPackage(PlayerPackage.DescFlag.ChosenTile, idxBoneyardTile, -1);
            pp.WritePackage(packetWriter);
            LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }
        //============================================================ 
        void SendTilePlacement(DominoTile tilePlaced, bool firstTile)
        {
            if (!IsMultiplayer)
                return;

            PlayerPackage pp;
            if (tilePlaced != null)
            {
                // The tile travels as its index in tiles.
                int tileIdx = -1;
                for (int i = tiles.Length - 1; i >= 0; i--)
                    if (tilePlaced == tiles[i])
                    {
                        tileIdx = i;
                        break;
                    }

                if (!firstTile)
                {
                    // Searched after placement. PlaceTile resets the attached end in place and
                    // appends any new ends after it, so this index names the end the receiver sees
                    // before placing.
                    int openEndIdx = -1;
                    for (int i = 0; i < openEnds.Count; i++)
                        if (openEnds[i].Tile == tilePlaced)
                        {
                            openEndIdx = i;
                            break;
                        }

                    pp = new PlayerPackage(PlayerPackage.DescFlag.PlaceTile, tileIdx, openEndIdx);
                }
                else
                {
                    // Encoding read back by the copy constructor: first tile is (index, -1) and a
                    // pass is (-1, -1).
                    pp = new PlayerPackage(PlayerPackage.DescFlag.PlaceFirstTile, tileIdx, -1);
                }
            }
            else
            {
                pp = new PlayerPackage(PlayerPackage.DescFlag.PlaceNone, -1, -1);
            }

            pp.WritePackage(packetWriter);
            LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }
        //============================================================ 
        void SendAbandoning()
        {
            if (!IsMultiplayer)
                return;

            LocalNetworkGamer lp = LocalGamer;
            // Param1 is the seat, and Param2 the gamer id that receivers match.
            int tag = lp.Tag != null ? (int)lp.Tag : -1;
            int id = lp.Id;                 /* @ins    08.09.2012 */
           
            PlayerPackage pp;
            pp = new PlayerPackage(PlayerPackage.DescFlag.Abandoned, tag, id);
            pp.WritePackage(packetWriter);
            LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        //============================================================= 
        void SendPlayWish(bool wantToPlay)
        {
            if (!IsMultiplayer)
                return;

            LocalNetworkGamer localGamer = LocalGamer;
            
            PlayerPackage.DescFlag flag = wantToPlay ? PlayerPackage.DescFlag.WantToPlay : PlayerPackage.DescFlag.CancelPlay;

            PlayerPackage pp = new PlayerPackage(flag, localGamer.Id, 0);
            pp.WritePackage(packetWriter);
            // Sent only to the host, which keeps the ticket list.
            localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, networkSession.Host);
        }

        //============================================================= 
        void SendPlayOrderNumber(byte gamerId, int number)
        {
            if (!IsMultiplayer)
                return;

            // Broadcast so that every peer can insert the ticket in order.
            PlayerPackage pp = new PlayerPackage(PlayerPackage.DescFlag.PlayOrderNumber, gamerId, number);
            
            pp.WritePackage(packetWriter);
            LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        //============================================================= 
        void SendBeginNewGame()
        {
            if (!IsMultiplayer)
                return;

            // Param1 is the roundIndex the game starts for.
            PlayerPackage pp = new PlayerPackage(PlayerPackage.DescFlag.BeginNewGame, roundIndex, -1);
            pp.WritePackage(packetWriter);
            LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        //============================================================= 
        void SendQueryCurrentState()
        {
            if (!IsMultiplayer)
                return;

            LocalNetworkGamer localGamer = LocalGamer;
            PlayerPackage pp = new PlayerPackage(PlayerPackage.DescFlag.QueryCurrentState, localGamer.Id, 0);

            pp.WritePackage(packetWriter);

            // Sent to the host, which replies with SendCurrentState.
            localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, networkSession.Host);
        }

        //============================================================= 
        void SendCurrentState(byte newGamerId)
        {
            if (!IsMultiplayer)
                return;

            LocalNetworkGamer localGamer = LocalGamer;
            NetworkGamer newGamer = networkSession.FindGamerById(newGamerId);

            /* Starea curenta */
            PlayerPackage pp = new PlayerPackage(PlayerPackage.DescFlag.CurrentState, (int)state, roundIndex);
            pp.WritePackage(packetWriter);
            
            /* Ticketele, pentru a pastra aceeasi ordine a playerilor */
            foreach (Ticket ticket in tickets)
            {
                pp = new PlayerPackage(PlayerPackage.DescFlag.Ticket, ticket.GamerId, ticket.OrderNumber);
                pp.WritePackage(packetWriter);
            }

            /* Primul random seed din pachete */
            bool historyStartSaved = false;
            foreach (PlayerPackage p in packages)
            {
                if (p.Flag == PlayerPackage.DescFlag.RandomSeed)
                {
                    pp = new PlayerPackage(PlayerPackage.DescFlag.HistoryRandomSeed,
                            p.Param1, p.Param2);
                    pp.WritePackage(packetWriter);
                    historyStartSaved = true;
                    break;
                }
            }
            
            if(historyStartSaved)
            {
                /* Istoricul mutarilor de pana acum */
                foreach (PlayerPackage p in packages)
                {
                    if(p.Flag == PlayerPackage.DescFlag.PlaceFirstTile
                        || p.Flag == PlayerPackage.DescFlag.PlaceTile
                        || p.Flag == PlayerPackage.DescFlag.PlaceNone )
                    {
                        pp = new PlayerPackage(PlayerPackage.DescFlag.HistoryPlaceTile,
                                          p.Param1, p.Param2);
                        pp.WritePackage(packetWriter);
                    }
                    else if(p.Flag == PlayerPackage.DescFlag.Abandoned)
                    {
                        pp = new PlayerPackage(PlayerPackage.DescFlag.HistoryAbandoned,
                                          p.Param1, p.Param2);
                        pp.WritePackage(packetWriter);
                    }
                        
                }
            } 

            try
            {
                localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, newGamer);
            }
            catch(ObjectDisposedException)
            {
                /* NetworkGamer */
            }
        }

        //============================================================ 
        bool CheckForSeed()
        {
            // Takes the first seed in the list; StartRound has dropped the packages before the
            // current round's seed.
            for (int i = 0; i < packages.Count; ++i)
            {
                if (packages[i].Flag == PlayerPackage.DescFlag.RandomSeed)
                {
                    packages[i].Used = true;
                    random = new Random(packages[i].Param1);
                    return true;
                }
            }

            return false;
        }



        //============================================================ 
        bool CheckForTileChosen()
        {
            // Looks only at the newest run of unused packages from the current seat, stopping at
            // the first used package or one from another seat.
            for (int i = packages.Count-1; i >=0; --i)
            {
                PlayerPackage ppk = packages[i];
                
                if (ppk.Used || ppk.PlayerIndex != crtPlayerIdx)
                {
                    break;
                }
                
                if (ppk.Flag == PlayerPackage.DescFlag.ChosenTile)
                {
                    // An index outside the boneyard is consumed and ignored.
                    if (ppk.Param1 < 0 || ppk.Param1 >= boneyard.Count)
                    {
                        ppk.Used = true;
                        return false;
                    }

                    /* next tile chosen */
                    dealCrtBoneyardTileIdx = ppk.Param1;
                    EndDealTurn();

                    ppk.Used = true;

                    return true;
                }

            }

            return false;
        }

        //============================================================ 
        void CheckForTilePlaced()
        {
            // Same backward scan as CheckForTileChosen, applying at most one move.
            for (int i = packages.Count - 1; i >= 0; --i)
            {
                PlayerPackage p = packages[i];

                if (p.Used || p.PlayerIndex != crtPlayerIdx)
                {
                    return;
                }

                bool placedTile = false;
                bool firstTile = false;

                DominoTile tile = null;

                if (p.Flag == PlayerPackage.DescFlag.PlaceTile)
                {
                    // Out-of-range indices consume the package without a move.
                    if (p.Param1 < 0 || p.Param1 >= tiles.Length ||
                        p.Param2 < 0 || p.Param2 >= openEnds.Count)
                    {
                        p.Used = true;
                        return;
                    }

                    tile = tiles[p.Param1];
                    OpenEnd openEnd = openEnds[p.Param2];
                    // The attach data is recomputed from the received end and tile.
                    DominoTileBase attachData = openEnd.ComputeAttachData(tile, spinnerTile, offsetLeftRight, false);
                    PlaceTile(tile, openEnd, attachData);

                    placedTile = true;
                }
                else if (p.Flag == PlayerPackage.DescFlag.PlaceFirstTile)
                {
                    if (p.Param1 < 0 || p.Param1 >= tiles.Length)
                    {
                        p.Used = true;
                        return;
                    }

                    tile = tiles[p.Param1];
                    PlaceFirstTile(tile);

                    firstTile = true;

                    placedTile = true;
                }
                else if (p.Flag == PlayerPackage.DescFlag.PlaceNone)
                {
                    // A pass ends the turn with no tile.
                    placedTile = true;
                }

                if (placedTile)
                {
                    p.Used = true;
                    EndTurn(tile, firstTile);
                    return;
                }
            }
        }

        //============================================================ 
        bool CheckForGoodToGo()
        {
            return true;
        }

        //============================================================
        void InsertTicket(PlayerPackage pp)
        {
            byte gamerId = (byte)pp.Param1;
            int num = pp.Param2;
            Ticket newTicket = new Ticket(gamerId, num);

            /* Trebuie ordonate dupa valoare */
            LinkedListNode<Ticket> it = tickets.First;
            // Keeps tickets ascending by number; an equal number goes after the existing ones.
            for (; it != null; it = it.Next)
            {
                if (it.Value.OrderNumber > num)
                {
                    tickets.AddBefore(it, newTicket);
                    break;
                }
            }

            if (it == null)
                tickets.AddLast(newTicket);
        }

        //============================================================ 
        bool IsOverTicketButton(Vector2 mouseScreenSpace)
        {
            Vector3 tbp = TicketButtonPos;
            float dist = Useful.LengthSquare2D(
                        tbp.X - mouseScreenSpace.X,
                        tbp.Y - mouseScreenSpace.Y);
            // Circle hit test with a radius of 40 times the Z scale. At ticketButtonAnim 0 the
            // radius is 20 around (centre, 20).
            float d = tbp.Z * TicketButtonRad;
            return dist < d * d;
        }

        //============================================================ 
        void SimulateEntireRound(PlayerPackage pp, int hostIdx)
        {        
        }
        //============================================================ 
        #endregion

        #region Mute
        /* -------------------------------------------------------------*/

        //============================================================ 
        public bool GetMutedGamer(byte gamerId, out bool mutedByHim, out bool mutedByMe)
        {
            // Gamers without an entry report not muted.
            int idx = FindMutedGamerIdx(gamerId);
            if (idx < 0)
            {
                mutedByHim = mutedByMe = false;
                return false;
            }
            else
            {
                MutedGamer mg = mutedGamers[idx];
                mutedByHim = mg.ByHim;
                mutedByMe = mg.ByMe;

                return true;
            }
        }

        //============================================================ 
        public void MuteGamer(byte gamerId, bool mute)
        {
            int idx = FindMutedGamerIdx(gamerId);
            if (idx < 0)
                return;

            // MutedGamer is a struct, so the entry is copied, changed and written back.
            MutedGamer mg = mutedGamers[idx];
            mg.ByMe = mute;
            mutedGamers[idx] = mg;

            /* protectie pentru cazul cand gamer-ul a parasit sesiunea */
            try
            {
                NetworkGamer g = networkSession.FindGamerById(gamerId);
                
                if (!g.HasLeftSession)
                {
                    LocalNetworkGamer localGamer = LocalGamer;

                    // Voice to that gamer is sent only while neither side has muted.
                    if (mg.ByHim || mg.ByMe)
                        localGamer.EnableSendVoice(g, false);
                    else
                        localGamer.EnableSendVoice(g, true);

                    // Param2 0 means mute and 1 means unmute; ReceiveMute reads it back the same
                    // way.
                    PlayerPackage pp = new PlayerPackage(PlayerPackage.DescFlag.Mute, localGamer.Id,
                         mute ? 0 : 1);
                    pp.WritePackage(packetWriter);
                    localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, g);
                }
            }
            catch { }
        }

        //============================================================ 
        void ReceiveMute(PlayerPackage pp)
        {
            // Param1 is the sender's id, which names their entry here.
            byte gamerId = (byte)pp.Param1;
            bool mute = pp.Param2 == 0;

            int idx = FindMutedGamerIdx(gamerId);
            if (idx < 0)
                return;

            MutedGamer mg = mutedGamers[idx];
            mg.ByHim = mute;
            mutedGamers[idx] = mg;

            try
            {
                NetworkGamer g = networkSession.FindGamerById(gamerId);

                if (!g.HasLeftSession)
                {
                    LocalNetworkGamer localGamer = LocalGamer;

                    if (mg.ByHim || mg.ByMe)
                        localGamer.EnableSendVoice(g, false);
                    else
                        localGamer.EnableSendVoice(g, true);
                }
            }
            catch { }
        }

        //============================================================  
        int FindMutedGamerIdx(byte gamerId)
        {
            // Linear search by gamer id; -1 when absent.
            for (int i = 0; i < mutedGamers.Count; ++i)
            {
                if (mutedGamers[i].Id == gamerId)
                    return i;
            }

            return -1;
        }
        #endregion

        #region AI code
        /* -------------------------------------------------------------*/

        //============================================================= 
        bool AIChooseTile()
        {
            // Waits until at least 0.1 s of the choice time has passed. With timeGoToNext at 8,
            // the test 8 + 0.1 > 8 holds, so the AI chooses once the timer is down to 7.9.
            if (timeGoToNext + ArrangeTileTime > ChooseTileTimeLimit)
                return false;

            // The pick uses the shared random.
            dealCrtBoneyardTileIdx = random.Next(boneyard.Count);
            EndDealTurn();

            return true;
        }

        //============================================================ 
        void AIPlaceTile()
        {
            // Waits at least one second of the turn: the test holds until the timer drops to 19.
            if (timeGoToNext > TimeLimitPerPlayer - 1f)
                return;

            Player thisPlayer = CrtPlayer;
            ArrayR<DominoTile> available;

            if (openEnds.Count == 0)
            {
                DominoTile thisTile = null;

                // On a first turn that starts with the highest tile, that tile is played.
                if (beginWithHighestValue)
                {
                    thisTile = thisPlayer.GetMaxValorTile();
                    beginWithHighestValue = false;
                }

                // Otherwise the AI plays the tile with the largest pip sum that is a multiple of
                // five, for example 5|5 (10) over 2|3 (5). Failing that, it plays the best
                // follow-up tile.
                if (thisTile == null)
                {
                    /* max score tile */
                    available = thisPlayer.GetPossibleMoves(openEnds);
                    int maxScore = 0;
                    foreach (DominoTile t in available)
                    {
                        int tscore = t.SumNumbers;
                        if (tscore > maxScore && tscore % 5 == 0) /* daca e multiplu de 5 */
                        {
                            maxScore = tscore;
                            thisTile = t;
                        }
                    }

                    /* best follow up tile */
                    if (thisTile == null)
                        thisTile = thisPlayer.GetBestFollowUpTile(available);
                }

                PlaceFirstTile(thisTile);
                EndTurn(thisTile, true);
            }
            else
            {
                /* player's decision about its next move */
                available = thisPlayer.GetPossibleMoves(openEnds);
                // No playable tile, so the AI passes.
                if (available.Count == 0)
                {
                    EndTurn(null, false);
                    return;
                }

                DominoTile thisTile = null;
                int maximumScore = -1;
                int bestIdx = -1;

                if (available.Count > 0)
                {
                    // Each tile is scored at each end it fits, and the strict comparison keeps the
                    // first best.
                    bool checkLateralEnds = HasSpinnerLateralSides();

                    foreach (DominoTile tile in available)
                    {
                        int idx;
                        int val = AICalculateBestMove(tile, out idx, checkLateralEnds);

                        if (val > maximumScore)
                        {
                            thisTile = tile;
                            maximumScore = val;
                            bestIdx = idx;
                        }
                    }
                }

                /* no scoring move: choose the tile best suited for the following moves */
                if (maximumScore <= 0)
                {
                    // Without a scoring move, the follow-up tile goes to the last end that accepts
                    // it.
                    thisTile = thisPlayer.GetBestFollowUpTile(available);
                    bestIdx = -1;
                }


                // Previews tell which ends accept the chosen tile; they are cleared after the
                // turn.
                SetResetAttachDataOnOpenEnds(thisTile);
                if (bestIdx < 0)
                {
                    for (int i = openEnds.Count - 1; i >= 0; --i)
                    {
                        OpenEnd openEnd = openEnds[i];

                        if (openEnd.AttachData != null)
                        {
                            PlaceTile(thisTile, openEnd, null);
                            break;
                        }
                    }
                }
                else
                {
                    OpenEnd openEnd = openEnds[bestIdx];
                    PlaceTile(thisTile, openEnd, null);
                }

                EndTurn(thisTile, false);
                SetResetAttachDataOnOpenEnds(null);
            }
        }

        //============================================================ 
        int AICalculateBestMove(DominoTile playableTile, out int openEndIdx, bool spinnerWithLateralSides)
        {
            // Returns -1, with no end index, when the tile fits nowhere.
            int maxScore = -1;
            openEndIdx = -1;

            for (int i = 0; i < openEnds.Count; ++i)
            {
                OpenEnd thisOpenEnd = openEnds[i];
                
                int idx = playableTile.HasNumber(thisOpenEnd.Number);
                // Blocked spinner sides are skipped, as in SetResetAttachDataOnOpenEnds.
                if (idx < 0 || spinnerWithLateralSides &&
                    (thisOpenEnd.Tile == spinnerTile &&
                    (thisOpenEnd.SpinnerSide == 1 || thisOpenEnd.SpinnerSide == 3)))
                    continue;

                /* make an array of pseudo open ends, provide data for score */
                ArrayR<OpenEnd> pseudoOpenEnds = new ArrayR<OpenEnd>(0, 4);

                // Copies of all ends, with the matched one replaced by an end on the candidate
                // tile, describe the board after the move.
                for (int j = 0; j < openEnds.Count; ++j)
                {
                    if (j != i)
                        pseudoOpenEnds.Add(OpenEnd.MakeSurrogat(openEnds[j]));
                    else
                        pseudoOpenEnds.Add(OpenEnd.MakeSurrogat(playableTile, idx, -1));
                }

                // Before any spinner exists, a double would become one, so its sides 1 and 3 are
                // added as PlaceTile does.
                if (spinnerTile == null)
                {
                    /* Add same as the normal method */
                    if (playableTile.IsDouble)
                    {
                        pseudoOpenEnds.Add(OpenEnd.MakeSurrogat(playableTile, idx, 1));
                        pseudoOpenEnds.Add(OpenEnd.MakeSurrogat(playableTile, idx, 3));
                    }
                }

                // The best score and its end index win; ties keep the first end.
                int score = CalculateScore(pseudoOpenEnds);
                if (score > maxScore)
                {
                    maxScore = score;
                    openEndIdx = i;
                }
            }

            return maxScore;
        }
        #endregion

        #region DrawTimeUpdate

        //============================================================ 
        public OutputMessage Update(float dt)
        {
            // The host's decline is checked before anything else.
            if(roundIndexNewGame == RoundIndexNewGameQuit)
                return OutputMessage.ReturnToLobby;

            OutputMessage callerMessage = OutputMessage.None;

            /* ON ALL STATES */
            ReceiveNetworkData();
            
            // Network data is read in every state, before the state step.
            if (state == State.QueryState)
            {
                /* do nothing here */
            }
            else if (state == State.Preparing)
            {
                // Once the host has started the game, play begins when every gamer, or every
                // non-spectator, holds a ticket.
                if (!WaitForNewGame)
                {
                    if (tickets.Count == networkSession.AllGamers.Count)
                    {
                        StartRound(true);
                    }
                    else
                    {
                        /* Wait till all non-spectator players sent their tickets */
                        int numNonSpectators = 0;
                        foreach (NetworkGamer g in networkSession.AllGamers)
                        {
                            if (!IsSpectator(g))
                                ++numNonSpectators;
                        }

                        if (tickets.Count == numNonSpectators)
                        {
                            StartRound(true);
                        }
                    }
                }
            }
            else if (state == State.Syncing)
            {
                // The host sends a seed and starts at once; clients start once that seed has
                // arrived. Offline play starts at once.
                bool canStartRound = false;

                if (IsMultiplayer)
                {
                    if (SendRandomSeed())
                    {
                        canStartRound = true;
                    }
                    else
                    {
                        if (CheckForSeed())
                            canStartRound = true;
                    }
                }
                else
                    canStartRound = true;

                if (canStartRound)
                {
                    // Lays out the boneyard with the seeded random and enters dealing.
                    PrepareBoneyardInitial();
                    state = State.Dealing;
                    dealPhase = DealPhase.DeployingBoneyard;
                }
            }
            else if (state == State.Dealing)
            {
                // The round number shows during RoundStartTime; then the boneyard deploys and
                // shuffling follows.
                if (dealPhase == DealPhase.DeployingBoneyard)
                {
                    if (timeGoToNext > 0)
                    {
                        timeGoToNext -= dt;

                        if (timeGoToNext <= 0)
                        {
                            DeployRetractUpdateBoneyard(0, 1);
                            dealPhase = DealPhase.ShuffleBoneyard;
                        }
                    }
                }
                else if (dealPhase == DealPhase.ShuffleBoneyard)
                {
                    // Once the boneyard is deployed, a non-positive timer starts the shuffle,
                    // which sets its own wait. When that wait runs out, choosing begins. A filled
                    // order list means order was just chosen, so hand tiles are chosen next.
                    if (IsBoneyardDeployed())
                    {
                        if (timeGoToNext <= 0)
                        {
                            PrepareBoneyardShuffle();
                        }
                        else
                        {
                            timeGoToNext -= dt;

                            if (timeGoToNext <= 0)
                            {
                                if (dealPlayersOrder.Count == 0)
                                {
                                    StartDealTurn(true);
                                }
                                else
                                {
                                    dealPhase = DealPhase.ChoosePlayTiles;
                                    StartDealTurn(false);
                                }
                            }
                        }
                    }
                }
                else if (dealPhase == DealPhase.AnimationChooseOrder)
                {
                    /* Piesele de ordine ale playerilor sunt asezate pe teren, apoi indepartate. */
                    if (IsBoneyardRetracted())
                    {
                        // The order tiles are shown after the boneyard has retracted. On the first
                        // frame in which time passes, each active player's tile is laid on the
                        // field in front of their seat at (2.6 * SideSign, 3.9 * VerticalSign).
                        // The equality holds because the timer was just set to this constant, and
                        // the dt check keeps a zero-length frame from using it up.
                        float previousTimeGoToNext = timeGoToNext;
                        timeGoToNext -= dt;

                        if (dt>0)
                        {
                            if (previousTimeGoToNext == DisplayOrderTilesTime)
                            {
                                float d = 0;
                                
                                foreach(Player player in players)
                                {
                                    if (player.Abandoned)
                                        continue;
                                    DominoTile tile = player.GetTile(0);
                                    float pX = player.SideSign * FieldTilesOffsetY;
                                    float pY = player.VerticalSign * 3.9f;
                                    
                                    ReplaceTileSystemOfReference(tile, true);
                                    
                                    float d2;
                                    tile.TranslateRotatePlace(new Vector3(pX, pY, 0), null,
                                            0, TileSpeed, tile.PosFinal, MinPlaceTileTime, out d2);

                                    tile.SetUsable(DominoTile.State.Used,
                                                        player.SideSign);

                                    if (d < d2)
                                        d = d2;
                                }

                                SoundEngine.PlaySFX(AssetsLibrary.SFX.PlayTile);
                                SoundEngine.PlaySFX(AssetsLibrary.SFX.PlaceTile, d);
                            }
                            else if (previousTimeGoToNext >= RemoveOrderTilesTime)
                            {
                                // When the timer crosses 1 s, the tiles slide down by
                                // BoneyardOffsetY and turn to 180 degrees over that last second.
                                if (timeGoToNext < RemoveOrderTilesTime)
                                {
                                    foreach (Player player in players)
                                    {
                                        if (player.Abandoned)
                                            continue;
                                        DominoTile tile = player.GetTile(0);

                                        tile.TranslateWith(0, -BoneyardOffsetY, RemoveOrderTilesTime);
                                        tile.ModifyAnimationTo(DominoTile.AnimParam.DestAngle, 180);
                                    }
                                }
                            }
                        }
                                

                        /* Se termina tranzitia */
                        if (timeGoToNext <= 0)
                        {
                            // Hands are emptied and the boneyard is laid out again with random,
                            // then deployed. The timer value -1 makes ShuffleBoneyard shuffle as
                            // soon as the boneyard is deployed.
                            foreach (Player player in players)
                            {
                                player.RemAllTiles();
                            }

                            /* Bring all tiles back to the boneyard. */
                            PrepareBoneyardInitial();
                            DeployRetractUpdateBoneyard(0, 1);
                            
                            timeGoToNext = -1;
                            dealPhase = DealPhase.ShuffleBoneyard;
                        }
                    }
                }
                else if (dealPhase == DealPhase.RetractingBoneyard)
                {
                    // Play starts once the boneyard is back in place.
                    if (IsBoneyardRetracted())
                    {
                        state = State.Playing;
                        dealPhase = DealPhase.None;
                        StartTurn(true);
                    }
                }
                else if (IsBoneyardDeployed())
                {
                    // The remaining phases run only with the boneyard fully deployed. Auto-dealing
                    // gives one tile every DealNextTileTime. When all hands are full and their
                    // animations done, the boneyard retracts; otherwise the check runs again in
                    // 0.01 s.
                    if (dealPhase == DealPhase.AutoDealPlayTiles)
                    {
                        if (crtTransitionTime > 0)
                        {
                            crtTransitionTime -= dt;
                            if (crtTransitionTime <= 0)
                            {
                                bool tilesAnimOver;
                                if (AllPlayersGotTiles(out tilesAnimOver))
                                {
                                    if (tilesAnimOver)
                                    {
                                        DeployRetractUpdateBoneyard(0, -1);
                                        dealPhase = DealPhase.RetractingBoneyard;
                                    }
                                    else
                                        crtTransitionTime = 0.01f;
                                }
                                else
                                    AutoDeal();
                            }
                        }
                    }
                    else
                    {
                        // A local chooser who runs out of time takes the highlighted or the middle
                        // tile.
                        if (timeGoToNext > 0)
                        {
                            timeGoToNext -= dt;
                            if (timeGoToNext <= 0)
                            {
                                if (IsCrtPlayerLocal)
                                    EndDealTurn();
                            }
                        }

                        /* Se asteapta pana se termina animatiile pieselor jucatorului */
                        if (crtTransitionTime > 0)
                        {
                            // For order tiles, crtTransitionTime is only a flag. The step waits
                            // for the tile to reach the hand, then either the next player chooses
                            // or the order display begins.
                            if (dealPhase == DealPhase.ChooseOrder)
                            {
                                if (CrtPlayer.AllTilesAnimOver(true))
                                {
                                    crtTransitionTime = 0;
                                    if (AllPlayersInOrder())
                                    {
                                        timeGoToNext = DisplayOrderTilesTime;
                                        DeployRetractUpdateBoneyard(0, -1);
                                        dealPhase = DealPhase.AnimationChooseOrder;
                                    }
                                    else
                                        StartDealTurn(false);
                                }
                            }
                            else if (dealPhase == DealPhase.ChoosePlayTiles)
                            {
                                // For hand tiles it is a countdown. When it ends, auto-dealing
                                // starts if the first chooser is full; otherwise the next choice
                                // begins.
                                crtTransitionTime -= dt;
                                if (crtTransitionTime <= 0)
                                {
                                    if (AllTilesChosenByFirstPlayer())
                                    {
                                        dealPhase = DealPhase.AutoDealPlayTiles;
                                        dealCrtBoneyardTileIdx = -1;
                                        AutoDeal();
                                    }
                                    else
                                        ResetCrtBoneyardTileIdx();
                                }
                            }
                        }
                        /* Daca jucatorul nu e local, selectia vine din retea sau de la AI */
                        else if (!IsCrtPlayerLocal)
                        {
                            // Remote human choices come from the network, and AI choices from
                            // AIChooseTile.
                            if (IsMultiplayer && CrtPlayer.Gamer != null)
                                CheckForTileChosen();
                            else
                                AIChooseTile();
                        }
                    }
                }
            }
            else if (state == State.Playing)
            {
                bool thisPlayerLocal = IsCrtPlayerLocal;

                if (dealPhase == DealPhase.None)
                {
                    // When the turn timer runs out for a local player, arranging ends and some
                    // enabled tile is placed at the last end that accepts it; with no enabled tile
                    // the player passes. For other seats only the sound plays.
                    if (timeGoToNext > 0)
                    {
                        timeGoToNext -= dt;
                        if (timeGoToNext <= 0)
                        {
                            SoundEngine.PlaySFX(AssetsLibrary.SFX.SkipPlayer);

                            /* Timpul a expirat: se pune automat o piesa */
                            if (thisPlayerLocal)
                            {
                                FinishArrangeTiles(CrtPlayer);

                                DominoTile tile = CrtPlayer.GetSomeEnabledTile(CrtSelectedTile);
                                bool first = openEnds.Count == 0;

                                if (tile != null)
                                {
                                    tile.ForceRemoveAnims();

                                    if (first)
                                    {
                                        PlaceFirstTile(tile);
                                    }
                                    else
                                    {
                                        SetResetAttachDataOnOpenEnds(tile);
                                        
                                        for (int i = openEnds.Count - 1; i >= 0; --i)
                                        {
                                            OpenEnd openEnd = openEnds[i];
                                            
                                            if (openEnd.AttachData != null)
                                            {
                                                PlaceTile(tile, openEnd, null);
                                                break;
                                            }
                                        }
                                    }
                                }

                                EndTurn(tile, first);
                            }
                        }
                    }

                    if (crtTransitionTime > 0)
                    {
                        /* retrage playerii abandonati */

                        if (crtTransitionTime >= WaitRetractAbandonedPlayers)
                        {
                            bool retractProgress = false;
                            if (crtTransitionTime == WaitRetractAbandonedPlayers)
                            {
                                foreach(Player player in players)
                                {
                                    if (player.Abandoned && !player.CheckAbandonComplete())
                                    {
                                        retractProgress = true;
                                    }
                                }

                                // After the withdrawal, if at most two players remain and they
                                // share a VerticalSign, the first of them is rearranged and its
                                // end is awaited.
                                if (!retractProgress) 
                                {
                                    /* Check to see if we have two players left on the same side after
                                    * abandoned players were retracted */
                                    int cnt = 0;
                                    Player remainedPlayer = null;
                                    foreach(Player player in players)
                                    {
                                        if (!player.Abandoned)
                                        {
                                            cnt++;
                                            if(cnt>2)
                                            {
                                                remainedPlayer = null;
                                                break;
                                            }

                                            if (remainedPlayer == null) 
                                                remainedPlayer = player;
                                            else
                                            {
                                                if (player.VerticalSign != remainedPlayer.VerticalSign)
                                                {
                                                    remainedPlayer = null;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    if (remainedPlayer != null)
                                    {
                                        remainedPlayer.SetRearrange();
                                        crtTransitionTime = WaitRearrangePlayer;
                                        retractProgress = true;
                                    }
                                }
                            }
                            else
                            {
                                foreach(Player player in players)
                                {
                                    if (player.IsRearranging)
                                    {
                                        if (player.UpdateRearrange(dt))
                                            retractProgress = true;
                                        break;
                                    }
                                }
                            }

                            // Once nothing is in progress, the next turn starts.
                            if (!retractProgress)
                            {
                                crtTransitionTime = -1;
                                StartTurn(false);
                            }
                        }
                        else 
                        {
                            // Ordinary transition. Update waits until the score effect has been
                            // credited, then checks for the round end. If abandoned players are
                            // still withdrawing it switches to the marker wait; otherwise the next
                            // turn starts.
                            crtTransitionTime -= dt;
                            if (crtTransitionTime <= 0)
                            {
                                if (scoreEffect != null && !scoreEffect.ScoreRetrieved)
                                {
                                    crtTransitionTime = 0.1f;
                                }
                                else if (!CheckForEndRound())
                                {
                                    bool retractPending = false;
                                    foreach(Player player in players)
                                    {
                                        if (player.Abandoned && !player.CheckAbandonComplete())
                                            retractPending = true;
                                    }

                                    if (!retractPending)
                                        StartTurn(false);
                                    else
                                        crtTransitionTime = WaitRetractAbandonedPlayers;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a transition, a remote human's move comes from the network and
                        // an AI's from AIPlaceTile.
                        if (!thisPlayerLocal)
                        {
                            if (IsMultiplayer && CrtPlayer.Gamer != null)
                                CheckForTilePlaced();
                            else
                                AIPlaceTile();
                        }
                    }
                }
                else
                {
                    // Drawing during a turn: once the boneyard is deployed, the current player
                    // chooses a tile.
                    if (dealPhase == DealPhase.DeployingBoneyard)
                    {
                        if (IsBoneyardDeployed())
                        {
                            ResetCrtBoneyardTileIdx();
                            dealPhase = DealPhase.ChoosePlayTiles;
                        }
                    }
                    else if (dealPhase == DealPhase.ChoosePlayTiles)
                    {
                        if (timeGoToNext > 0)
                        {
                            timeGoToNext -= dt;
                            if (timeGoToNext <= 0)
                            {
                                if (IsCrtPlayerLocal)
                                    EndDealTurn();
                            }
                        }

                        /* Daca jucatorul nu e local, selectia vine din retea sau de la AI */
                        if (!thisPlayerLocal)
                        {
                            if (IsMultiplayer && CrtPlayer.Gamer != null)
                                CheckForTileChosen();
                            else 
                            {
                                // The AI does not draw again until the draw check has run.
                                if(dealCrtBoneyardTileIdx != DealCheckHasMove)
                                    AIChooseTile();
                            }
                        }

                        /* Dupa ce piesa luata a ajuns in mana, se verifica daca playerul are miscari */
                        Player pyr;
                        if (dealCrtBoneyardTileIdx == DealCheckHasMove
                            && (pyr = CrtPlayer).AllTilesAnimOver())
                        {
                            bool hasPossibleMoves;
                            // An abandoned player counts as having a move. Without a move and with
                            // tiles left, the player draws again.
                            if (pyr.Abandoned)
                                hasPossibleMoves = true;
                            else if (thisPlayerLocal)
                                hasPossibleMoves = pyr.EnableTiles(openEnds);
                            else
                                hasPossibleMoves = pyr.HasPossibleMoves(openEnds);

                            // Without a move, another draw follows while tiles remain; otherwise
                            // the player is passed. With a move the turn timer restarts. Either
                            // way, ending the draw retracts the boneyard.
                            if (!hasPossibleMoves)
                            {
                                if (boneyard.Count > 0)
                                {
                                    ResetCrtBoneyardTileIdx();
                                }
                                else
                                {
                                    timeGoToNext = SkipPlayerTime;
                                    noMovesIteration++;
                                    DeployRetractUpdateBoneyard(0, -1);
                                    dealPhase = DealPhase.RetractingBoneyard;
                                }
                            }
                            else
                            {
                                timeGoToNext = TimeLimitPerPlayer;
                                noMovesIteration = 0;
                                DeployRetractUpdateBoneyard(0, -1);
                                SelectFirstEnabledTileUsingController();
                                dealPhase = DealPhase.RetractingBoneyard;
                            }
                        }
                    }
                    else if (dealPhase == DealPhase.RetractingBoneyard)
                    {
                        // Back to a normal turn once the boneyard has retracted.
                        if (IsBoneyardRetracted())
                            dealPhase = DealPhase.None;
                    }
                }
            }
            else if (state == State.RoundOver)
            {
                if (timeGoToNext > 0)
                {
                    timeGoToNext -= dt;
                    if (timeGoToNext <= 0)
                    {
                        if (winningAnim == null)
                        {
                            // roundIndex advances before StartRound so the next host seed is
                            // matched to the new round.
                            ++roundIndex;
                            StartRound(false);
                        }
                    }
                }
                else
                {
                    if (winningAnim != null)
                    {
                        if (!winningAnim.Update(dt))
                        {
                            // A winner at or above MinScoreToWinGame ends the game. Otherwise the
                            // winner starts the next round after RoundEndingTime.
                            if (winningAnim.Winner != null &&
                                winningAnim.Winner.Score >= MinScoreToWinGame)
                            {
                                previousGameWinner = winningAnim.Winner;
                                timeGoToNext = GameEndingTime;
                                crtOutputMsg = OutputMessage.WonGame;
                                state = State.GameOver;
                            }
                            else
                            {
                                previousRoundWinner = winningAnim.Winner;
                                timeGoToNext = RoundEndingTime;

                                winningAnim.Dispose();
                                winningAnim = null;
                            }
                        }
                    }
                }
            }
            else if (state == State.GameOver)
            {
                if (timeGoToNext > 0)
                {
                    timeGoToNext -= dt;
                    if (timeGoToNext <= 0)
                    {
                        if(IsMultiplayer)
                        {
                            // In a tournament, the winner is the recorded game winner or else the
                            // first active player. The result goes to the tournament with the
                            // local gamer's tag, and play returns to the lobby.
                            if (TournamentComponent.IsTournamentOn)
                            {
                                if (previousGameWinner == null)
                                {
                                    foreach(Player player in players)
                                    {
                                        if (!player.Abandoned)
                                        {
                                            previousGameWinner = player;
                                            break;
                                        }
                                    }
                                }

                                if (previousGameWinner != null)
                                {
                                    String p1 = previousGameWinner.Gamertag;
                                    String p2 = localPlayer != null ? localPlayer.Gamertag : null;

                                    TournamentComponent.SetTournamentGameResult(p1, p2);
                                }

                                callerMessage = OutputMessage.ReturnToLobby;
                            }
                            else if (networkSession.AllGamers.Count < 2)
                            {
                                // Too few gamers are left to continue.
                                callerMessage = OutputMessage.ReturnToLobby;
                            }
                            else
                            {
                                // The winner keeps the seat, and any other local player loses it.
                                // Preparing then waits for the host to start the game for the new
                                // roundIndex.
                                if (localPlayer != null && localPlayer != previousGameWinner)
                                    localPlayer = null;

                                ++roundIndex;
                                state = State.Preparing;
                            }
                        }
                        else
                        {
                            // Offline, a new game starts straight away.
                            ++roundIndex;
                            StartRound(true);
                        }
                    }
                }
            }

            /* Motion of playing field */
            UpdateFieldMove(dt);
            // Field and boneyard motion advance after the state step, in every state.
            DeployRetractUpdateBoneyard(dt, 0);
            if (scoreEffect != null)
            {
                bool effectInProcess = scoreEffect.Update(dt);

                // A non-negative final score arrives when the effect reaches its end. It goes to
                // the current player, who has not changed yet because turn changes wait for
                // ScoreRetrieved.
                int finalScore = scoreEffect.GetFinalScore();
                if (finalScore >= 0)
                {
                    /* the score effect reached its end: add the score if possible */
                    Player p = CrtPlayer;
                    if (p != null)
                    {
                       if(p.CanAddScore(finalScore))
                            p.AddScore(finalScore);
                       else
                           scoreEffect.SetText(Resources.CantAddScore, 0.4f);
                    }
                }

                if (!effectInProcess)
                    scoreEffect = null;
            }

            /* Tiles and boneyard */
            DominoTile.UpdateLightDirUsableTiles(dt);
            // Every tile's animation advances each frame, wherever it is.
            foreach (DominoTile tile in tiles)
            {
                tile.Update(dt);
            }

            // A queued message waits for a frame with no other message.
            if (crtOutputMsg != OutputMessage.None && callerMessage == OutputMessage.None)
            {
                callerMessage = crtOutputMsg;
                crtOutputMsg = OutputMessage.None;
            }

            return callerMessage;
        }


        //============================================================ 
        public void Draw(IGraphicsAccess ga)
        {
            // The interface is drawn below the tiles while the boneyard is still and above them
            // while it moves.
            bool waitingForBoneyard = IsBoneyardMoving();
            
            if (!waitingForBoneyard)
            {
                /* Draw interface */
                Useful.BeginSpriteDraw(ga);
                DrawPlayersInterface(ga);
                Useful.EndSpriteDraw(ga);
            }

            SetRenderStates(ga);

            ga.WorldMatrix = matrixField;
            /* Shadows are drawn without writing the z-buffer */
            ga.GraphicsDevice.DepthStencilState = DepthStencilState.None;

            // Shadows are drawn only for boneyard and played tiles, in the field frame.
            foreach (DominoTile tile in tiles)
            {
                if (boneyard.FindByValue(tile) >= 0 || tile.Usable == DominoTile.State.Used)
                    tile.SendToDrawShadow(dynRenderer, tile == CrtSelectedTile);
            }
            
            dynRenderer.Draw(ga, AssetsLibrary.Textures.VisualEffects);

            /* Draw tiles */
            ga.GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            // Each tile is drawn in the frame that matches where it is.
            foreach(DominoTile tile in tiles)
            {
                ga.WorldMatrix = boneyard.FindByValue(tile) >= 0 ||
                             tile.Usable == DominoTile.State.Used
                             ? matrixField : matrixPlayers;
                tile.Draw(ga);
            }
            // Highlights only during dealing and play.
            if (state == State.Playing || state == State.Dealing)
                DrawHighlights(ga);


            if (waitingForBoneyard)
            {
                /* Draw interface */
                Useful.BeginSpriteDraw(ga);
                DrawPlayersInterface(ga);
                Useful.EndSpriteDraw(ga);
            }

            /* Additive superposed effect (score, fireworks, etc) */
            if (scoreEffect != null || winningAnim != null)
            {
                Useful.BeginSpriteDraw(ga, BlendState.Additive);
                
                if (scoreEffect != null)
                    scoreEffect.DrawFX(ga);

                if (winningAnim != null)
                    winningAnim.DrawFx(ga);

                Useful.EndSpriteDraw(ga);
            }

            /* Draw texts */
            Useful.BeginSpriteDraw(ga);
            
            if (scoreEffect != null)
                scoreEffect.DrawText(ga);

            // Waiting text is placed just below the ticket button.
            if (state == State.Preparing)
            {
                /* Waiting messages */
                String s = null;

                if(IsMultiplayer)  
                {
                    if (WaitForNewGame)
                    {
                        if (networkSession.IsHost)
                            s = Resources.HostStartNewGame;
                        else
                            s = Resources.WaitingForHostNewGame;
                    }
                    else
                    {
                        s = Resources.WaitingForTheOthers;
                    }

                    SpriteFont msgf = ga.MainFont;
                    Vector2 size = msgf.MeasureString(s);
                    ga.SpriteBatch.DrawString(msgf, s, new Vector2(TicketButtonPos.X, TicketButtonPos.Y + TicketButtonRad),
                        Color.White, 0, new Vector2(size.X / 2, 0), 0.7f, SpriteEffects.None, 0);
                }
            }
            else if (state == State.Dealing)
            {
                // Round number during the deploy countdown.
                if (dealPhase == DealPhase.DeployingBoneyard)
                {
                    if (timeGoToNext > 0)
                    {
                        Useful.DrawStringCentered(ga, string.Format(Resources.RoundNumber, roundNumber),
                        ga.GameFont, Resolution.VirtWidthOver2, Resolution.VirtHeightOver2 - 200, 1, 
                            TextMessageColor);
                    }
                }

                DrawRemainingTime(ga);
            }
            else if (state == State.Playing)
            {
                DrawRemainingTime(ga);
            }
            else if (state == State.RoundOver)
            {
                if (winningAnim != null)
                {
                    winningAnim.DrawTextAndSprites(ga);
                }
                else
                {
                    Useful.DrawStringCentered(ga, Resources.RoundOver,
                        ga.GameFont, Resolution.VirtWidthOver2, Resolution.VirtHeightOver2 - 200, 1,
                            TextMessageColor);
                }
            }
            else if (state == State.GameOver)
            {
                if (winningAnim != null)
                {
                    winningAnim.DrawGameOver(ga);
                }
                else
                {
                    Useful.DrawStringCentered(ga, Resources.GameOver, ga.GameFont, Resolution.VirtWidthOver2, Resolution.VirtHeightOver2 - 200, 1,
                            TextMessageColor);
                }
            }
            
            Useful.EndSpriteDraw(ga);
        }


        //============================================================ 
        void DrawPlayersInterface(IGraphicsAccess ga)
        {
            for (int i = 0; i < players.Count; ++i)
            {
                // Each seat draws its interface knowing whether it is current or local, and
                // whether arranging is active.
                players[i].DrawSprites(ga, i == crtPlayerIdx,
                        IsLocal(players[i]), IsMultiplayer, IsArranging);
            }
        }

        //============================================================ 
        void DrawRemainingTime(IGraphicsAccess ga)
        {
            // Format F0 rounds the timer to whole seconds, so 7.6 shows as 8.
            if (CrtPlayer != null)
            {
                /* show the time remaining */
                Useful.DrawStringCentered(ga, timeGoToNext.ToString("F0"), ga.MainFont,
                    Resolution.VirtWidthOver2, 10, 0.8f, TextTimerColor);
            }
        }

        //============================================================ 
        void DrawHighlights(IGraphicsAccess ga)
        {
            bool wasEntered = false;

            if (openEnds.Count > 0)
            {
                /* Draw all attach positions */
                int i;
                for (i = 0; i < openEnds.Count; ++i)
                {
                    OpenEnd openEnd = openEnds[i];

                    if (openEnd.AttachData != null)
                    {
                        // Previews are translucent until a tile is readied. After that all are
                        // solid except ends other than the selected one.
                        bool useAlphaBlending = !selectedTileReady || crtOpenEnd != null && crtOpenEnd != openEnd;
                        DominoHighlight.SendToDraw(openEnd.AttachData, DominoHighlight.FuturePosition, useAlphaBlending, dynRenderer);
                    }
                }

                /* Draw the tiles at the open ends; the spinner is drawn only once */
                bool alreadyBeDraw = false;
                // The tile at each end shows its open number. The spinner is shown once, for an
                // end with a non-negative ScoreDouble, and only while it is settled or jumping.
                for (i = 0; i < openEnds.Count; ++i)
                {
                    OpenEnd openEnd = openEnds[i];
                    DominoTile tile = openEnd.Tile;

                    if (tile == spinnerTile)
                    {
                        if (alreadyBeDraw || openEnd.ScoreDouble < 0)
                            continue;
                        alreadyBeDraw = true;
                    }

                    if (tile != null && (tile.AnimOver || tile.AnimIsJump))
                        DominoHighlight.SendToDraw(tile, openEnd.Number, false, dynRenderer);
                }

                wasEntered = true;
            }

            /* Draw selected boneyard tile */
            if (IsCrtPlayerLocal && dealCrtBoneyardTileIdx >= 0)
            {
                // Brackets go around the local chooser's highlighted boneyard tile.
                DominoHighlight.SendToDraw(boneyard[dealCrtBoneyardTileIdx], DominoHighlight.SelectionBrackets, false, dynRenderer);
                wasEntered = true;
            }

            /* Draw spinner */
            if (spinnerTile != null && (spinnerTile.AnimOver || spinnerTile.AnimIsJump))
            {
                DominoHighlight.SendToDraw(spinnerTile, DominoHighlight.SpinnerPin, false, dynRenderer);
                wasEntered = true;
            }


            // All queued highlights are flushed in one call, in the field frame.
            if (wasEntered)
            {
                ga.WorldMatrix = matrixField;
                dynRenderer.Draw(ga, AssetsLibrary.Textures.TileHighlight);
            }
        }

        //============================================================ 
        void SetRenderStates(IGraphicsAccess ga)
        {
            // Sets opaque blending, depth testing, wrapped linear sampling and no bound texture
            // before tiles are drawn.
            ga.GraphicsDevice.BlendState = BlendState.Opaque;
            ga.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            ga.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
            ga.GraphicsDevice.Textures[0] = null;
        }
        #endregion
    }
}
