// Stand-in for the game's networking and scene registry: ZDO, ZDOID, ZNetView, ZNet, ZNetScene, ObjectDB,
// the string hash extension and Utils.GetPrefabName. One game is simulated: its peer id is ZNet.GetUID().
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID();
}

// A networked object's state: values per key hash (each type kept apart, as the game does), pose and owner.
public class ZDO
{
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    public uint DataRevision { get; private set; }

    private T Get<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue((typeof(T), hash), out object v) ? (T)v : defaultValue;
    }

    private void Put<T>(int hash, T value)
    {
        m_values[(typeof(T), hash)] = value;
        DataRevision++;
    }

    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(hash, defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Get(hash, defaultValue); }
    public void Set(int hash, float value) { Put(hash, value); }
    public void Set(int hash, int value, bool okForNotOwner = false) { Put(hash, value); }
    public void Set(int hash, long value) { Put(hash, value); }
    public void Set(int hash, Vector3 value) { Put(hash, value); }
    public void Set(int hash, Quaternion value) { Put(hash, value); }

    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }

    // A pose change is a data change too.
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        DataRevision++;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
        DataRevision++;
    }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool HasOwner() { return m_owner != 0L; }
}

// The view of a networked object: makes its ZDO when it awakes in a world (a prefab never does) and routes RPCs.
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private Dictionary<string, Action<long, object[]>> m_functions;

    private void Awake()
    {
        m_functions = new Dictionary<string, Action<long, object[]>>();
        if (ZNet.instance == null)
        {
            return;
        }

        m_zdo = new ZDO();
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
        m_zdo.SetOwner(ZNet.GetUID());
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID(); }

    public void ClaimOwnership()
    {
        if (m_zdo != null && !IsOwner())
        {
            m_zdo.SetOwner(ZNet.GetUID());
        }
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, p) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, p) => f(sender, (T)p[0]);
    }

    // To the ZDO's owner. Only this game is simulated, so a call owned elsewhere goes nowhere here.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsOwner())
        {
            Handle(method, parameters);
        }
    }

    // To one peer: only this game's peer is here.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (targetID == ZNet.GetUID())
        {
            Handle(method, parameters);
        }
    }

    private void Handle(string method, object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method, out Action<long, object[]> f))
        {
            f(ZNet.GetUID(), parameters);
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake()
    {
        instance = this;
    }

    // This game's peer id.
    public static long GetUID() { return 1L; }
    public bool IsDedicated() { return false; }
    // The server's clock: the world's own time, which was m_worldTime when this game joined it.
    public double m_worldTime;
    public double GetTimeSeconds() { return m_worldTime + Time.timeAsDouble; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(p => p != null && p.name == name);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(p => p != null && p.name == name);
    }
}

public static class StringExtensionMethods
{
    // The classic two-accumulator string hash: the same in every process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381;
            int b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1)
                {
                    break;
                }

                b = ((b << 5) + b) ^ str[i + 1];
            }

            return a + b * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
