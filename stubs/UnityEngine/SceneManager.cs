// Stand-in for the Unity engine: UnityAction/UnityEvent and the scene manager. EngineDriver.LoadScene
// plays the part of a scene load.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
            {
                listener();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    /// <summary>
    /// Only Single exists here, unlike Unity, which also has Additive; Raise always reports Single.
    /// </summary>
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }

        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        internal static Scene active = new Scene { name = "SampleScene", buildIndex = 0 };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene> sceneUnloaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static void Raise(Scene previous, Scene next)
        {
            active = next;
            sceneUnloaded?.Invoke(previous);
            activeSceneChanged?.Invoke(previous, next);
            sceneLoaded?.Invoke(next, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
            active = new Scene { name = "SampleScene", buildIndex = 0 };
        }
    }
}
