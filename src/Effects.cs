/*
 * Removes stamina costs and speeds up swimming for the local player while matching inscribed gear
 * is equipped. Transpilers replace Character.HaveStamina and UseStamina calls inside vanilla
 * methods with static wrappers here. Each wrapper takes the same character and amount, skips the
 * check or cost when Active finds the inscription, and otherwise calls the original. Replace
 * checks the call count first, so a changed game method makes the patch throw instead of being
 * only partly rewritten.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Reflection.Emit; using HarmonyLib; using UnityEngine;
namespace SolreTec.ArmorInscriptions{
 internal static class Effects{
  /// <summary>
  /// Reads the equipped slots through private fields. Right is the right-hand item, used to detect
  /// the held tool.
  /// </summary>
  static readonly FieldInfo Chest=AccessTools.Field(typeof(Humanoid),"m_chestItem"),Legs=AccessTools.Field(typeof(Humanoid),"m_legItem"),Helmet=AccessTools.Field(typeof(Humanoid),"m_helmetItem"),Right=AccessTools.Field(typeof(Humanoid),"m_rightItem");
  /// <summary>
  /// True only for the local player, and only when the armor in the id's slot fits, is not broken
  /// (durability above 0 when it uses durability) and carries the flag.
  /// </summary>
  internal static bool Active(Character character,string id){var player=character as Player;if(!player||player!=Player.m_localPlayer||!Rules.IsKnown(id))return false;var item=(ItemDrop.ItemData)(Rules.IsHelmet(id)?Helmet.GetValue(player):Rules.IsLegs(id)?Legs.GetValue(player):Chest.GetValue(player));return Plugin.Compatible(item,id)&&(!item.m_shared.m_useDurability||item.m_durability>0)&&Rules.Has(item.m_customData,id);}
  /// <summary>
  /// A hammer, hoe or cultivator in the right hand maps to builder or cultivator, and those are
  /// checked on the chest armor.
  /// </summary>
  static bool ToolUse(Character character){var player=character as Player;if(!player||player!=Player.m_localPlayer)return false;var item=(ItemDrop.ItemData)Right.GetValue(player);var id=item!=null&&item.m_dropPrefab?Rules.ToolInscription(item.m_dropPrefab.name):null;return id!=null&&Active(character,id);}
  /// <summary>
  /// The wrappers are static and take (Character, float) because the instance call they replace
  /// already has the character and amount on the stack.
  /// </summary>
  public static bool BuildHave(Character c,float n){return ToolUse(c)||c.HaveStamina(n);} public static void BuildUse(Character c,float n){if(!ToolUse(c))c.UseStamina(n);}
  public static bool RunHave(Character c,float n){return Active(c,"runner")||c.HaveStamina(n);} public static void RunUse(Character c,float n){if(!Active(c,"runner"))c.UseStamina(n);}
  public static bool JumpHave(Character c,float n){return Active(c,"leaper")||c.HaveStamina(n);} public static void JumpUse(Character c,float n){if(!Active(c,"leaper"))c.UseStamina(n);}
  /// <summary>
  /// With tidewalker active, a swim speed of 2 becomes 2.5.
  /// </summary>
  public static bool SwimHave(Character c,float n){return Active(c,"snorkel")||c.HaveStamina(n);} public static void SwimUse(Character c,float n){if(!Active(c,"snorkel"))c.UseStamina(n);} public static void SwimSpeed(Character c,ref float speed){speed*=Rules.SwimMultiplier(Active(c,"tidewalker"));}
  /// <summary>
  /// Holding a mapped tool reports not-in-place-mode to UpdateHover, whether or not the inscription
  /// is applied.
  /// </summary>
  public static bool HoverPlaceMode(Character c){var player=c as Player;var tool=player&&player==Player.m_localPlayer?(ItemDrop.ItemData)Right.GetValue(player):null;if(tool!=null&&tool.m_dropPrefab&&Rules.ToolInscription(tool.m_dropPrefab.name)!=null)return false;return c.InPlaceMode();}
  /// <summary>
  /// InPlaceMode is looked up with no parameters, the stamina methods with one float. With
  /// firstOnly set, only the first matching call is redirected; for example, Jump has two
  /// HaveStamina calls and only the first changes.
  /// </summary>
  internal static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> input,string oldName,string newName,int expected,bool firstOnly){var list=new List<CodeInstruction>(input);var target=AccessTools.Method(typeof(Character),oldName,oldName=="InPlaceMode"?Type.EmptyTypes:new[]{typeof(float)});int found=0;foreach(var i in list)if(i.Calls(target))found++;if(found!=expected)throw new InvalidOperationException("Unsupported Valheim code: "+oldName+" expected "+expected+", got "+found);bool first=false;foreach(var i in list)if(i.Calls(target))if(!firstOnly||!first){i.opcode=OpCodes.Call;i.operand=AccessTools.Method(typeof(Effects),newName);first=true;}return list;}
  /// <summary>
  /// Inner Replace feeds its result to the outer one, so both call kinds are swapped in a single
  /// pass over the list.
  /// </summary>
  [HarmonyPatch(typeof(Player),"UpdatePlacement")] static class Place{static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c){return Replace(Replace(c,"HaveStamina","BuildHave",2,false),"UseStamina","BuildUse",2,false);}}
  [HarmonyPatch(typeof(Player),"Repair")] static class Repair{static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c){return Replace(c,"UseStamina","BuildUse",1,false);}}
  [HarmonyPatch(typeof(Player),"CheckRun")] static class Run{static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c){return Replace(Replace(c,"HaveStamina","RunHave",2,false),"UseStamina","RunUse",1,false);}}
  [HarmonyPatch(typeof(Character),"Jump")] static class JumpCheck{static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c){return Replace(c,"HaveStamina","JumpHave",2,true);}}
  [HarmonyPatch(typeof(Player),"OnJump")] static class JumpCost{static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c){return Replace(c,"UseStamina","JumpUse",1,false);}}
  [HarmonyPatch(typeof(Player),"OnSwimming")] static class SwimCost{static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c){return Replace(Replace(c,"UseStamina","SwimUse",1,false),"HaveStamina","SwimHave",1,false);}}
  [HarmonyPatch(typeof(Character),"UpdateSwimming")] static class SwimMovement{static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input){
   // UpdateSwimming must call ApplyStatusEffectSpeedMods exactly twice, and only the first call is
   // used.
   var t=AccessTools.Method(typeof(SEMan),"ApplyStatusEffectSpeedMods");var list=new List<CodeInstruction>(input);var calls=new List<int>();
   for(int i=0;i<list.Count;i++)if(list[i].Calls(t))calls.Add(i);
   if(calls.Count!=2)throw new InvalidOperationException("Unsupported swimming speed-modifier call count: "+calls.Count);
   // The instruction three before the call must load the speed local's address; otherwise patching
   // stops.
   int after=calls[0];var local=list[after-3];if(local.opcode!=OpCodes.Ldloca&&local.opcode!=OpCodes.Ldloca_S)throw new InvalidOperationException("Swimming speed local not found");
   // After the first status-effect adjustment, passes this character and the same local by ref to
   // SwimSpeed, so tidewalker multiplies the adjusted speed.
   list.InsertRange(after+1,new[]{new CodeInstruction(OpCodes.Ldarg_0),new CodeInstruction(local.opcode,local.operand),new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(Effects),"SwimSpeed"))});
   return list;}}
  [HarmonyPatch(typeof(Player),"UpdateHover")] static class Hover{static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c){return Replace(c,"InPlaceMode","HoverPlaceMode",1,false);}}}
 /// <summary>
 /// Tiers 1–3 are always allowed. Tiers 4–5 need the rack, and tiers 6–7 need both the rack and
 /// tools. For example, tier 5 with a rack but no tools is allowed, while tier 6 is not.
 /// </summary>
 internal static class ExtensionRules{internal static bool Allows(int tier,bool rack,bool tools){return tier>=1&&tier<=7&&(tier<=3||rack&&(tier<=5||tools));}}
}
