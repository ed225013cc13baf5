// Host-side driver of the engine stand-in (not Unity's API): a host steps frames by real seconds,
// presses keys for the next frame, loads scenes and resets everything between tests. It plays the
// engine's player loop: Start, FixedUpdate and the rigidbody step, Update, invokes and coroutines,
// LateUpdate, OnGUI, end of frame, then deferred destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps all loop state in statics. The awoken and started sets make Awake and Start run once
    /// per component. GameObject, Component and Behaviour call ComponentAdded, ActiveChanged and
    /// ComponentDestroying, so messages, invokes and coroutines follow each object's life. Reset
    /// clears all of this between tests. Messages are found by reflection, cached per type and
    /// name, and sent in DefaultExecutionOrder order.
    /// </summary>
    public static class EngineDriver
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private sealed class PendingDestroy
        {
            public Object Target;
            public float At;
        }

        private sealed class PendingInvoke
        {
            public MonoBehaviour Owner;
            public string Method;
            public float At;
            public float Repeat;
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();
        private static readonly HashSet<Component> awoken = new HashSet<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly List<PendingDestroy> destroyQueue = new List<PendingDestroy>();
        private static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static float fixedAccumulator;

        /// <summary>Exceptions thrown by messages and coroutines; the engine logs them and goes on.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>Runs at the start of the GUI phase of each frame.</summary>
        public static event Action BeforeGUI;

        /// <summary>Runs when the driver resets, so other stand-ins can clear their statics.</summary>
        public static event Action Resetting;

        /// <summary>Presses a key: it is down during the next frame only.</summary>
        public static void PressKey(KeyCode key) => pressed.Add(key);

        /// <summary>Steps frames of the given real length until the seconds have passed.</summary>
        public static void Run(float realSeconds, float frameSeconds = 1f / 60f)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(realSeconds / frameSeconds));
            for (int i = 0; i < frames; i++)
            {
                Step(frameSeconds);
            }
        }

        /// <summary>Steps one frame that lasts the given real seconds.</summary>
        public static void Step(float realSeconds)
        {
            Input.Down.Clear();
            Input.Down.UnionWith(pressed);
            pressed.Clear();

            Time.frameCount++;
            Time.unscaledDeltaTime = realSeconds;
            Time.realtimeSinceStartup += realSeconds;
            Time.unscaledTime += realSeconds;
            float scaled = realSeconds * Time.timeScale;

            RunStarts();
            fixedAccumulator += scaled;
            int steps = 0;
            // At most 50 fixed steps run in one frame, and the rest stays in the accumulator for
            // later frames; Unity instead limits catch-up through Time.maximumDeltaTime.
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime - 1e-6f && steps < 50)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                steps++;
                FixedStep();
            }

            Time.deltaTime = scaled;
            Time.time += scaled;
            RunStarts();
            Broadcast("Update");
            RunInvokes();
            RunCoroutines(c => !(c.Waiting is WaitForEndOfFrame) && !(c.Waiting is WaitForFixedUpdate));
            Broadcast("LateUpdate");
            BeforeGUI?.Invoke();
            // OnGUI is sent once per frame here, while Unity calls it at least twice per frame,
            // for the layout and repaint events, and again for input events.
            Broadcast("OnGUI");
            RunCoroutines(c => c.Waiting is WaitForEndOfFrame);
            RunDestroys();
        }

        private static void FixedStep()
        {
            float dt = Time.fixedDeltaTime;
            Time.fixedTime += dt;
            Time.fixedUnscaledTime += Time.fixedUnscaledDeltaTime;
            float savedDelta = Time.deltaTime;
            float savedTime = Time.time;
            Time.deltaTime = dt;
            Time.time = Time.fixedTime;
            Time.inFixedTimeStep = true;
            try
            {
                Broadcast("FixedUpdate");
                foreach (Rigidbody body in Object.Live.OfType<Rigidbody>().Where(b => b && b.gameObject.activeInHierarchy).ToArray())
                {
                    body.Integrate(dt);
                }
                RunCoroutines(c => c.Waiting is WaitForFixedUpdate);
            }
            finally
            {
                Time.inFixedTimeStep = false;
                Time.deltaTime = savedDelta;
                Time.time = savedTime;
            }
        }

        /// <summary>Plays a scene load: objects not kept with DontDestroyOnLoad are destroyed, then sceneLoaded runs.</summary>
        public static void LoadScene(string sceneName)
        {
            // Objects are destroyed and sceneLoaded is raised at once, while Unity's
            // SceneManager.LoadScene finishes the load in the next frame.
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g && g.transform.parent == null && !g.dontDestroyOnLoad).ToArray())
            {
                go.DestroyNow();
            }
            Scene previous = SceneManager.active;
            Time.levelLoadTime = Time.time;
            // The new build index is always the previous one plus one, unlike Unity, where it is
            // the scene's place in the build settings.
            SceneManager.Raise(previous, new Scene { name = sceneName, buildIndex = previous.buildIndex + 1 });
        }

        /// <summary>Destroys every object and resets clocks, input and the stand-ins' statics.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g && g.transform.parent == null).ToArray())
            {
                go.DestroyNow();
            }
            foreach (Object o in Object.Live.ToArray())
            {
                o.DestroyNow();
            }
            Object.Live.Clear();
            awoken.Clear();
            started.Clear();
            destroyQueue.Clear();
            invokes.Clear();
            coroutines.Clear();
            pressed.Clear();
            Input.Down.Clear();
            fixedAccumulator = 0f;
            Time.Reset();
            SceneManager.Reset();
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Random.InitState(12345);
            Exceptions.Clear();
            Debug.Lines.Clear();
            Resetting?.Invoke();
        }

        internal static void QueueDestroy(Object target, float delay)
        {
            destroyQueue.Add(new PendingDestroy { Target = target, At = Time.time + Mathf.Max(0f, delay) });
        }

        private static void RunDestroys()
        {
            foreach (PendingDestroy pending in destroyQueue.ToArray())
            {
                if (pending.At <= Time.time + 1e-6f)
                {
                    destroyQueue.Remove(pending);
                    if (pending.Target)
                    {
                        pending.Target.DestroyNow();
                    }
                }
            }
        }

        internal static void ComponentAdded(Component component)
        {
            if (component.gameObject.activeInHierarchy)
            {
                Wake(component);
            }
        }

        private static void Wake(Component component)
        {
            if (awoken.Add(component))
            {
                Send(component, "Awake");
            }
            if (component is Behaviour b && b.enabled && component)
            {
                Send(component, "OnEnable");
            }
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.GetComponentsInChildren(typeof(Component), true))
            {
                if (!c || c.gameObject.activeInHierarchy != nowActive)
                {
                    continue;
                }
                if (nowActive)
                {
                    Wake(c);
                }
                else if (c is Behaviour b && b.enabled && awoken.Contains(c))
                {
                    Send(c, "OnDisable");
                }
            }
            if (!nowActive)
            {
                // The engine stops an object's coroutines when it is deactivated.
                StopCoroutines(co => co.Owner && !co.Owner.gameObject.activeInHierarchy);
            }
        }

        internal static void ComponentDestroying(Component component)
        {
            if (awoken.Contains(component))
            {
                if (component is Behaviour b && b.enabled && component.gameObject.activeInHierarchy)
                {
                    Send(component, "OnDisable");
                }
                Send(component, "OnDestroy");
            }
            awoken.Remove(component);
            started.Remove(component);
            if (component is MonoBehaviour mb)
            {
                StopCoroutines(c => c.Owner == mb);
                invokes.RemoveAll(i => i.Owner == mb);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (!messageCache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, AnyInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messageCache[(type, message)] = method;
            }
            return method;
        }

        /// <summary>Calls a message by name on one object, logging what it throws.</summary>
        internal static void Send(Object target, string message)
        {
            MethodInfo method = FindMessage(target.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                object result = method.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb && message == "Start")
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e);
            }
        }

        internal static void Report(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        private static int OrderOf(Type type)
        {
            if (!orderCache.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
                orderCache[type] = order;
            }
            return order;
        }

        private static IEnumerable<MonoBehaviour> ActiveBehaviours() =>
            Object.Live.OfType<MonoBehaviour>().Where(b => b && b.isActiveAndEnabled).OrderBy(b => OrderOf(b.GetType())).ToArray();

        private static void RunStarts()
        {
            foreach (MonoBehaviour b in ActiveBehaviours())
            {
                if (awoken.Contains(b) && started.Add(b))
                {
                    Send(b, "Start");
                }
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in ActiveBehaviours())
            {
                if (b && b.isActiveAndEnabled && started.Contains(b))
                {
                    Send(b, message);
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            invokes.Add(new PendingInvoke { Owner = owner, Method = method, At = Time.time + time, Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string method) =>
            invokes.RemoveAll(i => i.Owner == owner && (method == null || i.Method == method));

        private static void RunInvokes()
        {
            foreach (PendingInvoke pending in invokes.OrderBy(i => i.At).ToArray())
            {
                if (!invokes.Contains(pending) || pending.At > Time.time + 1e-6f)
                {
                    continue;
                }
                if (!pending.Owner)
                {
                    invokes.Remove(pending);
                    continue;
                }
                if (pending.Repeat > 0f)
                {
                    pending.At += pending.Repeat;
                }
                else
                {
                    invokes.Remove(pending);
                }
                MethodInfo method = FindMessage(pending.Owner.GetType(), pending.Method);
                if (method == null)
                {
                    Debug.LogError("Trying to Invoke method: " + pending.Owner.GetType().Name + "." + pending.Method + " couldn't be called.");
                    continue;
                }
                try
                {
                    method.Invoke(pending.Owner, null);
                }
                catch (TargetInvocationException e)
                {
                    Report(e.InnerException ?? e);
                }
            }
        }

        internal static void StartCoroutine(Coroutine coroutine)
        {
            coroutines.Add(coroutine);
            Advance(coroutine);
        }

        internal static void StopCoroutines(Predicate<Coroutine> match)
        {
            foreach (Coroutine c in coroutines.Where(c => match(c)).ToArray())
            {
                c.Done = true;
                coroutines.Remove(c);
            }
        }

        private static bool StillWaiting(Coroutine c)
        {
            switch (c.Waiting)
            {
                case null:
                    return false;
                case WaitForSeconds _:
                    return Time.time + 1e-6f < c.WaitUntilTime;
                case Coroutine other:
                    return !other.Done;
                case CustomYieldInstruction custom:
                    return custom.keepWaiting;
                default:
                    return false;
            }
        }

        private static void RunCoroutines(Func<Coroutine, bool> phase)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Done || !phase(c))
                {
                    continue;
                }
                if (!c.Owner || !c.Owner.gameObject.activeInHierarchy)
                {
                    c.Done = true;
                    coroutines.Remove(c);
                    continue;
                }
                if (StillWaiting(c))
                {
                    continue;
                }
                Advance(c);
            }
        }

        /// <summary>Runs a coroutine to its next yield, following nested enumerators.</summary>
        private static void Advance(Coroutine c)
        {
            c.Waiting = null;
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e);
                    c.Stack.Clear();
                    break;
                }
                if (!more)
                {
                    c.Stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    c.Stack.Push(nested);
                    continue;
                }
                c.Waiting = current;
                if (current is WaitForSeconds wait)
                {
                    c.WaitUntilTime = Time.time + wait.Seconds;
                }
                return;
            }
            c.Done = true;
            coroutines.Remove(c);
        }

        /// <summary>Instantiate: copies a hierarchy with its components; references inside it point at the copies.</summary>
        internal static Object CloneHierarchy(GameObject original, Component wanted)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyObject(original, null, map);
            copy.name = original.name + "(Clone)";
            foreach (Object o in map.Values.ToArray())
            {
                if (o is Component c && !(c is Transform))
                {
                    for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    {
                        foreach (FieldInfo field in t.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                        {
                            if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(c) is Object target &&
                                map.TryGetValue(target, out Object mapped))
                            {
                                field.SetValue(c, mapped);
                            }
                        }
                    }
                }
            }
            if (copy.activeInHierarchy)
            {
                foreach (Component c in copy.GetComponentsInChildren(typeof(Component), false))
                {
                    Wake(c);
                }
            }
            return wanted == null ? (Object)copy : map[wanted];
        }

        private static GameObject CopyObject(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name);
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.layer = original.layer;
            copy.tag = original.tag;
            copy.SetActive(original.activeSelf);
            copy.transform.SetParent(parent, false);
            // For the root copy the parent is null, so when the original is a child, its local
            // position becomes the copy's world position; Unity's Instantiate keeps the original's
            // world position.
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components.Skip(1).ToArray())
            {
                // MemberwiseClone copies every field, including private non-serialized ones, and
                // leaves lists and arrays shared between original and copy; Unity's Instantiate
                // copies only serialized data and gives the copy its own collections.
                var clone = (Component)typeof(object).GetMethod("MemberwiseClone", AnyInstance).Invoke(c, null);
                clone.owner = copy;
                clone.Register();
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in original.transform.children.ToArray())
            {
                CopyObject(child.gameObject, copy.transform, map);
            }
            return copy;
        }
    }
}
