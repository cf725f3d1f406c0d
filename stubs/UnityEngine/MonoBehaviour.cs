// Stand-in for UnityEngine's Behaviour and MonoBehaviour (enabled state, coroutines) and their attributes, written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool enabledSelf = true;
        internal override bool Enabled => enabledSelf;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value || destroyed) return;
                enabledSelf = value;
                StandIn.Version++;
                if (!awoken || !go.activeH || go.IsAsset) return;
                if (value) StandIn.Enable(this);
                else StandIn.Disable(this);
            }
        }

        public bool isActiveAndEnabled => enabledCalled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal int running;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!go.activeH || go.IsAsset)
            {
                // Logged as a warning in this stub, unlike Unity, which logs this as an error.
                Debug.LogWarning($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            running++;
            StandIn.Coroutines.Add(co);
            co.Advance();
            return co;
        }


        public void StopAllCoroutines()
        {
            if (running == 0) return;
            foreach (var co in StandIn.Coroutines) if (co.owner == (object)this) co.Stop();
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal double resumeAt;
        internal Coroutine waitFor;
        internal bool done;

        internal bool Ready => !done && (waitFor == null || waitFor.done) && StandIn.Now >= resumeAt;

        internal void Stop()
        {
            if (done) return;
            done = true;
            owner.running--;
        }

        internal void Advance()
        {
            waitFor = null;
            while (!done)
            {
                if (stack.Count == 0) { Stop(); return; }
                var e = stack.Peek();
                bool moved;
                try { moved = e.MoveNext(); }
                catch (Exception error) { StandIn.Report(error); Stop(); return; }
                if (!moved) { stack.Pop(); continue; }
                switch (e.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds wait: resumeAt = StandIn.Now + wait.seconds; return;
                    case Coroutine other: waitFor = other; return;
                    default: return;
                }
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        internal readonly int order;
        public DefaultExecutionOrderAttribute(int order) => this.order = order;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponentAttribute : Attribute {}
}
