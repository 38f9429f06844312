/*
 * Tests the plug-in's branches and failure paths: the bench's distance, ward and item checks, a
 * crafting press whose patches change or is cancelled, stations other than the bench, and
 * inscriptions on worn armor, including when the armor holds and who wears it. Each test builds a
 * scene with Fresh, Place, Give and Wear from Play, then drives frames and the GUI and checks the
 * inventory, the item data or the logged text. The tests share the "World" collection, so they
 * don't run in parallel over the static scene. A test that changes shared item data puts it back
 * before it ends.
 */
using System.Linq;
using HarmonyLib;
using SolreTec.ArmorInscriptions;
using UnityEngine;
using Xunit;
using static Play;
using Object = UnityEngine.Object;

/// <summary>
/// The branches and error paths that the jobs rest on.
/// </summary>
[Collection("World")]
public class BranchTests
{
  [Fact]
  public void Bench_opens_only_near_without_a_foreign_ward_and_closes_on_death()
  {
    Fresh();
    var bench = Place<Bench>("OCT_InscriptionBench", Vector3.zero);
    var patch = Give("OCT_Inscription_builder");
    // At 6.1 units from the bench at the origin, Interact is refused; back at the origin, the
    // later calls are within reach.
    Me.transform.position = new Vector3(0f, 0f, 6.1f);
    Assert.False(bench.Interact(Me, false, false));
    Me.transform.position = Vector3.zero;
    var ward = new GameObject("guard_stone", typeof(PrivateArea)).GetComponent<PrivateArea>();
    ward.m_owner = Me.m_playerID;
    Assert.True(bench.UseItem(Me, patch));
    Gui.Hide();
    // Another owner makes the ward foreign, so the bench refuses to open until the ward is
    // destroyed.
    ward.m_owner = 2;
    Assert.False(bench.Interact(Me, false, false));
    Object.Destroy(ward.gameObject);
    Assert.False(bench.UseItem(Me, Give("Flint")));
    Assert.True(bench.Interact(Me, false, false));
    Me.m_health = 0f;
    Frames(1);
    Assert.False(InventoryGui.IsVisible());
  }

  [Fact]
  public void Apply_is_refused_once_the_patches_move_or_the_press_is_cancelled()
  {
    Fresh();
    var bench = Place<Bench>("OCT_InscriptionBench", Vector3.zero);
    var legs = Give("ArmorLeatherLegs"); var patch = Give("OCT_Inscription_runner");
    var craft = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
    bench.Interact(Me, false, false);
    Gui.OnCraftPressed();
    // Removing the patch after the press means the crafting timer ends on a changed inventory, and
    // the apply is refused with the logged message.
    Me.GetInventory().GetAllItems().Remove(patch);
    Assert.Contains("Armor or patches changed. Nothing was applied.", Said(() => Frames(22)));
    Me.GetInventory().GetAllItems().Add(patch); Frames(1);
    Gui.OnCraftPressed(); Gui.OnCraftCancelPressed();
    Assert.Contains("Nothing was applied.", Said(() => craft.Invoke(Gui, new object[] { Me })));
    // Hiding the GUI after a press also cancels it: the direct DoCrafting call leaves the legs
    // without the inscription and the patch stack at 1.
    Gui.OnCraftPressed(); Gui.Hide();
    craft.Invoke(Gui, new object[] { Me });
    Assert.False(Rules.Has(legs.m_customData, "runner"));
    Assert.Equal(1, patch.m_stack);
  }

  [Fact]
  public void Other_stations_craft_as_before()
  {
    Fresh();
    var workbench = Place<CraftingStation>("piece_workbench", Vector3.zero);
    Give("DeerHide", 4);
    Me.SetCraftingStation(workbench); Gui.Show(null, 3);
    Assert.Equal("ArmorLeatherLegs", Gui.m_recipeName.text);
    Gui.OnCraftPressed(); Frames(22);
    Assert.Equal(0, Me.GetInventory().CountItems("Deer hide"));
    Assert.Single(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "ArmorLeatherLegs");
  }

  [Fact]
  public void Inscriptions_work_only_for_the_local_player_on_armor_that_holds()
  {
    Fresh();
    var legs = Wear("ArmorLeatherLegs", "runner");
    Assert.True(Effects.Active(Me, "runner"));
    Assert.False(Effects.Active(Me, "leaper"));
    legs.m_durability = 0f;
    Assert.False(Effects.Active(Me, "runner"));
    legs.m_shared.m_useDurability = false;
    // The finally puts m_useDurability back, so a failed assert doesn't leave the item data
    // changed for later tests.
    try { Assert.True(Effects.Active(Me, "runner")); } finally { legs.m_shared.m_useDurability = true; }
    var other = new GameObject("Other", typeof(Player)).GetComponent<Player>();
    other.m_legItem = legs;
    Assert.False(Effects.Active(other, "runner"));
  }

  [Fact]
  public void Built_plain_and_full_chests_keep_their_loot()
  {
    ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
    Container Spawn(string prefab, System.Action<Container> before)
    {
      var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), ZNetScene.instance.GetPrefab(prefab).transform.parent);
      // Instantiating under the prefab's parent gives no Awake while that parent is inactive, so
      // "before" edits the chest first; SetParent(null) then activates it.
      before(go.GetComponent<Container>()); go.transform.SetParent(null, false);
      return go.GetComponent<Container>();
    }
    // Picks the first seed from 0 to 999 whose first Range(0, 100) is below 7, and each chest is
    // made right after re-seeding, so all three see that same first roll.
    int seed = Enumerable.Range(0, 1000).First(s => { UnityEngine.Random.InitState(s); return UnityEngine.Random.Range(0, 100) < 7; });
    UnityEngine.Random.InitState(seed);
    var built = Spawn("TreasureChest_deepnorth", c => c.GetComponent<Piece>().m_creator = 1);
    UnityEngine.Random.InitState(seed);
    var plain = new GameObject("piece_chest_wood", typeof(ZNetView), typeof(Container)).GetComponent<Container>();
    UnityEngine.Random.InitState(seed);
    // A 1 by 1 chest with only Flint makes the treasure patch fail, and the error goes to the log
    // instead of being thrown.
    string said = Said(() => Spawn("TreasureChest_deepnorth", c => { c.m_width = 1; c.m_height = 1; c.m_defaultItems = new[] { "Flint" }; }));
    Assert.Contains("[Error  :Armor Inscriptions] System.InvalidOperationException: Treasure patch skipped", said);
    foreach (var chest in new[] { built, plain }) Assert.All(chest.GetInventory().GetAllItems(), i => Assert.Null(Plugin.PatchId(i)));
    Assert.False(built.GetComponent<ZNetView>().GetZDO().GetBool(ChestDrops.Rolled));
    Assert.False(plain.GetComponent<ZNetView>().GetZDO().GetBool(ChestDrops.Rolled));
  }
}
