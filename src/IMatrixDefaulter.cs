using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino {   
    /// <summary>
    /// The default is written into the caller's matrix through ref.
    /// </summary>
    interface IMatrixDefaulter {
    	///<returns>true if world matrix needs resetting after display method, false otherwise</returns>
    	bool GetDefaultMatrix(ref Matrix matrix);
    }
	
}
