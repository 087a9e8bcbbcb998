// Stand-in for Valheim's network layer (ZNet, ZDO, ZRoutedRpc, ZNetScene...): everything lives in one process, no sockets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>
/// Runs the networking layer inside one process. ZNet's Awake creates ZDOMan and ZRoutedRpc, so a
/// ZNetView woken before it gets no ZDO. ZDOMan hands out ZDOs tagged with the session ID, and
/// ownership means the ZDO's user ID equals that session ID. Routed calls reach only local
/// handlers, and tests inject remote ones through Deliver.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a: same value on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return h;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default(ZDOID);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode(), s_playerName = "playerName".GetStableHashCode();
}

// Networked object data: typed values keyed by the name's stable hash (bools are kept as ints).
public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    readonly Dictionary<(int, Type), object> m_data = new Dictionary<(int, Type), object>();

    public ZDO(ZDOID uid, int prefab) { m_uid = uid; m_prefab = prefab; }

    T Get<T>(int hash, T defaultValue) => m_data.TryGetValue((hash, typeof(T)), out object v) ? (T)v : defaultValue;
    void Put<T>(int hash, T value) => m_data[(hash, typeof(T))] = value;

    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
}

// Holds every ZDO of the world, whether an object is loaded for it or not.
public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID;
    static readonly System.Random s_random = new System.Random();
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid;

    public ZDOMan()
    {
        instance = this;
        if (s_sessionID == 0L) s_sessionID = s_random.Next(1, int.MaxValue);
    }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(int prefab, long userID = 0L)
    {
        ZDO zdo = new ZDO(new ZDOID(userID != 0L ? userID : s_sessionID, ++m_nextUid), prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    // Adds one more matching ZDO a call, as a walk over the world would; true once all are handed over.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = m_objectsByID.Values.Where(z => z.m_prefab == hash).ToList();
        if (index < all.Count) zdos.Add(all[index++]);
        return index >= all.Count;
    }
}

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    ZDO m_zdo;

    // Takes the ZDO handed over by the host (m_initZDO) or a new one from ZDOMan.
    void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = m_initZDO ?? ZDOMan.instance?.CreateNewZDO(GetPrefabName().GetStableHashCode());
        m_initZDO = null;
    }
    public ZDO GetZDO() => m_zdo;
    // The peer that created the object's ZDO owns it.
    public bool IsOwner() => m_zdo != null && m_zdo.m_uid.UserID == ZDOMan.GetSessionID();
    public string GetPrefabName() { string n = gameObject.name; int i = n.IndexOf('('); return (i < 0 ? n : n.Substring(0, i)).Trim(); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(NoInlining)] void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public bool m_server;
    public ZNetPeer(long uid, string playerName, bool server = false) { m_uid = uid; m_playerName = playerName; m_server = server; }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; }

    public static ZNet instance;
    public bool m_isServer = true, m_isDedicated;
    public string m_worldName = "World", m_serverHost = "";
    public int m_serverPort;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();

    void Awake() { instance = this; new ZDOMan(); new ZRoutedRpc(); }
    void OnDestroy() { if (instance != this) return; instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null; }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => ZDOMan.GetSessionID();
    public string GetWorldName() => m_worldName;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_peers.Find(p => p.m_server);
    public int GetNrOfPlayers() => GetPlayerList().Count;

    // The local player (unless dedicated) plus one entry per connected peer.
    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (!m_isDedicated && local != null) list.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_characterID = local.GetZDOID() });
        foreach (ZNetPeer p in m_peers) list.Add(new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID });
        return list;
    }

    /// <summary>
    /// Only drops the peer from m_peers; unlike the game, no connection is closed and nobody is
    /// notified.
    /// </summary>
    [MethodImpl(NoInlining)] public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);
    /// <summary>
    /// The save argument is ignored, so no world is written, unlike the game's shutdown.
    /// </summary>
    [MethodImpl(NoInlining)] public void Shutdown(bool save = true) { foreach (ZNetPeer p in m_peers.ToArray()) Disconnect(p); }
}

// Routed RPCs inside one process: calls for everybody or for this peer run the local handler at once;
// every call is also kept in m_sent, and Deliver() runs a handler as if another peer had sent it.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly List<(long target, string method, object[] args)> m_sent = new List<(long, string, object[])>();
    readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc() => instance = this;

    static T Arg<T>(object[] a, int i) => a[i] is T t ? t : (T)Convert.ChangeType(a[i], typeof(T));
    public void Register(string name, Action<long> f) => m_functions.Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, (s, a) => f(s, Arg<T>(a, 0)));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name, (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2)));

    public long GetServerPeerID()
    {
        ZNet net = ZNet.instance;
        if (net == null || net.IsServer()) return ZDOMan.GetSessionID();
        ZNetPeer server = net.GetServerPeer();
        return server != null ? server.m_uid : 0L;
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_sent.Add((targetPeerID, methodName, parameters));
        long self = ZDOMan.GetSessionID();
        // Unlike the game, nothing reaches another peer: a call aimed at any other peer ID is only
        // recorded in m_sent.
        if (targetPeerID == Everybody || targetPeerID == self) Deliver(self, methodName, parameters);
    }

    public void Deliver(long senderId, string method, params object[] args)
    {
        if (m_functions.TryGetValue(method, out Action<long, object[]> f)) f(senderId, args);
    }
}

public class ZSyncTransform : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
