// Stand-in for Unity's engine core (UnityEngine): objects, the scene hierarchy, components, meshes and the frame clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine core in memory. Objects are plain class instances with a destroyed flag,
    /// and the hierarchy is parent and child lists on Transform. The internal Engine class keeps
    /// the live components, sends Awake and OnDestroy by reflection, and runs Update and LateUpdate
    /// only when its host calls Frame.
    /// </summary>
    public class Object
    {
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object o) => o is object && !o.destroyed;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>Copies the object's GameObject with its components and children; references inside the copy point at the copy.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (Component component in map.Values.OfType<Component>()) Engine.Remap(component, map);
            if (parent) copy.transform.SetParent(parent, false);
            foreach (Component component in copy.GetComponentsInChildren<Component>(true)) Engine.Attach(component);
            return (T)map[original];
        }

        /// <summary>Marks the object destroyed; a GameObject takes its children and components with it.</summary>
        public static void Destroy(Object o)
        {
            // Unity waits until the end of the frame before destroying. Here the object, its
            // children and its components are torn down and flagged at once, which also makes
            // DestroyImmediate the same call.
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null, false);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                Engine.Detach(c);
            }
            o.destroyed = true;
        }

        public static void DestroyImmediate(Object o) => Destroy(o);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        GameObject() { }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject { name = name, layer = layer, active = active };
            map[this] = copy;
            foreach (Component c in components)
            {
                Component clone = c.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[c] = clone;
                if (clone is Transform t) copy.transform = t;
            }
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = Add(type);
            Engine.Attach(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            active = value;
            // Only Awake is sent when an object becomes active; Unity also sends OnEnable and
            // OnDisable, which this stub never calls.
            if (!wasActive && activeInHierarchy) foreach (Component c in GetComponentsInChildren<Component>()) Engine.Attach(c);
        }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>Keeps the local position and scale; the world position follows the new parent.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Matrix4x4 localToWorldMatrix => (parent == null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TranslateScale(localPosition, localScale);
        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.TranslateScale(Vector3.zero, new Vector3(1 / localScale.x, 1 / localScale.y, 1 / localScale.z)) * Matrix4x4.TranslateScale(-1 * localPosition, Vector3.one)
            * (parent == null ? Matrix4x4.identity : parent.worldToLocalMatrix);

        /// <summary>
        /// Only a direct child with that exact name matches; Unity's Transform.Find also follows
        /// paths such as a/b.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(Math.Max(0, index), parent.children.Count), this);
        }
        public bool IsChildOf(Transform other) => this == other || (parent != null && parent.IsChildOf(other));

        internal override Component Clone()
        {
            var copy = (Transform)base.Clone();
            copy.children = new List<Transform>();
            copy.parentTransform = null;
            return copy;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta, offsetMin, offsetMax;
        /// <summary>
        /// The size comes straight from sizeDelta. In Unity that equals the rect size only when
        /// anchorMin and anchorMax coincide, because stretched anchors add the parent's size.
        /// </summary>
        public Rect rect => new Rect { width = sizeDelta.x, height = sizeDelta.y };
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size;
        }
    }

    public struct Rect { public float width, height; }
    public class RectOffset { public int left, top, bottom; }

    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0], normals;
        public Vector2[] uv;
        public Color[] colors;
        public int[] triangles;
        public Bounds bounds;
        public int vertexCount => vertices.Length;
        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }
        /// <summary>Tangents and GPU upload belong to the renderer, which is not rebuilt.</summary>
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Material : Object
    {
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;
        public Material(Material source) { name = source.name; mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset; }
        internal Material(string name) { this.name = name; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Collider : Component { public bool isTrigger; }
    public sealed class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public sealed class LODGroup : Component { }
    public sealed class Animator : Behaviour { }
    public sealed class Animation : Behaviour { }
    public sealed class Sprite : Object { }
    public sealed class Font : Object { }
    public class ScriptableObject : Object { }

    public sealed class Canvas : Behaviour
    {
        /// <summary>Layout is read straight from each RectTransform, so nothing is pending.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public static class LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public static class Resources
    {
        /// <summary>
        /// Only live components are returned. Unity's call also returns loaded assets, hidden
        /// objects and non-component objects such as materials and meshes.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live.OfType<T>().ToArray();
    }

    public static class Time { public static float unscaledTime { get; internal set; } }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public enum KeyCode
    {
        None, Escape, Return, Space, Tab, Backspace, Insert, Delete, Home, End, PageUp, PageDown,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }

    /// <summary>The engine's side of components: Awake on arrival, the per-frame Update and LateUpdate, OnDestroy.</summary>
    internal static class Engine
    {
        internal static readonly List<Component> Live = new List<Component>();
        static readonly List<Behaviour> Ticking = new List<Behaviour>();
        static readonly HashSet<Component> Awoken = new HashSet<Component>();

        internal static void Attach(Component c)
        {
            if (!Live.Contains(c))
            {
                Live.Add(c);
                if (c is Behaviour b && (Method(b, "Update") ?? Method(b, "LateUpdate")) != null) Ticking.Add(b);
            }
            if (c is MonoBehaviour && c.gameObject.activeInHierarchy && Awoken.Add(c)) Call(c, "Awake");
        }

        internal static void Detach(Component c)
        {
            if (!Live.Remove(c)) return;
            if (c is Behaviour b) Ticking.Remove(b);
            if (Awoken.Remove(c)) Call(c, "OnDestroy");
        }

        /// <summary>Runs one frame: Update on every live, enabled and active behaviour, then LateUpdate.</summary>
        internal static void Frame()
        {
            foreach (string step in new[] { "Update", "LateUpdate" })
                foreach (Behaviour b in Ticking.ToArray())
                    if (b && b.enabled && b.gameObject.activeInHierarchy && Awoken.Contains(b)) Call(b, step);
        }

        internal static void Reset()
        {
            foreach (Component c in Live.ToArray()) if (c) Object.Destroy(c.gameObject);
            Live.Clear(); Ticking.Clear(); Awoken.Clear(); Input.Pressed.Clear();
        }

        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Method(Component c, string message)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            return method;
        }

        static void Call(Component c, string message)
        {
            try { Method(c, message)?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>References to objects inside the copied hierarchy are pointed at their copies.</summary>
        internal static void Remap(Component copy, Dictionary<Object, Object> map)
        {
            for (Type t = copy.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(copy) is Object target && map.TryGetValue(target, out Object mapped))
                        field.SetValue(copy, mapped);
        }
    }

    internal static class Debug
    {
        /// <summary>
        /// Messages are dropped until the host sets Sink; Unity's Debug.LogException writes to the
        /// console and the player log.
        /// </summary>
        internal static Action<string> Sink = _ => { };
        public static void LogException(Exception e) => Sink("[Error  : Unity] " + e);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
