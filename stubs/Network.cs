// Stand-in for the game's network (a host, not rebuilt): a server process and its clients pass routed RPCs
// over TCP on the address and port given at start. Target 0 reaches everybody, the sender included. No ZDO sync.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
public class ZNetPeer { public long m_uid; public TcpClient? m_socket; }
public class ZNet
{
    public static ZNet? instance;
    readonly bool server; internal readonly List<ZNetPeer> peers = new(); TcpListener? listener;
    public ZNet(bool isServer) { instance = this; server = isServer; }
    public bool IsServer() => server;
    public ZNetPeer? GetPeer(long uid) => peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer? GetServerPeer() => server ? null : peers.FirstOrDefault();
    public void Listen(int port) { listener = new(IPAddress.Loopback, port); listener.Start(); }
    public void Connect(string host, int port) => Add(new TcpClient(host, port));
    void Add(TcpClient c) { new BinaryWriter(c.GetStream()).Write(ZDOMan.GetSessionID()); peers.Add(new() { m_uid = new BinaryReader(c.GetStream()).ReadInt64(), m_socket = c }); }
    public void Poll()
    {
        while (listener?.Pending() == true) Add(listener.AcceptTcpClient());
        foreach (var p in peers.ToList())
            try
            {
                if (p.m_socket!.Client.Poll(0, SelectMode.SelectRead) && p.m_socket.Available == 0) throw new IOException();
                var r = new BinaryReader(p.m_socket.GetStream());
                while (p.m_socket.Available > 0) ZRoutedRpc.instance!.Route(r.ReadInt64(), r.ReadInt64(), r.ReadString(), r.ReadString(), p);
            }
            catch (IOException) { peers.Remove(p); }
    }
}
public class ZRoutedRpc
{
    public static ZRoutedRpc? instance;
    readonly Dictionary<string, Action<long, string>> handlers = new();
    public ZRoutedRpc() => instance = this;
    /// <summary>
    /// Every argument reaches the handler as a string cast to T, so only T = string works in this
    /// stub. The game's ZRoutedRpc deserializes typed arguments from a package instead.
    /// </summary>
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = (sender, arg) => handler(sender, (T)(object)arg);
    public void InvokeRoutedRPC(long target, string name, string arg) => Route(target, ZDOMan.GetSessionID(), name, arg, null);
    internal void Route(long target, long sender, string name, string arg, ZNetPeer? from)
    {
        long self = ZDOMan.GetSessionID(); var net = ZNet.instance!;
        foreach (var p in net.peers.Where(p => p != from && target != self && (target == 0 || !net.IsServer() || p.m_uid == target)))
        { var w = new BinaryWriter(p.m_socket!.GetStream()); w.Write(target); w.Write(sender); w.Write(name); w.Write(arg); w.Flush(); }
        if ((target == 0 || target == self) && handlers.TryGetValue(name, out var h)) h(sender, arg);
    }
}
