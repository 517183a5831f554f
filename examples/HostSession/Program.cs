// The start example: it does the host's part. It points BepInEx at a folder, loads the plug-in the
// way BepInEx does, fills the game's catalogs, and drives the stand-in game through its own screens:
// a run of three stages that the plug-in checkpoints, then a load of the newest checkpoint from the
// main menu's vault window.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using RoR2.UI.MainMenu;
using Torrenix.CeniReload;
using UnityEngine;
using UnityEngine.EventSystems;

namespace HostSession
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The root comes from the first argument, or else a folder under the system temp path.
            // An existing root is deleted with all its contents, so each run starts without an
            // earlier .cfg or vault files.
            string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "ceni-reload-host");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            // ConfigPath must be set before the plug-in loads, because BaseUnityPlugin's
            // constructor builds the plug-in's .cfg path from it and ConfigFile writes the file
            // there.
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            // The catalogs are filled first so that HostContent.Scout exists when the profile's
            // survivor preference is set two lines later.
            HostContent.Fill();
            LocalUser localUser = LocalUserManager.AddUser(new UserProfile { fileName = "PlayerOneProfile", name = "Player One" }, 76561190000000001UL);
            localUser.userProfile.SetSurvivorPreference(HostContent.Scout);

            // LoadPlugin registers the plug-in's info under its GUID and then adds the plug-in as
            // a component of the BepInEx_Manager object, which is kept across scene loads.
            Chainloader.LoadPlugin(typeof(CeniReloadPlugin));

            // The main menu; Single Player hosts a lobby, Ready launches the run.
            MainMenuController menu = NetworkManagerSystem.ShowMainMenu();
            FrameLoop.Run(2);
            Click(menu.singlePlayerButton.gameObject);
            FrameLoop.Run(2);
            Click(GameObject.Find("ReadyButton"));
            FrameLoop.Run(2);

            // The first player of the run gets two permanent SpeedBoots, a temporary Medkit with
            // raw value 1.5, the Blaster in equipment slot 0, a TurretMaster minion holding one
            // Whetstone, and 120 money.
            CharacterMaster player = PlayerCharacterMasterController.instances[0].master;
            Pickup(player, "SpeedBoots", 2);
            player.inventory.GiveTempItem(ItemCatalog.FindItemIndex("Medkit"), 1.5f);
            player.inventory.SetEquipment(new EquipmentState(EquipmentCatalog.FindEquipmentIndex("Blaster"), Run.FixedTimeStamp.now + 12f, 1), 0, 0);
            player.SpawnMinion(MasterCatalog.FindMasterPrefab("TurretMaster")).inventory.GiveItem(ItemCatalog.FindItemIndex("Whetstone"));
            player.money = 120;

            // Between the two stage advances the player gains one permanent Whetstone and money
            // goes from 120 to 310, so the state after each advance differs. Each advance is
            // followed by one second of frames.
            Run.instance.AdvanceStage();
            FrameLoop.RunFor(1f);
            Pickup(player, "Whetstone", 1);
            player.money = 310;
            Run.instance.AdvanceStage();
            FrameLoop.RunFor(1f);
            PrintRun("Saved run");

            Console.WriteLine("--- chat ---");
            foreach (string line in Chat.readOnlyLog) Console.WriteLine(line);
            Console.WriteLine("--- vault files ---");
            // The listing covers every .json file in the plug-in's Vault folder and its
            // subfolders, sorted by full path so the order does not depend on the file system.
            foreach (string file in Directory.GetFiles(Path.Combine(Paths.ConfigPath, "Torrenix.CENI_RELOAD", "Vault"), "*.json", SearchOption.AllDirectories).OrderBy(f => f))
            {
                Console.WriteLine(file);
            }

            // Game over returns to the main menu; its Load Game button opens the vault in All view,
            // newest first, and LOAD CHECKPOINT restores the selected one.
            Chat.Clear();
            // The chat log is cleared before game over, so the second chat listing holds only the
            // lines written during the load.
            Run.instance.BeginGameOver();
            FrameLoop.Run(2);
            Click(GameObject.Find("CENIRELOAD_MainMenuLoadButton"));
            FrameLoop.Run(2);
            Click(GameObject.Find("CENIRELOAD_SlotCard_2"));
            FrameLoop.Step();
            Click(GameObject.Find("LoadCheckpointButton"));
            FrameLoop.Run(10);
            PrintRun("Restored run");
            Console.WriteLine("--- chat ---");
            foreach (string line in Chat.readOnlyLog) Console.WriteLine(line);

            Application.Quit();
            return 0;
        }

        /// <summary>
        /// A null target, which GameObject.Find gives when no object has that name, throws at
        /// target.name before any click is sent.
        /// </summary>
        private static void Click(GameObject target)
        {
            Console.WriteLine($"> click {target.name}");
            EventSystem.SendPointerClick(target);
        }

        /// <summary>
        /// The count goes into the permanent stack, which PrintRun reads back with
        /// GetItemCountPermanent.
        /// </summary>
        private static void Pickup(CharacterMaster master, string itemName, int count)
        {
            master.inventory.GiveItem(ItemCatalog.FindItemIndex(itemName), count);
        }

        private static void PrintRun(string title)
        {
            Run run = Run.instance;
            CharacterMaster player = PlayerCharacterMasterController.instances[0].master;
            Inventory inventory = player.inventory;
            // Items are listed in acquisition order, each with its permanent count.
            string items = string.Join(", ", inventory.itemAcquisitionOrder.Select(i => $"{ItemCatalog.GetItemDef(i).name} x{inventory.GetItemCountPermanent(i)}"));
            // Temporary items are found by checking every item index from 0 to itemCount - 1. Only
            // items with a raw value above zero are shown, for example "Medkit 1.5".
            string temp = string.Join(", ", Enumerable.Range(0, ItemCatalog.itemCount).Where(i => inventory.GetTempItemRawValue((ItemIndex)i) > 0f)
                .Select(i => $"{ItemCatalog.GetItemDef((ItemIndex)i).name} {inventory.GetTempItemRawValue((ItemIndex)i)}"));
            EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(inventory.GetEquipment(0, 0).equipmentIndex);
            // Minions are picked from all live masters by their owner, so the turret spawned above
            // is listed by its object name.
            string minions = string.Join(", ", CharacterMaster.readOnlyInstancesList.Where(m => m.minionOwnership.ownerMaster == player).Select(m => m.name));
            Console.WriteLine($"--- {title} ---");
            // The null-conditional operators print an empty field instead of throwing when no
            // scene def is current or the master has no body prefab.
            Console.WriteLine($"stage: {SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName}, stages cleared: {run.stageClearCount}, seed: {run.seed}");
            Console.WriteLine($"body: {player.bodyPrefab?.name}, money: {player.money}, items: {items}, temporary: {temp}");
            Console.WriteLine($"equipment: {equipment?.name}, minions: {minions}");
        }
    }
}
