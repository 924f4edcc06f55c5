/*
 * Sets up a leviathan's infestation controller and clears out legacy egg objects. Configure adds
 * the controller if it is missing and initializes it with the view. When this peer is both the
 * server and the view's owner, Configure also scans every loaded Destructible. A Destructible is
 * destroyed when its ZDO carries a non-empty egg marker string. FindBarnacleRenderers picks child
 * renderers by their material names.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    internal static class SkyLeviathanInfestation
    {
        internal const string OozerPrefabName = "BlobElite";
        internal const string OozerMarkerKey = "Bifrost.SkygraveOozer";
        internal const string EggMarkerKey = "Bifrost.SkyLeviathanEgg";
        internal const string EggsCreatedKey = "Bifrost.SkyLeviathanEggsCreated";
        internal const string SacDestroyedCountKey = "Bifrost.SkyLeviathanSacDestroyedCount";
        internal const string SacDestroyedMaskKey = "Bifrost.SkyLeviathanSacDestroyedMask";
        internal const string CollapseArmedKey = "Bifrost.SkyLeviathanCollapseArmed";
        internal const string SacDisplayName = "Egg Sac";
        internal const int CollapseSacThreshold = 12;
        internal const float OozerAttemptSeconds = 75f;
        internal const float PlayerTriggerDistance = 60f;
        internal const float OozerCapRadius = 120f;
        internal const int DetachedOozerCap = 3;

        internal static void Configure(GameObject leviathan, ZNetView view, ZDO zdo, ManualLogSource log)
        {
            if (leviathan == null || view == null || zdo == null)
            {
                return;
            }

            SkyLeviathanInfestationController controller = leviathan.GetComponent<SkyLeviathanInfestationController>();
            if (controller == null)
            {
                controller = leviathan.AddComponent<SkyLeviathanInfestationController>();
            }

            controller.Initialize(view, log);

            if (ZNet.instance != null && ZNet.instance.IsServer() && view.IsOwner())
            {
                RemoveLoadedLegacyEggs(log);
            }
        }

        /// <summary>
        /// Includes inactive children. A renderer qualifies when any of its shared material names
        /// contains "barnacle", ignoring case. The result is never null; it is empty when the
        /// leviathan is null.
        /// </summary>
        internal static List<Renderer> FindBarnacleRenderers(GameObject leviathan)
        {
            List<Renderer> renderers = new List<Renderer>();
            if (leviathan == null)
            {
                return renderers;
            }

            foreach (Renderer renderer in leviathan.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                bool isBarnacle = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material != null && material.name.IndexOf("barnacle", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isBarnacle = true;
                        break;
                    }
                }

                if (isBarnacle)
                {
                    renderers.Add(renderer);
                }
            }

            return renderers;
        }

        /// <summary>
        /// Runs only on the server. The egg marker is stored as a string, and a missing or empty
        /// value means the object is not an egg. Ownership is claimed before the ZNetScene destroy
        /// so that this peer owns the object.
        /// </summary>
        internal static void RemoveLegacyEggIfPresent(GameObject gameObject, ManualLogSource log)
        {
            if (gameObject == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            ZNetView view = gameObject.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || string.IsNullOrEmpty(zdo.GetString(EggMarkerKey, string.Empty)))
            {
                return;
            }

            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            log?.LogInfo("Removed retired Sky Leviathan Seeker egg " + zdo.m_uid + ".");
            ZNetScene.instance.Destroy(gameObject);
        }

        private static void RemoveLoadedLegacyEggs(ManualLogSource log)
        {
            // Includes inactive objects, and passes each non-null Destructible's GameObject to
            // RemoveLegacyEggIfPresent.
            Destructible[] destructibles = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < destructibles.Length; i++)
            {
                if (destructibles[i] != null)
                {
                    RemoveLegacyEggIfPresent(destructibles[i].gameObject, log);
                }
            }
        }
    }
}
