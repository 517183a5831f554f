// Job 1: BepInEx loads the plug-in; Awake binds the settings, logs, and applies the Harmony hooks.
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Networking;
using Torrenix.CeniReload;
using UnityEngine;
using Xunit;

namespace CeniReload.Tests
{
    /// <summary>
    /// The tests check that the .cfg gets its defaults, that a user's edit is read, and that
    /// destroying the plug-in unhooks everything.
    /// </summary>
    public class PluginLoadTests
    {
        [Fact]
        public void Load_WritesTheFourSettingsWithDefaults_AndLogsInitialized()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();

            // No .cfg existed before loading, so every entry read here was written with its
            // default.
            string[] lines = File.ReadAllLines(world.ConfigFilePath);
            Assert.Equal("[Checkpoints]", SectionOf(lines, "AutoSaveOnStageStart = true"));
            Assert.Equal("[Notifications]", SectionOf(lines, "ShowChatMessages = true"));
            Assert.Equal("[Storage]", SectionOf(lines, "UseCloudStorage = false"));
            Assert.Equal("[Storage]", SectionOf(lines, "CloudStorageSubDirectory = CENI_RELOAD"));
            Assert.Contains(world.Log, l => l.StartsWith("Info: ") && l.Contains("CENI_RELOAD v1.0.0 initialized"));
        }

        [Fact]
        public void Load_ReadsTheUsersEditOfTheConfig_AutoSaveOff()
        {
            using HostWorld world = new HostWorld();
            // The .cfg is edited before the plug-in loads; any values the user did not set should
            // still take defaults.
            world.WriteConfig("[Checkpoints]", "AutoSaveOnStageStart = false");
            world.LoadPlugin();

            world.StartSoloRun();
            // With auto-save on, these two clears would each save (stages 2 and 3).
            world.ClearStage();
            world.ClearStage();

            Assert.Empty(world.VaultFiles());
            Assert.DoesNotContain(Chat.readOnlyLog, l => l.Contains("CENI RELOAD"));
        }

        [Fact]
        public void DestroyingThePluginObject_RemovesTheHooks()
        {
            using HostWorld world = new HostWorld();
            CeniReloadPlugin plugin = world.LoadPlugin();
            // DestroyImmediate runs OnDestroy at once, before the run starts.
            Object.DestroyImmediate(plugin.gameObject);

            world.StartSoloRun();
            // With the hooks gone, this second stage saves nothing.
            world.ClearStage();
            Assert.Empty(world.VaultFiles());

            NetworkManagerSystem.ShowMainMenu();
            FrameLoop.Run(2);
            // Neither the main menu nor the lobby gets its vault button once unhooked.
            Assert.Null(GameObject.Find("CENIRELOAD_MainMenuLoadButton"));
            NetworkManagerSystem.HostLobby(GameModeCatalog.FindGameModeIndex(NetworkManagerSystem.ClassicRunName));
            FrameLoop.Run(2);
            Assert.Null(GameObject.Find("CENIRELOAD_OpenVaultButton"));
        }

        /// <summary>The [section] line above the given "Key = value" line.</summary>
        private static string SectionOf(string[] lines, string entry)
        {
            // This is an exact line match, so the entry must be written with the " = " spacing.
            int index = System.Array.IndexOf(lines, entry);
            Assert.True(index >= 0, $"'{entry}' is not in the .cfg");
            // The result is the last "[" line before the entry, which is the section it belongs
            // to.
            return lines.Take(index).Last(l => l.StartsWith("["));
        }
    }
}
