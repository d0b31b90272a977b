/*
 * Adds showing a message with optional parameters to a drawable, updatable component.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Domino {   
    interface IMessageDisplay : IDrawable, IUpdateable {
        void ShowMessage(string message, params object[] parameters);   
    }

}
