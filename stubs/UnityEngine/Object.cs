// Stand-in for Unity's engine (UnityEngine.dll): objects, their "null" once destroyed, destruction at
// the end of a frame, Instantiate as a deep copy, and the frame loop the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // identity is the reference, as in the engine
    public class Object
    {
        // Every object that exists and is not destroyed: scene objects, prefabs and assets.
        private static readonly HashSet<Object> Live = new HashSet<Object>();

        private string _name = "";
        [NonSerialized] internal bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        internal static IEnumerable<Object> AllLive => Live;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroyed at the end of the frame in which <paramref name="t"/> seconds have passed.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) Engine.Pending.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>This stand-in loads no scenes, so every object already outlives them.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>Copies the hierarchy of a GameObject or component; the copy keeps its local pose under <paramref name="parent"/>.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);
    }
#pragma warning restore CS0660, CS0661

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>The engine's player loop, driven by the host one frame per call.</summary>
    public static class Engine
    {
        internal static readonly List<(Object obj, float due)> Pending = new List<(Object, float)>();

        /// <summary>
        /// Advances the clock by <paramref name="deltaTime"/>, runs Start once for behaviours that have
        /// not started, then Update and LateUpdate on every active and enabled behaviour, then the
        /// destructions that are due.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<MonoBehaviour> running = Object.AllLive.OfType<MonoBehaviour>().Where(b => b.IsRunning).ToList();
            foreach (MonoBehaviour b in running.Where(b => !b.started && b.IsRunning))
            {
                b.started = true;
                b.Send("Start");
            }
            foreach (MonoBehaviour b in running.Where(b => b.IsRunning)) b.Send("Update");
            foreach (MonoBehaviour b in running.Where(b => b.IsRunning)) b.Send("LateUpdate");

            // Objects destroyed by an OnDestroy go in the same frame.
            List<(Object obj, float due)> due;
            while ((due = Pending.Where(p => p.due <= Time.time).ToList()).Count > 0)
            {
                Pending.RemoveAll(p => p.due <= Time.time);
                foreach ((Object obj, float _) in due)
                    if (obj) obj.DestroyNow();
            }
        }
    }

    /// <summary>
    /// Instantiate: copies a GameObject tree with every component. Engine components copy all their
    /// data; scripts and plain [Serializable] classes copy their public fields, deep for arrays, lists
    /// and those classes. References into the copied tree point at the copies.
    /// </summary>
    internal static class Cloner
    {
        private sealed class Identity : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        public static Object Clone(Object original, Transform parent)
        {
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null) throw new NotSupportedException("This stand-in instantiates GameObjects and components only.");
            var map = new Dictionary<object, object>(new Identity());
            var pairs = new List<(Component, Component)>();
            GameObject copy = CopyTree(root, map, pairs);
            copy.name = root.name + "(Clone)";
            foreach ((Component src, Component dst) in pairs)
                foreach (FieldInfo f in CopiedFields(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src), map));
            copy.transform.SetParent(parent, false);
            copy.SetActive(root.activeSelf);
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            // Built inactive, so no behaviour wakes before its fields are copied.
            var dst = new GameObject(src.name) { layer = src.layer };
            dst.SetActive(false);
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components.Where(c => !(c is Transform)))
            {
                var d = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.Attach(d);
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map, pairs);
                childCopy.transform.SetParent(dst.transform, false);
                childCopy.SetActive(child.gameObject.activeSelf);
            }
            return dst;
        }

        private static IEnumerable<FieldInfo> CopiedFields(Type t)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type k = t; k != null && k != typeof(Component) && k != typeof(object); k = k.BaseType)
                foreach (FieldInfo f in k.GetFields(flags))
                    if (!f.IsNotSerialized && (k.Assembly == typeof(Object).Assembly || f.IsPublic && !f.IsInitOnly))
                        yield return f;
        }

        private static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsValueType || value is string) return value;
            if (map.TryGetValue(value, out object seen)) return seen;
            if (value is Array a)
            {
                Array c = Array.CreateInstance(t.GetElementType(), a.Length);
                map[value] = c;
                for (int i = 0; i < a.Length; i++) c.SetValue(Copy(a.GetValue(i), map), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                map[value] = l;
                foreach (object item in (IList)value) l.Add(Copy(item, map));
                return l;
            }
            // A particle system keeps its module values in such a dictionary.
            if (value is Dictionary<string, object> d) return new Dictionary<string, object>(d);
            if (t.IsSerializable && t.Assembly != typeof(object).Assembly && t.Assembly != typeof(Object).Assembly)
            {
                object c = Activator.CreateInstance(t, true);
                map[value] = c;
                foreach (FieldInfo f in CopiedFields(t)) f.SetValue(c, Copy(f.GetValue(value), map));
                return c;
            }
            return value;
        }
    }
}
