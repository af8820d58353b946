// Stand-in for the game's networking: sockets that keep every package sent through them, ZRpc
// (calls by method hash over one socket), ZRoutedRpc (calls routed by peer id through the server)
// and the peer a socket belongs to. Nothing leaves the process: a run reads what a socket was sent
// and hands in what a peer would have sent.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    int GetCurrentSendRate();
    bool IsHost();
    void Dispose();
    bool GotNewData();
    void Close();
    string GetEndPointString();
    string GetHostName();
}

/// <summary>A socket that keeps a copy of every package sent through it, and gives back what a run queues as received.</summary>
public partial class ZSocketStandIn : ISocket
{
    public readonly List<byte[]> Sent = new List<byte[]>();
    public readonly Queue<ZPackage> Incoming = new Queue<ZPackage>();
    public bool Connected = true;
    public string HostName = "127.0.0.1";
    public int QueuedBytes;

    public virtual bool IsConnected() => Connected;
    public virtual void Send(ZPackage pkg) => Sent.Add(pkg.GetArray());
    public ZPackage Recv() => Incoming.Count > 0 ? Incoming.Dequeue() : null;
    public virtual int GetSendQueueSize() => QueuedBytes;
    public int GetCurrentSendRate() => 0;
    public bool IsHost() => false;
    public void Dispose() => Connected = false;
    public bool GotNewData() => Incoming.Count > 0;
    public void Close() => Connected = false;
    public string GetEndPointString() => HostName;
    public virtual string GetHostName() => HostName;
}

public partial class ZRpc : IDisposable
{
    public static bool m_DEBUG;
    public readonly ISocket m_socket;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public int m_sentPackages;
    public int m_sentData;

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket.IsConnected();
    public void Dispose() => m_socket.Dispose();

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, W>(string name, Action<ZRpc, T, U, V, W> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        if (m_DEBUG) pkg.Write(method);
        Serialize(parameters, ref pkg);
        SendPackage(pkg);
    }

    public void SendPackage(ZPackage pkg)
    {
        m_sentPackages++;
        m_sentData += pkg.Size();
        m_socket.Send(pkg);
    }

    /// <summary>Handles one package as if it came over the socket: the method hash, then its arguments.</summary>
    public void HandlePackage(ZPackage pkg)
    {
        // The game's ZRpc reads a hash of 0 as a ping package and answers it; this stub looks 0 up
        // like any other method hash.
        int hash = pkg.ReadInt();
        if (m_DEBUG) pkg.ReadString();
        if (!m_functions.TryGetValue(hash, out Delegate f)) return;
        f.DynamicInvoke(Deserialize(this, f.Method.GetParameters(), pkg));
    }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object p in parameters) WriteValue(pkg, p);
    }

    internal static void WriteValue(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector2i v: pkg.Write(v); break;
            case List<string> v: pkg.Write(v.Count); foreach (string s in v) pkg.Write(s); break;
            default: throw new ArgumentException("ZRpc cannot send a " + (p == null ? "null" : p.GetType().Name));
        }
    }

    internal static object ReadValue(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector2i)) return pkg.ReadVector2i();
        if (t == typeof(List<string>))
        {
            List<string> list = new List<string>();
            for (int n = pkg.ReadInt(); n > 0; n--) list.Add(pkg.ReadString());
            return list;
        }
        throw new ArgumentException("ZRpc cannot read a " + t.Name);
    }

    // The first parameter is the caller (this rpc, or the sender's id for a routed call).
    internal static object[] Deserialize(object caller, ParameterInfo[] ps, ZPackage pkg)
    {
        object[] args = new object[ps.Length];
        args[0] = caller;
        for (int i = 1; i < args.Length; i++) args[i] = ReadValue(pkg, ps[i].ParameterType);
        return args;
    }
}

public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = string.Empty;
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 GetRefPos() => m_refPos;
    public void Dispose() => m_rpc.Dispose();
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public readonly bool m_server;
    long m_id;
    int m_rpcMsgID = 1;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>Calls this process routed on to others (or, on a client, sent to the server) through RouteRPC, kept for a run to read.</summary>
    public readonly List<RoutedRPCData> Routed = new List<RoutedRPCData>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    long GetServerPeerID()
    {
        if (m_server) return m_id;
        foreach (ZNetPeer p in m_peers) if (p.m_server) return p.m_uid;
        return 0L;
    }

    // The server passes a call on to its target, or to everybody but its sender; a client sends
    // everything to the server.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RouteRPC(RoutedRPCData rpcData)
    {
        Routed.Add(rpcData);
        ZPackage pkg = new ZPackage();
        rpcData.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            bool send = m_server
                ? peer.m_uid != rpcData.m_senderPeerID && (rpcData.m_targetPeerID == Everybody || rpcData.m_targetPeerID == peer.m_uid)
                : peer.m_server;
            if (send) peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        HandIn(data);
    }

    /// <summary>A routed call arriving from a peer: handled here when addressed to this process, routed on by a server.</summary>
    public void HandIn(RoutedRPCData data)
    {
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    /// <summary>Hands in a call as if the peer with this id had sent it: read from the bytes it came in.</summary>
    public void HandIn(long senderPeerID, long targetPeerID, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = senderPeerID + m_rpcMsgID++,
            m_senderPeerID = senderPeerID,
            m_targetPeerID = targetPeerID,
            m_targetZDO = ZDOID.None,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        pkg.SetPos(0);
        RPC_RoutedRPC(null, pkg);
    }

    void HandleRoutedRPC(RoutedRPCData data)
    {
        // The game hands a call with a target ZDO on to that object's view; this stub ignores
        // m_targetZDO and looks the hash up among its own registered functions.
        if (!m_functions.TryGetValue(data.m_methodHash, out Delegate f)) return;
        data.m_parameters.SetPos(0);
        object[] args = ZRpc.Deserialize(data.m_senderPeerID, f.Method.GetParameters(), data.m_parameters);
        f.DynamicInvoke(args);
    }
}
