// Stand-in for the Unity engine, which no registry here serves: only the members the plugin uses,
// plus Engine, through which the stand-in game plays frames and the BepInEx stand-in adds components.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component
    {
        public Transform transform { get; } = new();
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr ptr)
        {
        }
    }

    public sealed class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public sealed class Camera : Component
    {
        public static Camera main { get; } = new();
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

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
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

        public static Quaternion identity => new(0, 0, 0, 1);

        /// <summary>The angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            var dot = Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
            return (float)(2 * Math.Acos(dot) * 180 / Math.PI);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = "";
    }

    /// <summary>The engine's frame loop: calls Awake on each added component, and Update every frame.</summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> live = new();

        internal static void Add(MonoBehaviour component)
        {
            Call(component, "Awake");
            live.Add(component);
        }

        /// <summary>Plays one frame of dt seconds.</summary>
        public static void PlayFrame(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            foreach (var component in live) Call(component, "Update");
        }

        static void Call(MonoBehaviour component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
    }
}
