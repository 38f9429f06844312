using System;
using System.IO;
using System.Linq;
using SolreTec.ArmorInscriptions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony's patches and the plug-in's statics are process-wide: one load, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("World")]
public sealed class Loaded : ICollectionFixture<Loaded>
{
  public static Plugin Plugin;
  public static string Log;

  /// <summary>
  /// Loads the plug-in as the loader does, with a config file of its own, then starts the world.
  /// </summary>
  public Loaded()
  {
    var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inscriptions-" + Guid.NewGuid().ToString("N"), "BepInEx", "config"));
    File.WriteAllText(Path.Combine(config.FullName, Plugin.Guid + ".cfg"), "[Armor tiers]\nOverrides = ArmorTunic1=5,ArmorTunic2,ArmorTunic3=9\n");
    Directory.SetCurrentDirectory(config.Parent.Parent.FullName);
    Log = Play.Said(() => { Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>(); World.Start(); });
  }
}

/// <summary>
/// What a player does in the stand-in world.
/// </summary>
static class Play
{
  public static Player Me => Player.m_localPlayer;
  public static InventoryGui Gui => InventoryGui.instance;
  public static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

  public static string Said(Action act)
  {
    var old = Console.Out; var said = new StringWriter(); Console.SetOut(said);
    try { act(); } finally { Console.SetOut(old); }
    return said.ToString();
  }

  /// <summary>
  /// A new local player at the centre; the panel closed and what players built taken down.
  /// </summary>
  public static Player Fresh()
  {
    if (InventoryGui.IsVisible()) Gui.Hide();
    foreach (var piece in Object.FindObjectsOfType<Piece>().Where(p => p.IsPlacedByPlayer())) Object.Destroy(piece.gameObject);
    if (Me) Object.Destroy(Me.gameObject);
    return Player.m_localPlayer = new GameObject("Player", typeof(Player)).GetComponent<Player>();
  }

  public static ItemDrop.ItemData Give(string prefab, int amount = 1)
  {
    Assert.True(Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));
    return Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
  }

  public static ItemDrop.ItemData Wear(string prefab, params string[] ids)
  {
    var item = Give(prefab);
    foreach (var id in ids) item.m_customData[Rules.Key(id)] = "1";
    Me.UseItem(Me.GetInventory(), item, true);
    return item;
  }

  /// <summary>
  /// Stands at the spot with the piece's requirements and places it with the hammer, 2m ahead.
  /// </summary>
  public static T Place<T>(string prefab, Vector3 at) where T : Component
  {
    Me.transform.position = at;
    var table = Hammer;
    table.m_selectedPiece = table.m_pieces.FindIndex(p => p.name == prefab);
    foreach (var r in table.m_pieces[table.m_selectedPiece].GetComponent<Piece>().m_resources) Give(r.m_resItem.name, r.m_amount);
    Wear("Hammer");
    Press("Attack", () => Me.UpdatePlacement(true, .1f));
    return Object.FindObjectsOfType<T>().Last();
  }

  public static void Press(string button, Action act)
  {
    ZInput.m_buttonsDown.Add(button);
    try { act(); } finally { ZInput.m_buttonsDown.Clear(); }
  }

  public static void Frames(int count) { for (int i = 0; i < count; i++) Time.Step(.1f); }
}
