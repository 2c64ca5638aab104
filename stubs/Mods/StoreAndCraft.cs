// Stand-in for the StoreAndCraft mod: its label lookup Loc.T, which answers the mod's English text,
// and its mod-manager panel, which lists a mod's config entries as rows. Not the mod's code.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace StoreAndCraft
{
    [BepInPlugin("mods.storeandcraft", "StoreAndCraft", "1.0.0")]
    public sealed class StoreAndCraftPlugin : BaseUnityPlugin { }

    public static class Loc
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string T(string text) => text;
    }

    public static class ModManagerPanel
    {
        public sealed class Page { public string Guid; }

        private static GameObject _root;
        private static RectTransform _content;
        private static Page _page;

        /// <summary>Shows the settings page of the mod with that guid.</summary>
        public static void Open(string guid)
        {
            _page = new Page { Guid = guid };
            Rebuild();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Rebuild()
        {
            if (_root == null)
            {
                _root = new GameObject("SAC_ModManager", typeof(RectTransform));
                _content = Node(_root.transform, "Content");
            }
            while (_content.childCount > 0) _content.GetChild(0).SetParent(null);
            var config = Chainloader.PluginInfos[_page.Guid].Instance.Config;
            foreach (var definition in config.Keys) AddEntryRow(config[definition]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddEntryRow(ConfigEntryBase entry)
        {
            var row = Node(_content, "Row");
            Node(row, "Name").gameObject.AddComponent<TMP_Text>().text = entry.Definition.Key;
            Node(row, "Desc").gameObject.AddComponent<TMP_Text>().text = entry.Description.Description;
        }

        private static RectTransform Node(Transform parent, string name)
        {
            var node = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            node.SetParent(parent);
            node.rect = new Rect(0, 0, 400, 20);
            return node;
        }
    }
}
