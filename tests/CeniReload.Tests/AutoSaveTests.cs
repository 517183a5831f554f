// Job 2: Stage.Start (postfix) on the host saves the run 0.8 s in, from the second stage on, in Stage
// scenes only, into the survivor's bucket: empty slot first, else the oldest unlocked one.
using System.IO;
using System.Linq;
using RoR2;
using Torrenix.CeniReload.Model;
using Torrenix.CeniReload.Storage;
using UnityEngine;
using Xunit;

namespace CeniReload.Tests
{
    public class AutoSaveTests
    {
        /// <summary>
        /// Together with Bucket this names the folder the slots are read from,
        /// VaultRoot/Profile/Bucket. The bucket is the survivor's body name because HostWorld makes
        /// Scout the profile's preferred survivor.
        /// </summary>
        private const string Profile = "PlayerOneProfile";
        private const string Bucket = "ScoutBody";

        [Fact]
        public void SecondStage_SavesAfterTheDelay_WithChatLine()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();
            // Two seconds on the first stage write nothing, because saving starts only from the
            // second stage.
            FrameLoop.RunFor(2f);
            Assert.Empty(world.VaultFiles());

            // No scene is passed, so the run picks the next stage itself; the asserts below expect
            // it to be "dunes".
            Run.instance.AdvanceStage();
            // Half a second in there is still no file.
            FrameLoop.RunFor(0.5f);
            Assert.Empty(world.VaultFiles());
            // After another half second (1.0 s in all) there is one file, so the save lands
            // between 0.5 s and 1.0 s into the stage.
            FrameLoop.RunFor(0.5f);

            Assert.Single(world.VaultFiles());
            // Slot 1 is used because the bucket is empty and empty slots are filled first.
            CheckpointSnapshot saved = VaultRepository.LoadSlot(Profile, Bucket, 1);
            Assert.Equal("dunes", saved.stageSceneName);
            // The second stage has a clear count of 1. The chat line's "Stage 2" is that count
            // plus one.
            Assert.Equal(1, saved.stageClearCount);
            Assert.Equal(Run.instance.seed, saved.seed);
            Assert.Contains(Chat.readOnlyLog, l => l.Contains("Checkpoint saved to Slot 1 (Dry Dunes — Stage 2)."));
        }

        [Fact]
        public void IntermissionScene_IsNotSaved_NextStageIs()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();

            // "market" is an intermission scene. It writes no file and no line with the "CENI
            // RELOAD" prefix, so it is skipped silently.
            world.ClearStage(SceneCatalog.FindSceneDef("market"));
            Assert.Empty(world.VaultFiles());
            Assert.DoesNotContain(Chat.readOnlyLog, l => l.Contains("CENI RELOAD"));

            // The stage after the market still goes to slot 1, which shows the skip used no slot.
            world.ClearStage();
            Assert.Single(world.VaultFiles());
            Assert.Equal("marsh", VaultRepository.LoadSlot(Profile, Bucket, 1).stageSceneName);
        }

        [Fact]
        public void FullBucket_OverwritesOldestUnlocked_ThenAllLockedWritesNothing()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();
            // Five clears fill slots 1 to 5 with clear counts 1 to 5, one save per stage.
            for (int i = 0; i < 5; i++)
            {
                world.ClearStage();
            }
            Assert.Equal(5, world.VaultFiles().Length);
            // ToggleSlotLock returns whether it worked and reports the new state through out. A
            // state of true means slot 1 was unlocked before the call.
            Assert.True(VaultRepository.ToggleSlotLock(Profile, Bucket, 1, out bool locked) && locked);

            // The chat log is cleared so the Contains check below can only match this save's line.
            Chat.Clear();
            // The sixth clear finds no empty slot. Slot 1 is locked, so the oldest unlocked slot
            // is 2 (count 2), and it takes count 6 while slot 1 keeps count 1.
            world.ClearStage();
            Assert.Equal(1, VaultRepository.LoadSlot(Profile, Bucket, 1).stageClearCount);
            Assert.Equal(6, VaultRepository.LoadSlot(Profile, Bucket, 2).stageClearCount);
            Assert.Contains(Chat.readOnlyLog, l => l.Contains("Checkpoint saved to Slot 2"));

            // Locking slots 2 to 5 leaves no unlocked slot in the bucket.
            for (int slot = 2; slot <= 5; slot++)
            {
                Assert.True(VaultRepository.ToggleSlotLock(Profile, Bucket, slot, out locked) && locked);
            }
            // The file texts are taken now so the next clear can be shown to change nothing.
            string[] before = world.VaultFiles().Select(File.ReadAllText).ToArray();
            Chat.Clear();
            world.ClearStage();

            Assert.Equal(before, world.VaultFiles().Select(File.ReadAllText).ToArray());
            // Exactly one prefixed line is expected. It names the survivor by display name (Scout)
            // and the bucket's five slots.
            string line = Assert.Single(Chat.readOnlyLog, l => l.Contains("CENI RELOAD"));
            Assert.Contains("All 5 slots for Scout are locked", line);
        }

        [Fact]
        public void WriteFailure_ChatsCouldNotSave()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();
            // A folder where slot 1's file goes: the slot reads as empty but cannot be written.
            Directory.CreateDirectory(Path.Combine(world.VaultRoot, Profile, Bucket, "slot_1.cenireload.json"));

            // This save fails on the directory placed at slot 1's path.
            world.ClearStage();

            Assert.Contains(Chat.readOnlyLog, l => l.Contains("Could not save checkpoint for Stage 2."));
            // LoadSlot returns null for a path that is a directory, so nothing usable was written.
            Assert.Null(VaultRepository.LoadSlot(Profile, Bucket, 1));
        }

        [Fact]
        public void ChatMessagesOff_SavesSilently()
        {
            using HostWorld world = new HostWorld();
            // The .cfg is written before the plug-in loads, so binding reads false instead of
            // writing the default.
            world.WriteConfig("[Notifications]", "ShowChatMessages = false");
            world.LoadPlugin();
            world.StartSoloRun();

            world.ClearStage();

            // The save still happens; only the chat line is left out.
            Assert.Single(world.VaultFiles());
            Assert.DoesNotContain(Chat.readOnlyLog, l => l.Contains("CENI RELOAD"));
        }
    }
}
