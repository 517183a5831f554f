/*
 * Harmony hooks that carry a snapshot restore through the run lifecycle and take auto-saves
 * between stages. The steps follow the game's order: the pre-game lobby may auto-launch, the
 * Run.Start prefix applies snapshot data before the run begins, and the PickNextStageScene prefix
 * can replace the first stage pick. After that, each player master receives its restored state
 * once it is set up, and Stage.Start finishes the restore in a coroutine. Every run hook checks
 * NetworkServer.active, so only the host acts. SnapshotRestore holds the shared flags, and when no
 * restore is active Stage.Start schedules an auto-save instead.
 */
using System.Collections;
using HarmonyLib;
using Torrenix.CeniReload.Core;
using Torrenix.CeniReload.Localization;
using Torrenix.CeniReload.Storage;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrenix.CeniReload.Hooks
{
    [HarmonyPatch]
    public static class RunLifecycleHooks
    {
        [HarmonyPatch(typeof(PreGameController), "Start")]
        [HarmonyPostfix]
        private static void OnPreGameStartPostfix(PreGameController __instance)
        {
            if (SnapshotRestore.AutoLaunchOnPreGame && __instance != null)
            {
                __instance.StartCoroutine(SnapshotRestore.TryAutoLaunchFromPreGame(__instance));
            }
        }

        [HarmonyPatch(typeof(Run), "Start")]
        [HarmonyPrefix]
        private static void OnRunStartPrefix(Run __instance)
        {
            if (NetworkServer.active && SnapshotRestore.IsRestoringRun)
            {
                SnapshotRestore.ApplyToRunStart(__instance);
            }
        }

        [HarmonyPatch(typeof(Run), "PickNextStageScene")]
        [HarmonyPrefix]
        private static bool OnPickNextStageScenePrefix(Run __instance)
        {
            // Returning false skips the game's own stage pick. That happens only while
            // StageSceneApplied is still false and the override succeeds; in every other case true
            // lets the original method run.
            if (NetworkServer.active && SnapshotRestore.IsRestoringRun && !SnapshotRestore.StageSceneApplied)
            {
                if (SnapshotRestore.TryOverrideInitialStageScene(__instance))
                {
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(Run), "SetupUserCharacterMaster")]
        [HarmonyPostfix]
        private static void OnSetupUserCharacterMasterPostfix(NetworkUser user)
        {
            if (NetworkServer.active && SnapshotRestore.IsRestoringRun && user != null && user.master != null)
            {
                SnapshotRestore.ApplyToPlayerMaster(user, user.master);
            }
        }

        [HarmonyPatch(typeof(Stage), "Start")]
        [HarmonyPostfix]
        private static void OnStageStartPostfix(Stage __instance)
        {
            if (!NetworkServer.active || __instance == null)
            {
                return;
            }

            // A stage entered by a restore finishes the restore and returns early, so no auto-save
            // is taken on the stage a checkpoint was just loaded into.
            if (SnapshotRestore.IsRestoringRun)
            {
                __instance.StartCoroutine(SnapshotRestore.FinishRestoreOnStageStart(__instance));
                return;
            }

            // A null config entry is treated the same as disabled.
            if (CeniReloadPlugin.AutoSaveEnabled != null && CeniReloadPlugin.AutoSaveEnabled.Value)
            {
                __instance.StartCoroutine(AutoSaveRoutine(__instance));
            }
        }


        [HarmonyPatch(typeof(Run), "OnClientGameOver")]
        [HarmonyPostfix]
        private static void OnClientGameOverPostfix()
        {
            SnapshotRestore.ClearPending();
        }

        /// <summary>
        /// Waits 0.8 s, then rechecks the stage, the run and host status, because the stage or the
        /// run may have ended during the wait.
        /// </summary>
        private static IEnumerator AutoSaveRoutine(Stage stage)
        {
            yield return new WaitForSeconds(0.8f);
            
            if (stage == null || Run.instance == null || !NetworkServer.active)
            {
                yield break;
            }

            // Nothing is saved on the run's first stage: there both counts are 0. One cleared
            // stage or one finished loop allows a save.
            if (Run.instance.stageClearCount < 1 && Run.instance.loopClearCount < 1)
            {
                yield break;
            }

            var sceneDef = SceneCatalog.GetSceneDefForCurrentScene();
            if (sceneDef == null || sceneDef.sceneType != SceneType.Stage)
            {
                yield break;
            }

            var snapshot = SnapshotCapture.CaptureCurrentRun();
            if (snapshot == null)
            {
                yield break;
            }

            // The result selects which chat message follows, and chat output happens only when
            // notifications are enabled.
            var saveResult = VaultRepository.SaveSnapshotWithStatus(snapshot, -1);
            if (CeniReloadPlugin.ShowChatNotifications != null && CeniReloadPlugin.ShowChatNotifications.Value)
            {
                string stageName = CeniReloadStrings.LocalizeGameToken(snapshot.stageDisplayToken, snapshot.stageSceneName);

                if (saveResult == SaveSlotResult.Saved)
                {
                    // The shown stage number is stageClearCount + 1; for example, two cleared
                    // stages print as Stage 3.
                    Chat.AddMessage(CeniReloadStrings.Format("CENIRELOAD_CHAT_SAVED", snapshot.slotIndex, stageName, snapshot.stageClearCount + 1));
                }
                else if (saveResult == SaveSlotResult.AllSlotsLocked)
                {
                    // Multiplayer snapshots show the literal text Multiplayer instead of a
                    // localized survivor name.
                    string playerName = snapshot.IsMultiplayer() ? "Multiplayer" : CeniReloadStrings.LocalizeGameToken(snapshot.survivorDisplayToken, snapshot.survivorBodyName);
                    Chat.AddMessage(CeniReloadStrings.Format("CENIRELOAD_CHAT_ALL_LOCKED", playerName));
                }
                else
                {
                    Chat.AddMessage(CeniReloadStrings.Format("CENIRELOAD_CHAT_SAVE_ERROR", snapshot.stageClearCount + 1));
                }
            }
        }
    }
}
