// Does the host's part, in the game's order: BepInEx's loader adds the plug-in to a GameObject, then
// the game starts, one frame runs, and the plug-in is destroyed when the game closes.
using System;
using System.Linq;
using SolreTec.ArmorInscriptions;
using UnityEngine;

static class Program
{
  static void Main()
  {
    var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    World.Start();
    Time.Step(.02f);
    foreach (var item in ObjectDB.instance.m_items.Where(i => i.name.StartsWith("OCT_")))
      Console.WriteLine("Item " + item.name + ": " + item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    foreach (var piece in ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>()))
      Console.WriteLine("Hammer piece " + piece.name + " (" + piece.m_name + "): " + string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name)));
    UnityEngine.Object.Destroy(plugin);
  }
}
