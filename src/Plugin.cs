/*
 * Registers the pallet settings and variants at load, then patches the game's restocking checks so
 * the staff treat a pallet slot as holding up to the pallet's capacity. Around each patched
 * decision, a prefix calls Begin to raise the product's storage layout count and a postfix calls
 * End to put it back, with the Swap carrying the old value between them. The layout belongs to the
 * product, not the slot, so the raised count is seen by every reader of that product until End
 * runs. Search handler postfixes add pallet slots with room to the clerks' result lists. Tracing
 * logs a decision only when its outcome changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace PalletDisplay
{
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID when patching.
        /// </summary>
        public const string PLUGIN_GUID = "de.alletia.PalletDisplay";
        public const string PLUGIN_NAME = "Pallet Display";
        public const string PLUGIN_VERSION = "1.0.0"; 

        /// <summary>
        /// Hides the base Log so that static helpers and patch classes can log. It is set first in
        /// Load, before anything can use it.
        /// </summary>
        internal static new ManualLogSource Log;

        public static ConfigEntry<int> FurnitureId;
        public static ConfigEntry<string> DisplayName;
        public static ConfigEntry<float> Price;
        public static ConfigEntry<int> SlotColumns;
        public static ConfigEntry<int> SlotRows;
        public static ConfigEntry<float> MaxStackHeight;
        public static ConfigEntry<int> MaxProductsPerSlot;
        public static ConfigEntry<bool> LargeEnabled;
        public static ConfigEntry<int> LargeFurnitureId;
        public static ConfigEntry<string> LargeDisplayName;
        public static ConfigEntry<float> LargePrice;
        public static ConfigEntry<bool> DebugLogging;

        public override void Load()
        {
            Log = base.Log;

            FurnitureId = Config.Bind(
                "General", "FurnitureId", 2090,
                "Furniture ID of the pallet. It is stored in your save, so do not change it once you placed pallets. " +
                "Must be below 32768 and not used by the game.");
            DisplayName = Config.Bind("General", "DisplayName", PLUGIN_NAME,
                "Name of the pallet in the furniture shop.");
            Price = Config.Bind("General", "Price", 120f, "Purchase price of one pallet.");

            // The layout is part of the save: a pallet placed with other values would break. Change it before
            // placing pallets.
            SlotColumns = Config.Bind(
                "Layout", "SlotColumns", 2,
                new ConfigDescription(
                    "Number of product slots across the long side of the pallet. Changing it breaks pallets that are already placed.",
                    new AcceptableValueRange<int>(1, 4)));
            SlotRows = Config.Bind(
                "Layout", "SlotRows", 1,
                new ConfigDescription(
                    "Number of product slots across the short side of the pallet. Changing it breaks pallets that are already placed.",
                    new AcceptableValueRange<int>(1, 3)));
            MaxStackHeight = Config.Bind(
                "Layout", "MaxStackHeight", 1.0f,
                new ConfigDescription(
                    "How high products are stacked on the pallet, in meters.",
                    new AcceptableValueRange<float>(0.1f, 2.5f)));

            LargeEnabled = Config.Bind("Large Slot Pallet", "Enabled", true,
                "Adds a second pallet with one large product slot over the whole pallet.");
            LargeFurnitureId = Config.Bind(
                "Large Slot Pallet", "FurnitureId", 2091,
                "Furniture ID of the large slot pallet. It is stored in your save, so do not change it once you " +
                "placed pallets. Must be below 32768 and not used by the game.");
            LargeDisplayName = Config.Bind("Large Slot Pallet", "DisplayName", PLUGIN_NAME + " (Large Slot)",
                "Name of the large slot pallet in the furniture shop.");
            LargePrice = Config.Bind("Large Slot Pallet", "Price", 120f, "Purchase price of one large slot pallet.");
            MaxProductsPerSlot = Config.Bind(
                "Layout", "MaxProductsPerSlot", 500,
                new ConfigDescription("Upper limit of products in one slot.", new AcceptableValueRange<int>(1, 2000)));
            DebugLogging = Config.Bind(
                "Debug", "DebugLogging", false,
                "Write detailed information about the game's furniture and every pallet decision to the log. " +
                "Only for finding bugs, it writes a lot.");

            // Variants are fixed before anything of the game is read.
            PalletVariant.All.Add(new PalletVariant(
                "PalletDisplay", FurnitureId.Value, DisplayName.Value, Price.Value,
                SlotColumns.Value, SlotRows.Value));
            if (LargeEnabled.Value)
                PalletVariant.All.Add(new PalletVariant(
                    "PalletDisplayLargeSlot", LargeFurnitureId.Value, LargeDisplayName.Value, LargePrice.Value, 1, 1));

            // PatchAll applies every [HarmonyPatch] class in the assembly, including the nested
            // ones below. Their TargetMethods run here, which is when the coroutine slot getters
            // get registered.
            new Harmony(PLUGIN_GUID).PatchAll();

            Log.LogInfo($"Plugin {PLUGIN_GUID} is loaded!");
        }

        /// <summary>
        /// Reads the setting on every call, so a change to DebugLogging applies without a restart.
        /// </summary>
        internal static void Debug(string message)
        {
            if (DebugLogging.Value)
                Log.LogInfo(message);
        }
    }

    /// <summary>
    /// A pallet slot holds more products than the game's storage layout of a product allows. While the clerks
    /// decide about restocking a pallet slot, the product's layout count is raised to the pallet's capacity and
    /// restored right afterwards. The clerks' search results get the pallet slots that still have room.
    /// </summary>
    internal static class RestockPatches
    {
        /// <summary>
        /// Harmony passes the first argument as __0, so only methods whose single parameter is a
        /// DisplaySlot are taken.
        /// </summary>
        [HarmonyPatch]
        private static class SlotArgument
        {
            /// <summary>
            /// The name and signature checks together skip overloads of these names that take other
            /// parameters.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var type in new[] { typeof(Restocker), typeof(RestockAllDisplays) })
                    foreach (var method in AccessTools.GetDeclaredMethods(type))
                        if ((method.Name == "IsDisplaySlotAvailableToRestock" || method.Name == "IsDisplaySlotValid") &&
                            method.GetParameters().Length == 1 &&
                            method.GetParameters()[0].ParameterType == typeof(DisplaySlot))
                            yield return method;
            }

            private static void Prefix(DisplaySlot __0, out Swap __state) => __state = Begin(__0);

            /// <summary>
            /// Restores the layout count before tracing, so the raised count lasts no longer than
            /// the original call.
            /// </summary>
            private static void Postfix(MethodBase __originalMethod, DisplaySlot __0, bool __result, Swap __state)
            {
                End(__state);
                Trace(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name, __0, __result.ToString());
            }
        }

        /// <summary>The checks of the RestockDisplay task, for its target slot.</summary>
        [HarmonyPatch]
        private static class RestockDisplayTask
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(RestockDisplay)).Where(m =>
                    m.Name == "IsDisplaySlotValid" || m.Name == "IsDisplaySlotAvailableToRestock" || m.Name == "PerformRestock");
            }

            /// <summary>
            /// These methods take their slot from the task's TargetDisplaySlot instead of an
            /// argument.
            /// </summary>
            private static void Prefix(RestockDisplay __instance, out Swap __state)
            {
                __state = Begin(__instance.TargetDisplaySlot);
            }

            private static void Postfix(MethodBase __originalMethod, RestockDisplay __instance, bool __result, Swap __state)
            {
                End(__state);
                Trace("RestockDisplay." + __originalMethod.Name, __instance.TargetDisplaySlot, __result.ToString());
            }
        }

        /// <summary>
        /// Restocking also runs in coroutines (the IEnumerator state machines). Their MoveNext is patched and
        /// the target slot is read from the state machine's owner.
        /// </summary>
        [HarmonyPatch]
        private static class Coroutines
        {
            /// <summary>
            /// Each owner's nested types whose names start with the given prefix are the coroutine
            /// state machines. Each type's getter is stored in s_SlotGetters, keyed by that exact
            /// type, so the prefix and postfix can find it from the running instance.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var (owner, prefix, getter) in Targets())
                    foreach (var type in owner.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                                              .Where(n => n.Name.StartsWith(prefix)))
                    {
                        var method = AccessTools.Method(type, "MoveNext");
                        if (method == null) continue;
                        s_SlotGetters[type] = getter;
                        Plugin.Debug($"Patching restock coroutine {owner.Name}.{type.Name}");
                        yield return method;
                    }
            }

            /// <summary>
            /// The display slot is reachable through the owner stored on the compiler generated state machine.
            /// </summary>
            private static IEnumerable<(Type owner, string prefix, Func<object, DisplaySlot> getter)> Targets()
            {
                // The getters read the owning object through the state machine's "__4__this"
                // property and then take its target slot. A null anywhere yields a null slot, and
                // Begin then changes nothing.
                yield return (typeof(Restocker), "_PlaceProducts_d__",
                    it => Get<Restocker>(it, "__4__this")?.m_TargetDisplaySlot);
                yield return (typeof(Restocker), "_PerformRestocking_d__",
                    it => Get<Restocker>(it, "__4__this")?.m_TargetDisplaySlot);
                yield return (typeof(RestockDisplay), "_Run_d__",
                    it => Get<RestockDisplay>(it, "__4__this")?.TargetDisplaySlot);
            }

            /// <summary>
            /// Returns null when the property does not exist or its value is not a T.
            /// </summary>
            private static T Get<T>(object instance, string property) where T : class =>
                AccessTools.Property(instance.GetType(), property)?.GetValue(instance) as T;

            /// <summary>
            /// The default Swap has a null Product, so End does nothing with it. Exceptions are
            /// caught so that a failing getter cannot break the coroutine.
            /// </summary>
            private static void Prefix(object __instance, out Swap __state)
            {
                __state = default;
                if (!PalletFactory.IsReady) return;
                try
                {
                    if (s_SlotGetters.TryGetValue(__instance.GetType(), out var getter))
                        __state = Begin(getter(__instance));
                }
                catch (Exception e) { Plugin.Debug("Restock coroutine: " + e.Message); }
            }

            /// <summary>
            /// __result is the MoveNext return value, true while the coroutine has more steps. The
            /// state is logged as -99 when "__1__state" cannot be read.
            /// </summary>
            private static void Postfix(object __instance, bool __result, Swap __state)
            {
                End(__state);
                if (s_SlotGetters.TryGetValue(__instance.GetType(), out var getter))
                {
                    var state = -99;
                    try { state = (int)AccessTools.Property(__instance.GetType(), "__1__state").GetValue(__instance); }
                    catch { }
                    Trace(__instance.GetType().Name, getter(__instance), $"running={__result} state={state}");
                }
            }
        }

        /// <summary>Traces the slot's own checks for being full and for restocking.</summary>
        [HarmonyPatch]
        private static class TraceSlot
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.PropertyGetter(typeof(DisplaySlot), "Full");
                yield return AccessTools.Method(typeof(DisplaySlot), "IsSlotRequiredFill");
                yield return AccessTools.Method(typeof(DisplaySlot), "CanRestockWith");
            }

            /// <summary>
            /// Priority.Last runs this postfix after other postfixes, so the logged result is the
            /// final one the caller gets.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(MethodBase __originalMethod, DisplaySlot __instance, bool __result)
            {
                Trace($"DisplaySlot.{__originalMethod.Name}", __instance, __result.ToString());
            }
        }

        /// <summary>
        /// The clerks search for slots to refill with the game's own search handlers. Pallet slots with room
        /// are added to the search result.
        /// </summary>
        [HarmonyPatch]
        private static class SearchHandler_Refill
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(SupermarketSimulator.Clerk.SearchHandler)).Where(m =>
                    m.Name == "GetDisplaySlotsRequiredRefill" || m.Name == "SearchDisplays" ||
                    m.Name == "GetDisplaySlotsRequiredRefillWithoutCondition");
            }

            /// <summary>
            /// __args holds all arguments of whichever method was hit. A first argument that is not
            /// an int gives 0, which AddMissing treats as any product. Example:
            /// GetDisplaySlotsRequiredRefill(42) gets every pallet slot in the scene that has room
            /// and holds or is labeled with product 42.
            /// </summary>
            private static void Postfix(MethodBase __originalMethod, object[] __args,
                                        ref Il2CppSystem.Collections.Generic.List<DisplaySlot> __result)
            {
                if (!PalletFactory.IsReady) return;
                try
                {
                    int productId = __args.Length > 0 && __args[0] is int p ? p : 0;
                    // A null result is replaced by an empty list, so pallet slots can still be
                    // returned.
                    __result ??= new Il2CppSystem.Collections.Generic.List<DisplaySlot>();
                    int added = AddMissing(__result, AllPalletSlots(), productId);
                    if (added > 0)
                        Plugin.Debug($"[trace] {__originalMethod.Name}({productId}): added {added} pallet slot(s)");
                }
                catch (Exception e) { Plugin.Debug("Search refill: " + e.Message); }
            }
        }

        /// <summary>
        /// The best fit search for a box or rack slot gets those of the passed slots that are pallet slots
        /// with room for the same product.
        /// </summary>
        [HarmonyPatch]
        private static class SearchHandler_BestFit
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(SupermarketSimulator.Clerk.SearchHandler)).Where(m =>
                    m.Name == "SearchBestFitDisplaySlotsForRestock");
            }

            /// <summary>
            /// __0 is the source of the products and __1 the candidate slots. Unlike the refill
            /// search, only pallet slots from __1 can be added, never other pallet slots in the
            /// scene.
            /// </summary>
            private static void Postfix(object __0, Il2CppSystem.Collections.Generic.List<DisplaySlot> __1,
                                        ref Il2CppSystem.Collections.Generic.List<DisplaySlot> __result)
            {
                if (!PalletFactory.IsReady || __1 == null) return;
                try
                {
                    // __0 is the source of the products: a box or a rack slot
                    int productId = __0 is Box box ? box.Data?.ProductID ?? 0
                                  : __0 is RackSlot rack ? rack.Data?.ProductID ?? 0
                                  : 0;
                    // Without a known product the result is left as the game built it.
                    if (productId == 0) return;
                    var free = new System.Collections.Generic.List<DisplaySlot>();
                    // Copies into a managed list and drops nulls, because HasRoom and Contains
                    // would reject or dereference them.
                    foreach (var slot in __1)
                        if (slot != null) free.Add(slot);
                    __result ??= new Il2CppSystem.Collections.Generic.List<DisplaySlot>();
                    int added = AddMissing(__result, free, productId);
                    if (added > 0)
                        Plugin.Debug($"[trace] SearchBestFitDisplaySlotsForRestock({productId}): added {added} pallet slot(s)");
                }
                catch (Exception e) { Plugin.Debug("Search best fit: " + e.Message); }
            }
        }

        /// <summary>
        /// Spawning products on a pallet slot uses the pallet's capacity for the spawned product.
        /// </summary>
        [HarmonyPatch(typeof(DisplaySlot), "SpawnProduct")]
        private static class DisplaySlot_SpawnProduct
        {
            /// <summary>
            /// __0 is the product ID and __1 the count being spawned. The swap goes by ID because
            /// the slot may not hold the product yet.
            /// </summary>
            private static void Prefix(DisplaySlot __instance, int __0, int __1, out Swap __state)
            {
                __state = Begin(__instance, __0);
                if (__state.Product != null)
                    Plugin.Debug($"[trace] SpawnProduct {__instance.name}: product {__0}, count {__1}");
            }

            /// <summary>
            /// Returning early also skips the trace when no swap happened, which covers every slot
            /// that is not a pallet slot.
            /// </summary>
            private static void Postfix(DisplaySlot __instance, Swap __state)
            {
                if (__state.Product == null) return;
                End(__state);
                Plugin.Debug($"[trace] SpawnProduct {__instance.name}: now {__instance.ProductCount}");
            }
        }
        /// <summary>
        /// Carries the state from Begin to End. A null Product means nothing was changed and
        /// nothing needs restoring.
        /// </summary>
        internal readonly struct Swap
        {
            public readonly ProductSO Product;
            public readonly int OldCount;
            public Swap(ProductSO product, int oldCount) { Product = product; OldCount = oldCount; }
        }

        /// <summary>
        /// While this is null, label-only slots find no product and the ID-based Begin returns
        /// default, so those decisions run with the game's own counts.
        /// </summary>
        internal static IDManager IDManager;

        /// <summary>
        /// Only log what changes, otherwise a clerk standing there would fill pages per second.
        /// </summary>
        internal static void Trace(string what, DisplaySlot slot, string result)
        {
            if (!Plugin.DebugLogging.Value || slot == null || !PalletLayout.IsPalletSlot(slot))
                return;
            string key = what + "|" + slot.Pointer;
            string text = $"{result} (count {slot.ProductCount}, data {slot.Data?.FirstItemCount}, product {slot.ProductID}, label {slot.Data?.HasLabel}/{slot.Data?.FirstItemID})";
            if (s_LastTrace.TryGetValue(key, out var last) && last == text)
                return;
            s_LastTrace[key] = text;
            Plugin.Log.LogInfo($"[trace] {what} {slot.name}: {text}");
        }

        /// <summary>Raises the product's layout count to the pallet capacity; End restores it.</summary>
        internal static Swap Begin(DisplaySlot slot)
        {
            try
            {
                if (slot == null || !PalletLayout.IsPalletSlot(slot)) return default;
                ProductSO product = slot.HasProduct ? slot.PeekProductSO() : null;
                if (product == null && slot.Data != null && slot.Data.HasLabel && IDManager != null)
                    product = IDManager.ProductSO(slot.Data.FirstItemID);
                GridLayout3D.GridLayout layout = product?.GridLayoutInStorage;
                if (layout == null) return default;
                int oldCount = layout.productCount;
                layout.productCount = Math.Max(oldCount, PalletLayout.Capacity(slot, product));
                return new Swap(product, oldCount);
            }
            catch (Exception e) { Plugin.Debug("Restock swap: " + e.Message); return default; }
        }

        /// <summary>Same for decisions which only know the product ID instead of a product.</summary>
        internal static Swap Begin(DisplaySlot slot, int productId)
        {
            try
            {
                if (slot == null || IDManager == null || !PalletLayout.IsPalletSlot(slot)) return default;
                ProductSO product = IDManager.ProductSO(productId);
                GridLayout3D.GridLayout layout = product?.GridLayoutInStorage;
                if (layout == null) return default;
                int oldCount = layout.productCount;
                layout.productCount = Math.Max(oldCount, PalletLayout.Capacity(slot, product));
                return new Swap(product, oldCount);
            }
            catch (Exception e) { Plugin.Debug("Spawn swap: " + e.Message); return default; }
        }

        /// <summary>
        /// Nested swaps of the same product must end in reverse order: an inner Begin records the
        /// already raised count, so the inner End restores the raised value and only the outer End
        /// brings back the original.
        /// </summary>
        internal static void End(Swap swap)
        {
            if (swap.Product == null) return;
            try { swap.Product.GridLayoutInStorage.productCount = swap.OldCount; }
            catch (Exception e) { Plugin.Debug("Restock restore: " + e.Message); }
        }

        /// <summary>
        /// Resolves the product the same way as Begin. Example: a count of 120 against a capacity
        /// of 300 has room. An empty slot with no label has no product, so it never counts as
        /// having room.
        /// </summary>
        private static bool HasRoom(DisplaySlot slot)
        {
            if (slot == null || !PalletLayout.IsPalletSlot(slot)) return false;
            ProductSO product = null;
            if (slot.HasProduct) product = slot.PeekProductSO();
            if (product == null && slot.Data != null && slot.Data.HasLabel && IDManager != null)
                product = IDManager.ProductSO(slot.Data.FirstItemID);
            return product != null && slot.ProductCount < PalletLayout.Capacity(slot, product);
        }

        /// <summary>The product of a slot, also while it is only labeled and holds no product yet.</summary>
        private static int SlotProduct(DisplaySlot slot)
        {
            if (slot.HasProduct) return slot.ProductID;
            return slot.Data != null && slot.Data.HasLabel ? slot.Data.FirstItemID : 0;
        }

        /// <summary>
        /// Compares native pointers, so two wrapper objects for the same game slot count as one
        /// entry.
        /// </summary>
        private static bool Contains(Il2CppSystem.Collections.Generic.List<DisplaySlot> list, DisplaySlot slot)
        {
            foreach (var s in list)
                if (s != null && s.Pointer == slot.Pointer) return true;
            return false;
        }
        /// <summary>
        /// Returns how many slots were appended. A productId of 0 or less applies no product
        /// filter. Slots already in the result are skipped, so repeated calls add nothing twice.
        /// </summary>
        private static int AddMissing(Il2CppSystem.Collections.Generic.List<DisplaySlot> result,
                                      IEnumerable<DisplaySlot> candidates, int productId)
        {
            int added = 0;
            foreach (var slot in candidates)
                if (HasRoom(slot) && (productId <= 0 || SlotProduct(slot) == productId) && !Contains(result, slot))
                {
                    result.Add(slot);
                    added++;
                }
            return added;
        }

        /// <summary>
        /// Lazily walks every Display in the scene on each call and yields all DisplaySlot children
        /// of the pallet displays. Filtering for room and product is left to AddMissing.
        /// </summary>
        private static IEnumerable<DisplaySlot> AllPalletSlots()
        {
            foreach (var display in UnityEngine.Object.FindObjectsOfType<Display>())
                if (PalletLayout.IsPalletDisplay(display))
                    foreach (var slot in display.GetComponentsInChildren<DisplaySlot>())
                        yield return slot;
        }
        /// <summary>
        /// Last logged text per decision-and-slot key, used by Trace to drop repeats.
        /// </summary>
        private static readonly Dictionary<string, string> s_LastTrace = new();
        /// <summary>
        /// Filled while the coroutine targets are listed in TargetMethods and read in the coroutine
        /// prefix and postfix. Its key is the state machine type.
        /// </summary>
        private static readonly Dictionary<Type, Func<object, DisplaySlot>> s_SlotGetters = new();
    }
}
