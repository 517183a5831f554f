/*
 * Builds a CheckpointSnapshot of the run in progress so it can be stored and restored later.
 * CaptureCurrentRun reads the Run and Stage singletons and copies run counters, the base64-encoded
 * rule book, event flags, and any Simulacrum or Evolution state. It then orders player controllers
 * with local players first and hands each one to CapturePlayer, which records inventory, temporary
 * items, equipment, live minions and devotion items. Private game fields are read through
 * FieldInfo handles that are resolved once; when a handle or its value is missing, that part of
 * the snapshot keeps its default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.Artifacts;
using Torrenix.CeniReload.Model;
using Torrenix.CeniReload.Storage;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrenix.CeniReload.Core
{
    public static class SnapshotCapture
    {
        /// <summary>
        /// These handles are resolved once when the type initialises. Each use checks for null
        /// first, so a field the game does not have leaves the matching snapshot data empty instead
        /// of throwing.
        /// </summary>
        private static readonly FieldInfo EventFlagsField = AccessTools.Field(typeof(Run), "eventFlags");
        private static readonly FieldInfo SimulacrumPatternIdxField = AccessTools.Field(typeof(InfiniteTowerRun), "enemyItemPatternIndex");
        private static readonly FieldInfo SimulacrumEnemyInvField = AccessTools.Field(typeof(InfiniteTowerRun), "enemyInventory");
        private static readonly FieldInfo EvolutionInventoryField = AccessTools.Field(typeof(MonsterTeamGainsItemsArtifactManager), "monsterTeamInventory");
        private static readonly FieldInfo EvolutionIteratorField = AccessTools.Field(typeof(MonsterTeamGainsItemsArtifactManager), "currentItemIterator");
        private static readonly FieldInfo DevotionInstanceListField = AccessTools.Field(typeof(DevotionInventoryController), "InstanceList");
        private static readonly FieldInfo DevotionInventoryField = AccessTools.Field(typeof(DevotionInventoryController), "_devotionMinionInventory");

        /// <summary>
        /// Picks the first identity that is available: the numeric id, then the string id, then the
        /// user name. SubId is always appended so that two users sharing an id stay distinct; for
        /// example, value 123 with subId 0 gives "steam:123:0". A null user, or one with none of
        /// these, yields an empty string.
        /// </summary>
        public static string BuildPlayerIdentity(NetworkUser user)
        {
            if (user == null) return string.Empty;
            NetworkUserId id = user.id;
            if (id.value != 0UL) return string.Format(CultureInfo.InvariantCulture, "steam:{0}:{1}", id.value, id.subId);
            if (!string.IsNullOrEmpty(id.strValue)) return string.Format(CultureInfo.InvariantCulture, "eos:{0}:{1}", id.strValue, id.subId);
            if (!string.IsNullOrEmpty(user.userName)) return string.Format(CultureInfo.InvariantCulture, "name:{0}:{1}", user.userName, id.subId);
            return string.Empty;
        }

        public static CheckpointSnapshot CaptureCurrentRun()
        {
            Run run = Run.instance;
            Stage stage = Stage.instance;
            // No snapshot is taken unless both singletons exist and the current scene's type is
            // Stage; any other scene type returns null.
            if (run == null || stage == null) return null;
            SceneDef sceneDef = SceneCatalog.GetSceneDefForCurrentScene();
            if (sceneDef == null || sceneDef.sceneType != SceneType.Stage) return null;

            CheckpointSnapshot snapshot = new CheckpointSnapshot
            {
                schemaVersion = 1,
                profileKey = VaultRepository.GetCurrentProfileKey(),
                gameModeName = GameModeCatalog.GetGameModeName(run.gameModeIndex),
                stageSceneName = sceneDef.baseSceneName,
                stageDisplayToken = sceneDef.nameToken,
                stageClearCount = run.stageClearCount,
                loopClearCount = run.loopClearCount,
                stageClearCountAtLoopStart = run.NetworkstageClearCountAtLoopStart,
                runFixedTime = run.GetRunStopwatch(),
                seed = run.seed,
                shopPortalCount = run.shopPortalCount,
                ruleBookBase64 = SerializeRuleBook(run.ruleBook),
                teamExperience = TeamManager.instance != null ? TeamManager.instance.GetTeamExperience(TeamIndex.Player) : 0UL,
            };

            // The pattern match fails quietly when the field handle is null or the value is not a
            // HashSet<string>. Null or empty flags are dropped.
            if (EventFlagsField?.GetValue(run) is HashSet<string> flags)
            {
                foreach (string flag in flags)
                {
                    if (!string.IsNullOrEmpty(flag)) snapshot.eventFlags.Add(flag);
                }
            }

            CaptureExtraModeAndArtifactState(run, snapshot);

            DifficultyDef diff = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
            // The difficulty is stored by its enum name. The display token falls back to empty
            // when the catalog has no definition for it.
            snapshot.difficultyName = run.selectedDifficulty.ToString();
            snapshot.difficultyDisplayToken = diff != null ? diff.nameToken : string.Empty;

            ReadOnlyCollection<PlayerCharacterMasterController> controllers = PlayerCharacterMasterController.instances;
            List<PlayerCharacterMasterController> ordered = new List<PlayerCharacterMasterController>(controllers.Count);
            for (int i = 0; i < controllers.Count; i++)
            {
                PlayerCharacterMasterController c = controllers[i];
                if (c == null || c.master == null) continue;
                // Insert(0) moves local players ahead of remote ones. Controllers [remote A, local
                // B, remote C] become [B, A, C]. With two local players, the later one ends up
                // first.
                if (c.networkUser != null && c.networkUser.isLocalPlayer) ordered.Insert(0, c);
                else ordered.Add(c);
            }

            for (int i = 0; i < ordered.Count; i++)
            {
                PlayerCharacterMasterController controller = ordered[i];
                CharacterMaster master = controller.master;
                // The loop index becomes userIndex, so the first player in the ordered list gets
                // index 0. Players whose body prefab has no name come back null and are skipped,
                // but they still use up an index.
                PlayerSnapshot playerSnapshot = CapturePlayer(master, controller.networkUser, i);
                if (playerSnapshot == null) continue;
                snapshot.players.Add(playerSnapshot);
                // The survivor fields come only from the first player captured successfully. Its
                // display token falls back from the survivor definition's token, to the body's
                // base name token, to the prefab name itself.
                if (string.IsNullOrEmpty(snapshot.survivorBodyName))
                {
                    snapshot.survivorBodyName = playerSnapshot.bodyName;
                    GameObject bodyPrefab = master.bodyPrefab;
                    SurvivorDef survivor = bodyPrefab != null ? SurvivorCatalog.FindSurvivorDefFromBody(bodyPrefab) : null;
                    snapshot.survivorDisplayToken = survivor != null
                        ? survivor.displayNameToken
                        : (bodyPrefab != null && bodyPrefab.TryGetComponent<CharacterBody>(out CharacterBody body)
                            ? body.baseNameToken
                            : playerSnapshot.bodyName);
                }
            }

            // A snapshot with no players, or with no survivor body name, is discarded.
            if (snapshot.players.Count == 0 || string.IsNullOrEmpty(snapshot.survivorBodyName)) return null;

            // The run counts as multiplayer when more than one player was captured, or when more
            // than one NetworkUser exists even if only one of them had a master. Multiplayer runs
            // go to the shared bucket; solo runs are bucketed by survivor body name.
            bool multiplayer = snapshot.players.Count > 1 || (NetworkUser.readOnlyInstancesList != null && NetworkUser.readOnlyInstancesList.Count > 1);
            snapshot.isMultiplayerRun = multiplayer;
            snapshot.vaultBucket = multiplayer ? VaultRepository.MultiplayerBucket : snapshot.survivorBodyName;

            // Every loaded plugin's GUID is stamped together with its version. The version is
            // empty whenever any link in the metadata chain is null.
            if (Chainloader.PluginInfos != null)
            {
                foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in Chainloader.PluginInfos)
                {
                    snapshot.loadedPlugins.Add(new PluginStamp
                    {
                        guid = pair.Key,
                        version = pair.Value?.Metadata?.Version?.ToString() ?? string.Empty,
                    });
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Returns null when the master's body prefab is missing or unnamed. A user with no name
        /// gets a one-based label, so userIndex 0 becomes "Player 1".
        /// </summary>
        private static PlayerSnapshot CapturePlayer(CharacterMaster master, NetworkUser netUser, int userIndex)
        {
            string bodyName = master.bodyPrefab != null ? master.bodyPrefab.name : string.Empty;
            if (string.IsNullOrEmpty(bodyName)) return null;

            PlayerSnapshot sp = new PlayerSnapshot
            {
                userIndex = userIndex,
                playerId = BuildPlayerIdentity(netUser),
                playerName = netUser != null && !string.IsNullOrEmpty(netUser.userName) ? netUser.userName : "Player " + (userIndex + 1),
                bodyName = bodyName,
                money = master.money,
                voidCoins = master.voidCoins,
                luck = master.luck,
                loadoutBase64 = SerializeLoadout(master.loadout),
            };
            // Without an inventory, the infusion, equipment slot and set fields keep their
            // defaults and the item lists stay empty.
            if (master.inventory != null)
            {
                sp.infusionBonus = master.inventory.infusionBonus;
                sp.activeEquipmentSlot = master.inventory.activeEquipmentSlot;
                sp.activeEquipmentSet = (int)master.inventory.GetActiveEquipmentSetInSlot(master.inventory.activeEquipmentSlot);
                CaptureInventory(master.inventory, sp.items, sp.tempItems, sp.equipments);
            }

            // Scans every CharacterMaster to find the ones directly owned by this master. The cost
            // is linear in all masters for each player.
            ReadOnlyCollection<CharacterMaster> masters = CharacterMaster.readOnlyInstancesList;
            for (int i = 0; i < masters.Count; i++)
            {
                CharacterMaster child = masters[i];
                if (child == null || child == master || child.minionOwnership == null || child.minionOwnership.ownerMaster != master) continue;
                // IsDeadAndOutOfLivesServer is consulted, so this check reflects server-side
                // state.
                if (child.IsDeadAndOutOfLivesServer()) continue; // A dead minion with no lives left is not captured.
                MasterCatalog.MasterIndex idx = MasterCatalog.FindMasterIndex(child.gameObject);
                // The catalog name is preferred. Otherwise the instance name is used with the
                // "(Clone)" suffix that Unity adds to instantiated objects removed.
                string masterName = idx != MasterCatalog.MasterIndex.none
                    ? MasterCatalog.GetMasterName(idx)
                    : child.name.Replace("(Clone)", "").Trim();
                string childBody = child.bodyPrefab != null ? child.bodyPrefab.name : string.Empty;
                // A minion with no usable master name is skipped; its body name, however, may be
                // empty.
                if (string.IsNullOrEmpty(masterName)) continue;
                MinionSnapshot ms = new MinionSnapshot { masterName = masterName, bodyName = childBody };
                if (child.inventory != null) CaptureInventory(child.inventory, ms.items, ms.tempItems, ms.equipments);
                sp.minions.Add(ms);
            }

            CaptureDevotionItems(master, sp.devotionItems);
            return sp;
        }

        /// <summary>
        /// Modos/artefatos extras
        /// </summary>
        private static void CaptureExtraModeAndArtifactState(Run run, CheckpointSnapshot snapshot)
        {
            // Simulacrum
            if (run is InfiniteTowerRun tower)
            {
                // The wave index is a public member. The item pattern index and the enemy
                // inventory are reached through the reflection handles and are set only when
                // present and of the expected type.
                snapshot.simulacrumWaveIndex = tower.waveIndex;
                if (SimulacrumPatternIdxField != null && SimulacrumPatternIdxField.GetValue(tower) is int patternIdx)
                {
                    snapshot.simulacrumEnemyItemPatternIndex = patternIdx;
                }

                if (SimulacrumEnemyInvField?.GetValue(tower) is Inventory enemyInv && enemyInv != null)
                {
                    // Only permanent stacks of the shared enemy inventory are kept; temporary
                    // items and equipment are ignored.
                    CapturePermanentItemsOnly(enemyInv, snapshot.simulacrumEnemyItems);
                }
            }

            // Artifact of Evolution (MonsterTeamGainsItemsArtifactManager)
            if (EvolutionInventoryField?.GetValue(null) is Inventory evoInv && evoInv != null)
            {
                // These are static fields, hence GetValue(null). The iterator is read only when
                // the monster inventory itself was found.
                CapturePermanentItemsOnly(evoInv, snapshot.evolutionMonsterItems);

                if (EvolutionIteratorField != null && EvolutionIteratorField.GetValue(null) is int iterIdx)
                {
                    snapshot.evolutionItemIterator = iterIdx;
                }
            }
        }

        /// <summary>
        /// Capture the permanent items of the devotion minion inventory whose summoner is the given master.
        /// </summary>
        private static void CaptureDevotionItems(CharacterMaster master, List<ItemEntry> devotionOut)
        {
            if (master == null || devotionOut == null) return;
            // Returns without adding anything when the static instance list cannot be read as a
            // List<DevotionInventoryController>.
            if (!(DevotionInstanceListField?.GetValue(null) is List<DevotionInventoryController> instances)) return;

            for (int i = 0; i < instances.Count; i++)
            {
                DevotionInventoryController ctrl = instances[i];
                // Only the first controller whose summoner is this master is consulted.
                if (ctrl == null || ctrl.SummonerMaster != master) continue;
                // The loop ends here even when the inventory is missing. The !inv test uses
                // Unity's object truthiness, so a destroyed Inventory also counts as missing.
                if (!(DevotionInventoryField?.GetValue(ctrl) is Inventory inv) || !inv) break;
                CapturePermanentItemsOnly(inv, devotionOut);
                break;
            }
        }

        /// <summary>
        /// Capture only permanent item stacks, in acquisition order.
        /// </summary>
        private static void CapturePermanentItemsOnly(Inventory inventory, List<ItemEntry> itemsOut)
        {
            // Acquisition order can list an index more than once. The seen set keeps only its
            // first position, and the count written is the full permanent count, not the number of
            // repeats.
            if (inventory == null || itemsOut == null) return;
            List<ItemIndex> order = inventory.itemAcquisitionOrder;
            if (order == null) return;

            HashSet<ItemIndex> seen = new HashSet<ItemIndex>();
            for (int i = 0; i < order.Count; i++)
            {
                ItemIndex index = order[i];
                if (index == ItemIndex.None || !seen.Add(index)) continue;
                int perm = inventory.GetItemCountPermanent(index);
                // Indexes that currently have no permanent stacks, or whose definition is missing
                // or unnamed, are left out.
                if (perm <= 0) continue;
                ItemDef def = ItemCatalog.GetItemDef(index);
                if (def == null || string.IsNullOrEmpty(def.name)) continue;
                itemsOut.Add(new ItemEntry { itemName = def.name, count = perm });
            }
        }

        /// <summary>
        /// Applies the same permanent-item pass as CapturePermanentItemsOnly, then adds temporary
        /// items and every equipment slot and set.
        /// </summary>
        private static void CaptureInventory(Inventory inventory, List<ItemEntry> itemsOut, List<TempItemEntry> tempItemsOut, List<EquipmentEntry> equipOut)
        {
            if (inventory == null) return;
            List<ItemIndex> order = inventory.itemAcquisitionOrder;
            if (order != null)
            {
                HashSet<ItemIndex> seen = new HashSet<ItemIndex>();
                for (int i = 0; i < order.Count; i++)
                {
                    ItemIndex index = order[i];
                    if (index == ItemIndex.None || !seen.Add(index)) continue;
                    int perm = inventory.GetItemCountPermanent(index);
                    if (perm <= 0) continue;
                    ItemDef def = ItemCatalog.GetItemDef(index);
                    if (def == null || string.IsNullOrEmpty(def.name)) continue;
                    itemsOut.Add(new ItemEntry { itemName = def.name, count = perm });
                }
            }

            // TemporaryItem values are stored separately from permanent itemStacks and are not part of itemAcquisitionOrder.
            if (tempItemsOut != null)
            {
                // Every catalog index is probed because the acquisition order cannot be used here.
                // Names are deduplicated with ordinal comparison.
                HashSet<string> tempSeen = new HashSet<string>(StringComparer.Ordinal);
                int itemTotal = ItemCatalog.itemCount;
                for (int i = 0; i < itemTotal; i++)
                {
                    ItemIndex index = (ItemIndex)i;
                    if (index == ItemIndex.None) continue;
                    float raw = inventory.GetTempItemRawValue(index);
                    // NaN, infinite and near-zero values, meaning anything at or below 0.001
                    // including negatives, are treated as no temporary item.
                    if (float.IsNaN(raw) || float.IsInfinity(raw) || raw <= 0.001f) continue;
                    ItemDef def = ItemCatalog.GetItemDef(index);
                    if (def == null || string.IsNullOrEmpty(def.name) || !tempSeen.Add(def.name)) continue;
                    tempItemsOut.Add(new TempItemEntry { itemName = def.name, rawValue = raw });
                }
            }

            int slotCount = inventory.GetEquipmentSlotCount();
            // The set count is clamped to at least 1 so that set 0 of each slot is always read.
            // With 2 slots and a reported set count of 0, the reads are (0,0) and (1,0).
            uint setCount = (uint)Math.Max(1, inventory.GetEquipmentSetCount());
            for (uint slot = 0; slot < slotCount; slot++)
            {
                for (uint set = 0; set < setCount; set++)
                {
                    EquipmentState state = inventory.GetEquipment(slot, set);
                    if (state.equipmentIndex == EquipmentIndex.None) continue;
                    EquipmentDef def = EquipmentCatalog.GetEquipmentDef(state.equipmentIndex);
                    if (def == null || string.IsNullOrEmpty(def.name)) continue;
                    // An infinite charge finish time is stored as 0 remaining. A time already past
                    // would be negative and is clamped to 0.
                    float timeUntil = state.chargeFinishTime.isInfinity ? 0f : Mathf.Max(0f, state.chargeFinishTime.timeUntil);
                    equipOut.Add(new EquipmentEntry
                    {
                        slot = slot,
                        set = set,
                        equipmentName = def.name,
                        charges = state.charges,
                        cooldownRemaining = timeUntil,
                    });
                }
            }
        }

        /// <summary>
        /// The rule book writes itself into a Unity NetworkWriter, and the written bytes are
        /// base64-encoded. A null book gives an empty string.
        /// </summary>
        private static string SerializeRuleBook(RuleBook ruleBook)
        {
            if (ruleBook == null) return string.Empty;
            NetworkWriter writer = new NetworkWriter();
            ruleBook.Serialize(writer);
            return Convert.ToBase64String(writer.ToArray());
        }

        /// <summary>
        /// Uses the same encoding as the rule book, applied to the player's loadout. A null loadout
        /// gives an empty string.
        /// </summary>
        private static string SerializeLoadout(Loadout loadout)
        {
            if (loadout == null) return string.Empty;
            NetworkWriter writer = new NetworkWriter();
            loadout.Serialize(writer);
            return Convert.ToBase64String(writer.ToArray());
        }
    }
}
