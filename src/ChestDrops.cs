/*
 * Adds at most one inscription patch to a generated treasure chest when its default loot is
 * filled. The postfix runs last, after the listed loot mods, and acts only for the network owner
 * of a chest that was not placed by a player. ChestIdentity gives a tier of 1 to 7. The ZDO flag
 * is set before the roll, so each chest rolls only once. A win needs Eikthyr defeated; it adds one
 * random patch and saves the container. Errors are logged and the existing loot is kept.
 */
using System; using HarmonyLib; using UnityEngine;
namespace SolreTec.ArmorInscriptions{ [HarmonyPatch(typeof(Container),"AddDefaultItems")] internal static class ChestDrops{ internal const string Rolled="oct_inscription_chest_roll_v1"; [HarmonyPostfix] [HarmonyPriority(Priority.Last)] [HarmonyAfter("SolreTec.WorthwhileTreasures","randyknapp.mods.epicloot")] static void Postfix(Container __instance){ try{ var view=AccessTools.Field(typeof(Container),"m_nview").GetValue(__instance) as ZNetView; if(!view||!view.IsOwner()||view.GetZDO()==null)return; var zdo=view.GetZDO(); if(zdo.GetBool(Rolled,false))return; var piece=__instance.GetComponent<Piece>(); if(piece&&piece.IsPlacedByPlayer())return; int tier=ChestIdentity.Tier(__instance,view);if(tier==0)return;zdo.Set(Rolled,true); bool unlocked=ZoneSystem.instance&&ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"); if(!ChestPolicy.PatchWins(tier,UnityEngine.Random.Range(0,100),unlocked))return; var inv=AccessTools.Field(typeof(Container),"m_inventory").GetValue(__instance) as Inventory; string id=Rules.Ids[UnityEngine.Random.Range(0,Rules.Ids.Length)]; var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab("OCT_Inscription_"+id):null; if(inv==null||!prefab||!inv.AddItem(prefab,1)){Plugin.Instance.Error(new InvalidOperationException("Treasure patch skipped: missing inventory/prefab or no room. Original loot preserved."));return;} AccessTools.Method(typeof(Container),"Save",Type.EmptyTypes).Invoke(__instance,null); }catch(Exception e){Plugin.Instance.Error(e);} } }
    /// <summary>
    /// Uses the name of the prefab registered under the ZDO's prefab hash, so scene clone suffixes
    /// do not matter. Biomes not listed here, or a missing world generator, keep tier 1.
    /// </summary>
    internal static class ChestIdentity{ internal static int Tier(Container chest,ZNetView view){var prefab=ZNetScene.instance&&view&&view.GetZDO()!=null?ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()):null;var name=prefab?prefab.name:chest.gameObject.name;int biomeTier=1; if(WorldGenerator.instance!=null)switch(WorldGenerator.instance.GetBiome(chest.transform.position.x,chest.transform.position.z)){case Heightmap.Biome.Swamp:biomeTier=2;break;case Heightmap.Biome.Mountain:biomeTier=3;break;case Heightmap.Biome.Plains:biomeTier=4;break;case Heightmap.Biome.Mistlands:biomeTier=5;break;case Heightmap.Biome.AshLands:biomeTier=6;break;case Heightmap.Biome.DeepNorth:biomeTier=7;break;} return ChestPolicy.Tier(name,biomeTier);} }
    internal static class ChestPolicy{
     /// <summary>
     /// Strips trailing "(Clone)" or "(number)" groups one at a time, so "TreasureChest_swamp
     /// (1)(Clone)" becomes "TreasureChest_swamp". Any other text in parentheses stops the loop.
     /// Null or empty input gives "".
     /// </summary>
     internal static string Normalize(string name){if(string.IsNullOrEmpty(name))return "";name=name.Trim();while(name.EndsWith(")",StringComparison.Ordinal)){int open=name.LastIndexOf('(');if(open<0)break;string inner=name.Substring(open+1,name.Length-open-2);int number;if(inner!="Clone"&&!int.TryParse(inner,out number))break;name=name.Substring(0,open).TrimEnd();}return name;}
     /// <summary>
     /// Names that do not start with "treasurechest_" return 0, which means no roll. Keywords are
     /// tested from tier 7 down and the first match wins. A chest name with no keyword falls back
     /// to the biome tier, clamped to 1–7.
     /// </summary>
     internal static int Tier(string name,int biomeTier){name=Normalize(name).ToLowerInvariant();if(!name.StartsWith("treasurechest_",StringComparison.Ordinal))return 0;if(name.Contains("deepnorth"))return 7;if(name.Contains("charred")||name.Contains("ashland"))return 6;if(name.Contains("dvergr")||name.Contains("mistland"))return 5;if(name.Contains("plains")||name.Contains("heath"))return 4;if(name.Contains("mountain"))return 3;if(name.Contains("sunkencrypt")||name.Contains("swamp"))return 2;if(name.Contains("forestcrypt")||name.Contains("fcrypt")||name.Contains("trollcave")||name.Contains("blackforest")||name.Contains("meadows"))return 1;return Math.Max(1,Math.Min(7,biomeTier));}
     /// <summary>
     /// The roll is 0–99 and wins when it is below the tier. For tier 3, rolls 0, 1 or 2 win, a 3%
     /// chance.
     /// </summary>
     internal static bool PatchWins(int tier,int roll,bool unlocked){return unlocked&&tier>=1&&tier<=7&&roll>=0&&roll<100&&roll<tier;} } }
