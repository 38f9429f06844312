// Stand-in for the game's own classes: the members that the plug-in calls and patches, each doing the
// plain work that its callers rely on, and World.Start, which does the game's start. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public class Character : MonoBehaviour
{
  public SEMan m_seman = new SEMan();
  public Vector3 m_moveDir, m_velocity;
  public float m_health = 100f, m_stamina = 100f, m_jumpStamina = 10f, m_jumpForce = 8f, m_swimSpeed = 2f, m_swimTurnSpeed = 100f, m_turnSpeed;
  public bool m_teleporting;

  public bool HaveStamina(float amount) { return m_stamina > amount; }
  public void UseStamina(float amount) { m_stamina = Mathf.Max(0f, m_stamina - amount); }
  public virtual bool InPlaceMode() { return false; }
  public bool IsDead() { return m_health <= 0f; }
  public bool IsTeleporting() { return m_teleporting; }
  /// <summary>
  /// There is no combat in this stand-in.
  /// </summary>
  public bool InAttack() { return false; }
  public bool InDodge() { return false; }
  /// <summary>
  /// The text goes to the console here; the game shows it on the player's HUD.
  /// </summary>
  public void Message(MessageHud.MessageType type, string text) { Console.WriteLine("[" + type + "] " + Localization.instance.Localize(text)); }

  /// <summary>
  /// The first check decides the jump; a tired jump is half as strong.
  /// </summary>
  public void Jump(bool force = false)
  {
    if (!force && !HaveStamina(m_jumpStamina)) return;
    m_velocity.y = HaveStamina(m_jumpStamina) ? m_jumpForce : m_jumpForce * .5f;
    OnJump();
  }
  protected virtual void OnJump() { }

  public void UpdateSwimming(float dt)
  {
    float speed = m_swimSpeed;
    m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
    m_velocity = m_moveDir * speed;
    float turn = m_swimTurnSpeed;
    m_seman.ApplyStatusEffectSpeedMods(ref turn, m_moveDir);
    m_turnSpeed = turn;
  }
}

public class Humanoid : Character
{
  public ItemDrop.ItemData m_rightItem, m_chestItem, m_legItem, m_helmetItem;
  protected Inventory m_inventory = new Inventory(8, 4);

  public Inventory GetInventory() { return m_inventory; }
  public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
  {
    if (!EquipItem(item)) Message(MessageHud.MessageType.Center, item.m_shared.m_name + " can't be used.");
  }
  public bool EquipItem(ItemDrop.ItemData item)
  {
    switch (item.m_shared.m_itemType)
    {
      case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; return true;
      case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; return true;
      case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; return true;
      case ItemDrop.ItemData.ItemType.Tool: m_rightItem = item; return true;
      default: return false;
    }
  }
  public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && new[] { m_rightItem, m_chestItem, m_legItem, m_helmetItem }.Contains(item); }
}

public class Player : Humanoid
{
  public static Player m_localPlayer;
  public long m_playerID = 1;
  public float m_runStaminaDrain = 10f, m_swimStaminaDrain = 10f, m_placeStamina = 5f, m_maxInteractDistance = 5f;
  public bool m_run;
  public GameObject m_hovering;
  CraftingStation m_currentStation;

  /// <summary>
  /// A tool with a piece table in the right hand puts the player in place mode.
  /// </summary>
  public override bool InPlaceMode() { return m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null; }
  public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
  public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }

  public bool CheckRun(Vector3 moveDir, float dt)
  {
    if (!m_run || !HaveStamina(0f)) return false;
    float drain = m_runStaminaDrain * dt;
    if (!HaveStamina(drain)) return false;
    UseStamina(drain);
    return true;
  }
  protected override void OnJump() { UseStamina(m_jumpStamina); }

  /// <summary>
  /// Swimming drains stamina; with none left the player takes exhaustion drowning damage.
  /// </summary>
  public void OnSwimming(Vector3 targetVel, float dt)
  {
    if (targetVel.magnitude > .1f) UseStamina(m_swimStaminaDrain * dt);
    if (!HaveStamina(0f)) m_health -= 10f * dt;
  }

  /// <summary>
  /// Attack places the selected piece 2m in front and spends its requirements; Remove takes down
  /// the nearest piece that a player built.
  /// </summary>
  public void UpdatePlacement(bool takeInput, float dt)
  {
    if (!takeInput || !InPlaceMode()) return;
    Piece piece = m_rightItem.m_shared.m_buildPieces.GetSelectedPiece();
    if (ZInput.GetButtonDown("Attack") && piece && HaveStamina(m_placeStamina) && HaveRequirements(piece.m_resources))
    {
      UseStamina(m_placeStamina); ConsumeResources(piece.m_resources);
      Instantiate(piece.gameObject, transform.position + transform.forward * 2f, Quaternion.identity).GetComponent<Piece>().m_creator = m_playerID;
    }
    var target = ZInput.GetButtonDown("Remove") ? Nearest(b => b is Piece p && p.IsPlacedByPlayer()) : null;
    if (target && HaveStamina(m_placeStamina)) { UseStamina(m_placeStamina); Destroy(target.gameObject); }
  }
  /// <summary>
  /// toolItem is ignored and the piece's health is never changed in this stub; the game restores
  /// the health of the piece's WearNTear.
  /// </summary>
  public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
  {
    if (!repairPiece) return;
    UseStamina(m_placeStamina);
    Message(MessageHud.MessageType.Center, repairPiece.m_name + " repaired");
  }
  public void UpdateHover()
  {
    var hover = InPlaceMode() ? null : Nearest(b => b is Hoverable);
    m_hovering = hover ? hover.gameObject : null;
  }
  MonoBehaviour Nearest(Func<MonoBehaviour, bool> match)
  {
    return FindObjectsOfType<MonoBehaviour>().Where(b => match(b) && Vector3.Distance(b.transform.position, transform.position) <= m_maxInteractDistance)
      .OrderBy(b => Vector3.Distance(b.transform.position, transform.position)).FirstOrDefault();
  }

  public bool HaveRequirements(Piece.Requirement[] resources) { return resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount); }
  public void ConsumeResources(Piece.Requirement[] resources) { foreach (var r in resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount); }

  /// <summary>
  /// ObjectDB's enabled recipes for the current crafting station, or those without one.
  /// </summary>
  public void GetAvailableRecipes(ref List<Recipe> available)
  {
    string station = m_currentStation ? m_currentStation.m_name : null;
    available.AddRange(ObjectDB.instance.m_recipes.Where(r => r.m_enabled && (r.m_craftingStation ? r.m_craftingStation.m_name : null) == station));
  }
}

public class SEMan
{
  /// <summary>
  /// The product of the active status effects' speed modifiers.
  /// </summary>
  public float m_speedModifier = 1f;
  public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { speed *= m_speedModifier; }
}

public class Inventory
{
  readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
  readonly int m_slots;
  public Action m_onChanged;
  /// <summary>
  /// Only the slot count is kept and items have no grid position, unlike the game, where each item
  /// sits in a cell of the width-by-height grid.
  /// </summary>
  public Inventory(int width, int height) { m_slots = width * height; }

  public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
  public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
  public int CountItems(string name) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }

  /// <summary>
  /// Fills stacks of the same item first, then free slots; adds nothing and gives false when the
  /// amount does not fit.
  /// </summary>
  public bool AddItem(GameObject prefab, int amount)
  {
    var data = prefab.GetComponent<ItemDrop>().m_itemData; int max = data.m_shared.m_maxStackSize;
    var stacks = m_inventory.Where(i => i.m_shared.m_name == data.m_shared.m_name && i.m_stack < max).ToList();
    if (amount > stacks.Sum(i => max - i.m_stack) + (m_slots - m_inventory.Count) * max) return false;
    foreach (var stack in stacks) { int n = Math.Min(amount, max - stack.m_stack); stack.m_stack += n; amount -= n; }
    for (; amount > 0; amount -= max)
    {
      var item = data.Clone(); item.m_stack = Math.Min(amount, max); item.m_dropPrefab = prefab; m_inventory.Add(item);
    }
    Changed(true, true);
    return true;
  }
  public void RemoveItem(string name, int amount)
  {
    foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
    {
      int n = Math.Min(amount, item.m_stack); item.m_stack -= n; amount -= n;
      if (item.m_stack == 0) m_inventory.Remove(item);
    }
    Changed(true, true);
  }
  private void Changed(bool updateWeight, bool notify) { if (notify) m_onChanged?.Invoke(); }
}

public class ItemDrop : MonoBehaviour
{
  public ItemData m_itemData = new ItemData();

  [Serializable]
  public class ItemData
  {
    public SharedData m_shared = new SharedData();
    public GameObject m_dropPrefab;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public int m_stack = 1, m_quality = 1;
    public float m_durability = 100f;

    public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new Dictionary<string, string>(m_customData); return copy; }
    /// <summary>
    /// Always the first icon in this stub; the game picks the icon of the item's variant.
    /// </summary>
    public Sprite GetIcon() { return m_shared.m_icons.FirstOrDefault(); }
    /// <summary>
    /// qualityLevel, crafting and worldLevel are ignored and only name and description are shown;
    /// the game's tooltip also lists the item's stats, such as weight and durability.
    /// </summary>
    public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel) { return item.m_shared.m_name + "\n" + item.m_shared.m_description; }

    public enum ItemType { None, Material, Helmet, Chest, Legs, Tool }

    [Serializable]
    public class SharedData
    {
      public string m_name = "", m_description = "";
      public ItemType m_itemType;
      public float m_weight = 1f;
      public int m_maxStackSize = 1, m_maxQuality = 1, m_value;
      public bool m_questItem, m_useDurability;
      public Sprite[] m_icons = new Sprite[0];
      public PieceTable m_buildPieces;
    }
  }
}

public class PieceTable
{
  public List<GameObject> m_pieces = new List<GameObject>();
  public int m_selectedPiece;
  public Piece GetSelectedPiece() { return m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null; }
}

public class Piece : MonoBehaviour
{
  public string m_name = "", m_description = "";
  public Sprite m_icon;
  public PieceCategory m_category;
  public CraftingStation m_craftingStation;
  public Requirement[] m_resources = new Requirement[0];
  public bool m_noInWater, m_groundPiece, m_clipGround;
  public long m_creator;
  public bool IsPlacedByPlayer() { return m_creator != 0; }

  public enum PieceCategory { Misc, Crafting }
  public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel; public bool m_recover; }
}

public class WearNTear : MonoBehaviour
{
  public GameObject m_new, m_worn, m_broken;
  public GameObject[] m_fragmentRoots = new GameObject[0];
  public Vector3 m_comOffset;
  public float m_health = 100f;
  public bool m_noRoofWear, m_noSupportWear, m_supports = true;
}

/// <summary>
/// Beehive has no behaviour in this stub; the game's hive produces honey over time.
/// </summary>
public class Beehive : MonoBehaviour { }

public class CraftingStation : MonoBehaviour
{
  public string m_name = "";
  public Sprite m_icon;
  public bool m_craftRequireRoof = true, m_craftRequireFire = true, m_showBasicRecipies, m_canRepair = true, m_hasCraftTab;
  public float m_useDistance = 2f;
  public int m_useAnimation;
  public Skills.SkillType m_craftingSkill;
  public Transform m_connectionPoint, m_roofCheckPoint;
  public EffectList m_craftItemEffects = new EffectList(), m_craftItemDoneEffects = new EffectList();
}

public class Recipe : ScriptableObject
{
  public ItemDrop m_item;
  public int m_amount = 1, m_minStationLevel = 1;
  public bool m_enabled = true;
  public float m_qualityResultAmountMultiplier = 1f;
  public CraftingStation m_craftingStation;
  public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class EffectList
{
  public GameObject[] m_effectPrefabs = new GameObject[0];
  public GameObject[] Create(Vector3 position, Quaternion rotation) { return m_effectPrefabs.Select(p => Object.Instantiate(p, position, rotation)).ToArray(); }
}

/// <summary>
/// Only None exists here; the game defines a skill type for each of its skills.
/// </summary>
public class Skills { public enum SkillType { None } }
public class MessageHud { public enum MessageType { Center } }

public class Localization
{
  public static readonly Localization instance = new Localization();
  readonly Dictionary<string, string> m_words = new Dictionary<string, string> { { "KEY_Use", "E" }, { "inventory_craft", "Craft" } };
  /// <summary>
  /// This stub knows only two words, and an unknown $word stays as written; the game translates
  /// from the table of the chosen language.
  /// </summary>
  public string Localize(string text) { return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value); }
}

public class PrivateArea : MonoBehaviour
{
  public float m_radius = 32f;
  public bool m_enabled = true;
  public long m_owner;

  /// <summary>
  /// False inside an enabled ward of another player.
  /// </summary>
  public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
  {
    // flash and wardCheck are ignored and only the ward's owner passes; the game also lets players
    // on a ward's permitted list through.
    long me = Player.m_localPlayer ? Player.m_localPlayer.m_playerID : 0;
    return !FindObjectsOfType<PrivateArea>().Any(a => a.m_enabled && a.m_owner != me && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
  }
}

public class Trader : MonoBehaviour
{
  public List<TradeItem> m_items = new List<TradeItem>();
  public List<TradeItem> GetAvailableItems() { return m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList(); }

  public class TradeItem
  {
    public ItemDrop m_prefab;
    public int m_stack = 1, m_price;
    public string m_requiredGlobalKey = "", m_tooltip = "", m_name = "", m_buyKey = "", m_incrementKey = "";
    public EffectList m_buyPlayerEffects = new EffectList();
  }
}

public class ZoneSystem : MonoBehaviour
{
  public static ZoneSystem instance;
  readonly HashSet<string> m_globalKeys = new HashSet<string>();
  void Awake() { instance = this; }
  public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
  public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
  public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name); }
}

/// <summary>
/// The values here run from 1 in ring order, which GetBiome's cast depends on; in the game Biome is
/// a set of bit flags with other numbers, so casts between int and Biome differ.
/// </summary>
public class Heightmap : MonoBehaviour { public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean } }

public class WorldGenerator
{
  public static WorldGenerator instance;
  /// <summary>
  /// Biomes lie in rings 1000m wide around the world's centre, Meadows first; beyond them is ocean.
  /// </summary>
  public Heightmap.Biome GetBiome(float x, float z)
  {
    int ring = (int)(Mathf.Sqrt(x * x + z * z) / 1000f);
    return ring < 8 ? (Heightmap.Biome)(ring + 1) : Heightmap.Biome.Ocean;
  }
}

public class ZNetScene : MonoBehaviour
{
  public static ZNetScene instance;
  public List<GameObject> m_prefabs = new List<GameObject>();
  void Awake() { instance = this; }
  public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(p => p.name == name); }
  /// <summary>
  /// The hash is string.GetHashCode, as in ZNetView.Awake of this stub; the game keys prefabs by
  /// its own stable hash of the name.
  /// </summary>
  public GameObject GetPrefab(int hash) { return m_prefabs.FirstOrDefault(p => p.name.GetHashCode() == hash); }
}

public class ZNetView : MonoBehaviour
{
  ZDO m_zdo;
  /// <summary>
  /// An object created here gets its ZDO and is owned by this peer, the only one.
  /// </summary>
  void Awake() { m_zdo = new ZDO(name.Replace("(Clone)", "").GetHashCode()); }
  public bool IsValid() { return m_zdo != null; }
  public bool IsOwner() { return m_zdo != null; }
  public ZDO GetZDO() { return m_zdo; }
}

public class ZDO
{
  readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
  readonly int m_prefab;
  public ZDO(int prefab) { m_prefab = prefab; }
  public int GetPrefab() { return m_prefab; }
  public bool GetBool(string name, bool defaultValue = false) { return m_values.TryGetValue(name, out var v) ? (bool)v : defaultValue; }
  public string GetString(string name, string defaultValue = "") { return m_values.TryGetValue(name, out var v) ? (string)v : defaultValue; }
  public void Set(string name, object value) { m_values[name] = value; }
}

public class ObjectDB : MonoBehaviour
{
  public static ObjectDB instance;
  public List<GameObject> m_items = new List<GameObject>();
  public List<Recipe> m_recipes = new List<Recipe>();
  void Awake() { instance = this; }
  public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i.name == name); }
}

public class Container : MonoBehaviour
{
  public int m_width = 4, m_height = 2;
  public string[] m_defaultItems = new string[0];
  ZNetView m_nview;
  Inventory m_inventory;

  /// <summary>
  /// The owner fills a new chest once; the ZDO remembers it.
  /// </summary>
  void Awake()
  {
    m_nview = GetComponent<ZNetView>(); m_inventory = new Inventory(m_width, m_height);
    if (!m_nview.IsOwner() || m_nview.GetZDO().GetBool("addedDefaultItems")) return;
    AddDefaultItems(); m_nview.GetZDO().Set("addedDefaultItems", true);
  }
  public Inventory GetInventory() { return m_inventory; }
  public void AddDefaultItems()
  {
    foreach (var item in m_defaultItems) m_inventory.AddItem(ObjectDB.instance.GetItemPrefab(item), 1);
    Save();
  }
  /// <summary>
  /// Name:stack pairs joined by commas keep neither quality nor durability; the game saves the
  /// whole inventory as a base64 package.
  /// </summary>
  void Save() { m_nview.GetZDO().Set("items", string.Join(",", m_inventory.GetAllItems().Select(i => i.m_shared.m_name + ":" + i.m_stack))); }
}

public class Hud : MonoBehaviour
{
  public RectTransform m_pieceHealthRoot;
  private void Awake()
  {
    m_pieceHealthRoot = (RectTransform)new GameObject("PieceHealth", typeof(RectTransform)).transform;
    m_pieceHealthRoot.SetParent(transform, false);
  }
}

/// <summary>
/// The buttons pressed this frame; the player's input device is not part of this stand-in.
/// </summary>
public static class ZInput
{
  public static readonly HashSet<string> m_buttonsDown = new HashSet<string>();
  public static bool GetButtonDown(string name) { return m_buttonsDown.Contains(name); }
}

public class InventoryGui : MonoBehaviour
{
  public struct RecipeDataPair
  {
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element) { Recipe = recipe; ItemData = item; InterfaceElement = element; }
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; set; }
    public GameObject InterfaceElement { get; }
  }

  public static InventoryGui instance;
  public TMP_Text m_recipeName, m_recipeDecription;
  public Image m_recipeIcon;
  public Button m_craftButton, m_tabCraft, m_tabUpgrade;
  public float m_craftDuration = 2f;
  List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
  RecipeDataPair m_selectedRecipe;
  Recipe m_craftRecipe;
  ItemDrop.ItemData m_craftUpgradeItem;
  float m_craftTimer = -1f;
  bool m_multiCrafting, m_visible;
  int m_multiCraftAmount = 1;

  void Awake()
  {
    instance = this;
    m_recipeName = Element<TMP_Text>(transform, "RecipeName"); m_recipeDecription = Element<TMP_Text>(transform, "RecipeDescription");
    m_recipeIcon = Element<Image>(transform, "RecipeIcon");
    m_craftButton = Button("CraftButton", "Craft"); m_tabCraft = Button("TabCraft", "Craft"); m_tabUpgrade = Button("TabUpgrade", "Upgrade");
    m_tabCraft.interactable = false;
  }
  static T Element<T>(Transform parent, string name) where T : Component
  {
    var go = new GameObject(name, typeof(RectTransform), typeof(T)); go.transform.SetParent(parent, false);
    return go.GetComponent<T>();
  }
  Button Button(string name, string label) { var button = Element<Button>(transform, name); Element<TMP_Text>(button.transform, "Text").text = label; return button; }

  public static bool IsVisible() { return instance && instance.m_visible; }
  public void Show(Container container, int activeGroup) { m_visible = true; UpdateCraftingPanel(true); }
  public void Hide() { m_visible = false; m_craftTimer = -1f; if (Player.m_localPlayer) Player.m_localPlayer.SetCraftingStation(null); }
  void Update() { if (m_visible && Player.m_localPlayer) UpdateRecipe(Player.m_localPlayer, Time.deltaTime); }

  /// <summary>
  /// The active tab's button is the one that cannot be pressed.
  /// </summary>
  bool InCraftTab() { return !m_tabCraft.interactable; }
  bool InUpradeTab() { return !m_tabUpgrade.interactable; }

  void UpdateCraftingPanel(bool focusView)
  {
    var recipes = new List<Recipe>(); Player.m_localPlayer.GetAvailableRecipes(ref recipes);
    UpdateRecipeList(recipes); UpdateRecipe(Player.m_localPlayer, 0f);
  }
  /// <summary>
  /// One row a recipe; the selection stays on its recipe, else moves to the first row.
  /// </summary>
  void UpdateRecipeList(List<Recipe> recipes)
  {
    foreach (var row in m_availableRecipes) Destroy(row.InterfaceElement);
    m_availableRecipes.Clear();
    foreach (var recipe in recipes)
    {
      var row = new GameObject("RecipeElement", typeof(RectTransform)); row.transform.SetParent(transform, false);
      Element<TMP_Text>(row.transform, "name").text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
      Element<Image>(row.transform, "icon").sprite = recipe.m_item.m_itemData.GetIcon();
      m_availableRecipes.Add(new RecipeDataPair(recipe, null, row));
    }
    int kept = m_availableRecipes.FindIndex(r => r.Recipe == m_selectedRecipe.Recipe);
    m_selectedRecipe = kept >= 0 ? m_availableRecipes[kept] : m_availableRecipes.FirstOrDefault();
  }
  /// <summary>
  /// The player picks a row.
  /// </summary>
  public void SetRecipe(int index) { m_selectedRecipe = m_availableRecipes[index]; }

  void UpdateRecipe(Player player, float dt)
  {
    var recipe = m_selectedRecipe.Recipe;
    m_tabCraft.gameObject.SetActive(true); m_tabUpgrade.gameObject.SetActive(true);
    m_recipeName.text = recipe ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : "";
    m_recipeDecription.text = recipe ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_description) : "";
    m_recipeIcon.sprite = recipe ? recipe.m_item.m_itemData.GetIcon() : null;
    m_craftButton.GetComponentInChildren<TMP_Text>().text = InCraftTab() ? "Craft" : "Upgrade";
    m_craftButton.interactable = recipe && m_craftTimer < 0f && player.HaveRequirements(recipe.m_resources);
    if (m_craftTimer < 0f) return;
    m_craftTimer += dt;
    if (m_craftTimer >= m_craftDuration) { m_craftTimer = -1f; DoCrafting(player); }
  }
  public void OnCraftPressed()
  {
    if (!m_selectedRecipe.Recipe) return;
    m_craftRecipe = m_selectedRecipe.Recipe; m_craftUpgradeItem = m_selectedRecipe.ItemData;
    m_multiCrafting = m_multiCraftAmount > 1; m_craftTimer = 0f;
  }
  public void OnCraftCancelPressed() { m_craftTimer = -1f; }

  /// <summary>
  /// Spends the recipe's resources, then raises the quality of the item to upgrade or adds the
  /// recipe's item.
  /// </summary>
  void DoCrafting(Player player)
  {
    if (!m_craftRecipe || !player.HaveRequirements(m_craftRecipe.m_resources)) return;
    player.ConsumeResources(m_craftRecipe.m_resources);
    if (m_craftUpgradeItem != null) m_craftUpgradeItem.m_quality++;
    else player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount);
    UpdateCraftingPanel(false);
  }
}

/// <summary>
/// Does what the game's start does, once the plug-in is loaded: makes the game's singletons and the
/// prefabs that the plug-in and its jobs name, raises Jotunn's OnVanillaPrefabsAvailable, and
/// spawns the local player.
/// </summary>
public static class World
{
  public static Player Start()
  {
    new GameObject("_GameMain", typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(InventoryGui), typeof(Hud));
    WorldGenerator.instance = new WorldGenerator();
    var prefabs = new GameObject("_Prefabs"); prefabs.SetActive(false);
    var box = Box(); var material = new Material(Shader.Find("Standard"));
    var icon = Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false), new Rect(0f, 0f, 2f, 2f), new Vector2(.5f, .5f), 100f);
    GameObject Prefab(string name, params Type[] types)
    {
      var go = new GameObject(name, types); go.transform.SetParent(prefabs.transform, false);
      var model = new GameObject("model", typeof(MeshFilter), typeof(MeshRenderer)); model.transform.SetParent(go.transform, false);
      model.GetComponent<MeshFilter>().sharedMesh = box; model.GetComponent<MeshRenderer>().sharedMaterial = material;
      ZNetScene.instance.m_prefabs.Add(go);
      return go;
    }
    ItemDrop Item(string name, string title, ItemDrop.ItemData.ItemType type, int stack)
    {
      var go = Prefab(name, typeof(ItemDrop)); ObjectDB.instance.m_items.Add(go);
      var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
      shared.m_name = title; shared.m_description = "The " + title.ToLowerInvariant() + "."; shared.m_itemType = type; shared.m_maxStackSize = stack; shared.m_icons = new[] { icon };
      return go.GetComponent<ItemDrop>();
    }
    Piece Buildable(string name, PieceTable table, params Type[] types)
    {
      var piece = Prefab(name, new[] { typeof(ZNetView), typeof(Piece) }.Concat(types).ToArray()).GetComponent<Piece>();
      piece.m_name = name; table?.m_pieces.Add(piece.gameObject);
      return piece;
    }

    foreach (var entry in new[] { "LeatherScraps:Leather scraps", "DeerHide:Deer hide", "Wood:Wood", "LinenThread:Linen thread", "BronzeNails:Bronze nails", "Flint:Flint", "Coins:Coins" })
      Item(entry.Split(':')[0], entry.Split(':')[1], ItemDrop.ItemData.ItemType.Material, 50);
    var tables = new Dictionary<string, PieceTable>();
    foreach (var tool in new[] { "Hammer", "Hoe", "Cultivator" }) Item(tool, tool, ItemDrop.ItemData.ItemType.Tool, 1).m_itemData.m_shared.m_buildPieces = tables[tool] = new PieceTable();
    foreach (var armor in new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" })
      Item(armor, armor, armor.StartsWith("Helmet") ? ItemDrop.ItemData.ItemType.Helmet : armor.EndsWith("Chest") || armor.EndsWith("Cuirass") ? ItemDrop.ItemData.ItemType.Chest : ItemDrop.ItemData.ItemType.Legs, 1)
        .m_itemData.m_shared.m_useDurability = true;
    Buildable("path", tables["Hoe"]); Buildable("cultivate", tables["Cultivator"]);

    Buildable("piece_beehive", null, typeof(WearNTear), typeof(Beehive), typeof(BoxCollider));
    var workbench = Buildable("piece_workbench", tables["Hammer"], typeof(WearNTear), typeof(CraftingStation), typeof(BoxCollider));
    workbench.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 10, m_recover = true } };
    var station = workbench.GetComponent<CraftingStation>(); station.m_name = "Workbench"; station.m_craftItemDoneEffects.m_effectPrefabs = new[] { Prefab("vfx_craft") };
    var beam = Buildable("wood_beam_1", tables["Hammer"], typeof(WearNTear)).GetComponent<WearNTear>(); beam.m_new = beam.transform.Find("model").gameObject;
    foreach (var biome in new[] { "meadows", "blackforest", "swamp", "mountains", "plains", "mistlands", "ashlands", "deepnorth" })
      Buildable("TreasureChest_" + biome, null, typeof(Container)).GetComponent<Container>().m_defaultItems = new[] { "Coins", "Flint" };
    foreach (var trader in new[] { "Hildir:HelmetLeather", "Haldor:Hammer" })
      Prefab(trader.Split(':')[0], typeof(Trader)).GetComponent<Trader>().m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab(trader.Split(':')[1]).GetComponent<ItemDrop>(), m_price = 100 });
    var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_ArmorLeatherLegs"; recipe.m_item = ObjectDB.instance.GetItemPrefab("ArmorLeatherLegs").GetComponent<ItemDrop>();
    recipe.m_craftingStation = station; recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("DeerHide").GetComponent<ItemDrop>(), m_amount = 4 } };
    ObjectDB.instance.m_recipes.Add(recipe);

    Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
    return Player.m_localPlayer = new GameObject("Player", typeof(Player)).GetComponent<Player>();
  }

  static Mesh Box()
  {
    var mesh = new Mesh();
    mesh.vertices = (from x in new[] { -.5f, .5f } from y in new[] { -.5f, .5f } from z in new[] { -.5f, .5f } select new Vector3(x, y, z)).ToArray();
    mesh.triangles = new[] { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 };
    mesh.RecalculateNormals(); mesh.RecalculateBounds();
    return mesh;
  }
}
