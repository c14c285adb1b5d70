// Stand-in for the game's network layer (ZNet, ZDO, ZDOID, ZDOMan, ZNetView, ZNetScene): no
// sockets. The local peer owns what it creates; other peers are plain data. An RPC to the local
// peer runs its handler at once; one to another peer is recorded in ZNet.Sent, and a test hands
// in a call as if it came from another peer with ZNetView.Deliver.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>One call sent to another peer.</summary>
    public sealed class SentCall
    {
        public long Target;
        public ZDOID Object;
        public string Method;
        public object[] Args;
        public override string ToString() => Method + "(" + string.Join(", ", Args) + ") to " + Target;
    }

    /// <summary>Calls sent to other peers, oldest first.</summary>
    public static readonly List<SentCall> Sent = new List<SentCall>();

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    /// <summary>The other peers in the session.</summary>
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>Raised when the world has been written to its save file.</summary>
    public static event Action WorldSaveFinished;
    private bool m_saving;
    /// <summary>Whether this game hosts the world; when not, m_serverPeerID is the host.</summary>
    public bool m_isServer = true;
    public long m_serverPeerID;
    public bool m_isAdmin;
    public long m_worldUID = 4242;
    public string m_worldName = "World";
    private double m_netTime;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
    public long GetServerPeerID() => m_isServer ? ZDOMan.GetSessionID() : m_serverPeerID;
    public int GetPeerConnections() => m_peers.Count;
    public int GetNrOfPlayers() => 1 + m_peers.Count;
    public static long GetUID() => ZDOMan.GetSessionID();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public bool IsSaving() => m_saving;

    /// <summary>Saves the character, and the world when this game hosts it.</summary>
    public void SaveWorldAndPlayerProfiles()
    {
        Game.instance?.SavePlayerProfile(false, false);
        if (!m_isServer) return;
        m_saving = true;
        try { SaveSystem.WriteSave(SaveDataType.World, m_worldName, BitConverter.GetBytes(GetTimeSeconds())); }
        finally { m_saving = false; }
        WorldSaveFinished?.Invoke();
    }

    /// <summary>Sends the periodic state to the peers.</summary>
    private void SendPeriodicData(float dt) { }
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;

    /// <summary>Everyone in the session, this player first.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        Player me = Player.m_localPlayer;
        if (me != null)
            list.Add(new PlayerInfo { m_name = me.GetPlayerName(), m_characterID = me.GetZDOID(), m_publicPosition = true, m_position = me.transform.position });
        list.AddRange(m_peers.Select(p => new PlayerInfo
            { m_name = p.m_playerName, m_characterID = p.m_characterID, m_publicPosition = p.m_publicRefPos, m_position = p.m_refPos }));
        return list;
    }
    private void Update() { m_netTime += Time.deltaTime; }

    /// <summary>The world's clock in seconds; it runs with the game clock.</summary>
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double seconds) => m_netTime = seconds;
}

/// <summary>Another game in the session: its id, player, and where it shares its position.</summary>
public class ZNetPeer
{
    public class Socket
    {
        public string m_endPoint = "127.0.0.1";
        public string GetEndPointString() => m_endPoint;
    }

    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public bool m_publicRefPos;
    public Vector3 m_refPos;
    /// <summary>The peer's connection; null once it dropped.</summary>
    public object m_rpc = new object();
    public Socket m_socket = new Socket();

    public ZNetPeer(long uid, string playerName)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_characterID = new ZDOID(uid, 1);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
    public long UserID { get; }
    public uint ID { get; }
    public static readonly ZDOID None = new ZDOID(0, 0);
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A networked object's data: values by key, an owner, and a revision that goes up on every change.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    private long _owner;

    public ZDOID m_uid;
    public uint DataRevision { get; private set; }

    public long GetOwner() => _owner;
    public bool HasOwner() => _owner != 0;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (_owner == uid) return;
        _owner = uid;
    }

    private T Get<T>(string name, T defaultValue) => _values.TryGetValue(Key<T>(name), out object v) ? (T)v : defaultValue;
    private void Put<T>(string name, T value)
    {
        string key = Key<T>(name);
        if (_values.TryGetValue(key, out object old) && Equals(old, value)) return;
        _values[key] = value;
        DataRevision++;
    }
    private static string Key<T>(string name) => typeof(T).Name + ":" + name;

    public void Set(string name, string value) => Put(name, value);
    public void Set(string name, int value) => Put(name, value);
    public void Set(string name, long value) => Put(name, value);
    public void Set(string name, float value) => Put(name, value);
    public void Set(string name, bool value) => Put(name, value);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    private static readonly long s_sessionID = 1;
    private uint _nextID;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();

    /// <summary>The local peer's session id.</summary>
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++_nextID) };
        zdo.SetOwner(s_sessionID);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Sends the changed objects to the peers.</summary>
    private void SendZDOToPeers2(float dt) { }

    /// <summary>Sends an object's data to a peer at once; recorded like any other call to another peer.</summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        if (peerID != s_sessionID) ZNet.Sent.Add(new ZNet.SentCall { Target = peerID, Object = id, Method = "ForceSendZDO", Args = new object[0] });
    }
}

/// <summary>Ties a GameObject to its ZDO and carries its RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>While set, new views get no ZDO (used for placement ghosts).</summary>
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (!IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>Calls a method on the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    /// <summary>Calls a method on one peer, or on every peer with Everybody.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetID == self || targetID == Everybody) Deliver(self, method, parameters);
        if (targetID != self) ZNet.Sent.Add(new ZNet.SentCall { Target = targetID, Object = m_zdo.m_uid, Method = method, Args = parameters });
    }

    /// <summary>Runs a registered handler as if the call came from the peer sender.</summary>
    public void Deliver(long sender, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f)) f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}
