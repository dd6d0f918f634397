// Stands in for the Unity engine: the frame loop that calls the behaviours' messages, Time, Debug, and the stub-only Frames driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static bool inFixedStep;
        static float frameDelta;

        public static float time { get; internal set; }
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : frameDelta; } internal set { frameDelta = value; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// This returns the raw deltaTime, with none of the smoothing over recent frames that Unity
        /// applies.
        /// </summary>
        public static float smoothDeltaTime { get { return deltaTime; } }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int captureFramerate { get; set; }
    }

    public static class Debug
    {
        /// <summary>Stub only: everything logged, in order.</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>
        /// This is always true here, whereas Unity gives false in a non-development player build.
        /// </summary>
        public static bool isDebugBuild { get { return true; } }

        static void Write(string kind, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Lines.Add(text);
            Console.WriteLine(kind == null ? text : "[" + kind + "] " + text);
        }

        public static void Log(object message) { Write(null, message); }
        /// <summary>
        /// The context object is ignored; Unity uses it to highlight that object when the console
        /// entry is selected.
        /// </summary>
        public static void Log(object message, Object context) { Write(null, message); }
        public static void LogWarning(object message) { Write("Warning", message); }
        public static void LogWarning(object message, Object context) { Write("Warning", message); }
        public static void LogError(object message) { Write("Error", message); }
        public static void LogError(object message, Object context) { Write("Error", message); }
        public static void LogException(Exception exception) { Write("Exception", exception); }
        public static void LogException(Exception exception, Object context) { Write("Exception", exception); }
        public static void LogFormat(string format, params object[] args) { Write(null, string.Format(format, args)); }
        public static void LogWarningFormat(string format, params object[] args) { Write("Warning", string.Format(format, args)); }
        public static void LogErrorFormat(string format, params object[] args) { Write("Error", string.Format(format, args)); }
        /// <summary>
        /// These Draw methods do nothing here, whereas Unity draws the lines in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }

    /// <summary>Stub only: drives frames the way the engine's player loop would.</summary>
    public static class Frames
    {
        struct Doom
        {
            public Object Target;
            public float At;
        }

        class Call
        {
            public MonoBehaviour Owner;
            public string Method;
            public float At, Every;
        }

        static readonly List<Doom> dooms = new List<Doom>();
        static readonly List<Call> calls = new List<Call>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly Dictionary<Coroutine, float> sleeping = new Dictionary<Coroutine, float>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame: time advances; Start (once), FixedUpdate, Update, due Invokes and coroutines, LateUpdate; then queued Destroys.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            // This advances by the given dt, not by the wall clock as in Unity.
            Time.realtimeSinceStartup += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.timeSinceLevelLoad += Time.deltaTime;
            // FixedUpdate runs exactly once per Step whatever dt is, and fixedTime simply equals
            // time. Unity instead runs FixedUpdate once for each whole fixedDeltaTime step that
            // fits, possibly none. maximumDeltaTime and captureFramerate are not applied here
            // either, unlike Unity.
            Time.fixedTime = Time.time;

            List<MonoBehaviour> all = Behaviours();
            foreach (MonoBehaviour b in all)
                if (b.awoken && !b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    object r = Message(b, "Start");
                    if (r is IEnumerator e) StartCoroutine(b, e);
                }
            Time.inFixedStep = true;
            try
            {
                Each(all, "FixedUpdate");
            }
            finally
            {
                Time.inFixedStep = false;
            }
            Each(all, "Update");
            Invokes();
            Coroutines();
            Each(all, "LateUpdate");
            Doomed();
            Object.Live.RemoveAll(o => o.destroyed);
            Input.EndFrame();
        }

        /// <summary>Runs the given number of frames.</summary>
        public static void Run(int frames, float dt = 0.02f)
        {
            for (int i = 0; i < frames; i++) Step(dt);
        }

        /// <summary>Destroys every game object not marked DontDestroyOnLoad (OnDestroy called).</summary>
        public static void UnloadScene()
        {
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject g && !g.destroyed && g.transform.parent == null && !g.keptOnLoad) g.DestroyNow();
            Object.Live.RemoveAll(o => o.destroyed);
            Time.timeSinceLevelLoad = 0f;
        }

        /// <summary>Destroys everything (OnDestroy called) and puts Time, Random and Debug.Lines back to the start.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject g && !g.destroyed && g.transform.parent == null) g.DestroyNow();
            foreach (Object o in Object.Live) o.destroyed = true;
            Object.Live.Clear();
            dooms.Clear();
            calls.Clear();
            routines.Clear();
            sleeping.Clear();
            Time.time = Time.fixedTime = Time.unscaledTime = Time.realtimeSinceStartup = Time.timeSinceLevelLoad = 0f;
            Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Time.captureFramerate = 0;
            Random.InitState(0);
            Debug.Lines.Clear();
        }

        static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> all = new List<MonoBehaviour>();
            foreach (Object o in Object.Live.ToArray()) if (o is MonoBehaviour b && !b.destroyed) all.Add(b);
            return all;
        }

        static void Each(List<MonoBehaviour> all, string name)
        {
            foreach (MonoBehaviour b in all)
                if (b.started && b.isActiveAndEnabled) Message(b, name);
        }

        /// <summary>Calls a parameterless message (public or private, on the type or its bases) if the object has one.</summary>
        internal static object Message(object target, string name)
        {
            Type type = target.GetType();
            MethodInfo m;
            if (!messages.TryGetValue((type, name), out m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, name)] = m;
            }
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        /// <summary>Awake, then OnEnable when enabled; once per behaviour.</summary>
        internal static void Wake(Component c)
        {
            MonoBehaviour b = c as MonoBehaviour;
            if (b == null || b.awoken) return;
            b.awoken = true;
            Message(b, "Awake");
            if (b.enabled && !b.destroyed) Message(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!b.gameObject.activeSelf) continue;
                if (nowActive)
                {
                    if (!b.awoken) Wake(b);
                    else if (b.enabled) Message(b, "OnEnable");
                }
                else if (b.awoken && b.enabled) Message(b, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour c, bool value)
        {
            MonoBehaviour b = c as MonoBehaviour;
            if (b == null) return;
            if (!value) { if (b.awoken) Message(b, "OnDisable"); }
            else if (!b.awoken) Wake(b);
            else Message(b, "OnEnable");
        }

        /// <summary>OnDisable and OnDestroy of a behaviour that woke; its invokes and coroutines stop.</summary>
        internal static void Ending(Component c)
        {
            MonoBehaviour b = c as MonoBehaviour;
            if (b == null) return;
            StopCoroutines(b, null);
            CancelInvoke(b, null);
            if (!b.awoken) return;
            if (b.isActiveAndEnabled) Message(b, "OnDisable");
            Message(b, "OnDestroy");
        }

        internal static void QueueDestroy(Object o, float at) { dooms.Add(new Doom { Target = o, At = at }); }

        static void Doomed()
        {
            for (int pass = 0; pass < 100; pass++)
            {
                List<Doom> due = dooms.FindAll(d => d.At <= Time.time);
                if (due.Count == 0) return;
                dooms.RemoveAll(d => d.At <= Time.time);
                foreach (Doom d in due) if (!d.Target.destroyed) d.Target.DestroyNow();
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time, float every)
        {
            calls.Add(new Call { Owner = owner, Method = method, At = Time.time + time, Every = every });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string method) { calls.RemoveAll(c => c.Owner == (object)owner && (method == null || c.Method == method)); }
        internal static bool IsInvoking(MonoBehaviour owner, string method) { return calls.Exists(c => c.Owner == (object)owner && c.Method == method); }

        static void Invokes()
        {
            foreach (Call c in calls.ToArray())
            {
                if (c.At > Time.time || !calls.Contains(c)) continue;
                if (c.Every > 0f) c.At += c.Every;
                else calls.Remove(c);
                if (c.Owner.isActiveAndEnabled) Message(c.Owner, c.Method);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Advance(c);
            if (!c.done) routines.Add(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in routines)
                if (c.owner == (object)owner && (routine == null || c.stack.Contains(routine))) c.done = true;
        }

        static void Coroutines()
        {
            foreach (Coroutine c in routines.ToArray())
            {
                if (c.done || c.owner.destroyed) { c.done = true; continue; }
                // A coroutine whose object is inactive is only paused and resumes when the object
                // is reactivated, whereas Unity stops all coroutines of a deactivated GameObject.
                if (!c.owner.gameObject.activeInHierarchy) continue;
                if (sleeping.TryGetValue(c, out float until))
                {
                    if (Time.time < until) continue;
                    sleeping.Remove(c);
                }
                if (c.stack.Count > 0 && c.stack.Peek().Current is Coroutine inner && !inner.done) continue;
                Advance(c);
            }
            routines.RemoveAll(c => c.done);
        }

        /// <summary>Runs the routine to its next yield; a yielded IEnumerator runs nested.</summary>
        static void Advance(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                // Any other yielded value, null included, resumes the routine at the next Step's
                // coroutine pass. Unity's WaitForFixedUpdate and WaitForEndOfFrame get no special
                // timing here.
                if (y is WaitForSeconds w) sleeping[c] = Time.time + w.seconds;
                return;
            }
            c.done = true;
        }
    }
}
