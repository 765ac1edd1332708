// Stand-in for Unity's MonoBehaviour life cycle, coroutines, Time and the player loop (EngineLoop, stepped by hosts).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized]
        internal bool _awoken;
        [NonSerialized]
        internal bool _started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new ArgumentNullException(nameof(routine));
            if (_destroyed || !gameObject.IsLive)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Scheduler.Coroutines.Add(coroutine);
            Scheduler.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine._done = true;
        }

        internal override bool Prepare(bool objectLive)
        {
            if (objectLive && !_awoken)
            {
                _awoken = true;
                Messages.Send(this, "Awake");
            }
            if (!_destroyed && !gameObject.IsLive)
                Scheduler.StopCoroutines(this);
            return !_destroyed;
        }

        internal override void OnLiveChanged(bool live)
        {
            if (live)
            {
                Scheduler.Add(this);
                Messages.Send(this, "OnEnable");
            }
            else
            {
                Scheduler.Behaviours.Remove(this);
                Messages.Send(this, "OnDisable");
            }
        }

        internal void SendDestroy()
        {
            Scheduler.StopCoroutines(this);
            if (_awoken)
                Messages.Send(this, "OnDestroy");
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _done;
        internal int _resumeFrame;
        internal double _resumeTime;
        internal Coroutine _waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame moves the clock on by exactly this amount, so deltaTime outside FixedUpdate
        /// never changes, whereas in Unity it follows the real time each frame took.
        /// </summary>
        internal const float FrameDelta = 1f / 30f;
        internal static double s_time;
        internal static double s_fixedTime;
        internal static bool s_inFixedStep;
        private static int s_frameCount;

        // Inside FixedUpdate these read the fixed clock, as in Unity.
        public static float time => (float)(s_inFixedStep ? s_fixedTime : s_time);
        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : FrameDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)s_fixedTime;
        public static int frameCount => s_frameCount;

        internal static void NextFrame() => s_frameCount++;

        internal static void Reset()
        {
            s_time = 0d;
            s_fixedTime = 0d;
            s_inFixedStep = false;
            s_frameCount = 0;
            fixedDeltaTime = 0.02f;
        }
    }

    // The player loop that hosts and tests step by hand.
    public static class EngineLoop
    {
        // One frame of 1/30 s: fixed steps (FixedUpdate, then physics), Start, Update, coroutines, Start, LateUpdate,
        // then the frame count moves on and pending Destroy calls take effect.
        public static void Frame()
        {
            Time.s_time += Time.FrameDelta;
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-7)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixedStep = true;
                try
                {
                    Scheduler.Run("FixedUpdate");
                    Physics.Step(Time.fixedDeltaTime);
                }
                finally
                {
                    Time.s_inFixedStep = false;
                }
            }
            Scheduler.RunStarts();
            Scheduler.Run("Update");
            Scheduler.ResumeCoroutines();
            Scheduler.RunStarts();
            Scheduler.Run("LateUpdate");
            Time.NextFrame();
            Object.ProcessPendingDestroys();
        }

        public static void Run(float seconds)
        {
            double end = Time.s_time + seconds;
            while (Time.s_time < end - 1e-6)
                Frame();
        }

        // Destroys every object at once (OnDestroy runs) and clears the engine's registries and clocks.
        public static void Reset()
        {
            Object.DestroyEverything();
            Scheduler.Clear();
            Resources.Clear();
            Physics.ResetState();
            LayerMask.ResetNames();
            Shader.ClearCache();
            RenderTexture.active = null;
            Time.Reset();
        }
    }

    // Finds and calls the engine messages (Awake, Update, ...) declared on a script, public or not.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_orders = new Dictionary<Type, int>();

        public static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo method))
                return method;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }
            return s_methods[(type, name)] = method;
        }

        public static object Send(Object target, string name)
        {
            MethodInfo method = Find(target.GetType(), name);
            return method == null ? null : Invoke(target, method);
        }

        // Calls through the MethodInfo, so Harmony patches on the message run; exceptions are logged as in Unity.
        public static object Invoke(Object target, MethodInfo method)
        {
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        public static int Order(Type type)
        {
            if (!s_orders.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                s_orders[type] = order;
            }
            return order;
        }
    }

    internal static class Scheduler
    {
        // Live behaviours, sorted by execution order and then by the time they went live.
        public static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        public static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void Add(MonoBehaviour behaviour)
        {
            int order = Messages.Order(behaviour.GetType());
            int index = Behaviours.Count;
            while (index > 0 && Messages.Order(Behaviours[index - 1].GetType()) > order)
                index--;
            Behaviours.Insert(index, behaviour);
        }

        public static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour._live || behaviour._started || behaviour._destroyed)
                    continue;
                behaviour._started = true;
                if (Messages.Send(behaviour, "Start") is IEnumerator routine && behaviour)
                    behaviour.StartCoroutine(routine);
            }
        }

        public static void Run(string message)
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour._live || !behaviour._started || behaviour._destroyed)
                    continue;
                MethodInfo method = Messages.Find(behaviour.GetType(), message);
                if (method != null)
                    Messages.Invoke(behaviour, method);
            }
        }

        // Runs a coroutine until its next yield: null waits a frame, WaitForSeconds a time, a Coroutine its end,
        // and a nested IEnumerator runs inside it.
        public static void Step(Coroutine coroutine)
        {
            while (!coroutine._done)
            {
                if (coroutine._stack.Count == 0)
                {
                    coroutine._done = true;
                    return;
                }
                IEnumerator top = coroutine._stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    coroutine._done = true;
                    return;
                }
                if (!moved)
                {
                    coroutine._stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    coroutine._stack.Push(nested);
                    continue;
                }
                coroutine._resumeFrame = Time.frameCount + 1;
                coroutine._resumeTime = current is WaitForSeconds wait ? Time.s_time + wait._seconds : 0d;
                coroutine._waitFor = current as Coroutine;
                return;
            }
        }

        public static void ResumeCoroutines()
        {
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine._done)
                    continue;
                if (!coroutine._owner || !coroutine._owner.gameObject.IsLive)
                {
                    coroutine._done = true;
                    continue;
                }
                if (Time.frameCount < coroutine._resumeFrame || Time.s_time + 1e-7 < coroutine._resumeTime ||
                    (coroutine._waitFor != null && !coroutine._waitFor._done))
                {
                    continue;
                }
                Step(coroutine);
            }
            Coroutines.RemoveAll(c => c._done);
        }

        public static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in Coroutines)
            {
                if (ReferenceEquals(coroutine._owner, owner))
                    coroutine._done = true;
            }
        }

        public static void Clear()
        {
            Behaviours.Clear();
            Coroutines.Clear();
        }
    }
}
