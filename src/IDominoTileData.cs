using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Domino {   
    /// <summary>
    /// Tile data is read-only here; position, rotation and face values have no setters.
    /// </summary>
    interface IDominoTileData {
    	Vector3 Pos { get; }
    	float Angle { get; }

    	bool IsDouble { get; }
        /// <summary>
        /// Gets number for top or left side of tile image
        /// </summary>
    	int SmallNumber { get; }
        /// <summary>
        /// Gets number for bottom or right side of tile image
        /// </summary>
    	int BigNumber { get; }

        bool CompareNumbers(IDominoTileData other);
    }

}
