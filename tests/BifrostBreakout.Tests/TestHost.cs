/*
 * Starts the plug-in through the loader with its own temporary config folder and shuts it down on
 * dispose. A test builds a TestHost, optionally writing a config file first with Settings. It then
 * calls LoadWorld, drives EngineLoop, and inspects objects with the static lookups. Parallel test
 * runs are turned off because every host resets the same static engine loop and logger lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BifrostBreakout.Tests
{
    /// <summary>Starts the plug-in the way the loader does, in a fresh world, and stops it again.</summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// Plug-in GUID; the config file name is this plus .cfg.
        /// </summary>
        public const string Guid = "EvdeZo.BifrostBreakout";
        public static readonly string PluginPath = Path.Combine(AppContext.BaseDirectory, "BifrostBreakout.dll");

        public TestHost(Action<string> prepareConfig = null, params string[] morePlugins)
        {
            // Clears loop state and log lines left by an earlier host, so Log holds only this run.
            EngineLoop.Reset();
            BepInEx.Logging.Logger.Lines.Clear();
            // A new GUID-named folder keeps each host's config apart; prepareConfig writes into it
            // before the loader starts, so the plug-in reads those settings when it starts.
            ConfigDirectory = Path.Combine(Path.GetTempPath(), "bifrost-tests", System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigDirectory);
            prepareConfig?.Invoke(ConfigDirectory);
            // The main plug-in is always listed first, followed by any extra assemblies.
            Chainloader.Start(ConfigDirectory, new[] { PluginPath }.Concat(morePlugins).ToArray());
        }

        public string ConfigDirectory { get; }
        public string ConfigFile => Path.Combine(ConfigDirectory, Guid + ".cfg");
        public string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);

        public Player LoadWorld(Vector3 playerPosition, Func<float, float, Heightmap.Biome> biomes = null, Func<float, float, float> heights = null) =>
            GameWorld.Load(playerPosition, biomes, heights);

        /// <summary>Writes the plug-in's config file before the start, as a player would edit it.</summary>
        public static Action<string> Settings(string text) => dir => File.WriteAllText(Path.Combine(dir, Guid + ".cfg"), text);

        /// <summary>
        /// A default quaternion is all zeros and not a valid rotation, so it is replaced by
        /// identity.
        /// </summary>
        public static GameObject Spawn(string prefab, Vector3 position, Quaternion rotation = default) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, rotation == default ? Quaternion.identity : rotation);

        /// <summary>Runs frames until the condition holds or the time is up; true if it held.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds, float deltaTime = 0.5f)
        {
            // Checks, then runs one second; with maxSeconds 3 it checks at 0, 1 and 2, then once
            // more after the loop.
            for (float t = 0f; t < maxSeconds; t += 1f)
            {
                if (condition())
                    return true;
                EngineLoop.Run(1f, deltaTime);
            }

            return condition();
        }

        /// <summary>The live instances of a prefab that carry the component.</summary>
        public static T[] All<T>(string prefab) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => ZNetView.GetPrefabName(c.gameObject) == prefab).ToArray();

        /// <summary>
        /// Matches every transform by exact name, children included.
        /// </summary>
        public static List<GameObject> Active(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == name).Select(t => t.gameObject).ToList();

        public void Stop()
        {
            // Destroying the loader's manager object stops the plug-ins it started.
            if (Chainloader.ManagerObject != null)
                UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);
        }

        public void Dispose()
        {
            Stop();
            EngineLoop.Reset();
            // A folder that cannot be deleted is ignored, so cleanup never fails a test.
            try { Directory.Delete(ConfigDirectory, true); } catch (IOException) { }
        }
    }
}
