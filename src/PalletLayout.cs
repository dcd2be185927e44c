/*
 * Works out how many units of a product fit on a pallet slot and where each unit sits. VariantOf
 * maps a display to its pallet preset and caches the answer by native pointer. GetGrid sizes a
 * columns × rows × layers grid from the preset's slot volume and the product's measured model,
 * caps it at the configured per-slot maximum, and caches it. Capacity and Position both read that
 * cached grid, so the count and the placement agree for a slot and product. PalletVariant holds
 * the presets and looks them up by id, SO, prefab path or display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PalletDisplay
{
    internal static class PalletLayout
    {
        /// <summary>
        /// Cell counts, the distance between unit centres, and the height of the bottom layer.
        /// </summary>
        private readonly struct Grid
        {
            public readonly int Columns;
            public readonly int Rows;
            public readonly int Layers;
            public readonly Vector3 Step;
            public readonly float BaseY;

            public int Capacity => Columns * Rows * Layers;

            public Grid(int columns, int rows, int layers, Vector3 step, float baseY)
            {
                Columns = columns;
                Rows = rows;
                Layers = layers;
                Step = step;
                BaseY = baseY;
            }
        }

        /// <summary>
        /// Keyed by preset key and product id, so each pair is measured once and every later call
        /// reuses the stored grid.
        /// </summary>
        private static readonly Dictionary<(string Variant, int Product), Grid> s_Grids = [];

        // Remember the resolved variant per display instance.
        private static readonly Dictionary<nint, PalletVariant> s_PalletDisplays = [];

        /// <summary>
        /// Before the presets are ready it returns null without caching, so a display asked about
        /// too early is checked again later. After that, each result is stored and reused, null
        /// included.
        /// </summary>
        public static PalletVariant VariantOf(Display display)
        {
            if (display == null || !PalletFactory.IsReady) return null;
            if (s_PalletDisplays.TryGetValue(display.Pointer, out var cached)) return cached;
            var variant = PalletVariant.ByDisplay(display);
            s_PalletDisplays[display.Pointer] = variant;
            return variant;
        }

        public static PalletVariant VariantOf(DisplaySlot slot)
            => slot == null ? null : VariantOf(slot.m_Display);

        public static bool IsPalletDisplay(Display display) => VariantOf(display) != null;
        public static bool IsPalletSlot(DisplaySlot slot) => VariantOf(slot) != null;

        public static int Capacity(DisplaySlot slot, ProductSO product)
        {
            var variant = VariantOf(slot);
            if (product == null || variant == null) return 0;
            return GetGrid(variant, product).Capacity;
        }

        public static int Capacity(PalletVariant variant, ProductSO product)
        {
            return variant != null && product != null ? GetGrid(variant, product).Capacity : 0;
        }

        /// <summary>
        /// Fills a layer row by row, then moves up one layer, with columns and rows centred on the
        /// slot origin. Example: 4 columns × 5 rows (20 per layer), index 27 gives layer 1, within
        /// 7, row 1, column 3, so x = +1.5 steps, y = base + 1 step, z = −1 step.
        /// </summary>
        public static Vector3 Position(DisplaySlot slot, ProductSO product, int index)
        {
            var grid = GetGrid(VariantOf(slot), product);
            var perLayer = grid.Columns * grid.Rows;
            var layer = index / perLayer;
            var within = index % perLayer;
            var row = within / grid.Columns;

            return new Vector3(
                (within % grid.Columns - (grid.Columns - 1) / 2f) * grid.Step.x,
                grid.BaseY + layer * grid.Step.y,
                (row - (grid.Rows - 1) / 2f) * grid.Step.z);
        }

        /// <summary>
        /// The step starts from the storage spacing. It is replaced by the model size plus 3% when
        /// all three sides measure over 0.01. Any side under 0.02 then becomes 0.1, so the
        /// divisions below stay finite.
        /// </summary>
        private static Grid GetGrid(PalletVariant variant, ProductSO product)
        {
            if (s_Grids.TryGetValue((variant.Key, product.ID), out var cached)) return cached;

            var cell = variant.SlotLocalSize;
            var layout = product.GridLayoutInStorage;
            var step = Vector3.zero;
            var baseY = 0f;
            if (layout != null)
            {
                // Start from the storage grid's spacing and base height.
                step = new Vector3(Mathf.Abs(layout.spacing.x), Mathf.Abs(layout.spacing.y), Mathf.Abs(layout.spacing.z));
                baseY = layout.firstObjectPosition.y;
            }

            // Prefer the measured model size plus a small gap over the storage spacing.
            var size = ProductSize(product);
            if (size.x > 0.01f && size.y > 0.01f && size.z > 0.01f) step = size * 1.03f;
            if (step.x < 0.02f) step.x = 0.1f;
            if (step.y < 0.02f) step.y = 0.1f;
            if (step.z < 0.02f) step.z = 0.1f;

            // The +0.001 stops a whole ratio computed as 3.9999 from dropping to 3, and each count
            // is at least 1. Example: cell (1.2, 1.5, 1.0), step (0.3, 0.25, 0.2), base 0.1 gives
            // 4 columns, 5 rows and floor(1.4 / 0.25) = 5 layers.
            var columns = Math.Max(1, Mathf.FloorToInt(cell.x / step.x + 0.001f));
            var rows = Math.Max(1, Mathf.FloorToInt(cell.z / step.z + 0.001f));
            var layers = Math.Max(1, Mathf.FloorToInt((cell.y - baseY) / step.y + 0.001f));

            // Trims layers first, then rows, then columns, never below 1. With a limit of 60,
            // 4×5×5 becomes 4×5×3.
            var max = Plugin.MaxProductsPerSlot.Value;
            while (columns * rows * layers > max && layers > 1) layers--;
            while (columns * rows * layers > max && rows > 1) rows--;
            while (columns * rows * layers > max && columns > 1) columns--;

            var grid = new Grid(columns, rows, layers, step, baseY);
            s_Grids[(variant.Key, product.ID)] = grid;
            Plugin.Debug($"Pallet layout ({variant.Key}) for '{product.name}' ({product.ID}): {columns}x{rows}x{layers} = {grid.Capacity}, step {step}, base {baseY}, storage placement {layout?.productPlacement} count {layout?.productCount}, mesh {size}.");
            return grid;
        }

        private static Vector3 ProductSize(ProductSO product)
        {
            var prefab = product.ProductPrefab;
            if (prefab == null) return Vector3.zero;

            // Measure the prefab's meshes in its root space, then apply the storage
            // rotation and scale.
            Bounds? bounds = null;
            var root = prefab.transform;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var local = filter.sharedMesh.bounds;
                // Each bit of i picks min or max on one axis, giving the eight corners of the mesh
                // box. Transforming the corners keeps child rotations and scales in the
                // measurement.
                for (var i = 0; i < 8; i++)
                {
                    var point = new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z);
                    var rootSpace = root.InverseTransformPoint(filter.transform.TransformPoint(point));
                    if (bounds == null) bounds = new Bounds(rootSpace, Vector3.zero);
                    else { var b = bounds.Value; b.Encapsulate(rootSpace); bounds = b; }
                }
            }
            if (bounds == null) return Vector3.zero;

            var result = bounds.Value.size;
            var layout = product.GridLayoutInStorage;
            // A storage yaw near 90 or 270 degrees (Repeat folds 270 to 90) turns the model a
            // quarter turn, so width and depth swap.
            if (layout != null && Mathf.Abs(Mathf.Repeat(layout.productAngles.y, 180f) - 90f) < 1f)
                result = new Vector3(result.z, result.y, result.x);
            if (layout != null && layout.scaleMultiplier > 0.01f) result *= layout.scaleMultiplier;
            return result;
        }
    }

    /// <summary>
    /// One buildable pallet display preset.
    /// </summary>
    internal sealed class PalletVariant
    {
        public static readonly List<PalletVariant> All = [];

        public PalletVariant(string key, int id, string name, float price, int columns, int rows)
        {
            Key = key;
            Id = id;
            Name = name;
            Price = price;
            Columns = columns;
            Rows = rows;
        }

        public string Key { get; }
        public int Id { get; }
        public string Name { get; }
        public float Price { get; }
        public int Columns { get; }
        public int Rows { get; }

        /// <summary>
        /// Set after construction; a preset counts as ready only once both SO and Template are set.
        /// </summary>
        public DisplaySO SO { get; set; }
        public GameObject Template { get; set; }
        public Vector3 SlotLocalSize { get; set; }

        public string PrefabName => Key + "_1default";
        public bool IsReady => SO != null && Template != null;

        public static IEnumerable<PalletVariant> Ready => All.Where(v => v.IsReady);

        public static PalletVariant ById(int id) => All.FirstOrDefault(v => v.IsReady && v.Id == id);

        /// <summary>
        /// Matches by native pointer and, unlike the other lookups, does not require the preset to
        /// be ready.
        /// </summary>
        public static PalletVariant BySO(FurnitureSO so) =>
            so == null ? null : All.FirstOrDefault(v => v.SO != null && v.SO.Pointer == so.Pointer);

        /// <summary>
        /// Longest key first. With keys Pallet and BigPallet, a path containing BigPallet_1default
        /// also contains Pallet_1default, and it still resolves to BigPallet.
        /// </summary>
        public static PalletVariant ByPrefabPath(string path) => All
            .Where(v => v.IsReady)
            .OrderByDescending(v => v.Key.Length)
            .FirstOrDefault(v => path.Contains(v.PrefabName));

        /// <summary>
        /// Which preset a display belongs to, by furniture id or prefab name.
        /// </summary>
        public static PalletVariant ByDisplay(Display display)
        {
            if (display == null) return null;
            var id = display.m_ID;
            var name = display.gameObject.name;
            // The first ready preset in list order whose id or prefab-name prefix matches wins.
            return All.Where(v => v.IsReady)
                .FirstOrDefault(v => v.Id == id || name.StartsWith(v.PrefabName));
        }
    }
}
