/*
 * Keeps a case-insensitive table from armor and helmet prefab names to a tier cost of 1 to 7. Cost
 * reads it and returns 0 for unknown names, and Override can change entries at runtime. Plan
 * splits a patch count across inventory stacks.
 */
using System;
using System.Collections.Generic;

namespace SolreTec.ArmorInscriptions
{
  internal static class ArmorTiers
  {
    private static readonly Dictionary<string, int> Costs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    static ArmorTiers()
    {
      // Add overwrites through the indexer, so a name listed twice keeps its later tier.
      Add(1, "ArmorRagsChest ArmorRagsLegs ArmorLeatherChest ArmorLeatherLegs ArmorTrollLeatherChest ArmorTrollLeatherLegs ArmorBronzeChest ArmorBronzeLegs ArmorBerserkerChest ArmorBerserkerLegs ArmorHarvester1 ArmorHarvester2");
      Add(2, "ArmorIronChest ArmorIronLegs ArmorRootChest ArmorRootLegs");
      Add(3, "ArmorWolfChest ArmorWolfLegs ArmorFenringChest ArmorFenringLegs");
      Add(4, "ArmorPaddedCuirass ArmorPaddedGreaves ArmorLoxChest ArmorLoxLegs ArmorBerserkerUndeadChest ArmorBerserkerUndeadLegs");
      Add(5, "ArmorCarapaceChest ArmorCarapaceLegs ArmorMageChest ArmorMageLegs");
      Add(6, "ArmorFlametalChest ArmorFlametalLegs ArmorAshlandsMediumChest ArmorAshlandsMediumlegs ArmorMageChest_Ashlands ArmorMageLegs_Ashlands");
      Add(7, "ArmorDeepNorthHeavyChest ArmorDeepNorthHeavylegs ArmorDeepNorthMediumChest ArmorDeepNorthMediumlegs ArmorDeepNorthMageChest ArmorDeepNorthMagelegs");
      Add(1, "HelmetLeather HelmetTrollLeather HelmetBronze HelmetBerserkerHood HelmetDverger HelmetYule HelmetOdin HelmetMidsummerCrown HelmetStrawHat HelmetSweatBand HelmetCelebration");
      Add(2, "HelmetIron HelmetRoot");
      Add(3, "HelmetDrake HelmetFenring");
      Add(4, "HelmetPadded HelmetLox HelmetBerserkerUndead");
      Add(5, "HelmetCarapace HelmetMage HelmetFishingHat");
      Add(6, "HelmetFlametal HelmetAshlandsMediumHood HelmetMage_Ashlands");
      Add(7, "HelmetDNHeavy HelmetDNMediumHood HelmetDNMage HelmetCrownofValheim");
      // The numbered variants HelmetHat1 to HelmetHat10, ArmorTunic1 to ArmorTunic10 and
      // ArmorDress1 to ArmorDress10 all cost 1.
      for (int cap = 1; cap <= 10; cap++) Costs["HelmetHat" + cap] = 1;
      for (int variant = 1; variant <= 10; variant++) { Costs["ArmorTunic" + variant] = 1; Costs["ArmorDress" + variant] = 1; }
    }

    private static void Add(int cost, string names) { foreach (string n in names.Split(' ')) Costs[n] = cost; }
    internal static int Cost(string prefab) { int result; return prefab != null && Costs.TryGetValue(prefab, out result) ? result : 0; }
    /// <summary>
    /// Rejects blank names and costs outside 1 to 7; the trimmed name then replaces or adds an
    /// entry.
    /// </summary>
    internal static bool Override(string prefab, int cost) { if (string.IsNullOrWhiteSpace(prefab) || cost < 1 || cost > 7) return false; Costs[prefab.Trim()] = cost; return true; }

    /// <summary>
    /// Takes greedily in order and returns the amount to take from each stack. It returns null when
    /// needed is below 1, a stack is negative or the stacks fall short. Stacks 3 and 2 with needed
    /// 4 give 3 and 1, while needed 6 leaves 1 remaining and gives null.
    /// </summary>
    internal static int[] Plan(int[] stacks, int needed)
    {
      if (needed < 1) return null;
      int[] result = new int[stacks.Length]; int remaining = needed;
      for (int i = 0; i < stacks.Length; i++) { if (stacks[i] < 0) return null; result[i] = Math.Min(stacks[i], remaining); remaining -= result[i]; }
      return remaining == 0 ? result : null;
    }
  }
}
