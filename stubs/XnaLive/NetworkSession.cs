// Stand-in replacement for Xbox LIVE networking (Microsoft.Xna.Framework.Net), which MonoGame lacks. It is
// not the real service: sessions run between game processes of this machine over loopback TCP (127.0.0.1).
// A host listens on the first free port of DOMINO_NET_PORT .. DOMINO_NET_PORT+15 (default 31400) and owns
// the session: gamer ids, gamertags, ready flags, state and properties, which it sends to the others as a
// snapshot whenever they change; packets between clients go through the host. Network I/O runs on
// background threads and is queued; Update applies it and raises the events on the game thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// A multiplayer session, as host or as client.
    /// </summary>
    public sealed class NetworkSession : IDisposable
    {
        const int PortCount = 16;
        const int FindReadTimeout = 1000;
        const int JoinReadTimeout = 10000;

        readonly List<NetworkGamer> allGamers = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        readonly List<NetworkGamer> remoteGamers = new List<NetworkGamer>();
        readonly ConcurrentQueue<(NetworkMachine Machine, byte[] Frame)> incoming =
            new ConcurrentQueue<(NetworkMachine, byte[])>();
        readonly SignedInGamer signedInGamer;
        List<Action> pendingEvents = new List<Action>();
        TcpListener listener;           // host: where clients and Find connect
        volatile byte[] lastSnapshot;   // host: the last snapshot sent, also the answer to Find
        NetworkMachine server;          // client: the connection to the host
        byte localId;                   // client: the id the host gave this machine's gamer
        byte nextId;                    // host: the next gamer id to give
        NetworkSessionEndReason endReason = NetworkSessionEndReason.Disconnected;

        NetworkSession(NetworkSessionType sessionType, SignedInGamer signedInGamer)
        {
            this.signedInGamer = signedInGamer;
            SessionType = sessionType;
            SessionProperties = new NetworkSessionProperties();
            AllGamers = new GamerCollection<NetworkGamer>(allGamers);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(localGamers);
            RemoteGamers = new GamerCollection<NetworkGamer>(remoteGamers);
        }

        /// <summary>
        /// Creates a session hosted here.
        /// </summary>
        NetworkSession(NetworkSessionType sessionType, SignedInGamer signedInGamer, int maxGamers,
            int privateGamerSlots, NetworkSessionProperties sessionProperties)
            : this(sessionType, signedInGamer)
        {
            MaxGamers = maxGamers;
            PrivateGamerSlots = privateGamerSlots;
            for (int i = 0; sessionProperties != null && i < SessionProperties.Count; i++)
            {
                SessionProperties[i] = sessionProperties[i];
            }
            IsHost = true;
            SessionState = NetworkSessionState.Lobby;
            listener = Listen();
            AddGamer(new LocalNetworkGamer(this, nextId++, signedInGamer));
            SyncSnapshot();
            Run(Accept);
        }

        /// <summary>
        /// Creates a session joined through connection, once the host has sent localId and the first snapshot.
        /// </summary>
        NetworkSession(NetworkSessionType sessionType, SignedInGamer signedInGamer, TcpClient connection,
            byte localId, SessionSnapshot snapshot)
            : this(sessionType, signedInGamer)
        {
            this.localId = localId;
            SessionState = NetworkSessionState.Creating;
            Apply(snapshot);
            server = new NetworkMachine(connection);
            Run(() => Receive(server));
        }

        public NetworkSessionType SessionType { get; private set; }
        public NetworkSessionState SessionState { get; private set; }
        /// <summary>The host writes them; its Update sends the changes to the others.</summary>
        public NetworkSessionProperties SessionProperties { get; private set; }
        public int MaxGamers { get; set; }
        public int PrivateGamerSlots { get; set; }
        public bool IsHost { get; private set; }
        public bool IsDisposed { get; private set; }
        public bool IsEveryoneReady => allGamers.TrueForAll(gamer => gamer.IsReady);
        public NetworkGamer Host => FindGamerById(HostId);
        /// <summary>Every gamer: the host first, then in the order they joined.</summary>
        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        internal byte HostId { get; private set; }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;
#pragma warning disable CS0067 // never raised: there is no invitation here
        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;
#pragma warning restore CS0067

        public NetworkGamer FindGamerById(byte gamerId) => allGamers.Find(gamer => gamer.Id == gamerId);

        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties, AsyncCallback callback,
            object asyncState)
        {
            CheckPrivilege(sessionType);
            SignedInGamer gamer = localGamers.First();
            return AsyncOperation.Begin(
                () => new NetworkSession(sessionType, gamer, maxGamers, privateGamerSlots, sessionProperties),
                callback, asyncState);
        }

        public static NetworkSession EndCreate(IAsyncResult result) => AsyncOperation.End<NetworkSession>(result);

        /// <summary>
        /// Lists the sessions hosted on this machine (by any session object, in this process or another) of
        /// this type whose properties match searchProperties (a null value matches anything).
        /// </summary>
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            CheckPrivilege(sessionType);
            SignedInGamer gamer = localGamers.First();
            return AsyncOperation.Begin(() => Find(sessionType, gamer, searchProperties), callback, asyncState);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result) =>
            AsyncOperation.End<AvailableNetworkSessionCollection>(result);

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback,
            object asyncState)
        {
            CheckPrivilege(availableSession.SessionType);
            return AsyncOperation.Begin(() => Join(availableSession), callback, asyncState);
        }

        public static NetworkSession EndJoin(IAsyncResult result) => AsyncOperation.End<NetworkSession>(result);

        /// <summary>
        /// There are no invitations here: EndJoinInvited throws NetworkSessionJoinException (SessionNotFound).
        /// </summary>
        public static IAsyncResult BeginJoinInvited(IEnumerable<SignedInGamer> localGamers, AsyncCallback callback,
            object asyncState)
        {
            return AsyncOperation.Begin<NetworkSession>(() => throw new NetworkSessionJoinException(
                "There is no invitation.", NetworkSessionJoinError.SessionNotFound), callback, asyncState);
        }

        public static NetworkSession EndJoinInvited(IAsyncResult result) => AsyncOperation.End<NetworkSession>(result);

        /// <summary>
        /// Player Match (and Ranked) need Xbox LIVE matchmaking, which a game in trial mode does not get.
        /// </summary>
        static void CheckPrivilege(NetworkSessionType sessionType)
        {
            if (Guide.IsTrialMode &&
                (sessionType == NetworkSessionType.PlayerMatch || sessionType == NetworkSessionType.Ranked))
            {
                throw new GamerPrivilegeException("Xbox LIVE matchmaking is not available in trial mode.");
            }
        }

        static int FirstPort =>
            int.TryParse(Environment.GetEnvironmentVariable("DOMINO_NET_PORT"), out int port) ? port : 31400;

        static TcpListener Listen()
        {
            for (int port = FirstPort; port < FirstPort + PortCount; port++)
            {
                try
                {
                    TcpListener tcpListener = new TcpListener(IPAddress.Loopback, port);
                    tcpListener.Start();
                    return tcpListener;
                }
                catch (SocketException)
                {
                    // taken: try the next port
                }
            }
            throw new NetworkNotAvailableException("No free port to host a session.");
        }

        /// <summary>
        /// Connects to a port of 127.0.0.1, or returns null. On loopback a connection is made or refused at once.
        /// </summary>
        static TcpClient Connect(int port)
        {
            TcpClient connection = new TcpClient();
            try
            {
                connection.Connect(IPAddress.Loopback, port);
                connection.NoDelay = true;
                return connection;
            }
            catch (SocketException)
            {
                connection.Dispose();
                return null;
            }
        }

        static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, SignedInGamer gamer,
            NetworkSessionProperties searchProperties)
        {
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            for (int port = FirstPort; port < FirstPort + PortCount; port++)
            {
                AvailableNetworkSession session = Probe(port, gamer);
                if (session != null && session.SessionType == sessionType &&
                    session.SessionProperties.Matches(searchProperties))
                {
                    found.Add(session);
                }
            }
            return new AvailableNetworkSessionCollection(found);
        }

        /// <summary>
        /// Asks the host on port (if any) for its session.
        /// </summary>
        static AvailableNetworkSession Probe(int port, SignedInGamer gamer)
        {
            using (TcpClient connection = Connect(port))
            {
                try
                {
                    NetworkStream stream = connection.GetStream();
                    stream.ReadTimeout = FindReadTimeout;
                    Wire.WriteFrame(stream, Wire.Frame(Wire.Query, null));
                    BinaryReader reader = Wire.Reader(Wire.ReadFrame(stream));
                    return reader.ReadByte() == Wire.Snapshot
                        ? new AvailableNetworkSession(port, gamer, SessionSnapshot.Read(reader)) : null;
                }
                catch (Exception)
                {
                    return null; // nothing there, or not a session
                }
            }
        }

        static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            TcpClient connection = Connect(availableSession.Port);
            if (connection == null)
            {
                throw new NetworkSessionJoinException("The session is gone.", NetworkSessionJoinError.SessionNotFound);
            }
            try
            {
                NetworkStream stream = connection.GetStream();
                stream.ReadTimeout = JoinReadTimeout;
                string gamertag = availableSession.LocalGamer.Gamertag;
                Wire.WriteFrame(stream, Wire.Frame(Wire.Join, writer => writer.Write(gamertag)));
                BinaryReader reader = Wire.Reader(Wire.ReadFrame(stream));
                if (reader.ReadByte() == Wire.Refused)
                {
                    throw new NetworkSessionJoinException("The host refused.", (NetworkSessionJoinError)reader.ReadByte());
                }
                byte id = reader.ReadByte();
                reader = Wire.Reader(Wire.ReadFrame(stream));
                reader.ReadByte(); // Snapshot: the host sends it right after Welcome
                SessionSnapshot snapshot = SessionSnapshot.Read(reader);
                stream.ReadTimeout = Timeout.Infinite;
                return new NetworkSession(availableSession.SessionType, availableSession.LocalGamer, connection, id,
                    snapshot);
            }
            catch (NetworkSessionJoinException)
            {
                connection.Close();
                throw;
            }
            catch (Exception exception)
            {
                connection.Close();
                throw new NetworkSessionJoinException("The session is gone: " + exception.Message,
                    NetworkSessionJoinError.SessionNotFound);
            }
        }

        /// <summary>
        /// Applies what the network brought (gamers, state, properties, packets) and raises the events.
        /// </summary>
        public void Update()
        {
            if (IsDisposed)
            {
                return;
            }
            while (incoming.TryDequeue(out (NetworkMachine Machine, byte[] Frame) message))
            {
                if (IsHost)
                {
                    HandleAtHost(message.Machine, message.Frame);
                }
                else
                {
                    HandleAtClient(message.Frame);
                }
            }
            if (IsHost)
            {
                SyncSnapshot();
            }
            List<Action> events = pendingEvents;
            pendingEvents = new List<Action>();
            events.ForEach(raise => raise());
        }

        /// <summary>
        /// Host: from Lobby to Playing, on every machine.
        /// </summary>
        public void StartGame()
        {
            if (IsHost && SessionState == NetworkSessionState.Lobby)
            {
                SessionState = NetworkSessionState.Playing;
                pendingEvents.Add(() => GameStarted?.Invoke(this, new GameStartedEventArgs()));
            }
        }

        /// <summary>
        /// Host: from Playing back to Lobby, on every machine; nobody is ready any more.
        /// </summary>
        public void EndGame()
        {
            if (IsHost && SessionState == NetworkSessionState.Playing)
            {
                SessionState = NetworkSessionState.Lobby;
                allGamers.ForEach(gamer => gamer.Ready = false);
                pendingEvents.Add(() => GameEnded?.Invoke(this, new GameEndedEventArgs()));
            }
        }

        /// <summary>
        /// Leaves the session. A host that leaves ends it for the others (HostEndedSession).
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            if (IsHost)
            {
                listener.Stop();
                remoteGamers.ForEach(gamer => gamer.Machine.End(NetworkSessionEndReason.HostEndedSession));
            }
            else
            {
                server.Connection.Close();
            }
        }

        void AddGamer(NetworkGamer gamer)
        {
            allGamers.Add(gamer);
            if (gamer.IsLocal)
            {
                localGamers.Add((LocalNetworkGamer)gamer);
            }
            else
            {
                remoteGamers.Add(gamer);
            }
            pendingEvents.Add(() => GamerJoined?.Invoke(this, new GamerJoinedEventArgs(gamer)));
        }

        void RemoveGamer(NetworkGamer gamer)
        {
            allGamers.Remove(gamer);
            remoteGamers.Remove(gamer);
            gamer.HasLeftSession = true;
            pendingEvents.Add(() => GamerLeft?.Invoke(this, new GamerLeftEventArgs(gamer)));
        }

        /// <summary>
        /// The local gamer's ready flag changed: a client tells the host (the host's goes out with its snapshot).
        /// </summary>
        internal void SendReady(bool ready)
        {
            if (!IsHost)
            {
                server.Send(Wire.Frame(Wire.Ready, writer => writer.Write(ready)));
            }
        }

        /// <summary>
        /// Sends a packet from the local gamer to recipient, or to everyone (the sender included) when null.
        /// </summary>
        internal void Send(NetworkGamer recipient, byte[] data)
        {
            if (IsHost)
            {
                Route(localGamers[0], recipient, data);
            }
            else if (recipient != null && recipient.IsLocal)
            {
                localGamers[0].Inbox.Enqueue((localGamers[0], data));
            }
            else
            {
                server.Send(Wire.Frame(Wire.Data, writer =>
                {
                    writer.Write(recipient == null);
                    writer.Write(recipient == null ? (byte)0 : recipient.Id);
                    writer.Write(data);
                }));
            }
        }

        /// <summary>
        /// Host: delivers a packet to recipient, or to everyone when null. The snapshot goes first, so that
        /// every machine knows the sender.
        /// </summary>
        void Route(NetworkGamer sender, NetworkGamer recipient, byte[] data)
        {
            SyncSnapshot();
            byte[] frame = Wire.Frame(Wire.Data, writer =>
            {
                writer.Write(sender.Id);
                writer.Write(data);
            });
            foreach (NetworkGamer gamer in allGamers.Where(gamer => recipient == null || gamer == recipient))
            {
                if (gamer.IsLocal)
                {
                    ((LocalNetworkGamer)gamer).Inbox.Enqueue((sender, data));
                }
                else
                {
                    gamer.Machine.Send(frame);
                }
            }
        }

        /// <summary>
        /// Host: accepts connections until the listener stops; each gets its own thread.
        /// </summary>
        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient connection = listener.AcceptTcpClient();
                    connection.NoDelay = true;
                    Run(() => Serve(connection));
                }
            }
            catch (Exception)
            {
                // the listener stopped
            }
        }

        /// <summary>
        /// Host: answers a Find query with the last snapshot, or queues a joining machine's messages for Update.
        /// </summary>
        void Serve(TcpClient connection)
        {
            NetworkMachine machine = new NetworkMachine(connection);
            try
            {
                byte[] frame = Wire.ReadFrame(connection.GetStream());
                if (frame[0] == Wire.Query)
                {
                    machine.Send(lastSnapshot);
                    connection.Close();
                    return;
                }
                incoming.Enqueue((machine, frame));
            }
            catch (Exception)
            {
                connection.Close();
                return;
            }
            Receive(machine);
        }

        void HandleAtHost(NetworkMachine machine, byte[] frame)
        {
            if (frame == null)
            {
                // the machine left, was removed or lost its connection
                if (machine.Gamer != null && !machine.Gamer.HasLeftSession)
                {
                    RemoveGamer(machine.Gamer);
                }
                return;
            }
            BinaryReader reader = Wire.Reader(frame);
            switch (reader.ReadByte())
            {
                case Wire.Join:
                    string gamertag = reader.ReadString();
                    if (SessionState == NetworkSessionState.Playing)
                    {
                        Refuse(machine, NetworkSessionJoinError.SessionNotJoinable);
                    }
                    else if (allGamers.Count >= MaxGamers - PrivateGamerSlots)
                    {
                        Refuse(machine, NetworkSessionJoinError.SessionFull);
                    }
                    else
                    {
                        while (FindGamerById(nextId) != null)
                        {
                            nextId++;
                        }
                        machine.Gamer = new NetworkGamer(this, nextId++, gamertag, machine);
                        machine.Send(Wire.Frame(Wire.Welcome, writer => writer.Write(machine.Gamer.Id)));
                        AddGamer(machine.Gamer);
                        SyncSnapshot();
                    }
                    break;
                case Wire.Ready:
                    machine.Gamer.Ready = reader.ReadBoolean();
                    break;
                case Wire.Data:
                    bool toEveryone = reader.ReadBoolean();
                    NetworkGamer recipient = FindGamerById(reader.ReadByte());
                    if (toEveryone || recipient != null)
                    {
                        Route(machine.Gamer, toEveryone ? null : recipient, frame[3..]);
                    }
                    break;
            }
        }

        static void Refuse(NetworkMachine machine, NetworkSessionJoinError joinError)
        {
            machine.Send(Wire.Frame(Wire.Refused, writer => writer.Write((byte)joinError)));
            machine.Connection.Close();
        }

        /// <summary>
        /// Host: sends the session's state to every remote machine if it changed since the last time.
        /// </summary>
        void SyncSnapshot()
        {
            byte[] snapshot = Wire.Frame(Wire.Snapshot, writer => SessionSnapshot.Write(writer, this, allGamers));
            if (lastSnapshot == null || !snapshot.AsSpan().SequenceEqual(lastSnapshot))
            {
                lastSnapshot = snapshot;
                remoteGamers.ForEach(gamer => gamer.Machine.Send(snapshot));
            }
        }

        void HandleAtClient(byte[] frame)
        {
            if (frame == null)
            {
                // the host ended the session, removed this machine, or the connection was lost
                if (SessionState != NetworkSessionState.Ended)
                {
                    SessionState = NetworkSessionState.Ended;
                    NetworkSessionEndReason reason = endReason;
                    pendingEvents.Add(() => SessionEnded?.Invoke(this, new NetworkSessionEndedEventArgs(reason)));
                }
                return;
            }
            BinaryReader reader = Wire.Reader(frame);
            switch (reader.ReadByte())
            {
                case Wire.Snapshot:
                    Apply(SessionSnapshot.Read(reader));
                    break;
                case Wire.Data:
                    NetworkGamer sender = FindGamerById(reader.ReadByte());
                    if (sender != null)
                    {
                        localGamers[0].Inbox.Enqueue((sender, frame[2..]));
                    }
                    break;
                case Wire.Ended:
                    endReason = (NetworkSessionEndReason)reader.ReadByte();
                    break;
            }
        }

        /// <summary>
        /// Client: takes over the host's snapshot and queues the events its changes mean.
        /// </summary>
        void Apply(SessionSnapshot snapshot)
        {
            HostId = snapshot.HostId;
            MaxGamers = snapshot.MaxGamers;
            PrivateGamerSlots = snapshot.PrivateGamerSlots;
            for (int i = 0; i < SessionProperties.Count; i++)
            {
                SessionProperties[i] = snapshot.Properties[i];
            }
            foreach (NetworkGamer gamer in allGamers.Where(gamer => !snapshot.Gamers.Exists(entry => entry.Id == gamer.Id)).ToList())
            {
                RemoveGamer(gamer);
            }
            foreach ((byte Id, string Gamertag, bool IsReady) entry in snapshot.Gamers)
            {
                NetworkGamer gamer = FindGamerById(entry.Id);
                if (gamer == null)
                {
                    gamer = entry.Id == localId
                        ? new LocalNetworkGamer(this, entry.Id, signedInGamer)
                        : new NetworkGamer(this, entry.Id, entry.Gamertag, new NetworkMachine(null));
                    AddGamer(gamer);
                }
                gamer.Ready = entry.IsReady;
            }
            if (SessionState == NetworkSessionState.Lobby && snapshot.State == NetworkSessionState.Playing)
            {
                pendingEvents.Add(() => GameStarted?.Invoke(this, new GameStartedEventArgs()));
            }
            else if (SessionState == NetworkSessionState.Playing && snapshot.State == NetworkSessionState.Lobby)
            {
                pendingEvents.Add(() => GameEnded?.Invoke(this, new GameEndedEventArgs()));
            }
            SessionState = snapshot.State;
        }

        /// <summary>
        /// Queues every frame from machine for Update, then null when its connection ends.
        /// </summary>
        void Receive(NetworkMachine machine)
        {
            try
            {
                NetworkStream stream = machine.Connection.GetStream();
                while (true)
                {
                    incoming.Enqueue((machine, Wire.ReadFrame(stream)));
                }
            }
            catch (Exception)
            {
                // closed
            }
            incoming.Enqueue((machine, null));
        }

        static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// The session's state as the host sends it: to clients when it changes, and to Find as the answer.
    /// </summary>
    internal sealed class SessionSnapshot
    {
        public NetworkSessionType SessionType;
        public NetworkSessionState State;
        public int MaxGamers;
        public int PrivateGamerSlots;
        public byte HostId;
        public int?[] Properties = new int?[8];
        public List<(byte Id, string Gamertag, bool IsReady)> Gamers = new List<(byte, string, bool)>();

        public static void Write(BinaryWriter writer, NetworkSession session, List<NetworkGamer> gamers)
        {
            writer.Write((byte)session.SessionType);
            writer.Write((byte)session.SessionState);
            writer.Write(session.MaxGamers);
            writer.Write(session.PrivateGamerSlots);
            writer.Write(session.HostId);
            foreach (int? value in session.SessionProperties)
            {
                writer.Write(value.HasValue);
                writer.Write(value ?? 0);
            }
            writer.Write(gamers.Count);
            foreach (NetworkGamer gamer in gamers)
            {
                writer.Write(gamer.Id);
                writer.Write(gamer.Gamertag);
                writer.Write(gamer.IsReady);
            }
        }

        public static SessionSnapshot Read(BinaryReader reader)
        {
            SessionSnapshot snapshot = new SessionSnapshot();
            snapshot.SessionType = (NetworkSessionType)reader.ReadByte();
            snapshot.State = (NetworkSessionState)reader.ReadByte();
            snapshot.MaxGamers = reader.ReadInt32();
            snapshot.PrivateGamerSlots = reader.ReadInt32();
            snapshot.HostId = reader.ReadByte();
            for (int i = 0; i < snapshot.Properties.Length; i++)
            {
                bool hasValue = reader.ReadBoolean();
                int value = reader.ReadInt32();
                snapshot.Properties[i] = hasValue ? value : null;
            }
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                snapshot.Gamers.Add((reader.ReadByte(), reader.ReadString(), reader.ReadBoolean()));
            }
            return snapshot;
        }
    }

    /// <summary>
    /// Messages on the wire: a 4-byte length, then a kind byte and its content.
    /// </summary>
    internal static class Wire
    {
        public const byte Query = 1;    // Find asks for the session (the answer is a Snapshot)
        public const byte Join = 2;     // gamertag
        public const byte Ready = 3;    // bool
        public const byte Data = 4;     // to the host: to everyone (bool), recipient id, packet; from it: sender id, packet
        public const byte Snapshot = 5; // SessionSnapshot
        public const byte Welcome = 6;  // the joiner's id
        public const byte Refused = 7;  // NetworkSessionJoinError
        public const byte Ended = 8;    // NetworkSessionEndReason

        public static byte[] Frame(byte kind, Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(kind);
            write?.Invoke(writer);
            return stream.ToArray();
        }

        public static BinaryReader Reader(byte[] frame) => new BinaryReader(new MemoryStream(frame));

        public static void WriteFrame(Stream stream, byte[] frame)
        {
            byte[] buffer = new byte[4 + frame.Length];
            BitConverter.GetBytes(frame.Length).CopyTo(buffer, 0);
            frame.CopyTo(buffer, 4);
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads one frame; throws at the end of the stream.
        /// </summary>
        public static byte[] ReadFrame(Stream stream)
        {
            byte[] length = new byte[4];
            stream.ReadExactly(length);
            byte[] frame = new byte[BitConverter.ToInt32(length)];
            stream.ReadExactly(frame);
            return frame;
        }
    }
}
