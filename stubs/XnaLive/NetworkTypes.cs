// Stand-in replacement for Xbox LIVE networking (Microsoft.Xna.Framework.Net), which MonoGame lacks. It is
// not the real service. This file holds the small types: enums, event arguments, exceptions, session
// properties, found sessions and packets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType { Local, SystemLink, PlayerMatch, Ranked }

    public enum NetworkSessionState { Creating, Lobby, Playing, Ended }

    public enum NetworkSessionEndReason { ClientSignedOut, HostEndedSession, RemovedByHost, Disconnected }

    public enum NetworkSessionJoinError { SessionNotFound, SessionNotJoinable, SessionFull }

    /// <summary>
    /// How a packet is sent. Here every packet is reliable and in order (TCP).
    /// </summary>
    [Flags]
    public enum SendDataOptions { None = 0, Reliable = 1, InOrder = 2, ReliableInOrder = 3, Chat = 4 }

    public class GamerJoinedEventArgs : EventArgs
    {
        internal GamerJoinedEventArgs(NetworkGamer gamer) => Gamer = gamer;

        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        internal GamerLeftEventArgs(NetworkGamer gamer) => Gamer = gamer;

        public NetworkGamer Gamer { get; private set; }
    }

    public class GameStartedEventArgs : EventArgs
    {
    }

    public class GameEndedEventArgs : EventArgs
    {
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        internal NetworkSessionEndedEventArgs(NetworkSessionEndReason endReason) => EndReason = endReason;

        public NetworkSessionEndReason EndReason { get; private set; }
    }

    public class NetworkException : Exception
    {
        public NetworkException(string message) : base(message)
        {
        }
    }

    public class NetworkNotAvailableException : NetworkException
    {
        public NetworkNotAvailableException(string message) : base(message)
        {
        }
    }

    public class NetworkSessionJoinException : NetworkException
    {
        public NetworkSessionJoinException(string message, NetworkSessionJoinError joinError) : base(message)
        {
            JoinError = joinError;
        }

        public NetworkSessionJoinError JoinError { get; private set; }
    }

    /// <summary>
    /// Eight integer session properties set by the host; null = unset. As search properties, null matches
    /// anything.
    /// </summary>
    public sealed class NetworkSessionProperties : IEnumerable<int?>
    {
        readonly int?[] values = new int?[8];

        public int Count => values.Length;

        public int? this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }

        public IEnumerator<int?> GetEnumerator() => ((IEnumerable<int?>)values).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Whether every value set in search (if any) equals the value here.
        /// </summary>
        internal bool Matches(NetworkSessionProperties search)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (search != null && search[i].HasValue && search[i] != values[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A session found by NetworkSession.BeginFind, which BeginJoin can join.
    /// </summary>
    public sealed class AvailableNetworkSession
    {
        internal AvailableNetworkSession(int port, SignedInGamer localGamer, SessionSnapshot snapshot)
        {
            Port = port;
            LocalGamer = localGamer;
            SessionType = snapshot.SessionType;
            SessionProperties = new NetworkSessionProperties();
            for (int i = 0; i < SessionProperties.Count; i++)
            {
                SessionProperties[i] = snapshot.Properties[i];
            }
            HostGamertag = snapshot.Gamers.Find(entry => entry.Id == snapshot.HostId).Gamertag;
            CurrentGamerCount = snapshot.Gamers.Count;
            OpenPublicGamerSlots = Math.Max(0, snapshot.MaxGamers - snapshot.PrivateGamerSlots - CurrentGamerCount);
        }

        /// <summary>The loopback port the host listens on.</summary>
        internal int Port { get; private set; }
        /// <summary>The gamer who found the session, and joins it.</summary>
        internal SignedInGamer LocalGamer { get; private set; }
        internal NetworkSessionType SessionType { get; private set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
        public string HostGamertag { get; private set; }
        public int CurrentGamerCount { get; private set; }
        public int OpenPublicGamerSlots { get; private set; }
    }

    /// <summary>
    /// The sessions NetworkSession.EndFind returns.
    /// </summary>
    public sealed class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list) : base(list)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Writes a packet for LocalNetworkGamer.SendData, which sends and empties it.
    /// </summary>
    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream())
        {
        }

        /// <summary>
        /// Returns what was written and empties the writer.
        /// </summary>
        internal byte[] TakeData()
        {
            byte[] data = ((MemoryStream)BaseStream).ToArray();
            BaseStream.SetLength(0);
            return data;
        }
    }

    /// <summary>
    /// Reads a packet that LocalNetworkGamer.ReceiveData filled in.
    /// </summary>
    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream())
        {
        }

        /// <summary>
        /// Replaces the content with a received packet and goes back to its start.
        /// </summary>
        internal void SetData(byte[] data)
        {
            BaseStream.SetLength(0);
            BaseStream.Write(data, 0, data.Length);
            BaseStream.Position = 0;
        }
    }
}
