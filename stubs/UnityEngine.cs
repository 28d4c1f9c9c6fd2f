// Stand-in for the game engine's scripting classes (UnityEngine), which are not here: objects that
// hold components, and the components the plug-in and the game stand-in use. No engine runs.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        /// <summary>Creates the component and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return _components.Find(component => component is T) as T;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject?.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Rigidbody : Component
    {
    }

    public class Animator : Component
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value)
        {
            _bools[name] = value;
        }

        public bool GetBool(string name)
        {
            return _bools.TryGetValue(name, out bool value) && value;
        }
    }

    public struct Vector3
    {
    }
}
