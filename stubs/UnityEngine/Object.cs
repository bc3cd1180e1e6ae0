// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = string.Empty;
        internal bool destroyed;
        internal bool destroyPending;

        public string name
        {
            get { return this is Component c ? c.gameObject.m_name : m_name; }
            set { if (this is Component c) c.gameObject.m_name = value; else m_name = value; }
        }

        internal static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), ba = Alive(b);
            if (!aa || !ba) return aa == ba;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !Alive(this); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj) && !obj.destroyPending)
            {
                obj.destroyPending = true;
                EngineHost.destroyQueue.Add(obj);
            }
        }

        /// <summary>Scenes are not loaded by the stand-in, so there is nothing to keep.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>A copy of a GameObject (a prefab) in the scene: the same component types, then Awake.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject can be passed in this stub: any other Object fails the cast with
            // InvalidCastException, whereas Unity also clones a component (returning the copy's
            // matching component) and other assets.
            return (T)(Object)GameObject.Clone((GameObject)(Object)original);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true;
        internal bool isAsset;
        private readonly Transform m_transform;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            m_transform = new Transform();
            m_transform.go = this;
            components.Add(m_transform);
            if (!asset) EngineHost.objects.Add(this);
        }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return activeSelf_; } }

        internal bool activeInHierarchy { get { return !destroyed && !isAsset && activeSelf_; } }

        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            activeSelf_ = value;
            if (destroyed || isAsset) return;
            foreach (var c in components.ToArray())
            {
                var b = c as MonoBehaviour;
                if (b == null) continue;
                if (value) EngineHost.Awake(b);
                else EngineHost.StopCoroutines(b);
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        internal Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("GameObject has been destroyed");
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            Component c = Create(type);
            if (c is MonoBehaviour b && !isAsset) EngineHost.Register(b);
            return c;
        }

        private Component Create(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent: " + type + " is not a component type");
            if (type == typeof(Transform)) return m_transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        internal Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        /// <summary>Calls the method of that name (public or not) on every behaviour here.</summary>
        public void SendMessage(string methodName, object value)
        {
            if (!activeInHierarchy) return;
            bool found = false;
            foreach (var c in components.ToArray())
            {
                if (!(c is MonoBehaviour) || c.destroyed) continue;
                MethodInfo m = EngineHost.FindMessage(c.GetType(), methodName, value);
                if (m == null) continue;
                found = true;
                try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            if (!found) Debug.LogError("SendMessage " + methodName + " has no receiver! (" + name + ")");
        }

        /// <summary>The first active object with this name, or null.</summary>
        public static GameObject Find(string name)
        {
            // Unity treats a name containing '/' as a path through the hierarchy; this stub
            // compares it as a plain name.
            foreach (var g in EngineHost.objects)
                if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        /// <summary>A new object named "(Clone)" with the template's component types; Awake runs once all are added.</summary>
        internal static GameObject Clone(GameObject src)
        {
            var copy = new GameObject(src.name + "(Clone)");
            var made = new List<MonoBehaviour>();
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                // Only the type is taken from each template component: the new component's fields
                // keep their defaults, whereas Unity's Instantiate copies each component's
                // serialized field values.
                if (copy.Create(c.GetType()) is MonoBehaviour b) made.Add(b);
            }
            foreach (var b in made) EngineHost.Register(b);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public T GetComponent<T>() { return go.GetComponent<T>(); }
    }

    /// <summary>Scenes have no hierarchy here: the code only detaches objects (parent = null).</summary>
    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent { get; set; }

        internal Transform() { }
    }

    public class Behaviour : Component
    {
        internal bool awoken;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine at once up to its first yield, then on the frame loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineHost.Start(this, routine);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
