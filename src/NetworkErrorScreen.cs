using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Domino
{
    /// <summary>
    /// When any of the screens running across the network catch an exception,
    /// it's no good to just tear down their network session, because that will
    /// only leave the other machines hanging around wondering what happened.
    /// The better solution is to let everyone know than an error has occurred,
    /// so they can tear down the session at the same time as the guy who
    /// actually crashed, and everyone can then return to the menus together.
    /// 
    /// This class is a screen designed to display an error type message,
    /// wait until the user presses the "OK" button, then exit the current game.
    /// </summary>
    class NetworkErrorScreen : MessageBoxScreen
    {
        public NetworkErrorScreen( Exception exception )
            : base( GetErrorMessage( exception ), false )
        { }

        /// <summary>
        /// Works out the best message to display for the given exception.
        /// This filters the hard to understand network exceptions down to
        /// a few specific cases that are likely to actually be hit by users.
        /// </summary>
        static string GetErrorMessage( Exception exception )
        {
            // The full exception is written only to debug output; the user sees one of the fixed
            // messages below.
            System.Diagnostics.Debug.WriteLine( "Network operation threw " + exception );

            // custom screen message boxes
            if ( exception is GamerPrivilegeException )
            {
                // This exception is thrown when the player is trying to host or to join a session
                // in lack of sufficient rights.

                if ( Guide.IsTrialMode )
                    return Resources.ErrorTrialMode;
                else
                    return Resources.ErrorGamerPrivilege;
            }

            if ( exception is NetworkSessionJoinException )
            {
                // This exception is thrown when the player is trying to join a session, which is
                // either full or is not joinable at the moment.

                NetworkSessionJoinException joinException = (NetworkSessionJoinException)exception;

                // Join errors not listed here fall through to the checks below.
                switch ( joinException.JoinError )
                {
                case NetworkSessionJoinError.SessionFull:
                    return Resources.ErrorSessionFull;

                case NetworkSessionJoinError.SessionNotFound:
                    return Resources.ErrorSessionNotFound;

                case NetworkSessionJoinError.SessionNotJoinable:
                    return Resources.ErrorSessionNotJoinable;
                }
            }

            // These specific types are tested before the general NetworkException test, which
            // would otherwise match them first.
            if ( exception is NetworkNotAvailableException )
            {
                // This exception is thrown when the player is trying to host or to join a session
                // in lack of network availability.

                return Resources.ErrorNetworkNotAvailable;
            }
            else if ( exception is NetworkException )
            {
                return Resources.ErrorNetwork;
            }

            // If we didn't recognise the exception type, just return a generic failure message.
            return Resources.ErrorUnknown;
        }
    }
}
