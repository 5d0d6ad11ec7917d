// Stand-in for the game engine's object model (UnityEngine): Object, GameObject, Component,
// Transform, RectTransform, Behaviour and MonoBehaviour, with only the members the scripts call.
// The engine itself cannot be had here; this plain replacement follows its documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        [SerializeField] private string objectName = string.Empty;
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !(o == null); }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }

        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original); }

        public static void Destroy(Object obj) { if (!(obj is null)) Engine.DestroyLater(obj); }

        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.AllObjects().Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components).OfType<T>().Where(c => !c.destroyed).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        private readonly RectTransform rectTransform;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            this.active = active;
            rectTransform = new RectTransform();
            Attach(rectTransform);
            Engine.Register(this);
        }

        /// <summary>
        /// Every GameObject here gets a RectTransform, while in Unity only UI objects have one and
        /// others have a plain Transform.
        /// </summary>
        public Transform transform { get { return rectTransform; } }

        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return active && !destroyed && (rectTransform.parent is null || rectTransform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.ChangeActivation(this, !was);
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(require.type) == null) AddComponent(require.type);
            }
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) Engine.Awaken(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (!c.destroyed && c is T t) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            return components.Where(c => !c.destroyed).OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in rectTransform.children.ToArray())
            {
                if (!child.gameObject.active) continue;
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components) if (!c.destroyed && c is T t) found.Add(t);
            foreach (Transform child in rectTransform.children.ToArray())
            {
                if (child.gameObject.active) found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject { get { return owner; } }

        public Transform transform { get { return owner.transform; } }

        public override string name { get { return owner.name; } set { owner.name = value; } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }

        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && owner.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
                if (value && awoken && owner.activeInHierarchy) Engine.QueueStart(this);
            }
        }

        public bool isActiveAndEnabled { get { return !destroyed && isEnabled && owner.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) { Engine.StopCoroutine(routine); }

        public void StopCoroutine(IEnumerator routine) { Engine.StopCoroutine(this, routine); }

    }

    public class Transform : Component
    {
        [SerializeField] internal Vector3 localPos;
        [SerializeField] private Vector3 euler;
        [SerializeField] private Vector3 scale = Vector3.one;
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get { return parentTransform; } }

        public Vector3 position
        {
            // World position here is the parent's position plus the local offset, ignoring the
            // parent's rotation and scale, which Unity applies.
            get { return parentTransform is null ? localPos : parentTransform.position + localPos; }
            set { localPos = parentTransform is null ? value : value - parentTransform.position; }
        }

        /// <summary>
        /// Gives only this object's own Euler angles, unlike Unity, where rotation is the world
        /// rotation combined with the parents' rotations.
        /// </summary>
        public Quaternion rotation { get { return Quaternion.Euler(euler.x, euler.y, euler.z); } set { euler = value.eulerAngles; } }

        public Vector3 localScale { get { return scale; } set { scale = value; } }

        /// <summary>
        /// Adds Euler angles component by component, unlike Unity, which composes the rotation as a
        /// quaternion in local space.
        /// </summary>
        public void Rotate(Vector3 eulers) { euler = euler + eulers; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            bool was = owner.activeInHierarchy;
            if (!(parentTransform is null)) Engine.RemoveSame(parentTransform.children, this);
            parentTransform = newParent;
            if (!(newParent is null)) newParent.children.Add(this);
            // Only the position is kept here; in Unity, worldPositionStays also keeps world
            // rotation and scale.
            if (worldPositionStays) position = world;
            bool now = owner.activeInHierarchy;
            if (was != now) Engine.ChangeActivation(owner, now);
        }
    }

    public sealed class RectTransform : Transform
    {
        [SerializeField] private Vector2 size;
        [SerializeField] private Vector2 min = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 max = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 pivotPoint = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get { return size; } set { size = value; } }

        /// <summary>
        /// Reads and writes the local position directly, unlike Unity, where anchoredPosition is
        /// measured from the anchor reference point.
        /// </summary>
        public Vector2 anchoredPosition { get { return localPos; } set { localPos = new Vector3(value.x, value.y, localPos.z); } }

        public Vector3 anchoredPosition3D { get { return localPos; } set { localPos = value; } }

        public Vector2 anchorMin { get { return min; } set { min = value; } }

        public Vector2 anchorMax { get { return max; } set { max = value; } }

        public Vector2 pivot { get { return pivotPoint; } set { pivotPoint = value; } }

        /// <summary>
        /// Size comes from sizeDelta alone; in Unity, anchors that are spread apart add part of the
        /// parent's size to it.
        /// </summary>
        public Rect rect { get { return new Rect(-pivotPoint.x * size.x, -pivotPoint.y * size.y, size.x, size.y); } }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MultilineAttribute : Attribute { }

    public class UnassignedReferenceException : Exception
    {
        public UnassignedReferenceException(string message) : base(message) { }
    }
}
