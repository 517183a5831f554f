// Jobs 9-11: LOAD CHECKPOINT in the lobby or main menu window puts a saved run back into a new run
// through the Run/Stage hooks, only in the checkpoint's game mode; the main menu and a game over
// drop a pending load.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HostSession;
using RoR2;
using RoR2.Artifacts;
using RoR2.Networking;
using Torrenix.CeniReload.Core;
using Torrenix.CeniReload.Model;
using Torrenix.CeniReload.Storage;
using UnityEngine;
using Xunit;

namespace CeniReload.Tests
{
    /// <summary>
    /// Most tests play the same six-stage solo run, then load its newest checkpoint through the UI
    /// and compare the live run with values read back from the vault.
    /// </summary>
    public class RestoreTests
    {
        /// <summary>
        /// Both ids are reused in the later lobby, so a restore can match players by id and not by
        /// join order.
        /// </summary>
        private static readonly NetworkUserId TwoId = new NetworkUserId(76561190000000002UL, 0);
        private static readonly NetworkUserId ThreeId = new NetworkUserId(76561190000000003UL, 0);

        /// <summary>The checkpoint of the saved run's seventh stage (second loop), in ScoutBody slot 1.</summary>
        private sealed class SavedRun
        {
            /// <summary>
            /// The restored run must reuse this seed.
            /// </summary>
            public ulong Seed;
            public string Scene;
            /// <summary>
            /// The clear count and the two loop fields together place the run on stage 7, in its
            /// second loop.
            /// </summary>
            public int StageClearCount;
            public int LoopClearCount;
            public int StageClearCountAtLoopStart;
            /// <summary>
            /// This is read from the checkpoint, not from the live stopwatch, because the save
            /// happens part way into the stage.
            /// </summary>
            public float RunTime;
        }

        [Fact]
        public void LoadFromLobby_RestoresTheSoloRun()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            SavedRun saved = PlaySoloRunWithLoot(world);

            // With no lobby open, one is hosted first.
            OpenLobbyWindowAndLoad();

            AssertRestoredSoloRun(world, saved);
            // Hard was set in the saved run's lobby, and the new lobby never set it, so the
            // difficulty comes from the checkpoint.
            Assert.Equal(DifficultyIndex.Hard, Run.instance.selectedDifficulty);
        }

        [Fact]
        public void LoadFromMainMenu_RestoresTheSoloRun_AutoSavesFromTheNextStageOn()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            SavedRun saved = PlaySoloRunWithLoot(world);
            // The profile now picks another survivor; the saved one comes back all the same.
            world.LocalUser.userProfile.SetSurvivorPreference(HostContent.Ranger);
            // The vault texts are kept to show that loading writes no file.
            string[] vault = world.VaultFiles().Select(File.ReadAllText).ToArray();

            // The game over returns to the title; two frames let the main menu's load button
            // appear.
            Run.instance.BeginGameOver();
            FrameLoop.Run(2);
            HostWorld.Click("CENIRELOAD_MainMenuLoadButton");
            // One frame opens the window before its load button is clicked.
            FrameLoop.Step();
            HostWorld.Click("LoadCheckpointButton");
            // One second covers the launch, the stage start and the restore.
            FrameLoop.RunFor(1f);

            AssertRestoredSoloRun(world, saved);
            Assert.Equal(DifficultyIndex.Hard, Run.instance.selectedDifficulty);
            // The restored stage is not saved over a slot.
            Assert.Equal(vault, world.VaultFiles().Select(File.ReadAllText).ToArray());

            // The next stage saves again, over the oldest slot (2).
            world.ClearStage();
            // Slots 2 to 5 hold clear counts 2 to 5, and slot 1 holds 6, so slot 2 is the oldest.
            // It now holds 6 + 1 = 7 with the same seed.
            CheckpointSnapshot next = VaultRepository.LoadSlot("PlayerOneProfile", "ScoutBody", 2);
            Assert.Equal((saved.StageClearCount + 1, saved.Seed), (next.stageClearCount, next.seed));
        }

        [Fact]
        public void SimulacrumRunWithEvolution_IsRefusedInAClassicLobby_ComesBackAsSavedFromTheMainMenu()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            // This is a Simulacrum lobby (InfiniteTowerRun), so the checkpoint's game mode is not
            // Classic.
            NetworkManagerSystem.HostLobby(GameModeCatalog.FindGameModeIndex("InfiniteTowerRun"));
            // MonsterTeamGainsItems is the Evolution artifact named in the test.
            PreGameController.instance.ruleBook.SetArtifactEnabled(MonsterTeamGainsItemsArtifactManager.ArtifactName, true);
            FrameLoop.Run(2);
            HostWorld.Click("ReadyButton");
            FrameLoop.Run(2);
            InfiniteTowerRun tower = (InfiniteTowerRun)Run.instance;
            // Two waves leave the wave index at 2.
            tower.AdvanceWave();
            tower.AdvanceWave();
            CharacterMaster player = world.Player();
            // The changed skill variant should come back through loadoutBase64.
            player.loadout.SetSkillVariant(BodyCatalog.FindBodyIndex("ScoutBody"), 1, 2);
            // The Whetstones go through the devotion controller and are saved as devotionItems,
            // apart from the inventory.
            DevotionInventoryController.GetOrCreate(player).GiveItem(ItemCatalog.FindItemIndex("Whetstone"), 3);
            player.voidCoins = 7;
            // Evolution gives the monsters an item at each of the two stage starts; slot 2 holds both.
            world.ClearStage();
            world.ClearStage();
            // Slot 2 holds the second clear's save, the newest, so Evolution's two gifts are both
            // in it.
            CheckpointSnapshot saved = VaultRepository.LoadSlot("PlayerOneProfile", "ScoutBody", 2);
            Assert.Equal((2, 2, 2, 7u), (saved.simulacrumWaveIndex, saved.simulacrumEnemyItems.Count, saved.evolutionItemIterator, saved.players[0].voidCoins));
            Assert.Equal(new[] { ("SpeedBoots", 1), ("Medkit", 1) }, Entries(saved.evolutionMonsterItems));
            Assert.Equal(new[] { ("Whetstone", 3) }, Entries(saved.players[0].devotionItems));

            // A Classic lobby's vault does not load it: nothing launches and the window stays open.
            HostClassicLobby();
            OpenLobbyWindowAndLoad();
            // The refused load launches no run and sets no pending restore.
            Assert.Null(Run.instance);
            Assert.False(SnapshotRestore.IsRestoringRun);
            Assert.NotNull(GameObject.Find("CENIRELOAD_VaultModalBackdrop"));
            // The warning names both the checkpoint's game mode and the lobby's.
            Assert.Contains(world.Log, l => l.StartsWith("Warning: ") && l.Contains("'InfiniteTowerRun' run and the lobby is 'ClassicRun'"));

            // The main menu's window has no lobby mode to clash with, so the same checkpoint loads
            // there.
            NetworkManagerSystem.ShowMainMenu();
            FrameLoop.Run(2);
            HostWorld.Click("CENIRELOAD_MainMenuLoadButton");
            FrameLoop.Step();
            HostWorld.Click("LoadCheckpointButton");
            FrameLoop.RunFor(1f);

            // The launched run takes the checkpoint's mode, not Classic.
            Assert.IsType<InfiniteTowerRun>(Run.instance);
            Assert.Contains(Chat.readOnlyLog, l => l.Contains("Checkpoint restored from Slot 2"));
            // Capturing the live run again and comparing it field by field with the saved snapshot
            // checks the full round trip.
            CheckpointSnapshot restored = SnapshotCapture.CaptureCurrentRun();
            Assert.Equal(Entries(saved.evolutionMonsterItems), Entries(restored.evolutionMonsterItems));
            Assert.Equal(Entries(saved.simulacrumEnemyItems), Entries(restored.simulacrumEnemyItems));
            Assert.Equal(Entries(saved.players[0].devotionItems), Entries(restored.players[0].devotionItems));
            Assert.Equal(
                (saved.evolutionItemIterator, saved.simulacrumWaveIndex, saved.simulacrumEnemyItemPatternIndex, saved.players[0].loadoutBase64, saved.players[0].voidCoins),
                (restored.evolutionItemIterator, restored.simulacrumWaveIndex, restored.simulacrumEnemyItemPatternIndex, restored.players[0].loadoutBase64, restored.players[0].voidCoins));
        }

        [Fact]
        public void MultiplayerSnapshot_GivesEachPlayerTheirOwnItems_ByIdentity()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            HostClassicLobby();
            NetworkManagerSystem.AddRemotePlayer("Player Two", TwoId, HostContent.Ranger);
            NetworkManagerSystem.AddRemotePlayer("Player Three", ThreeId, HostContent.Scout);
            FrameLoop.Run(2);
            HostWorld.Click("ReadyButton");
            FrameLoop.Run(2);
            // Each player gets a different item, so a mix-up would show.
            Give(MasterOf("Player One"), "SpeedBoots", 1);
            Give(MasterOf("Player Two"), "Whetstone", 2);
            Give(MasterOf("Player Three"), "LuckyCoin", 3);
            // Only Player Two gets money, 222.
            MasterOf("Player Two").money = 222;
            // One clear writes the Multiplayer bucket's checkpoint.
            world.ClearStage();

            // The players join the new lobby in another order, and Three picks another survivor.
            HostClassicLobby();
            // Three joins first and now picks Ranger; Two joins second and picks Scout.
            NetworkManagerSystem.AddRemotePlayer("Player Three", ThreeId, HostContent.Ranger);
            NetworkManagerSystem.AddRemotePlayer("Player Two", TwoId, HostContent.Scout);
            OpenLobbyWindowAndLoad();

            // Items follow the network user id. Join order and current survivor picks do not
            // matter.
            Assert.Equal(new[] { ("SpeedBoots", 1) }, Items(MasterOf("Player One")));
            Assert.Equal(new[] { ("Whetstone", 2) }, Items(MasterOf("Player Two")));
            Assert.Equal(new[] { ("LuckyCoin", 3) }, Items(MasterOf("Player Three")));
            Assert.Equal(222u, MasterOf("Player Two").money);
            // Bodies come from the snapshot too: Two stays Ranger and Three stays Scout, against
            // the new lobby picks.
            Assert.Equal("RangerBody", MasterOf("Player Two").bodyPrefab.name);
            Assert.Equal("ScoutBody", MasterOf("Player Three").bodyPrefab.name);
        }

        [Fact]
        public void UnknownItemName_IsSkipped_TheRestIsRestored()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            SavedRun saved = PlaySoloRunWithLoot(world);
            string file = world.VaultFiles()[0];
            // The replace depends on the file's exact "key": "value" spacing. After it, the
            // SpeedBoots entry names an item the catalog does not know.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"itemName\": \"SpeedBoots\"", "\"itemName\": \"RemovedModItem\""));

            OpenLobbyWindowAndLoad();

            CharacterMaster player = world.Player();
            // SpeedBoots is dropped and Whetstone stays. The temporary item, the scene and the
            // chat line below show the rest still loads.
            Assert.Equal(new[] { ("Whetstone", 1) }, Items(player));
            Assert.Equal(1.5f, player.inventory.GetTempItemRawValue(ItemCatalog.FindItemIndex("Medkit")));
            Assert.Equal(saved.Scene, SceneCatalog.GetSceneDefForCurrentScene().baseSceneName);
            // The skipped name is logged as a warning.
            Assert.Contains(world.Log, l => l.StartsWith("Warning: ") && l.Contains("RemovedModItem"));
            Assert.Contains(Chat.readOnlyLog, l => l.Contains("Checkpoint restored from Slot 1"));
        }

        [Fact]
        public void ClientInTheLobby_CannotLoad()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            PlaySoloRunWithLoot(world);
            CheckpointSnapshot snapshot = VaultRepository.LoadSlot("PlayerOneProfile", "ScoutBody", 1);

            // Joining as a client leaves this process without a server.
            NetworkManagerSystem.JoinLobbyAsClient(GameModeCatalog.FindGameModeIndex(NetworkManagerSystem.ClassicRunName));
            FrameLoop.Run(2);

            // A client's begin call returns false and leaves no pending restore or run behind.
            Assert.False(SnapshotRestore.BeginLoadFromLobby(snapshot));
            Assert.False(SnapshotRestore.IsRestoringRun);
            Assert.Null(Run.instance);
        }

        [Fact]
        public void MainMenu_DropsAPendingLoad_TheNextRunStartsFresh()
        {
            using HostWorld world = new HostWorld();
            BeginLoadInANewLobby(world);

            // Back to the title before the launched run starts.
            NetworkManagerSystem.ShowMainMenu();
            // Right after ShowMainMenu the load is still pending; it is dropped one frame later.
            Assert.True(SnapshotRestore.IsRestoringRun);
            FrameLoop.Step();
            Assert.False(SnapshotRestore.IsRestoringRun);

            AssertNextRunStartsFresh(world);
        }

        [Fact]
        public void GameOver_DropsAPendingLoad_TheNextRunStartsFresh()
        {
            using HostWorld world = new HostWorld();
            BeginLoadInANewLobby(world);

            // The launched run is lost before it starts; the title it returns to never starts.
            Run.instance.BeginGameOver();
            // Unlike the main menu, the game over drops the pending load at once.
            Assert.False(SnapshotRestore.IsRestoringRun);

            AssertNextRunStartsFresh(world);
        }

        /// <summary>
        /// A solo run on Hard: two items, a temporary item, one equipment, a minion with an item and
        /// money; six stages cleared, so the newest checkpoint (stage 7, in the second loop) has
        /// taken the oldest slot, 1.
        /// </summary>
        private static SavedRun PlaySoloRunWithLoot(HostWorld world)
        {
            NetworkManagerSystem.ShowMainMenu();
            FrameLoop.Run(2);
            HostWorld.Click("GenericMenuButton (Singleplayer)");
            FrameLoop.Run(2);
            // Hard is set before Ready so the difficulty is part of the saved run.
            PreGameController.instance.ruleBook.SetDifficulty(DifficultyIndex.Hard);
            HostWorld.Click("ReadyButton");
            FrameLoop.Run(2);

            CharacterMaster player = world.Player();
            Give(player, "SpeedBoots", 2);
            Give(player, "Whetstone", 1);
            player.inventory.GiveTempItem(ItemCatalog.FindItemIndex("Medkit"), 1.5f);
            // The Blaster's cooldown ends 12 s from now, and it holds 1 charge.
            player.inventory.SetEquipment(new EquipmentState(EquipmentCatalog.FindEquipmentIndex("Blaster"), Run.FixedTimeStamp.now + 12f, 1), 0, 0);
            // The turret's 2 LuckyCoin must come back with a living minion.
            Give(player.SpawnMinion(MasterCatalog.FindMasterPrefab("TurretMaster")), "LuckyCoin", 2);
            player.money = 310;
            // Clears 1 to 5 fill slots 1 to 5 with counts 1 to 5. Clear 6 overwrites the oldest,
            // slot 1, with count 6.
            for (int i = 0; i < 6; i++)
            {
                world.ClearStage();
            }
            CheckpointSnapshot slot1 = VaultRepository.LoadSlot("PlayerOneProfile", "ScoutBody", 1);
            Assert.Equal(6, slot1.stageClearCount);
            return new SavedRun
            {
                Seed = Run.instance.seed,
                Scene = SceneCatalog.GetSceneDefForCurrentScene().baseSceneName,
                StageClearCount = Run.instance.stageClearCount,
                LoopClearCount = Run.instance.loopClearCount,
                StageClearCountAtLoopStart = Run.instance.NetworkstageClearCountAtLoopStart,
                RunTime = slot1.runFixedTime,
            };
        }

        private static void AssertRestoredSoloRun(HostWorld world, SavedRun saved)
        {
            Run run = Run.instance;
            Assert.NotNull(run);
            Assert.Equal(saved.Seed, run.seed);
            Assert.Equal((saved.StageClearCount, saved.LoopClearCount, saved.StageClearCountAtLoopStart), (run.stageClearCount, run.loopClearCount, run.NetworkstageClearCountAtLoopStart));
            // The stopwatch resumes at the saved time and then runs through up to a second of
            // frames, which the 1.5 s margin allows for.
            Assert.InRange(run.GetRunStopwatch(), saved.RunTime, saved.RunTime + 1.5f);
            Assert.Equal(saved.Scene, SceneCatalog.GetSceneDefForCurrentScene().baseSceneName);
            Assert.False(SnapshotRestore.IsRestoringRun);

            CharacterMaster player = Assert.Single(PlayerCharacterMasterController.instances).master;
            // The body is Scout even when the profile now prefers Ranger.
            Assert.Equal("ScoutBody", player.bodyPrefab.name);
            Assert.Equal(310u, player.money);
            Assert.Equal(new[] { ("SpeedBoots", 2), ("Whetstone", 1) }, Items(player));
            Assert.Equal(1.5f, player.inventory.GetTempItemRawValue(ItemCatalog.FindItemIndex("Medkit")));
            EquipmentState equipment = player.inventory.GetEquipment(0, 0);
            Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Blaster"), equipment.equipmentIndex);
            Assert.Equal(1, equipment.charges);

            // The minion is found by its owner. A non-null body shows it was spawned into the
            // stage, not only given a master.
            CharacterMaster minion = Assert.Single(CharacterMaster.readOnlyInstancesList, m => m.minionOwnership?.ownerMaster == player);
            Assert.Equal("TurretBody", minion.bodyPrefab.name);
            Assert.NotNull(minion.GetBody());
            Assert.Equal(new[] { ("LuckyCoin", 2) }, Items(minion));
            // The stage number is the clear count plus one, 6 + 1 = 7.
            Assert.Contains(Chat.readOnlyLog, l => l.Contains($"Checkpoint restored from Slot 1 (Dry Dunes — Stage {saved.StageClearCount + 1})."));
        }

        /// <summary>After a saved run, a new lobby begins loading its checkpoint; the launched run has not started yet.</summary>
        private static void BeginLoadInANewLobby(HostWorld world)
        {
            world.LoadPlugin();
            PlaySoloRunWithLoot(world);
            CheckpointSnapshot snapshot = VaultRepository.LoadSlot("PlayerOneProfile", "ScoutBody", 1);
            HostClassicLobby();
            FrameLoop.Run(2);
            // A true result means the snapshot is pending for the run this lobby launches.
            Assert.True(SnapshotRestore.BeginLoadFromLobby(snapshot));
        }

        /// <summary>A new lobby launched with Ready gets a run of its own, not the dropped snapshot.</summary>
        private static void AssertNextRunStartsFresh(HostWorld world)
        {
            HostClassicLobby();
            FrameLoop.Run(2);
            HostWorld.Click("ReadyButton");
            // One second lets the new run start and pass the point where a restore would apply.
            FrameLoop.RunFor(1f);

            Assert.False(SnapshotRestore.IsRestoringRun);
            Assert.Equal(0, Run.instance.stageClearCount);
            // Normal, money 0 and no items are what a fresh Classic run gives here, so they show
            // nothing from the Hard snapshot leaked in.
            Assert.Equal(DifficultyIndex.Normal, Run.instance.selectedDifficulty);
            Assert.Equal(0u, world.Player().money);
            Assert.Empty(Items(world.Player()));
            Assert.DoesNotContain(Chat.readOnlyLog, l => l.Contains("Checkpoint restored"));
        }

        private static void HostClassicLobby()
        {
            NetworkManagerSystem.HostLobby(GameModeCatalog.FindGameModeIndex(NetworkManagerSystem.ClassicRunName));
        }

        /// <summary>Opens the vault in the lobby (hosting one if there is none) and loads the slot it selects.</summary>
        private static void OpenLobbyWindowAndLoad()
        {
            // A lobby is hosted only if none is open, so a lobby set up by the test keeps its
            // players.
            if (PreGameController.instance == null)
            {
                HostClassicLobby();
            }
            FrameLoop.Run(2);
            HostWorld.Click("CENIRELOAD_OpenVaultButton");
            // One frame opens the window before its load button is clicked. The window selects the
            // slot, which in these tests is the newest checkpoint.
            FrameLoop.Step();
            HostWorld.Click("LoadCheckpointButton");
            FrameLoop.RunFor(1f);
        }

        private static CharacterMaster MasterOf(string userName)
        {
            // Single throws unless exactly one player has that user name.
            return PlayerCharacterMasterController.instances.Single(c => c.networkUser.userName == userName).master;
        }

        private static void Give(CharacterMaster master, string itemName, int count)
        {
            master.inventory.GiveItem(ItemCatalog.FindItemIndex(itemName), count);
        }

        /// <summary>
        /// Tuples let whole lists be compared with Assert.Equal.
        /// </summary>
        private static (string, int)[] Entries(List<ItemEntry> items) => items.Select(i => (i.itemName, i.count)).ToArray();

        private static (string, int)[] Items(CharacterMaster master)
        {
            Inventory inventory = master.inventory;
            // Counts are read in acquisition order with GetItemCountPermanent, so temporary items
            // such as Medkit do not show here.
            return inventory.itemAcquisitionOrder.Select(i => (ItemCatalog.GetItemDef(i).name, inventory.GetItemCountPermanent(i))).ToArray();
        }
    }
}
