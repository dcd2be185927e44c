/*
 * Hooks the game's display slots, ID manager, network pool and shop UI so that pallet presets act
 * as furniture. For pallet slots, the capacity checks and unit placement answer from PalletLayout;
 * other slots fall through to the game. Placement needs the slot behind a transform calculator.
 * DisplaySlot_Context sets a per-thread current slot for the duration of the listed slot methods
 * and records each pallet slot's calculator, and SlotFor reads both. IDManager.Awake stores the
 * manager and sets up the presets, which the id, name and pool hooks then resolve. The UI hooks
 * rewrite label icons, shop entries and box images after the game's own setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PalletDisplay
{
    internal static class Patches
    {
        #region Grid capacity

        /// <summary>
        /// Maps a calculator pointer to its slot; only pallet slots are stored, by
        /// DisplaySlot_Context's postfix.
        /// </summary>
        private static readonly Dictionary<nint, DisplaySlot> s_CalculatorSlots = [];
        private static IDManager s_IDManager;
        /// <summary>
        /// Per thread, so one thread's running slot method never lends its slot to another thread's
        /// calculator.
        /// </summary>
        [ThreadStatic]
        private static DisplaySlot s_CurrentSlot;

        /// <summary>
        /// The current slot wins when it is a pallet. Otherwise the calculator's recorded slot is
        /// used, so placement asked for outside a listed slot method still resolves. Null leaves
        /// placement to the game.
        /// </summary>
        private static DisplaySlot SlotFor(DisplayProductTransformCalculator calc)
        {
            if (s_CurrentSlot != null && PalletLayout.IsPalletSlot(s_CurrentSlot)) return s_CurrentSlot;
            if (calc != null && s_CalculatorSlots.TryGetValue(calc.Pointer, out var slot) && slot != null) return slot;
            return null;
        }

        [HarmonyPatch(typeof(DisplaySlot), nameof(DisplaySlot.Full), MethodType.Getter)]
        private static class DisplaySlot_Full
        {
            /// <summary>
            /// An empty slot falls through to the game. Otherwise the slot is full at Capacity
            /// units or more, in place of the game's limit.
            /// </summary>
            private static bool Prefix(DisplaySlot __instance, ref bool __result)
            {
                if (!PalletLayout.IsPalletSlot(__instance)) return true;
                var product = __instance.PeekProductSO();
                if (product == null) return true;
                __result = __instance.ProductCount >= PalletLayout.Capacity(__instance, product);
                return false;
            }
        }

        [HarmonyPatch(typeof(DisplaySlot), nameof(DisplaySlot.CanRestockWith))]
        private static class DisplaySlot_CanRestockWith
        {
            /// <summary>
            /// Only widens the game's answer. False becomes true for a pallet slot already holding
            /// product __0 with room left; true is never changed.
            /// </summary>
            private static void Postfix(DisplaySlot __instance, int __0, ref bool __result)
            {
                if (__result || !PalletLayout.IsPalletSlot(__instance) || !__instance.HasProduct ||
                    __instance.ProductID != __0) return;
                var product = __instance.PeekProductSO();
                if (product != null && __instance.ProductCount < PalletLayout.Capacity(__instance, product))
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(DisplaySlot), nameof(DisplaySlot.IsSlotRequiredFill))]
        private static class DisplaySlot_IsSlotRequiredFill
        {
            /// <summary>
            /// The same widening as CanRestockWith, without the product check: a stocked pallet
            /// slot below Capacity counts as needing fill.
            /// </summary>
            private static void Postfix(DisplaySlot __instance, ref bool __result)
            {
                if (__result || !PalletLayout.IsPalletSlot(__instance) || !__instance.HasProduct) return;
                var product = __instance.PeekProductSO();
                if (product != null && __instance.ProductCount < PalletLayout.Capacity(__instance, product))
                    __result = true;
            }
        }

        [HarmonyPatch]
        private static class TransformCalculator_GetPosition
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(DefaultTransformCalculator), "GetPosition");
            }

            /// <summary>
            /// __0 is the unit index. The calculator's product is preferred over the slot's.
            /// Skipping the original swaps the game's placement for the pallet grid, and only index
            /// 0 is logged.
            /// </summary>
            private static bool Prefix(DisplayProductTransformCalculator __instance, int __0, ref Vector3 __result)
            {
                var slot = SlotFor(__instance);
                if (slot == null) return true;

                var product = __instance.ProductSo ?? slot.PeekProductSO();
                if (product == null) return true;
                __result = PalletLayout.Position(slot, product, __0);
                if (__0 == 0) Plugin.Debug($"Pallet slot '{slot.name}': product {product.ID} at {__result}");
                return false;
            }
        }

        [HarmonyPatch]
        private static class DisplaySlot_Context
        {
            private static readonly HashSet<string> Names =
            [
                nameof(DisplaySlot.Initialize), nameof(DisplaySlot.Start), nameof(DisplaySlot.SpawnProduct),
                nameof(DisplaySlot.ReOrderProduct), nameof(DisplaySlot.AddProduct), nameof(DisplaySlot.AddProductWithoutAnimate),
                nameof(DisplaySlot.RemoveProduct), nameof(DisplaySlot.TakeProductFromDisplay),
                nameof(DisplaySlot.TakeProductFromDisplayBatched),
                nameof(DisplaySlot.WholesaleOrderRemoveProductFromDisplaySlot),
                nameof(DisplaySlot.ToggleProductType), nameof(DisplaySlot.RegisterToInstancingBatch)
            ];

            /// <summary>
            /// Every non-generic overload with a listed name is patched; generic methods are left
            /// out because Harmony cannot patch open generics.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() =>
                AccessTools.GetDeclaredMethods(typeof(DisplaySlot)).Where(m => Names.Contains(m.Name) && !m.IsGenericMethod);

            /// <summary>
            /// The previous slot is kept in __state and restored in the postfix. When one slot's
            /// method runs inside another's, the outer slot becomes current again.
            /// </summary>
            private static void Prefix(DisplaySlot __instance, out DisplaySlot __state)
            {
                __state = s_CurrentSlot;
                s_CurrentSlot = __instance;
            }

            private static void Postfix(DisplaySlot __instance, DisplaySlot __state)
            {
                s_CurrentSlot = __state;
                // A failure while reading the calculator is swallowed so recording never breaks
                // the slot method.
                try
                {
                    var calc = __instance.m_TransformCalculator;
                    if (calc != null && PalletLayout.IsPalletSlot(__instance))
                        s_CalculatorSlots[calc.Pointer] = __instance;
                }
                catch { }
            }
        }

        #endregion

        #region Resource and prefab identity

        [HarmonyPatch(typeof(IDManager), nameof(IDManager.Awake))]
        private static class IDManager_Awake
        {
            private static void Postfix(IDManager __instance)
            {
                // Kept for RefreshIcon's label lookups; the restock patches and the preset setup
                // get the same manager.
                s_IDManager = __instance;
                RestockPatches.IDManager = __instance;
                PalletFactory.EnsureCreated(__instance);
                PalletFactory.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(IDManager), nameof(IDManager.FurnitureSO))]
        private static class IDManager_FurnitureSO
        {
            /// <summary>
            /// A ready pallet id answers with its preset's SO; any other id reaches the game's
            /// lookup.
            /// </summary>
            private static bool Prefix(int __0, ref FurnitureSO __result)
            {
                var variant = PalletVariant.ById(__0);
                if (variant == null) return true;
                __result = variant.SO;
                return false;
            }
        }

        [HarmonyPatch(typeof(FurnitureSO), nameof(FurnitureSO.FurnitureName), MethodType.Getter)]
        private static class FurnitureSO_FurnitureName
        {
            private static bool Prefix(FurnitureSO __instance, ref string __result)
            {
                var variant = PalletVariant.BySO(__instance);
                if (variant == null) return true;
                __result = variant.Name;
                return false;
            }
        }

        [HarmonyPatch(typeof(Photon.Pun.DefaultPool), nameof(Photon.Pun.DefaultPool.Instantiate))]
        private static class DefaultPool_Instantiate
        {
            /// <summary>
            /// __0 is the prefab path Photon asks for. A path naming a ready preset gets a clone of
            /// its template. The clone is named PrefabName so ByDisplay can match it by name later,
            /// and left inactive as DefaultPool's own results are.
            /// </summary>
            private static bool Prefix(string __0, Vector3 __1, Quaternion __2, ref GameObject __result)
            {
                if (__0 == null) return true;
                if (__0.Contains("Furniture")) Plugin.Debug($"DefaultPool.Instantiate('{__0}')");
                var variant = PalletVariant.ByPrefabPath(__0);
                if (variant == null) return true;
                var go = UnityEngine.Object.Instantiate(variant.Template, __1, __2);
                go.name = variant.PrefabName;
                go.SetActive(false);
                __result = go;
                return false;
            }
        }

        #endregion

        #region Labels and shelf/box UI

        private static Material s_BoxIconMaterial;
        private static readonly Dictionary<nint, Material> s_BoxOriginalMaterials = [];

        /// <summary>
        /// Shows the stocked product's icon on the PalletLabelIcon child, or the labelled product's
        /// icon when the slot is empty, and hides the icon when there is neither. Errors are logged
        /// rather than thrown, so the hooked game method still completes.
        /// </summary>
        private static void RefreshIcon(DisplaySlot slot)
        {
            try
            {
                if (!PalletLayout.IsPalletSlot(slot)) return;
                var icon = slot.transform.Find(PalletFactory.IconObjectName);
                if (icon == null) return;
                var renderer = icon.GetComponent<Renderer>();
                ProductSO product = null;
                if (slot.HasProduct) product = slot.PeekProductSO();
                else if (slot.Data != null && slot.Data.HasLabel && s_IDManager != null)
                    product = s_IDManager.ProductSO(slot.Data.FirstItemID);
                if (product == null) renderer.enabled = false;
                else PalletFactory.ShowSprite(renderer, product.ProductIcon);
            }
            catch (Exception ex) { Plugin.Debug($"Pallet icon: {ex.Message}"); }
        }

        [HarmonyPatch]
        private static class DisplaySlot_RefreshIcon
        {
            /// <summary>
            /// Slot methods after which the stock or the label can have changed.
            /// </summary>
            private static readonly HashSet<string> Names =
            [
                nameof(DisplaySlot.Start), nameof(DisplaySlot.SetLabel), nameof(DisplaySlot.SpawnProduct),
                nameof(DisplaySlot.AddProduct), nameof(DisplaySlot.AddProductWithoutAnimate), nameof(DisplaySlot.Clear),
                nameof(DisplaySlot.ClearProductData), nameof(DisplaySlot.ResetSlot), nameof(DisplaySlot.ToggleProductType)
            ];

            private static IEnumerable<MethodBase> TargetMethods() =>
                AccessTools.GetDeclaredMethods(typeof(DisplaySlot)).Where(m => Names.Contains(m.Name) && !m.IsGenericMethod);

            private static void Postfix(DisplaySlot __instance) => RefreshIcon(__instance);
        }

        [HarmonyPatch]
        private static class Label_RefreshIcon
        {
            private static IEnumerable<MethodBase> TargetMethods() =>
                AccessTools.GetDeclaredMethods(typeof(Label)).Where(m =>
                    m.Name is nameof(Label.SetProductIcon) or nameof(Label.ClearLabel) or nameof(Label.DisableTag) or nameof(Label.DisplaySetup));

            /// <summary>
            /// A label change is passed to its slot so the pallet icon follows the label.
            /// </summary>
            private static void Postfix(Label __instance)
            {
                var slot = __instance.m_DisplaySlot;
                if (slot != null) RefreshIcon(slot);
            }
        }

        [HarmonyPatch]
        private static class FurnitureSalesItem_Name
        {
            /// <summary>
            /// Matched by name and includes the localisation refresh, so a language change
            /// reapplies the preset name over the game's.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() =>
                AccessTools.GetDeclaredMethods(typeof(FurnitureSalesItem)).Where(m =>
                    m.Name is "Setup" or "ReSetup" or "UpdateLocalizeText" or "Start");

            private static void Postfix(FurnitureSalesItem __instance)
            {
                try
                {
                    var variant = PalletVariant.ById(__instance.m_ProductId);
                    if (variant == null) return;
                    if (__instance.m_ProductNameText != null) __instance.m_ProductNameText.text = variant.Name;
                    if (__instance.m_ProductIcon != null) __instance.m_ProductIcon.sprite = PalletFactory.Icon;
                }
                catch (Exception ex) { Plugin.Debug($"Sales item name: {ex.Message}"); }
            }
        }

        [HarmonyPatch]
        private static class FurnitureBox_Icon
        {
            private static IEnumerable<MethodBase> TargetMethods() =>
                AccessTools.GetDeclaredMethods(typeof(FurnitureBox)).Where(m =>
                    m.Name is nameof(FurnitureBox.Setup) or nameof(FurnitureBox.SetupDisplay) or nameof(FurnitureBox.Start) or nameof(FurnitureBox.OnEnable));

            private static void Postfix(FurnitureBox __instance)
            {
                try
                {
                    if (!PalletFactory.IsReady) return;
                    var image = __instance.m_ProductIconImage;
                    // A box not holding a pallet gets back the material saved while it showed one,
                    // so its image loses the pallet icon.
                    if (__instance.m_Data == null || PalletVariant.ById(__instance.m_Data.FurnitureID) == null)
                    {
                        if (image != null && s_BoxOriginalMaterials.TryGetValue(image.Pointer, out var original))
                        {
                            image.sharedMaterial = original;
                            s_BoxOriginalMaterials.Remove(image.Pointer);
                        }
                        return;
                    }

                    if (__instance.m_ShelfIconImage != null) __instance.m_ShelfIconImage.sprite = PalletFactory.Icon;
                    if (image == null || PalletFactory.IconMaterial == null) return;

                    // Saved only the first time, so later calls cannot store the shared pallet
                    // material as the original.
                    if (!s_BoxOriginalMaterials.ContainsKey(image.Pointer))
                        s_BoxOriginalMaterials[image.Pointer] = image.sharedMaterial;
                    // One material shared by all boxes, created on first need and kept across
                    // scene loads. Scale (1, −1) with offset (0, 1) flips the texture vertically.
                    if (s_BoxIconMaterial == null)
                    {
                        s_BoxIconMaterial = new Material(PalletFactory.IconMaterial) { name = "PalletBoxIcon" };
                        PalletFactory.SetTexture(s_BoxIconMaterial, PalletFactory.Icon.texture, new Vector2(1f, -1f), new Vector2(0f, 1f));
                        UnityEngine.Object.DontDestroyOnLoad(s_BoxIconMaterial);
                    }
                    // Clear any per-renderer property overrides.
                    image.SetPropertyBlock(new MaterialPropertyBlock());
                    image.sharedMaterial = s_BoxIconMaterial;
                }
                catch (Exception ex) { Plugin.Debug($"Box icon: {ex.Message}"); }
            }
        }

        #endregion

    }
}
