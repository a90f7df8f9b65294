// Stand-in for the Unity engine: game objects holding components, MonoBehaviour messages
// (Awake on AddComponent, Start, Update, coroutines and LateUpdate on each frame tick, OnDestroy on
// Destroy) and the value types and statics the code uses. EngineLoop.Tick is the host's frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        /// <summary>
        /// Destruction takes effect at once here, OnDestroy included, while Unity defers it to the
        /// end of the frame. Also, since == is not overloaded, a destroyed object does not compare
        /// equal to null as it does in Unity.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
                gameObject.destroyed = true;
                return;
            }
            var owned = (Component)obj;
            owned.gameObject.components.Remove(owned);
            owned.destroyed = true;
            if (owned is MonoBehaviour behaviour) behaviour.Stop();
        }
    }

    /// <summary>Thrown on use of a destroyed object, as Unity does.</summary>
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject") { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Wake();
            return component;
        }

        public Component GetComponent(Type type) => GetComponents(type).FirstOrDefault();

        public T GetComponent<T>() => GetComponents(typeof(T)).OfType<T>().FirstOrDefault();

        public Component[] GetComponents(Type type)
        {
            if (destroyed)
            {
                throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            }
            return components.Where(type.IsInstanceOfType).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        /// <summary>
        /// This searches only this object, since there is no hierarchy; Unity also searches the
        /// children.
        /// </summary>
        public T GetComponentInChildren<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();

        /// <summary>Runs to the next plain yield; a yielded IEnumerator runs nested first.</summary>
        internal bool Step()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                return true;
            }
            return false;
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private readonly List<Coroutine> coroutines = new List<Coroutine>();
        private bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine.stack.Push(routine);
            if (coroutine.Step()) coroutines.Add(coroutine);
            return coroutine;
        }

        internal void Wake()
        {
            Live.Add(this);
            Send("Awake");
        }

        internal void Stop()
        {
            Live.Remove(this);
            coroutines.Clear();
            Send("OnDestroy");
        }

        internal void Frame(string phase)
        {
            if (destroyed) return;
            if (!started) { started = true; Send("Start"); }
            if (phase == "Coroutines") { foreach (Coroutine c in coroutines.ToArray()) if (!c.Step()) coroutines.Remove(c); }
            else Send(phase);
        }

        /// <summary>Calls a message method of any visibility declared on this type or a base type.</summary>
        private void Send(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                // An exception from a message comes out wrapped in a TargetInvocationException and
                // aborts the rest of the Tick, where Unity logs it and goes on with other objects.
                if (method != null) { method.Invoke(this, null); return; }
            }
        }
    }

    /// <summary>The host's frame loop: each Tick advances Time and runs one frame.</summary>
    public static class EngineLoop
    {
        public static void Tick(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (string phase in new[] { "Update", "Coroutines", "LateUpdate" })
                foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray()) behaviour.Frame(phase);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}
