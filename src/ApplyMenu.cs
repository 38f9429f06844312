/*
 * Turns the crafting panel into an inscription menu while the local player stands at a Bench. The
 * Recipes patch swaps the recipe list for one generated Recipe per carried armor piece and
 * inscription kind, kept in Entries. Labels and Preview then rewrite the list rows and the detail
 * pane for those entries. A craft press goes through Start, which records the chosen entry in
 * pending, and Finish intercepts DoCrafting and applies only that pending entry. Hiding the GUI
 * calls Close to destroy the generated recipes, and Tick reruns the panel update after each
 * attempt.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Jotunn.Managers;

using TMPro;

namespace SolreTec.ArmorInscriptions
{
  internal static class ApplyMenu
  {
    /// <summary>
    /// Maps each generated recipe to its armor and kind; entries survive recipe list rebuilds until
    /// Close clears them.
    /// </summary>
    private static readonly Dictionary<Recipe, Entry> Entries = new Dictionary<Recipe, Entry>();
    /// <summary>
    /// Reflected handles to private game members: the selected recipe element, the displayed recipe
    /// elements and the inventory change notification taking two bools.
    /// </summary>
    private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed", new System.Type[] { typeof(bool), typeof(bool) });
    /// <summary>
    /// Entry accepted by the last craft press; Finish takes and clears it, and Cancel and Close
    /// also clear it, so one press applies at most once.
    /// </summary>
    private static Entry pending;
    /// <summary>
    /// Set after each attempt in Finish so that Tick refreshes the panel while the GUI is visible.
    /// </summary>
    private static bool refresh;
    internal sealed class Entry { internal Recipe Recipe; internal ItemDrop.ItemData Armor; internal string Kind; }
    /// <summary>
    /// Null item, missing drop prefab or an unlisted prefab name give tier 0.
    /// </summary>
    internal static int Tier(ItemDrop.ItemData item) { return item == null || !item.m_dropPrefab ? 0 : ArmorTiers.Cost(item.m_dropPrefab.name); }
    /// <summary>
    /// Callers treat a result of 0 as not applicable, so such pairs never get a recipe.
    /// </summary>
    internal static int Required(ItemDrop.ItemData item, string kind) { return Rules.PatchCost(kind, Tier(item)); }
    /// <summary>
    /// Null when there is no player, no station, or the station has no Bench component.
    /// </summary>
    private static Bench Current(Player p) { var station = p == null ? null : p.GetCurrentCraftingStation(); return station == null ? null : station.GetComponent<Bench>(); }
    private static bool Here() { return Current(Player.m_localPlayer) != null; }
    private static Entry Find(Recipe recipe) { Entry entry; return recipe != null && Entries.TryGetValue(recipe, out entry) ? entry : null; }
    /// <summary>
    /// Reads the Recipe property by reflection, so it works with whatever element type the GUI
    /// stores.
    /// </summary>
    private static Recipe RecipeOf(object pair) { return (Recipe)pair.GetType().GetProperty("Recipe").GetValue(pair, null); }
    /// <summary>
    /// Sums all stacks of that kind, e.g. stacks of 3 and 2 give 5.
    /// </summary>
    private static int Count(Player p, string kind) { return p.GetInventory().GetAllItems().Where(i => Plugin.PatchId(i) == kind).Sum(i => i.m_stack); }

    /// <summary>
    /// Checks a usable bench, the armor still carried as a single item, a compatible kind with
    /// nonzero cost, no Missing reason for the tier and the kind not yet on the armor; callers
    /// check the patch count separately.
    /// </summary>
    private static bool Valid(Player p, Entry e)
    {
      Bench bench = Current(p);
      return e != null && bench != null && bench.CanUse(p) && p.GetInventory().ContainsItem(e.Armor) &&
        e.Armor.m_stack == 1 && Plugin.Compatible(e.Armor, e.Kind) && Required(e.Armor, e.Kind) > 0 &&
        TailoringExtensions.Missing(bench, Tier(e.Armor)) == null && !Rules.Has(e.Armor.m_customData, e.Kind);
    }

    /// <summary>
    /// Refuses during attacks and dodges, and makes the bench the current station before showing
    /// the GUI so that Here holds when the panel patches run.
    /// </summary>
    internal static void Open(Player p, Bench bench, string kind = null)
    {
      if (!bench.CanUse(p) || p.InAttack() || p.InDodge()) return;
      p.SetCraftingStation(bench.GetComponent<CraftingStation>());
      InventoryGui.instance.Show(null, 3);
    }

    internal static void Close()
    {
      pending = null;
      foreach (var recipe in Entries.Keys)
        Object.Destroy(recipe);
      Entries.Clear();
      refresh = false;
    }

    /// <summary>
    /// Closes the GUI once the bench in use stops passing CanUse, e.g. when the player walks out of
    /// range; otherwise it runs a pending refresh once.
    /// </summary>
    internal static void Tick()
    {
      Player player = Player.m_localPlayer;
      InventoryGui gui = InventoryGui.instance;
      if (player == null || gui == null) return;
      Bench bench = Current(player);
      if (bench != null && InventoryGui.IsVisible() && !bench.CanUse(player))
      {
        gui.Hide();
        return;
      }
      if (refresh && InventoryGui.IsVisible())
      {
        refresh = false;
        AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel").Invoke(gui, new object[] { false });
      }
    }

    /// <summary>
    /// Takes patches in inventory order through ArmorTiers.Plan. With stacks 3 and 2 and amount 4,
    /// the plan is 3 and 1, so the first stack reaches 0 and leaves the item list. A null plan
    /// returns false with nothing changed.
    /// </summary>
    private static bool Consume(Inventory inventory, string kind, int amount)
    {
      var items = inventory.GetAllItems().Where(i => Plugin.PatchId(i) == kind).ToArray();
      var plan = ArmorTiers.Plan(items.Select(i => i.m_stack).ToArray(), amount);
      if (plan == null) return false;
      var all = inventory.GetAllItems();
      for (int i = 0; i < items.Length; i++) if (plan[i] > 0) { items[i].m_stack -= plan[i]; if (items[i].m_stack == 0) all.Remove(items[i]); }
      return true;
    }

    /// <summary>
    /// Rechecks everything at craft time, because the inventory may have changed after the press.
    /// Consume is handed to Rules.TryApply as a delegate, and only a true result leads to the
    /// change notification and the message.
    /// </summary>
    private static bool Apply(Player p, Entry e)
    {
      Bench bench = Current(p);
      if (bench == null || !bench.CanUse(p) || !Valid(p, e)) return false;
      int cost = Required(e.Armor, e.Kind);
      if (Count(p, e.Kind) < cost) return false;
      if (e.Armor.m_customData == null) e.Armor.m_customData = new Dictionary<string, string>();
      if (!Rules.TryApply(e.Armor.m_customData, e.Kind, true, true, () => Consume(p.GetInventory(), e.Kind, cost))) return false;
      Changed.Invoke(p.GetInventory(), new object[] { false, false });
      p.Message(global::MessageHud.MessageType.Center, Plugin.Title(e.Kind) + " applied");
      return true;
    }

    /// <summary>
    /// Shows a patch icon in the lower right of an image through a named child that is created once
    /// and then reused; a null kind hides it.
    /// </summary>
    private static void Badge(Image image, string kind)
    {
      if (!image) return;
      var badge = image.transform.Find("OCT_InscriptionBadge");
      if (kind == null) { if (badge) badge.gameObject.SetActive(false); return; }
      if (!badge)
      {
        var icon = new GameObject("OCT_InscriptionBadge", typeof(RectTransform), typeof(Image));
        icon.transform.SetParent(image.transform, false);
        badge = icon.transform;
        var rect = icon.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.54f, 0); rect.anchorMax = new Vector2(1, 0.46f); rect.offsetMin = rect.offsetMax = Vector2.zero;
        icon.GetComponent<Image>().raycastTarget = false; icon.GetComponent<Image>().preserveAspect = true;
      }
      badge.gameObject.SetActive(true); badge.GetComponent<Image>().sprite = Plugin.Items[kind].ItemDrop.m_itemData.GetIcon();
    }

    private static string Name(Entry e) { return Localization.instance.Localize(e.Armor.m_shared.m_name) + " — " + Plugin.Title(e.Kind); }

    /// <summary>
    /// At a Bench, replaces the local player's recipe list with inscription recipes. Each eligible
    /// armor and kind pair reuses its recipe from Entries or gets a new one. The station and the
    /// patch requirement are rewritten on every call, so the cost follows the armor's current tier.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")] private static class Recipes
    {
      private static void Postfix(Player __instance, ref List<Recipe> __0)
      {
        Bench bench = Current(__instance); if (bench == null || __instance != Player.m_localPlayer) return;
        __0.Clear(); CraftingStation station = bench.GetComponent<CraftingStation>();
        foreach (var armor in __instance.GetInventory().GetAllItems()) foreach (string kind in Rules.Ids)
        {
          if (!Plugin.Compatible(armor, kind) || armor.m_stack != 1 || Required(armor, kind) == 0 || Rules.Has(armor.m_customData, kind)) continue;
          Entry entry = Entries.Values.FirstOrDefault(x => x.Armor == armor && x.Kind == kind);
          if (entry == null)
          {
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            // Entries.Count only grows until Close, so recipe names stay distinct while the menu
            // is open.
            r.name = "OCT_InscriptionRecipe_" + Entries.Count; r.m_item = armor.m_dropPrefab.GetComponent<ItemDrop>(); r.m_amount = 1; r.m_enabled = true;
            r.m_minStationLevel = 1; r.m_qualityResultAmountMultiplier = 0;
            entry = new Entry { Recipe = r, Armor = armor, Kind = kind };
            Entries.Add(r, entry);
          }
          entry.Recipe.m_craftingStation = station;
          entry.Recipe.m_resources = new Piece.Requirement[] { new Piece.Requirement { m_resItem = Plugin.Items[kind].ItemDrop, m_amount = Required(armor, kind), m_amountPerLevel = 0, m_recover = false } };
          __0.Add(entry.Recipe);
        }
      }
    }

    /// <summary>
    /// At a Bench these report the craft tab active and the upgrade tab inactive; elsewhere the
    /// game methods run.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "InCraftTab")] private static class CraftTab
    { private static bool Prefix(ref bool __result) { if (!Here()) return true; __result = true; return false; } }
    [HarmonyPatch(typeof(InventoryGui), "InUpradeTab")] private static class UpgradeTab
    { private static bool Prefix(ref bool __result) { if (!Here()) return true; __result = false; return false; } }

    /// <summary>
    /// Rewrites the name and icon of rows backed by Entries and leaves other rows as the game built
    /// them.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")] private static class Labels
    {
      private static void Postfix(InventoryGui __instance)
      {
        if (!Here()) return;
        foreach (var pair in (System.Collections.IEnumerable)Available.GetValue(__instance))
        {
          Entry entry = Find(RecipeOf(pair)); if (entry == null) continue;
          GameObject element = (GameObject)pair.GetType().GetProperty("InterfaceElement").GetValue(pair, null);
          Transform name = element.transform.Find("name"); if (name) name.GetComponent<TMP_Text>().text = Name(entry);
          Transform icon = element.transform.Find("icon"); if (icon) { Image image = icon.GetComponent<Image>(); image.sprite = entry.Armor.GetIcon(); Badge(image, entry.Kind); }
        }
      }
    }

    /// <summary>
    /// Prefix forces a multi-craft amount of 1 at a Bench and carries the old value in __state;
    /// Postfix restores it first.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")] private static class Preview
    {
      /// <summary>
      /// Tracks whether the craft tab label was replaced, so the localized label is restored only
      /// once after leaving.
      /// </summary>
      private static bool customized;
      private static void Prefix(ref int ___m_multiCraftAmount, out int __state) { __state = ___m_multiCraftAmount; if (Here()) ___m_multiCraftAmount = 1; }
      private static void Postfix(InventoryGui __instance, Player __0, TMP_Text ___m_recipeName, TMP_Text ___m_recipeDecription,
        Image ___m_recipeIcon, Button ___m_craftButton, Button ___m_tabCraft, Button ___m_tabUpgrade, ref int ___m_multiCraftAmount, int __state, float ___m_craftTimer)
      {
        ___m_multiCraftAmount = __state;
        if (!Here()) { Badge(___m_recipeIcon, null); if (customized) { ___m_tabCraft.GetComponentInChildren<TMP_Text>().text = Localization.instance.Localize("$inventory_craft"); customized = false; } return; }
        customized = true;
        ___m_tabCraft.gameObject.SetActive(true); ___m_tabUpgrade.gameObject.SetActive(false); ___m_tabCraft.interactable = false;
        ___m_tabCraft.GetComponentInChildren<TMP_Text>().text = "UPGRADE";
        Entry entry = Find(RecipeOf(Selected.GetValue(__instance)));
        // Null when nothing eligible is listed; the pane then shows guidance instead.
        if (entry == null)
        {
          Badge(___m_recipeIcon, null);
          ___m_recipeDecription.text = "Carry a helmet, chest armor or leg armor with an available inscription.\n\nBuy patches from Hildir for 500 coins each after Eikthyr.";
          return;
        }
        ___m_recipeName.text = Name(entry); ___m_recipeIcon.sprite = entry.Armor.GetIcon(); Badge(___m_recipeIcon, entry.Kind);
        ___m_recipeDecription.text = Plugin.Benefit(entry.Kind) + "\n\nQuality: " + entry.Armor.m_quality +
          (__0.IsItemEquiped(entry.Armor) ? " · Equipped" : "") + "\n\nPatches: " + Count(__0, entry.Kind) + " / " + Required(entry.Armor, entry.Kind) +
          "\n\nPermanent on this armor. Keeps quality, durability, enchantments, sockets and other inscriptions.";
        // A reason appended here also makes Valid fail, which leaves the button disabled.
        string reason = TailoringExtensions.Missing(Current(__0), Tier(entry.Armor));
        if (reason != null) ___m_recipeDecription.text += "\n\n<color=orange>" + reason + " (within 5m).</color>";
        ___m_craftButton.GetComponentInChildren<TMP_Text>().text = "Apply Inscription";
        // Requires a craft timer below 0, Valid and enough carried patches.
        ___m_craftButton.interactable = ___m_craftTimer < 0 && Valid(__0, entry) && Count(__0, entry.Kind) >= Required(entry.Armor, entry.Kind);
      }
    }

    /// <summary>
    /// A non-inscription press runs the game handler only away from a Bench. For a valid entry,
    /// Prefix stores pending and sets the selected element's ItemData to the armor before the game
    /// handler runs. Postfix writes back the value read before that change and turns multi-crafting
    /// off.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")] private static class Start
    {
      private static bool Prefix(InventoryGui __instance, out object __state)
      {
        __state = null;
        var element = Selected.GetValue(__instance);
        Entry entry = Find(RecipeOf(element));
        if (entry == null) return !Here();
        Player p = Player.m_localPlayer;
        if (!Valid(p, entry) || Count(p, entry.Kind) < Required(entry.Armor, entry.Kind)) return false;
        pending = entry; __state = Selected.GetValue(__instance);
        element.GetType().GetProperty("ItemData").SetValue(element, entry.Armor, null);
        Selected.SetValue(__instance, element);
        return true;
      }

      private static void Postfix(InventoryGui __instance, object __state, ref bool ___m_multiCrafting)
      {
        if (__state != null) { Selected.SetValue(__instance, __state); ___m_multiCrafting = false; }
      }
    }

    /// <summary>
    /// Runs ahead of other prefixes and always skips the game crafting for inscription recipes.
    /// pending is cleared before checking, so a repeated call finds no match. Exceptions are
    /// logged, and refresh is set in every case.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")] private static class Finish
    {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Player __0, Recipe ___m_craftRecipe)
      {
        Entry entry = Find(___m_craftRecipe); if (entry == null) return !Here();
        Entry claimed = pending; pending = null;
        try
        {
          if (entry != claimed || !Apply(__0, entry)) { __0.Message(global::MessageHud.MessageType.Center, "Armor or patches changed. Nothing was applied."); return false; }
          __0.GetCurrentCraftingStation().m_craftItemDoneEffects.Create(__0.transform.position, Quaternion.identity);
        }
        catch (System.Exception e) { Plugin.Instance.Error(e); }
        finally { refresh = true; }
        return false;
      }
    }
    [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")] private static class Cancel
    { private static void Postfix() { pending = null; } }
    /// <summary>
    /// Every hide of the GUI disposes the generated recipes through Close.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Hide")] private static class Hidden
    { private static void Postfix() { Close(); } }
  }
}
