// Stand-in for the Jotunn library: cloned prefabs, custom items and pieces registered with the
// game's ObjectDB, ZNetScene and piece tables, and the event raised once the game's prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
  public class PrefabManager
  {
    public static PrefabManager Instance { get; } = new PrefabManager();
    public static event Action OnVanillaPrefabsAvailable;
    readonly Dictionary<string, GameObject> clones = new Dictionary<string, GameObject>();
    GameObject container;

    /// <summary>
    /// The game calls this once its prefabs exist.
    /// </summary>
    public static void RaiseVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }

    public GameObject GetPrefab(string name)
    {
      return clones.TryGetValue(name, out var clone) ? clone : ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
    }

    /// <summary>
    /// The copy is held under an inactive object, as a prefab is, so it gets no Awake.
    /// </summary>
    public GameObject CreateClonedPrefab(string name, GameObject template)
    {
      if (!container) { container = new GameObject("_JotunnPrefabs"); container.SetActive(false); }
      var clone = Object.Instantiate(template, container.transform); clone.name = name;
      return clones[name] = clone;
    }
  }

  public class ItemManager
  {
    public static ItemManager Instance { get; } = new ItemManager();
    public bool AddItem(CustomItem item)
    {
      if (ObjectDB.instance.GetItemPrefab(item.ItemPrefab.name)) return false;
      ObjectDB.instance.m_items.Add(item.ItemPrefab); ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
      return true;
    }
  }

  public class PieceManager
  {
    public static PieceManager Instance { get; } = new PieceManager();

    /// <summary>
    /// Applies the config to the piece and adds it to the named tool's piece table.
    /// </summary>
    public bool AddPiece(CustomPiece custom)
    {
      var config = custom.PieceConfig; var prefab = custom.PiecePrefab;
      var table = ObjectDB.instance.GetItemPrefab(config.PieceTable).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
      if (table.m_pieces.Any(p => p.name == prefab.name)) return false;
      var piece = custom.Piece;
      piece.m_name = config.Name; piece.m_description = config.Description; piece.m_icon = config.Icon;
      piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), config.Category);
      var station = PrefabManager.Instance.GetPrefab(config.CraftingStation);
      piece.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
      piece.m_resources = config.Requirements.Select(r => new Piece.Requirement { m_resItem = PrefabManager.Instance.GetPrefab(r.Item).GetComponent<ItemDrop>(), m_amount = r.Amount, m_recover = r.Recover }).ToArray();
      table.m_pieces.Add(prefab); ZNetScene.instance.m_prefabs.Add(prefab);
      return true;
    }
  }
}

namespace Jotunn.Entities
{
  public class CustomItem
  {
    public CustomItem(string name, string basePrefabName)
    {
      ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, Managers.PrefabManager.Instance.GetPrefab(basePrefabName));
      ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
    }
    public GameObject ItemPrefab { get; }
    public ItemDrop ItemDrop { get; }
  }

  public class CustomPiece
  {
    public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config) { PiecePrefab = prefab; PieceConfig = config; Piece = prefab.GetComponent<Piece>(); }
    public GameObject PiecePrefab { get; }
    public Piece Piece { get; }
    public PieceConfig PieceConfig { get; }
  }
}

namespace Jotunn.Configs
{
  public class PieceConfig
  {
    public string Name, Description, PieceTable, Category, CraftingStation;
    public Sprite Icon;
    public RequirementConfig[] Requirements = new RequirementConfig[0];
  }

  public class RequirementConfig
  {
    public string Item;
    public int Amount;
    public bool Recover;
  }
}

namespace Jotunn.Utils
{
  public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
  public enum VersionStrictness { None, Major, Minor, Patch }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class NetworkCompatibilityAttribute : Attribute
  {
    public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
  }
}

namespace Jotunn.Extensions
{
  /// <summary>
  /// Jotunn's extension methods; the plug-in imports the namespace and calls none of them.
  /// </summary>
  public static class GameObjectExtensions { }
}
