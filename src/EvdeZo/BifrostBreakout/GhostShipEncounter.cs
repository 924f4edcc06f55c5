/*
 * Puts a crewed, loaded Karve in deep water near a player. Up to eight random points 60 to 100 m
 * away are tried, and the first one that AmbientEncounterSystem accepts as deep Ocean and clear of
 * players gets the ship at water-surface height. The cooldown starts only after a successful
 * spawn.
 */
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    /// <summary>
    /// A Karve adrift in deep Ocean water out of the player's reach, with three Wraiths aboard and
    /// randomized cargo; its hour-long cooldown begins once it is launched.
    /// </summary>
    internal static class GhostShipEncounter
    {
        private const string ShipPrefab = "Karve";
        private const string CrewPrefab = "Wraith";
        private const int CrewCount = 3;
        private const float MinimumPlayerDistance = 50f;
        private static readonly string[] CargoItems = { "Coins", "Amber", "AmberPearl", "Ruby", "SilverNecklace" };

        internal static void TrySpawn(Player player)
        {
            GameObject ship = ZNetScene.instance.GetPrefab(ShipPrefab), crew = ZNetScene.instance.GetPrefab(CrewPrefab);
            if (ship == null || crew == null)
            {
                AmbientEncounterSystem.Log.LogWarning("Ghost ship skipped: Karve or Wraith prefab unavailable.");
                return;
            }

            // If all eight points fail, the method returns without a ship, a log line or a
            // cooldown.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                Vector3 point = player.transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Random.Range(60f, 100f);
                if (!AmbientEncounterSystem.DeepOcean(point, out float surface) || !AmbientEncounterSystem.AwayFromPlayers(point, MinimumPlayerDistance))
                    continue;
                point.y = surface;
                GameObject karve = Object.Instantiate(ship, point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                for (int i = 0; i < CrewCount; i++)
                    Object.Instantiate(crew, karve.transform.TransformPoint(new Vector3(0f, 1f, (i - 1) * 2.5f)), karve.transform.rotation);
                Container hold = karve.GetComponentInChildren<Container>();
                if (hold != null)
                {
                    // Two to four different cargo items, each a random stack.
                    int kinds = Random.Range(2, 5), first = Random.Range(0, CargoItems.Length);
                    for (int i = 0; i < kinds; i++)
                        hold.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(CargoItems[(first + i) % CargoItems.Length]), Random.Range(1, 11));
                }

                AmbientEncounterSystem.BeginCooldown(AmbientEncounterSystem.GhostCooldownKey, AmbientEncounterSystem.GhostCooldownSeconds);
                AmbientEncounterSystem.Log.LogInfo("Ghost ship adrift at " + point + " with " + CrewCount + " Wraiths aboard.");
                return;
            }
        }
    }
}
