// Stand-in for Unity's engine (a host, not rebuilt): objects, components, transforms, a real-time clock,
// coroutines and one frame step (Update on live behaviours, then coroutines whose wait is over).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine;
public class Object
{
    static int next; readonly int id = ++next; internal bool dead; internal static readonly List<Object> live = new();
    public int GetInstanceID() => id;
    internal void Send(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    /// <summary>
    /// Destroy takes effect at once here: OnDestroy runs and the object drops out of lookups and ==
    /// null checks immediately, whereas Unity destroys objects after the current frame's Update.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (o.dead) return;
        o.dead = true; live.Remove(o); o.Send("OnDestroy");
        if (o is GameObject g) foreach (var c in g.components) Destroy(c);
    }
    public static bool operator ==(Object? a, Object? b) => a is null || a.dead ? b is null || b.dead : ReferenceEquals(a, b);
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? o) => o is Object b && this == b;
    public override int GetHashCode() => id;
}
public class GameObject : Object
{
    internal readonly List<Component> components = new();
    public readonly Transform transform;
    public GameObject(string name) { live.Add(this); transform = AddComponent<Transform>(); }
    public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; components.Add(c); live.Add(c); c.Send("Awake"); return c; }
}
public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T? GetComponentInParent<T>() where T : Component
    {
        for (var t = transform; t != null; t = t.parent) if (t.gameObject.components.OfType<T>().FirstOrDefault() is T c && c != null) return c;
        return null;
    }
}
public class Transform : Component
{
    public Vector3 position; internal Transform? parent;
    public void SetParent(Transform? p, bool worldPositionStays) => parent = p;
}
public class MonoBehaviour : Component
{
    static readonly List<(MonoBehaviour owner, IEnumerator routine, double at)> routines = new();
    static double Wake(object? wait) => Time.realtimeSinceStartup + (wait is WaitForSeconds w ? w.seconds : 0);
    public void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) routines.Add((this, routine, Wake(routine.Current))); }
    public static void Step()
    {
        foreach (var b in live.OfType<MonoBehaviour>().ToList()) if (b != null) b.Send("Update");
        foreach (var r in routines.Where(r => r.at <= Time.realtimeSinceStartup).ToList())
        { routines.Remove(r); if (r.owner != null && r.routine.MoveNext()) routines.Add((r.owner, r.routine, Wake(r.routine.Current))); }
    }
}
public class WaitForSeconds(float seconds) { internal readonly float seconds = seconds; }
public record struct Vector3(float x, float y, float z) { public override readonly string ToString() => $"({x:F2}, {y:F2}, {z:F2})"; }
public static class Time { static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew(); public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds; }
public static class Resources { public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray(); }
