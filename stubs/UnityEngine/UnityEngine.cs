// Plain stand-in for the Unity engine: only the members that the plug-in and the game's
// stand-in use, with the object lifetime, messages, frame loop and Invoke that their jobs need.
// Nothing is rendered.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable 660, 661
    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = !ReferenceEquals(a, null) && !a.destroyed, aliveB = !ReferenceEquals(b, null) && !b.destroyed;
            return aliveA || aliveB ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Runs OnDisable and OnDestroy at once; a GameObject takes its components and children along.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.enabled) c.Send("OnDisable");
                c.Send("OnDestroy");
                c.gameObject.components.Remove(c);
                MonoBehaviour.live.Remove(c as MonoBehaviour);
            }
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // Runs Awake, then OnEnable; Start waits for the next frame.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this, name = name };
            components.Add(c);
            if (c is MonoBehaviour b) MonoBehaviour.live.Add(b);
            c.Send("Awake");
            c.Send("OnEnable");
            return c;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        // A message is a method of that name on the component's class or a base class, of any
        // visibility.
        internal void Send(string message)
        {
            for (System.Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        // Positions are kept in world space, so a move keeps them whatever worldPositionStays says.
        public Vector3 position;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (this.parent != null) this.parent.children.Remove(this);
            this.parent = parent;
            if (parent != null) parent.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set { if (_enabled != value) { _enabled = value; Send(value ? "OnEnable" : "OnDisable"); } }
        }

        public bool isActiveAndEnabled { get { return _enabled && !destroyed; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour target, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        internal bool started;

        public void Invoke(string methodName, float time) { invokes.Add((this, methodName, Time.time + time)); }

        public void CancelInvoke(string methodName) { invokes.RemoveAll(i => i.target == this && i.method == methodName); }
    }

    public class ReflectionProbe : Behaviour { }

    public static class Time
    {
        public static float time, deltaTime;

        // One frame: the clock moves on, new behaviours start, live enabled ones update, then the
        // Invokes that have come due run.
        public static void Step(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            foreach (MonoBehaviour b in MonoBehaviour.live.ToArray())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Send("Start"); }
            foreach (MonoBehaviour b in MonoBehaviour.live.ToArray())
                if (b.isActiveAndEnabled) b.Send("Update");
            foreach (var due in MonoBehaviour.invokes.Where(i => i.at <= time).ToArray())
            {
                MonoBehaviour.invokes.Remove(due);
                if (due.target != null) due.target.Send(due.method);
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct Quaternion { }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
    }
}
