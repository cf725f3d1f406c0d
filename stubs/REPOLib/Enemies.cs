// Stand-in for REPOLib's enemy registration, catalogue and spawning, written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        static readonly List<EnemySetup> registered = new();

        public static IReadOnlyList<EnemySetup> AllEnemies
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => registered.ToList().AsReadOnly();
        }

        // Each spawn prefab becomes a prefab reference "Enemies/<name>" in the setup and a network prefab.
        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            var setup = enemyContent.Setup;
            setup.spawnObjects ??= new List<PrefabRef>();
            foreach (var prefab in enemyContent.SpawnObjects.Where(p => p))
            {
                string path = "Enemies/" + prefab.name;
                NetworkPrefabs.RegisterNetworkPrefab(path, prefab);
                if (!setup.spawnObjects.Any(r => r.ResourcePath == path))
                    setup.spawnObjects.Add(new PrefabRef { ResourcePath = path, Prefab = prefab });
            }
            if (!registered.Contains(setup)) registered.Add(setup);
        }

        /// <summary>
        /// spawnDespawned is ignored in this stub, unlike REPOLib, where it decides whether the new
        /// enemy starts out despawned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            var spawned = new List<EnemyParent>();
            foreach (var prefabRef in enemySetup.spawnObjects ?? new List<PrefabRef>())
            {
                var copy = NetworkPrefabs.SpawnNetworkPrefab(prefabRef, position, rotation, 0, null);
                var parent = copy ? copy.GetComponent<EnemyParent>() : null;
                if (parent) spawned.Add(parent);
            }
            return spawned;
        }
    }
}
