/*
 * Checks the plug-in's rules as plain functions of their inputs, with no scene or player involved.
 * Most cases sit on a range edge (tier 0, 1, 7 and 8, roll equal to tier, null input), so a
 * shifted bound fails at once. Only the override and prefab cases touch shared state, and they use
 * names that no other fact uses.
 */
using System;
using System.Collections.Generic;
using SolreTec.ArmorInscriptions;
using UnityEngine;
using Xunit;

/// <summary>
/// The plain rules under the jobs.
/// </summary>
public class RuleTests
{
  [Fact]
  public void Patch_cost_is_the_tier_but_one_for_tool_inscriptions()
  {
    // An armor inscription costs its tier in patches. Builder and cultivator cost 1 at any tier. A
    // tier outside 1 to 7, or an unknown id such as swimmer, costs 0.
    Assert.Equal(4, Rules.PatchCost("runner", 4));
    Assert.Equal(1, Rules.PatchCost("builder", 7));
    Assert.Equal(1, Rules.PatchCost("cultivator", 5));
    Assert.Equal(0, Rules.PatchCost("runner", 0));
    Assert.Equal(0, Rules.PatchCost("runner", 8));
    Assert.Equal(0, Rules.PatchCost("swimmer", 3));
  }

  [Fact]
  public void Only_the_value_1_counts_as_stored()
  {
    // Runner is stored under oct_armor_inscription_runner_v1, and only the exact string "1"
    // counts. "true", another id's key and a null dictionary all read as absent.
    Assert.True(Rules.Has(new Dictionary<string, string> { { "oct_armor_inscription_runner_v1", "1" } }, "runner"));
    Assert.False(Rules.Has(new Dictionary<string, string> { { Rules.Key("runner"), "true" } }, "runner"));
    Assert.False(Rules.Has(new Dictionary<string, string> { { Rules.Key("leaper"), "1" } }, "runner"));
    Assert.False(Rules.Has(null, "runner"));
  }

  [Fact]
  public void TryApply_marks_the_item_only_when_a_patch_is_consumed()
  {
    var data = new Dictionary<string, string>();
    // The consume callback already sees the mark, so TryApply writes the key before it calls
    // consume.
    Assert.True(Rules.TryApply(data, "runner", true, true, () => Rules.Has(data, "runner")));
    // An inscription that is already stored returns false without calling consume.
    Assert.False(Rules.TryApply(data, "runner", true, true, () => throw new Exception("consumed twice")));
    var old = new Dictionary<string, string> { { Rules.Key("leaper"), "0" } };
    // When consume returns false, the earlier value "0" is put back instead of being overwritten.
    Assert.False(Rules.TryApply(old, "leaper", true, true, () => false));
    Assert.Equal("0", old[Rules.Key("leaper")]);
    // An exception from consume passes through, and the newly written key is removed again.
    Assert.Throws<InvalidOperationException>(() => Rules.TryApply(data, "leaper", true, true, () => throw new InvalidOperationException()));
    Assert.False(data.ContainsKey(Rules.Key("leaper")));
    Func<bool> never = () => throw new Exception("consumed");
    // If either flag is false, or the id is unknown, or the dictionary is null, consume is never
    // called.
    Assert.False(Rules.TryApply(data, "leaper", false, true, never));
    Assert.False(Rules.TryApply(data, "leaper", true, false, never));
    Assert.False(Rules.TryApply(data, "swimmer", true, true, never));
    Assert.False(Rules.TryApply(null, "leaper", true, true, never));
  }

  [Fact]
  public void Price_follows_Eikthyr_and_tools_map_to_their_inscription()
  {
    // The price is 0 until defeated_eikthyr is set and 500 after it.
    Assert.Equal(0, Rules.Price(key => false));
    Assert.Equal(500, Rules.Price(key => key == "defeated_eikthyr"));
    Assert.Equal("builder", Rules.ToolInscription("Hammer"));
    Assert.Equal("cultivator", Rules.ToolInscription("Hoe"));
    // Both Hoe and Cultivator map to cultivator. A tool with no inscription, such as Pickaxe,
    // gives null.
    Assert.Equal("cultivator", Rules.ToolInscription("Cultivator"));
    Assert.Null(Rules.ToolInscription("Pickaxe"));
  }

  [Fact]
  public void Armor_tiers_ignore_case_and_overrides_take_1_to_7_trimmed()
  {
    // Tier lookup ignores case. An unknown name or null costs 0.
    Assert.Equal(4, ArmorTiers.Cost("armorpaddedcuirass"));
    Assert.Equal(1, ArmorTiers.Cost("HelmetHat10"));
    Assert.Equal(0, ArmorTiers.Cost("ArmorTunic11"));
    Assert.Equal(0, ArmorTiers.Cost(null));
    // Override trims the name and accepts only tiers 1 to 7. Rejected calls return false and keep
    // the earlier 7.
    Assert.True(ArmorTiers.Override(" HelmetRuleTest ", 7));
    Assert.Equal(7, ArmorTiers.Cost("helmetruletest"));
    Assert.False(ArmorTiers.Override("HelmetRuleTest", 0));
    Assert.False(ArmorTiers.Override("HelmetRuleTest", 8));
    Assert.False(ArmorTiers.Override(" ", 3));
    Assert.Equal(7, ArmorTiers.Cost("HelmetRuleTest"));
  }

  [Fact]
  public void Plan_takes_stacks_greedily_or_nothing()
  {
    // Needing 6 from stacks 3, 5, 2 takes 3 from the first stack and 3 from the second. Needing 11
    // from only 10 gives null, as do a need of 0 and any negative stack.
    Assert.Equal(new[] { 3, 3, 0 }, ArmorTiers.Plan(new[] { 3, 5, 2 }, 6));
    Assert.Null(ArmorTiers.Plan(new[] { 3, 5, 2 }, 11));
    Assert.Null(ArmorTiers.Plan(new[] { 3 }, 0));
    Assert.Null(ArmorTiers.Plan(new[] { 3, -1 }, 2));
  }

  [Fact]
  public void Chest_names_lose_clone_and_number_suffixes()
  {
    // (Clone) and " (n)" suffixes are stripped again and again and the result is trimmed. "(old)"
    // stays because it is not a number.
    Assert.Equal("TreasureChest_swamp", ChestPolicy.Normalize(" TreasureChest_swamp(Clone) (1)(Clone) "));
    Assert.Equal("TreasureChest_swamp (old)", ChestPolicy.Normalize("TreasureChest_swamp (old)(Clone)"));
    Assert.Equal("", ChestPolicy.Normalize(null));
  }

  [Fact]
  public void Chest_tier_comes_from_the_highest_keyword_else_the_clamped_biome()
  {
    // The highest keyword wins, so deepnorth 7 beats swamp, and case and (Clone) do not matter.
    // trollcave forces 1 whatever the biome. Without a keyword the biome is clamped to 1 to 7.
    // Names that are not treasure chests give 0.
    Assert.Equal(7, ChestPolicy.Tier("TreasureChest_swamp_deepnorth", 1));
    Assert.Equal(6, ChestPolicy.Tier("treasurechest_CHARRED(Clone)", 1));
    Assert.Equal(1, ChestPolicy.Tier("TreasureChest_trollcave", 5));
    Assert.Equal(5, ChestPolicy.Tier("TreasureChest_dungeon", 5));
    Assert.Equal(1, ChestPolicy.Tier("TreasureChest_dungeon", 0));
    Assert.Equal(7, ChestPolicy.Tier("TreasureChest_dungeon", 9));
    Assert.Equal(0, ChestPolicy.Tier("piece_chest_swamp", 2));
  }

  [Fact]
  public void A_patch_wins_when_the_roll_is_below_the_tier_after_Eikthyr()
  {
    // The roll must be strictly below the tier: 2 against 3 wins and 3 does not. No Eikthyr, a
    // tier outside 1 to 7, or a negative roll never wins.
    Assert.True(ChestPolicy.PatchWins(3, 2, true));
    Assert.False(ChestPolicy.PatchWins(3, 3, true));
    Assert.False(ChestPolicy.PatchWins(3, 0, false));
    Assert.False(ChestPolicy.PatchWins(0, 0, true));
    Assert.False(ChestPolicy.PatchWins(8, 0, true));
    Assert.False(ChestPolicy.PatchWins(7, -1, true));
    Assert.False(ChestPolicy.PatchWins(101, 100, true));
  }

  [Fact]
  public void Extensions_allow_tiers_by_rack_and_tools()
  {
    // Up to tier 3 needs nothing and tiers 4 to 5 need the rack. Tiers 6 to 7 need the rack and
    // the tools, and the tools alone never stand in for the rack.
    Assert.True(ExtensionRules.Allows(3, false, false));
    Assert.False(ExtensionRules.Allows(4, false, true));
    Assert.True(ExtensionRules.Allows(5, true, false));
    Assert.False(ExtensionRules.Allows(6, true, false));
    Assert.True(ExtensionRules.Allows(7, true, true));
    Assert.False(ExtensionRules.Allows(0, true, true));
    Assert.False(ExtensionRules.Allows(8, true, true));
  }

  [Fact]
  public void Titles_and_slots_follow_the_id()
  {
    // Most titles add "'s" but tidewalker does not, and an empty id throws.
    Assert.Equal("Runner's Inscription", Plugin.Title("runner"));
    Assert.Equal("Tidewalker Inscription", Plugin.Title("tidewalker"));
    Assert.ThrowsAny<Exception>(() => Plugin.Title(""));
    Assert.Equal("leg armor", Plugin.Slot("leaper"));
    Assert.Equal("helmet", Plugin.Slot("snorkel"));
    Assert.Equal("body armor", Plugin.Slot("cultivator"));
  }

  [Fact]
  public void Inscriptions_fit_only_their_armor_slot()
  {
    // Builds an item whose only set field is its type, so the check depends on the slot alone.
    ItemDrop.ItemData Armor(ItemDrop.ItemData.ItemType type) { var item = new ItemDrop.ItemData(); item.m_shared.m_itemType = type; return item; }
    Assert.True(Plugin.Compatible(Armor(ItemDrop.ItemData.ItemType.Helmet), "snorkel"));
    Assert.True(Plugin.Compatible(Armor(ItemDrop.ItemData.ItemType.Legs), "runner"));
    Assert.True(Plugin.Compatible(Armor(ItemDrop.ItemData.ItemType.Chest), "builder"));
    Assert.False(Plugin.Compatible(Armor(ItemDrop.ItemData.ItemType.Chest), "runner"));
    Assert.False(Plugin.Compatible(Armor(ItemDrop.ItemData.ItemType.Chest), "swimmer"));
    // A null shared part or a null item gives false instead of throwing.
    Assert.False(Plugin.Compatible(new ItemDrop.ItemData { m_shared = null }, "builder"));
    Assert.False(Plugin.Compatible(null, "builder"));
  }

  [Fact]
  public void Patch_id_comes_from_the_drop_prefab_name()
  {
    var patch = new GameObject("OCT_Inscription_snorkel");
    // The id is the prefab name after OCT_Inscription_, but only for known ids, so swimmer gives
    // null.
    Assert.Equal("snorkel", Plugin.PatchId(new ItemDrop.ItemData { m_dropPrefab = patch }));
    Assert.Null(Plugin.PatchId(new ItemDrop.ItemData { m_dropPrefab = new GameObject("OCT_Inscription_swimmer") }));
    UnityEngine.Object.Destroy(patch);
    // Once the prefab has been destroyed, the Unity null check makes PatchId return null.
    Assert.Null(Plugin.PatchId(new ItemDrop.ItemData { m_dropPrefab = patch }));
    Assert.Null(Plugin.PatchId(null));
  }
}
