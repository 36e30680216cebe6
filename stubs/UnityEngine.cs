// Stand-in for the Unity engine (namespace UnityEngine): objects that count as null once destroyed,
// the GameObject/Component/Transform hierarchy, math values and a frame loop. Written from the
// plug-in's calls; it is no copy of Unity and draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Instantiate copies a whole tree and points the copies' fields at the copied objects, Awake
    /// runs when an object enters an active hierarchy, and Application's two calls drive Update,
    /// deferred destruction and teardown.
    /// </summary>
    public class Object
    {
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        // Takes effect at the end of the frame, as in the engine.
        public static void Destroy(Object obj)
        {
            if (obj) _pendingDestroy.Add(obj);
        }

        internal static void FlushDestroyed()
        {
            var pending = _pendingDestroy.ToList();
            _pendingDestroy.Clear();
            foreach (var o in pending) o.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
        }

        /// <summary>
        /// The clone's local position is set to zero here, while Unity keeps the original's local
        /// position under the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, Vector3.zero);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = Instantiate(original, null, position);
            var go = clone as GameObject ?? (clone as Component)?.gameObject;
            go.transform.rotation = rotation;
            return clone;
        }

        private static T Instantiate<T>(T original, Transform parent, Vector3 position) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            copy.transform.localPosition = position;
            copy.transform.SetParent(parent, false);
            copy.AwakeTree();
            return (T)map[original];
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.Live().Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> _live = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _live.Add(this);
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        private GameObject(GameObject source)
        {
            name = source.name;
            _active = source._active;
            _live.Add(this);
        }

        internal static List<GameObject> Live() => _live.ToList();

        internal IEnumerable<Component> Components => _components.ToList();

        public Transform transform { get; private set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake runs on activation here, while Unity also sends OnEnable and OnDisable on
        /// these changes.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
            AwakeTree();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            if (component is Transform t) transform = t;
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) component.RunAwake();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            var found = _components.OfType<T>().ToList();
            foreach (Transform child in transform)
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        /// <summary>
        /// Inactive objects are searched too, while Unity's GetComponentInParent without
        /// includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Awake runs once per component, when its object first stands in an active hierarchy.
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in _components.ToList()) c.RunAwake();
            foreach (Transform child in transform) child.gameObject.AwakeTree();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(this);
            map[this] = copy;
            foreach (var c in _components)
            {
                var cc = (Component)c.ShallowCopy();
                cc.Awoken = false;
                map[c] = cc;
                copy.Attach(cc);
            }
            copy.transform.ResetHierarchy();
            foreach (Transform child in transform)
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            // References into the copied hierarchy point at the copies.
            foreach (var c in copy._components)
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped))
                            f.SetValue(c, mapped);
            return copy;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in transform) child.gameObject.DestroyNow();
            foreach (var c in _components.ToList()) c.DestroyNow();
            transform.SetParent(null, false);
            _live.Remove(this);
            base.DestroyNow();
        }

        internal void Detach(Component component) => _components.Remove(component);
    }

    public class Component : Object
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool Awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal void RunAwake()
        {
            if (Awoken) return;
            Awoken = true;
            SendMessage("Awake");
        }

        // The engine calls Awake, Update and OnDestroy by name, whatever their visibility.
        internal void SendMessage(string method)
        {
            var key = (GetType(), method);
            if (!_messages.TryGetValue(key, out var info))
            {
                for (var t = GetType(); t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = info;
            }
            info?.Invoke(this, null);
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (Awoken) SendMessage("OnDestroy");
            gameObject.Detach(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        private List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        /// <summary>
        /// The rotation is stored as given and is not combined with the parent's, while in Unity it
        /// is the world rotation built from the parent chain.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            // Only the parent's position is added here, while Unity also applies the parent's
            // rotation and scale.
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// A root gives 0 here, while Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parent ? parent._children.IndexOf(this) : 0;

        /// <summary>
        /// Only direct children are matched by name, while Unity also accepts a slash-separated
        /// path.
        /// </summary>
        public Transform Find(string childName) => _children.FirstOrDefault(c => c.name == childName);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) position = world;
        }

        internal void ResetHierarchy()
        {
            parent = null;
            _children = new List<Transform>();
        }

        // A copy, so destroying children while enumerating is safe.
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        // The size from the anchors within the parent plus sizeDelta; a vertical preferred-size
        // fitter takes its height from the layout group's children instead.
        public Rect rect
        {
            // Unity's rect does not read the fitter, because the fitter writes sizeDelta during
            // layout, while here the height is worked out again on each read.
            get
            {
                float w = sizeDelta.x, h = sizeDelta.y;
                if (parent is RectTransform p)
                {
                    var size = p.rect;
                    w += size.width * (anchorMax.x - anchorMin.x);
                    h += size.height * (anchorMax.y - anchorMin.y);
                }
                var fitter = GetComponent<UI.ContentSizeFitter>();
                var layout = GetComponent<UI.LayoutGroup>();
                if (fitter && layout && fitter.verticalFit == UI.ContentSizeFitter.FitMode.PreferredSize)
                    h = layout.PreferredHeight(this.OfType<RectTransform>().Where(c => c.gameObject.activeSelf).ToList());
                return new Rect(-w * pivot.x, -h * pivot.y, w, h);
            }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Rotates v: v + 2w(u x v) + 2u x (u x v), u being the vector part.
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public static class Mathf
    {
        /// <summary>
        /// The tolerance here is a fixed absolute one, while Unity's grows with the larger
        /// magnitude of the two values.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }

    public sealed class Sprite : Object
    {
        public Sprite(string name) { this.name = name; }
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public static class Application
    {
        // Stand-in host call: one frame. Update runs on every active behaviour, then what Destroy
        // marked goes.
        public static void RunFrame()
        {
            foreach (var go in GameObject.Live())
                foreach (var b in go.Components.OfType<MonoBehaviour>())
                    if (!b.Destroyed && b.isActiveAndEnabled) b.SendMessage("Update");
            Object.FlushDestroyed();
        }

        // Stand-in host call: the game quits, every object goes at once (OnDestroy runs).
        public static void Quit()
        {
            foreach (var go in GameObject.Live()) go.DestroyNow();
            Object.FlushDestroyed();
        }
    }
}
