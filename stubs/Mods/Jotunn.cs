// Stand-in for Jotunn's piece and item managers, which hold the custom prefabs that mods add.
// Not Jotunn's code.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("mods.jotunn", "Jotunn", "1.0.0")]
    public sealed class Main : BaseUnityPlugin { }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        public CustomPiece(GameObject prefab) { PiecePrefab = prefab; }
        public GameObject PiecePrefab { get; }
    }

    public sealed class CustomItem
    {
        public CustomItem(GameObject prefab) { ItemPrefab = prefab; }
        public GameObject ItemPrefab { get; }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        internal readonly Dictionary<string, CustomPiece> Pieces = new Dictionary<string, CustomPiece>();
        /// <summary>
        /// Only records the piece by prefab name. Jotunn also registers each added piece with the
        /// game's piece tables, which this stub never does.
        /// </summary>
        public void AddPiece(CustomPiece piece) => Pieces[piece.PiecePrefab.name] = piece;
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        internal readonly Dictionary<string, CustomItem> Items = new Dictionary<string, CustomItem>();
        public void AddItem(CustomItem item) => Items[item.ItemPrefab.name] = item;
    }
}
