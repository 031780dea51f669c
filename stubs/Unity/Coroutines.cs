// Stand-in for the Unity engine: coroutines and their yield instructions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>
    /// Unity's WaitForSecondsRealtime is a CustomYieldInstruction, so it is also an IEnumerator
    /// with a settable waitTime. Here it is a plain YieldInstruction that Ready checks against
    /// unscaled time.
    /// </summary>
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal int yieldFrame;
        internal double resumeAt;
        internal bool done;
    }
}

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void Clear() => running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            running.Remove(c);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.owner == owner && c.routine == routine) Stop(c);
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (ReferenceEquals(c.owner, owner)) Stop(c);
            }
        }

        private static void Step(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (System.Exception e)
                {
                    Engine.ReportException(e);
                    Stop(c);
                    return;
                }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        Stop(c);
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.waitFor = current;
                c.yieldFrame = Time.frameCount;
                c.resumeAt = current is WaitForSeconds w ? Time.time + w.seconds
                    : current is WaitForSecondsRealtime r ? Time.unscaledTime + r.seconds
                    : 0;
                return;
            }
        }

        private static bool Ready(Coroutine c)
        {
            switch (c.waitFor)
            {
                case WaitForFixedUpdate _: return false;
                case WaitForSeconds _: return Time.time >= c.resumeAt - 1e-5;
                case WaitForSecondsRealtime _: return Time.unscaledTime >= c.resumeAt - 1e-5;
                case Coroutine other: return other.done;
                default: return Time.frameCount > c.yieldFrame;
            }
        }

        internal static void ResumeAfterUpdate()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (!c.done && Ready(c)) Step(c);
            }
        }

        internal static void ResumeAfterFixedUpdate()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (!c.done && c.waitFor is WaitForFixedUpdate) Step(c);
            }
        }
    }
}
