// Stand-ins for other mods: one that bundles ItemManager (its Item registry) and brings its own status
// effect type, and a gizmo mod whose config entries are shown in the mod-manager panel. Not their code.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Equipment
{
    [BepInPlugin("mods.equipment", "Equipment", "1.0.0")]
    public sealed class EquipmentPlugin : BaseUnityPlugin { }

    public sealed class SE_Equipment : StatusEffect { }
}

namespace ItemManager
{
    public sealed class Item
    {
        public static readonly List<Item> registeredItems = new List<Item>();
        public Item(GameObject prefab) { Prefab = prefab; registeredItems.Add(this); }
        public GameObject Prefab { get; }
    }
}

namespace Gizmo
{
    [BepInPlugin("bruce.valheim.comfymods.gizmo", "ComfyGizmo", "1.0.0")]
    public sealed class GizmoPlugin : BaseUnityPlugin { }
}
