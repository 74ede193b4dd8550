// Stand-in for Unity's coroutines and yield instructions (not Unity); the frame loop resumes them.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal int waitFrame;
        internal float waitUntilTime;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
            Root = routine;
        }

        internal IEnumerator Root { get; }

        internal void Stop()
        {
            finished = true;
            stack.Clear();
            owner.coroutines.Remove(this);
        }

        internal bool Ready(bool endOfFrame)
        {
            if (finished)
            {
                return false;
            }

            object w = waitFor;
            if (w is WaitForEndOfFrame)
            {
                return endOfFrame;
            }

            if (endOfFrame)
            {
                return false;
            }

            if (Time.frameCount <= waitFrame)
            {
                return false;
            }

            if (w is WaitForSeconds)
            {
                return Time.time >= waitUntilTime;
            }

            if (w is Coroutine other)
            {
                return other.finished;
            }

            if (w is AsyncOperation operation)
            {
                return operation.isDone;
            }

            return true;
        }

        internal void Advance()
        {
            waitFor = null;
            while (!finished && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }

                if (finished)
                {
                    return;
                }

                if (!more)
                {
                    stack.Pop();
                    continue;
                }

                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }

                if (current is Coroutine other && other.finished)
                {
                    continue;
                }

                waitFor = current;
                waitFrame = Time.frameCount;
                if (current is WaitForSeconds seconds)
                {
                    waitUntilTime = Time.time + seconds.seconds;
                }

                return;
            }

            if (!finished)
            {
                Stop();
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f)
                {
                    waitUntil = Time.realtimeSinceStartup + waitTime;
                }

                if (Time.realtimeSinceStartup < waitUntil)
                {
                    return true;
                }

                waitUntil = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private bool done;

        /// <summary>
        /// This is a plain event, so a handler added after SetDone has run is never called. Unity
        /// calls a handler registered on an already completed operation at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        public virtual bool isDone => done;

        /// <summary>
        /// Progress is only ever 0 or 1 here, and this class never reads allowSceneActivation.
        /// Unity reports intermediate progress and holds a scene load at 0.9 while activation is
        /// off.
        /// </summary>
        public virtual float progress => isDone ? 1f : 0f;

        public bool allowSceneActivation { get; set; } = true;

        protected void SetDone()
        {
            if (done)
            {
                return;
            }

            done = true;
            completed?.Invoke(this);
        }
    }
}
