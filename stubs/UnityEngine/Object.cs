// Stand-in for the Unity engine, which is not rebuilt here: the object model (objects,
// components, behaviours, transforms) that the game's scripts call, and no more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> _pendingDestroy = new List<Object>();

        public virtual string name { get; set; }

        internal bool Destroyed { get; private set; }

        /// <summary>
        /// Copies a GameObject hierarchy with its components (or the hierarchy of the component
        /// given) and returns the copy of original. Public fields are copied; those that point
        /// into the copied hierarchy point at the copies. Private fields keep their initial
        /// values, as the engine only copies what it serialises. Awake runs on the copies.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = CopyHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, (Component)pair.Value, map);
                }
            }
            foreach (var behaviour in map.Values.OfType<MonoBehaviour>())
            {
                PlayerLoop.Awake(behaviour);
            }
            return (T)map[original];
        }

        static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, (Transform)Activator.CreateInstance(source.transform.GetType()));
            copy.layer = source.layer;
            copy.SetActive(source.activeSelf);
            copy.transform.localPosition = source.transform.localPosition;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.Components.Where(c => !(c is Transform)))
            {
                map[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType()));
            }
            foreach (var child in source.transform.Children.ToArray())
            {
                CopyHierarchy(child.gameObject, map).transform.parent = copy.transform;
            }
            return copy;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
                foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (property.CanWrite && property.GetIndexParameters().Length == 0)
                        property.SetValue(to, Remap(property.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj)
                return map.TryGetValue(obj, out var copy) ? copy : obj;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                var result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    result.SetValue(Remap(array.GetValue(i), map), i);
                return result;
            }
            if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var result = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list)
                    result.Add(Remap(item, map));
                return result;
            }
            return value;
        }

        /// <summary>
        /// Destroys a GameObject (with its children) or a component at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            _pendingDestroy.Add(obj);
        }

        internal static void DestroyPending()
        {
            var pending = _pendingDestroy.ToArray();
            _pendingDestroy.Clear();
            foreach (var obj in pending)
                DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.Destroyed)
                return;
            obj.Destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToArray())
                    DestroyNow(child.gameObject);
                foreach (var component in go.Components.ToArray())
                    DestroyNow(component);
                go.transform.parent = null;
                GameObject.All.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour)
                    PlayerLoop.Call(behaviour, "OnDestroy");
                component.gameObject.Components.Remove(component);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public Transform transform { get; }

        public GameObject gameObject
        {
            get { return this; }
        }

        /// <summary>
        /// A new object of the active scene. Giving typeof(RectTransform) makes it a UI object,
        /// as in the engine; the other types are added as components.
        /// </summary>
        public GameObject(string name = "GameObject", params Type[] components)
            : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            foreach (var type in components.Where(t => t != typeof(RectTransform)))
                AddComponent(type);
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            this.transform = Attach(transform);
            All.Add(this);
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type));
            if (component is MonoBehaviour behaviour)
                PlayerLoop.Awake(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return Components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            if (own != null)
                return own;
            return transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }

        /// <summary>
        /// Finds an active object by its path from the scene's root, as "A/B/C".
        /// </summary>
        public static GameObject Find(string path)
        {
            var parts = path.Split('/');
            foreach (var root in All.Where(g => g.transform.parent == null && g.activeSelf && g.name == parts[0]))
            {
                var found = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                if (found != null && found.gameObject.activeInHierarchy)
                    return found.gameObject;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<IEnumerator> Coroutines = new List<IEnumerator>();
        internal bool Started;

        /// <summary>
        /// Runs the routine up to its first yield now, then once a frame after Update: a null
        /// yield waits a frame, a WaitUntil waits for its condition.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                Coroutines.Add(routine);
        }

        internal void RunCoroutines()
        {
            foreach (var routine in Coroutines.ToArray())
            {
                if (routine.Current is WaitUntil wait && wait.keepWaiting)
                    continue;
                if (!routine.MoveNext())
                    Coroutines.Remove(routine);
            }
        }
    }

    public sealed class WaitUntil
    {
        readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public bool keepWaiting
        {
            get { return !_predicate(); }
        }
    }

    /// <summary>
    /// Position in the hierarchy, without rotation or scale. Setting the parent keeps the local
    /// position.
    /// </summary>
    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Transform parent
        {
            get { return _parent; }
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }

        public int childCount
        {
            get { return Children.Count; }
        }

        public Transform GetChild(int index)
        {
            return Children[index];
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Sprite : Object
    {
    }

    public class Material : Object
    {
    }
}
