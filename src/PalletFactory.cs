/*
 * Builds the pallet furniture at runtime by cloning the game's single shelf prefab and reshaping
 * it into a wooden pallet with a grid of product slots. EnsureCreated runs once: it picks the
 * shelf template and draws the icon, then, for each variant, builds an inactive template object
 * with BuildTemplate and wraps it in a DisplaySO with CreateSO. Register is called afterwards and
 * adds each ready variant's DisplaySO to the IDManager lists without adding duplicates.
 * BuildTemplate hides the shelf's own meshes, reuses or clones its slots, and moves labels, tags,
 * sale signs, colliders, the placing preview, NavMesh obstacles and snap points to the pallet's
 * footprint. The template container, icon, icon material and backing material are static, created
 * on first need and kept across scene loads.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace PalletDisplay;

/// <summary>
/// Builds the pallet <see cref="DisplaySO"/> assets at runtime from the game's own display shelf.
///
/// The pallet is the shelf's Display code path (collider extension, highlighting, tag masking, NavMesh
/// obstacle) with a grid of independent slots placed on a 1.2 x 0.8 m pallet.
/// Slots beyond the shelf's own slots are spawned clones of its first slot.
/// </summary>
internal static class PalletFactory
{
    /// <summary>
    /// The pallet footprint in metres, with width along x and depth along z; slots sit PalletHeight
    /// above the lowest point of the shelf meshes, which matches the deck top of the wooden model
    /// (0.133 + 0.022 / 2 = 0.144).
    /// </summary>
    public const float PalletWidth = 1.2f;
    public const float PalletDepth = 0.8f;
    public const float PalletHeight = 0.144f;

    /// <summary>A standalone furniture, not a shelf attachment like counters or hangers.</summary>
    public const DisplaySubType PalletSubType = DisplaySubType.Standalone;

    public const string IconObjectName = "PalletLabelIcon";

    /// <summary>
    /// Inactive parent of every built template, so the templates stay inactive and survive scene
    /// loads.
    /// </summary>
    private static GameObject s_Container;
    /// <summary>
    /// Makes EnsureCreated one-shot, including after a failed attempt.
    /// </summary>
    private static bool s_Tried;
    /// <summary>
    /// The backing material is shared by every slot of every variant and is created the first time
    /// BuildTagGraphics has an icon material to copy.
    /// </summary>
    private static Material s_BackingMaterial;

    /// <summary>
    /// Set in EnsureCreated. IconMaterial is copied from the shelf's "WeightIcon" renderer on the
    /// first BuildTemplate call and stays null when no such renderer exists.
    /// </summary>
    public static Sprite Icon { get; private set; }
    public static Material IconMaterial { get; private set; }

    /// <summary>
    /// True once at least one variant reports itself ready.
    /// </summary>
    public static bool IsReady => PalletVariant.All.Any(v => v.IsReady);

    public static void EnsureCreated(IDManager idManager)
    {
        if (s_Tried)
        {
            return;
        }
        // The flag is set before any work is done, so a run that throws is not retried.
        s_Tried = true;

        try
        {
            if (Plugin.DebugLogging.Value)
            {
                DumpFurnitures(idManager);
            }

            var template = FindTemplateSO(idManager);
            if (template == null)
            {
                Plugin.Log.LogError("No single shelf found to build the pallet from. The pallet is not available.");
                return;
            }
            Plugin.Log.LogInfo($"Building pallet from '{template.name}' (ID {template.ID}, " +
                $"prefab '{template.FurniturePrefab?.name}').");

            // One icon sprite is shared by the DisplaySO of every variant.
            Icon = CreateIcon();

            foreach (var variant in PalletVariant.All)
            {
                // Each variant has its own try, so one failed variant does not stop the others; a
                // variant whose BuildTemplate throws gets no Template and no SO.
                try
                {
                    foreach (var existing in idManager.m_Furnitures)
                    {
                        // An ID clash is only logged, and the variant is still built with that ID.
                        if (existing != null && existing.ID == variant.Id)
                        {
                            Plugin.Log.LogError($"Furniture ID {variant.Id} of '{variant.Name}' is already used " +
                                $"by '{existing.name}'. Change it in the config.");
                        }
                    }

                    // The template must exist before CreateSO, because the SO's FurniturePrefab is
                    // variant.Template.
                    variant.Template = BuildTemplate(variant, template);
                    variant.SO = CreateSO(variant, template);
                    Plugin.Log.LogInfo($"Pallet '{variant.Name}' created with furniture ID {variant.Id}, " +
                        $"{variant.Columns}x{variant.Rows} slots.");
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError($"Creating the pallet '{variant.Name}' failed: {e}");
                }
            }
        }
        catch (System.Exception e)
        {
            // Catches failures outside a single variant, such as the debug dump, the template
            // search or icon creation.
            Plugin.Log.LogError($"Creating the pallets failed: {e}");
        }
    }

    /// <summary>
    /// Adds each ready variant's SO to m_Furnitures and, when that list exists, to m_Displays.
    /// Native pointers are compared, so calling this again adds nothing twice.
    /// </summary>
    public static void Register(IDManager idManager)
    {
        foreach (var variant in PalletVariant.Ready)
        {
            var so = variant.SO;

            var inFurnitures = false;
            foreach (var f in idManager.m_Furnitures)
            {
                // Comparing Pointer identifies the same native object even when it is held by a
                // different managed wrapper.
                if (f != null && f.Pointer == so.Pointer)
                {
                    inFurnitures = true;
                    break;
                }
            }
            if (!inFurnitures)
            {
                idManager.m_Furnitures.Add(so);
            }

            if (idManager.m_Displays != null)
            {
                var inDisplays = false;
                foreach (var d in idManager.m_Displays)
                {
                    if (d != null && d.Pointer == so.Pointer)
                    {
                        inDisplays = true;
                        break;
                    }
                }
                if (!inDisplays)
                {
                    idManager.m_Displays.Add(so);
                }
            }
        }
    }

    /// <summary>The stock single shelf, preferably the main one.</summary>
    private static DisplaySO FindTemplateSO(IDManager idManager)
    {
        // Holds the first non-main Shelves display, used only if no main one is found.
        DisplaySO fallback = null;

        foreach (var furniture in idManager.m_Furnitures)
        {
            // TryCast yields null for furniture that is not a DisplaySO, and such entries are
            // skipped.
            var display = furniture?.TryCast<DisplaySO>();
            if (display == null || display.FurniturePrefab == null || display.DisplayType != DisplayType.Display)
            {
                continue;
            }
            if (display.DisplaySubType != DisplaySubType.Shelves)
            {
                continue;
            }
            // A main shelf returns at once; otherwise the first match in list order wins.
            if (display.IsMainFurniture)
            {
                return display;
            }
            fallback ??= display;
        }

        // Null when the list has no Shelves display, in which case EnsureCreated logs an error and
        // builds nothing.
        return fallback;
    }

    private static DisplaySO CreateSO(PalletVariant variant, DisplaySO template)
    {
        // Name, box size and atlas entries come from the shelf. ID, price, prefab, icon, colour
        // and sub type come from the variant and this factory.
        var so = ScriptableObject.CreateInstance<DisplaySO>();
        so.name = variant.Key;
        so.ID = variant.Id;
        so.LocalizedName = template.LocalizedName;
        so.BoxSize = template.BoxSize;
        so.FurnitureIcon = Icon;
        so.AtlasIndex = template.AtlasIndex;
        so.AtlasPosition = template.AtlasPosition;
        so.FurniturePrefab = variant.Template;
        so.FurnitureColor = new Color(0.72f, 0.55f, 0.36f);
        so.DisplaySubType = PalletSubType;
        so.IsMainFurniture = true;
        so.Cost = variant.Price;
        so.DisplayType = DisplayType.Display;

        // Kept across scene loads, like the template object it points to.
        Object.DontDestroyOnLoad(so);
        return so;
    }

    private static GameObject BuildTemplate(PalletVariant variant, DisplaySO templateSO)
    {
        if (s_Container == null)
        {
            // Instantiating under this inactive parent keeps every template inactive in the
            // hierarchy, so its components do not run while it serves as a prefab.
            s_Container = new GameObject("PalletDisplayTemplates");
            s_Container.SetActive(false);
            Object.DontDestroyOnLoad(s_Container);
        }

        var go = Object.Instantiate(templateSO.FurniturePrefab, s_Container.transform);
        go.name = variant.PrefabName;

        // The debug dumps cover only the first variant, to avoid repeating the same hierarchy.
        var dumpThis = Plugin.DebugLogging.Value && variant == PalletVariant.All[0];
        // The container sits at the origin with no rotation, so the world positions computed below
        // are the template's own layout around the origin.
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;

        if (dumpThis)
        {
            DumpHierarchy(go.transform, 0);
        }

        var display = go.GetComponent<Display>();
        if (display == null)
        {
            throw new System.InvalidOperationException("The template has no Display component.");
        }
        // The variant ID goes to the Display and to every Furniture component beneath it, inactive
        // ones included.
        display.m_ID = variant.Id;

        foreach (var f in go.GetComponentsInChildren<Furniture>(true))
        {
            f.m_ID = variant.Id;
        }

        if (dumpThis)
        {
            DumpRendering(go);
        }

        // Sorted by world height from low to high, so sourceSlots[0] is the lowest shelf slot; it
        // is the clone source and its price tag decides the front side.
        var sourceSlots = go.GetComponentsInChildren<DisplaySlot>(true)
            .OrderBy(sl => sl.transform.position.y).ToList();
        if (sourceSlots.Count == 0)
        {
            throw new System.InvalidOperationException("The template has no display slots.");
        }

        // Null when the shelf has no child with this name; the sign handling further down is then
        // skipped.
        var sales = go.transform.Find("Sale Signs");

        // Keep every slot and sale sign renderer.
        var keep = new HashSet<nint>();
        // The native pointers of slot and sale sign renderers collected here mark the renderers
        // that stay visible; every other renderer outside the placing preview is hidden below.
        foreach (var slot in sourceSlots)
        {
            foreach (var r in slot.GetComponentsInChildren<Renderer>(true))
            {
                keep.Add(r.Pointer);
            }
        }
        if (sales != null)
        {
            foreach (var r in sales.GetComponentsInChildren<Renderer>(true))
            {
                keep.Add(r.Pointer);
            }
        }
        var placingMode = go.GetComponentInChildren<FurniturePlacingMode>(true);

        // World bounds of the shelf's own meshes, without slots, sale signs and the placing preview.
        var meshBounds = CombinedBounds(go.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => !keep.Contains(r.Pointer) && (placingMode == null
                || !r.transform.IsChildOf(placingMode.transform))));
        var baseY = meshBounds.min.y;
        var centerX = meshBounds.center.x;
        var centerZ = meshBounds.center.z;
        var slotBaseY = baseY + PalletHeight;
        // The configured stack height sets the slot height and is also added to the placing box
        // and NavMesh obstacle heights.
        var slotStack = Plugin.MaxStackHeight.Value;

        // The label side of the source shelf, 1 or -1 along z.
        var front = 1f;
        // front is the sign of the first tag's z offset from the centre. Example: tag at z 0.3
        // with centre 0.05 gives 1. With no tag, or a tag within 0.01 of the centre, it stays 1.
        var firstTag = sourceSlots[0].GetComponentInChildren<PriceTag>(true);
        if (firstTag != null && Mathf.Abs(firstTag.transform.position.z - centerZ) > 0.01f)
        {
            front = Mathf.Sign(firstTag.transform.position.z - centerZ);
        }
        Plugin.Debug($"Template bounds {meshBounds}, front side {front}, {sourceSlots.Count} slots.");

        // The stall label material is taken only once, from the first variant built, and is then
        // reused by every variant.
        var signRenderer = go.GetComponentsInChildren<Renderer>(true)
            .FirstOrDefault(r => r.name == "WeightIcon");
        if (IconMaterial == null)
        {
            if (signRenderer != null && signRenderer.sharedMaterial != null)
            {
                IconMaterial = new Material(signRenderer.sharedMaterial) { name = IconObjectName };
                Object.DontDestroyOnLoad(IconMaterial);
            }
            else
            {
                Plugin.Log.LogWarning("No stall label material found, pallet tags have no background.");
            }
        }

        // Hide the shelf's board and support meshes, shelf colliders and obstacles are replaced below.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (!keep.Contains(r.Pointer) && (placingMode == null || !r.transform.IsChildOf(placingMode.transform)))
            {
                r.enabled = false;
            }
        }

        var columns = variant.Columns;
        var rows = variant.Rows;
        var count = columns * rows;

        // Columns left to right along the pallet, rows from the label side backwards.
        var slots = new List<DisplaySlot>();
        // The first count grid cells reuse the shelf's slots in height order, and the rest are
        // clones of the lowest slot under the same parent. Example: 4 shelf slots and a 3x2 grid
        // give 4 reused slots plus 2 clones; a 2x1 grid reuses 2 and destroys 2.
        for (var i = 0; i < count; i++)
        {
            if (i < sourceSlots.Count)
            {
                slots.Add(sourceSlots[i]);
            }
            else
            {
                var clone = Object.Instantiate(sourceSlots[0].gameObject, sourceSlots[0].transform.parent);
                slots.Add(clone.GetComponent<DisplaySlot>());
            }
        }
        for (var i = count; i < sourceSlots.Count; i++)
        {
            // DestroyImmediate removes the surplus slots at once, so the component searches later
            // in this method no longer find their colliders or renderers.
            Object.DestroyImmediate(sourceSlots[i].gameObject);
        }

        var slotWidth = PalletWidth / columns;
        var slotDepth = PalletDepth / rows;

        for (var i = 0; i < slots.Count; i++)
        {
            // The index is row-major. Example: with 3 columns, i = 4 gives column 1 and row 1.
            var col = i % columns;
            var row = i / columns;
            var slot = slots[i];
            slot.gameObject.name = $"PalletSlot_{i}";

            var slotTransform = slot.transform;
            // Cells are centred across the pallet. Example: 3 columns and 2 rows with centre 0
            // give slotWidth 0.4 and slotDepth 0.4; column 0 sits at x = -0.6 + 0.2 = -0.4, row 0
            // at z = front * 0.2 and row 1 at z = -front * 0.2.
            var x = centerX - PalletWidth / 2 + slotWidth * (col + 0.5f);
            var z = centerZ + front * (PalletDepth / 2 - slotDepth * (row + 0.5f));
            slotTransform.position = new Vector3(x, slotBaseY, z);

            // The local size of a grid item: its width and depth horizontal, the configured maximum stack height.
            var size = AbsLocal(slotTransform, new Vector3(slotWidth, 0, 0))
                + AbsLocal(slotTransform, new Vector3(0, slotStack, 0))
                + AbsLocal(slotTransform, new Vector3(0, 0, slotDepth));
            // Only the first slot's size is stored on the variant.
            if (i == 0)
            {
                variant.SlotLocalSize = size;
            }

            // Only box colliders on the slot object itself are resized; the centre at half height
            // makes the box rest on the slot base.
            foreach (var c in slot.GetComponents<Collider>())
            {
                if (c.TryCast<BoxCollider>() is { } box)
                {
                    box.center = new Vector3(0, size.y / 2f, 0);
                    box.size = size;
                }
            }

            var label = slot.GetComponentInChildren<Label>(true);
            if (label != null)
            {
                // The label and the tag share the slot's x and sit side by side, 0.07 below the
                // slot base. Their z of 0.405 from the centre lies 0.005 past the pallet's half
                // depth of 0.4, on the label side.
                label.transform.position =
                    new Vector3(x + front * 0.03f, slotBaseY - 0.07f, centerZ + front * 0.405f);
            }

            var tag = slot.GetComponentInChildren<PriceTag>(true);
            if (tag != null)
            {
                tag.transform.position =
                    new Vector3(x - front * 0.06f, slotBaseY - 0.07f, centerZ + front * 0.405f);
            }

            // The backing and icon quads use the same anchor as the label and tag.
            BuildTagGraphics(go, slot, new Vector3(x, slotBaseY - 0.07f, centerZ + front * 0.405f), front);
        }

        // NPC interaction points in front of the pallet.
        var interactionPositions = go.transform.Find("Interaction Positions");
        if (interactionPositions != null)
        {
            for (var i = 0; i < interactionPositions.childCount; i++)
            {
                var point = interactionPositions.GetChild(i);
                // Every interaction point moves to the same spot, 0.9 in front of the centre on
                // the label side, and keeps its height.
                point.position = new Vector3(centerX, point.position.y, centerZ + front * 0.9f);
            }
        }

        // Furniture snap points, moved to the pallet's corners.
        foreach (var snap in go.GetComponentsInChildren<FurnitureSnapPoint>(true))
        {
            var p = snap.transform.position;
            // Each snap point moves to the pallet corner on its side of the centre. Example: a
            // point behind the centre with front 1 ends at z = centerZ - 0.4. A point exactly on
            // the centre line goes to the back edge in z and to the +x edge in x.
            var outX = p.x < centerX ? -1 : 1;
            var outZ = (p.z - centerZ) * front > 0 ? front : -front;
            snap.transform.position = new Vector3(
                centerX + outX * PalletWidth / 2,
                p.y,
                centerZ + outZ * PalletDepth / 2);
        }

        Plugin.Debug($"'{variant.Name}': slot local size {variant.SlotLocalSize}.");

        // One shared array gives the Display and every LabelMaskController the same slots in the
        // same order.
        var slotArray = new Il2CppReferenceArray<DisplaySlot>(slots.ToArray());
        display.m_DisplaySlots = slotArray;
        foreach (var mask in go.GetComponentsInChildren<LabelMaskController>(true))
        {
            mask.m_DisplaySlots = slotArray;
        }

        // The sale signs, moved to the label side of the pallet.
        if (sales != null)
        {
            // The yaw used for upright signs depends on the label side; flat signs are turned
            // separately below.
            var rot = Quaternion.Euler(0, front > 0 ? -90f : 90f, 0);
            // With an even column count the signs are centred; otherwise they are shifted along x.
            var signX = columns % 2 == 0 ? centerX : centerX - front * 0.42f;
            for (var i = 0; i < sales.childCount; i++)
            {
                var sign = sales.GetChild(i);
                var mesh = sign.GetComponent<MeshFilter>()?.sharedMesh;
                // A sign without a mesh gets default extents of 0.15 in y and z.
                var e = mesh != null ? mesh.bounds.extents : new Vector3(0, 0.15f, 0.15f);
                // A sign counts as flat when its y extent exceeds 1.5 times its z extent, and its
                // length and height are then read from swapped axes.
                var flat = e.y > e.z * 1.5f; // lies flat
                var len = 2 * (flat ? e.y : e.z);
                var hgt = 2 * (flat ? e.z : e.y);
                // The uniform scale is the smallest of the current y scale and the scales that cap
                // length and height at 0.3; the 0.01 floor prevents division by zero. Example:
                // length 0.6, height 0.2 and y scale 1 give min(1, 0.5, 1.5) = 0.5.
                var sc = Mathf.Min(sign.localScale.y, 0.3f / Mathf.Max(0.01f, len), 0.3f / Mathf.Max(0.01f, hgt));
                sign.rotation = flat ? Quaternion.Euler(0, front > 0 ? 0 : 180f, 0) * sign.rotation : rot;
                sign.localScale = Vector3.one * sc;
                // Every sign gets the same position, with its bottom edge 0.01 above the pallet
                // base.
                sign.position = new Vector3(signX, baseY + hgt * sc / 2 + 0.01f, centerZ + front * 0.408f);
            }
        }

        // One box over the pallet and its stack height for placement checks and removal.
        var boundsCenter = new Vector3(centerX, baseY + (PalletHeight + slotStack) / 2, centerZ);
        var placingSize = new Vector3(PalletWidth, PalletHeight + slotStack, PalletDepth);

        // Placing preview colliders already given the full box are recorded here, so the body
        // collider pass leaves them alone.
        var placingParts = new HashSet<nint>();
        if (placingMode != null)
        {
            var placingTransform = placingMode.transform;
            var placingFilter = placingTransform.GetComponent<MeshFilter>();
            if (placingFilter != null)
            {
                // The preview mesh is replaced by a box built in the preview's local space, so the
                // box appears at the world centre and size.
                placingFilter.sharedMesh = CreateBoxMesh(
                    placingTransform.InverseTransformPoint(boundsCenter),
                    LocalSize(placingTransform, placingSize));
            }
            foreach (var box in placingTransform.GetComponents<BoxCollider>())
            {
                box.center = placingTransform.InverseTransformPoint(boundsCenter);
                box.size = LocalSize(placingTransform, placingSize);
                placingParts.Add(box.Pointer);
            }
        }

        // Slot colliders keep the sizes set in the slot loop and are excluded from the body pass.
        var slotParts = new HashSet<nint>();
        foreach (var slot in slots)
        {
            foreach (var c in slot.GetComponentsInChildren<Collider>(true))
            {
                slotParts.Add(c.Pointer);
            }
        }

        // The remaining shelf colliders become the pallet's body.
        var baseBoxCenter = new Vector3(centerX, baseY + PalletHeight / 2, centerZ);
        var baseSize = new Vector3(PalletWidth, PalletHeight, PalletDepth);
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            // Triggers are also left unchanged; non-trigger colliders that are neither boxes nor
            // mesh colliders keep their shape.
            if (slotParts.Contains(c.Pointer) || placingParts.Contains(c.Pointer) || c.isTrigger)
            {
                continue;
            }
            if (c.TryCast<BoxCollider>() is { } box)
            {
                box.center = c.transform.InverseTransformPoint(baseBoxCenter);
                box.size = AbsLocal(c.transform, new Vector3(PalletWidth, 0, 0))
                    + AbsLocal(c.transform, new Vector3(0, PalletHeight, 0))
                    + AbsLocal(c.transform, new Vector3(0, 0, PalletDepth));
            }
            else if (c.TryCast<MeshCollider>() is { } mesh)
            {
                // Mesh colliders are replaced by a box.
                mesh.enabled = false;
                // The disabled mesh collider's object gets an added box of the pallet body's size
                // in its place.
                var replacement = c.gameObject.AddComponent<BoxCollider>();
                replacement.center = c.transform.InverseTransformPoint(baseBoxCenter);
                replacement.size = AbsLocal(c.transform, baseSize.x * Vector3.right)
                    + AbsLocal(c.transform, baseSize.y * Vector3.up)
                    + AbsLocal(c.transform, baseSize.z * Vector3.forward);
            }
        }

        foreach (var obstacle in go.GetComponentsInChildren<NavMeshObstacle>(true))
        {
            // Obstacles cover the pallet plus the stack height, the same volume as the placing
            // box.
            obstacle.center = obstacle.transform.InverseTransformPoint(
                new Vector3(centerX, baseY + (PalletHeight + slotStack) / 2, centerZ));
            obstacle.size = AbsLocal(obstacle.transform, new Vector3(PalletWidth, 0, 0))
                + AbsLocal(obstacle.transform, new Vector3(0, PalletHeight + slotStack, 0))
                + AbsLocal(obstacle.transform, new Vector3(0, 0, PalletDepth));
        }

        // The model's origin is the bottom centre of the pallet.
        BuildPalletModel(go, new Vector3(centerX, baseY, centerZ));

        return go;
    }

    /// <summary>
    /// The label backing and stall label icon on the label side of a slot.
    /// The built-in price tag meshes are scaled to zero.
    /// </summary>
    private static void BuildTagGraphics(GameObject root, DisplaySlot slot, Vector3 center, float front)
    {
        // The shelf's price tag cube meshes are found by mesh name prefix and collapsed to zero
        // scale rather than removed.
        foreach (var filter in slot.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("SM_PriceTag_Cube"))
            {
                filter.transform.localScale = Vector3.zero;
            }
        }

        // Without an icon material no quads are created, and the slot only loses its tag cubes.
        if (IconMaterial == null)
        {
            return;
        }
        if (s_BackingMaterial == null)
        {
            // The backing is a copy of the icon material with a white texture and a yellow tint.
            s_BackingMaterial = new Material(IconMaterial) { name = "PalletTagBacking" };
            SetTexture(s_BackingMaterial, Texture2D.whiteTexture, new Vector2(1, 1), Vector2.zero);
            SetColor(s_BackingMaterial, new Color(1f, 0.86f, 0.25f));
            Object.DontDestroyOnLoad(s_BackingMaterial);
        }

        // The quad's forward axis points into the pallet, so its visible face looks out of the
        // label side.
        var rot = Quaternion.LookRotation(new Vector3(0, 0, -front));
        // The backing lies 0.004 inward from the anchor and the icon 0.002 inward, so the icon
        // sits just in front of the backing. The backing starts visible; the icon starts disabled,
        // and ShowSprite is the method here that sets a sprite and enables a renderer.
        Quad(slot.transform, "PalletTagBacking", center + new Vector3(front * 0.015f, 0, -front * 0.004f),
            rot, new Vector3(0.25f, 0.06f, 1), s_BackingMaterial, root.layer, true);
        Quad(slot.transform, IconObjectName, center + new Vector3(front * 0.09f, 0, -front * 0.002f),
            rot, new Vector3(0.045f, 0.045f, 1), IconMaterial, root.layer, false);
    }

    private static void Quad(Transform parent, string name, Vector3 position, Quaternion rotation, Vector3 scale,
        Material material, int layer, bool visible)
    {
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The primitive's collider is removed so the quad adds nothing to physics.
        Object.DestroyImmediate(quad.GetComponent<Collider>());
        quad.name = name;
        quad.layer = layer;
        // Parented first and then placed in world space, while the scale is set relative to the
        // slot.
        quad.transform.SetParent(parent, true);
        quad.transform.position = position;
        quad.transform.rotation = rotation;
        quad.transform.localScale = scale;

        var renderer = quad.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.enabled = visible;
    }

    public static void SetTexture(Material mat, Texture tex, Vector2 scale, Vector2 offset)
    {
        // Sets the texture under both the URP and the built-in property names when the shader has
        // them.
        foreach (var prop in new[] { "_BaseMap", "_MainTex" })
        {
            if (mat.HasProperty(prop))
            {
                mat.SetTexture(prop, tex);
                mat.SetTextureScale(prop, scale);
                mat.SetTextureOffset(prop, offset);
            }
        }
    }

    public static void SetColor(Material mat, Color color)
    {
        if (mat.HasProperty("_BaseColor"))
        {
            mat.SetColor("_BaseColor", color);
        }
        if (mat.HasProperty("_Color"))
        {
            mat.SetColor("_Color", color);
        }
    }

    /// <summary>
    /// A missing sprite or texture hides the renderer. Reading renderer.material gives this
    /// renderer its own material copy, so other renderers are unaffected.
    /// </summary>
    public static void ShowSprite(Renderer renderer, Sprite sprite)
    {
        if (sprite == null || sprite.texture == null)
        {
            renderer.enabled = false;
            return;
        }

        var tex = sprite.texture;
        var rect = sprite.textureRect;
        // The sprite's atlas rectangle becomes the texture scale and offset. Example: a 64x64
        // sprite at (64, 0) in a 256x128 texture gives scale (0.25, 0.5) and offset (0.25, 0).
        SetTexture(renderer.material, tex, new Vector2(rect.width / tex.width, rect.height / tex.height),
            new Vector2(rect.x / tex.width, rect.y / tex.height));
        renderer.enabled = true;
    }

    /// <summary>The pallet's boards and blocks, these are not part of the grid item.</summary>
    private static void BuildPalletModel(GameObject root, Vector3 origin)
    {
        var model = new GameObject("PalletModel");
        model.layer = root.layer;
        model.transform.SetParent(root.transform, false);
        model.transform.position = origin;

        // Two tints are used: a lighter one for the stringers and deck, a darker one for the
        // bottom boards and blocks.
        var wood = CreateMaterial(new Color(0.76f, 0.6f, 0.4f));
        var support = CreateMaterial(new Color(0.6f, 0.46f, 0.3f));
        var renderers = new List<Renderer>();

        void Board(Vector3 center, Vector3 size, Material mat)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The boards have no colliders; the pallet body collider comes from the reshaped shelf
            // colliders.
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.layer = root.layer;
            go.transform.SetParent(model.transform, false);
            go.transform.localPosition = center;
            go.transform.localScale = size;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderers.Add(renderer);
        }

        // Bottom boards, blocks and stringers.
        var sideX = new[] { -0.5275f, 0f, 0.5275f };
        var sideZ = new[] { -0.350f, 0f, 0.350f };
        foreach (var z in sideZ)
        {
            Board(new Vector3(0, 0.011f, z), new Vector3(PalletWidth, 0.022f, 0.100f), support);
        }
        foreach (var x in sideX)
        {
            foreach (var z in sideZ)
            {
                Board(new Vector3(x, 0.061f, z), new Vector3(0.145f, 0.078f, 0.100f), support);
            }
        }
        foreach (var x in sideX)
        {
            Board(new Vector3(x, 0.111f, 0), new Vector3(0.145f, 0.022f, PalletDepth), wood);
        }

        // Five deck boards on top.
        var deck = new[] { (-0.3275f, 0.145f), (-0.16375f, 0.100f), (0f, 0.145f), (0.16375f, 0.100f), (0.3275f, 0.145f) };
        foreach (var (z, width) in deck)
        {
            Board(new Vector3(0, 0.133f, z), new Vector3(PalletWidth, 0.022f, width), wood);
        }

        var highlightable = root.GetComponent<Highlightable>();
        if (highlightable != null)
        {
            try
            {
                // The new boards are added to the shelf's highlight set so they highlight with the
                // rest of the pallet; a failure here is only written to the debug log.
                highlightable.AddOrRemoveRenderer(
                    new Il2CppReferenceArray<Renderer>(renderers.ToArray()), true);
            }
            catch (System.Exception e)
            {
                Plugin.Debug("Could not add pallet to highlight: " + e.Message);
            }
        }
    }

    private static Material CreateMaterial(Color color)
    {
        // The URP Lit shader is tried first, then Standard; if neither is found, the default cube
        // material is copied.
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        Material mat;
        if (shader != null)
        {
            mat = new Material(shader);
        }
        else
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            mat = new Material(cube.GetComponent<MeshRenderer>().sharedMaterial);
            Object.DestroyImmediate(cube);
        }

        mat.name = "PalletWood";
        if (mat.HasProperty("_BaseColor"))
        {
            mat.SetColor("_BaseColor", color);
        }
        if (mat.HasProperty("_Color"))
        {
            mat.SetColor("_Color", color);
        }
        // Smoothness is set under both the URP and the built-in property names, whichever the
        // shader has.
        if (mat.HasProperty("_Smoothness"))
        {
            mat.SetFloat("_Smoothness", 0.15f);
        }
        if (mat.HasProperty("_Glossiness"))
        {
            mat.SetFloat("_Glossiness", 0.15f);
        }

        Object.DontDestroyOnLoad(mat);
        return mat;
    }

    private static Sprite CreateIcon()
    {
        // A 128x128 texture without mipmaps, first cleared to fully transparent pixels.
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        var pixels = new Color[128 * 128];

        void Rect(int x0, int y0, int x1, int y1, Color c)
        {
            // Bounds are half-open and clamped to the texture, so a rectangle partly outside it is
            // clipped.
            for (var y = System.Math.Max(0, y0); y < System.Math.Min(128, y1); y++)
            {
                for (var x = System.Math.Max(0, x0); x < System.Math.Min(128, x1); x++)
                {
                    pixels[y * 128 + x] = c;
                }
            }
        }

        var clear = new Color(0, 0, 0, 0);
        var wood = new Color(0.82f, 0.65f, 0.43f);
        var dark = new Color(0.55f, 0.41f, 0.26f);
        var topA = new Color(0.78f, 0.6f, 0.38f);
        var topB = new Color(0.65f, 0.48f, 0.29f);
        var label = new Color(0.9f, 0.85f, 0.7f);
        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = clear;
        }

        // A pallet with blocks and boards, boxes and labels on top.
        Rect(8, 14, 120, 20, dark);
        Rect(10, 20, 26, 34, dark);
        Rect(56, 20, 72, 34, dark);
        Rect(102, 20, 118, 34, dark);
        Rect(8, 34, 120, 42, wood);
        Rect(14, 42, 62, 76, topA);
        Rect(66, 42, 114, 76, topB);
        Rect(26, 76, 74, 110, topB);
        Rect(78, 76, 110, 104, topA);
        Rect(36, 57, 40, 76, label);
        Rect(88, 57, 92, 76, label);
        Rect(48, 91, 52, 110, label);
        texture.SetPixels(pixels);
        texture.Apply();
        texture.name = "PalletDisplayIcon";
        Object.DontDestroyOnLoad(texture);

        // The sprite covers the whole texture, with its pivot at the centre.
        var sprite = Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        sprite.name = "PalletDisplayIcon";
        Object.DontDestroyOnLoad(sprite);
        return sprite;
    }

    private static Vector3 AbsLocal(Transform t, Vector3 worldVector)
    {
        // Turns a world-space vector into local axis lengths; the absolute values keep sizes
        // positive when the transform is rotated or mirrored.
        var local = t.InverseTransformVector(worldVector);
        return new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
    }

    private static Vector3 LocalSize(Transform t, Vector3 size)
    {
        // Converts each world axis separately and sums the results, giving the local extent of the
        // rotated box.
        return AbsLocal(t, new Vector3(size.x, 0, 0)) + AbsLocal(t, new Vector3(0, size.y, 0))
            + AbsLocal(t, new Vector3(0, 0, size.z));
    }

    /// <summary>A cube mesh with the given center and size, used for the pallet's placing preview.</summary>
    private static Mesh CreateBoxMesh(Vector3 center, Vector3 size)
    {
        // Unity's cube primitive spans -0.5 to 0.5, so scaling its vertices by size and adding
        // center yields the requested box.
        var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var source = primitive.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(primitive);

        var mesh = new Mesh { name = "PalletPlacingBox" };
        var vertices = source.vertices;
        for (var i = 0; i < vertices.Length; i++)
        {
            vertices[i] = center + Vector3.Scale(vertices[i], size);
        }
        mesh.vertices = vertices;
        mesh.normals = source.normals;
        mesh.uv = source.uv;
        mesh.triangles = source.triangles;
        // Normals, UVs and triangles are copied unchanged; only the vertices move.
        mesh.RecalculateBounds();

        Object.DontDestroyOnLoad(mesh);
        return mesh;
    }

    private static Bounds CombinedBounds(IEnumerable<MeshRenderer> renderers)
    {
        Bounds? bounds = null;
        foreach (var r in renderers)
        {
            var filter = r.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }
            // The eight corners of each mesh's local bounds are transformed to world space, which
            // also covers rotated meshes.
            var local = filter.sharedMesh.bounds;
            var transform = r.transform;
            foreach (var corner in Corners(local))
            {
                var point = transform.TransformPoint(corner);
                if (bounds == null)
                {
                    bounds = new Bounds(point, Vector3.zero);
                }
                else
                {
                    var b = bounds.Value;
                    b.Encapsulate(point);
                    bounds = b;
                }
            }
        }
        // With no usable mesh the result is centred at the origin with the pallet's footprint and
        // no height, so baseY becomes 0.
        return bounds ?? new Bounds(Vector3.zero, new Vector3(PalletWidth, 0, PalletDepth));
    }

    private static IEnumerable<Vector3> Corners(Bounds b)
    {
        // Bits 0, 1 and 2 of i pick min or max on x, y and z, giving all eight corners once each.
        for (var i = 0; i < 8; i++)
        {
            yield return new Vector3(
                (i & 1) == 0 ? b.min.x : b.max.x,
                (i & 2) == 0 ? b.min.y : b.max.y,
                (i & 4) == 0 ? b.min.z : b.max.z);
        }
    }

    /// <summary>
    /// Debug output only: logs the Photon prefab pool's type and every furniture entry with the
    /// fields used to pick the template.
    /// </summary>
    private static void DumpFurnitures(IDManager idManager)
    {
        var pool = PhotonNetwork.PrefabPool;
        Plugin.Log.LogInfo($"PrefabPool: {(pool == null ? "null" : new Il2CppSystem.Object(pool.Pointer).GetIl2CppType().FullName)}");

        foreach (var furniture in idManager.m_Furnitures)
        {
            if (furniture == null)
            {
                continue;
            }
            var display = furniture.TryCast<DisplaySO>();
            Plugin.Log.LogInfo($"Furniture {furniture.ID}: '{furniture.name}' type={furniture.GetIl2CppType().Name} " +
                $"sub={furniture.DisplaySubType} main={furniture.IsMainFurniture} cost={furniture.Cost} " +
                $"box={furniture.BoxSize} prefab='{furniture.FurniturePrefab?.name}'"
                + (display != null ? $" display={display.DisplayType}" : ""));
        }
    }

    /// <summary>
    /// Debug output only: logs the label masks, the slots and every renderer's mesh and materials.
    /// </summary>
    private static void DumpRendering(GameObject root)
    {
        foreach (var mask in root.GetComponentsInChildren<LabelMaskController>(true))
        {
            Plugin.Log.LogInfo($"LabelMaskController renderer='{mask.m_Renderer?.name}' " +
                $"materialIndex={mask.m_MaterialIndex} doublePrecision={mask.m_UsesDoublePrecision}");
        }
        foreach (var slot in root.GetComponentsInChildren<DisplaySlot>(true))
        {
            Plugin.Log.LogInfo($"Slot '{slot.name}' labelMask='{slot.m_LabelMaskController?.name}' " +
                $"calc={slot.m_TransformCalculator?.GetIl2CppType().Name}");
        }

        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
            var meshInfo = mesh == null ? "-" :
                $"'{mesh.name}' readable={mesh.isReadable} submeshes={mesh.subMeshCount} " +
                $"verts={mesh.vertexCount} bounds={mesh.bounds}";
            Plugin.Log.LogInfo($"Renderer '{r.name}' enabled={r.enabled} layer={r.gameObject.layer} mesh={meshInfo}");

            var mats = r.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
            {
                var mat = mats[i];
                if (mat == null)
                {
                    Plugin.Log.LogInfo($"  [{i}] null");
                    continue;
                }
                var textures = string.Join(", ", mat.GetTexturePropertyNames()
                    .Select(n => n + "=" + mat.GetTexture(n)?.name));
                Plugin.Log.LogInfo($"  [{i}] '{mat.name}' shader='{mat.shader?.name}' " +
                    $"keywords=[{string.Join(" ", mat.shaderKeywords)}] tex=[{textures}]");
            }
        }
    }

    private static void DumpHierarchy(Transform t, int depth)
    {
        // Debug output only: logs each transform and its component types, indented two spaces per
        // depth level, recursing through all children.
        var components = string.Join(", ", t.GetComponents<UnityEngine.Component>().Select(c => c.GetIl2CppType().Name));
        Plugin.Log.LogInfo($"{new string(' ', depth * 2)}{t.name} pos={t.localPosition} rot={t.localEulerAngles} " +
            $"scale={t.localScale} [{components}]");
        for (var i = 0; i < t.childCount; i++)
        {
            DumpHierarchy(t.GetChild(i), depth + 1);
        }
    }
}
