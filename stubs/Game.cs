// Stand-in for the game (a host, not rebuilt): world records (ZDOs), the portal registry, scene instances,
// the console and the minimap, with just the members that the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public record struct ZDOID(long UserID, uint ID) { public override readonly string ToString() => $"{UserID}:{ID}"; }
public static class ZDOVars { public static readonly string s_tag = "tag"; }
public static class StringExtensionMethods { public static int GetStableHashCode(this string s) => s.Aggregate(5381, (h, c) => h * 33 ^ c); }
public class ZDO(ZDOID id, int prefab, Vector3 position)
{
    public readonly ZDOID m_uid = id; public bool Persistent = true; long owner; readonly Dictionary<string, object> vars = new();
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public int GetSectorIndex() => Math.Clamp((int)Math.Floor(position.x / 64) + 50, 0, 99) + 100 * Math.Clamp((int)Math.Floor(position.z / 64) + 50, 0, 99);
    public void Set(string key, object value) => vars[key] = value;
    public int GetInt(string key, int fallback = 0) => vars.TryGetValue(key, out var v) ? (int)v : fallback;
    public string GetString(string key, string fallback = "") => vars.TryGetValue(key, out var v) ? (string)v : fallback;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
}
public class ZDOMan
{
    public static ZDOMan? instance; static long session;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public readonly List<ZDO>?[] m_objectsBySector = new List<ZDO>[10000];
    public readonly Dictionary<int, List<ZDO>> m_portalObjects = new();
    public ZDOMan(long sessionId) { instance = this; session = sessionId; }
    public static long GetSessionID() => session;
    public ZDO? GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void AddZDO(ZDO z) { m_objectsByID[z.m_uid] = z; (m_objectsBySector[z.GetSectorIndex()] ??= new()).Add(z); }
    public void DestroyZDO(ZDO z)
    {
        if (z.GetOwner() != session) return;
        m_objectsByID.Remove(z.m_uid); m_objectsBySector[z.GetSectorIndex()]?.Remove(z);
        foreach (var v in Resources.FindObjectsOfTypeAll<ZNetView>().Where(v => v.m_zdo == z)) UnityEngine.Object.Destroy(v.gameObject);
    }
}
public class ZNetScene
{
    public static ZNetScene? instance; public readonly Dictionary<ZDO, ZNetView> m_instances = new();
    public ZNetScene() => instance = this;
    public ZNetView? FindInstance(ZDO z) => m_instances.TryGetValue(z, out var v) && v != null ? v : null;
}
public class ZNetView : MonoBehaviour
{
    public ZDO? m_zdo;
    public ZDO GetZDO() => m_zdo!;
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
}
public class TeleportWorld : MonoBehaviour { public ZNetView m_nview; }
public class Game : MonoBehaviour
{
    public static Game? instance;
    public readonly List<int> PortalPrefabHash = new[] { "portal_wood", "portal_stone", "portal" }.Select(p => p.GetStableHashCode()).ToList();
    void Awake() => instance = this;
}
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap? instance; public MapMode m_mode = MapMode.Small;
    void Awake() => instance = this;
    /// <summary>
    /// This stub only stores the mode. The game's Minimap also shows or hides the map panels.
    /// </summary>
    public void SetMapMode(MapMode mode) => m_mode = mode;
}
public class Console
{
    public static Console? instance;
    public Console() => instance = this;
    public void Print(string text) => System.Console.WriteLine(text);
    /// <summary>
    /// Only commands added through Jotunn's CommandManager run here, unlike the game's console,
    /// which also has its own built-in commands.
    /// </summary>
    public void TryRunCommand(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (Jotunn.Managers.CommandManager.Instance.commands.TryGetValue(words[0], out var c)) c.Run(words.Skip(1).ToArray());
        else Print($"Unknown command: {words[0]}");
    }
}
