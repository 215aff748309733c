// Stand-in for UnityEngine (player loop): HostLoop frame driver, coroutines and yield instructions, AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class HostLoop
    {
        static string gameDir = Path.Combine(Path.GetTempPath(), "unity-stand-in");
        public static string GameDir { get => gameDir; set { gameDir = value; PlayerPrefs.Reload(); } }
        public static int FrameCount { get; private set; }
        internal static bool InFrame;

        public static void Frame(float deltaTime)
        {
            FrameCount++; InFrame = true;
            Time.Advance(deltaTime);
            Input.BeginFrame();
            foreach (var b in Snapshot()) if (!b.started && b.LiveNow) { b.started = true; if (b.Msg("Start") is IEnumerator e) b.StartCoroutine(e); }
            foreach (var b in Snapshot()) if (b.started && b.LiveNow) b.Msg("Update");
            foreach (var b in Snapshot()) Step(b, false);
            foreach (var b in Snapshot()) if (b.started && b.LiveNow) b.Msg("LateUpdate");
            GUI.BeginFrame();
            foreach (var b in Snapshot()) if (b.started && b.LiveNow) b.Msg("OnGUI");
            GUI.EndFrame();
            foreach (var b in Snapshot()) Step(b, true);
            var due = Object.pending.Where(p => p.t <= Time.time).ToList();
            Object.pending.RemoveAll(p => p.t <= Time.time);
            foreach (var (o, _) in due) Object.DestroyNow(o);
            InFrame = false;
        }
        static MonoBehaviour[] Snapshot() => MonoBehaviour.all.Where(b => b.go != null && !b.destroyed).ToArray();
        static void Step(MonoBehaviour b, bool endOfFrame)
        {
            if (b.destroyed || !b.go.activeInHierarchy) return;
            foreach (var c in b.routines.ToArray())
                if (!c.done && c.Step(endOfFrame)) b.routines.Remove(c);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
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
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f; return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => !p();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => p();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        public virtual bool isDone => done;
        public float progress => done ? 1f : 0f;
        public bool allowSceneActivation = true;
        public int priority;
        public event Action<AsyncOperation> completed;
        internal void Complete() { if (done) return; done = true; completed?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new();
        internal readonly IEnumerator root;
        internal bool done;
        object wait; int frame = -1; float until;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { root = routine; stack.Push(routine); }

        bool Ready(bool endOfFrame)
        {
            switch (wait)
            {
                case WaitForEndOfFrame: return endOfFrame;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                case WaitForSeconds: return !endOfFrame && HostLoop.FrameCount > frame && Time.time >= until;
                default: return !endOfFrame && HostLoop.FrameCount > frame;
            }
        }
        // Runs until the next yield that waits; true once the routine has ended.
        internal bool Step(bool endOfFrame)
        {
            if (frame >= 0 && !Ready(endOfFrame)) return false;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; break; }
                if (!more) { stack.Pop(); if (stack.Count == 0) done = true; continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                wait = y; frame = HostLoop.FrameCount;
                if (y is WaitForSeconds ws) until = Time.time + ws.seconds;
                if (y is Coroutine c && c.done || y is AsyncOperation op && op.isDone) continue;
                return false;
            }
            return true;
        }
    }
}
