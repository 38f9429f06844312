/*
 * Defines the Inscription Bench building piece and handles players using it. Register clones a
 * template building into a new prefab with a built visual and box colliders. It adds a crafting
 * station that borrows the workbench's animation and effects, then puts the piece in the hammer's
 * Crafting category. At runtime CanUse decides whether the local player may use the bench.
 * Interacting with the bench, or using a patch item on it, opens ApplyMenu.
 */
using System;
using UnityEngine;
using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Extensions;

namespace SolreTec.ArmorInscriptions
{
  public sealed class Bench : MonoBehaviour, Hoverable, Interactable
  {
    internal const string Prefab = "OCT_InscriptionBench";
    /// <summary>
    /// Set only after AddPiece succeeds, so repeat Register calls return early and a rejected
    /// registration throws and leaves it unset.
    /// </summary>
    private static GameObject registered;

    internal static void Register()
    {
      if (registered) return;
      GameObject go = Clone(Prefab, BenchVisual.Build);
      WearNTear piece = go.GetComponent<WearNTear>();
      piece.m_comOffset = new Vector3(0f, 0.6f, 0f); piece.m_health = 200f; piece.m_noRoofWear = false; piece.m_noSupportWear = false; piece.m_supports = false;

      // Collision shape: a tabletop slab at height 1, four legs from the ground to 0.96 at x ±0.86
      // and z ±0.38, and a raised back panel offset toward +z.
      Box(go, new Vector3(0, 1f, 0), new Vector3(2.12f, 0.13f, 1.06f));
      foreach (float x in new float[] { -0.86f, 0.86f })
        foreach (float z in new float[] { -0.38f, 0.38f }) Box(go, new Vector3(x, 0.48f, z), new Vector3(0.15f, .96f, .15f));
      Box(go, new Vector3(0, 1.36f, 0.46f), new Vector3(2.05f, .50f, .12f));

      Piece placement = go.GetComponent<Piece>();
      placement.m_noInWater = true; placement.m_groundPiece = false; placement.m_clipGround = false;
      go.AddComponent<Bench>();
      CraftingStation workbench = PrefabManager.Instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
      // A use distance of 4 matches the squared distance of 16 checked in CanUse; there is no
      // skill and no roof or fire requirement.
      CraftingStation station = go.AddComponent<CraftingStation>();
      station.m_name = "Inscription Bench"; station.m_icon = Plugin.LoadIcon("bench");
      station.m_craftRequireRoof = false; station.m_craftRequireFire = false; station.m_showBasicRecipies = false; station.m_canRepair = false;
      station.m_useDistance = 4f; station.m_hasCraftTab = true; station.m_useAnimation = workbench.m_useAnimation;
      station.m_craftingSkill = Skills.SkillType.None; station.m_connectionPoint = go.transform; station.m_roofCheckPoint = go.transform;
      station.m_craftItemEffects = workbench.m_craftItemEffects; station.m_craftItemDoneEffects = workbench.m_craftItemDoneEffects;

      PieceConfig config = new PieceConfig { Name = "Inscription Bench", Description = "Sew purchased inscription patches onto body or leg armor. Higher-tier armor needs more matching patches. Press Use to select a patch and armor.", PieceTable = "Hammer", Category = "Crafting", CraftingStation = "piece_workbench", Icon = Plugin.LoadIcon("bench"), Requirements = new RequirementConfig[] {
        new RequirementConfig { Item="Wood", Amount=20, Recover=true }, new RequirementConfig { Item="LeatherScraps", Amount=10, Recover=true }, new RequirementConfig { Item="DeerHide", Amount=5, Recover=true } } };
      if (!PieceManager.Instance.AddPiece(new CustomPiece(go, false, config))) throw new InvalidOperationException("Bench registration rejected");
      registered = go;
    }

    /// <summary>
    /// Clones the beehive into a piece prefab whose new, worn and weathered visuals are the model
    /// that visual builds.
    /// </summary>
    internal static GameObject Clone(string prefab, Func<GameObject, GameObject> visual)
    {
      GameObject template = PrefabManager.Instance.GetPrefab("piece_beehive");
      if (!template) throw new InvalidOperationException("Building template unavailable");
      GameObject go = PrefabManager.Instance.CreateClonedPrefab(prefab, template);
      // Removes the beehive behaviour, its child visuals and its colliders. The caller's box
      // colliders and the visual replace them.
      foreach (var old in go.GetComponents<Beehive>()) UnityEngine.Object.DestroyImmediate(old);
      // Children are destroyed from the last index down, so each removal leaves the lower indices
      // still to visit unchanged.
      for (int i = go.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
      foreach (var collider in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
      go.transform.localScale = Vector3.one; go.transform.localRotation = Quaternion.identity;

      WearNTear piece = go.GetComponent<WearNTear>();
      // The builder's result becomes the new state. The worn and weathered states are copies of it
      // parented to the piece and start inactive, and only the new model is a fragment root.
      piece.m_new = visual(go);
      piece.m_worn = UnityEngine.Object.Instantiate(piece.m_new, go.transform); piece.m_worn.name = "Worn";
      piece.m_broken = UnityEngine.Object.Instantiate(piece.m_new, go.transform); piece.m_broken.name = "Weathered";
      piece.m_new.SetActive(true); piece.m_worn.SetActive(false); piece.m_broken.SetActive(false);
      piece.m_fragmentRoots = new GameObject[] { piece.m_new };
      return go;
    }

    internal static void Box(GameObject go, Vector3 center, Vector3 size) { var collider = go.AddComponent<BoxCollider>(); collider.center = center; collider.size = size; }

    /// <summary>
    /// Requires a live component and the local player alive and not teleporting. It also needs a
    /// valid network view, a distance of at most 4 (squared 16) and PrivateArea access at the bench
    /// position. Tick rechecks this to close the menu.
    /// </summary>
    internal bool CanUse(Player player)
    {
      return this != null && player != null && player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting() &&
        GetComponent<ZNetView>() is ZNetView view && view.IsValid() && (player.transform.position - transform.position).sqrMagnitude <= 16f &&
        PrivateArea.CheckAccess(transform.position, 0f, false, false);
    }
    public string GetHoverName() { return "Inscription Bench"; }
    public float GetHoverOffset() { return 0f; }
    public string GetHoverText() { return Localization.instance.Localize("Inscription Bench\n[<color=yellow><b>$KEY_Use</b></color>] Apply armor inscriptions"); }
    /// <summary>
    /// Hold interactions and users that are not players are refused.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) { if (hold || !(user is Player p) || !CanUse(p)) return false; ApplyMenu.Open(p, this); return true; }
    /// <summary>
    /// Only items with a non-null Plugin.PatchId are accepted, and their kind is passed on to Open.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { string kind = Plugin.PatchId(item); Player p = user as Player; if (kind == null || !CanUse(p)) return false; ApplyMenu.Open(p, this, kind); return true; }
  }
}
