// Plain stand-in for Valheim's network objects (ZNetView, ZDO, ZPackage, ZNetScene) and its stable
// string hash: not Valheim's code. No networking: every view of one ZDO lives in this process, and
// an RPC reaches the handlers registered on all of them.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash that is the same in every run (djb2 with xor).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h = 5381;
            foreach (char c in str) h = (h * 33) ^ c;
            return h;
        }
    }
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public void Set(int hash, int value) { m_ints[hash] = value; }
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; }
    public int GetInt(int hash, int defaultValue) { return m_ints.TryGetValue(hash, out int v) ? v : defaultValue; }
    public float GetFloat(int hash, float defaultValue) { return m_floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public bool GetBool(int hash, bool defaultValue) { return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue; }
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

    public byte[] GetArray() { return m_stream.ToArray(); }

    public void Write(int data) { m_writer.Write(data); }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
}

public class ZNetView : MonoBehaviour
{
    private static readonly List<ZNetView> s_views = new List<ZNetView>();
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private ZDO m_zdo;
    private bool m_peer;

    private void Awake()
    {
        if (m_zdo == null) m_zdo = new ZDO();
        s_views.Add(this);
    }

    private void OnDestroy() { s_views.Remove(this); }

    /// For the host: before it wakes, this view shows an object that another peer owns.
    public void ShowPeerObject(ZDO zdo)
    {
        m_zdo = zdo;
        m_peer = true;
    }

    public bool IsValid() { return m_zdo != null && this != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && !m_peer; }

    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }

    // Delivered at once to every view of the same ZDO; each gets its own copy of a package.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        foreach (ZNetView view in s_views.ToArray())
        {
            if (view.m_zdo != m_zdo || !view.m_functions.TryGetValue(method, out Delegate f)) continue;
            var args = new object[parameters.Length + 1];
            args[0] = 0L;
            for (int i = 0; i < parameters.Length; i++)
            {
                args[i + 1] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
            }
            f.DynamicInvoke(args);
        }
    }

    public void Destroy() { UnityEngine.Object.Destroy(gameObject); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject p in m_prefabs)
        {
            if (p != null && p.name == name) return p;
        }
        return null;
    }
}
