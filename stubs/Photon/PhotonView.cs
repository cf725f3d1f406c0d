// Stand-in for Photon PUN's PhotonView, RPCs and view serialization (all in one process), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered }
    public enum ViewSynchronization { Off, UnreliableOnChange }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute {}

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public readonly struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly PhotonView photonView;

        // stand-in only
        public PhotonMessageInfo(Player sender, PhotonView view) { Sender = sender; photonView = view; }
    }

    public class PhotonStream
    {
        readonly Queue<object> incoming;
        readonly List<object> written = new();

        // stand-in only: a writing stream collects SendNext values (ToArray); a reading stream hands out the incoming values.
        public PhotonStream(bool write, object[] incoming = null)
        {
            IsWriting = write;
            this.incoming = new Queue<object>(incoming ?? Array.Empty<object>());
        }

        public bool IsWriting { get; }
        public void SendNext(object obj) => written.Add(obj);
        public object ReceiveNext() => incoming.Dequeue();

        // stand-in only
        public object[] ToArray() => written.ToArray();
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new();
        static int lastViewId;

        int viewId;
        Player owner;
        public List<Component> ObservedComponents;
        /// <summary>
        /// Only stored: this stub serializes a view only when StandInSerialize is called, whereas
        /// PUN calls OnPhotonSerializeView by itself at its send rate for views whose
        /// Synchronization is not Off.
        /// </summary>
        public ViewSynchronization Synchronization;

        public int ViewID
        {
            get => viewId;
            internal set
            {
                if (viewId != 0 && views.TryGetValue(viewId, out var old) && old == this) views.Remove(viewId);
                viewId = value;
                if (value != 0) views[value] = this;
            }
        }

        public object[] InstantiationData { get; internal set; }
        public Player Owner => owner ?? PhotonNetwork.MasterClient;
        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var view) && view ? view : null;

        internal static int AllocateViewId()
        {
            do lastViewId++; while (views.ContainsKey(lastViewId));
            return lastViewId;
        }

        void Awake()
        {
            if (viewId == 0) ViewID = AllocateViewId();
        }

        void OnDestroy()
        {
            if (views.TryGetValue(viewId, out var view) && view == this) views.Remove(viewId);
        }

        // stand-in only: the player that owns this view (default: the master client).
        public void StandInSetOwner(Player player) => owner = player;

        /// <summary>
        /// Nothing crosses a network in this stub: Others reaches no one, and MasterClient is
        /// dropped on a client that is not the master, whereas PUN sends both to the other players;
        /// AllBuffered runs here once and is not kept for players who join later, as PUN's
        /// buffering does.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            StandInReceiveRpc(PhotonNetwork.LocalPlayer, methodName, parameters);
        }

        // stand-in only: runs the [PunRPC] method here as if sender had sent it.
        public void StandInReceiveRpc(Player sender, string methodName, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            bool found = false;
            foreach (var component in GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.gameObject == gameObject))
            {
                for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name != methodName || method.GetCustomAttribute<PunRPC>() == null) continue;
                        var declared = method.GetParameters();
                        object[] args;
                        if (declared.Length == parameters.Length) args = parameters;
                        else if (declared.Length == parameters.Length + 1 && declared[^1].ParameterType == typeof(PhotonMessageInfo))
                            args = parameters.Append(new PhotonMessageInfo(sender, this)).ToArray();
                        else continue;
                        found = true;
                        try { method.Invoke(component, args); }
                        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    }
                }
            }
            if (!found) Debug.LogWarning($"PhotonView {viewId}: no [PunRPC] method {methodName} taking {parameters.Length} argument(s).");
        }

        // stand-in only: what this view's observed components write in one serialization pass.
        public object[] StandInSerialize()
        {
            var stream = new PhotonStream(true);
            foreach (var observed in Observed()) observed.OnPhotonSerializeView(stream, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, this));
            return stream.ToArray();
        }

        // stand-in only: feeds values written by another client's view (sent by sender) to this view's observed components.
        public void StandInDeserialize(object[] data, Player sender)
        {
            var stream = new PhotonStream(false, data);
            foreach (var observed in Observed()) observed.OnPhotonSerializeView(stream, new PhotonMessageInfo(sender, this));
        }

        IEnumerable<IPunObservable> Observed() => (ObservedComponents ?? new List<Component>()).Where(c => c).OfType<IPunObservable>();
    }
}
