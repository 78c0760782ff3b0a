// Stand-in for REPOLib, the game's modding library: item registration and its network prefabs.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        private static readonly List<Item> Registered = new();
        public static IReadOnlyList<Item> AllItems => Registered;

        /// <summary>
        /// Registers the item's prefab as a network prefab at "Items/" plus the item's name and gives
        /// the item fresh entries in StatsManager's item dictionaries, as for a new item.
        /// </summary>
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes.item;
            PrefabRef prefab = new() { PrefabName = item.name, ResourcePath = "Items/" + item.name };
            NetworkPrefabs.RegisterNetworkPrefab(prefab.ResourcePath, itemAttributes.gameObject);
            if (StatsManager.instance != null)
            {
                foreach (Dictionary<string, int> stats in StatsManager.instance.ItemDictionaries())
                {
                    stats[item.name] = 0;
                }
            }
            if (!Registered.Contains(item))
            {
                Registered.Add(item);
            }
            return prefab;
        }
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, GameObject> Prefabs = new();

        public static void RegisterNetworkPrefab(string prefabId, GameObject prefab) => Prefabs[prefabId] = prefab;

        public static bool TryGetNetworkPrefab(string prefabId, out GameObject prefab) =>
            Prefabs.TryGetValue(prefabId, out prefab) && prefab != null;
    }
}
