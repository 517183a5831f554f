using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Artifacts;
using RoR2.Networking;
using Torrenix.CeniReload.Localization;
using Torrenix.CeniReload.Model;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrenix.CeniReload.Core
{
    /// <summary>
    /// Puts a saved checkpoint back into a new run. A load keeps the snapshot pending; the hooks in
    /// RunLifecycleHooks then apply it step by step as the run starts, and the first stage start
    /// ends the restore.
    /// </summary>
    public static class SnapshotRestore
    {
        /// <summary>
        /// The same private game fields SnapshotCapture reads. A name that is not found gives null,
        /// and every use checks for that, so the related values are simply not restored.
        /// </summary>
        private static readonly FieldInfo EventFlagsField = AccessTools.Field(typeof(Run), "eventFlags");
        private static readonly FieldInfo SimulacrumPatternIdxField = AccessTools.Field(typeof(InfiniteTowerRun), "enemyItemPatternIndex");
        private static readonly FieldInfo SimulacrumEnemyInvField = AccessTools.Field(typeof(InfiniteTowerRun), "enemyInventory");
        private static readonly FieldInfo EvolutionInventoryField = AccessTools.Field(typeof(MonsterTeamGainsItemsArtifactManager), "monsterTeamInventory");
        private static readonly FieldInfo EvolutionIteratorField = AccessTools.Field(typeof(MonsterTeamGainsItemsArtifactManager), "currentItemIterator");
        private static readonly FieldInfo DevotionInventoryField = AccessTools.Field(typeof(DevotionInventoryController), "_devotionMinionInventory");

        /// <summary>How long the lobby and the stage are waited for before the restore gives up.</summary>
        private const float WaitTimeoutSeconds = 10f;

        private static CheckpointSnapshot _pending;

        /// <summary>Each saved player is applied once; the masters they went to get their minions later.</summary>
        private static readonly Dictionary<CharacterMaster, PlayerSnapshot> AppliedPlayers = new Dictionary<CharacterMaster, PlayerSnapshot>();

        public static bool AutoLaunchOnPreGame { get; private set; }
        public static bool IsRestoringRun => _pending != null;
        public static bool StageSceneApplied { get; private set; }

        /// <summary>
        /// Only the lobby's host can load, and only a snapshot of the lobby's game mode whose
        /// survivors are all installed. Otherwise nothing changes and false is returned, so the window stays open.
        /// </summary>
        public static bool BeginLoadFromLobby(CheckpointSnapshot snapshot)
        {
            PreGameController lobby = PreGameController.instance;
            if (snapshot == null || !NetworkServer.active || lobby == null || snapshot.HasMissingSurvivors())
            {
                return false;
            }
            string lobbyGameMode = GameModeCatalog.GetGameModeName(lobby.gameModeIndex);
            if (lobbyGameMode != snapshot.gameModeName)
            {
                CeniReloadPlugin.Log?.LogWarning($"Cannot load checkpoint: it is a '{snapshot.gameModeName}' run and the lobby is '{lobbyGameMode}'.");
                return false;
            }

            Begin(snapshot, false);
            ApplyRuleBookToLobby(lobby);
            CeniReloadPlugin.Log?.LogInfo($"Loading checkpoint from the lobby: {snapshot.GetStorageBucket()} Slot {snapshot.slotIndex}.");
            lobby.StartLaunch();
            return true;
        }

        /// <summary>
        /// Hosts a lobby in the snapshot's game mode, as the main menu does; that lobby's
        /// PreGameController.Start hook then launches it by itself.
        /// </summary>
        public static bool BeginLoadFromMainMenu(CheckpointSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            GameModeIndex gameMode = GameModeCatalog.FindGameModeIndex(snapshot.gameModeName);
            if (gameMode == GameModeIndex.Invalid)
            {
                CeniReloadPlugin.Log?.LogWarning($"Cannot load checkpoint: game mode '{snapshot.gameModeName}' is not installed.");
                return false;
            }

            Begin(snapshot, true);
            CeniReloadPlugin.Log?.LogInfo($"Loading checkpoint from the main menu: {snapshot.GetStorageBucket()} Slot {snapshot.slotIndex}.");
            NetworkManagerSystem.HostLobby(gameMode);
            return true;
        }

        private static void Begin(CheckpointSnapshot snapshot, bool autoLaunch)
        {
            ClearPending();
            _pending = snapshot;
            AutoLaunchOnPreGame = autoLaunch;
        }

        /// <summary>
        /// Waits until the lobby and its first local user are ready, then puts the saved survivor
        /// (solo) and rule book on the lobby and launches. A lobby that never gets ready drops the
        /// pending load.
        /// </summary>
        public static IEnumerator TryAutoLaunchFromPreGame(PreGameController preGame)
        {
            float giveUpAt = Time.unscaledTime + WaitTimeoutSeconds;
            while (preGame != null && !IsLobbyReady(preGame))
            {
                if (Time.unscaledTime > giveUpAt)
                {
                    CeniReloadPlugin.Log?.LogWarning("The lobby did not get ready; the checkpoint load was dropped.");
                    ClearPending();
                    yield break;
                }
                yield return null;
            }

            if (preGame == null || _pending == null || !AutoLaunchOnPreGame)
            {
                yield break;
            }
            AutoLaunchOnPreGame = false;

            if (!_pending.IsMultiplayer())
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(_pending.survivorBodyName);
                SurvivorDef survivor = bodyPrefab != null ? SurvivorCatalog.FindSurvivorDefFromBody(bodyPrefab) : null;
                if (survivor != null)
                {
                    LocalUserManager.GetFirstLocalUser().userProfile.SetSurvivorPreference(survivor);
                }
            }

            ApplyRuleBookToLobby(preGame);
            preGame.StartLaunch();
        }

        private static bool IsLobbyReady(PreGameController preGame)
        {
            return NetworkServer.active
                && PreGameController.instance == preGame
                && LocalUserManager.GetFirstLocalUser()?.currentNetworkUser != null;
        }

        private static void ApplyRuleBookToLobby(PreGameController lobby)
        {
            if (string.IsNullOrEmpty(_pending.ruleBookBase64))
            {
                return;
            }

            try
            {
                lobby.ruleBook.Deserialize(new NetworkReader(Convert.FromBase64String(_pending.ruleBookBase64)));
            }
            catch (Exception ex)
            {
                CeniReloadPlugin.Log?.LogWarning("Saved rule book could not be read; the lobby's rules are kept: " + ex.Message);
            }
        }

        /// <summary>Run-wide state, applied on the host before Run.Start runs.</summary>
        public static void ApplyToRunStart(Run run)
        {
            CheckpointSnapshot s = _pending;
            if (s == null || run == null)
            {
                return;
            }

            run.seed = s.seed;
            run.stageClearCount = s.stageClearCount;
            run.loopClearCount = s.loopClearCount;
            run.NetworkstageClearCountAtLoopStart = s.stageClearCountAtLoopStart;
            run.SetRunStopwatch(s.runFixedTime);
            run.shopPortalCount = s.shopPortalCount;

            if (EventFlagsField?.GetValue(run) is HashSet<string> flags && s.eventFlags != null)
            {
                foreach (string flag in s.eventFlags)
                {
                    if (!string.IsNullOrEmpty(flag)) flags.Add(flag);
                }
            }

            if (TeamManager.instance != null)
            {
                TeamManager.instance.SetTeamExperience(TeamIndex.Player, s.teamExperience);
            }

            // Simulacrum
            if (run is InfiniteTowerRun tower)
            {
                tower.waveIndex = s.simulacrumWaveIndex;
                SimulacrumPatternIdxField?.SetValue(tower, s.simulacrumEnemyItemPatternIndex);
                if (SimulacrumEnemyInvField?.GetValue(tower) is Inventory enemyInv && enemyInv)
                {
                    GiveItems(enemyInv, s.simulacrumEnemyItems);
                }
            }

            CeniReloadPlugin.Log?.LogInfo($"Restoring run: seed {s.seed}, {s.stageClearCount} stages cleared, {s.FormatRunTime()}.");
        }

        /// <summary>
        /// The restored run's first stage is the saved one. False, when the scene is not found,
        /// lets the game pick.
        /// </summary>
        public static bool TryOverrideInitialStageScene(Run run)
        {
            if (_pending == null || run == null)
            {
                return false;
            }

            SceneDef sceneDef = SceneCatalog.FindSceneDef(_pending.stageSceneName);
            if (sceneDef == null)
            {
                CeniReloadPlugin.Log?.LogWarning($"Saved stage '{_pending.stageSceneName}' is not installed; the game picks the stage.");
                return false;
            }

            run.nextStageScene = sceneDef;
            StageSceneApplied = true;
            return true;
        }

        /// <summary>
        /// The saved player for this user, matched by identity, else by order in a solo run, gets
        /// back its body, money, loadout, items and equipment.
        /// </summary>
        public static void ApplyToPlayerMaster(NetworkUser user, CharacterMaster master)
        {
            if (_pending == null || master == null)
            {
                return;
            }

            PlayerSnapshot saved = FindSavedPlayer(user);
            if (saved == null)
            {
                CeniReloadPlugin.Log?.LogInfo($"No saved player for '{user?.userName}'; they start fresh.");
                return;
            }
            AppliedPlayers[master] = saved;

            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(saved.bodyName);
            if (bodyPrefab != null)
            {
                master.bodyPrefab = bodyPrefab;
            }
            else
            {
                CeniReloadPlugin.Log?.LogWarning($"Skipped unknown body '{saved.bodyName}' for '{saved.playerName}'.");
            }

            master.money = saved.money;
            master.voidCoins = saved.voidCoins;
            master.luck = saved.luck;

            if (!string.IsNullOrEmpty(saved.loadoutBase64))
            {
                try
                {
                    master.loadout.Deserialize(new NetworkReader(Convert.FromBase64String(saved.loadoutBase64)));
                }
                catch (Exception ex)
                {
                    CeniReloadPlugin.Log?.LogWarning($"Saved loadout of '{saved.playerName}' could not be read: {ex.Message}");
                }
            }

            Inventory inventory = master.inventory;
            if (inventory != null)
            {
                inventory.AddInfusionBonus(saved.infusionBonus);
                RestoreInventory(inventory, saved.items, saved.tempItems, saved.equipments);
                inventory.SetActiveEquipmentSlot((byte)saved.activeEquipmentSlot);
                inventory.SetActiveEquipmentSetInSlot((uint)saved.activeEquipmentSlot, (uint)saved.activeEquipmentSet);
            }
        }

        private static PlayerSnapshot FindSavedPlayer(NetworkUser user)
        {
            List<PlayerSnapshot> players = _pending.players;
            if (players == null)
            {
                return null;
            }

            string identity = SnapshotCapture.BuildPlayerIdentity(user);
            if (!string.IsNullOrEmpty(identity))
            {
                foreach (PlayerSnapshot p in players)
                {
                    if (p != null && !AppliedPlayers.ContainsValue(p) && string.Equals(p.playerId, identity, StringComparison.OrdinalIgnoreCase))
                    {
                        return p;
                    }
                }
            }

            // A solo run matches by order, so a profile that changed accounts still gets its run.
            if (!_pending.IsMultiplayer())
            {
                foreach (PlayerSnapshot p in players)
                {
                    if (p != null && !AppliedPlayers.ContainsValue(p))
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Once the players' bodies stand in the stage, minions and devotion items return to their
        /// owners, the monsters get back their Evolution items, the chat is told, and the restore ends so the next stage auto-saves as usual.
        /// </summary>
        public static IEnumerator FinishRestoreOnStageStart(Stage stage)
        {
            CheckpointSnapshot s = _pending;
            if (s == null)
            {
                yield break;
            }

            float giveUpAt = Time.time + WaitTimeoutSeconds;
            while (stage != null && !AllPlayerBodiesStand() && Time.time < giveUpAt)
            {
                yield return null;
            }
            if (stage == null || _pending != s)
            {
                yield break;
            }

            foreach (KeyValuePair<CharacterMaster, PlayerSnapshot> pair in AppliedPlayers)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                RestoreMinions(pair.Key, pair.Value.minions);
                RestoreDevotionItems(pair.Key, pair.Value.devotionItems);
            }
            RestoreEvolution(s);

            if (CeniReloadPlugin.ShowChatNotifications != null && CeniReloadPlugin.ShowChatNotifications.Value && Run.instance != null)
            {
                SceneDef sceneDef = SceneCatalog.GetSceneDefForCurrentScene();
                string stageName = sceneDef != null
                    ? CeniReloadStrings.LocalizeGameToken(sceneDef.nameToken, sceneDef.baseSceneName)
                    : CeniReloadStrings.LocalizeGameToken(s.stageDisplayToken, s.stageSceneName);
                Chat.AddMessage(CeniReloadStrings.Format("CENIRELOAD_CHAT_LOADED", s.slotIndex, stageName, Run.instance.stageClearCount + 1));
            }

            CeniReloadPlugin.Log?.LogInfo($"Checkpoint restored: {s.GetStorageBucket()} Slot {s.slotIndex}.");
            ClearPending();
        }

        private static bool AllPlayerBodiesStand()
        {
            foreach (CharacterMaster master in AppliedPlayers.Keys)
            {
                if (master != null && master.GetBody() == null)
                {
                    return false;
                }
            }
            return true;
        }

        private static void RestoreMinions(CharacterMaster owner, List<MinionSnapshot> minions)
        {
            if (minions == null)
            {
                return;
            }

            foreach (MinionSnapshot m in minions)
            {
                GameObject masterPrefab = m != null ? MasterCatalog.FindMasterPrefab(m.masterName) : null;
                if (masterPrefab == null)
                {
                    CeniReloadPlugin.Log?.LogWarning($"Skipped unknown minion '{m?.masterName}'.");
                    continue;
                }

                CharacterMaster minion = owner.SpawnMinion(masterPrefab);
                GameObject bodyPrefab = string.IsNullOrEmpty(m.bodyName) ? null : BodyCatalog.FindBodyPrefab(m.bodyName);
                if (bodyPrefab != null && bodyPrefab != minion.bodyPrefab)
                {
                    minion.bodyPrefab = bodyPrefab;
                    minion.SpawnBody();
                }
                if (minion.inventory != null)
                {
                    RestoreInventory(minion.inventory, m.items, m.tempItems, m.equipments);
                }
            }
        }

        /// <summary>
        /// Artifact of Evolution: the restored stage has already given the monsters its item, which
        /// the checkpoint holds too, so their items and iterator are set back to the saved ones.
        /// The inventory exists only while the artifact is on.
        /// </summary>
        private static void RestoreEvolution(CheckpointSnapshot s)
        {
            if (EvolutionInventoryField?.GetValue(null) is Inventory evoInv && evoInv)
            {
                foreach (ItemIndex index in evoInv.itemAcquisitionOrder.ToArray())
                {
                    evoInv.RemoveItem(index, evoInv.GetItemCountPermanent(index));
                }
                GiveItems(evoInv, s.evolutionMonsterItems);
                EvolutionIteratorField?.SetValue(null, s.evolutionItemIterator);
            }
        }

        private static void RestoreDevotionItems(CharacterMaster owner, List<ItemEntry> devotionItems)
        {
            if (devotionItems == null || devotionItems.Count == 0)
            {
                return;
            }

            DevotionInventoryController controller = DevotionInventoryController.GetOrCreate(owner);
            if (DevotionInventoryField?.GetValue(controller) is Inventory inventory && inventory)
            {
                GiveItems(inventory, devotionItems);
            }
        }

        private static void RestoreInventory(Inventory inventory, List<ItemEntry> items, List<TempItemEntry> tempItems, List<EquipmentEntry> equipments)
        {
            GiveItems(inventory, items);

            if (tempItems != null)
            {
                foreach (TempItemEntry t in tempItems)
                {
                    ItemIndex index = FindItem(t?.itemName);
                    if (index != ItemIndex.None && t.rawValue > 0f)
                    {
                        inventory.GiveTempItem(index, t.rawValue);
                    }
                }
            }

            if (equipments != null)
            {
                foreach (EquipmentEntry e in equipments)
                {
                    EquipmentIndex index = e != null ? EquipmentCatalog.FindEquipmentIndex(e.equipmentName) : EquipmentIndex.None;
                    if (index == EquipmentIndex.None)
                    {
                        CeniReloadPlugin.Log?.LogWarning($"Skipped unknown equipment '{e?.equipmentName}'.");
                        continue;
                    }
                    // A saved cooldown of 0 means the equipment was ready.
                    Run.FixedTimeStamp finish = Run.FixedTimeStamp.now + Mathf.Max(0f, e.cooldownRemaining);
                    inventory.SetEquipment(new EquipmentState(index, finish, e.charges), e.slot, e.set);
                }
            }
        }

        private static void GiveItems(Inventory inventory, List<ItemEntry> items)
        {
            if (items == null)
            {
                return;
            }

            foreach (ItemEntry entry in items)
            {
                ItemIndex index = FindItem(entry?.itemName);
                if (index != ItemIndex.None && entry.count > 0)
                {
                    inventory.GiveItem(index, entry.count);
                }
            }
        }

        /// <summary>An item the catalog no longer holds (a mod removed) is skipped with a warning.</summary>
        private static ItemIndex FindItem(string itemName)
        {
            ItemIndex index = string.IsNullOrEmpty(itemName) ? ItemIndex.None : ItemCatalog.FindItemIndex(itemName);
            if (index == ItemIndex.None)
            {
                CeniReloadPlugin.Log?.LogWarning($"Skipped unknown item '{itemName}'.");
            }
            return index;
        }

        /// <summary>Drops the pending snapshot and every flag, so the next run starts fresh.</summary>
        public static void ClearPending()
        {
            _pending = null;
            AutoLaunchOnPreGame = false;
            StageSceneApplied = false;
            AppliedPlayers.Clear();
        }
    }
}
