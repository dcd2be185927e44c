/*
 * Stand-in for the game's furniture and display slots: displays, slots with their product data,
 * units and labels, the transform calculators that place the units, and the parts of a shelf
 * prefab. Written for this project from the plug-in's calls; not the game. The game's limit of a
 * slot is its product's GridLayoutInStorage.productCount, read directly where it is needed.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class Furniture : MonoBehaviour
{
    public int m_ID;
}

public class Display : Furniture
{
    public Il2CppReferenceArray<DisplaySlot> m_DisplaySlots;
}

[Serializable]
public class DisplaySlotData
{
    public int FirstItemID;
    public int FirstItemCount;
    public bool HasLabel;
}

public class DisplaySlot : MonoBehaviour
{
    public Display m_Display;
    public DisplayProductTransformCalculator m_TransformCalculator;
    public LabelMaskController m_LabelMaskController;
    public DisplaySlotData Data = new();

    public bool HasProduct => Data.FirstItemCount > 0;
    public int ProductID => Data.FirstItemID;
    public int ProductCount => Data.FirstItemCount;
    public ProductSO PeekProductSO() => HasProduct ? IDManager.s_Instance?.ProductSO(ProductID) : null;

    /// <summary>The product that the slot holds or is labelled with.</summary>
    internal ProductSO SlotProduct => HasProduct || Data.HasLabel ? IDManager.s_Instance?.ProductSO(Data.FirstItemID) : null;
    /// <summary>Below the game's limit for the slot's product.</summary>
    internal bool HasRoom => SlotProduct is { } product && ProductCount < product.GridLayoutInStorage.productCount;

    public bool Full => HasProduct && ProductCount >= PeekProductSO().GridLayoutInStorage.productCount;
    public bool CanRestockWith(int productId) => HasProduct || Data.HasLabel ? ProductID == productId && !Full : productId != 0;
    public bool IsSlotRequiredFill() => HasRoom;

    /// <summary>Fills the slot with count units of the product, at most the game's limit.</summary>
    public void SpawnProduct(int productId, int count)
    {
        var limit = IDManager.s_Instance?.ProductSO(productId)?.GridLayoutInStorage.productCount ?? 0;
        Place(productId, Math.Min(count, limit));
    }

    public void Initialize() => ReOrderProduct();
    public void Start() => Initialize();
    public void SetLabel(int productId)
    {
        (Data.HasLabel, Data.FirstItemID) = (true, HasProduct ? ProductID : productId);
        GetComponentInChildren<Label>(true)?.DisplaySetup();
    }
    public void AddProduct(int productId) => SpawnProduct(productId, ProductCount + 1);
    public void AddProductWithoutAnimate(int productId) => AddProduct(productId);
    public void RemoveProduct() => Place(ProductID, ProductCount - 1);
    public void TakeProductFromDisplay() => RemoveProduct();
    public void TakeProductFromDisplayBatched(int count) => Place(ProductID, ProductCount - count);
    public void WholesaleOrderRemoveProductFromDisplaySlot(int count) => TakeProductFromDisplayBatched(count);
    public void ReOrderProduct() => Place(ProductID, ProductCount, true);
    public void ToggleProductType() => ReOrderProduct();
    public void RegisterToInstancingBatch() { }
    public void ClearProductData() => Place(Data.HasLabel ? ProductID : 0, 0);
    public void Clear()
    {
        Data.HasLabel = false;
        ClearProductData();
    }
    public void ResetSlot() => Clear();

    /// <summary>
    /// Sets the slot's product and count, and adds or removes units under the slot's "Products"
    /// child; each unit stands where the transform calculator puts its index.
    /// </summary>
    private void Place(int productId, int count, bool relayout = false)
    {
        var product = IDManager.s_Instance?.ProductSO(productId);
        count = product == null ? 0 : Math.Max(0, count);
        var units = transform.Find("Products");
        if (units == null)
        {
            units = new GameObject("Products").transform;
            units.SetParent(transform, false);
        }
        if (relayout || productId != Data.FirstItemID)
            while (units.childCount > 0) UnityEngine.Object.DestroyImmediate(units.GetChild(0).gameObject);
        (Data.FirstItemID, Data.FirstItemCount) = (count > 0 || Data.HasLabel ? productId : 0, count);
        m_TransformCalculator.ProductSo = product;
        while (units.childCount > count) UnityEngine.Object.DestroyImmediate(units.GetChild(units.childCount - 1).gameObject);
        for (var i = units.childCount; i < count; i++)
        {
            var unit = UnityEngine.Object.Instantiate(product.ProductPrefab, units);
            unit.transform.localPosition = m_TransformCalculator.GetPosition(i);
            var angles = product.GridLayoutInStorage.productAngles;
            unit.transform.localRotation = Quaternion.Euler(angles.x, angles.y, angles.z);
        }
    }
}

public class DisplayProductTransformCalculator : MonoBehaviour
{
    public ProductSO ProductSo;

    public virtual Vector3 GetPosition(int index) => Vector3.zero;
}

/// <summary>Places the units as in storage: along x, then z, then up, from firstObjectPosition in spacing steps.</summary>
public class DefaultTransformCalculator : DisplayProductTransformCalculator
{
    public override Vector3 GetPosition(int index)
    {
        var layout = ProductSo?.GridLayoutInStorage;
        if (layout == null) return Vector3.zero;
        var (across, deep) = (Math.Max(1, (int)layout.productPlacement.x), Math.Max(1, (int)layout.productPlacement.z));
        return layout.firstObjectPosition + Vector3.Scale(layout.spacing,
            new Vector3(index % across, index / (across * deep), index / across % deep));
    }
}

public class Label : MonoBehaviour
{
    public DisplaySlot m_DisplaySlot;
    public Sprite m_ProductIcon;

    public void SetProductIcon(Sprite icon) => m_ProductIcon = icon;
    public void ClearLabel() => m_ProductIcon = null;
    public void DisableTag() => ClearLabel();
    public void DisplaySetup() => SetProductIcon(m_DisplaySlot.SlotProduct?.ProductIcon);
}

public class PriceTag : MonoBehaviour { }

public class LabelMaskController : MonoBehaviour
{
    public Il2CppReferenceArray<DisplaySlot> m_DisplaySlots;
    public Renderer m_Renderer;
    public int m_MaterialIndex;
    public bool m_UsesDoublePrecision;
}

public class FurniturePlacingMode : MonoBehaviour { }

public class FurnitureSnapPoint : MonoBehaviour { }

/// <summary>The renderers that light up when the furniture is pointed at.</summary>
public class Highlightable : MonoBehaviour
{
    public Renderer[] m_Renderers = [];

    public void AddOrRemoveRenderer(Il2CppReferenceArray<Renderer> renderers, bool add) =>
        m_Renderers = add ? m_Renderers.Union(renderers).ToArray() : m_Renderers.Except(renderers).ToArray();
}

[Serializable]
public class ItemQuantity
{
    public int ProductID;
}

/// <summary>A box of products that a clerk carries.</summary>
public class Box : MonoBehaviour
{
    public ItemQuantity Data = new();
}

/// <summary>A storage rack slot holding boxes of one product.</summary>
public class RackSlot : MonoBehaviour
{
    public ItemQuantity Data = new();
}
