// Stand-in for UnityEngine.Events.UnityEvent (persistent and runtime listeners), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent
    {
        [SerializeField] List<PersistentCall> persistentCalls = new();
        [NonSerialized] readonly List<Action> listeners = new();

        public void AddListener(Action call) => listeners.Add(call);
        public int GetPersistentEventCount() => persistentCalls.Count;
        public Object GetPersistentTarget(int index) => persistentCalls[index].target;

        public void Invoke()
        {
            foreach (var call in persistentCalls.ToArray())
                if (call.target) call.target.GetType().GetMethod(call.methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(call.target, null);
            foreach (var listener in listeners.ToArray()) listener();
        }

        // stand-in only: a listener set in the editor (serialized, copied by Instantiate)
        public void AddPersistentListener(Object target, string methodName) => persistentCalls.Add(new PersistentCall { target = target, methodName = methodName });

        [Serializable]
        class PersistentCall
        {
            public Object target;
            public string methodName;
        }
    }
}
