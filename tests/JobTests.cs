/*
 * Drives the plug-in end to end through xUnit facts that share the "World" collection, so they run
 * one after another and never in parallel over the same scene and player. Each fact builds its own
 * setup with the statically imported Play helpers, then acts through the game's own entry points
 * such as Interact, UseItem, OnCraftPressed and the stamina-spending calls. It asserts on
 * inventories, item custom data, GUI text and stamina. The four private helpers read the crafting
 * panel's recipe rows by reflection, so a fact can find and select a row by its visible label.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using SolreTec.ArmorInscriptions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Play;
using Object = UnityEngine.Object;

/// <summary>
/// One test a job of the plug-in, each run as a player would in the stand-in world.
/// </summary>
[Collection("World")]
public class JobTests
{
  /// <summary>
  /// Counts patch items, not stacks: every item for which Plugin.PatchId gives an id adds its
  /// m_stack, so one stack of 3 runner patches plus one of 2 counts as 5.
  /// </summary>
  static int Patches(Inventory inventory) { return inventory.GetAllItems().Where(i => Plugin.PatchId(i) != null).Sum(i => i.m_stack); }
  /// <summary>
  /// Reads the private m_availableRecipes list through Harmony's AccessTools. The array is a
  /// snapshot taken at call time, so facts call Rows again after frames pass instead of keeping an
  /// older array.
  /// </summary>
  static InventoryGui.RecipeDataPair[] Rows() { return ((IEnumerable)AccessTools.Field(typeof(InventoryGui), "m_availableRecipes").GetValue(Gui)).Cast<InventoryGui.RecipeDataPair>().ToArray(); }
  /// <summary>
  /// The label is the TMP_Text on the row's "name" child; the facts below expect it in the form
  /// "armor — inscription title".
  /// </summary>
  static string Label(InventoryGui.RecipeDataPair row) { return row.InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().text; }
  /// <summary>
  /// A label that is not listed gives index -1, which is passed to SetRecipe as is. One frame runs
  /// before the caller reads the description or the craft button.
  /// </summary>
  static void Select(string label) { Gui.SetRecipe(System.Array.FindIndex(Rows(), r => Label(r) == label)); Frames(1); }

  [Fact]
  public void Load_reads_overrides_applies_every_patch_and_unloads()
  {
    // ArmorTunic1 costs 5 only through a loaded override. The two log lines show that an override
    // with no value and one with 9, outside the 1 to 7 range that ArmorTiers.Override accepts,
    // were both rejected.
    Assert.Equal(5, ArmorTiers.Cost("ArmorTunic1"));
    Assert.Contains("Invalid armor tier override: ArmorTunic2", Loaded.Log);
    Assert.Contains("Invalid armor tier override: ArmorTunic3=9", Loaded.Log);
    Assert.Contains("[Info   :Armor Inscriptions] Armor Inscriptions 0.5.2", Loaded.Log);
    // The number of patch classes in the plug-in assembly must equal the number of methods patched
    // under Plugin.Guid. A patch class that failed to apply lowers the second count.
    int patches = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
    Assert.Equal(patches, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
    // Destroying the plug-in component must remove every patch it owns. The finally block
    // re-creates it on a new BepInEx_Manager object, so later facts in the collection run patched
    // even if the assert fails.
    Object.Destroy(Loaded.Plugin);
    try { Assert.False(Harmony.HasAnyPatches(Plugin.Guid)); }
    finally { Loaded.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }
  }

  [Fact]
  public void Register_adds_six_patches_and_three_pieces_once()
  {
    var scraps = ObjectDB.instance.GetItemPrefab("LeatherScraps");
    // Each inscription id gets one item prefab, named OCT_Inscription_ plus the id, that stacks to
    // 20, has a 64-pixel icon and uses the very same mesh object as the leather scraps.
    foreach (var id in Rules.Ids)
    {
      var item = ObjectDB.instance.GetItemPrefab("OCT_Inscription_" + id); var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
      Assert.Equal(Plugin.Title(id), shared.m_name);
      Assert.StartsWith("Apply to " + Plugin.Slot(id) + ". " + Plugin.Benefit(id), shared.m_description);
      Assert.Equal(20, shared.m_maxStackSize);
      Assert.Equal(64, shared.m_icons[0].texture.width);
      Assert.Same(scraps.GetComponentInChildren<MeshFilter>(true).sharedMesh, item.GetComponentInChildren<MeshFilter>(true).sharedMesh);
    }
    // Borrowing the scraps' mesh must leave the scraps item's own name as it was.
    Assert.Equal("Leather scraps", scraps.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    var table = Hammer.m_pieces;
    // Single also fails if the bench was registered twice in the hammer's piece table.
    var bench = table.Single(p => p.name == "OCT_InscriptionBench");
    Assert.Equal(new[] { "20 Wood", "10 LeatherScraps", "5 DeerHide" }, bench.GetComponent<Piece>().m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
    Assert.Contains(table, p => p.name == "OCT_LeatherRack" && p.GetComponent<Piece>().m_resources.Length > 0);
    Assert.Contains(table, p => p.name == "OCT_StitchingTools" && p.GetComponent<Piece>().m_resources.Length > 0);
    var wear = bench.GetComponent<WearNTear>();
    // Every wear state of the bench must consist only of non-empty meshes named Combined.
    foreach (var visual in new[] { wear.m_new, wear.m_worn, wear.m_broken })
      Assert.All(visual.GetComponentsInChildren<MeshFilter>(true), f => Assert.True(f.name == "Combined" && f.sharedMesh.vertices.Length > 0));
    // The first thread roll, the unit box scaled to .2, is lowered from 1.16 onto the tabletop at 1.052.
    Assert.Equal(1.152f, wear.m_new.transform.Find("ThreadBundleA").localPosition.y, 3);
    // The Leather Rack's leather strips are closed and face out: no triangle edge runs twice the same way.
    foreach (var t in table.Single(p => p.name == "OCT_LeatherRack").GetComponent<WearNTear>().m_new.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh.triangles))
      Assert.Equal(t.Length, Enumerable.Range(0, t.Length).Select(i => (t[i], t[i - i % 3 + (i + 1) % 3])).Distinct().Count());
    // Raising the vanilla-prefabs event a second time must not register items or pieces again,
    // which is the "once" in the fact's name.
    int items = ObjectDB.instance.m_items.Count, pieces = table.Count;
    Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
    Assert.Equal(items, ObjectDB.instance.m_items.Count);
    Assert.Equal(pieces, table.Count);
  }

  [Fact]
  public void Hildir_sells_each_patch_once_after_Eikthyr()
  {
    // Haldor is spawned next to Hildir so the fact can show that the Eikthyr key changes only
    // Hildir's stock.
    var hildir = Object.Instantiate(ZNetScene.instance.GetPrefab("Hildir")).GetComponent<Trader>();
    var haldor = Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor")).GetComponent<Trader>();
    ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
    // Before Eikthyr Hildir offers a single item, so none of the patches are listed.
    Assert.Single(hildir.GetAvailableItems());
    ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
    // The stock is read twice after the key is set. The counts on the second read show that
    // repeated reads do not add the patches again.
    hildir.GetAvailableItems();
    var patches = hildir.GetAvailableItems().Where(t => t.m_prefab.name.StartsWith("OCT_Inscription_")).ToList();
    Assert.Equal(Rules.Ids.Length, patches.Select(t => t.m_prefab).Distinct().Count());
    Assert.Equal(Rules.Ids.Length, patches.Count);
    // 500 is what Rules.Price returns once defeated_eikthyr is set.
    Assert.All(patches, t => Assert.Equal(500, t.m_price));
    Assert.Single(haldor.GetAvailableItems());
  }

  [Fact]
  public void Treasure_chests_roll_once_at_tier_percent_after_Eikthyr()
  {
    Container Spawn() { return Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_deepnorth")).GetComponent<Container>(); }
    // A fixed seed makes the 1200 spawn rolls repeatable.
    UnityEngine.Random.InitState(7);
    ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
    Assert.All(Enumerable.Range(0, 200).Select(i => Spawn()), c => Assert.Equal(0, Patches(c.GetInventory())));
    ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
    var chests = Enumerable.Range(0, 1000).Select(i => Spawn()).ToList();
    var won = chests.Where(c => Patches(c.GetInventory()) == 1).ToList();
    // deepnorth is tier 7 in ChestPolicy.Tier, so about 7% of 1000 chests, around 70, should win.
    // 40 to 100 leaves margin for the seeded rolls.
    Assert.InRange(won.Count, 40, 100);
    Assert.All(chests, c => Assert.InRange(Patches(c.GetInventory()), 0, 1));
    // The won patch must also be written into the chest's stored items string, not only into the
    // live inventory.
    Assert.Contains("Inscription", won[0].GetComponent<ZNetView>().GetZDO().GetString("items"));
    // AddDefaultItems runs again on every chest. The total must not change, so a chest that has
    // already rolled never gains a second patch.
    chests.ForEach(c => c.AddDefaultItems());
    Assert.Equal(won.Count, chests.Sum(c => Patches(c.GetInventory())));
    chests.ForEach(c => Object.Destroy(c.gameObject));
  }

  [Fact]
  public void Using_a_patch_directly_points_to_the_bench()
  {
    Fresh();
    var patch = Give("OCT_Inscription_runner");
    // Using a patch from one's own inventory must show the bench hint and not the game's generic
    // "can't be used" message.
    var said = Said(() => Me.UseItem(Me.GetInventory(), patch, true));
    Assert.Contains("[Center] Use an Inscription Bench to apply this patch.", said);
    Assert.DoesNotContain("can't be used", said);
    var chest = Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_meadows")).GetComponent<Container>();
    // A patch still inside a chest inventory gets a different hint.
    Assert.Contains("Move the patch into your inventory first.", Said(() => Me.UseItem(chest.GetInventory(), patch, true)));
    var helmet = Give("HelmetLeather");
    // A helmet still equips and Flint still gives the usual refusal, so only patch items are
    // intercepted.
    Me.UseItem(Me.GetInventory(), helmet, true);
    Assert.Same(helmet, Me.m_helmetItem);
    Assert.Contains("Flint can't be used.", Said(() => Me.UseItem(Me.GetInventory(), Give("Flint"), true)));
  }

  [Fact]
  public void Tooltip_lists_stored_inscriptions_that_fit_the_slot()
  {
    Fresh();
    var legs = Give("ArmorLeatherLegs");
    // The legs hold both runner and snorkel, but snorkel belongs on helmets, so the tooltip lists
    // only Runner's Inscription.
    legs.m_customData[Rules.Key("runner")] = "1"; legs.m_customData[Rules.Key("snorkel")] = "1";
    var tip = ItemDrop.ItemData.GetTooltip(legs, 1, false, 1f);
    Assert.EndsWith("\n\n<color=#E5C36B>Inscriptions</color>\n<color=#E5C36B>Runner's Inscription</color> — Running costs no stamina.\nActive while equipped. Permanent on this item.", tip);
    var helmet = Give("HelmetLeather"); helmet.m_customData[Rules.Key("runner")] = "1";
    // Nothing stored on the helmet fits it, so its tooltip is only name and description, with no
    // Inscriptions block.
    Assert.Equal(helmet.m_shared.m_name + "\n" + helmet.m_shared.m_description, ItemDrop.ItemData.GetTooltip(helmet, 1, false, 1f));
  }

  [Fact]
  public void Bench_is_built_hovered_opened_and_closed_when_walking_away()
  {
    Fresh();
    // The bench is asked for at the origin and ends up standing at z = 2.
    var bench = Place<Bench>("OCT_InscriptionBench", Vector3.zero);
    Assert.Equal(2f, bench.transform.position.z);
    Assert.Same(bench.transform, bench.GetComponent<WearNTear>().m_new.transform.parent);
    Assert.Same(bench.transform, bench.GetComponent<CraftingStation>().m_connectionPoint);
    Assert.Equal(0, Me.GetInventory().GetAllItems().Count(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material));
    Me.UpdateHover();
    Assert.Same(bench.gameObject, Me.m_hovering);
    Assert.Equal("Inscription Bench\n[<color=yellow><b>E</b></color>] Apply armor inscriptions", bench.GetHoverText());
    // The call with its first flag set to true is refused. Only the plain press opens the panel.
    Assert.False(bench.Interact(Me, true, false));
    Assert.True(bench.Interact(Me, false, false));
    Assert.True(InventoryGui.IsVisible());
    Assert.Same(bench.GetComponent<CraftingStation>(), Me.GetCurrentCraftingStation());
    Frames(1);
    Assert.True(InventoryGui.IsVisible());
    // At z = 6.1 the player is 4.1 from the bench at z = 2. A single frame there closes the panel,
    // while a frame at the start position left it open.
    Me.transform.position = new Vector3(0f, 0f, 6.1f);
    Frames(1);
    Assert.False(InventoryGui.IsVisible());
  }

  [Fact]
  public void Applying_spends_the_patches_and_writes_the_inscription()
  {
    Fresh();
    var bench = Place<Bench>("OCT_InscriptionBench", Vector3.zero);
    // Three runner patches are given against a cost of 1 for leather legs, which the description
    // shows as "3 / 1".
    var legs = Give("ArmorLeatherLegs"); Give("OCT_Inscription_runner", 3);
    bench.Interact(Me, false, false);
    // One row appears for each inscription that fits leg armor, and no row for the helmet or body
    // ones.
    Assert.Equal(new[] { "ArmorLeatherLegs — Runner's Inscription", "ArmorLeatherLegs — Leaper's Inscription" }, Rows().Select(Label));
    var badge = Rows()[0].InterfaceElement.transform.Find("icon").Find("OCT_InscriptionBadge");
    Assert.Same(Plugin.Items["runner"].ItemDrop.m_itemData.GetIcon(), badge.GetComponent<Image>().sprite);
    Select("ArmorLeatherLegs — Runner's Inscription");
    Assert.Equal("Running costs no stamina.\n\nQuality: 1\n\nPatches: 3 / 1\n\nPermanent on this armor. Keeps quality, durability, enchantments, sockets and other inscriptions.", Gui.m_recipeDecription.text);
    Assert.True(Gui.m_craftButton.interactable);
    Gui.OnCraftPressed();
    // 22 frames are run so the craft completes and its message is captured.
    Assert.Contains("[Center] Runner's Inscription applied", Said(() => Frames(22)));
    Assert.Equal("1", legs.m_customData[Rules.Key("runner")]);
    Assert.Equal(2, Patches(Me.GetInventory()));
    // Applying must leave the quality at 1.
    Assert.Equal(1, legs.m_quality);
    Frames(1);
    // After one more frame the applied inscription has left the list.
    Assert.Equal(new[] { "ArmorLeatherLegs — Leaper's Inscription" }, Rows().Select(Label));
  }

  [Fact]
  public void Higher_tiers_need_the_tailoring_extensions_within_5m()
  {
    Fresh();
    var bench = Place<Bench>("OCT_InscriptionBench", Vector3.zero);
    var greaves = Give("ArmorPaddedGreaves"); var flametal = Give("ArmorFlametalLegs"); Give("OCT_Inscription_runner", 10);
    // Try resets the position before opening, so an earlier move cannot close the panel. It
    // presses craft even when the button is disabled, so a refused attempt must leave the armor
    // unchanged.
    void Try(string armor, string missing)
    {
      Me.transform.position = Vector3.zero; bench.Interact(Me, false, false); Select(armor + " — Runner's Inscription");
      Assert.Equal(missing == null, Gui.m_craftButton.interactable);
      if (missing != null) Assert.EndsWith("\n\n<color=orange>" + missing + " (within 5m).</color>", Gui.m_recipeDecription.text);
      Gui.OnCraftPressed(); Frames(22); Gui.Hide();
    }
    Try("ArmorPaddedGreaves", "Needs a Leather Rack");
    // This first rack is placed where it does not count, so the greaves stay refused and unmarked.
    Place<TailoringExtensions>("OCT_LeatherRack", new Vector3(0f, 0f, 6.01f));
    Try("ArmorPaddedGreaves", "Needs a Leather Rack");
    Assert.False(Rules.Has(greaves.m_customData, "runner"));
    // By ExtensionRules, tiers 4 and 5 need a rack and tiers 6 and 7 also need the tools. The rack
    // 3 m to the side therefore unlocks the greaves but not the flametal legs.
    Place<TailoringExtensions>("OCT_LeatherRack", new Vector3(3f, 0f, 0f));
    Try("ArmorFlametalLegs", "Needs Stitching Tools");
    Try("ArmorPaddedGreaves", null);
    Assert.True(Rules.Has(greaves.m_customData, "runner"));
    Place<TailoringExtensions>("OCT_StitchingTools", new Vector3(-3f, 0f, 0f));
    Try("ArmorFlametalLegs", null);
    Assert.True(Rules.Has(flametal.m_customData, "runner"));
    // All ten patches are spent by the two successful applications alone, so refused attempts
    // spent none.
    Assert.Equal(0, Patches(Me.GetInventory()));
  }

  [Fact]
  public void Worn_inscriptions_take_away_their_stamina_costs()
  {
    // The same checks run without and with the six inscriptions worn, so each cost is compared
    // against its plain value.
    foreach (bool worn in new[] { false, true })
    {
      Fresh();
      var bench = Place<Bench>("OCT_InscriptionBench", Vector3.zero);
      Wear("ArmorLeatherLegs", worn ? new[] { "runner", "leaper" } : new string[0]);
      Wear("HelmetLeather", worn ? new[] { "snorkel", "tidewalker" } : new string[0]);
      Wear("ArmorLeatherChest", worn ? new[] { "builder", "cultivator" } : new string[0]);
      // Cost starts stamina at 50 and returns how much was spent.
      float Cost(System.Action act) { Me.m_stamina = 50f; act(); return 50f - Me.m_stamina; }
      Me.m_run = true;
      Assert.Equal(worn ? 0f : 10f, Cost(() => Assert.True(Me.CheckRun(Vector3.forward, 1f))));
      Assert.Equal(worn ? 0f : 10f, Cost(() => Me.Jump()));
      Assert.Equal(worn ? 0f : 10f, Cost(() => Me.OnSwimming(Vector3.forward, 1f)));
      // With no stamina left, swimming takes 10 health without the inscriptions and none with
      // them.
      Me.m_stamina = 0f; Me.OnSwimming(Vector3.forward, 1f);
      Assert.Equal(worn ? 100f : 90f, Me.m_health);
      Me.m_moveDir = Vector3.forward; Me.UpdateSwimming(.1f);
      // Worn inscriptions raise the swim speed from 2 to 2.5.
      Assert.Equal(worn ? 2.5f : 2f, Me.m_velocity.magnitude, 3);
      Wear("Hammer");
      Assert.Equal(worn ? 0f : 5f, Cost(() => Me.Repair(Me.m_rightItem, bench.GetComponent<Piece>())));
      Assert.Equal(worn ? 0f : 5f, Cost(() => Press("Remove", () => Me.UpdatePlacement(true, .1f))));
      // The remove press destroyed the bench, so the Unity object now compares false.
      Assert.False(bench);
      Assert.Equal(worn ? 0f : 5f, Cost(() => Place<WearNTear>("wood_beam_1", Vector3.zero)));
      Wear("Hoe");
      Assert.Equal(worn ? 0f : 5f, Cost(() => Press("Attack", () => Me.UpdatePlacement(true, .1f))));
    }
  }

  [Fact]
  public void Hud_lifts_the_piece_health_bar()
  {
    // A freshly created Hud must place its piece health bar at y = 20.
    Assert.Equal(20f, new GameObject("Hud", typeof(Hud)).GetComponent<Hud>().m_pieceHealthRoot.anchoredPosition.y);
  }
}
