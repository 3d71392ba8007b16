// A stand-in for XNA Framework 3.1's Microsoft.Xna.Framework.Net: sessions over TCP on this
// machine. The host listens on the port in XNA_PORT (3074 by default); Find and Join connect to
// XNA_HOST (localhost by default) at that port. On connecting, the host sends its session type
// as a byte and a joining peer answers 1; after that, each packet is its length and its bytes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType { SystemLink, PlayerMatch }

    public enum SendDataOptions { ReliableInOrder }

    public class NetworkSessionProperties { }

    public class NetworkException : Exception { }

    public class GamerJoinedEventArgs : EventArgs { }

    public class GamerLeftEventArgs : EventArgs { }

    public class NetworkSessionEndedEventArgs : EventArgs { }

    public class AvailableNetworkSession { }

    public class AvailableNetworkSessionCollection : List<AvailableNetworkSession>, IDisposable
    {
        public void Dispose() { }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }

        public void Write(Color value) => Write([value.R, value.G, value.B, value.A]);
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }

        public int Length => (int)BaseStream.Length;

        public int Position => (int)BaseStream.Position;

        public Color ReadColor() => new Color(ReadByte(), ReadByte(), ReadByte(), ReadByte());
    }

    public class NetworkGamer
    {
        internal Stream Connection;
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        readonly NetworkSession session;
        internal readonly Queue<(byte[] Packet, NetworkGamer Sender)> Received = new Queue<(byte[], NetworkGamer)>();

        internal LocalNetworkGamer(NetworkSession session)
        {
            this.session = session;
        }

        public bool IsDataAvailable => Received.Count > 0;

        /// <summary>
        /// Sends the writer's bytes to every remote gamer and empties the writer.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            MemoryStream packet = (MemoryStream)data.BaseStream;
            byte[] frame = [.. BitConverter.GetBytes((int)packet.Length), .. packet.ToArray()];
            packet.SetLength(0);
            foreach (NetworkGamer gamer in session.RemoteGamers)
            {
                try
                {
                    gamer.Connection.Write(frame);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    session.Failed.Add(gamer);
                }
            }
        }

        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            (byte[] packet, sender) = Received.Dequeue();
            MemoryStream stream = (MemoryStream)data.BaseStream;
            stream.SetLength(0);
            stream.Write(packet);
            stream.Position = 0;
            return packet.Length;
        }
    }

    public class NetworkSession : IDisposable
    {
        // What the connections' threads saw, run in order by Update on the game's thread.
        readonly ConcurrentQueue<Action> pending = new ConcurrentQueue<Action>();
        internal readonly List<NetworkGamer> Failed = new List<NetworkGamer>();
        readonly NetworkSessionType type;
        TcpListener listener;
        bool disposed;

        NetworkSession(NetworkSessionType type)
        {
            this.type = type;
            LocalGamers.Add(new LocalNetworkGamer(this));
        }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        public List<LocalNetworkGamer> LocalGamers { get; } = new List<LocalNetworkGamer>();

        public List<NetworkGamer> RemoteGamers { get; } = new List<NetworkGamer>();

        static string Host => Environment.GetEnvironmentVariable("XNA_HOST") ?? "localhost";

        static int Port => int.TryParse(Environment.GetEnvironmentVariable("XNA_PORT"), out int port) ? port : 3074;

        public static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers)
        {
            NetworkSession session = new NetworkSession(sessionType);
            session.listener = new TcpListener(IPAddress.Loopback, Port);
            session.listener.Start();
            Start(session.Accept);
            return session;
        }

        /// <summary>
        /// Lists the session at XNA_HOST only when it is of the type asked for.
        /// </summary>
        public static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, int maxLocalGamers,
            NetworkSessionProperties searchProperties)
        {
            AvailableNetworkSessionCollection found = new AvailableNetworkSessionCollection();
            try
            {
                using (TcpClient client = new TcpClient(Host, Port))
                {
                    if (client.GetStream().ReadByte() == (int)sessionType)
                        found.Add(new AvailableNetworkSession());
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
            }
            return found;
        }

        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            NetworkGamer host = new NetworkGamer { Connection = new TcpClient(Host, Port).GetStream() };
            NetworkSession session = new NetworkSession((NetworkSessionType)host.Connection.ReadByte());
            host.Connection.WriteByte(1);
            Start(() => session.Admit(host));
            return session;
        }

        static void Start(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        void Accept()
        {
            try
            {
                while (true)
                {
                    NetworkGamer peer = new NetworkGamer { Connection = listener.AcceptTcpClient().GetStream() };
                    Start(() =>
                    {
                        try
                        {
                            peer.Connection.WriteByte((byte)type);
                            if (peer.Connection.ReadByte() == 1)
                                Admit(peer);
                        }
                        catch (IOException)
                        {
                        }
                    });
                }
            }
            catch (SocketException)
            {
                // The listener was stopped by Dispose.
            }
        }

        // Joins the gamer at the other end of a connection and reads its packets until it closes.
        void Admit(NetworkGamer gamer)
        {
            pending.Enqueue(() =>
            {
                RemoteGamers.Add(gamer);
                GamerJoined?.Invoke(this, new GamerJoinedEventArgs());
            });
            BinaryReader reader = new BinaryReader(gamer.Connection);
            try
            {
                while (true)
                {
                    int length = reader.ReadInt32();
                    byte[] packet = reader.ReadBytes(length);
                    if (packet.Length < length)
                        break;
                    pending.Enqueue(() => LocalGamers[0].Received.Enqueue((packet, gamer)));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            pending.Enqueue(() => Drop(gamer));
        }

        void Drop(NetworkGamer gamer)
        {
            if (!RemoteGamers.Remove(gamer))
                return;
            gamer.Connection.Dispose();
            GamerLeft?.Invoke(this, new GamerLeftEventArgs());
            // A joined session has only its host to lose.
            if (listener == null)
                SessionEnded?.Invoke(this, new NetworkSessionEndedEventArgs());
        }

        /// <summary>
        /// Raises what the connections saw since the last call and hands on received packets;
        /// drops the gamers that a send failed to reach and then throws NetworkException.
        /// </summary>
        public void Update()
        {
            while (!disposed && pending.TryDequeue(out Action seen))
                seen();
            if (disposed || Failed.Count == 0)
                return;
            Failed.ForEach(Drop);
            Failed.Clear();
            throw new NetworkException();
        }

        public void Dispose()
        {
            disposed = true;
            listener?.Stop();
            foreach (NetworkGamer gamer in RemoteGamers)
                gamer.Connection.Dispose();
        }
    }
}
