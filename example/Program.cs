/*
 * The start: does the mod loader's part (creates the plug-in, whose base class gives it its log and
 * settings, and calls Load) and the game's part (starts the catalogue, shows the shop entry and a
 * furniture box, places a pallet and a shelf through the network pool, stocks and labels slots,
 * runs a clerk's restock checks, coroutines and searches) on the stand-ins, printing each step.
 * The current folder is the game folder. Afterwards it runs itself again in other game folders:
 * up to the placing with SlotColumns = 3, and only the load with SlotColumns = 9 (out of range), both
 * with the large slot pallet off and DebugLogging on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PalletDisplay;
using Photon.Pun;
using SupermarketSimulator.Clerk;
using UnityEngine;
using UnityEngine.UI;
using SlotList = Il2CppSystem.Collections.Generic.List<DisplaySlot>;

/// <summary>
/// The one process plays both the mod loader and the game. Its first argument, when given, ends the
/// run early, so a rerun can check how the settings in another folder come out.
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        // The printed path is relative because the settings file is looked up under the current
        // directory, so each run reads the file of the folder it was started in.
        Step("1 Load (settings file " + Path.Combine("BepInEx", "config", Plugin.PLUGIN_GUID + ".cfg") + ")");
        var plugin = new Plugin();
        plugin.Load();
        Console.WriteLine($"Settings: SlotColumns={Plugin.SlotColumns.Value} SlotRows={Plugin.SlotRows.Value} MaxStackHeight={Plugin.MaxStackHeight.Value} " +
            $"MaxProductsPerSlot={Plugin.MaxProductsPerSlot.Value} LargeEnabled={Plugin.LargeEnabled.Value} DebugLogging={Plugin.DebugLogging.Value}");
        // A run started with "load" ends here, after the settings line, so it only shows the
        // values as loaded; ConfigEntry clamps a value to its range when the setting has one.
        if (args.Length > 0 && args[0] == "load") return;

        Step("2 Game start: IDManager.Awake");
        var manager = new GameObject("IDManager").AddComponent<IDManager>();
        // Awake must run before steps 3 and 4. It sets IDManager.s_Instance, which the shop entry
        // and the box ask, and it registers each furniture prefab with the network pool under
        // "Furnitures/" plus the prefab's name.
        manager.Awake();
        Console.WriteLine("m_Furnitures: " + string.Join(", ", manager.m_Furnitures.Select(f => $"{f.ID} {f.name}")));
        Console.WriteLine("m_Displays:   " + string.Join(", ", manager.m_Displays.Select(f => $"{f.ID} {f.name}")));

        Step("3 Furniture identity, shop entry and box");
        // FurnitureSO returns null for an ID that no entry in m_Furnitures has, so the 2090
        // lookups go through ?. and print empty quotes in that case. ID 1 is the single shelf that
        // Awake adds.
        Console.WriteLine($"FurnitureSO(2090): '{manager.FurnitureSO(2090)?.name}', name '{manager.FurnitureSO(2090)?.FurnitureName}'; FurnitureSO(1): '{manager.FurnitureSO(1).FurnitureName}'");
        var entry = new GameObject("ShopEntry").AddComponent<FurnitureSalesItem>();
        (entry.m_ProductNameText, entry.m_ProductIcon) = (entry.gameObject.AddComponent<Text>(), entry.gameObject.AddComponent<Image>());
        entry.Setup(2090);
        Console.WriteLine($"Shop entry 2090: '{entry.m_ProductNameText.text}', icon '{entry.m_ProductIcon.sprite?.name}'");
        var box = new GameObject("FurnitureBox").AddComponent<FurnitureBox>();
        box.m_ProductIconImage = box.gameObject.AddComponent<MeshRenderer>();
        // Naming the material lets the prints after each Setup show whether the renderer's shared
        // material was kept or swapped. The box's own icon goes into a property block, which
        // leaves the material as it is.
        box.m_ProductIconImage.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "BoxLabel" };
        box.m_ShelfIconImage = box.gameObject.AddComponent<Image>();
        box.Setup(2090);
        Console.WriteLine($"Box with 2090: material '{box.m_ProductIconImage.sharedMaterial.name}', image '{box.m_ShelfIconImage.sprite?.name}'");
        box.Setup(1);
        Console.WriteLine($"Box with 1:    material '{box.m_ProductIconImage.sharedMaterial.name}'");

        Step("4 Placing through the network pool");
        // The path is "Furnitures/" plus a prefab name, the key form that Awake registers.
        // activeSelf is printed because the objects are only switched on further down.
        var pallet = PhotonNetwork.PrefabPool.Instantiate("Furnitures/PalletDisplay_1default", new Vector3(2, 0, 3), Quaternion.Euler(0, 90, 0));
        Console.WriteLine($"Pallet: '{pallet.name}' active={pallet.activeSelf} at {pallet.transform.position}, id {pallet.GetComponent<Display>().m_ID}");
        // The result is checked for null before use, so a path the pool has no prefab for lets the
        // run go on.
        var large = PhotonNetwork.PrefabPool.Instantiate("Furnitures/PalletDisplayLargeSlot_1default", new Vector3(-2, 0, 3), Quaternion.identity);
        Console.WriteLine(large == null ? "Large slot path: null" : $"Large slot path: '{large.name}', id {large.GetComponent<Display>().m_ID}");
        var shelf = PhotonNetwork.PrefabPool.Instantiate("Furnitures/SingleShelf_1default", new Vector3(0, 0, -3), Quaternion.identity);
        Console.WriteLine($"Shelf: '{shelf.name}' active={shelf.activeSelf}");
        // Activation comes after instantiating, as PUN also does with the objects its prefab pool
        // hands out inactive.
        pallet.SetActive(true);
        shelf.SetActive(true);
        // The slot list is used by index further on: the first slot is stocked and the last is
        // only labelled.
        var slots = pallet.GetComponent<Display>().m_DisplaySlots;
        foreach (var s in slots)
            Console.WriteLine($"  {s.name} at {s.transform.localPosition}");
        // A rerun with any argument, "place" here, ends after the slot positions are printed.
        if (args.Length > 0) return;

        Step("5/6 Stocking: two products, one slot only labelled");
        var (cereal, soup) = (manager.ProductSO(1), manager.ProductSO(2));
        var (stocked, labelled, shelfSlot) = (slots[0], slots[slots.Length - 1], shelf.GetComponent<Display>().m_DisplaySlots[0]);
        // The catalogue gives cereal a layout count of 4 × 1 × 3 = 12, the limit that the restock
        // checks compare with, so 10 units leave room.
        stocked.SpawnProduct(cereal.ID, 10);
        labelled.SetLabel(soup.ID);
        // 1000 is far above soup's catalogue layout count of 8 × 2 × 4 = 64, so this slot shows
        // how the checks treat a slot asked to hold more than its limit.
        shelfSlot.SpawnProduct(soup.ID, 1000);
        Print(stocked);
        Print(labelled);
        Print(shelfSlot);
        Units(stocked);
        Units(shelfSlot);

        Step("7 Restocking");
        var restocker = new GameObject("Restocker").AddComponent<Restocker>();
        restocker.m_TargetDisplaySlot = stocked;
        Console.WriteLine($"Restocker checks on {stocked.name}: valid={restocker.IsDisplaySlotValid(stocked)} available={restocker.IsDisplaySlotAvailableToRestock(stocked)}; cereal layout count after: {cereal.GridLayoutInStorage.productCount}");
        // Each true step of PerformRestocking places one unit through its inner
        // _PlaceProducts_d__12, so the step count equals the units added. With 10 units and a
        // limit of 12 that would be 2 steps.
        var steps = Run(new Restocker._PerformRestocking_d__9(0) { __4__this = restocker });
        Console.WriteLine($"PerformRestocking: {steps} steps, {stocked.name} now {stocked.ProductCount}; cereal layout count after: {cereal.GridLayoutInStorage.productCount}");
        // The labelled slot holds no units yet. Run adds one per step until PerformRestock returns
        // false, so the steps again equal the units added.
        var task = new RestockDisplay { TargetDisplaySlot = labelled };
        steps = Run(new RestockDisplay._Run_d__7(0) { __4__this = task });
        Console.WriteLine($"RestockDisplay.Run: {steps} steps, {labelled.name} now {labelled.ProductCount}; soup layout count after: {soup.GridLayoutInStorage.productCount}");
        // A fresh task on the shelf slot returns false at once when that slot holds more than
        // soup's limit, because the validity check requires the count not to exceed it.
        Console.WriteLine($"RestockDisplay on the full shelf slot: PerformRestock={new RestockDisplay { TargetDisplaySlot = shelfSlot }.PerformRestock()}");
        Units(labelled);
        // This asks for 30 units, more than the slot was filled with, so the print after it shows
        // what taking more than a slot holds leaves behind.
        stocked.TakeProductFromDisplayBatched(30);
        Print(stocked);
        Print(labelled);

        Step("8 Clerk search");
        var search = new GameObject("Clerk").AddComponent<SearchHandler>();
        // Both searches look at every DisplaySlot in the scene. No catalogue product has ID 0, so
        // the second search shows the result for an ID that no slot holds.
        Console.WriteLine("GetDisplaySlotsRequiredRefill(1): " + Names(search.GetDisplaySlotsRequiredRefill(cereal.ID)));
        Console.WriteLine("GetDisplaySlotsRequiredRefill(0): " + Names(search.GetDisplaySlotsRequiredRefill(0)));
        // The candidates are the pallet's slots followed by the shelf's. The best-fit search gives
        // null instead of an empty list when none fits, and Names prints that as "null".
        var candidates = new SlotList();
        foreach (var s in slots.Concat(shelf.GetComponent<Display>().m_DisplaySlots)) candidates.Add(s);
        var cerealBox = new GameObject("Box").AddComponent<Box>();
        cerealBox.Data.ProductID = cereal.ID;
        Console.WriteLine("SearchBestFitDisplaySlotsForRestock(cereal box): " + Names(search.SearchBestFitDisplaySlotsForRestock(cerealBox, candidates)));

        Step("9 Label icon");
        Icon(stocked);
        Icon(labelled);
        labelled.Clear();
        Console.Write("after Clear: ");
        Icon(labelled);

        Step("10 Debug logging is " + (Plugin.DebugLogging.Value ? "on" : "off"));
        // A bool setting has no range, so this value is stored as given.
        Plugin.DebugLogging.Value = true;
        stocked.RemoveProduct();
        var full = stocked.Full;
        full = stocked.Full;
        Console.WriteLine($"Full asked twice with DebugLogging on (traced once): {full}");

        // The reruns come after everything else, and each waits for its child to exit, so their
        // outputs follow in order.
        RunAgain("SlotColumns = 3", "place");
        RunAgain("SlotColumns = 9", "load");
    }

    /// <summary>
    /// Starts this program again, up to the placing or only the load, in another game folder whose
    /// settings file holds the columns line, turns the large slot pallet off and DebugLogging on.
    /// </summary>
    private static void RunAgain(string columns, string until)
    {
        // Each mode gets its own fixed folder under the temp directory, reused from run to run.
        // The settings file is overwritten each time, so values saved by an earlier rerun don't
        // carry over.
        var folder = Path.Combine(Path.GetTempPath(), "PalletDisplayExample-" + until);
        var config = Path.Combine(folder, "BepInEx", "config");
        Directory.CreateDirectory(config);
        // The file holds only these three settings. Any other setting the plug-in binds is
        // missing, so binding it writes its default back into this file.
        File.WriteAllText(Path.Combine(config, Plugin.PLUGIN_GUID + ".cfg"),
            $"[Layout]\n{columns}\n\n[Large Slot Pallet]\nEnabled = false\n\n[Debug]\nDebugLogging = true\n");
        Step($"Again in {folder} with {columns}, Large Slot Pallet Enabled = false, DebugLogging = true, until {until}");
        // The working directory is what makes the rerun read this folder's settings file; the
        // argument decides where the rerun stops.
        using var again = Process.Start(new ProcessStartInfo(Environment.ProcessPath, until) { WorkingDirectory = folder });
        again.WaitForExit();
    }

    private static void Step(string title) => Console.WriteLine($"\n===== {title}");

    /// <summary>
    /// This drains a coroutine and counts the MoveNext calls that return true. The final false is
    /// not counted, so the results true, true, false give 2.
    /// </summary>
    private static int Run(System.Collections.IEnumerator coroutine)
    {
        var steps = 0;
        while (coroutine.MoveNext()) steps++;
        return steps;
    }

    private static void Print(DisplaySlot slot) =>
        Console.WriteLine($"{slot.m_Display.name}/{slot.name}: product {slot.ProductID} count {slot.ProductCount} label {slot.Data.HasLabel}, " +
            $"Full={slot.Full} CanRestockWith({slot.ProductID})={slot.CanRestockWith(slot.ProductID)} IsSlotRequiredFill={slot.IsSlotRequiredFill()}");

    private static void Units(DisplaySlot slot)
    {
        var units = slot.transform.Find("Products");
        // This shows the first three units and the last without repeats. With 2 units the indices
        // 0, 1, 2, 1 become 0, 1, and with no units the last index, -1, is dropped too.
        var shown = new[] { 0, 1, 2, units.childCount - 1 }.Distinct().Where(i => i >= 0 && i < units.childCount);
        Console.WriteLine($"{slot.m_Display.name}/{slot.name} units ({units.childCount}): " +
            string.Join(", ", shown.Select(i => $"#{i} {units.GetChild(i).localPosition}")));
    }

    /// <summary>
    /// A null list prints as "null" so it stays apart from an empty one, "[]".
    /// </summary>
    private static string Names(SlotList list) =>
        list == null ? "null" : "[" + string.Join(", ", list.Select(s => $"{s.m_Display.name}/{s.name}")) + "]";

    private static void Icon(DisplaySlot slot)
    {
        var icon = slot.transform.Find("PalletLabelIcon").GetComponent<Renderer>();
        // _BaseMap is the base texture property of the URP Lit shader, the same name the furniture
        // box uses for its icon.
        Console.WriteLine($"{slot.name} PalletLabelIcon: enabled={icon.enabled} texture '{icon.sharedMaterial.GetTexture("_BaseMap")?.name}'");
    }
}
