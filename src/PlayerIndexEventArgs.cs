using System;
using Microsoft.Xna.Framework;

namespace Domino
{
    /// <summary>
    /// Event arguments that tell which player raised the event.
    /// </summary>
    public class PlayerIndexEventArgs : EventArgs
    {
        public PlayerIndexEventArgs(PlayerIndex playerIndex)
        {
            PlayerIndex = playerIndex;
        }

        public PlayerIndex PlayerIndex { get; private set; }
    }
}
