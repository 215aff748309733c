// Stand-in for UnityEngine (player loop): HostLoop frame driver, coroutines and yield instructions, AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Frame runs one frame in a fixed order. Time and input advance first. New live behaviours
    /// then get Start, and an IEnumerator it returns becomes a coroutine. Update follows, then each
    /// behaviour's coroutines step, then LateUpdate, then OnGUI between GUI.BeginFrame and
    /// EndFrame, and last the destroys that have come due. Each pass takes a fresh snapshot, so a
    /// later pass sees objects added or destroyed earlier in the frame. Coroutine keeps nested
    /// enumerators on a stack and waits on the last yielded value.
    /// </summary>
    public static class HostLoop
    {
        static string gameDir = Path.Combine(Path.GetTempPath(), "unity-stand-in");
        public static string GameDir { get => gameDir; set { gameDir = value; PlayerPrefs.Reload(); } }
        public static int FrameCount { get; private set; }

        public static void Frame(float deltaTime)
        {
            FrameCount++;
            Time.Advance(deltaTime);
            Input.BeginFrame();
            foreach (var b in Snapshot()) if (!b.started && b.LiveNow) { b.started = true; if (b.Msg("Start") is IEnumerator e) b.StartCoroutine(e); }
            foreach (var b in Snapshot()) if (b.started && b.LiveNow) b.Msg("Update");
            foreach (var b in Snapshot()) Step(b);
            foreach (var b in Snapshot()) if (b.started && b.LiveNow) b.Msg("LateUpdate");
            GUI.BeginFrame();
            foreach (var b in Snapshot()) if (b.started && b.LiveNow) b.Msg("OnGUI");
            GUI.EndFrame();
            var due = Object.pending.Where(p => p.t <= Time.time).ToList();
            Object.pending.RemoveAll(p => p.t <= Time.time);
            foreach (var (o, _) in due) Object.DestroyNow(o);
        }
        static MonoBehaviour[] Snapshot() => MonoBehaviour.all.Where(b => b.go != null && !b.destroyed).ToArray();
        static void Step(MonoBehaviour b)
        {
            if (b.destroyed || !b.go.activeInHierarchy) return;
            foreach (var c in b.routines.ToArray())
                if (!c.done && c.Step()) b.routines.Remove(c);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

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
    public class AsyncOperation : YieldInstruction
    {
        bool done;
        public virtual bool isDone => done;
        internal void Complete() => done = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new();
        internal readonly IEnumerator root;
        internal bool done;
        object wait; int frame = -1; float until;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { root = routine; stack.Push(routine); }

        bool Ready() => wait switch
        {
            Coroutine c => c.done,
            AsyncOperation op => op.isDone,
            WaitForSeconds => HostLoop.FrameCount > frame && Time.time >= until,
            _ => HostLoop.FrameCount > frame
        };
        // Runs until the next yield that waits; true once the routine has ended.
        internal bool Step()
        {
            if (frame >= 0 && !Ready()) return false;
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
