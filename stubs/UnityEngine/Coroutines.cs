// Stands in for Unity: coroutines, yield instructions, async operations and Awaitable. Not the engine; only what Torlavex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Awaitables and async operations here finish through EngineLoop.When, which is given a
    /// readiness test and an action. Awaitable.Complete records only the first outcome and runs the
    /// stored continuation once. GetResult rethrows a recorded failure, such as
    /// OperationCanceledException after cancellation.
    /// </summary>
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal double waitUntil;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < until) return true;
                Reset();
                return false;
            }
        }
        public override void Reset() { until = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool finished;
        Action<AsyncOperation> handlers;
        internal float progressValue;

        internal virtual bool Finished() => finished;
        internal void Finish() { finished = true; }
        public bool isDone => Finished();
        public float progress => isDone ? 1f : progressValue;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone && handlers == null) { value?.Invoke(this); return; }
                var first = handlers == null;
                handlers += value;
                if (first) EngineLoop.When(() => isDone, Announce);
            }
            remove { handlers -= value; }
        }

        void Announce()
        {
            var run = handlers;
            handlers = null;
            run?.Invoke(this);
        }

        public Awaitable.Awaiter GetAwaiter()
        {
            var a = new Awaitable();
            if (isDone) a.Complete(null); else EngineLoop.When(() => isDone, () => a.Complete(null));
            return a.GetAwaiter();
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object loaded;
        public Object asset => loaded;
    }

    public class Awaitable
    {
        bool done;
        Exception error;
        Action continuation;

        internal void Complete(Exception failure)
        {
            if (done) return;
            error = failure; done = true;
            var run = continuation; continuation = null;
            run?.Invoke();
        }

        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            var frame = Time.frameCount;
            return Waiting(() => Time.frameCount > frame, cancellationToken);
        }

        public static Awaitable WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default)
        {
            var until = Time.timeAsDouble + seconds;
            return Waiting(() => Time.timeAsDouble >= until, cancellationToken);
        }

        /// <summary>
        /// This stub waits for the frame count to rise, just as NextFrameAsync does, whereas Unity
        /// resumes at the end of the current frame.
        /// </summary>
        public static Awaitable EndOfFrameAsync(CancellationToken cancellationToken = default) => NextFrameAsync(cancellationToken);

        static Awaitable Waiting(Func<bool> ready, CancellationToken token)
        {
            var a = new Awaitable();
            if (token.IsCancellationRequested) { a.Complete(new OperationCanceledException(token)); return a; }
            EngineLoop.When(() => ready() || token.IsCancellationRequested,
                () => a.Complete(token.IsCancellationRequested ? new OperationCanceledException(token) : null));
            return a;
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable awaitable;
            internal Awaiter(Awaitable awaitable) { this.awaitable = awaitable; }
            public bool IsCompleted => awaitable.done;
            public void OnCompleted(Action continuation)
            {
                if (awaitable.done) continuation();
                else awaitable.continuation += continuation;
            }
            public void GetResult()
            {
                if (awaitable.error != null) throw awaitable.error;
            }
        }
    }
}
