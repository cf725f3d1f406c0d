// Stand-in for REPOLib's network prefab registry and spawner (instantiation data and view ids set before the copy wakes), written from the plug-in's calls.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        static readonly Dictionary<string, GameObject> registry = new();

        internal static void RegisterNetworkPrefab(string path, GameObject prefab) => registry[path] = prefab;

        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            var template = Find(prefabRef);
            if (!template) return null;
            bool wasActive = template.activeSelf;
            template.SetActive(false);
            GameObject copy;
            try { copy = Object.Instantiate(template, position, rotation); }
            finally { template.SetActive(wasActive); }
            foreach (var view in copy.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = PhotonView.AllocateViewId();
                view.InstantiationData = data;
            }
            copy.SetActive(true);
            return copy;
        }

        // The run's prefab pools come first (the room's pool when in a room), then the registry.
        static GameObject Find(PrefabRef prefabRef)
        {
            if (prefabRef == null || string.IsNullOrEmpty(prefabRef.ResourcePath)) return null;
            string path = prefabRef.ResourcePath;
            var run = RunManager.instance;
            if (run)
            {
                if (PhotonNetwork.InRoom)
                {
                    if (run.multiplayerPool?.ResourceCache != null && run.multiplayerPool.ResourceCache.TryGetValue(path, out var online) && online) return online;
                }
                else if (run.singleplayerPool != null && run.singleplayerPool.TryGetValue(path, out var solo) && solo is GameObject prefab && prefab) return prefab;
            }
            return registry.TryGetValue(path, out var registered) ? registered : null;
        }
    }
}
