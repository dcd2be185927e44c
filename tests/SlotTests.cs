/*
 * Checks how pallet slots act in play: their capacity, where units stand, restocking, the clerk's
 * search, the label icon and debug traces. Each test places fresh furniture through the fixture,
 * so it works on slots no other test has filled. A shelf placed beside the pallet stands for the
 * game's own behaviour, which must stay unchanged. Products 1, 2 and 3 are the fixture's cereal,
 * soup and water.
 */
using System.Linq;
using PalletDisplay;
using SupermarketSimulator.Clerk;
using UnityEngine;
using Xunit;
using SlotList = Il2CppSystem.Collections.Generic.List<DisplaySlot>;

/// <summary>The jobs of pallet slots in play, on pallets and shelves placed through the network pool.</summary>
[Collection("Game")]
public class SlotTests
{
    private readonly GameFixture f;

    public SlotTests(GameFixture fixture) => f = fixture;

    /// <summary>
    /// Builds the game's own list type, which the search method takes, holding the given slots in
    /// the given order.
    /// </summary>
    private static SlotList List(params DisplaySlot[] slots)
    {
        var list = new SlotList();
        foreach (var slot in slots) list.Add(slot);
        return list;
    }

    /// <summary>
    /// Drives a coroutine to its end without the engine and returns how many times it yielded; the
    /// restocking test reads that count as the number of units added.
    /// </summary>
    private static int Run(System.Collections.IEnumerator coroutine)
    {
        var steps = 0;
        while (coroutine.MoveNext()) steps++;
        return steps;
    }

    [Fact]
    public void Capacity_PalletSlotAnswersFromItsGridAndShelfSlotFromTheGame()
    {
        var (pallet, shelf) = (f.Place(GameFixture.Pallet)[0], f.Place(GameFixture.Shelf)[0]);
        pallet.SpawnProduct(1, 12);
        shelf.SpawnProduct(1, 40);
        // The shelf was asked for 40 but holds 12, the game's count for cereal, while the pallet
        // slot took all 12 and still has room.
        Assert.Equal((12, false, true, true), (pallet.ProductCount, pallet.Full, pallet.CanRestockWith(1), pallet.IsSlotRequiredFill()));
        // A slot that already holds product 1 refuses product 2.
        Assert.False(pallet.CanRestockWith(2));
        Assert.Equal((12, true, false, false), (shelf.ProductCount, shelf.Full, shelf.CanRestockWith(1), shelf.IsSlotRequiredFill()));
        // Asking for 1000 stops at 33, the pallet slot's cereal capacity, and only then does the
        // slot report full and stop asking for a restock.
        pallet.SpawnProduct(1, 1000);
        Assert.Equal((33, true, false, false), (pallet.ProductCount, pallet.Full, pallet.CanRestockWith(1), pallet.IsSlotRequiredFill()));
    }

    [Fact]
    public void Capacity_MeasuresTheTurnedModelAndTrimsLayersFirst()
    {
        // A layer of soup on the large slot is 14 × 9 = 126 cans; 500 / 126 is about 3.97, so only
        // whole layers count and the capacity is 3 × 126 = 378 rather than 500.
        var (pallet, large) = (f.Place(GameFixture.Pallet)[1], f.Place(GameFixture.Large)[0]);
        // 14 x 9 x 8 soup cans fit on the large slot; 500 at most leaves 3 layers.
        Assert.Equal(378, PalletLayout.Capacity(large, f.Soup));
        // The water pack is stored turned a quarter: 1 x 2 x 3 instead of 1 x 3 x 3.
        Assert.Equal(6, PalletLayout.Capacity(pallet, f.Water));
        Assert.Equal(0, PalletLayout.Capacity(f.Place(GameFixture.Shelf)[0], f.Soup));
    }

    [Fact]
    public void Placement_UnitsStandAtThePalletGridLayerByLayer()
    {
        var (pallet, shelf) = (f.Place(GameFixture.Pallet)[0], f.Place(GameFixture.Shelf)[0]);
        pallet.SpawnProduct(1, 20);
        shelf.SpawnProduct(1, 5);
        var units = pallet.transform.Find("Products");
        // All 20 requested units are created under the slot's Products child.
        Assert.Equal(20, units.childCount);
        // Each unit must stand exactly where PalletLayout.Position puts index i; the comparison is
        // exact, not within a tolerance.
        for (var i = 0; i < units.childCount; i++)
            Assert.Equal(PalletLayout.Position(pallet, f.Cereal, i), units.GetChild(i).localPosition);
        // Indices 0 and 10 share the bottom layer's height and index 11 stands higher, so a cereal
        // layer holds 11 units and the capacity of 33 is three layers.
        Assert.Equal(units.GetChild(0).localPosition.y, units.GetChild(10).localPosition.y);
        Assert.Equal(0.02f + 0.309f, units.GetChild(11).localPosition.y, 0.001f);
        var game = shelf.transform.Find("Products");
        // The shelf still places its first unit with the game's own grid.
        Assert.Equal(f.Cereal.GridLayoutInStorage.firstObjectPosition, game.GetChild(0).localPosition);
    }

    [Fact]
    public void Restocking_SeesThePalletCapacityWhileItRunsAndTheGameCountAfter()
    {
        var slots = f.Place(GameFixture.Pallet);
        // Slot 0 holds 20 cereal, slot 1 only carries a soup label, and the shelf holds 64 soup,
        // which is the game's full count for soup.
        var (stocked, labelled, shelf) = (slots[0], slots[1], f.Place(GameFixture.Shelf)[0]);
        stocked.SpawnProduct(1, 20);
        labelled.SetLabel(2);
        shelf.SpawnProduct(2, 64);
        var restocker = new GameObject("Restocker").AddComponent<Restocker>();
        restocker.m_TargetDisplaySlot = stocked;
        // Both restock checks must accept a pallet slot at 20 of 33, which the game's cereal count
        // of 12 would call full.
        Assert.True(restocker.IsDisplaySlotValid(stocked) && restocker.IsDisplaySlotAvailableToRestock(stocked));
        Assert.True(new GameObject("All").AddComponent<RestockAllDisplays>().IsDisplaySlotValid(stocked));
        Assert.Equal(12, f.Cereal.GridLayoutInStorage.productCount);
        // The coroutine yields once per unit added, 33 - 20 = 13; afterwards the game's cereal
        // count is 12 again, so the pallet capacity applies only while restocking runs.
        Assert.Equal(13, Run(new Restocker._PerformRestocking_d__9(0) { __4__this = restocker }));
        Assert.Equal((33, 12), (stocked.ProductCount, f.Cereal.GridLayoutInStorage.productCount));

        // The labelled slot starts empty and takes 216 soup, one step each, while the game's soup
        // count stays at 64.
        Assert.Equal(216, Run(new RestockDisplay._Run_d__7(0) { __4__this = new RestockDisplay { TargetDisplaySlot = labelled } }));
        Assert.Equal((216, 64), (labelled.ProductCount, f.Soup.GridLayoutInStorage.productCount));
        // The shelf already holds the game's 64 soup, so PerformRestock reports false.
        Assert.False(new RestockDisplay { TargetDisplaySlot = shelf }.PerformRestock());
        // A null slot is rejected rather than throwing.
        Assert.False(restocker.IsDisplaySlotValid(null));
    }

    [Fact]
    public void Search_GainsPalletSlotsWithRoomOnce()
    {
        var slots = f.Place(GameFixture.Pallet);
        // Water fits 6 to a pallet slot: room holds 5, labelled holds none but carries the water
        // label, and full holds 6.
        var (room, labelled, full, shelf) = (slots[0], slots[1], slots[2], f.Place(GameFixture.Shelf)[0]);
        room.SpawnProduct(3, 5);
        labelled.SetLabel(3);
        full.SpawnProduct(3, 6);
        shelf.SpawnProduct(3, 4);
        var search = new GameObject("Clerk").AddComponent<SearchHandler>();
        var refill = search.GetDisplaySlotsRequiredRefill(3);
        // Single rather than Contains checks that each slot with room appears exactly once.
        Assert.Single(refill, room);
        Assert.Single(refill, labelled);
        Assert.DoesNotContain(full, refill);
        Assert.DoesNotContain(shelf, refill);
        Assert.Contains(room, search.GetDisplaySlotsRequiredRefillWithoutCondition());
        Assert.Contains(room, search.SearchDisplays(3));
        // Asking for a different product leaves the water slot out.
        Assert.DoesNotContain(room, search.GetDisplaySlotsRequiredRefill(1));

        var box = new GameObject("Box").AddComponent<Box>();
        box.Data.ProductID = 3;
        // For a box, the empty labelled slot is expected ahead of the part-filled one, and the
        // full slot and the shelf are dropped.
        Assert.Equal([labelled, room], search.SearchBestFitDisplaySlotsForRestock(box, List(room, labelled, full, shelf)));
        var rack = new GameObject("Rack").AddComponent<RackSlot>();
        rack.Data.ProductID = 3;
        // From a rack slot of water, only the part-filled slot is offered; the full slot and the
        // shelf are dropped.
        Assert.Equal([room], search.SearchBestFitDisplaySlotsForRestock(rack, List(room, full, shelf)));
        box.Data.ProductID = 0;
        // Product 0 gives null, not an empty list.
        Assert.Null(search.SearchBestFitDisplaySlotsForRestock(box, List(room)));
    }

    [Fact]
    public void LabelIcon_ShowsStockedElseLabelledProductElseHides()
    {
        var slot = f.Place(GameFixture.Pallet)[0];
        var icon = slot.transform.Find("PalletLabelIcon").GetComponent<Renderer>();
        // A label alone shows the labelled product's icon through the material's _BaseMap.
        slot.SetLabel(2);
        Assert.Equal((true, f.Soup.ProductIcon.texture), (icon.enabled, icon.sharedMaterial.GetTexture("_BaseMap")));
        // Stock wins over the label: with a soup label and cereal units, the icon shows cereal.
        slot.SpawnProduct(1, 3);
        Assert.Equal((true, f.Cereal.ProductIcon.texture), (icon.enabled, icon.sharedMaterial.GetTexture("_BaseMap")));
        slot.Clear();
        // Clearing the slot hides the icon.
        Assert.False(icon.enabled);
        // The label data is written directly, and after the label's ClearLabel call the icon is
        // expected to read that data and show water.
        slot.Data.HasLabel = true;
        slot.Data.FirstItemID = 3;
        slot.GetComponentInChildren<Label>(true).ClearLabel();
        Assert.Equal((true, f.Water.ProductIcon.texture), (icon.enabled, icon.sharedMaterial.GetTexture("_BaseMap")));
    }

    [Fact]
    public void DebugLogging_WritesDumpsAndEachChangedDecisionOnlyWhileOn()
    {
        // NoShelfLog comes from the first Awake, with DebugLogging off, and AwakeLog from the
        // second, with it on, so only the second carries the dumps.
        Assert.DoesNotContain("PrefabPool:", f.NoShelfLog);
        Assert.Contains("PrefabPool: Photon.Pun.DefaultPool", f.AwakeLog);
        Assert.Contains("Furniture 1: 'SingleShelf' type=DisplaySO sub=Shelves main=True", f.AwakeLog);
        Assert.Contains("  DisplaySlot_0 pos=(0.00, 0.10, 0.00)", f.AwakeLog);
        Assert.Contains("Renderer 'WeightIcon' enabled=True", f.AwakeLog);
        var slot = f.Place(GameFixture.Pallet)[3];
        slot.SpawnProduct(2, 4);
        // Only log text written after this mark is examined.
        var mark = f.Log.Length;
        _ = slot.Full;
        Assert.DoesNotContain("[trace]", f.Log[mark..]);
        // Logging is on only around these reads and is turned off in finally, because the fixture
        // and its setting are shared by every test in the collection.
        Plugin.DebugLogging.Value = true;
        try
        {
            // Of two reads at the same count of 4, only one should be traced; removing a unit
            // drops the count to 3, so the read after it is traced again.
            _ = slot.Full;
            _ = slot.Full;
            slot.RemoveProduct();
            _ = slot.Full;
        }
        finally { Plugin.DebugLogging.Value = false; }
        // Only trace lines for this slot, named PalletSlot_3, are counted.
        var traces = f.Log[mark..].Split('\n').Where(l => l.Contains("[trace] DisplaySlot.get_Full PalletSlot_3")).ToArray();
        Assert.Equal(2, traces.Length);
        Assert.Contains("count 3", traces[1]);
    }
}
