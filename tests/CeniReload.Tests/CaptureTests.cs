// Job 2's capture: what the auto-save writes of the run, its players, inventories and minions.
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Networking;
using HostSession;
using Torrenix.CeniReload.Model;
using UnityEngine;
using Xunit;

namespace CeniReload.Tests
{
    /// <summary>
    /// Each test saves once and then reads the raw JSON with JsonUtility, so it checks the fields
    /// as written rather than through VaultRepository.
    /// </summary>
    public class CaptureTests
    {
        [Fact]
        public void TwoPlayerRun_LandsInTheMultiplayerBucket_WithBothPlayers()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            // Hosting a Classic lobby instead of using Single Player lets a remote player join
            // before Ready.
            NetworkManagerSystem.HostLobby(GameModeCatalog.FindGameModeIndex(NetworkManagerSystem.ClassicRunName));
            // The second user has its own network id and picks Ranger. The id comes back below as
            // "steam:<id>:0".
            NetworkManagerSystem.AddRemotePlayer("Player Two", new NetworkUserId(76561190000000002UL, 0), HostContent.Ranger);
            // Two frames build the lobby UI before Ready is clicked, and two more let the run
            // start.
            FrameLoop.Run(2);
            HostWorld.Click("ReadyButton");
            FrameLoop.Run(2);
            // Index 1 is the remote player, in the order of
            // PlayerCharacterMasterController.instances.
            world.Player(1).inventory.GiveItem(ItemCatalog.FindItemIndex("LuckyCoin"), 3);

            world.ClearStage();

            string file = Assert.Single(world.VaultFiles());
            // With more than one player the bucket is "Multiplayer" instead of a body name. It
            // still sits under the local user's profile folder.
            Assert.Equal(Path.Combine(world.VaultRoot, "PlayerOneProfile", "Multiplayer", "slot_1.cenireload.json"), file);
            CheckpointSnapshot saved = JsonUtility.FromJson<CheckpointSnapshot>(File.ReadAllText(file));
            Assert.True(saved.isMultiplayerRun);
            Assert.Equal("Multiplayer", saved.vaultBucket);
            Assert.Equal(2, saved.players.Count);
            // Players are written in instance order, each with its name, the id string and the
            // body prefab name.
            Assert.Equal(("Player One", "steam:76561190000000001:0", "ScoutBody"), (saved.players[0].playerName, saved.players[0].playerId, saved.players[0].bodyName));
            Assert.Equal(("Player Two", "steam:76561190000000002:0", "RangerBody"), (saved.players[1].playerName, saved.players[1].playerId, saved.players[1].bodyName));
            // A player with no items still gets an empty list, not a missing one.
            Assert.Empty(saved.players[0].items);
            Assert.Equal(("LuckyCoin", 3), (saved.players[1].items.Single().itemName, saved.players[1].items.Single().count));
        }

        [Fact]
        public void PlayerJoiningMidRun_WithoutACharacter_StillMakesItAMultiplayerRun()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();
            // Player Two joins after the run has started and so gets no character master.
            NetworkManagerSystem.AddRemotePlayer("Player Two", new NetworkUserId(76561190000000002UL, 0), HostContent.Ranger);

            world.ClearStage();

            CheckpointSnapshot saved = JsonUtility.FromJson<CheckpointSnapshot>(File.ReadAllText(Assert.Single(world.VaultFiles())));
            // The bucket follows the count of network users, so the late joiner alone makes this a
            // multiplayer run.
            Assert.Equal(("Multiplayer", true), (saved.vaultBucket, saved.isMultiplayerRun));
            // Only users with a master are written, so the snapshot holds a single player.
            Assert.Equal("Player One", Assert.Single(saved.players).playerName);
        }

        [Fact]
        public void SoloRun_WritesItemsTempItemsEquipmentAndLivingMinions()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();
            CharacterMaster player = world.Player();
            Inventory inventory = player.inventory;
            inventory.GiveItem(ItemCatalog.FindItemIndex("Whetstone"), 1);
            inventory.GiveItem(ItemCatalog.FindItemIndex("SpeedBoots"), 2);
            // Whetstone is given a second time; it stays one entry, counted 3, at its first
            // acquisition position.
            inventory.GiveItem(ItemCatalog.FindItemIndex("Whetstone"), 2);
            // Medkit is given only as a temporary item, with a raw value of 1.5.
            inventory.GiveTempItem(ItemCatalog.FindItemIndex("Medkit"), 1.5f);
            // The Blaster ends its cooldown 30 s from now, holds 2 charges, and sits in slot 0,
            // set 0.
            inventory.SetEquipment(new EquipmentState(EquipmentCatalog.FindEquipmentIndex("Blaster"), Run.FixedTimeStamp.now + 30f, 2), 0, 0);
            GameObject turretPrefab = MasterCatalog.FindMasterPrefab("TurretMaster");
            // The first turret stays alive and carries 4 LuckyCoin.
            player.SpawnMinion(turretPrefab).inventory.GiveItem(ItemCatalog.FindItemIndex("LuckyCoin"), 4);
            // The second turret is killed, so it must not be written.
            player.SpawnMinion(turretPrefab).TrueKill();
            // Money is unsigned, hence the 75u in the check below.
            player.money = 75;

            world.ClearStage();

            CheckpointSnapshot saved = JsonUtility.FromJson<CheckpointSnapshot>(File.ReadAllText(Assert.Single(world.VaultFiles())));
            Assert.False(saved.isMultiplayerRun);
            Assert.Equal("ScoutBody", saved.vaultBucket);
            PlayerSnapshot p = Assert.Single(saved.players);
            Assert.Equal(75u, p.money);
            // Acquisition order, one entry per item with its whole count; Medkit is held only as a temporary item.
            Assert.Equal(new[] { ("Whetstone", 3), ("SpeedBoots", 2) }, p.items.Select(i => (i.itemName, i.count)));
            TempItemEntry temp = Assert.Single(p.tempItems);
            Assert.Equal(("Medkit", 1.5f), (temp.itemName, temp.rawValue));
            EquipmentEntry equipment = Assert.Single(p.equipments);
            Assert.Equal(("Blaster", (byte)2, 0u, 0u), (equipment.equipmentName, equipment.charges, equipment.slot, equipment.set));
            // The remaining cooldown is derived from the end stamp at save time. About one second
            // of ClearStage frames has passed since the 30 s was set, so it falls between 28 and
            // 30.
            Assert.InRange(equipment.cooldownRemaining, 28f, 30f);
            MinionSnapshot minion = Assert.Single(p.minions);
            // The minion is identified by its master prefab name and its body name.
            Assert.Equal(("TurretMaster", "TurretBody"), (minion.masterName, minion.bodyName));
            Assert.Equal(("LuckyCoin", 4), (minion.items.Single().itemName, minion.items.Single().count));
        }
    }
}
