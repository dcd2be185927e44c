using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PalletDisplay;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>
/// Does the loader's and the game's start once per process, as the plug-in's statics need: loads the
/// plug-in in a game folder whose settings file sets SlotColumns = 9 and gives the large slot pallet
/// the checkout's id, awakens the catalogue once without its shelf and then as the game does, with
/// DebugLogging on. The console, where the log goes, is kept.
/// </summary>
public sealed class GameFixture
{
    public const string Pallet = "PalletDisplay_1default", Large = "PalletDisplayLargeSlot_1default", Shelf = "SingleShelf_1default";
    private readonly StringWriter m_Console = new();

    public GameFixture()
    {
        Folder = Path.Combine(Path.GetTempPath(), "PalletDisplayTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Layout]\nSlotColumns = 9\n\n[Large Slot Pallet]\nFurnitureId = 2\n");
        Directory.SetCurrentDirectory(Folder);
        Console.SetOut(TextWriter.Synchronized(m_Console));
        new Plugin().Load();
        LoadLog = Log;

        var noShelf = new Harmony("tests.noshelf");
        noShelf.Patch(AccessTools.Method(typeof(IDManager), nameof(IDManager.Awake)),
            postfix: new HarmonyMethod(typeof(GameFixture), nameof(WithoutShelves)) { priority = Priority.First });
        Manager = new GameObject("IDManager").AddComponent<IDManager>();
        Manager.Awake();
        NoShelfLog = Log[LoadLog.Length..];
        NoShelfRegistered = Manager.m_Furnitures.Count(f => f.ID == 2090);
        noShelf.UnpatchAll("tests.noshelf");

        typeof(PalletFactory).GetField("s_Tried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Plugin.DebugLogging.Value = true;
        Manager.Awake();
        Plugin.DebugLogging.Value = false;
        AwakeLog = Log[(LoadLog.Length + NoShelfLog.Length)..];
    }

    public string Folder { get; }
    public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.PLUGIN_GUID + ".cfg");
    public IDManager Manager { get; }
    public string LoadLog { get; }
    public string NoShelfLog { get; }
    public int NoShelfRegistered { get; }
    public string AwakeLog { get; }
    public string Log => m_Console.ToString();

    public ProductSO Cereal => Manager.ProductSO(1);
    public ProductSO Soup => Manager.ProductSO(2);
    public ProductSO Water => Manager.ProductSO(3);

    /// <summary>Places a furniture through the network pool and activates it, as the game does.</summary>
    public DisplaySlot[] Place(string prefab, float x = 0, float z = 0)
    {
        var go = PhotonNetwork.PrefabPool.Instantiate("Furnitures/" + prefab, new Vector3(x, 0, z), Quaternion.identity);
        go.SetActive(true);
        return go.GetComponent<Display>().m_DisplaySlots.ToArray();
    }

    private static void WithoutShelves(IDManager __instance)
    {
        var others = __instance.m_Furnitures.Where(f => f.DisplaySubType != DisplaySubType.Shelves).ToList();
        __instance.m_Furnitures = new();
        foreach (var f in others) __instance.m_Furnitures.Add(f);
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
