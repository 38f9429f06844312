/*
 * Sets up the plugin, its six inscription patch items and the Harmony patches that present them in
 * the game. Awake reads armor tier overrides, hooks Register to the vanilla-prefab event and
 * applies all patches. Register then clones each patch item from leather scraps and registers the
 * bench pieces. The patches add the items to Hildir's stock, block using a patch directly and list
 * applied inscriptions in tooltips. Rules holds the ids, the custom-data keys that mark armor as
 * inscribed, the costs and the all-or-nothing TryApply.
 */
using System;using System.Collections.Generic;using System.Linq;using BepInEx;using HarmonyLib;using UnityEngine;using Jotunn.Entities;using Jotunn.Utils;
namespace SolreTec.ArmorInscriptions{
 /// <summary>
 /// Every connected peer must run this mod, with matching versions checked down to patch level.
 /// </summary>
 [BepInPlugin(Guid,"Armor Inscriptions","0.5.2")][BepInDependency("com.jotunn.jotunn","2.30.2")][BepInIncompatibility("Basil_NoStamCosts")][BepInIncompatibility("org.tonsit.interactwhilebuilding")][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
 public sealed class Plugin:BaseUnityPlugin{
  /// <summary>
  /// Items maps each inscription id to its registered item and is filled only by Register. Instance
  /// is set in Awake and used for error logging.
  /// </summary>
  public const string Guid="SolreTec.ArmorInscriptions"; internal static Plugin Instance; Harmony harmony; internal static readonly Dictionary<string,CustomItem> Items=new Dictionary<string,CustomItem>();
  /// <summary>
  /// Overrides take the form "prefab=count", separated by commas. An entry is warned about and
  /// skipped if it lacks exactly one "=", has a non-integer count, or is refused by
  /// ArmorTiers.Override. If PatchAll throws partway, the patches already applied are removed
  /// before the exception is rethrown.
  /// </summary>
  void Awake(){Instance=this;Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable+=Register;foreach(var item in Config.Bind("Armor tiers","Overrides","","Optional comma-separated armor prefab=patch count overrides (1 to 7). Unknown armor is blocked until mapped.").Value.Split(new[]{','},StringSplitOptions.RemoveEmptyEntries)){var pair=item.Split('=');int n;if(pair.Length!=2||!int.TryParse(pair[1],out n)||!ArmorTiers.Override(pair[0],n))Logger.LogWarning("Invalid armor tier override: "+item);} harmony=new Harmony(Guid);try{harmony.PatchAll();}catch{harmony.UnpatchSelf();throw;} Logger.LogInfo("Armor Inscriptions 0.5.2: private test build. Six item-bound inscriptions; Hildir purchases and rare treasure finds.");}
  /// <summary>
  /// OnDestroy reverses Awake: it closes the menu, unhooks Register and removes the Harmony
  /// patches.
  /// </summary>
  void Update(){ApplyMenu.Tick();} void OnDestroy(){ApplyMenu.Close();Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable-=Register;if(harmony!=null)harmony.UnpatchSelf();}
  /// <summary>
  /// Other ids get their first letter upper-cased, so "runner" becomes "Runner's Inscription".
  /// </summary>
  internal static string Title(string id){switch(id){case"snorkel":return"Snorkel Inscription";case"tidewalker":return"Tidewalker Inscription";default:return char.ToUpperInvariant(id[0])+id.Substring(1)+"'s Inscription";}}
  /// <summary>
  /// The default branch covers "cultivator" and any id not listed.
  /// </summary>
  internal static string Benefit(string id){switch(id){case"runner":return"Running costs no stamina.";case"leaper":return"Jumping costs no stamina.";case"snorkel":return"Swimming costs no stamina and prevents exhaustion drowning.";case"tidewalker":return"Swim 25% faster.";case"builder":return"Hammer building, removal and repairs cost no stamina.";default:return"Hoe and cultivator use cost no stamina.";}}
  internal static string Slot(string id){return Rules.IsHelmet(id)?"helmet":Rules.IsLegs(id)?"leg armor":"body armor";}
  /// <summary>
  /// A patch fits only one armor type: helmet for snorkel and tidewalker, legs for runner and
  /// leaper, chest for the rest. Unknown ids and null items are never compatible.
  /// </summary>
  internal static bool Compatible(ItemDrop.ItemData item,string id){return Rules.IsKnown(id)&&item!=null&&item.m_shared!=null&&item.m_shared.m_itemType==(Rules.IsHelmet(id)?ItemDrop.ItemData.ItemType.Helmet:Rules.IsLegs(id)?ItemDrop.ItemData.ItemType.Legs:ItemDrop.ItemData.ItemType.Chest);}
  /// <summary>
  /// Recognises a patch item by its drop prefab name, "OCT_Inscription_&lt;id&gt;". Any other item
  /// returns null.
  /// </summary>
  internal static string PatchId(ItemDrop.ItemData item){if(item==null||!item.m_dropPrefab)return null;foreach(var id in Rules.Ids)if(item.m_dropPrefab.name=="OCT_Inscription_"+id)return id;return null;}

  /// <summary>
  /// Only the trader named Hildir, ignoring "(Clone)", gets the patches. The price is 0 until
  /// Eikthyr is defeated, and then nothing is added. Patches already in the list are not added
  /// twice.
  /// </summary>
  [HarmonyPatch(typeof(Trader),"GetAvailableItems")] static class TraderItems{static void Postfix(Trader __instance,ref List<Trader.TradeItem> __result){if(__instance.name.Replace("(Clone)","")!="Hildir"||!ZoneSystem.instance)return;int price=Rules.Price(k=>ZoneSystem.instance.GetGlobalKey(k));if(price==0)return;foreach(var item in Items)if(!__result.Any(x=>x.m_prefab==item.Value.ItemDrop))__result.Add(new Trader.TradeItem{m_prefab=item.Value.ItemDrop,m_stack=1,m_price=price,m_requiredGlobalKey=Rules.BossKeys[0],m_tooltip="",m_name="",m_buyKey="",m_incrementKey="",m_buyPlayerEffects=new EffectList()});}}
  /// <summary>
  /// Any non-patch item falls through to the original UseItem. A patch always returns false, so it
  /// is never consumed by use. Only the local player sees a message, which explains where the patch
  /// must be and how to apply it.
  /// </summary>
  [HarmonyPatch(typeof(Humanoid),"UseItem")] static class Use{static bool Prefix(Humanoid __instance,Inventory __0,ItemDrop.ItemData __1){if(PatchId(__1)==null)return true;var player=__instance as Player;if(player!=Player.m_localPlayer||!player)return false;var inventory=__0??player.GetInventory();if(inventory!=player.GetInventory()||!inventory.ContainsItem(__1)){player.Message(MessageHud.MessageType.Center,"Move the patch into your inventory first.");return false;}player.Message(MessageHud.MessageType.Center,"Use an Inscription Bench to apply this patch.");return false;}}
  [HarmonyPatch] static class Tooltip{
   /// <summary>
   /// Chooses the single public static GetTooltip overload whose first parameter is ItemData.
   /// Single throws if there is none or more than one, which stops patching.
   /// </summary>
   static System.Reflection.MethodBase TargetMethod(){return typeof(ItemDrop.ItemData).GetMethods(System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public).Single(m=>m.Name=="GetTooltip"&&m.GetParameters()[0].ParameterType==typeof(ItemDrop.ItemData));}
   /// <summary>
   /// Lists only inscriptions that are set in the item's custom data and fit its armor slot. Last
   /// priority puts this section after text added by other postfixes.
   /// </summary>
   [HarmonyPostfix][HarmonyPriority(Priority.Last)]static void Postfix(ItemDrop.ItemData __0,ref string __result){if(__0==null)return;var ids=Rules.Ids.Where(id=>Compatible(__0,id)&&Rules.Has(__0.m_customData,id)).ToArray();if(ids.Length==0)return;__result+="\n\n<color=#E5C36B>Inscriptions</color>";foreach(var id in ids)__result+="\n<color=#E5C36B>"+Title(id)+"</color> — "+Benefit(id);__result+="\nActive while equipped. Permanent on this item.";}}
  /// <summary>
  /// The ContainsKey check lets the event fire more than once without duplicates. Each id has its
  /// own try, so one failed item does not block the others. An item goes into Items only after
  /// ItemManager accepts it. Bench registration is tried separately on every call.
  /// </summary>
  void Register(){foreach(var id in Rules.Ids)if(!Items.ContainsKey(id))try{var item=new CustomItem("OCT_Inscription_"+id,"LeatherScraps");var s=item.ItemDrop.m_itemData.m_shared;s.m_name=Title(id);s.m_description="Apply to "+Slot(id)+". "+Benefit(id)+"\n\nUse an Inscription Bench to choose armor. Builder and Cultivator need one matching patch; other inscriptions need 1-7 by armor tier. Bench extensions still follow armor tier. Consumed on application. Permanent on that item; works only while equipped. Replacing armor requires another patch.";s.m_itemType=ItemDrop.ItemData.ItemType.Material;s.m_weight=.1f;s.m_maxStackSize=20;s.m_maxQuality=1;s.m_value=0;s.m_questItem=false;s.m_icons=new[]{LoadIcon(id)};if(!Jotunn.Managers.ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Registration rejected");Items.Add(id,item);}catch(Exception e){Logger.LogError("Cannot register "+id+": "+e);} try{Bench.Register();TailoringExtensions.Register();}catch(Exception e){Logger.LogError("Inscription Bench registration failed: "+e);}}
  /// <summary>
  /// Reads the embedded resource "patch.&lt;id&gt;.png" in a loop, because Read may return fewer
  /// bytes than asked; a 0 read before the end throws. LoadImage replaces the 2×2 placeholder
  /// texture with the image's real size. The sprite pivot is centred at 100 pixels per unit.
  /// </summary>
  internal static Sprite LoadIcon(string id){using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("patch."+id+".png")){if(stream==null)throw new System.IO.FileNotFoundException("Missing patch icon: "+id);var bytes=new byte[stream.Length];for(int offset=0;offset<bytes.Length;){int read=stream.Read(bytes,offset,bytes.Length-offset);if(read==0)throw new System.IO.EndOfStreamException();offset+=read;}var texture=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!texture.LoadImage(bytes))throw new InvalidOperationException("Invalid patch PNG");texture.filterMode=FilterMode.Bilinear;texture.wrapMode=TextureWrapMode.Clamp;return Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),100f);}}
  internal void Error(Exception e){Logger.LogError(e);}
  /// <summary>
  /// After the HUD wakes, lifts the piece health display 20 units.
  /// </summary>
  [HarmonyPatch(typeof(Hud),"Awake")] static class HudLayout{static void Postfix(RectTransform ___m_pieceHealthRoot){if(___m_pieceHealthRoot)___m_pieceHealthRoot.anchoredPosition+=new Vector2(0f,20f);}}
 }
 static class Rules{
  /// <summary>
  /// BossKeys are global keys in boss order. Only index 0 (Eikthyr) is used here, as the trader's
  /// required key.
  /// </summary>
  internal const string Prefix="oct_armor_inscription_"; internal static readonly string[] Ids={"runner","leaper","cultivator","builder","snorkel","tidewalker"}; internal static readonly string[]BossKeys={"defeated_eikthyr","defeated_gdking","defeated_bonemass","defeated_dragon","defeated_goblinking","defeated_queen","defeated_fader"};
  internal static bool IsLegs(string s){return s=="runner"||s=="leaper";} internal static bool IsHelmet(string s){return s=="snorkel"||s=="tidewalker";} internal static float SwimMultiplier(bool active){return active?1.25f:1f;}
  /// <summary>
  /// Builder and cultivator always cost one patch; other inscriptions cost the armor tier. An
  /// unknown id or a tier outside 1–7 gives 0. Key("runner") gives
  /// "oct_armor_inscription_runner_v1".
  /// </summary>
  internal static bool IsKnown(string s){return Array.IndexOf(Ids,s)>=0;} internal static int PatchCost(string s,int tier){if(!IsKnown(s)||tier<1||tier>7)return 0;return s=="builder"||s=="cultivator"?1:tier;} internal static string Key(string s){return Prefix+s+"_v1";}
  /// <summary>
  /// An inscription counts only when its key holds exactly "1".
  /// </summary>
  internal static bool Has(IDictionary<string,string> d,string s){string v;return d!=null&&d.TryGetValue(Key(s),out v)&&v=="1";}
  internal static int Price(Func<string,bool> defeated){if(!defeated("defeated_eikthyr"))return 0;return 500;}
  /// <summary>
  /// Maps the held tool's prefab to the inscription that frees it from stamina cost. Other tools
  /// give null.
  /// </summary>
  internal static string ToolInscription(string prefab){if(prefab=="Hammer")return "builder";if(prefab=="Hoe"||prefab=="Cultivator")return "cultivator";return null;}
  /// <summary>
  /// The flag is written before consume runs, so a successful consume leaves the item inscribed. If
  /// consume returns false or throws, the key is restored to its earlier value or removed. It
  /// refuses a wrong slot, multiple armor, an unknown id or an inscription already set.
  /// </summary>
  internal static bool TryApply(IDictionary<string,string> d,string s,bool correctSlot,bool singleArmor,Func<bool> consume){if(d==null||!IsKnown(s)||!correctSlot||!singleArmor||Has(d,s))return false;string old;bool existed=d.TryGetValue(Key(s),out old);d[Key(s)]="1";try{if(consume())return true;}catch{if(existed)d[Key(s)]=old;else d.Remove(Key(s));throw;}if(existed)d[Key(s)]=old;else d.Remove(Key(s));return false;}
 }
}
