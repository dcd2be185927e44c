/*
 * Stand-in for the game's catalogue (the furniture and product assets and the IDManager that loads
 * them) and its shop and box UI. Written for this project from the plug-in's calls; not the game.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

public enum DisplayType { Display }
public enum DisplaySubType { Shelves, Standalone }

public class FurnitureSO : ScriptableObject
{
    public int ID;
    public string LocalizedName;
    public Vector3 BoxSize;
    public Sprite FurnitureIcon;
    public int AtlasIndex;
    public Vector2 AtlasPosition;
    public GameObject FurniturePrefab;
    public Color FurnitureColor;
    public DisplaySubType DisplaySubType;
    public bool IsMainFurniture;
    public float Cost;

    public string FurnitureName => LocalizedName;
}

public class DisplaySO : FurnitureSO
{
    public DisplayType DisplayType;
}

namespace GridLayout3D
{
    /// <summary>How a product is stored: productPlacement holds the units along x, y and z.</summary>
    [Serializable]
    public class GridLayout
    {
        public int productCount;
        public Vector3 spacing;
        public Vector3 firstObjectPosition;
        public Vector3 productPlacement;
        public Vector3 productAngles;
        public float scaleMultiplier = 1f;
    }
}

public class ProductSO : ScriptableObject
{
    public int ID;
    public GameObject ProductPrefab;
    public Sprite ProductIcon;
    public GridLayout3D.GridLayout GridLayoutInStorage;
}

public class IDManager : MonoBehaviour
{
    /// <summary>The manager that the game's objects ask, the one awakened last.</summary>
    internal static IDManager s_Instance;

    public Il2CppSystem.Collections.Generic.List<FurnitureSO> m_Furnitures;
    public Il2CppSystem.Collections.Generic.List<DisplaySO> m_Displays;
    internal Il2CppSystem.Collections.Generic.List<ProductSO> m_Products;

    public FurnitureSO FurnitureSO(int id) => System.Linq.Enumerable.FirstOrDefault(m_Furnitures, f => f != null && f.ID == id);
    public ProductSO ProductSO(int id) => System.Linq.Enumerable.FirstOrDefault(m_Products, p => p.ID == id);

    /// <summary>
    /// Loads the catalogue: the main single shelf, a checkout counter and three products. The
    /// prefabs lie under an inactive holder, as assets outside the scene, and the network pool
    /// knows each furniture prefab under its path.
    /// </summary>
    public void Awake()
    {
        s_Instance = this;
        var assets = new GameObject("GameAssets");
        assets.SetActive(false);
        var shelf = ScriptableObject.CreateInstance<DisplaySO>();
        (shelf.name, shelf.ID, shelf.LocalizedName, shelf.Cost, shelf.BoxSize) = ("SingleShelf", 1, "Single Shelf", 95f, new Vector3(1.1f, 0.3f, 0.6f));
        (shelf.DisplayType, shelf.DisplaySubType, shelf.IsMainFurniture, shelf.AtlasIndex) = (DisplayType.Display, DisplaySubType.Shelves, true, 2);
        shelf.FurnitureIcon = Icon("SingleShelf", new Color(0.5f, 0.5f, 0.55f));
        shelf.FurniturePrefab = BuildShelf(assets.transform);
        var counter = ScriptableObject.CreateInstance<global::FurnitureSO>();
        (counter.name, counter.ID, counter.LocalizedName, counter.Cost) = ("Checkout", 2, "Checkout Counter", 300f);
        counter.FurniturePrefab = Box(assets.transform, "Checkout_1default", new Vector3(0, 0.45f, 0), new Vector3(1.6f, 0.9f, 0.7f));
        m_Furnitures = new();
        m_Furnitures.Add(shelf);
        m_Furnitures.Add(counter);
        m_Displays = new();
        m_Displays.Add(shelf);
        foreach (var furniture in m_Furnitures)
            Photon.Pun.PhotonNetwork.PrefabPool.Prefabs["Furnitures/" + furniture.FurniturePrefab.name] = furniture.FurniturePrefab;
        m_Products = new();
        m_Products.Add(Product(assets.transform, 1, "Cereal", new Vector3(0.2f, 0.3f, 0.07f), new Vector3(4, 1, 3), 0f));
        m_Products.Add(Product(assets.transform, 2, "Canned Soup", new Vector3(0.08f, 0.11f, 0.08f), new Vector3(8, 2, 4), 0f));
        m_Products.Add(Product(assets.transform, 3, "Water Pack", new Vector3(0.3f, 0.25f, 0.2f), new Vector3(2, 1, 2), 90f));
    }

    /// <summary>A product whose model has the given size, stored in a grid of the given units turned by the given yaw.</summary>
    private static ProductSO Product(Transform assets, int id, string name, Vector3 size, Vector3 placement, float yaw)
    {
        var product = ScriptableObject.CreateInstance<global::ProductSO>();
        (product.ID, product.name) = (id, name);
        product.ProductPrefab = Box(assets, name, new Vector3(0, size.y / 2, 0), size);
        product.ProductIcon = Icon(name, new Color(0.2f * id, 0.6f, 0.3f));
        var step = yaw == 0f ? size : new Vector3(size.z, size.y, size.x);
        product.GridLayoutInStorage = new GridLayout3D.GridLayout
        {
            productCount = (int)(placement.x * placement.y * placement.z),
            spacing = step,
            firstObjectPosition = new Vector3(-(placement.x - 1) * step.x / 2, 0.02f, -(placement.z - 1) * step.z / 2),
            productPlacement = placement,
            productAngles = new Vector3(0, yaw, 0),
        };
        return product;
    }

    private static Sprite Icon(string name, Color color)
    {
        var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name + " Icon" };
        texture.SetPixels(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(color, 32 * 32)));
        var sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        sprite.name = texture.name;
        return sprite;
    }

    /// <summary>A root holding a cube of the given size at the given place, without a collider.</summary>
    private static GameObject Box(Transform parent, string name, Vector3 center, Vector3 size)
    {
        var root = new GameObject(name);
        root.transform.SetParent(parent, false);
        Part(root.transform, "Model", center, size);
        return root;
    }

    private static GameObject Part(Transform parent, string name, Vector3 center, Vector3 size)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
        part.name = name;
        part.transform.SetParent(parent, false);
        (part.transform.localPosition, part.transform.localScale) = (center, size);
        return part;
    }

    /// <summary>
    /// A 1 m wide, 0.5 m deep, 1.9 m high shelf with its labels at the front (+z): four slots
    /// from 0.1 m up, each with a label, a price tag and a box collider; its body, stall sign,
    /// placing preview, snap points, obstacle, collider, sale signs and interaction positions.
    /// </summary>
    private static GameObject BuildShelf(Transform assets)
    {
        var root = new GameObject("SingleShelf_1default");
        root.transform.SetParent(assets, false);
        var display = root.AddComponent<Display>();
        display.m_ID = 1;
        var mask = root.AddComponent<LabelMaskController>();
        var body = new GameObject("Body");
        body.transform.SetParent(root.transform, false);
        var back = Part(body.transform, "Back", new Vector3(0, 0.95f, -0.23f), new Vector3(1f, 1.9f, 0.04f));
        Part(body.transform, "Base", new Vector3(0, 0.05f, 0), new Vector3(1f, 0.1f, 0.5f));
        mask.m_Renderer = back.GetComponent<Renderer>();
        var sign = Part(body.transform, "WeightIcon", new Vector3(0, 1.85f, 0.22f), new Vector3(0.3f, 0.08f, 0.01f));
        sign.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "StallLabel" };
        root.AddComponent<Highlightable>().AddOrRemoveRenderer(new Il2CppReferenceArray<Renderer>(body.GetComponentsInChildren<Renderer>(true)), true);
        root.AddComponent<NavMeshObstacle>();
        root.AddComponent<MeshCollider>();

        var slots = new DisplaySlot[4];
        for (var i = 0; i < slots.Length; i++)
        {
            var y = 0.1f + 0.45f * i;
            if (i > 0) Part(body.transform, "Board" + i, new Vector3(0, y - 0.01f, 0), new Vector3(1f, 0.02f, 0.5f));
            var slotObject = new GameObject("DisplaySlot_" + i);
            slotObject.transform.SetParent(root.transform, false);
            slotObject.transform.localPosition = new Vector3(0, y, 0);
            slotObject.AddComponent<BoxCollider>().size = new Vector3(1f, 0.4f, 0.5f);
            slots[i] = slotObject.AddComponent<DisplaySlot>();
            (slots[i].m_Display, slots[i].m_LabelMaskController) = (display, mask);
            slots[i].m_TransformCalculator = slotObject.AddComponent<DefaultTransformCalculator>();
            var label = new GameObject("Label");
            label.transform.SetParent(slotObject.transform, false);
            label.transform.localPosition = new Vector3(0.1f, -0.03f, 0.25f);
            label.AddComponent<Label>().m_DisplaySlot = slots[i];
            var tag = new GameObject("PriceTag");
            tag.transform.SetParent(slotObject.transform, false);
            tag.transform.localPosition = new Vector3(-0.1f, -0.03f, 0.25f);
            tag.AddComponent<PriceTag>();
            var cube = Part(tag.transform, "PriceTagCube", Vector3.zero, new Vector3(0.08f, 0.04f, 0.01f));
            cube.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "SM_PriceTag_Cube", vertices = cube.GetComponent<MeshFilter>().sharedMesh.vertices };
            cube.GetComponent<MeshFilter>().sharedMesh.RecalculateBounds();
        }
        display.m_DisplaySlots = mask.m_DisplaySlots = new Il2CppReferenceArray<DisplaySlot>(slots);

        var placing = Part(root.transform, "FurniturePlacingMode", new Vector3(0, 0.95f, 0), new Vector3(1f, 1.9f, 0.5f));
        placing.AddComponent<FurniturePlacingMode>();
        placing.AddComponent<BoxCollider>();
        foreach (var x in new[] { -0.5f, 0.5f })
        {
            var snap = new GameObject("SnapPoint");
            snap.transform.SetParent(root.transform, false);
            snap.transform.localPosition = new Vector3(x, 0, -0.25f);
            snap.AddComponent<FurnitureSnapPoint>();
        }
        var sales = new GameObject("Sale Signs");
        sales.transform.SetParent(root.transform, false);
        Part(sales.transform, "SaleSign", new Vector3(0, 1.7f, 0.26f), new Vector3(0.01f, 0.2f, 0.4f));
        var points = new GameObject("Interaction Positions");
        points.transform.SetParent(root.transform, false);
        new GameObject("Point").transform.SetParent(points.transform, false);
        points.transform.GetChild(0).localPosition = new Vector3(0, 0, 0.8f);
        return root;
    }
}

public class FurnitureSalesItem : MonoBehaviour
{
    public int m_ProductId;
    public Text m_ProductNameText;
    public Image m_ProductIcon;

    public void Setup(int furnitureId)
    {
        m_ProductId = furnitureId;
        ReSetup();
    }

    public void ReSetup()
    {
        UpdateLocalizeText();
        m_ProductIcon.sprite = IDManager.s_Instance.FurnitureSO(m_ProductId)?.FurnitureIcon;
    }

    public void UpdateLocalizeText() => m_ProductNameText.text = IDManager.s_Instance.FurnitureSO(m_ProductId)?.FurnitureName;
    public void Start() => ReSetup();
}

[Serializable]
public class FurnitureBoxData
{
    public int FurnitureID;
}

/// <summary>A box holding a furniture: its icon is on a UI image and, as an override of its material's texture, on a renderer.</summary>
public class FurnitureBox : MonoBehaviour
{
    public FurnitureBoxData m_Data = new();
    public Renderer m_ProductIconImage;
    public Image m_ShelfIconImage;

    public void Setup(int furnitureId)
    {
        m_Data.FurnitureID = furnitureId;
        SetupDisplay();
    }

    public void SetupDisplay()
    {
        var icon = IDManager.s_Instance.FurnitureSO(m_Data.FurnitureID)?.FurnitureIcon;
        if (m_ShelfIconImage != null) m_ShelfIconImage.sprite = icon;
        if (m_ProductIconImage == null || icon == null) return;
        var block = new MaterialPropertyBlock();
        block.SetTexture("_BaseMap", icon.texture);
        m_ProductIconImage.SetPropertyBlock(block);
    }

    public void Start() => SetupDisplay();
    public void OnEnable() => SetupDisplay();
}
