/*
 * Checks each job the plug-in does when it loads and when the game builds its catalogue: settings,
 * Harmony patches, building and registering the pallets, reshaping the shelf into a pallet
 * template, answering for the pallet in the catalogue, shop and box, and cloning it through the
 * network pool. Most assertions read logs and objects that the shared fixture captured once, so
 * the expected numbers follow from its settings file. The Near helpers compare floats and vectors
 * within 0.001 per component, because positions come out of rotations and sums that are not exact.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using PalletDisplay;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

/// <summary>One test per job of the plug-in, then the rules and error paths they rest on.</summary>
[Collection("Game")]
public class JobTests
{
    private readonly GameFixture f;

    public JobTests(GameFixture fixture) => f = fixture;

    private static void Near(float expected, float actual) => Assert.Equal(expected, actual, 0.001f);
    private static void Near(Vector3 expected, Vector3 actual)
    {
        Near(expected.x, actual.x);
        Near(expected.y, actual.y);
        Near(expected.z, actual.z);
    }

    [Fact]
    public void Load_BindsClampedSettingsAddsVariantsAndAppliesEveryPatch()
    {
        Assert.Contains("Plugin de.alletia.PalletDisplay is loaded!", f.LoadLog);
        // The fixture's settings file asked for 9 columns, but both the bound value and the saved
        // file read 4, so an out-of-range value is expected to be clamped and written back.
        Assert.Equal(4, Plugin.SlotColumns.Value);
        var file = File.ReadAllText(f.ConfigPath);
        Assert.Contains("SlotColumns = 4", file);
        // Carriage returns are stripped first, so the check holds with either line ending; the
        // fixture's file never set MaxProductsPerSlot, so 500 is its default.
        Assert.Contains("# Acceptable value range: From 1 to 2000\nMaxProductsPerSlot = 500", file.Replace("\r", ""));
        Assert.Contains("## Write detailed information", file);
        Assert.Equal(["PalletDisplay", "PalletDisplayLargeSlot"], PalletVariant.All.Select(v => v.Key));
        // Only methods carrying a patch owned by the plug-in's GUID count, which leaves out the
        // fixture's own test patch; Superset still allows the plug-in to patch further methods.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PLUGIN_GUID))
            .Select(m => m.Name).ToHashSet();
        Assert.Superset(new[] { "get_Full", "CanRestockWith", "IsSlotRequiredFill", "GetPosition", "Initialize", "Awake", "FurnitureSO",
            "get_FurnitureName", "Instantiate", "SetProductIcon", "UpdateLocalizeText", "SetupDisplay", "IsDisplaySlotValid",
            "PerformRestock", "MoveNext", "GetDisplaySlotsRequiredRefill", "SearchBestFitDisplaySlotsForRestock", "SpawnProduct" }.ToHashSet(), patched);
    }

    [Fact]
    public void Awake_BuildsEachPalletFromTheShelfAndRegistersItOnce()
    {
        // The 4x1 grid matches the clamped column count of 4.
        Assert.Contains("Pallet 'Pallet Display' created with furniture ID 2090, 4x1 slots.", f.AwakeLog);
        Assert.Contains("Pallet 'Pallet Display (Large Slot)' created with furniture ID 2, 1x1 slots.", f.AwakeLog);
        // Registering a second time on the same manager must not add entries, which the Single
        // checks below prove for both the catalogue and the display list.
        PalletFactory.Register(f.Manager);
        Assert.Single(f.Manager.m_Furnitures, s => s.ID == 2090);
        Assert.Single(f.Manager.m_Displays, s => s.ID == 2090);
        Assert.Single(f.Manager.m_Displays, s => s.name == "PalletDisplayLargeSlot");
        var slots = PalletVariant.ById(2090).Template.GetComponent<Display>().m_DisplaySlots;
        // The pallet is 1.2 wide, so 4 columns are 0.3 each and column i is centred at -0.6 + 0.3
        // × (i + 0.5), giving -0.45, -0.15, 0.15 and 0.45; rounding to three places absorbs float
        // error.
        Assert.Equal([-0.45f, -0.15f, 0.15f, 0.45f], slots.Select(s => MathF.Round(s.transform.position.x, 3)));
        Assert.All(slots, s => Near(PalletFactory.PalletHeight, s.transform.position.y));
    }

    [Fact]
    public void Awake_WithoutShelfOrWithUsedId_LogsErrors()
    {
        // NoShelfLog holds only the first Awake, which ran while the fixture's postfix had removed
        // every shelf from the catalogue.
        Assert.Contains("[Error  :Pallet Display] No single shelf found to build the pallet from. The pallet is not available.", f.NoShelfLog);
        Assert.DoesNotContain("created with furniture ID", f.NoShelfLog);
        Assert.Equal(0, f.NoShelfRegistered);
        // The fixture's settings file gave ID 2 to the large slot pallet, and the game's checkout
        // already holds that ID.
        Assert.Contains("[Error  :Pallet Display] Furniture ID 2 of 'Pallet Display (Large Slot)' is already used by 'Checkout'. Change it in the config.", f.AwakeLog);
    }

    [Fact]
    public void Template_ReshapesTheShelfToThePalletFootprint()
    {
        var go = PalletVariant.ById(2090).Template;
        var slot = go.GetComponent<Display>().m_DisplaySlots[0];
        Assert.Same(go.GetComponent<Display>().m_DisplaySlots, go.GetComponent<LabelMaskController>().m_DisplaySlots);
        // Slot 0 is centred at x = -0.45, so the label sits 0.03 to its right and the price tag
        // 0.06 to its left; z 0.405 lies just past the front edge, which is at half the 0.8 depth.
        Near(new Vector3(-0.42f, 0.074f, 0.405f), slot.GetComponentInChildren<Label>(true).transform.position);
        Near(new Vector3(-0.51f, 0.074f, 0.405f), slot.GetComponentInChildren<PriceTag>(true).transform.position);
        Near(Vector3.zero, slot.GetComponentInChildren<PriceTag>(true).transform.GetChild(0).localScale);
        Assert.True(slot.transform.Find("PalletTagBacking").GetComponent<Renderer>().enabled);
        Assert.False(slot.transform.Find("PalletLabelIcon").GetComponent<Renderer>().enabled);
        var slotBox = slot.GetComponent<BoxCollider>();
        (Vector3 center, Vector3 size) = (slotBox.center, slotBox.size);
        // The slot box is one column wide (0.3), the full depth (0.8) and 1 high, and a centre at
        // half that height puts its bottom at the slot's origin.
        Near(new Vector3(0, 0.5f, 0), center);
        Near(new Vector3(0.3f, 1f, 0.8f), size);
        // The pattern is false both when Body/Back is missing and when its renderer is off, so
        // either case passes.
        Assert.False(go.transform.Find("Body/Back") is { } back && back.GetComponent<Renderer>().enabled);
        Assert.False(go.GetComponent<MeshCollider>().enabled);
        // The disabled mesh collider gives way to a box of the 1.2 × 0.8 footprint, 0.144 high.
        Near(new Vector3(1.2f, 0.144f, 0.8f), go.GetComponent<BoxCollider>().size);
        // The obstacle adds the slot's height of 1 on top of the 0.144 deck, making it 1.144 tall
        // and centred at half of that, 0.572.
        Near(new Vector3(0, 0.572f, 0), go.GetComponent<NavMeshObstacle>().center);
        Near(new Vector3(1.2f, 1.144f, 0.8f), go.GetComponent<NavMeshObstacle>().size);
        Near(new Vector3(1.2f, 1.144f / 1.9f, 1.6f), go.GetComponentInChildren<FurniturePlacingMode>(true).GetComponent<BoxCollider>().size);
        // The snap points sit at the two back corners: plus and minus half the width (0.6), and
        // minus half the depth (0.4).
        Assert.Equal([new Vector3(-0.6f, 0, -0.4f), new Vector3(0.6f, 0, -0.4f)],
            go.GetComponentsInChildren<FurnitureSnapPoint>(true).Select(s => s.transform.position));
        Near(new Vector3(0, 0, 0.9f), go.transform.Find("Interaction Positions").GetChild(0).position);
        Near(0.408f, go.transform.Find("Sale Signs").GetChild(0).position.z);
        Assert.Equal(20, go.transform.Find("PalletModel").childCount);
    }

    [Fact]
    public void Identity_AnswersThePalletInCatalogueShopAndBox()
    {
        // Same requires the catalogue to hand back the variant's own SO object, not an equal copy.
        Assert.Same(PalletVariant.ById(2090).SO, f.Manager.FurnitureSO(2090));
        Assert.Equal("Pallet Display", f.Manager.FurnitureSO(2090).FurnitureName);
        Assert.Equal("Single Shelf", f.Manager.FurnitureSO(1).FurnitureName);
        var entry = new GameObject("Entry").AddComponent<FurnitureSalesItem>();
        (entry.m_ProductNameText, entry.m_ProductIcon) = (entry.gameObject.AddComponent<Text>(), entry.gameObject.AddComponent<Image>());
        // The shop entry takes its name and icon from the pallet for ID 2090; a later Setup with
        // the shelf's ID must show the game's name again.
        entry.Setup(2090);
        Assert.Equal(("Pallet Display", PalletFactory.Icon), (entry.m_ProductNameText.text, entry.m_ProductIcon.sprite));
        entry.Setup(1);
        Assert.Equal("Single Shelf", entry.m_ProductNameText.text);

        var box = new GameObject("Box").AddComponent<FurnitureBox>();
        box.m_ProductIconImage = box.gameObject.AddComponent<MeshRenderer>();
        var own = box.m_ProductIconImage.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        box.Setup(2090);
        // For the pallet, the box shows the plug-in's icon texture through _BaseMap; for the
        // shelf, the material assigned above must still be the same object.
        Assert.Same(PalletFactory.Icon.texture, box.m_ProductIconImage.sharedMaterial.GetTexture("_BaseMap"));
        box.Setup(1);
        Assert.Same(own, box.m_ProductIconImage.sharedMaterial);
    }

    [Fact]
    public void Pool_ClonesThePalletTemplateForItsPath()
    {
        var rotation = Quaternion.Euler(0, 90, 0);
        // The clone comes back inactive, which is why GameFixture.Place activates it afterwards.
        var go = PhotonNetwork.PrefabPool.Instantiate("Furnitures/" + GameFixture.Pallet, new Vector3(5, 0, 1), rotation);
        Assert.Equal((GameFixture.Pallet, false, 2090), (go.name, go.activeSelf, go.GetComponent<Display>().m_ID));
        Near(new Vector3(5, 0, 1), go.transform.position);
        // Slot 0 lies at local (-0.45, 0.144, 0); a 90° turn about y maps x to -z, giving (0,
        // 0.144, 0.45), and adding the position (5, 0, 1) gives (5, 0.144, 1.45).
        Near(new Vector3(5, 0.144f, 1.45f), go.GetComponent<Display>().m_DisplaySlots[0].transform.position);
        Assert.Equal(2, PhotonNetwork.PrefabPool.Instantiate("Furnitures/" + GameFixture.Large, Vector3.zero, rotation).GetComponent<Display>().m_ID);
        Assert.Equal(1, PhotonNetwork.PrefabPool.Instantiate("Furnitures/" + GameFixture.Shelf, Vector3.zero, rotation).GetComponent<Display>().m_ID);
        // A path with no matching prefab gives null rather than throwing.
        Assert.Null(PhotonNetwork.PrefabPool.Instantiate("Furnitures/Unknown", Vector3.zero, rotation));
    }
}
