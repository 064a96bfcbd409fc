// Stand-in for the game's networking: one listen server and its clients over loopback TCP
// (127.0.0.1), the peer info each side sends on connecting, the other clients' players that the
// server tells each client of, and routed RPCs between peers.
// Without a server or a connection the game is single player, its own server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public record struct ZDOID(long UserID, uint ID);

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public ZDOID m_characterID;
}

/// <summary>Values written in order and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage(byte[] data = null)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data ?? Array.Empty<byte>());
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public string ReadString() => m_reader.ReadString();
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
}

/// <summary>One connection to another game. What arrives is handled on the game's main thread.</summary>
public class ZRpc
{
    private readonly TcpClient m_client;
    private readonly BinaryWriter m_writer;

    public ZRpc(TcpClient client)
    {
        m_client = client;
        m_writer = new BinaryWriter(client.GetStream());
        new Thread(Receive) { IsBackground = true }.Start();
    }

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        lock (m_writer)
        {
            m_writer.Write(data.Length);
            m_writer.Write(data);
        }
    }

    public void Close() => m_client.Close();

    private void Receive()
    {
        try
        {
            BinaryReader reader = new BinaryReader(m_client.GetStream());
            while (true)
            {
                ZPackage pkg = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
                lock (ZNet.MainThread)
                    ZNet.instance.OnMessage(this, pkg);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            lock (ZNet.MainThread)
                ZNet.instance.Disconnect(this);
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Held while the game runs anything: a console line or a call that arrives.</summary>
    public static readonly object MainThread = new object();

    private static readonly long s_uid = Random.Shared.NextInt64(1, long.MaxValue);
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private bool m_isServer = true;
    private TcpListener m_listener;

    public static long GetUID() => s_uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public void StartServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        TcpListener listener = m_listener;
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    new ZRpc(listener.AcceptTcpClient());
                }
            }
            catch (SocketException)
            {
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine($"Server listening on 127.0.0.1:{port}");
    }

    public void Connect(int port)
    {
        m_isServer = false;
        SendPeerInfo(new ZRpc(new TcpClient("127.0.0.1", port)));
    }

    private static void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write("PeerInfo");
        pkg.Write(s_uid);
        pkg.Write(Player.m_localPlayer.GetZDOID().UserID);
        pkg.Write(Player.m_localPlayer.GetZDOID().ID);
        pkg.Write(Player.m_localPlayer.GetPlayerName());
        rpc.Send(pkg);
    }

    /// <summary>Tells a client of another client's player that came into the world ("Player") or left it ("PlayerLeft").</summary>
    private static void SendPlayer(ZRpc rpc, string kind, ZDOID id, string name)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(kind);
        pkg.Write(id.UserID);
        pkg.Write(id.ID);
        pkg.Write(name);
        rpc.Send(pkg);
    }

    public void OnMessage(ZRpc rpc, ZPackage pkg)
    {
        string kind = pkg.ReadString();
        if (kind == "PeerInfo")
            RPC_PeerInfo(rpc, pkg);
        else if (kind == "Player" || kind == "PlayerLeft")
            OnPlayer(kind, new ZDOID(pkg.ReadLong(), pkg.ReadUInt()), pkg.ReadString());
        else
            ZRoutedRpc.instance.Route(pkg);
    }

    /// <summary>Another client's player, which is no peer of this client.</summary>
    private static void OnPlayer(string kind, ZDOID id, string name)
    {
        Player.GetAllPlayers().RemoveAll(p => p.GetZDOID() == id);
        if (kind == "Player")
            new Player(name) { m_zdoid = id };
        Console.WriteLine(kind == "Player" ? $"{name} is in the world." : "A player left.");
    }

    /// <summary>
    /// The other side's uid, character and name: it becomes a peer with a player at the origin. A server
    /// tells it and the other clients of each other's players, then answers with its own.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = new ZNetPeer { m_rpc = rpc, m_uid = pkg.ReadLong(), m_characterID = new ZDOID(pkg.ReadLong(), pkg.ReadUInt()) };
        m_peers.Add(peer);
        Player player = new Player(pkg.ReadString()) { m_zdoid = peer.m_characterID };
        if (m_isServer)
        {
            foreach (ZNetPeer other in m_peers.FindAll(p => p != peer))
            {
                SendPlayer(rpc, "Player", other.m_characterID, Player.GetAllPlayers().Find(p => p.GetZDOID() == other.m_characterID).GetPlayerName());
                SendPlayer(other.m_rpc, "Player", peer.m_characterID, player.GetPlayerName());
            }

            SendPeerInfo(rpc);
            ZoneSystem.instance.SendGlobalKeys(peer.m_uid);
        }
        Console.WriteLine($"{player.GetPlayerName()} joined.");
    }

    /// <summary>Drops a peer whose connection ended, and its player, which a server tells the other clients of; a client that loses its server shuts down.</summary>
    public void Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        rpc.Close();
        if (peer == null)
            return;

        m_peers.Remove(peer);
        Player.GetAllPlayers().RemoveAll(p => p.GetZDOID() == peer.m_characterID);
        Console.WriteLine("A peer left.");
        if (!m_isServer)
            Shutdown();
        else
            m_peers.ForEach(other => SendPlayer(other.m_rpc, "PlayerLeft", peer.m_characterID, ""));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_listener?.Stop();
        m_listener = null;
        m_isServer = true;
        foreach (ZNetPeer peer in m_peers.ToArray())
            Disconnect(peer.m_rpc);
        Player.GetAllPlayers().RemoveAll(p => p != Player.m_localPlayer);
        Console.WriteLine("Disconnected: single player.");
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    /// <summary>A handler for T of string or ZPackage, called with the sender's uid.</summary>
    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (sender, pkg) => f(sender, (T)(typeof(T) == typeof(string) ? pkg.ReadString() : (object)pkg.ReadPackage()));

    public long GetServerPeerID() => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetPeers()[0].m_uid;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write("RoutedRPC");
        pkg.Write(ZNet.GetUID());
        pkg.Write(targetPeerID);
        pkg.Write(methodName);
        foreach (object parameter in parameters)
        {
            if (parameter is ZPackage inner)
                pkg.Write(inner);
            else
                pkg.Write((string)parameter);
        }

        Route(pkg);
    }

    /// <summary>Runs a call meant for this game; sends any other to its peer, or from a client to the server.</summary>
    public void Route(ZPackage pkg)
    {
        ZPackage call = new ZPackage(pkg.GetArray());
        call.ReadString();
        long sender = call.ReadLong();
        long target = call.ReadLong();
        if (target == ZNet.GetUID())
        {
            if (m_functions.TryGetValue(call.ReadString(), out Action<long, ZPackage> function))
                function(sender, call);
            return;
        }

        List<ZNetPeer> peers = ZNet.instance.GetPeers();
        ZNetPeer peer = peers.Find(p => p.m_uid == target) ?? (ZNet.instance.IsServer() || peers.Count == 0 ? null : peers[0]);
        peer?.m_rpc.Send(pkg);
    }
}
