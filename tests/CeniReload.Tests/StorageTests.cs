// Job 3: where the vault keeps its slot files (local config folder, or the game's cloud file system),
// and how a slot file that cannot be read counts.
using System.IO;
using BepInEx;
using RoR2;
using Torrenix.CeniReload.Storage;
using Xunit;
using Zio;
using Zio.FileSystems;

namespace CeniReload.Tests
{
    /// <summary>
    /// Each test builds its own HostWorld, loads the plugin, clears stages to trigger saves, and
    /// then checks where the slot file landed or how it is read back; the world is disposed at the
    /// end of each test.
    /// </summary>
    public class StorageTests
    {
        [Fact]
        public void CloudStorageOn_SavesIntoTheCloudSubDirectory_NothingLocal()
        {
            using HostWorld world = new HostWorld();
            // The subdirectory name set here becomes the first segment of the cloud path checked
            // below.
            world.WriteConfig("[Storage]", "UseCloudStorage = true", "CloudStorageSubDirectory = MyProfileSet");
            MemoryFileSystem cloud = new MemoryFileSystem();
            // The cloud file system is assigned before the plugin loads and before any stage clear
            // writes a slot.
            RoR2Application.cloudStorage = cloud;
            world.LoadPlugin();
            world.StartSoloRun();

            world.ClearStage();

            // Layout: cloud subdirectory, Vault, profile, survivor body, then the slot file; the
            // first clear fills slot 1.
            UPath slot = new UPath("/MyProfileSet/Vault/PlayerOneProfile/ScoutBody/slot_1.cenireload.json");
            Assert.True(cloud.FileExists(slot));
            Assert.Contains("\"stageSceneName\": \"dunes\"", cloud.ReadAllText(slot));
            // The save went only to the cloud, so the local vault stays empty, and the log line
            // carries the [Cloud] tag.
            Assert.Empty(world.VaultFiles());
            Assert.Contains(world.Log, l => l.Contains("Saved checkpoint [Cloud]: ScoutBody Slot 1"));
        }

        [Fact]
        public void CloudStorageOn_WithoutCloudFileSystem_SavesLocally()
        {
            using HostWorld world = new HostWorld();
            // Cloud is switched on, but RoR2Application.cloudStorage is never assigned here, so
            // the save falls back to the local config folder.
            world.WriteConfig("[Storage]", "UseCloudStorage = true");
            world.LoadPlugin();
            world.StartSoloRun();

            world.ClearStage();

            // Local layout: config path, plugin folder, Vault, profile, body, slot file.
            string expected = Path.Combine(Paths.ConfigPath, "Torrenix.CENI_RELOAD", "Vault", "PlayerOneProfile", "ScoutBody", "slot_1.cenireload.json");
            Assert.Equal(new[] { expected }, world.VaultFiles());
        }

        [Fact]
        public void CloudStorageOff_SavesLocally_EvenWhenTheGameHasCloudStorage()
        {
            using HostWorld world = new HostWorld();
            // No config is written, so UseCloudStorage keeps its default, which this test expects
            // to be off.
            MemoryFileSystem cloud = new MemoryFileSystem();
            RoR2Application.cloudStorage = cloud;
            world.LoadPlugin();
            world.StartSoloRun();

            world.ClearStage();

            Assert.Single(world.VaultFiles());
            // Nothing may appear under the cloud's /CENI_RELOAD folder.
            Assert.False(cloud.DirectoryExists(new UPath("/CENI_RELOAD")));
        }

        [Fact]
        public void CorruptSlotFile_CountsAsEmpty_AndTheNextSaveTakesIt()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();
            // Two clears fill slots 1 and 2; the first entry of VaultFiles is taken as slot 1.
            world.ClearStage();
            world.ClearStage();
            string slot1 = world.VaultFiles()[0];
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(slot1, "{ \"stageSceneName\": ");

            // An unreadable slot file loads as null.
            Assert.Null(VaultRepository.LoadSlot("PlayerOneProfile", "ScoutBody", 1));
            // Chat is cleared so only the third save's message is checked below.
            Chat.Clear();
            world.ClearStage();

            // Traced: the corrupt slot 1 counts as empty, so the third clear writes there with
            // stageClearCount 3, while slot 2 keeps its count of 2.
            Assert.Contains(Chat.readOnlyLog, l => l.Contains("Checkpoint saved to Slot 1"));
            Assert.Equal(3, VaultRepository.LoadSlot("PlayerOneProfile", "ScoutBody", 1).stageClearCount);
            Assert.Equal(2, VaultRepository.LoadSlot("PlayerOneProfile", "ScoutBody", 2).stageClearCount);
        }
    }
}
