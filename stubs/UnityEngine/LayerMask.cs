// Stand-in for UnityEngine's LayerMask (one fixed table of the layer names the plug-in uses), written from the plug-in's calls.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        /// <summary>
        /// Layer numbers are indices in this table (Player is 1), unlike Unity, where the project's
        /// settings assign them.
        /// </summary>
        static readonly string[] Names =
        {
            "Default", "Player", "Enemy", "PlayerVisuals", "RoomVolume", "StaticGrabObject", "PhysGrabObject",
            "PhysGrabObjectCart", "PhysGrabObjectHinge", "CartWheels", "PlayerOnlyCollision", "Triggers"
        };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
