/*
 * Tests of plugin start-up and shutdown. Creating a TestHost loads the plugin, which logs its
 * name, writes a config file with default settings and applies Harmony patches under TestHost.Guid
 * that Stop removes. The other two tests seed the config folder through the constructor callback
 * before start. They check that a config already named after the GUID keeps its content, and that
 * another plugin's config is neither migrated nor copied.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace BifrostBreakout.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void FirstStartWritesTheSettingsAndPatchesAndStopUnpatches()
        {
            using var host = new TestHost();
            Assert.Contains("[Info:Bifrost Breakout] Bifrost Breakout", host.Log);
            string config = File.ReadAllText(host.ConfigFile);
            Assert.Contains("[Mountain Strongholds]", config);
            Assert.Contains("QuantityPerVariant = 20", config);
            Assert.True(Harmony.HasAnyPatches(TestHost.Guid));
            host.Stop();
            Assert.False(Harmony.HasAnyPatches(TestHost.Guid));
        }

        [Fact]
        public void PresentConfigIsLeftAsItIs()
        {
            const string text = "[Custom]\n\nKept = yes\n";
            using var host = new TestHost(dir => File.WriteAllText(Path.Combine(dir, TestHost.Guid + ".cfg"), text));
            Assert.DoesNotContain("Migrated existing Bifrost settings", host.Log);
            Assert.Contains("Kept = yes", File.ReadAllText(host.ConfigFile));
        }

        [Fact]
        public void FirstStartWithoutAMatchingOlderFileCopiesNothing()
        {
            const string other = "[Other]\n\nMarker = 7\n";
            using var host = new TestHost(dir => File.WriteAllText(Path.Combine(dir, "Some.Other.Plugin.cfg"), other));
            Assert.DoesNotContain("Migrated existing Bifrost settings", host.Log);
            // The check passes whether or not a config is written, as long as it lacks the other
            // file's marker.
            Assert.True(!File.Exists(host.ConfigFile) || !File.ReadAllText(host.ConfigFile).Contains("Marker = 7"));
        }
    }
}
