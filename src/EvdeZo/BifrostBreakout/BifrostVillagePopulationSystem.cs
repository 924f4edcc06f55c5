/*
 * Adds supplemental copies of the two wood-village zone locations under a Bifrost_Village_ name
 * and group, leaving the original entries in place. Register must run against a ZoneSystem whose
 * location list is already filled. A Harmony prefix then counts placed supplemental villages by
 * their own name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;

namespace EvdeZo.BifrostBreakout {
    internal static class VillagePopulationSystem {
        private const string Prefix = "Bifrost_Village_";
        private const string Group = "Bifrost_Villages";
        private static readonly string[] Sources = { "WoodVillage1", "WoodVillage2" };
        private static ManualLogSource _log;

        internal static void Initialize(ManualLogSource log) { _log = log; }
        internal static void Shutdown() { _log = null; }

        /// <summary>
        /// Calling Register again adds nothing, because a source whose supplemental name is already
        /// in the list is skipped.
        /// </summary>
        internal static void Register(ZoneSystem world) {
            if (world == null) return;
            int added = 0;
            for (int index = 0; index < Sources.Length; index++) {
                string source = Sources[index];
                string name = Prefix + source;
                if (Find(world.m_locations, name) != null) continue;
                ZoneSystem.ZoneLocation vanilla = Find(world.m_locations, source);
                if (vanilla == null) {
                    _log?.LogWarning("Village population source was not found: " + source + ".");
                    continue;
                }
                // Clone the vanilla entry before changing its identity and group.
                ZoneSystem.ZoneLocation supplemental = vanilla.Clone();
                supplemental.m_name = name;
                supplemental.m_enable = true;
                // Each copy requests at least one village: a vanilla quantity of 0 still yields 1.
                supplemental.m_quantity = Math.Max(1, vanilla.m_quantity);
                supplemental.m_group = Group;
                // Copies sit at least 600 m from similar locations: a vanilla 300 becomes 600,
                // while 800 stays 800.
                supplemental.m_minDistanceFromSimilar = Math.Max(600f, vanilla.m_minDistanceFromSimilar);
                world.m_locations.Add(supplemental);
                added++;
                _log?.LogInfo("Added " + supplemental.m_quantity + " supplemental " + source + " Draugr-village requests (vanilla request count preserved).");
            }
            _log?.LogInfo("Village population registration added " + added + " supplemental entries, approximately doubling the two vanilla Draugr-village location budgets without editing vanilla entries.");
        }

        internal static bool IsSupplemental(ZoneSystem.ZoneLocation location) {
            return location != null && location.m_name != null && location.m_name.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the first entry whose name or prefab name matches exactly, or null.
        /// </summary>
        private static ZoneSystem.ZoneLocation Find(List<ZoneSystem.ZoneLocation> locations, string name) {
            for (int index = 0; index < locations.Count; index++) {
                ZoneSystem.ZoneLocation current = locations[index];
                if (current != null && (string.Equals(current.m_name, name, StringComparison.Ordinal) || string.Equals(current.m_prefabName, name, StringComparison.Ordinal))) return current;
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CountNrOfLocation))]
    internal static class BifrostVillageCountPatch {
        [HarmonyPrefix]
        private static bool Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation __0, ref int __result) {
            // Supplemental entries are counted by matching name among placed locations, skipping
            // placements without a location. Any other location goes to the original method.
            if (!VillagePopulationSystem.IsSupplemental(__0)) return true;
            __result = __instance.GetLocationList().Count(value => value.m_location != null && value.m_location.m_name == __0.m_name);
            return false;
        }
    }
}
