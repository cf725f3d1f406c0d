// Stand-in for REPOLib's enemy content asset (an enemy setup and its spawn prefabs), written from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;
        public List<GameObject> SpawnObjects { get; } = new();

        internal EnemySetup Setup => _setup;
    }
}
