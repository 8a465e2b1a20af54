// Stand-in for the Unity engine (UnityEngine): objects that Resources finds, components whose
// Update runs each frame, unscaled time and Vector2. Engine is the host's side: it runs a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> all = new();
        private static long lastPointer;

        public string name;
        public IntPtr Pointer { get; } = (IntPtr)(++lastPointer);

        public Object() => all.Add(this);

        public T TryCast<T>() where T : class => this as T;

        internal static Object[] All(Type type) => all.Where(type.IsInstanceOfType).ToArray();
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour(IntPtr ptr) { }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.All(type);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public static class Engine
    {
        private static readonly List<(MonoBehaviour component, MethodInfo update)> live = new();

        internal static void Add(MonoBehaviour component) =>
            live.Add((component, component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)));

        // One frame: unscaled time moves on, then every live component's Update runs.
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (var (component, update) in live) update?.Invoke(component, null);
        }
    }
}
