/*
 * Stand-in for the network layer's prefab pool (Photon.Pun). The pool knows the game's furniture
 * prefabs by path and hands out inactive clones. Written for this project; not the network
 * library.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static DefaultPool PrefabPool { get; set; } = new DefaultPool();
    }

    public class DefaultPool : Il2CppSystem.Object
    {
        /// <summary>The prefabs known under their paths; the game fills it.</summary>
        internal readonly Dictionary<string, GameObject> Prefabs = [];

        /// <summary>An inactive clone of the prefab known under the path, or null for an unknown path.</summary>
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!Prefabs.TryGetValue(prefabId, out var prefab)) return null;
            var clone = Object.Instantiate(prefab, position, rotation);
            clone.SetActive(false);
            return clone;
        }
    }
}
