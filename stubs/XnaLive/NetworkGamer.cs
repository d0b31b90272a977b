// Stand-in replacement for Xbox LIVE networking (Microsoft.Xna.Framework.Net), which MonoGame lacks. It is
// not the real service. This file holds the gamers of a session and their machines.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// A gamer in a network session, local or remote. The host sends each gamer's state to the others.
    /// </summary>
    public class NetworkGamer : Gamer
    {
        internal readonly NetworkSession Session;
        internal bool Ready;

        internal NetworkGamer(NetworkSession session, byte id, string gamertag, NetworkMachine machine)
        {
            Session = session;
            Id = id;
            Gamertag = gamertag;
            Machine = machine;
        }

        /// <summary>The gamer's id in the session, given by the host.</summary>
        public byte Id { get; private set; }
        public bool IsHost => Session.HostId == Id;
        public bool IsLocal => this is LocalNetworkGamer;
        public bool IsReady => Ready;
        /// <summary>Whether the local gamer turned voice off towards this gamer (EnableSendVoice).</summary>
        public bool IsMutedByLocalUser { get; internal set; }
        /// <summary>Always false: there is no headset.</summary>
        public bool IsTalking => false;
        /// <summary>Always false: there is no headset.</summary>
        public bool HasVoice => false;
        public bool HasLeftSession { get; internal set; }
        /// <summary>The machine (game process) the gamer plays on.</summary>
        public NetworkMachine Machine { get; private set; }
    }

    /// <summary>
    /// The gamer of this machine in a network session: sends and receives packets.
    /// </summary>
    public sealed class LocalNetworkGamer : NetworkGamer
    {
        internal readonly Queue<(NetworkGamer Sender, byte[] Data)> Inbox = new Queue<(NetworkGamer, byte[])>();

        internal LocalNetworkGamer(NetworkSession session, byte id, SignedInGamer signedInGamer)
            : base(session, id, signedInGamer.Gamertag, new NetworkMachine(null))
        {
            SignedInGamer = signedInGamer;
        }

        public SignedInGamer SignedInGamer { get; private set; }

        /// <summary>
        /// Ready to play; the change goes to the host, which tells the others.
        /// </summary>
        public new bool IsReady
        {
            get { return Ready; }
            set
            {
                Ready = value;
                Session.SendReady(value);
            }
        }

        /// <summary>
        /// Whether a packet is waiting. Packets arrive in NetworkSession.Update.
        /// </summary>
        public bool IsDataAvailable => Inbox.Count > 0;

        /// <summary>
        /// Puts the next packet into data (from its start) and returns its length.
        /// </summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            (NetworkGamer Sender, byte[] Data) packet = Inbox.Dequeue();
            data.SetData(packet.Data);
            sender = packet.Sender;
            return packet.Data.Length;
        }

        /// <summary>
        /// Sends the packet to every gamer, this one included, and empties data. Always reliable and in order.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options) => Session.Send(null, data.TakeData());

        /// <summary>
        /// Sends the packet to one gamer and empties data. A gamer that has left (or null, which
        /// FindGamerById gives for one) throws ObjectDisposedException.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            if (recipient == null || recipient.HasLeftSession)
            {
                throw new ObjectDisposedException("NetworkGamer");
            }
            Session.Send(recipient, data.TakeData());
        }

        /// <summary>
        /// There is no voice; this only keeps the mute state that remoteGamer.IsMutedByLocalUser reports.
        /// </summary>
        public void EnableSendVoice(NetworkGamer remoteGamer, bool enable) => remoteGamer.IsMutedByLocalUser = !enable;
    }

    /// <summary>
    /// A game process in a session.
    /// </summary>
    public sealed class NetworkMachine
    {
        /// <summary>At the host, the gamer of a remote machine.</summary>
        internal NetworkGamer Gamer;

        internal NetworkMachine(TcpClient connection) => Connection = connection;

        /// <summary>
        /// At the host, the connection to a remote machine; a client's connection to its host is held in one
        /// too. Null for the local machine and for machines a client only hears of through the host.
        /// </summary>
        internal TcpClient Connection { get; private set; }

        /// <summary>
        /// Sends one frame. A machine that has gone is reported by its reading thread, so failures are ignored.
        /// </summary>
        internal void Send(byte[] frame)
        {
            try
            {
                Wire.WriteFrame(Connection.GetStream(), frame);
            }
            catch (Exception)
            {
                // gone
            }
        }

        /// <summary>
        /// Host: ends the session of this remote machine for the reason given and closes its connection.
        /// </summary>
        internal void End(NetworkSessionEndReason reason)
        {
            Send(Wire.Frame(Wire.Ended, writer => writer.Write((byte)reason)));
            Connection.Close();
        }

        /// <summary>
        /// Host only, for a remote machine: its session ends with RemovedByHost, the others get GamerLeft.
        /// </summary>
        public void RemoveFromSession()
        {
            if (Gamer == null) // only remote machines at the host have one
            {
                throw new InvalidOperationException("Only the host can remove a remote machine.");
            }
            End(NetworkSessionEndReason.RemovedByHost);
        }
    }
}
