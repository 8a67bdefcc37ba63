/*
 * Resizes configured chest containers by patching the container's Awake, Load and Save methods
 * with Harmony, reaching every game member through reflection resolved once in Awake. Before Awake
 * and Load, Prepare grows the container and its inventory to the largest of the configured size,
 * the size last saved on the network object and the current size. After each of them, Resize
 * shrinks back to the configured size, but never below the vanilla size or the highest occupied
 * slot. Before Save, the owner records the current size on the network object for the next load.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PrimeChestSizes
{
    [BepInPlugin(Guid, "Prime Chest Sizes", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "prime.valheim.chestsizes";
        /// <summary>
        /// Assigned before any patch is installed, so the static patch methods can reach the
        /// options and the logger through it.
        /// </summary>
        private static Plugin instance;
        /// <summary>
        /// Keyed by prefab name without the clone suffix and compared ordinally; Add throws if a
        /// prefab is registered twice.
        /// </summary>
        private readonly Dictionary<string, ChestOptions> options = new Dictionary<string, ChestOptions>(StringComparer.Ordinal);
        /// <summary>
        /// Holds each container's first-seen width and height as its vanilla size; keys are held
        /// weakly, so destroyed containers drop out of the table.
        /// </summary>
        private static readonly ConditionalWeakTable<object, OriginalSize> originals = new ConditionalWeakTable<object, OriginalSize>();
        private Harmony harmony;
        /// <summary>
        /// Lets Guard log only the first failure.
        /// </summary>
        private bool errorLogged;
        private static Type containerType;
        private static Type viewType;
        private static FieldInfo containerWidth;
        private static FieldInfo containerHeight;
        private static FieldInfo containerInventory;
        private static FieldInfo inventoryWidth;
        private static FieldInfo inventoryHeight;
        private static FieldInfo gridPosition;
        private static FieldInfo positionX;
        private static FieldInfo positionY;
        private static MethodInfo getItems;
        private static MethodInfo getZdo;
        private static MethodInfo isOwner;
        private static MethodInfo zdoGet;
        private static MethodInfo zdoSet;
        /// <summary>
        /// True when the ZDO has string-keyed GetInt and Set overloads; otherwise keys are passed
        /// as StableHash integers.
        /// </summary>
        private static bool stringKeys;

        private void Awake()
        {
            instance = this;
            // Each call binds one config section, with the default columns and rows given here;
            // the bindings enforce the 1-8 and 1-20 ranges.
            Add("Wooden Chest", "piece_chest_wood", 8, 4);
            Add("Personal Chest", "piece_chest_private", 6, 4);
            Add("Reinforced Chest", "piece_chest", 8, 6);
            Add("Black Metal Chest", "piece_chest_blackmetal", 8, 8);
            Add("Barrel", "piece_chest_barrel", 8, 4);
            Add("Grausten Chest", "piece_chest_grausten", 8, 10);
            // Writes the file so that new entries appear with their defaults for editing.
            Config.Save();
            try
            {
                // Every member is resolved first, so a missing one throws before any patch is
                // applied.
                ResolveApi();
                harmony = new Harmony(Guid);
                // Awake reuses AfterLoad as its postfix, so a freshly created chest is fitted as
                // well.
                Patch("Awake", "BeforeAwake", "AfterLoad");
                Patch("Load", "BeforeLoad", "AfterLoad");
                // Save needs only a prefix, which stores the size before the container's own Save
                // runs.
                Patch("Save", "BeforeSave", null);
                Logger.LogInfo("Prime Chest Sizes 1.0.0 loaded. Edit prime.valheim.chestsizes.cfg with the game closed. Multiplayer: use identical configs on all players and the server.");
            }
            catch (Exception exception)
            {
                // harmony is still null if ResolveApi threw; otherwise any patches already applied
                // are removed.
                harmony?.UnpatchSelf();
                Logger.LogError("Prime Chest Sizes could not initialize against this Valheim version; patches were removed. " + exception);
            }
        }

        private void Add(string section, string prefab, int columns, int rows)
        {
            options.Add(prefab, new ChestOptions
            {
                Enabled = Config.Bind(section, "Enabled", true, "Use custom capacity for " + prefab + ". False requests vanilla size while protecting occupied slots. Restart after editing."),
                Columns = Config.Bind(section, "Columns", columns, new ConfigDescription("Horizontal slots (1-8). Never reduced below vanilla width or occupied slots. Restart after editing.", new AcceptableValueRange<int>(1, 8))),
                Rows = Config.Bind(section, "Rows", rows, new ConfigDescription("Vertical slots (1-20). Never reduced below vanilla height or occupied slots. Extra rows use Valheim's container scrolling. Restart after editing.", new AcceptableValueRange<int>(1, 20)))
            });
        }

        private sealed class ChestOptions
        {
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<int> Columns;
            public ConfigEntry<int> Rows;
        }

        private sealed class OriginalSize
        {
            public int Width;
            public int Height;
            public ChestOptions Options;
        }

        private static Type RequireType(string name)
        {
            return AccessTools.TypeByName(name) ?? throw new MissingMemberException(name);
        }

        private static FieldInfo Field(Type type, string name)
        {
            return AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
        }

        private static MethodInfo Method(Type type, string name, params Type[] args)
        {
            return AccessTools.Method(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
        }

        private static void ResolveApi()
        {
            containerType = RequireType("Container");
            viewType = RequireType("ZNetView");
            var inventoryType = RequireType("Inventory");
            var zdoType = RequireType("ZDO");
            // ItemData is a nested type, so it is looked up on ItemDrop with both public and
            // non-public flags.
            var itemType = RequireType("ItemDrop").GetNestedType("ItemData", BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingMemberException("ItemDrop.ItemData");

            containerWidth = Field(containerType, "m_width");
            containerHeight = Field(containerType, "m_height");
            containerInventory = Field(containerType, "m_inventory");
            inventoryWidth = Field(inventoryType, "m_width");
            inventoryHeight = Field(inventoryType, "m_height");
            getItems = Method(inventoryType, "GetAllItems");
            gridPosition = Field(itemType, "m_gridPos");
            // x and y are read from whatever type m_gridPos declares.
            positionX = Field(gridPosition.FieldType, "x");
            positionY = Field(gridPosition.FieldType, "y");
            getZdo = Method(viewType, "GetZDO");
            isOwner = Method(viewType, "IsOwner");
            // The string-keyed overloads are tried first without throwing; if either is missing,
            // the int-keyed pair becomes required instead.
            zdoGet = AccessTools.Method(zdoType, "GetInt", new[] { typeof(string), typeof(int) });
            zdoSet = AccessTools.Method(zdoType, "Set", new[] { typeof(string), typeof(int) });
            stringKeys = zdoGet != null && zdoSet != null;
            if (!stringKeys)
            {
                zdoGet = Method(zdoType, "GetInt", typeof(int), typeof(int));
                zdoSet = Method(zdoType, "Set", typeof(int), typeof(int));
            }
            // The results are discarded; these calls only fail initialization early when a method
            // to be patched is missing.
            Method(containerType, "Awake");
            Method(containerType, "Load");
            Method(containerType, "Save");
        }

        private void Patch(string original, string prefix, string postfix)
        {
            harmony.Patch(Method(containerType, original),
                prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
        }

        /// <summary>
        /// Returns false for objects that are not components and for unconfigured prefabs. The
        /// first call records m_width and m_height as the vanilla size; since it runs at the start
        /// of Prepare or Resize, before either sets a size, later calls reuse the cached record.
        /// </summary>
        private static bool TryOriginal(object container, out OriginalSize original)
        {
            if (originals.TryGetValue(container, out original))
                return true;
            var component = container as Component;
            ChestOptions configuredOptions;
            if (component == null || !instance.options.TryGetValue(SizePolicy.PrefabName(component.gameObject.name), out configuredOptions))
                return false;
            original = new OriginalSize { Width = (int)containerWidth.GetValue(container), Height = (int)containerHeight.GetValue(container), Options = configuredOptions };
            originals.Add(container, original);
            return true;
        }

        /// <summary>
        /// With Enabled off, the request is the vanilla size. Fit clamps to 1-8 columns and 1-20
        /// rows and keeps at least the vanilla size; no occupied slots are passed here. Example:
        /// vanilla 5x2 with 8x4 configured gives 8x4.
        /// </summary>
        private static GridSize Requested(OriginalSize original)
        {
            return SizePolicy.Fit(original.Options.Enabled.Value ? original.Options.Columns.Value : original.Width,
                original.Options.Enabled.Value ? original.Options.Rows.Value : original.Height, original.Width, original.Height, new GridSize[0]);
        }

        private static object View(object container)
        {
            return ((Component)container).GetComponent(viewType);
        }

        private static object Zdo(object container)
        {
            var view = View(container);
            return view == null ? null : getZdo.Invoke(view, null);
        }

        private static object Key(string key)
        {
            // The int-keyed overloads take a hash instead of the text.
            return stringKeys ? key : StableHash(key);
        }

        /// <summary>
        /// Hashes characters at even indices into left and those at odd indices into right, then
        /// combines the two; unchecked arithmetic lets overflow wrap.
        /// </summary>
        private static int StableHash(string text)
        {
            unchecked
            {
                int left = 5381, right = left;
                for (int index = 0; index < text.Length; index += 2)
                {
                    left = ((left << 5) + left) ^ text[index];
                    if (index == text.Length - 1)
                        break;
                    right = ((right << 5) + right) ^ text[index + 1];
                }
                return left + right * 1566083941;
            }
        }

        /// <summary>
        /// Only grows: the result is the largest of the requested size, the stored size and the
        /// inventory's current size. Example: requested 8x4, stored 8x6 and inventory 5x2 give 8x6,
        /// so the grid is tall enough for items saved in rows five and six.
        /// </summary>
        private static void Prepare(object container)
        {
            OriginalSize original;
            if (!TryOriginal(container, out original))
                return;
            var requested = Requested(original);
            var width = requested.Width;
            var height = requested.Height;
            var storedZdo = Zdo(container);
            if (storedZdo != null)
            {
                // The requested value is passed as the fallback argument, and Math.Max keeps the
                // larger value either way.
                width = Math.Max(width, (int)zdoGet.Invoke(storedZdo, new object[] { Key("prime.valheim.chestsizes.width"), width }));
                height = Math.Max(height, (int)zdoGet.Invoke(storedZdo, new object[] { Key("prime.valheim.chestsizes.height"), height }));
            }
            var inventory = containerInventory.GetValue(container);
            // Without an inventory, only the container fields are set.
            if (inventory != null)
            {
                width = Math.Max(width, (int)inventoryWidth.GetValue(inventory));
                height = Math.Max(height, (int)inventoryHeight.GetValue(inventory));
                inventoryWidth.SetValue(inventory, width);
                inventoryHeight.SetValue(inventory, height);
            }
            containerWidth.SetValue(container, width);
            containerHeight.SetValue(container, height);
        }

        /// <summary>
        /// Lazily yields each item's grid position, x as Width and y as Height, which Fit treats as
        /// zero-based indices.
        /// </summary>
        private static IEnumerable<GridSize> Positions(object inventory)
        {
            foreach (var item in (System.Collections.IEnumerable)getItems.Invoke(inventory, null))
            {
                var position = gridPosition.GetValue(item);
                yield return new GridSize((int)positionX.GetValue(position), (int)positionY.GetValue(position));
            }
        }

        /// <summary>
        /// Runs after the patched method, so it sees the loaded items. Unlike Prepare it may
        /// shrink, but only down to the requested size or the highest occupied slot plus one.
        /// Example: requested 8x4 with an item at y 5 keeps height 6.
        /// </summary>
        private static void Resize(object container)
        {
            OriginalSize original;
            if (!TryOriginal(container, out original))
                return;
            var inventory = containerInventory.GetValue(container);
            if (inventory == null)
                return;
            var requested = Requested(original);
            var fitted = SizePolicy.Fit(requested.Width, requested.Height, original.Width, original.Height, Positions(inventory));
            containerWidth.SetValue(container, fitted.Width);
            containerHeight.SetValue(container, fitted.Height);
            inventoryWidth.SetValue(inventory, fitted.Width);
            inventoryHeight.SetValue(inventory, fitted.Height);
        }

        /// <summary>
        /// Only the owner writes, and only when the inventory, view and network object all exist;
        /// the stored size is what Prepare reads on the next Awake or Load.
        /// </summary>
        private static void Remember(object container)
        {
            OriginalSize original;
            if (!TryOriginal(container, out original))
                return;
            var inventory = containerInventory.GetValue(container);
            var view = View(container);
            if (inventory == null || view == null || !(bool)isOwner.Invoke(view, null))
                return;
            var storedZdo = getZdo.Invoke(view, null);
            if (storedZdo == null)
                return;
            zdoSet.Invoke(storedZdo, new object[] { Key("prime.valheim.chestsizes.width"), inventoryWidth.GetValue(inventory) });
            zdoSet.Invoke(storedZdo, new object[] { Key("prime.valheim.chestsizes.height"), inventoryHeight.GetValue(inventory) });
        }

        /// <summary>
        /// Catches every exception so that none escapes into the patched method; only the first one
        /// is logged.
        /// </summary>
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                if (!instance.errorLogged)
                {
                    instance.errorLogged = true;
                    instance.Logger.LogError("Chest resize failed. Exit without further chest changes and check compatibility. " + exception);
                }
            }
        }

        /// <summary>
        /// Harmony injects the patched container as __instance; it is typed as object because
        /// Container is resolved at runtime.
        /// </summary>
        private static void BeforeAwake(object __instance) { Guard(() => Prepare(__instance)); }
        private static void BeforeLoad(object __instance) { Guard(() => Prepare(__instance)); }
        private static void AfterLoad(object __instance) { Guard(() => Resize(__instance)); }
        private static void BeforeSave(object __instance) { Guard(() => Remember(__instance)); }

        private void OnDestroy()
        {
            // Removes this plugin's patches when the plugin object is destroyed.
            harmony?.UnpatchSelf();
        }
    }
}
