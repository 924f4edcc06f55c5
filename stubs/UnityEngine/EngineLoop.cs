// Stand-in for the Unity engine's player loop: one frame step that the host drives in simulated
// time, messages by name (Awake, Start, Update, FixedUpdate, OnDestroy, ...), coroutines and the
// end-of-frame Destroy queue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_resumeAt;
        internal bool m_waitFixed;
        internal Coroutine m_waitFor;
        internal bool m_done;
    }

    public static class EngineLoop
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object target, float at)> s_destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static int s_assetDepth;

        /// <summary>Raised after each frame, so the host's own per-frame work can run.</summary>
        public static Action FrameEnded;

        internal static IEnumerable<GameObject> SceneObjects => s_objects.Where(go => !go.m_destroyed && !go.m_isAsset).ToArray();
        internal static bool CreatingAssets => s_assetDepth > 0;

        /// <summary>GameObjects created inside this scope are prefab assets: never awake, never found.</summary>
        public static IDisposable AssetScope()
        {
            s_assetDepth++;
            return new Scope(() => s_assetDepth--);
        }

        private sealed class Scope : IDisposable
        {
            private Action _end;
            public Scope(Action end) { _end = end; }
            public void Dispose() { _end?.Invoke(); _end = null; }
        }

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static void Unregister(GameObject go) => s_objects.Remove(go);

        internal static void Wake(Component c)
        {
            if (c.m_destroyed || c.m_gameObject.m_isAsset)
                return;
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                if (c is MonoBehaviour mb)
                {
                    s_behaviours.Add(mb);
                    s_pendingStart.Add(mb);
                }

                Send(c, "Awake");
            }

            if (c is Behaviour b && b.enabled && !c.m_destroyed)
                Send(c, "OnEnable");
        }

        internal static void Sleep(Component c)
        {
            if (!c.m_awoken || c.m_destroyed)
                return;
            if (c is MonoBehaviour mb)
                StopAllCoroutines(mb);
            if (c is Behaviour b && b.enabled)
                Send(c, "OnDisable");
        }

        internal static void Retire(Component c)
        {
            if (c.m_destroyed)
                return;
            if (c.m_awoken && c.m_gameObject.activeInHierarchy)
                Sleep(c);
            if (c.m_awoken)
                Send(c, "OnDestroy");
            c.m_destroyed = true;
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                s_behaviours.Remove(mb);
                s_pendingStart.Remove(mb);
            }
        }

        internal static void ScheduleDestroy(Object target, float at) => s_destroyQueue.Add((target, at));

        public static void Send(Component c, string message)
        {
            MethodInfo method = Message(c.GetType(), message);
            if (method == null)
                return;
            try
            {
                // A message method that returns an IEnumerator, such as a coroutine-style Start,
                // is only invoked here and its result is dropped, so its iterator body never runs.
                // Unity runs such a Start as a coroutine.
                method.Invoke(c, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        private static MethodInfo Message(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo found))
                return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_messages[(type, message)] = found;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                throw new ArgumentNullException(nameof(routine));
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }

            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null)
                return;
            co.m_done = true;
            s_coroutines.Remove(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
                if (ReferenceEquals(co.m_owner, owner))
                    StopCoroutine(co);
        }

        private static void Advance(Coroutine co)
        {
            co.m_waitFixed = false;
            co.m_waitFor = null;
            co.m_resumeAt = 0f;
            while (!co.m_done && co.m_stack.Count > 0)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    StopCoroutine(co);
                    return;
                }

                if (co.m_done)
                    return;
                if (!more)
                {
                    co.m_stack.Pop();
                    continue;
                }

                switch (top.Current)
                {
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    case Coroutine other:
                        co.m_waitFor = other;
                        return;
                    case WaitForSeconds wait:
                        co.m_resumeAt = Time.time + wait.m_seconds;
                        return;
                    case WaitForFixedUpdate _:
                        co.m_waitFixed = true;
                        return;
                    default:
                        co.m_resumeAt = Time.time + 1e-6f;
                        return;
                }
            }

            co.m_done = true;
            s_coroutines.Remove(co);
        }

        private static void RunCoroutines(bool fixedStep)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done || co.m_waitFixed != fixedStep)
                    continue;
                if (co.m_waitFor != null && !co.m_waitFor.m_done)
                    continue;
                if (!fixedStep && co.m_waitFor == null && co.m_resumeAt > Time.time)
                    continue;
                Advance(co);
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (!mb.m_destroyed && mb.isActiveAndEnabled && !s_pendingStart.Contains(mb))
                    Send(mb, message);
        }

        /// <summary>One frame of <paramref name="deltaTime"/> simulated seconds.</summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            // Time.fixedDeltaTime is set equal to the frame step, so FixedUpdate runs exactly once
            // per Step. In Unity, Time.fixedDeltaTime is a separate setting, and FixedUpdate can
            // run zero, one or several times in a frame.
            Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour mb in s_pendingStart.ToArray())
            {
                if (mb.m_destroyed || !mb.isActiveAndEnabled)
                    continue;
                s_pendingStart.Remove(mb);
                Send(mb, "Start");
            }

            Broadcast("FixedUpdate");
            Physics.Simulate(deltaTime);
            RunCoroutines(true);
            Broadcast("Update");
            RunCoroutines(false);
            Broadcast("LateUpdate");
            foreach ((Object target, float at) in s_destroyQueue.ToArray())
            {
                if (at > Time.time)
                    continue;
                s_destroyQueue.Remove((target, at));
                Object.DestroyImmediate(target);
            }

            FrameEnded?.Invoke();
        }

        /// <summary>Runs frames until <paramref name="seconds"/> of simulated time have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            float end = Time.time + seconds;
            while (Time.time < end - deltaTime * 0.5f)
                Step(deltaTime);
        }

        /// <summary>Destroys every scene object and asset, and starts time and the random state anew.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray())
                if (go.transform.parent == null)
                    go.DestroyNow();
            s_objects.Clear();
            s_behaviours.Clear();
            s_pendingStart.Clear();
            s_coroutines.Clear();
            s_destroyQueue.Clear();
            FrameEnded = null;
            Time.time = 0f;
            Time.frameCount = 0;
            Random.InitState(12345);
        }
    }
}
