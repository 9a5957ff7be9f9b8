// Stand-in for LethalLib: the shop listings the terminal sells from, item registration, and network prefabs
// kept out of the frames under an inactive, persistent holder.
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Items
    {
        public sealed class ShopItem(Item item, TerminalNode buyNode1, TerminalNode buyNode2, TerminalNode itemInfo, int price)
        {
            public Item item = item;
            public TerminalNode buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo;
            public int price = price;
        }

        public static readonly List<ShopItem> shopItems = new();
        /// <summary>Items that spawn in the game without a shop listing, such as scrap.</summary>
        public static readonly List<Item> registeredItems = new();

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1, TerminalNode buyNode2, TerminalNode itemInfo, int price) =>
            shopItems.Add(new ShopItem(shopItem, buyNode1, buyNode2, itemInfo, price));
        public static void RegisterItem(Item plainItem) => registeredItems.Add(plainItem);
    }

    public static class NetworkPrefabs
    {
        private static GameObject holder;

        public static GameObject CreateNetworkPrefab(string name)
        {
            if (holder == null) { holder = new GameObject("NetworkPrefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }
}
