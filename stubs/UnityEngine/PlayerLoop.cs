// Stand-in for the Unity engine: the player loop that the host steps frame by frame. Each Step runs
// Start for new components, Update, coroutines, Invoke/InvokeRepeating, the animators, LateUpdate,
// the end of the frame, and the destruction that Destroy scheduled.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Steps frames for the host. Step advances time by the given deltaTime, makes keys pressed
    /// since the last Step down for this frame (and up in the next), runs actions queued from other
    /// threads, calls Start once on each registered behaviour that runs, then Update, resumes
    /// coroutines, fires Invoke calls that are due, updates the animators, calls LateUpdate,
    /// resumes coroutines that wait for the end of the frame, and carries out delayed destroys that
    /// are due. A coroutine is kept as a stack of enumerators, so a nested routine it yields runs
    /// inside it, and Ready decides from the yielded value in which of the two passes it resumes.
    /// Static lists hold the components, coroutines, invocations and pending destroys that these
    /// calls share, and Reset empties them between tests.
    /// </summary>
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingFor;
        internal float resumeTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !predicate(); }
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return predicate(); }
        }
    }

    /// <summary>The host's handle on the engine: it steps frames and runs the engine's queues.</summary>
    public static class PlayerLoop
    {
        sealed class Invocation
        {
            internal MonoBehaviour target;
            internal string method;
            internal float time;
            internal float repeat;
        }

        static readonly List<Component> components = new List<Component>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Invocation> invocations = new List<Invocation>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        static readonly Queue<Action> mainThreadQueue = new Queue<Action>();

        /// <summary>True once Application.Quit has been called.</summary>
        public static bool QuitRequested { get; internal set; }

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour)
            {
                components.Add(c);
            }
        }

        internal static void Forget(Component c)
        {
            components.Remove(c);
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                CancelInvoke(mb, null);
            }
        }

        static int awaited;

        /// <summary>
        /// Whether the game still awaits work off the engine's thread (a request on its way) or an
        /// action that such work left for the next Step.
        /// </summary>
        public static bool Awaiting
        {
            get
            {
                lock (mainThreadQueue)
                {
                    return System.Threading.Volatile.Read(ref awaited) > 0 || mainThreadQueue.Count > 0;
                }
            }
        }

        /// <summary>Counts work started off the engine's thread as awaited until its task ends.</summary>
        public static T Await<T>(T work) where T : System.Threading.Tasks.Task
        {
            System.Threading.Interlocked.Increment(ref awaited);
            work.ContinueWith(_ => System.Threading.Interlocked.Decrement(ref awaited), System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
            return work;
        }

        /// <summary>Runs an action on the engine's thread during the next Step (for work done on other threads).</summary>
        public static void RunOnMainThread(Action action)
        {
            lock (mainThreadQueue)
            {
                mainThreadQueue.Enqueue(action);
            }
        }

        static readonly List<KeyCode> pressedKeys = new List<KeyCode>();

        /// <summary>A key (e.g. the Back button, Escape) is pressed before the next frame and let go in the one after.</summary>
        public static void PressKey(KeyCode key)
        {
            pressedKeys.Add(key);
        }

        /// <summary>The app goes to the background (paused) or comes back: OnApplicationPause reaches every behaviour.</summary>
        public static void PauseApplication(bool paused)
        {
            foreach (Component c in components.ToArray())
            {
                Messages.Call(c, "OnApplicationPause", paused);
            }
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            // Time moves only by the deltaTime the host passes, not by wall-clock time as in
            // Unity, and this frame sends no FixedUpdate, unlike Unity, which calls it on its
            // fixed timestep.
            Time.Advance(deltaTime);
            Input.keysUp.Clear();
            Input.keysUp.UnionWith(Input.keysDown);
            Input.keysDown.Clear();
            Input.keysDown.UnionWith(pressedKeys);
            pressedKeys.Clear();
            RunMainThreadQueue();
            foreach (Component c in components.ToArray())
            {
                if (c.started || !Runs(c))
                {
                    continue;
                }
                c.started = true;
                object result = Messages.Call(c, "Start");
                if (result is IEnumerator routine && Runs(c))
                {
                    StartCoroutine((MonoBehaviour)c, routine);
                }
            }
            CallAll("Update");
            ResumeCoroutines(false);
            RunInvocations();
            Animator.UpdateAll(Time.deltaTime);
            CallAll("LateUpdate");
            ResumeCoroutines(true);
            RunDestroys();
        }

        /// <summary>Steps frames of deltaTime until the condition holds or maxFrames have run; says whether it held.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames, float deltaTime, bool realTime)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition())
                {
                    return true;
                }
                if (realTime)
                {
                    System.Threading.Thread.Sleep((int)(deltaTime * 1000f));
                }
                Step(deltaTime);
            }
            return condition();
        }

        /// <summary>Destroys every object and clears the engine's queues (between tests).</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.transform.parent == null)
                {
                    go.DestroyNow();
                }
            }
            components.Clear();
            coroutines.Clear();
            invocations.Clear();
            pendingDestroys.Clear();
            pressedKeys.Clear();
            Input.keysDown.Clear();
            Input.keysUp.Clear();
            lock (mainThreadQueue)
            {
                mainThreadQueue.Clear();
            }
            QuitRequested = false;
            Application.OpenedURLs.Clear();
            PlayerPrefs.Reload();
            SceneManagement.SceneManager.ResetScenes();
        }

        static void RunMainThreadQueue()
        {
            while (true)
            {
                Action next;
                lock (mainThreadQueue)
                {
                    if (mainThreadQueue.Count == 0)
                    {
                        return;
                    }
                    next = mainThreadQueue.Dequeue();
                }
                try
                {
                    next();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static bool Runs(Component c)
        {
            return !c.destroyed && c.owner != null && c.owner.activeInHierarchy && c.awoken && (!(c is Behaviour b) || b.enabled);
        }

        static void CallAll(string message)
        {
            foreach (Component c in components.ToArray())
            {
                if (c.started && Runs(c))
                {
                    MethodInfo m = Messages.Find(c.GetType(), message, 0);
                    if (m != null)
                    {
                        Messages.Invoke(c, m, new object[0]);
                    }
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (ReferenceEquals(c.owner, owner))
                {
                    Finish(c);
                }
            }
        }

        internal static void Finish(Coroutine co)
        {
            co.done = true;
            coroutines.Remove(co);
        }

        /// <summary>Runs a coroutine until its next yield, following nested routines.</summary>
        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    Finish(co);
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.done)
                {
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitingFor = current;
                if (current is WaitForSeconds wait)
                {
                    co.resumeTime = Time.time + wait.seconds;
                }
                return;
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            object w = co.waitingFor;
            if (w is WaitForEndOfFrame)
            {
                return endOfFrame;
            }
            if (endOfFrame)
            {
                return false;
            }
            switch (w)
            {
                case WaitForSeconds _:
                    return Time.time >= co.resumeTime;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                case AsyncOperation op:
                    return op.isDone;
                case Coroutine other:
                    return other.done;
                default:
                    return true;
            }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done)
                {
                    continue;
                }
                if (Object.IsNull(co.owner) || !co.owner.gameObject.activeInHierarchy)
                {
                    Finish(co);
                    continue;
                }
                if (Ready(co, endOfFrame))
                {
                    co.waitingFor = null;
                    Advance(co);
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            invocations.Add(new Invocation { target = target, method = method, time = Time.time + time, repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            invocations.RemoveAll(i => ReferenceEquals(i.target, target) && (method == null || i.method == method));
        }

        static void RunInvocations()
        {
            foreach (Invocation inv in invocations.ToArray())
            {
                if (!invocations.Contains(inv) || Time.time < inv.time)
                {
                    continue;
                }
                if (Object.IsNull(inv.target))
                {
                    invocations.Remove(inv);
                    continue;
                }
                if (inv.repeat > 0f)
                {
                    inv.time += inv.repeat;
                }
                else
                {
                    invocations.Remove(inv);
                }
                if (inv.target.gameObject.activeInHierarchy)
                {
                    Messages.Call(inv.target, inv.method);
                }
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        static void RunDestroys()
        {
            foreach (KeyValuePair<Object, float> pending in pendingDestroys.ToArray())
            {
                if (Time.time >= pending.Value)
                {
                    pendingDestroys.Remove(pending);
                    if (!Object.IsNull(pending.Key))
                    {
                        pending.Key.DestroyNow();
                    }
                }
            }
        }
    }
}
