// Stand-in for the game engine's player loop: message dispatch (Awake, OnEnable, Start, Update,
// LateUpdate, OnDisable, OnDestroy, OnApplicationFocus), fixed-step frames, coroutines, deferred Destroy,
// Instantiate's hierarchy clone (serialized fields and persistent listeners, pointed at the
// clone's own objects) and the main-thread queue that HTTP replies arrive on.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
        internal Coroutine waitFor;
        internal int lastFrame = -1;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> updaters = new List<MonoBehaviour>();
        private static readonly List<Behaviour> pendingStart = new List<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly ConcurrentQueue<Action> mainThread = new ConcurrentQueue<Action>();
        private static readonly List<Task> inFlight = new List<Task>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static bool focusSent;

        /// <summary>Exceptions the scripts threw inside messages, callbacks and coroutines; logged as the engine does.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static int frameCount { get; private set; }

        public static bool quitRequested { get; internal set; }

        internal static void Register(GameObject go) { objects.Add(go); }

        /// <summary>Removes item itself: the engine's equality makes all destroyed objects equal.</summary>
        internal static void RemoveSame<T>(List<T> list, T item) where T : class
        {
            int index = list.FindIndex(x => ReferenceEquals(x, item));
            if (index >= 0) list.RemoveAt(index);
        }

        internal static IEnumerable<GameObject> AllObjects() { return objects.Where(o => !o.destroyed).ToList(); }

        public static IEnumerable<GameObject> Roots() { return AllObjects().Where(o => o.transform.parent is null); }

        /// <summary>Destroys every object at once and clears time, queues and input: a fresh, empty scene.</summary>
        public static void ResetScene()
        {
            foreach (GameObject go in Roots().ToList()) DestroyNow(go);
            objects.Clear();
            updaters.Clear();
            pendingStart.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            while (mainThread.TryDequeue(out _)) { }
            lock (inFlight) inFlight.Clear();
            Exceptions.Clear();
            focusSent = false;
            quitRequested = false;
            frameCount = 0;
            Time.time = 0;
            Input.pressed.Clear();
        }

        public static void RunOnMainThread(Action action) { mainThread.Enqueue(action); }

        internal static void TrackRequest(Task task) { lock (inFlight) inFlight.Add(task); }

        private static MethodInfo Message(Type type, string name)
        {
            if (!messages.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == (name == "OnApplicationFocus" ? 1 : 0));
                }
                messages[(type, name)] = method;
            }
            return method;
        }

        internal static void Send(Component target, string name, params object[] args)
        {
            MethodInfo method = Message(target.GetType(), name);
            if (method == null) return;
            // A message written as an IEnumerator method, such as a Start that yields, is only
            // invoked here, so its body never runs; Unity would start such a Start as a coroutine
            // instead.
            Guard(() => method.Invoke(target, args.Length == 0 ? null : args));
        }

        /// <summary>Runs a script callback the way the engine does: an exception is logged and play goes on.</summary>
        public static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Exceptions.Add(inner);
                Debug.LogError(inner.ToString());
            }
        }

        internal static void Awaken(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour mb && (Message(c.GetType(), "Update") != null || Message(c.GetType(), "LateUpdate") != null))
                    updaters.Add(mb);
                Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy)
            {
                Send(c, "OnEnable");
                QueueStart(b);
            }
        }

        internal static void QueueStart(Behaviour b)
        {
            if (b is MonoBehaviour mb && !mb.started && !pendingStart.Exists(p => ReferenceEquals(p, b))) pendingStart.Add(b);
        }

        internal static void ChangeActivation(GameObject go, bool nowActive)
        {
            if (nowActive)
            {
                foreach (Component c in go.components.ToList())
                {
                    if (!go.activeInHierarchy) return;
                    Awaken(c);
                }
                foreach (Transform child in go.transform.children.ToList())
                    if (child.gameObject.active && go.activeInHierarchy) ChangeActivation(child.gameObject, true);
            }
            else
            {
                foreach (Transform child in go.transform.children.ToList())
                    if (child.gameObject.active) ChangeActivation(child.gameObject, false);
                foreach (Component c in go.components.ToList())
                {
                    if (c is MonoBehaviour mb) StopCoroutines(mb);
                    if (c.awoken && c is Behaviour b && b.enabled) Send(c, "OnDisable");
                }
            }
        }

        internal static void DestroyLater(Object obj)
        {
            if (!pendingDestroy.Exists(p => ReferenceEquals(p, obj))) pendingDestroy.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            // Any Object that is neither a GameObject nor a non-Transform Component, a Transform
            // included, is only flagged destroyed below, whereas Unity refuses to destroy a
            // Transform and logs an error.
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) ChangeActivation(go, false);
                MarkDestroyed(go);
                Transform parent = go.transform.parent;
                if (!(parent is null)) RemoveSame(parent.children, go.transform);
                go.transform.parentTransform = null;
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour mb) StopCoroutines(mb);
                if (c.awoken && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnDisable");
                if (c.awoken) Send(c, "OnDestroy");
                c.destroyed = true;
                RemoveSame(c.gameObject.components, c);
            }
            else obj.destroyed = true;
        }

        private static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (Component c in go.components.ToList())
            {
                if (c.awoken) Send(c, "OnDestroy");
                c.destroyed = true;
            }
            foreach (Transform child in go.transform.children.ToList()) MarkDestroyed(child.gameObject);
            RemoveSame(objects, go);
        }

        // ### Frames ###

        /// <summary>One frame: HTTP replies and other queued callbacks, pending Start, Update, coroutines, LateUpdate, deferred Destroy.</summary>
        public static void Frame()
        {
            frameCount++;
            Time.time += Time.deltaTime;
            Task[] waiting;
            lock (inFlight) waiting = inFlight.Where(t => !t.IsCompleted).ToArray();
            // Unlike Unity, which never holds a frame back for a web request, each frame here
            // blocks until every tracked request has completed or 15 seconds pass, and only then
            // runs the queued callbacks.
            if (waiting.Length > 0) Task.WaitAll(waiting, TimeSpan.FromSeconds(15));
            lock (inFlight) inFlight.RemoveAll(t => t.IsCompleted);
            while (mainThread.TryDequeue(out Action action)) Guard(action);

            if (!focusSent)
            {
                focusSent = true;
                foreach (GameObject go in AllObjects().Where(o => o.activeInHierarchy).ToList())
                    foreach (Behaviour b in go.components.OfType<MonoBehaviour>().ToList())
                        if (b.isActiveAndEnabled) Send(b, "OnApplicationFocus", true);
            }

            while (pendingStart.Count > 0)
            {
                Behaviour b = pendingStart[0];
                pendingStart.RemoveAt(0);
                MonoBehaviour mb = (MonoBehaviour)b;
                if (mb.started || !b.isActiveAndEnabled) continue;
                mb.started = true;
                Send(b, "Start");
            }

            foreach (MonoBehaviour mb in updaters.ToList())
                if (mb.started && mb.isActiveAndEnabled) Send(mb, "Update");

            foreach (Coroutine co in coroutines.ToList())
                if (!co.done && co.lastFrame != frameCount) Step(co);
            coroutines.RemoveAll(c => c.done);

            foreach (MonoBehaviour mb in updaters.ToList())
                if (mb.started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            updaters.RemoveAll(u => u.destroyed);

            while (pendingDestroy.Count > 0)
            {
                Object obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyNow(obj);
            }
            Input.pressed.Clear();
        }

        // ### Coroutines ###

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // When the owner's object is inactive, the first Step marks the coroutine done and
            // nothing is reported, while Unity logs an error and does not start it.
            Coroutine co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co) { if (co != null) co.done = true; }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in coroutines) if (ReferenceEquals(co.owner, owner) && co.root == routine) co.done = true;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines) if (ReferenceEquals(co.owner, owner)) co.done = true;
        }

        private static void Step(Coroutine co)
        {
            co.lastFrame = frameCount;
            while (!co.done)
            {
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; return; }
                if (co.waitFor != null)
                {
                    if (!co.waitFor.done) return;
                    co.waitFor = null;
                }
                if (co.waitUntil > Time.time) return;
                co.waitUntil = 0;
                if (co.stack.Count == 0) { co.done = true; return; }
                IEnumerator top = co.stack.Peek();
                bool moved = false;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Guard(() => throw e); co.done = true; return; }
                if (!moved) { co.stack.Pop(); continue; }
                object current = top.Current;
                if (current is WaitForSeconds wait) { co.waitUntil = Time.time + wait.seconds; return; }
                if (current is Coroutine other) { co.waitFor = other; continue; }
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                return;
            }
        }

        // ### Instantiate ###

        internal static Object Clone(Object original)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<(Component, Component)> pairs = new List<(Component, Component)>();
            GameObject clone = CloneStructure(source, null, map, pairs);
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);
            clone.name = source.name + " (Clone)";
            if (clone.activeInHierarchy) ChangeActivation(clone, true);
            return original is GameObject ? (Object)clone : map[original];
        }

        private static GameObject CloneStructure(GameObject source, GameObject parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject clone = new GameObject(source.name, source.active);
            map[source] = clone;
            if (!(parent is null)) { clone.transform.parentTransform = parent.transform; parent.transform.children.Add(clone.transform); }
            foreach (Component c in source.components)
            {
                if (c.destroyed) continue;
                Component copy = c is Transform ? clone.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                if (!(c is Transform)) clone.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in source.transform.children) CloneStructure(child.gameObject, clone, map, pairs);
            return clone;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = (f.IsPublic && !f.IsNotSerialized) || f.IsDefined(typeof(SerializeField), false);
                    if (!serialized || f.IsInitOnly) continue;
                    if (f.GetValue(from) is UnityEngine.Events.UnityEventBase source && f.GetValue(to) is UnityEngine.Events.UnityEventBase fresh)
                        source.CopyPersistentTo(fresh, target => CopyValue(target, map));
                    else if (!typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(f.FieldType))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            // Any other reference value, such as an instance of a serializable class or a
            // dictionary, is handed back as is, so the clone shares it with the original; Unity
            // instead gives the clone its own serialized copy.
            return value;
        }
    }
}
