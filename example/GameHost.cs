// The example host: does BepInEx's and the game's part for a game folder. It roots Paths at the folder,
// loads the AutoTranslator stand-in, the mods and this plugin through the Chainloader, then has the game load
// localization.csv in French, then plays what shown.txt lists, one simulated second at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AzuEPI.Core.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using StoreAndCraft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WorkbenchesPlus;
using XUnity.AutoTranslator.Plugin.Core;

namespace ValheimModsFrench.Example
{
    /// <summary>One line of shown.txt: the text as given, and what the game shows for it.</summary>
    public sealed class ShownText
    {
        /// <summary>
        /// The first field of the line. Setup picks its case by it, and SetLanguage and Program use
        /// it to single out menu and config texts.
        /// </summary>
        public string Kind;
        /// <summary>
        /// Holds the remaining fields joined with " | ", so the line word|key|Text gives Before
        /// "key | Text".
        /// </summary>
        public string Before;
        /// <summary>
        /// Filled from Read by Second, and for menu and config texts also by SetLanguage. It stays
        /// null until the first Second.
        /// </summary>
        public string After;
        /// <summary>
        /// Kinds that set no Show (config, menu, recipe) keep this no-op. Their text is put in
        /// place at setup, by the panel, or by Second's recipe list.
        /// </summary>
        internal Action Show = () => { };
        /// <summary>
        /// Setup always sets this. By default it returns what the last Show stored; other kinds
        /// read a label, a panel row or After itself.
        /// </summary>
        internal Func<string> Read;
    }

    public sealed class GameHost
    {
        private readonly List<ShownText> texts = new List<ShownText>();
        /// <summary>
        /// Pieces and recipes take turns, one of each per second, picked by second modulo the
        /// list's count.
        /// </summary>
        private readonly List<(Piece piece, ShownText text)> pieces = new List<(Piece, ShownText)>();
        private readonly List<(ItemDrop item, ShownText text)> recipes = new List<(ItemDrop, ShownText)>();
        private readonly GameObject hammer;
        /// <summary>
        /// Counts the calls to Second and so picks the piece and recipe of the turn. It is raised
        /// only at the end of Second.
        /// </summary>
        private int second;
        /// <summary>
        /// GUID of the plugin named by the first config line. Only that plugin's page is opened, so
        /// only its rows can be read.
        /// </summary>
        private string panelOwner;

        public GameHost(string root)
        {
            // Must come before the Chainloader, since each plugin's constructor builds its
            // ConfigFile under Paths.ConfigPath, which lies in this root.
            Paths.SetGameRoot(root);
            Chainloader.Load(typeof(AutoTranslatorPlugin), typeof(Jotunn.Main), typeof(StoreAndCraftPlugin),
                typeof(WorkbenchesPlusPlugin), typeof(AzuEPI.AzuEPIPlugin), typeof(Equipment.EquipmentPlugin),
                typeof(Gizmo.GizmoPlugin), typeof(Plugin));
            var game = new GameObject("_GameMain", typeof(RectTransform));
            game.AddComponent<ObjectDB>();
            game.AddComponent<Hud>();
            game.AddComponent<InventoryGui>();
            // The hammer's empty piece table is the one every piece line adds to.
            hammer = Item("Hammer", "$item_hammer", "$item_hammer_description");
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new PieceTable();
            ObjectDB.instance.m_items.Add(hammer);
            Localization.m_localizationSettings.Localizations.Add(new TextAsset(File.ReadAllText(Path.Combine(root, "localization.csv"))));
            Localization.instance.SetLanguage("French");
            foreach (var line in File.ReadAllLines(Path.Combine(root, "shown.txt")))
            {
                // Blank lines and lines whose first character is # are skipped; a # after leading
                // spaces is not.
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                // A field can never contain a |, since every | splits.
                var fields = line.Split('|');
                var text = new ShownText { Kind = fields[0], Before = string.Join(" | ", fields.Skip(1)) };
                Setup(text, fields);
                // The ??= keeps the first config line's GUID. Config lines of other plugins are
                // still bound but read as not on the open page.
                if (text.Kind == "config") panelOwner ??= fields[1];
                texts.Add(text);
            }
            // Opened once, after every config line is bound, so the page has a row for each key
            // its owner had bound by then.
            if (panelOwner != null) ModManagerPanel.Open(panelOwner);
        }

        public IReadOnlyList<ShownText> Texts => texts;

        /// <summary>Texts still waiting in the plugin's translation queue.</summary>
        public int Pending
        {
            get
            {
                // Looks the plugin up by its fixed GUID and reads its private requests field by
                // reflection.
                var plugin = Chainloader.PluginInfos["local.valheim.mods.french.strict"].Instance;
                var queue = typeof(Plugin).GetField("requests", BindingFlags.Instance | BindingFlags.NonPublic);
                return ((TranslationQueue)queue.GetValue(plugin)).PendingCount;
            }
        }

        /// <summary>
        /// Builds a bare item prefab; the caller decides whether it goes into ObjectDB.
        /// </summary>
        private static GameObject Item(string prefab, string name, string description)
        {
            var item = new GameObject(prefab);
            var shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name;
            shared.m_description = description;
            return item;
        }

        private static GameObject Root(string name)
        {
            // Reuses an active object of that name, so menu lines naming the same root share it.
            // The rect is reset to 400 by 300 each time.
            var root = GameObject.Find(name) ?? new GameObject(name, typeof(RectTransform));
            ((RectTransform)root.transform).rect = new Rect(0, 0, 400, 300);
            return root;
        }

        /// <summary>
        /// Each node is 200 by 20, placed at world height y.
        /// </summary>
        private static RectTransform Node(Transform parent, string name, float y)
        {
            var node = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            node.SetParent(parent);
            node.rect = new Rect(0, 0, 200, 20);
            node.position = new Vector3(0, y, 0);
            return node;
        }

        private static TMP_Text Label(Transform parent, string name, float y) => Node(parent, name, y).gameObject.AddComponent<TMP_Text>();

        /// <summary>
        /// f is the split line. Each kind reads its own fields, up to f[6] for item, so a line with
        /// too few fields throws IndexOutOfRangeException here or in Show.
        /// </summary>
        private void Setup(ShownText text, string[] f)
        {
            // Shared by the Show and Read closures: Show stores the game's answer, and Read gives
            // it back after the frames.
            string shown = null;
            text.Read = () => shown;
            switch (text.Kind)
            {
                case "word":
                    // The word is added once. Each second, Show localizes $ plus the key, for
                    // example $my_key for the line word|my_key|Text.
                    Localization.instance.AddWord(f[1], f[2]);
                    text.Show = () => shown = Localization.instance.Localize("$" + f[1]);
                    break;
                case "localize": text.Show = () => shown = Localization.instance.Localize(f[1]); break;
                case "label": text.Show = () => shown = StoreAndCraft.Loc.T(f[1]); break;
                case "workbench": text.Show = () => shown = WorkbenchesPlus.Loc.T(f[1]); break;
                case "recipecategory": text.Show = () => shown = RecipeCategories.Label(f[1]); break;
                case "craftcategory": text.Show = () => shown = CraftCategories.Label(f[1]); break;
                case "header": text.Show = () => shown = MaterialSectionHeaders.MakeHeader(f[1]); break;
                case "categorybar":
                    // The chip is made once; each second StyleLabel sets it again. Read takes its
                    // text after the frames, so any change made during them is seen.
                    var chip = Label(Root("CategoryBar").transform, "Chip", 0);
                    text.Show = () => CategoryBar.StyleLabel(chip, f[1]);
                    text.Read = () => chip.text;
                    break;
                case "slot":
                    var slot = new SlotText();
                    text.Show = () => slot.Set(f[1]);
                    text.Read = () => slot.text;
                    break;
                case "config":
                    var owner = Chainloader.PluginInfos[f[1]].Instance;
                    // Bound with an empty default and f[4] as its description.
                    owner.Config.Bind(f[2], f[3], "", f[4]);
                    // The entry's position among the owner's keys, which is also its row, since
                    // the panel adds one row per key in Keys order. If the owner already had two
                    // keys, this entry gets index 2, the third row.
                    var index = owner.Config.Keys.Count - 1;
                    text.Read = () =>
                    {
                        var content = (RectTransform)typeof(ModManagerPanel).GetField("_content", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                        // A row of a plugin other than panelOwner, or an index past the existing
                        // rows, gives the fixed note.
                        var row = f[1] == panelOwner && index < content.childCount ? content.GetChild(index) : null;
                        return row == null ? "(not on the open page)" :
                            row.Find("Name").GetComponent<TMP_Text>().text + " | " + row.Find("Desc").GetComponent<TMP_Text>().text;
                    };
                    break;
                case "menu":
                    Transform parent = Root(f[1]).transform;
                    var name = f[2];
                    float y = 0;
                    if (name.EndsWith(" (input)"))
                    {
                        // " (input)" is 8 characters: "Search (input)" gives a node named Search
                        // holding an input field, and the label becomes its child Text.
                        parent = Node(parent, name.Substring(0, name.Length - 8), 0);
                        parent.gameObject.AddComponent<TMP_InputField>();
                        name = "Text";
                    }
                    else if (name.EndsWith(" (masked)"))
                    {
                        parent = Node(parent, "Viewport", 0);
                        ((RectTransform)parent).rect = new Rect(0, 0, 400, 300);
                        parent.gameObject.AddComponent<RectMask2D>();
                        name = name.Substring(0, name.Length - 9);
                        // " (masked)" is 9 characters. The label's corners run from y 1000 to
                        // 1020, wholly outside the 0 to 300 viewport that carries the RectMask2D.
                        y = 1000;
                    }
                    var label = Label(parent, name, y);
                    // Set once here, with no Show, so After is whatever the running code has made
                    // of this text.
                    label.text = f[3];
                    text.Read = () => label.text;
                    break;
                case "item":
                    var prefab = Item(f[2], f[3], f[4]);
                    var effect = new Equipment.SE_Equipment { m_name = f[5], m_tooltip = f[6] };
                    var data = prefab.GetComponent<ItemDrop>().m_itemData;
                    data.m_shared.m_equipStatusEffect = effect;
                    ObjectDB.instance.m_items.Add(prefab);
                    // f[1] picks how the item is registered: jotunn goes to Jotunn's manager,
                    // itemmanager to that library's registry, and anything else puts the effect
                    // straight into ObjectDB's status effects.
                    if (f[1] == "jotunn") Jotunn.Managers.ItemManager.Instance.AddItem(new CustomItem(prefab));
                    else if (f[1] == "itemmanager") new ItemManager.Item(prefab);
                    else ObjectDB.instance.m_StatusEffects.Add(effect);
                    // Tooltip lines are joined with " | " so the result prints on one line.
                    text.Show = () => shown = data.GetTooltip().Replace("\n", " | ");
                    break;
                case "piece":
                    var piece = new GameObject(f[1]).AddComponent<Piece>();
                    piece.m_name = f[2];
                    piece.m_description = f[3];
                    hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(piece.gameObject);
                    Jotunn.Managers.PieceManager.Instance.AddPiece(new CustomPiece(piece.gameObject));
                    pieces.Add((piece, text));
                    // Only the piece of this turn is set up in the Hud; with three pieces, second
                    // 4 gives pieces[1].
                    text.Show = () => { if (pieces[second % pieces.Count].piece == piece) Hud.instance.SetupPieceInfo(piece); };
                    // Read leaves After as it was. After the reads, Second writes After from the
                    // Hud for the piece of the turn only.
                    text.Read = () => text.After;
                    break;
                case "recipe":
                    // The recipe item is not added to ObjectDB; Second hands it to InventoryGui
                    // directly.
                    var recipe = Item(f[1], f[2], f[3]);
                    recipes.Add((recipe.GetComponent<ItemDrop>(), text));
                    text.Read = () => text.After;
                    break;
                // An unknown kind stops the constructor, so no host is built.
                default: throw new InvalidDataException("Unknown kind of shown text: " + text.Kind);
            }
        }

        /// <summary>Shows every text, runs one simulated second of frames, then reads what is shown.</summary>
        public void Second()
        {
            // Every Show runs before any frame, and the reads come after ten frames, so work
            // answered a frame or more later can land before Read.
            foreach (var text in texts) text.Show();
            if (recipes.Count > 0)
            {
                // Rotates the list so this turn's recipe comes first: with three recipes at second
                // 4, first is 1 and the order is r1, r2, r0.
                var first = second % recipes.Count;
                InventoryGui.instance.UpdateRecipeList(recipes.Skip(first).Concat(recipes.Take(first)).Select(r => r.item).ToList());
            }
            for (var frame = 0; frame < 10; frame++) PlayerLoop.Frame();
            foreach (var text in texts) text.After = text.Read();
            if (pieces.Count > 0)
                pieces[second % pieces.Count].text.After = Hud.instance.m_buildSelection.text + " | " + Hud.instance.m_pieceDescription.text;
            if (recipes.Count > 0)
            {
                var gui = InventoryGui.instance;
                // Takes the name, the description and the label of the first list element, which
                // after the rotation is this turn's recipe.
                recipes[second % recipes.Count].text.After = gui.m_recipeName.text + " | " + gui.m_recipeDecription.text + " | " +
                    gui.m_availableRecipes[0].InterfaceElement.transform.GetChild(0).GetComponent<TMP_Text>().text;
            }
            // Raised last, so every index in this call uses the same turn.
            second++;
        }

        /// <summary>Plays seconds until the plugin's queue is empty, at least three, at most the bound; then, as the last
        /// answer lands after that second's texts were shown, shows them once more, each piece and recipe in turn.</summary>
        public void Run(int bound = 900)
        {
            // Plays at least three seconds, then goes on while the queue is not empty, but never
            // past bound, even with texts still pending.
            do Second(); while (second < bound && (second < 3 || Pending > 0));
            // Adds one more second per piece or recipe, at least one, so each gets its turn after
            // the last answer; with 2 pieces and 5 recipes that is 5 seconds.
            for (var turn = Math.Max(1, Math.Max(pieces.Count, recipes.Count)); turn > 0; turn--) Second();
        }

        public void SetLanguage(string language)
        {
            Localization.instance.SetLanguage(language);
            for (var frame = 0; frame < 10; frame++) PlayerLoop.Frame();
            // Only menu and config texts are read again, as they change without a Show. The others
            // keep their French After.
            foreach (var text in texts) if (text.Kind == "menu" || text.Kind == "config") text.After = text.Read();
        }

        public void Quit() => PlayerLoop.Quit();
    }
}
