// Stand-in for the game's network layer (ZNet, ZNetScene, ZNetView, ZDO, ZRoutedRpc, ZPackage), written for this
// project: one client that is also the server; the world clock runs with the frames, packages really serialise, and
// routed calls to Everybody reach this client's handlers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime;
    private ZRoutedRpc m_routedRpc;
    /// <summary>
    /// The id is fixed at 1 here, unlike the game, where each session gets its own id.
    /// </summary>
    private readonly long m_uid = 1;

    private void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc(m_uid);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
    }

    private void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public long GetUID() => m_uid;
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;

    private readonly long m_id;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f)
        => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)Receive(args[0]));

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);

    /// <summary>Only this client is connected, so a call to Everybody or to this client runs here.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != m_id) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, object[]> f)) f(m_id, parameters);
    }

    // A package arrives as its bytes, so the handler reads it from the start.
    private static object Receive(object arg) => arg is ZPackage pkg ? new ZPackage(pkg.GetArray()) : arg;
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;

    public ZDO(long owner) => m_owner = owner;

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == (ZNet.instance != null ? ZNet.instance.GetUID() : 0);

    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;

    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);

    private T Get<T>(string name, T defaultValue)
        => m_values.TryGetValue(name.GetStableHashCode(), out object v) && v is T t ? t : defaultValue;
}

/// <summary>Ties a world object to its networked data; the object is created here, so this client owns it.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO(ZNet.instance != null ? ZNet.instance.GetUID() : 0);

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.instance != null ? ZNet.instance.GetUID() : 0);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(go => go != null && go.name == name);
}
