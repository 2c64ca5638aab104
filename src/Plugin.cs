/*
 * Puts French text on Valheim mod labels, item tooltips, build and recipe panels and selected mod
 * menus while keeping Valheim's own French table as it is. Awake checks that the XUnity
 * AutoTranslator ini has its global text hooks off, then finds the game's Localization class by
 * reflection. It patches LoadCSV, AddWord and Localize so the native French column is captured
 * into the shared Policy, and unless every check passes the mode stays off. Update then runs on
 * timers: it saves the cache, sends one queued request to the translator, rescans mod configs,
 * optional patch targets and item registries, and rewrites visible text in chosen UI roots. Every
 * lookup goes through GetTranslation, which tries fixed labels, the translator's cache, the disk
 * cache and finished queue results before it queues a request. When the language is not French,
 * the UI text this code rewrote is restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using XUnity.AutoTranslator.Plugin.Core;
using XUnity.AutoTranslator.Plugin.Core.Configuration;

namespace ValheimModsFrench
{
    /// <summary>
    /// The dependency makes BepInEx load XUnity.AutoTranslator first, so AutoTranslator.Default and
    /// its Settings type can be reached by the time Awake runs.
    /// </summary>
    [BepInPlugin("local.valheim.mods.french.strict", "Valheim Mods French Strict", "1.5.7")]
    [BepInDependency("gravydevsupreme.xunity.autotranslator")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared by all static Harmony patches and instance scans. It holds the captured native
        /// keys, the registered mod literals and the Ready flag that gates translation.
        /// </summary>
        internal static readonly TranslationPolicy Policy = new TranslationPolicy();
        /// <summary>
        /// Maps a full type name to the type found, or to null when no loaded assembly has it, so
        /// misses are cached too until the assembly count changes.
        /// </summary>
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>(StringComparer.Ordinal);
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Every static patch checks it for null before it
        /// touches instance state.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Counts the LoadCSV calls in progress on this thread. BeforeWord protects words only
        /// while it is above zero, and AfterCsv brings it back down.
        /// </summary>
        [ThreadStatic] private static int csvDepth;
        /// <summary>
        /// These reflected Localization members stay null until Awake resolves them. Table and
        /// LocalizationInstance return null while they are unset.
        /// </summary>
        private static FieldInfo tableField;
        private static FieldInfo singletonField;
        private static MethodInfo languageMethod;
        private static Type localizationType;
        /// <summary>
        /// Holds source strings that still need a translation, along with their finished results
        /// and retry pauses. PumpTranslations takes from it, and GetTranslation both reads from and
        /// adds to it.
        /// </summary>
        private readonly TranslationQueue requests = new TranslationQueue();
        /// <summary>
        /// Root objects found by AfterModMenu. TranslateScopedMenus scans them together with the
        /// configured roots and drops any that were destroyed.
        /// </summary>
        private readonly HashSet<GameObject> detectedMenus = new HashSet<GameObject>();
        /// <summary>
        /// Methods that are already patched, so repeated PatchModLabels and PatchItemTooltips
        /// passes never add a second postfix or prefix to the same method.
        /// </summary>
        private readonly HashSet<MethodBase> optionalPatches = new HashSet<MethodBase>();
        /// <summary>
        /// Targets whose patch threw once. They are skipped from then on, so a rejected signature
        /// is not tried again every five seconds.
        /// </summary>
        private readonly HashSet<string> failedPatches = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the instance ID of a settings row's description label, so TranslateScopedMenus
        /// can find the owning mod and config key for that label.
        /// </summary>
        private readonly Dictionary<int, ConfigContext> configContexts = new Dictionary<int, ConfigContext>();
        private PersistentTranslationCache diskCache;
        /// <summary>
        /// Static IsShutdown field of XUnity's Settings, if present. PumpTranslations reads it to
        /// stop sending requests after the engine has shut itself down.
        /// </summary>
        private FieldInfo shutdownField;
        private bool shutdownAnnounced;
        /// <summary>
        /// Timers in seconds. nextCacheSave and nextStatus follow realtimeSinceStartup,
        /// nextConfigScan follows unscaledTime, and each holds the earliest time its next pass may
        /// run.
        /// </summary>
        private float nextCacheSave;
        private float nextConfigScan;
        private float nextStatus;
        /// <summary>
        /// Counters shown only in the periodic status line: requests translated, requests scheduled
        /// to retry, and results the queue left unused.
        /// </summary>
        private int providerSuccess;
        private int providerFailures;
        private int localSkips;
        /// <summary>
        /// Earliest time WarnLimited may log again. It starts at zero, so the first warning is
        /// always written.
        /// </summary>
        private float nextWarning;
        /// <summary>
        /// Semicolon-separated names of extra UI roots that TranslateScopedMenus searches with
        /// GameObject.Find.
        /// </summary>
        private ConfigEntry<string> uiRoots;
        private Harmony harmony;
        /// <summary>
        /// True only after Awake found and patched the localization API. It goes back to false
        /// after any capture or Localize error, which turns off all translation until restart.
        /// </summary>
        private bool enabledSafely;
        /// <summary>
        /// Makes sure the "native protection ready" message is logged once, on the first frame
        /// where Policy.Ready is true.
        /// </summary>
        private bool announced;
        private float nextUi;
        private float nextRegistry;
        /// <summary>
        /// Text this code wrote, keyed by component instance ID. Each entry keeps the original text
        /// so it can be restored, and the written text so the same value is not translated again.
        /// </summary>
        private readonly Dictionary<int, UiText> displayed = new Dictionary<int, UiText>();
        /// <summary>
        /// Registry of phrases that belong to mod items, effects and pieces. TranslateAttributed
        /// rewrites only these phrases inside tooltip and recipe text.
        /// </summary>
        private readonly AttributedText itemText = new AttributedText();
        /// <summary>
        /// Both sets only grow. modEffects counts the registered status effects for the log, and
        /// modAssemblies collects every loaded plugin assembly so items and effects can be traced
        /// to a mod.
        /// </summary>
        private readonly HashSet<object> modEffects = new HashSet<object>();
        private readonly HashSet<Assembly> modAssemblies = new HashSet<Assembly>();
        /// <summary>
        /// Number of loaded assemblies when typeCache was last valid. Any change empties the cache.
        /// </summary>
        private static int assemblyCount;
        /// <summary>
        /// Item text count at the last log, so the registry summary is logged only when new phrases
        /// appear.
        /// </summary>
        private int lastItemTextCount;
        /// <summary>
        /// Turns time since startup into a DateTime on a fixed UTC epoch for the queue, so clock
        /// changes do not affect it. For example, 90.5 seconds after start gives 00:01:30.5 on the
        /// first of January 2000.
        /// </summary>
        private static DateTime QueueNow() => new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            .AddSeconds(Time.realtimeSinceStartup);

        /// <summary>
        /// Finds a type by its full name (nested types use '+', as in "ItemDrop+ItemData") by
        /// asking each loaded assembly in turn, and keeps the first match in load order.
        /// </summary>
        internal static Type ResolveType(string name)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // When a mod loads a new assembly the count changes and earlier misses are forgotten,
            // so a type that appears later is found on the next call.
            if (assemblies.Length != assemblyCount) { typeCache.Clear(); assemblyCount = assemblies.Length; }
            Type found;
            // A cached null counts as a hit, so a missing type costs one dictionary lookup until
            // the assembly count changes.
            if (typeCache.TryGetValue(name, out found)) return found;
            // Resolve only from loaded assemblies.
            foreach (var assembly in assemblies)
            {
                // GetType with throwOnError false can still throw when a referenced assembly fails
                // to load. Those exceptions are skipped and the search moves on to the next
                // assembly.
                try { found = assembly.GetType(name, false); if (found != null) break; }
                catch (TypeLoadException) { }
                catch (FileNotFoundException) { }
                catch (FileLoadException) { }
            }
            // Stored even when null, which is the negative entry that stops every five-second scan
            // from going through all assemblies again.
            typeCache[name] = found;
            return found;
        }

        /// <summary>
        /// Attaches or reads only the named mod's own label method. A missing
        /// optional target cannot disable the native language layer.
        /// </summary>
        private void PatchOptional(string typeName, string methodName, string patchName, bool prefix)
        {
            // Failures are keyed by type and method name. A patch that threw is never attempted
            // again, but a target whose type is simply missing is not recorded and is tried again
            // on the next pass.
            var key = typeName + "." + methodName;
            if (failedPatches.Contains(key)) return;
            try
            {
                var type = ResolveType(typeName);
                // A mod that is not installed, or not loaded yet, makes this return quietly, so a
                // later call from Update can still attach the patch once the type appears.
                if (type == null) return;
                var method = AccessTools.Method(type, methodName);
                if (method == null || optionalPatches.Contains(method)) return;
                // The patch method is found by its name on Plugin, so patchName must match one of
                // the private static methods below. Prefix and postfix are decided only by the
                // flag.
                if (prefix) harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), patchName));
                else harmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), patchName));
                // Recorded only after Harmony accepted the patch, so a throw leaves the method
                // free and adds its key to failedPatches instead.
                optionalPatches.Add(method);
                Logger.LogInfo("Traduction ciblée attachée : " + typeName + "." + methodName);
            }
            catch (Exception ex)
            {
                failedPatches.Add(key);
                Logger.LogWarning("Integration optionnelle indisponible : " + key + " (" +
                    ex.GetType().Name + "). Les autres traductions restent actives.");
            }
        }

        /// <summary>
        /// Called once from Awake after the native API checks pass, and every five seconds from
        /// Update. Repeated calls only attach targets that were not patched before.
        /// </summary>
        private void PatchModLabels()
        {
            PatchItemTooltips();
            // Postfix entries rewrite a mod's returned label or record menu state after it runs.
            // Prefix entries rewrite an argument before the mod uses it.
            PatchOptional("StoreAndCraft.Loc", "T", "AfterModLabel", false);
            PatchOptional("WorkbenchesPlus.RecipeCategories", "Label", "AfterCategory", false);
            PatchOptional("WorkbenchesPlus.CraftCategories", "Label", "AfterCategory", false);
            PatchOptional("WorkbenchesPlus.Loc", "T", "AfterWorkbenchLabel", false);
            PatchOptional("WorkbenchesPlus.CategoryBar", "StyleLabel", "BeforeCategoryStyle", true);
            PatchOptional("WorkbenchesPlus.MaterialSectionHeaders", "MakeHeader", "BeforeMaterialHeader", true);
            PatchOptional("AzuEPI.Core.Text.SlotText", "Set", "BeforeSlot", true);
            // Rebuild marks the panel root for menu scans, and AddEntryRow records context for
            // each settings row as that row is created.
            PatchOptional("StoreAndCraft.ModManagerPanel", "Rebuild", "AfterModMenu", false);
            PatchOptional("StoreAndCraft.ModManagerPanel", "AddEntryRow", "AfterConfigRow", false);
        }

        /// <summary>The vendored mod catalogue panel; no shared Valheim menu changes.</summary>
        private static void AfterModMenu()
        {
            // Reads the panel's static _root field, because Member given a Type reads static
            // members, and adds it to detectedMenus for the next menu scan.
            try
            {
                if (Instance == null) return;
                var type = ResolveType("StoreAndCraft.ModManagerPanel");
                var root = Member(type, "_root") as GameObject;
                if (root != null) Instance.detectedMenus.Add(root);
            }
            catch (Exception ex)
            {
                if (Instance != null) Instance.WarnLimited("Detection du menu reportee : " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Records the owning mod and key of the description label in the
        /// last settings row added to the mod manager panel.
        /// </summary>
        private static void AfterConfigRow(ConfigEntryBase __0)
        {
            // __0 is the ConfigEntryBase passed to AddEntryRow. The row this call built is taken
            // to be the last child of the panel's _content.
            try
            {
                if (Instance == null || __0 == null) return;
                var panel = ResolveType("StoreAndCraft.ModManagerPanel");
                var content = Member(panel, "_content") as RectTransform;
                // Nothing is recorded unless the last child is named "Row" and has a "Desc" child
                // with a TMP_Text component.
                if (content == null || content.childCount == 0) return;
                var row = content.GetChild(content.childCount - 1);
                if (row.name != "Row") return;
                var desc = row.Find("Desc");
                if (desc == null) return;
                var textType = ResolveType("TMPro.TMP_Text");
                if (textType == null) return;
                var component = desc.GetComponent(textType);
                if (component == null) return;
                // The current page's Guid becomes the owner. A null page gives a null owner,
                // because Member returns null for a null object.
                var page = Member(panel, "_page");
                var owner = Member(page, "Guid") as string;
                // Overwrites any earlier context for the same label, so a reused label takes the
                // newest row's key.
                Instance.configContexts[component.GetInstanceID()] = new ConfigContext {
                    Component = component, Owner = owner, Key = __0.Definition.Key };
            }
            catch (Exception ex)
            {
                if (Instance != null) Instance.WarnLimited("Contexte du reglage ignore : " + ex.GetType().Name);
            }
        }

        /// <summary>Limits warnings from per-frame optional scans to one per minute.</summary>
        private void WarnLimited(string message)
        {
            // Messages inside the 60-second window are dropped, not delayed. For example, warnings
            // at 5 s and 30 s log only the first, and the next one can appear at 65 s.
            if (Time.realtimeSinceStartup >= nextWarning)
            {
                nextWarning = Time.realtimeSinceStartup + 60f;
                Logger.LogWarning(message);
            }
        }

        /// <summary>
        /// Registers the sections, keys and descriptions of loaded BepInEx configs.
        /// Mod configuration files are never edited; only the in-memory labels are translated.
        /// </summary>
        private void RegisterConfigLabels()
        {
            // Runs every 30 seconds from Update. Each plugin's sections, keys and non-null
            // descriptions become mod literals that BeforeLocalize and the menu scan may
            // translate.
            foreach (var loaded in Chainloader.PluginInfos.Values)
            {
                try
                {
                    // Plugins with no live instance are skipped. A failure in one plugin's config
                    // is logged at debug level, and the remaining plugins are still read.
                    if (loaded.Instance == null) continue;
                    var config = loaded.Instance.Config;
                    foreach (var definition in config.Keys)
                    {
                        Policy.RegisterModLiteral(definition.Section);
                        Policy.RegisterModLiteral(definition.Key);
                        var description = config[definition].Description;
                        if (description != null) Policy.RegisterModLiteral(description.Description);
                    }
                }
                catch (Exception ex) { Logger.LogDebug("Reglages de mod non disponibles : " + ex.Message); }
            }
        }

        /// <summary>
        /// Every mod-label patch checks this first: an instance exists, strict mode passed its
        /// checks, the native table is captured, and French is the selected language.
        /// </summary>
        private static bool FrenchActive()
        {
            return Instance != null && Instance.enabledSafely &&
                Policy.Ready && IsFrench(Instance.LocalizationInstance());
        }

        /// <summary>
        /// A translation is preferred, but a missing one returns the original.
        /// </summary>
        private static void AfterModLabel(string __0, ref string __result)
        {
            // The mod's argument __0 is translated, not its returned value. The result is replaced
            // only by a non-empty translation that keeps the same markers, and otherwise the mod's
            // own return stands.
            try
            {
                if (!FrenchActive()) return;
                // GetTranslation may queue a request and return null, so the first call for a new
                // label keeps the original, and a later call can use the finished translation.
                var translated = FrenchLabels.Translate(__0) ?? Instance.GetTranslation(__0);
                if (!string.IsNullOrEmpty(translated) && TranslationPolicy.SameMarkers(__0, translated))
                    __result = translated;
            }
            catch (Exception ex)
            {
                if (Instance != null) Instance.WarnLimited("Libelle original conserve : " + ex.GetType().Name);
            }
        }

        private static void AfterWorkbenchLabel(string __0, ref string __result)
        {
            try
            {
                // Uses only the fixed catalog, with no service lookup. A null catalog entry keeps
                // the mod's return.
                if (FrenchActive()) __result = ModTextCatalog.Workbench(__0) ?? __result;
            }
            catch (Exception ex)
            {
                if (Instance != null) Instance.WarnLimited("Libelle Workbenches conserve : " + ex.GetType().Name);
            }
        }

        private static void AfterCategory(ref string __result)
        {
            try
            {
                if (!FrenchActive()) return;
                // Here the returned category text itself is translated, with each source falling
                // back to the next and finally to the untouched result.
                __result = FrenchLabels.Translate(__result) ?? Instance.GetTranslation(__result) ?? __result;
            }
            catch (Exception ex)
            {
                if (Instance != null) Instance.WarnLimited("Categorie originale conservee : " + ex.GetType().Name);
            }
        }

        private static void BeforeCategoryStyle(ref string __1)
        {
            // Rewrites StyleLabel's second argument before the mod styles it, and only from the
            // fixed label table.
            if (FrenchActive()) __1 = FrenchLabels.Translate(__1) ?? __1;
        }

        /// <summary>
        /// The header text argument is swapped for its fixed French form before MakeHeader builds
        /// the header. Unknown headers are left as they are.
        /// </summary>
        private static void BeforeMaterialHeader(ref string __0)
        {
            if (FrenchActive()) __0 = FrenchLabels.MaterialHeader(__0) ?? __0;
        }

        /// <summary>
        /// Only fixed slot names are replaced, and any other argument reaches Set unchanged.
        /// </summary>
        private static void BeforeSlot(ref string __0)
        {
            if (FrenchActive()) __0 = FrenchLabels.Slot(__0) ?? __0;
        }

        /// <summary>
        /// Reads a field or property by name through reflection. A Type argument reads static
        /// members, and any other object reads its instance members.
        /// </summary>
        private static object Member(object obj, string name)
        {
            // Returns null on a null object, so chained reads such as a field of a field stop at
            // the first missing link instead of throwing.
            if (obj == null) return null;
            var type = obj as Type ?? obj.GetType();
            var instance = obj is Type ? null : obj;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance | BindingFlags.Static;
            // Fields are tried before properties, and the result is null when neither exists.
            var field = type.GetField(name, flags);
            if (field != null) return field.GetValue(instance);
            var property = type.GetProperty(name, flags);
            return property == null ? null : property.GetValue(instance, null);
        }

        private object LocalizationInstance()
        {
            // Null until Awake finds an instance or m_instance static field. IsFrench then falls
            // back to PlayerPrefs.
            return singletonField == null ? null : singletonField.GetValue(null);
        }

        /// <summary>
        /// Jotunn custom pieces and items are added after Valheim's native
        /// localization capture. They still receive display text at runtime.
        /// </summary>
        private void ScanCustomPrefabs()
        {
            // Asks Jotunn's PieceManager and ItemManager singletons for their registered entries
            // and registers the display text of each prefab, since those prefabs do not exist when
            // the native table is captured.
            foreach (var kind in new[] { "Piece", "Item" })
            {
                // Builds "Jotunn.Managers.PieceManager" or "Jotunn.Managers.ItemManager". A
                // manager that is not loaded skips its kind.
                var managerType = ResolveType("Jotunn.Managers." + kind + "Manager");
                if (managerType == null) continue;
                var manager = Member(managerType, "Instance");
                // The Pieces or Items member must be a non-generic IDictionary. Anything else is
                // treated as absent.
                var collection = Member(manager, kind == "Piece" ? "Pieces" : "Items") as IDictionary;
                if (collection == null) continue;
                foreach (DictionaryEntry registered in collection)
                {
                    // Each value exposes PiecePrefab or ItemPrefab, and an entry without a prefab
                    // object is skipped.
                    var prefab = Member(registered.Value, kind + "Prefab") as GameObject;
                    if (prefab == null) continue;
                    var componentType = ResolveType(kind == "Piece" ? "Piece" : "ItemDrop");
                    if (componentType == null) continue;
                    object component = prefab.GetComponent(componentType);
                    // Items are read through ItemDrop.m_itemData.m_shared, so RegisterItemData
                    // gets the shared data that holds name, description and effects.
                    if (kind == "Item") component = Member(Member(component, "m_itemData"), "m_shared");
                    if (kind == "Item") RegisterItemData(component);
                    else foreach (var key in new[] { "m_name", "m_description" })
                    {
                        var text = Member(component, key) as string;
                        // A piece's placeholder description is skipped, as in the build tables.
                        if (key == "m_name" || !Placeholder(text, prefab)) RegisterAttributed(text);
                    }
                }
            }
        }

        /// <summary>
        /// Translate only the displayed HUD surface. No global TMP patch,
        /// no word table and no scene-wide translator callback.
        /// </summary>
        private void TranslateScopedMenus()
        {
            // Collects request segments for the visible text that has no translation yet. The
            // queue gets them at the end, so on-screen text can be handled first.
            var visible = new List<string>();
            var textType = ResolveType("TMPro.TMP_Text");
            // Without TMP_Text nothing is scanned, including legacy UI.Text. Input field types are
            // optional and only used for exclusion.
            if (textType == null) return;
            var inputType = ResolveType("TMPro.TMP_InputField");
            var legacyTextType = ResolveType("UnityEngine.UI.Text");
            var legacyInputType = ResolveType("UnityEngine.UI.InputField");
            // The copy is taken before destroyed roots are pruned, so it can hold dead entries,
            // which the active check below skips.
            var roots = new HashSet<GameObject>(detectedMenus);
            detectedMenus.RemoveWhere(root => root == null);
            // Each configured name is trimmed and looked up with GameObject.Find, which returns
            // only active objects, so a hidden configured menu is not scanned.
            foreach (var rootName in uiRoots.Value.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(rootName)) continue;
                var root = GameObject.Find(rootName.Trim());
                if (root != null) roots.Add(root);
            }
            foreach (var root in roots)
            {
                // Inactive roots are skipped even when found earlier by AfterModMenu.
                if (root == null || !root.activeInHierarchy) continue;
                foreach (var type in new[] { textType, legacyTextType })
                {
                    if (type == null) continue;
                    var property = type.GetProperty("text");
                    if (property == null) continue;
                    // Inactive children are included here, but VisibleMenuText rejects them along
                    // with text that has scrolled out of view.
                    foreach (var component in root.GetComponentsInChildren(type, true))
                    {
                        if (component == null || !VisibleMenuText(component, root)) continue;
                        var skip = false;
                        // Walks from the label up to the root. A protected object name or an input
                        // field at any level, including the label itself, excludes the text, so
                        // typed values and shortcut controls stay untouched.
                        for (var scan = component.transform; scan != null; scan = scan.parent)
                        {
                            if (MenuTextPolicy.IsProtectedObject(scan.name) ||
                                inputType != null && scan.GetComponent(inputType) != null ||
                                legacyInputType != null && scan.GetComponent(legacyInputType) != null)
                            {
                                skip = true;
                                break;
                            }
                            if (scan == root.transform) break;
                        }
                        if (skip) continue;
                        var source = property.GetValue(component, null) as string;
                        var id = component.GetInstanceID();
                        UiText existing;
                        // Skips a label that still shows the translation this code wrote, which
                        // stops the same text from being translated again every half second.
                        if (displayed.TryGetValue(id, out existing) && existing.Component == component &&
                            existing.Translation == source) continue;
                        // Technical values and literals the policy refuses are never looked up and
                        // never requested.
                        if (!Policy.CanTranslateLiteral(source) || MenuTextPolicy.IsTechnicalValue(source)) continue;
                        // Lookups and requests use this derived form, while marker checks and the
                        // recorded original use the displayed text.
                        var translationSource = MenuTextPolicy.TranslationSource(source);
                        string context = null;
                        ConfigContext configContext;
                        // The stored component is compared with this one, so a context from a
                        // different object with the same ID is ignored.
                        if (configContexts.TryGetValue(id, out configContext) && configContext.Component == component)
                            context = ModTextCatalog.ContextDescription(configContext.Owner, configContext.Key, source);
                        // A settings description for the owning mod and key wins, then a fixed
                        // label of the raw text, then the general translation path.
                        var translation = context ?? FrenchLabels.Translate(source) ?? GetTranslation(translationSource);
                        // Only a null result asks for a request. An empty string means "leave as
                        // is" and neither requests nor replaces.
                        if (translation == null) visible.AddRange(TranslationPolicy.RequestSegments(translationSource));
                        // A translation that drops or adds markers is not applied, so rich-text or
                        // placeholder structure stays as the game wrote it.
                        if (string.IsNullOrEmpty(translation) || !TranslationPolicy.SameMarkers(source, translation)) continue;
                        // The original is recorded so RestoreScopedMenus can put it back when the
                        // language leaves French.
                        property.SetValue(component, translation, null);
                        displayed[id] = new UiText { Component = component, Property = property,
                            Source = source, Translation = translation };
                    }
                }
            }
            // Unity's null check is true for destroyed components, so these passes remove records
            // of labels that no longer exist.
            var stale = new List<int>();
            foreach (var item in displayed) if (item.Value.Component == null) stale.Add(item.Key);
            foreach (var id in stale) displayed.Remove(id);
            stale.Clear();
            foreach (var item in configContexts) if (item.Value.Component == null) stale.Add(item.Key);
            foreach (var id in stale) configContexts.Remove(id);
            // Recipe and build panels add their own missing segments to the same list before the
            // queue is told what is visible.
            TranslateRecipeDisplay(visible);
            requests.SetVisible(visible, QueueNow());
        }
        /// <summary>Rejects menu fragments that scrolled outside a masking parent panel.</summary>
        private static bool VisibleMenuText(Component component, GameObject root)
        {
            // Finds a label's bounding box inside every active RectMask2D or Mask ancestor up to
            // the root, and treats any ancestor it does not overlap as hiding the label.
            if (!component.gameObject.activeInHierarchy) return false;
            var transform = component.transform as RectTransform;
            // A label without a RectTransform has no rectangle to test and counts as hidden.
            if (transform == null) return false;
            var rectMaskType = ResolveType("UnityEngine.UI.RectMask2D");
            var legacyMaskType = ResolveType("UnityEngine.UI.Mask");
            var corners = new Vector3[4];
            // World corners are computed once, then turned into each mask's local space, because
            // each mask compares against its own rect.
            transform.GetWorldCorners(corners);
            for (var parentTransform = transform.parent; parentTransform != null; parentTransform = parentTransform.parent)
            {
                var rectMask = rectMaskType == null ? null : parentTransform.GetComponent(rectMaskType) as Behaviour;
                var mask = legacyMaskType == null ? null : parentTransform.GetComponent(legacyMaskType) as Behaviour;
                // A mask counts only when its component is active and enabled. A disabled mask
                // does not clip, so it cannot hide text.
                if (rectMask != null && rectMask.isActiveAndEnabled || mask != null && mask.isActiveAndEnabled)
                {
                    var parent = parentTransform as RectTransform;
                    if (parent == null) continue;
                    var minX = float.MaxValue; var maxX = float.MinValue;
                    var minY = float.MaxValue; var maxY = float.MinValue;
                    foreach (var corner in corners)
                    {
                        // For example, if the label spans y from -300 to -280 in the mask's space
                        // and the mask rect spans -200 to 0, the boxes do not overlap and the
                        // label is rejected.
                        var local = parent.InverseTransformPoint(corner);
                        minX = Math.Min(minX, local.x); maxX = Math.Max(maxX, local.x);
                        minY = Math.Min(minY, local.y); maxY = Math.Max(maxY, local.y);
                    }
                    var rect = parent.rect;
                    if (!MenuTextPolicy.RectanglesOverlap(minX, minY, maxX, maxY,
                        rect.xMin, rect.yMin, rect.xMax, rect.yMax)) return false;
                }
                // The root's own mask is still checked, and ancestors above the root are ignored.
                if (parentTransform == root.transform) break;
            }
            return true;
        }
        private void RestoreScopedMenus()
        {
            // Text is reverted only where the component still shows this code's translation. A
            // label the game has since rewritten keeps its new value.
            foreach (var item in displayed.Values)
                if (item.Component != null && item.Property.GetValue(item.Component, null) as string == item.Translation)
                    item.Property.SetValue(item.Component, item.Source, null);
            // All records are dropped even for skipped labels, so nothing is left that could be
            // restored later.
            displayed.Clear();
        }

        private void Awake()
        {
            // Set before anything else, so the static patches can reach the plugin as soon as they
            // are attached.
            Instance = this;
            // The cache file lives in the BepInEx config folder under ValheimModsFrench/cache.
            var cachePath = Path.Combine(Paths.ConfigPath, "ValheimModsFrench", "cache", "fr.xml");
            diskCache = new PersistentTranslationCache(cachePath);
            try
            {
                // A load failure does not stop startup. The cache object is still used, and the
                // failing file is copied aside for inspection.
                diskCache.Load();
                Logger.LogInfo("Cache persistant : " + diskCache.Count + " traductions chargees.");
            }
            catch (Exception ex)
            {
                // The unreadable file is copied outside the .bak rotation, so the next saves cannot
                // replace it.
                try
                {
                    // Overwrite is on, so a newer unreadable file replaces an older saved copy.
                    File.Copy(cachePath, cachePath + ".unreadable", true);
                    Logger.LogWarning("Cache illisible, fichier conserve dans fr.xml.unreadable : " + ex.Message);
                }
                catch (Exception copyError) { Logger.LogWarning("Cache illisible : " + ex.Message + " ; copie impossible : " + copyError.Message); }
            }
            // Optional. Without this field PumpTranslations cannot see an engine shutdown and
            // keeps sending requests.
            var settingsType = ResolveType("XUnity.AutoTranslator.Plugin.Core.Configuration.Settings");
            if (settingsType != null)
                shutdownField = settingsType.GetField("IsShutdown", BindingFlags.Static | BindingFlags.Public);
            // The default roots name two mod panels. The description warns against shared native
            // roots because every text under a root may be rewritten.
            uiRoots = Config.Bind("Interface", "AdditionalMenuRoots", "SAC_ModManager;SAC_SettingsPanel",
                "Names of mod-only UI roots separated by semicolons. Never add shared native HUD, inventory or chat roots. Input fields and shortcut controls are excluded.");
            // Strict mode needs the AutoTranslator ini to turn off each global text hook. A
            // missing file or any listed option not set to False throws, and the catch leaves
            // translation off.
            try
            {
                var ini = File.ReadAllText(Path.Combine(Paths.ConfigPath, "AutoTranslatorConfig.ini"));
                foreach (var required in new[] { "EnableUGUI", "EnableUIElements", "EnableNGUI",
                    "EnableTextMeshPro", "EnableTextMesh", "EnableIMGUI", "EnableFairyGUI",
                    "EnableTextAssetRedirector", "EnableTextureTranslation" })
                {
                    // Case-insensitive and multiline. "EnableUGUI = False ; off" matches, while
                    // "EnableUGUI=True" or a commented-out line does not.
                    if (!Regex.IsMatch(ini, "(?im)^\\s*" + required + "\\s*=\\s*False\\s*(?:;[^\\r\\n]*)?$"))
                        throw new InvalidOperationException(
                            "Le mode strict exige " + required + "=False. Installez la configuration du pack fournie.");
                }
                localizationType = ResolveType("Localization");
                if (localizationType == null) throw new InvalidOperationException("Classe Localization introuvable.");
                // m_translations is the game's live key-to-text table that BeforeLocalize reads,
                // so without it the mode is turned off.
                tableField = AccessTools.Field(localizationType, "m_translations");
                if (tableField == null) throw new InvalidOperationException("Table native introuvable : traduction désactivée.");
                // The singleton may be named instance or m_instance. If neither exists, language
                // checks use PlayerPrefs and RegisterAttributed sees no table.
                singletonField = localizationType.GetField("instance",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) ??
                    localizationType.GetField("m_instance",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                languageMethod = AccessTools.Method(localizationType, "GetSelectedLanguage", Type.EmptyTypes);
                // Tries to capture the native table at once, so Policy may become Ready before any
                // LoadCSV call.
                CaptureNativeSettings();
                harmony = new Harmony("local.valheim.mods.french.strict");
                var localizeCount = 0; var csvCount = 0;
                // Only instance methods are scanned, and every matching overload is patched, not
                // just the first.
                foreach (var method in localizationType.GetMethods(BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var parameters = method.GetParameters();
                    if (method.Name == "LoadCSV")
                    {
                        // The finalizer runs even when LoadCSV throws, so csvDepth always goes
                        // back down after the prefix raised it.
                        harmony.Patch(method,
                            prefix: new HarmonyMethod(typeof(Plugin), "BeforeCsv"),
                            finalizer: new HarmonyMethod(typeof(Plugin), "AfterCsv"));
                        csvCount++;
                    }
                    // AddWord needs two leading string parameters because BeforeWord reads its
                    // first two arguments as key and text.
                    if (method.Name == "AddWord" && parameters.Length >= 2 &&
                        parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(string))
                    {
                        harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), "BeforeWord"));
                    }
                    if (method.Name == "Localize" && method.ReturnType == typeof(string) &&
                        parameters.Length >= 1 && parameters[0].ParameterType == typeof(string))
                    {
                        harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), "BeforeLocalize"));
                        localizeCount++;
                    }
                }
                // At least one LoadCSV and one Localize must be patched. AddWord is optional.
                if (csvCount == 0 || localizeCount == 0)
                    throw new InvalidOperationException("API de localisation incompatible : traduction désactivée.");
                // Enabled before the mod label patches are attached. Those catch their own errors,
                // so a failing optional target cannot undo strict mode.
                enabledSafely = true;
                PatchModLabels();
                Logger.LogInfo("Mode strict actif : aucun crochet général sur l'interface. Protection native en cours d'initialisation.");
            }
            catch (Exception ex)
            {
                enabledSafely = false;
                // Removes every patch made under this Harmony ID, so a partial setup never stays
                // active.
                if (harmony != null) harmony.UnpatchSelf();
                Logger.LogError(ex.Message);
            }
        }

        private void Update()
        {
            // Runs even when strict mode is off, so a loaded cache is still saved every 15
            // seconds.
            if (Time.realtimeSinceStartup >= nextCacheSave) { nextCacheSave = Time.realtimeSinceStartup + 15f; SaveCache(); }
            if (!enabledSafely) return;
            // Until at least 100 native keys are captured, every frame tries again to read the
            // settings CSV and nothing else runs.
            if (!Policy.Ready) { CaptureNativeSettings(); return; }
            if (!announced)
            {
                announced = true;
                Logger.LogInfo("Protection native prête : " + Policy.NativeKeys.Count +
                    " clés. Tokens des mods, menus StoreAndCraft et textes des prefabs Jotunn pris en charge.");
            }
            // When the language is not French, displayed labels are put back and every scan and
            // request is skipped.
            if (!IsFrench(LocalizationInstance()))
            {
                if (displayed.Count > 0) RestoreScopedMenus();
                return;
            }
            try
            {
                // Sends at most one queued request per frame, and only while French is active.
                PumpTranslations();
                // The status line is written at most once a minute, and only when requests are
                // waiting or the service has failed.
                if (Time.realtimeSinceStartup >= nextStatus &&
                    (requests.PendingCount > 0 || providerFailures > 0))
                {
                    nextStatus = Time.realtimeSinceStartup + 60f;
                    Logger.LogInfo("Traduction : attente=" + requests.PendingCount +
                        ", cache=" + diskCache.Count +
                        ", reussites=" + providerSuccess + ", echecs_service=" + providerFailures +
                        ", ignores_locaux=" + localSkips +
                        ", pause=" + (int)requests.PauseSeconds(QueueNow()) + "s.");
                }
                // These passes follow unscaledTime, so they keep running while game time is paused
                // or scaled.
                if (Time.unscaledTime >= nextConfigScan)
                {
                    nextConfigScan = Time.unscaledTime + 30f;
                    RegisterConfigLabels();
                }
                // Every five seconds new mods are patched and their prefabs, items and effects are
                // registered.
                if (Time.unscaledTime >= nextRegistry)
                {
                    nextRegistry = Time.unscaledTime + 5f;
                    PatchModLabels();
                    ScanCustomPrefabs();
                    ScanItemManagers();
                }
                // Menus are scanned twice a second, not every frame.
                if (Time.unscaledTime >= nextUi) { nextUi = Time.unscaledTime + 0.5f; TranslateScopedMenus(); }
            }
            catch (Exception ex)
            {
                // Do not stop whole-game translation and do not scan the scene every frame.
                nextUi = Time.unscaledTime + 10f;
                nextRegistry = Time.unscaledTime + 10f;
                Logger.LogWarning("Analyse ciblée reportée : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null unless both the instance and the reflected table field exist and the value
        /// is a non-generic IDictionary.
        /// </summary>
        private static IDictionary Table(object instance)
        {
            return instance == null || tableField == null ? null : tableField.GetValue(instance) as IDictionary;
        }

        private static void BeforeCsv(object[] __args)
        {
            // Raised before the try, so the AfterCsv finalizer balances it even when capture
            // throws.
            csvDepth++;
            try
            {
                foreach (var arg in __args)
                {
                    string text = null;
                    var asset = arg as TextAsset;
                    // ReferenceEquals tests the plain reference instead of Unity's overloaded
                    // equality on TextAsset.
                    if (!ReferenceEquals(asset, null))
                        text = asset.text;
                    else
                    {
                        var direct = arg as string;
                        // A plain string argument is read as CSV only when it holds both a newline
                        // and a comma, so single keys or file names are ignored.
                        if (direct != null && direct.Contains("\n") && direct.Contains(",")) text = direct;
                    }
                    if (text == null) continue;
                    // Capture the complete native table. The refresher may
                    // call LoadCSV after startup, so pausing here would leave
                    // later Valheim/AzuLib entries untranslated.
                    CaptureNativeCsv(text);
                }
            }
            catch (Exception ex)
            {
                // A capture error turns off the whole mode, because a partial native table could
                // let native French be replaced.
                if (Instance != null)
                {
                    Instance.enabledSafely = false;
                    Instance.Logger.LogError("Capture native interrompue, traduction désactivée : " + ex.Message);
                }
            }
        }

        private static Exception AfterCsv(object __instance, Exception __exception)
        {
            // Kept at zero or above, so a finalizer without a matching prefix cannot make the
            // depth negative.
            csvDepth = Math.Max(0, csvDepth - 1);
            // Readiness is granted only after a successful load once at least 100 native keys
            // exist.
            if (__exception == null && Policy.NativeKeys.Count >= 100) Policy.Ready = true;
            // Returning the same exception keeps LoadCSV's own outcome: no exception is added and
            // none is hidden.
            return __exception;
        }

        /// <summary>
        /// __args[0] is the key and __args[1] the text. Words added outside a CSV load are not
        /// protected.
        /// </summary>
        private static void BeforeWord(object[] __args)
        {
            // Valheim's CSV loader uses AddWord, including during runtime refreshes.
            // Keep that table as native; AddWord is never a translation source.
            if (csvDepth > 0) Policy.Protect(__args[0] as string, __args[1] as string);
        }

        /// <summary>
        /// Prefers GetSelectedLanguage, called statically or on the given instance. An empty answer
        /// falls back to the "language" PlayerPrefs value, which defaults to English.
        /// </summary>
        private static bool IsFrench(object instance)
        {
            if (languageMethod != null)
            {
                try
                {
                    // A failed call counts as not French instead of falling back, so an error
                    // never turns translation on.
                    var selected = languageMethod.Invoke(
                        languageMethod.IsStatic ? null : instance, null) as string;
                    if (!string.IsNullOrEmpty(selected)) return selected == "French";
                }
                catch { return false; }
            }
            return PlayerPrefs.GetString("language", "English") == "French";
        }

        /// <summary>
        /// Runs before the game's Localize and rewrites the input text only, using the native table
        /// for keys and GetTranslation for mod text.
        /// </summary>
        private static void BeforeLocalize(object __instance, ref string __0)
        {
            var original = __0;
            try
            {
                var plugin = Instance;
                if (plugin == null || !plugin.enabledSafely || !IsFrench(__instance)) return;
                var table = Table(__instance);
                if (table == null) return;
                // Missing keys or non-string values give null, which the policy reads as "not
                // native".
                Func<string, string> lookup = key => table.Contains(key) ? table[key] as string : null;
                // Only registered mod literals are then translated as a whole, and only when
                // markers survive.
                __0 = Policy.RewriteInput(__0, lookup, plugin.GetTranslation);
                // Only registered mod literals are labelled here; AddWord is never applied
                // and Valheim's CSV remains unchanged.
                if (Policy.ModLiterals.Contains(__0) && Policy.CanTranslateLiteral(__0))
                {
                    var translation = plugin.GetTranslation(__0);
                    if (!string.IsNullOrEmpty(translation) &&
                        TranslationPolicy.SameMarkers(__0, translation)) __0 = translation;
                }
            }
            catch (Exception ex)
            {
                // Any error restores the original input and turns off strict mode for the rest of
                // the session.
                __0 = original;
                if (Instance != null)
                {
                    Instance.enabledSafely = false;
                    Instance.Logger.LogError("Mode strict désactivé après erreur, texte original conservé : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Tries each source in turn: fixed labels, the translator's own cache, the disk cache,
        /// finished queue results and known French text. Only after all of them miss does it queue
        /// a request and return null.
        /// </summary>
        private string GetTranslation(string source)
        {
            // Blank strings and strings over 1000 characters return null without a request, so for
            // example a 1001-character description is never sent.
            if (string.IsNullOrWhiteSpace(source) || source.Length > 1000) return null;
            var label = FrenchLabels.Translate(source);
            if (label != null) return label;
            // Shortcut labels with no fixed entry are never sent to the service.
            if (FrenchLabels.IsShortcut(source)) return null;
            var translator = AutoTranslator.Default;
            try
            {
                string endpointTranslation;
                // The translator's answer is used only when it is non-blank and keeps the source's
                // markers, and it is then copied into the disk cache.
                if (translator != null && translator.TryTranslate(source, out endpointTranslation) &&
                    !string.IsNullOrWhiteSpace(endpointTranslation) && TranslationPolicy.SameMarkers(source, endpointTranslation))
                {
                    if (diskCache != null) diskCache.Put(source, endpointTranslation);
                    return endpointTranslation;
                }
            }
            catch (Exception ex)
            {
                WarnLimited("Lecture du cache fournisseur reportee : " + ex.GetType().Name);
            }

            // Lookup errors in the translator fall through to the disk cache instead of failing
            // the whole call.
            var cachedTranslation = diskCache == null ? null : diskCache.Get(source);
            if (cachedTranslation != null) return cachedTranslation;
            var completed = requests.Get(source);
            if (completed != null) return completed;
            // Text already known to be French returns unchanged, so it is neither requested nor
            // altered.
            if (FrenchLabels.IsKnownFrench(source) || diskCache != null && diskCache.IsKnownTranslation(source))
                return source;
            if (translator == null) return null;
            // Marked text is split around its markers and each piece goes through this method
            // again, so the markers themselves are never sent.
            if (TranslationPolicy.HasMarkers(source))
                return TranslationPolicy.TranslateMarkedText(source, GetTranslation);
            // The request is queued with the current time, and the caller gets null for now. A
            // later call can find the result in the queue or the cache.
            requests.Enqueue(source, QueueNow(), false);
            return null;
        }
        /// <summary>
        /// Called once per French frame. It takes at most one due request from the queue and sends
        /// it to XUnity, and the callback reports the outcome back to the queue.
        /// </summary>
        private void PumpTranslations()
        {
            var translator = AutoTranslator.Default;
            if (translator == null) return;
            // After XUnity reports a shutdown, no request is taken, and the warning is logged
            // once.
            if (shutdownField != null && (bool)shutdownField.GetValue(null))
            {
                if (!shutdownAnnounced)
                {
                    shutdownAnnounced = true;
                    Logger.LogWarning("Moteur arrete par sa protection : cache conserve, nouvelles demandes suspendues. Redemarrez apres diagnostic.");
                }
                return;
            }
            var started = QueueNow();
            // Null means nothing is due, for example while the queue is in a retry pause.
            var source = requests.Take(started);
            if (source == null) return;
            try
            {
                translator.TranslateAsync(source, result =>
                {
                    // The callback may run on a later frame, so the completion time is read when
                    // the result arrives, not when the request was sent.
                    var translation = result.Succeeded ? result.TranslatedText : null;
                    var completed = QueueNow();
                    // The error message is classified even on success, and the queue decides what
                    // the outcome means.
                    var failure = ProviderFailurePolicy.Classify(result.ErrorMessage);
                    // Only the queue's verdict decides the counters. A Translated outcome is also
                    // written to the disk cache.
                    var outcome = requests.Complete(source, translation, started, completed, failure);
                    if (outcome == TranslationCompletion.Translated)
                    {
                        providerSuccess++;
                        if (diskCache != null) diskCache.Put(source, translation);
                    }
                    else if (outcome == TranslationCompletion.AlreadyTranslated ||
                        outcome == TranslationCompletion.Skipped)
                        localSkips++;
                    else if (outcome == TranslationCompletion.RetryScheduled)
                    {
                        providerFailures++;
                        WarnLimited("Demande reportee : " +
                            (failure == TranslationFailureKind.None
                                ? TranslationFailureKind.InvalidResponse : failure) +
                            ". Pause=" + (int)requests.PauseSeconds(completed) + "s ; cache conserve.");
                    }
                });
            }
            catch (Exception ex)
            {
                // A synchronous throw from TranslateAsync is reported as a transient failure, so
                // the queue can schedule a retry with its own pause.
                if (requests.Complete(source, null, started, QueueNow(),
                    TranslationFailureKind.Transient) == TranslationCompletion.RetryScheduled) providerFailures++;
                WarnLimited("Appel fournisseur reporte : " + ex.GetType().Name);
            }
        }

        private void SaveCache()
        {
            // Save errors are logged and the next 15-second timer tries again.
            try { if (diskCache != null) diskCache.Save(); }
            catch (Exception ex) { Logger.LogWarning("Sauvegarde du cache reportee : " + ex.Message); }
        }

        private void OnApplicationQuit() { SaveCache(); }

        /// <summary>
        /// Splits CSV text into rows of fields. A doubled quote inside quotes is a literal quote,
        /// and a quote character never appears in output unless doubled.
        /// </summary>
        internal static List<List<string>> ReadCsv(string text)
        {
            // Valheim's localization CSV contains newlines and commas inside
            // quoted fields. Split by record before reading columns.
            var rows = new List<List<string>>();
            var row = new List<string>();
            var value = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // For example, a,"b,""c""" then a newline then x gives two rows: [a, b,"c"] and
                // [x].
                if (c == '"')
                {
                    if (quoted && i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else if (!quoted && c == ',') { row.Add(value.ToString()); value.Length = 0; }
                else if (!quoted && (c == '\r' || c == '\n'))
                {
                    // A newline outside quotes ends both the field and the row, so a blank line
                    // becomes a row with one empty field.
                    row.Add(value.ToString()); value.Length = 0; rows.Add(row); row = new List<string>();
                    // CRLF counts as one line break, not two.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                }
                else value.Append(c);
            }
            // The last row is kept only if it has content, so a trailing newline adds no empty
            // row.
            if (value.Length > 0 || row.Count > 0) { row.Add(value.ToString()); rows.Add(row); }
            return rows;
        }

        private void OnDestroy()
        {
            // Saving comes first, then the mode is turned off before patches are removed, so a
            // patch still running sees strict mode off.
            SaveCache();
            enabledSafely = false;
            if (harmony != null) harmony.UnpatchSelf();
            // Clears the shared instance only if it still points here, so a newer plugin instance
            // is not cleared.
            if (Instance == this) Instance = null;
        }

        // ItemDrop.ItemData has several tooltip renderers. Patch every string-returning
        // tooltip method instead of assuming there is only one.
        private void PatchItemTooltips()
        {
            // ItemDrop+ItemData is Valheim's nested item data type. Without it no tooltip is
            // patched.
            var itemData = ResolveType("ItemDrop+ItemData");
            if (itemData == null) return;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static |
                BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var method in itemData.GetMethods(flags))
            {
                // Only string-returning methods with one of the four tooltip names are patched,
                // and each overload separately.
                if (method.ReturnType != typeof(string) ||
                    (method.Name != "GetTooltip" && method.Name != "GetStatusEffectTooltip" &&
                     method.Name != "GetEquipStatusEffectTooltip" && method.Name != "GetSetStatusEffectTooltip"))
                    continue;
                if (optionalPatches.Contains(method)) continue;
                // The key is the full method signature, so one rejected overload does not block
                // the others.
                var key = method.ToString();
                if (failedPatches.Contains(key)) continue;
                try
                {
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), "AfterItemTooltip"));
                    optionalPatches.Add(method);
                }
                catch (Exception ex)
                {
                    // Never retry a Harmony signature rejected by this Valheim build
                    // on every frame.
                    failedPatches.Add(key);
                    WarnLimited("Infobulle optionnelle conservee : " + ex.GetType().Name);
                }
            }
        }

        private static void AfterItemTooltip(ref string __result)
        {
            // Passes null for the visible list, so tooltip misses are not marked visible, though
            // GetTranslation still queues them.
            try { if (FrenchActive()) __result = Instance.TranslateAttributed(__result, null); }
            catch (Exception ex) { if (Instance != null) Instance.WarnLimited("Infobulle originale conservee : " + ex.GetType().Name); }
        }

        /// <summary>
        /// Turns native tokens in the text into their native values, with no translation, then
        /// registers each phrase the policy allows or knows as a native literal.
        /// </summary>
        private void RegisterAttributed(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return;
            var table = Table(LocalizationInstance());
            Func<string, string> lookup = key => table != null && table.Contains(key) ? table[key] as string : null;
            // The identity callback leaves mod text as it is, so registration never starts a
            // translation request.
            var prepared = Policy.RewriteInput(source, lookup, t => t);
            foreach (var phrase in AttributedText.SourcePhrases(prepared))
            {
                if (!Policy.CanTranslateLiteral(phrase) && !Policy.NativeLiteralFrench.ContainsKey(phrase)) continue;
                Policy.RegisterModLiteral(phrase);
                itemText.Register(phrase);
            }
        }

        private void RegisterItemData(object shared)
        {
            if (shared == null) return;
            RegisterAttributed(Member(shared, "m_name") as string);
            RegisterAttributed(Member(shared, "m_description") as string);
            // Every status effect slot on the shared item data is also registered, so tooltip
            // effect text can be rewritten.
            foreach (var key in new[] { "m_attackStatusEffect", "m_equipStatusEffect", "m_setStatusEffect", "m_consumeStatusEffect" })
                RegisterEffect(Member(shared, key));
        }

        private void RegisterEffect(object effect)
        {
            if (effect == null) return;
            // Effects are added before their text is read, and modEffects only feeds the registry
            // log count.
            modEffects.Add(effect);
            RegisterAttributed(Member(effect, "m_name") as string);
            RegisterAttributed(Member(effect, "m_tooltip") as string);
            // These three words are registered with every effect, so the same words inside effect
            // tooltips are rewritten as well.
            foreach (var key in new[] { "HealOverTime", "Duration", "secs" }) itemText.Register(key);
        }

        private void ScanItemManagers()
        {
            // Custom items have live prefab/effect objects. Register exactly those
            // objects rather than using string matching or returned code values.
            foreach (var loaded in Chainloader.PluginInfos.Values)
                if (loaded.Instance != null) modAssemblies.Add(loaded.Instance.GetType().Assembly);
            // Each mod assembly is searched for its own ItemManager.Item type, with its static
            // registeredItems list of items whose Prefab holds an ItemDrop.
            foreach (var assembly in modAssemblies)
            {
                try
                {
                    var itemType = assembly.GetType("ItemManager.Item", false);
                    if (itemType == null) continue;
                    var items = Member(itemType, "registeredItems") as IEnumerable;
                    if (items == null) continue;
                    foreach (var item in items)
                    {
                        var prefab = Member(item, "Prefab") as GameObject;
                        if (prefab == null) continue;
                        var dropType = ResolveType("ItemDrop");
                        if (dropType == null) continue;
                        var drop = Member(prefab.GetComponent(dropType), "m_itemData");
                        RegisterItemData(Member(drop, "m_shared"));
                    }
                }
                catch (Exception ex) { WarnLimited("Registre d'objets optionnel ignore : " + ex.GetType().Name); }
            }
            // Effects from mod assemblies found in the live effect registry are registered too.
            var db = Member(ResolveType("ObjectDB"), "instance");
            // Effects in ObjectDB are registered only when their type comes from a loaded plugin
            // assembly, so Valheim's own effects are left out.
            var effects = Member(db, "m_StatusEffects") as IEnumerable;
            if (effects != null) foreach (var effect in effects) if (effect != null && modAssemblies.Contains(effect.GetType().Assembly)) RegisterEffect(effect);
            ScanBuildTables();
            // The summary is logged only when the number of registered phrases has changed since
            // the last pass.
            if (lastItemTextCount != itemText.Count)
            {
                lastItemTextCount = itemText.Count;
                Logger.LogInfo("Registre cible des objets : " + itemText.Count + " textes attribues ; " +
                    modEffects.Count + " effets. Aucune donnee d'objet modifiee.");
            }
        }

        /// <summary>
        /// Reads the game's static localization settings and captures each CSV text. Awake calls
        /// it, and Update calls it every frame until Ready.
        /// </summary>
        private void CaptureNativeSettings()
        {
            try
            {
                var settings = Member(localizationType, "m_localizationSettings");
                var localizations = Member(settings, "Localizations") as IEnumerable;
                if (localizations == null) return;
                foreach (var localization in localizations)
                {
                    var csv = Member(localization, "text") as string;
                    if (csv == null) continue;
                    CaptureNativeCsv(csv);
                }
                // The same 100-key threshold as AfterCsv. Below it, translation stays off.
                if (Policy.NativeKeys.Count >= 100) Policy.Ready = true;
            }
            catch (Exception ex)
            {
                WarnLimited("Inventaire natif indisponible, traduction differee : " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Captures one CSV. Column 0 is the key, column 1 the native source text, and the column
        /// headed French, matched case-insensitively after trimming, is the French text.
        /// </summary>
        private static void CaptureNativeCsv(string csv)
        {
            var rows = ReadCsv(csv);
            // A CSV without at least a header and one data row adds nothing.
            if (rows.Count < 2) return;
            var header = rows[0];
            var frIndex = header.FindIndex(s => string.Equals(s.Trim(), "French", StringComparison.OrdinalIgnoreCase));
            if (frIndex < 0) return;
            for (var row = 1; row < rows.Count; row++)
            {
                var parts = rows[row];
                if (parts.Count == 0) continue;
                // Short rows still protect their key, with null French. For example, with header
                // [key, English, French], row [k1, Stone, Pierre] protects k1 as Pierre.
                Policy.Protect(parts[0].Trim(), frIndex < parts.Count ? parts[frIndex] : null);
                if (parts.Count > 1 && !string.IsNullOrWhiteSpace(parts[1])) Policy.NativeTexts.Add(parts[1]);
                // Following the same example, Stone is recorded as native text and mapped to
                // Pierre, so TranslateAttributed uses the game's own French for it.
                if (parts.Count > 1 && frIndex < parts.Count) Policy.RegisterNativeLiteral(parts[1].Trim(), parts[frIndex].Trim());
            }
        }

        /// <summary>
        /// Rewrites only registered phrases inside the text. Native French wins, refused parts stay
        /// as they are, and the rest go through GetTranslation.
        /// </summary>
        private string TranslateAttributed(string source, List<string> visible) =>
            itemText.Rewrite(source, part =>
            {
                string nativeFrench;
                if (Policy.NativeLiteralFrench.TryGetValue(part, out nativeFrench)) return nativeFrench;
                if (!Policy.CanTranslateLiteral(part)) return part;
                var translated = GetTranslation(part);
                // When a list is given, a missing translation adds that phrase's request segments,
                // so the queue treats it as on-screen.
                if (translated == null && visible != null) visible.AddRange(TranslationPolicy.RequestSegments(part));
                return translated;
            });

        /// <summary>
        /// The build selection and piece description are translated whenever shown. Recipe name,
        /// description and list only when the crafting panel is active.
        /// </summary>
        private void TranslateRecipeDisplay(List<string> visible)
        {
            var hud = Member(ResolveType("Hud"), "instance");
            TranslateItemComponent(Member(hud, "m_buildSelection") as Component, visible);
            TranslateItemComponent(Member(hud, "m_pieceDescription") as Component, visible);
            var inventoryType = ResolveType("InventoryGui");
            var inventory = Member(inventoryType, "instance");
            if (inventory == null) return;
            var crafting = Member(inventory, "m_crafting") as Component;
            // An inactive or missing crafting panel ends the pass before recipe elements are read.
            if (crafting == null || !crafting.gameObject.activeInHierarchy) return;
            TranslateItemComponent(Member(inventory, "m_recipeName") as Component, visible);
            TranslateItemComponent(Member(inventory, "m_recipeDecription") as Component, visible);
            var elements = Member(inventory, "m_availableRecipes") as IEnumerable;
            var textType = ResolveType("TMPro.TMP_Text");
            if (elements == null || textType == null) return;
            foreach (var registration in elements)
            {
                var element = Member(registration, "InterfaceElement") as GameObject;
                if (element == null || !element.activeInHierarchy) continue;
                // Only active TMP labels inside each recipe element are checked, and visibility is
                // tested against the crafting panel as root.
                foreach (var label in element.GetComponentsInChildren(textType, false))
                    if (VisibleMenuText(label, crafting.gameObject)) TranslateItemComponent(label, visible);
            }
        }

        /// <summary>
        /// Fixed Valheim item records expose build-piece lists on hammer and
        /// cultivator ItemData. Each piece table is scanned once per pass.
        /// </summary>
        private void ScanBuildTables()
        {
            // Reads ObjectDB items, follows each item's shared m_buildPieces table, and registers
            // piece names and descriptions from it.
            var db = Member(ResolveType("ObjectDB"), "instance");
            var items = Member(db, "m_items") as IEnumerable;
            var drop = ResolveType("ItemDrop");
            var pieceType = ResolveType("Piece");
            if (items == null || drop == null || pieceType == null) return;
            // Several tools can share one piece table. This set makes each table scanned only once
            // per pass.
            var seen = new HashSet<object>();
            foreach (var itemObject in items)
            {
                var item = itemObject as GameObject;
                if (item == null) continue;
                var shared = Member(Member(item.GetComponent(drop), "m_itemData"), "m_shared");
                var pieceTable = Member(shared, "m_buildPieces");
                if (pieceTable == null || !seen.Add(pieceTable)) continue;
                var pieces = Member(pieceTable, "m_pieces") as IEnumerable;
                if (pieces == null) continue;
                foreach (var registered in pieces)
                {
                    var prefab = registered as GameObject;
                    if (prefab == null) continue;
                    var piece = prefab.GetComponent(pieceType);
                    if (piece == null) continue;
                    RegisterAttributed(Member(piece, "m_name") as string);
                    var description = Member(piece, "m_description") as string;
                    // Placeholder descriptions are not registered, while the piece name always is.
                    if (Placeholder(description, prefab)) continue;
                    RegisterAttributed(description);
                }
            }
        }

        /// <summary>Placeholder descriptions: the prefab name or a token-like identifier.</summary>
        private static bool Placeholder(string description, GameObject prefab) => description == prefab.name ||
            !string.IsNullOrEmpty(description) && Regex.IsMatch(description, "^(?:[A-Za-z0-9]+_){2,}[A-Za-z0-9]+$");

        /// <summary>
        /// Rewrites one label's registered phrases and records the change so it can be restored.
        /// Labels that come out unchanged are not recorded.
        /// </summary>
        private void TranslateItemComponent(Component component, List<string> visible)
        {
            if (component == null || !component.gameObject.activeInHierarchy) return;
            // The text property is looked up on the runtime type, so TMP and legacy text labels
            // both work.
            var property = component.GetType().GetProperty("text");
            if (property == null) return;
            var source = property.GetValue(component, null) as string;
            var translation = TranslateAttributed(source, visible);
            if (source == translation) return;
            var id = component.GetInstanceID();
            UiText previous;
            // If the label still shows an earlier translation, the first original is kept. For
            // example, with Axe shown as Hache, a new rewrite of Hache still restores to Axe.
            var preserved = displayed.TryGetValue(id, out previous) && previous.Component == component &&
                previous.Translation == source ? previous.Source : source;
            // The write happens only after the check above, so the recorded original is read
            // before the new value replaces it.
            property.SetValue(component, translation, null);
            displayed[id] = new UiText { Component = component, Property = property,
                Source = preserved, Translation = translation };
        }

        /// <summary>
        /// Links a settings description label to the page Guid of its mod and the config key of its
        /// row.
        /// </summary>
        private sealed class ConfigContext { public Component Component; public string Owner; public string Key; }

        /// <summary>
        /// Source is the text to restore. Translation is the text this code wrote, used to tell
        /// whether the game has changed the label since.
        /// </summary>
        private sealed class UiText { public Component Component; public PropertyInfo Property;
            public string Source; public string Translation; }
    }
}
