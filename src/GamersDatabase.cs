#region File Description
//-----------------------------------------------------------------------------
// GamersDatabase.cs
//-----------------------------------------------------------------------------
#endregion

#region Using Statements

using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Input;
using SysIO = System.IO;
#endregion

namespace Domino
{
    /// <summary>
    /// Value type holding one gamer's name and counters. Copies of it are independent, so changing
    /// a returned GamerInfo never alters an entry held elsewhere.
    /// </summary>
    internal struct GamerInfo
    {
        public string Gamertag;
        public int Rank;
        public int NumPlayed;
        public int NumWon;
        public int NumAbandoned;
        public int NumSessions;
        public int NumHostings;
        
        public GamerInfo(string gamertag, int rank, int numPlayed, int numWon, int numAbandoned, int numSessions, int numHostings)
        {
            this.Gamertag = gamertag;
            this.Rank = rank;
            this.NumPlayed = numPlayed;
            this.NumWon = numWon;
            this.NumAbandoned = numAbandoned;
            this.NumSessions = numSessions;
            this.NumHostings = numHostings;
        }
        
        /// <summary>
        /// The size and font parameters are not used. The result is the gamertag alone, or the
        /// gamertag followed by Resources.HostSuffix when isHost is true.
        /// </summary>
        public string GetBriefInfo(float size, SpriteFont font, bool isHost)
        {
            return isHost ? Gamertag + Resources.HostSuffix : Gamertag;
        }
        
        /// <summary>
        /// Builds a flat run of short-tagged elements with no enclosing root. The gamertag is
        /// wrapped in literal double quotes inside TG, and the six integers are written with
        /// default int formatting, for example "&lt;RK&gt;3&lt;/RK&gt;".
        /// </summary>
        public string ToXML()
        {
            return "<TG>\"" + Gamertag + "\"</TG>" +
                "<RK>" + Rank + "</RK>" +
                "<NP>" + NumPlayed + "</NP>" +
                "<NW>" + NumWon + "</NW>" +
                "<NA>" + NumAbandoned + "</NA>" +
                "<NS>" + NumSessions + "</NS>" +
                "<NH>" + NumHostings + "</NH>";
        }
    }
    
    internal static class GamersDatabase
    {
        /// <summary>
        /// Storage searched by GetGamerInfo, created through ArrayR with the arguments 0 and 64.
        /// </summary>
        static ArrayR<GamerInfo> gamersInfo = new ArrayR<GamerInfo>(0, 64);
        
        /// <summary>
        /// Scans entries in order and returns the first whose Gamertag matches exactly
        /// (case-sensitive string equality). If none matches, it returns a new record with rank and
        /// all counters at zero. That record is not added to gamersInfo, so each miss yields a
        /// fresh zeroed value.
        /// </summary>
        public static GamerInfo GetGamerInfo(NetworkGamer gamer)
        {
            string gamertag = gamer.Gamertag;
            foreach (GamerInfo gamerInfo in gamersInfo)
            {
                if (gamerInfo.Gamertag == gamertag) return gamerInfo;
            }
            return new GamerInfo(gamertag, 0, 0, 0, 0, 0, 0);
        }
    }
}
