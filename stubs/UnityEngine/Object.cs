// Stand-in for the Unity engine (UnityEngine.dll): the object model. Objects live until destroyed and
// then compare equal to null; game objects hold components and children; components get the engine's
// Awake, OnEnable, OnDisable and OnDestroy calls. No engine source was used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        // Every live object in creation order: what the Find methods search and Engine.Reset empties.
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        protected Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; }

        public static void Destroy(Object obj)
        {
            // The object is released at once, with its OnDisable and OnDestroy calls; Unity's
            // Destroy takes effect only after the current Update loop.
            if (!IsNull(obj)) obj.Release();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // Components count only while their game object is active, as in the engine.
            return Live.OfType<T>().Where(found => !(found is Component component) || component.gameObject.activeInHierarchy).ToArray();
        }

        public static bool operator ==(Object left, Object right)
        {
            return IsNull(left) ? IsNull(right) : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        internal static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj._destroyed;
        }

        internal virtual void Release()
        {
            _destroyed = true;
            Live.Remove(this);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only the flag changes here: components of this object and its children get no
            // OnEnable or OnDisable call, as they would in Unity.
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            Components.Add(component);
            // Awake runs here even on an inactive game object; Unity delays it until the object
            // first becomes active.
            component.Call("Awake");
            if (component is Behaviour behaviour && behaviour.isActiveAndEnabled) component.Call("OnEnable");
            return component;
        }

        public T GetComponent<T>()
        {
            // The Transform is never put in Components, so asking for a Transform gives null here,
            // while Unity returns the object's transform.
            return Components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject obj, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !obj.activeInHierarchy) return;
            found.AddRange(obj.Components.OfType<T>());
            foreach (Transform child in obj.transform.Children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        internal override void Release()
        {
            foreach (Component component in Components.ToArray()) Destroy(component);
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.parent = null;
            transform.Release();
            base.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        // Calls a lifetime method the way the engine does: by name, private or not, the most derived one.
        internal void Call(string method)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found == null) continue;
                found.Invoke(this, null);
                return;
            }
        }

        internal override void Release()
        {
            if (this is Behaviour behaviour && behaviour.isActiveAndEnabled) Call("OnDisable");
            Call("OnDestroy");
            gameObject.Components.Remove(this);
            base.Release();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        internal Transform()
        {
        }

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                if (!ReferenceEquals(_parent, null)) _parent.Children.Remove(this);
                _parent = value;
                if (!ReferenceEquals(value, null)) value.Children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!IsNull(this) && gameObject.activeInHierarchy) Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && !IsNull(this) && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().ToArray();
        }
    }
}
