// Stand-in for the Unity engine: Time, Input (KeyCode), Debug and Random. The values are
// set by EngineDriver as it steps frames.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static float timeScaleValue = 1f;

        public static float timeScale
        {
            get => timeScaleValue;
            set
            {
                if (value < 0f)
                {
                    throw new ArgumentException("Time.timeScale can't be negative");
                }
                timeScaleValue = value;
            }
        }

        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => timeScaleValue > 0f ? fixedDeltaTime / timeScaleValue : fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedUnscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
        internal static float levelLoadTime;

        internal static void Reset()
        {
            timeScaleValue = 1f;
            deltaTime = unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 0.3333333f;
            time = unscaledTime = fixedTime = fixedUnscaledTime = realtimeSinceStartup = levelLoadTime = 0f;
            frameCount = 0;
            inFixedTimeStep = false;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    /// <summary>
    /// These values differ from Unity, where Error is 0, Warning 2 and Exception 4.
    /// </summary>
    public enum LogType { Error, Warning, Exception }

    public static class Debug
    {
        /// <summary>Every line logged through Debug, for a host to read.</summary>
        public static readonly List<string> Lines = new List<string>();

        private static void Write(LogType type, object message)
        {
            // Lines are only kept in Lines here and never printed to a console or log file, as
            // Unity does.
            string line = "[" + type + "] " + message;
            Lines.Add(line);
        }

        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }

    public static class Random
    {
        /// <summary>
        /// A fixed seed makes runs repeat; Unity seeds its generator differently at each start.
        /// </summary>
        internal static System.Random source = new System.Random(12345);

        public static void InitState(int seed) => source = new System.Random(seed);

        public static float value => (float)source.NextDouble();

        /// <summary>
        /// NextDouble stays below 1, so max is never returned, unlike Unity, whose float Range
        /// includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, Mathf.PI * 2f);
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
