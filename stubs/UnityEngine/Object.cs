// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// RectTransform, MonoBehaviour): a plain hierarchy of named objects and components with the
// lifetime rules the plugin relies on. Not Unity's code; written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        static readonly List<GameObject> leaving = new List<GameObject>();
        bool destroyed;
        string objectName;

        public Object()
        {
            live.Add(this);
        }

        public virtual string name { get => objectName; set => objectName = value; }

        public override string ToString() => name;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>
        /// A destroyed object compares equal to null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Alive(a) && !Alive(b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// The object counts as destroyed at once; a GameObject leaves its parent's children at the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // The object compares equal to null as soon as Destroy returns, whereas Unity delays
            // destruction until after the current Update loop.
            if (!Alive(obj)) return;
            if (obj is GameObject gameObject) leaving.Add(gameObject);
            else if (obj is Component component) component.gameObject.components.Remove(component);
            obj.Release();
        }

        internal virtual void Release()
        {
            live.Remove(this);
            destroyed = true;
        }

        /// <summary>
        /// Ends the frame as the engine does: destroyed objects leave their parents.
        /// </summary>
        public static void EndFrame()
        {
            foreach (var gameObject in leaving)
            {
                gameObject.transform.parent?.children.RemoveAll(c => ReferenceEquals(c, gameObject.transform));
            }
            leaving.Clear();
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copy(original, null, position);

        /// <summary>
        /// A deep copy of the whole hierarchy: components are copied field by field, references among
        /// the copied objects point at the copies, and run-time listeners are not copied.
        /// </summary>
        static T Copy<T>(T original, Transform parent, Vector3? position) where T : Object
        {
            var root = original is Component component ? component.gameObject : original as GameObject;
            var copies = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = root.CopyTree(copies);
            copy.name = root.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            copy.transform.parent = parent;
            foreach (var copied in copies.Values)
            {
                copied.Remap(copies);
            }
            foreach (var copied in copies.Values.OfType<MonoBehaviour>().Where(c => c.gameObject.activeInHierarchy))
            {
                Call(copied, "Awake");
            }
            return (T)copies[original];
        }

        internal Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            live.Add(copy);
            return copy;
        }

        void Remap(Dictionary<Object, Object> copies)
        {
            if (this is GameObject || this is Transform) return;
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(this);
                    if (value is Object o && copies.TryGetValue(o, out var copy)) field.SetValue(this, copy);
                    else if (value is Events.UnityEvent) field.SetValue(this, Activator.CreateInstance(value.GetType()));
                }
            }
        }

        /// <summary>
        /// Every live object is returned, inactive ones included; Unity's FindObjectsOfType leaves
        /// inactive objects out.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        /// <summary>
        /// Runs an engine message such as Awake or OnDestroy, whatever its visibility.
        /// </summary>
        internal static void Call(object target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
            : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        GameObject(string name, Transform transform)
        {
            this.name = name;
            this.transform = transform;
            transform.Attach(this);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            // Awake and Start run at once here, and only when the object is active. Unity runs
            // Start later, before the first Update, and runs Awake for an inactive object when it
            // is first activated, which SetActive here never does.
            if (component is MonoBehaviour && activeInHierarchy)
            {
                Call(component, "Awake");
                Call(component, "Start");
            }
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => transform is T own ? own : components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Itself first, then its active children depth-first.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            // The object's own component is returned even when the object is inactive; Unity's
            // default search returns only components on active objects.
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children.Where(c => c != null && c.gameObject.activeSelf))
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// An active object by name, or by a path from a root object when the name holds '/'.
        /// </summary>
        public static GameObject Find(string name)
        {
            if (!name.Contains('/')) return FindObjectsOfType<GameObject>().FirstOrDefault(o => o.name == name && o.activeInHierarchy);
            var path = name.Split('/', 2);
            var root = FindObjectsOfType<Transform>().FirstOrDefault(t => t.parent == null && t.name == path[0]);
            var found = root == null ? null : root.Find(path[1]);
            return found != null && found.gameObject.activeInHierarchy ? found.gameObject : null;
        }

        internal GameObject CopyTree(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name, (Transform)transform.Clone()) { activeSelf = activeSelf };
            copies[this] = copy;
            copies[transform] = copy.transform;
            foreach (var component in components)
            {
                var copied = (Component)component.Clone();
                copied.gameObject = copy;
                copy.components.Add(copied);
                copies[component] = copied;
            }
            foreach (var child in transform.children.Where(c => c != null))
            {
                child.gameObject.CopyTree(copies).transform.parent = copy.transform;
            }
            return copy;
        }

        internal override void Release()
        {
            base.Release();
            foreach (var child in transform.children.Where(c => c != null).ToList())
            {
                child.gameObject.Release();
            }
            transform.Release();
            foreach (var component in components.ToList())
            {
                component.Release();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        internal override void Release()
        {
            base.Release();
            // OnDestroy runs here for every destroyed MonoBehaviour, whereas Unity calls it only
            // for ones whose object was active at some point.
            if (this is MonoBehaviour) Call(this, "OnDestroy");
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.RemoveAll(c => ReferenceEquals(c, this));
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// A descendant by a relative path of names, active or not.
        /// </summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c != null && c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            children = new List<Transform>();
            parentTransform = null;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);

        public Vector2 sizeDelta { get; set; }

        public Vector2 anchoredPosition { get; set; }

        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
    }
}
