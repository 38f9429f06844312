using System;
using UnityEngine;
using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers;

namespace SolreTec.ArmorInscriptions
{
  /// <summary>
  /// The Leather Rack and the Stitching Tools, buildable extensions of the Inscription Bench. Armor
  /// of tier 4 and up needs them within 5m of the bench.
  /// </summary>
  public sealed class TailoringExtensions : MonoBehaviour
  {
    private static GameObject rack, stitching;
    [SerializeField] private bool tools;

    internal static void Register()
    {
      // Each piece registers only once, and only after AddPiece succeeds, so a call that threw can
      // be tried again.
      if (!rack) rack = Add("OCT_LeatherRack", false, new PieceConfig { Name = "Leather Rack", Description = "Stretches hides beside an Inscription Bench. Within 5m it lets the bench inscribe tier 4 and 5 armor.", Icon = Plugin.LoadIcon("leatherrack"), Requirements = new RequirementConfig[] {
        new RequirementConfig { Item="Wood", Amount=10, Recover=true }, new RequirementConfig { Item="DeerHide", Amount=4, Recover=true } } });
      if (!stitching) stitching = Add("OCT_StitchingTools", true, new PieceConfig { Name = "Stitching Tools", Description = "Needles, thread and shears for an Inscription Bench. Within 5m, with a Leather Rack, it lets the bench inscribe tier 6 and 7 armor.", Icon = Plugin.LoadIcon("stitchingtools"), Requirements = new RequirementConfig[] {
        new RequirementConfig { Item="Wood", Amount=6, Recover=true }, new RequirementConfig { Item="BronzeNails", Amount=5, Recover=true }, new RequirementConfig { Item="LinenThread", Amount=4, Recover=true } } });
    }

    private static GameObject Add(string prefab, bool tools, PieceConfig config)
    {
      GameObject go = Bench.Clone(prefab, parent => BenchVisual.BuildExtension(parent, tools));
      // One collider round the rack's frame, or round the tool table.
      if (tools) Bench.Box(go, new Vector3(0, 0.5f, 0), new Vector3(0.8f, 1f, 0.6f)); else Bench.Box(go, new Vector3(0, 0.86f, 0), new Vector3(1.45f, 1.72f, 0.64f));
      go.AddComponent<TailoringExtensions>().tools = tools;
      config.PieceTable = "Hammer"; config.Category = "Crafting"; config.CraftingStation = "piece_workbench";
      if (!PieceManager.Instance.AddPiece(new CustomPiece(go, false, config))) throw new InvalidOperationException(config.Name + " registration rejected");
      return go;
    }

    /// <summary>
    /// Null when the extensions standing within 5m (25 is 5 squared) of the bench allow the tier;
    /// else what is missing.
    /// </summary>
    internal static string Missing(Bench bench, int tier)
    {
      bool hasRack = false, hasTools = false;
      foreach (var extension in FindObjectsOfType<TailoringExtensions>())
        if ((extension.transform.position - bench.transform.position).sqrMagnitude <= 25f) { hasRack |= !extension.tools; hasTools |= extension.tools; }
      if (ExtensionRules.Allows(tier, hasRack, hasTools)) return null;
      return hasRack ? "Needs Stitching Tools" : tier <= 5 || hasTools ? "Needs a Leather Rack" : "Needs a Leather Rack and Stitching Tools";
    }
  }
}
