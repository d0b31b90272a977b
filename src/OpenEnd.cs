using System.Collections.Generic;

namespace Domino
{
    /// <summary>
    /// A free end of the line of play: the tile lying there, the number the next tile must match,
    /// and, for the spinner, which of its sides it is. Ends are compared by reference, and a
    /// placement changes an end in place (Reset), so its index in the open-end list is kept.
    /// </summary>
    internal sealed class OpenEnd
    {
        DominoTile tile;
        int number;
        int spinnerSide;
        DominoTileBase.Branch branch;
        DominoTileBase.AttachLocation attachLoc;
        DominoTileBase attachData;
        /// <summary>
        /// Tiles from the root of the branch (the spinner, or before a spinner exists the tile at
        /// the other end of the chain) to this end's tile, which is last.
        /// </summary>
        LinkedList<DominoTile> branchTiles;

        /// <summary>
        /// spinnerSide is -1 for an ordinary end, or 0..3 for a side of the spinner (0 and 2 the
        /// main sides, 1 and 3 the lateral ones). A spinner side also gives the branch: on the
        /// field, sides 0..3 of a double lying at angle 0 face Left, Down, Right, Up, the order of
        /// the Branch enum. PlayField sets other branches with SetBranch.
        /// </summary>
        public OpenEnd(DominoTile tile, int number, int spinnerSide)
        {
            this.tile = tile;
            this.number = number;
            this.spinnerSide = spinnerSide;
            if (spinnerSide >= 0)
                branch = (DominoTileBase.Branch)spinnerSide;
            branchTiles = new LinkedList<DominoTile>();
            branchTiles.AddLast(tile);
            attachLoc = tile.ComputeAttachLocation(number, spinnerSide);
        }

        OpenEnd()
        {
        }

        /// <summary>
        /// A copy for scoring only (tile, number, side): no branch list and no attach location.
        /// </summary>
        public static OpenEnd MakeSurrogat(OpenEnd source)
        {
            return MakeSurrogat(source.tile, source.number, source.spinnerSide);
        }

        /// <summary>
        /// A scoring-only end for a tile that may still be in a hand, so no attach location is
        /// computed.
        /// </summary>
        public static OpenEnd MakeSurrogat(DominoTile tile, int number, int spinnerSide)
        {
            OpenEnd end = new OpenEnd();
            end.tile = tile;
            end.number = number;
            end.spinnerSide = spinnerSide;
            return end;
        }

        public DominoTile Tile
        {
            get { return tile; }
        }

        public int Number
        {
            get { return number; }
        }

        public int SpinnerSide
        {
            get { return spinnerSide; }
        }

        /// <summary>
        /// What a double at this end adds to the board count: both halves, or -1 (not counted) for
        /// the lateral sides 1 and 3 of the spinner.
        /// </summary>
        public int ScoreDouble
        {
            get { return spinnerSide == 1 || spinnerSide == 3 ? -1 : 2 * number; }
        }

        /// <summary>
        /// The preview ("ghost") of the tile being considered at this end, or null.
        /// </summary>
        public DominoTileBase AttachData
        {
            get { return attachData; }
            set { attachData = value; }
        }

        public DominoTileBase.AttachLocation AttachLoc
        {
            get { return attachLoc; }
        }

        public void SetBranch(DominoTileBase.Branch branch)
        {
            this.branch = branch;
        }

        /// <summary>
        /// A tile was laid on this end: it becomes the end's tile, is appended to the branch, and
        /// its ghost is dropped. The branch direction is kept.
        /// </summary>
        public void Reset(DominoTile tile, int number, int spinnerSide)
        {
            this.tile = tile;
            this.number = number;
            this.spinnerSide = spinnerSide;
            branchTiles.AddLast(tile);
            attachData = null;
            ResetAttachLocation();
        }

        /// <summary>
        /// Recomputes the attach location from where the tile ends up (it may still be moving).
        /// </summary>
        public void ResetAttachLocation()
        {
            attachLoc = tile.ComputeAttachLocation(number, spinnerSide);
        }

        public void RemoveExceptLast()
        {
            while (branchTiles.Count > 1)
                branchTiles.RemoveFirst();
        }

        /// <summary>
        /// Puts a tile at the root of the branch: the new spinner, or before a spinner exists the
        /// tile just laid at the other end of the chain.
        /// </summary>
        public void PrependSpinner(DominoTile tile)
        {
            branchTiles.AddFirst(tile);
        }

        /// <summary>
        /// The branch itself (not a copy), root first and this end's tile last.
        /// </summary>
        public LinkedList<DominoTile> GetEntireBranch()
        {
            return branchTiles;
        }

        /// <summary>
        /// Where and at what angle overTile would lie if laid on this end. With store set, the
        /// result also becomes AttachData.
        /// </summary>
        public DominoTileBase ComputeAttachData(DominoTile overTile, DominoTile spinnerTile,
                                                float offsetLeftRight, bool store)
        {
            DominoTileBase data = overTile.ComputeAttachData(attachLoc, number, branch, spinnerTile,
                                                             offsetLeftRight);
            if (store)
                attachData = data;
            return data;
        }
    }
}
