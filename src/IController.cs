using Microsoft.Xna.Framework;

namespace Domino {   
    /// <summary>
    /// A controller decides what a game does with user input and handles any game logic.
    /// </summary>
    interface IController {
    	/// <summary>
    	/// Update carries game logic and input; Draw only renders through the graphics access.
    	/// </summary>
    	void Update(float dt);	
    	void Draw(IGraphicsAccess ga);
    }
	
}
