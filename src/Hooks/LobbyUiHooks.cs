/*
 * Harmony postfixes that attach the vault controller to the character-select screen and the main
 * menu once their own Awake, OnEnable or Start has run. The main-menu hook also clears pending
 * restore state.
 */
using HarmonyLib;
using Torrenix.CeniReload.UI;
using Torrenix.CeniReload.Core;
using RoR2.UI;
using RoR2.UI.MainMenu;
using UnityEngine;

namespace Torrenix.CeniReload.Hooks
{
    [HarmonyPatch]
    public static class LobbyUiHooks
    {
        [HarmonyPatch(typeof(CharacterSelectController), "Awake")]
        [HarmonyPostfix]
        private static void OnCharacterSelectAwake(CharacterSelectController __instance)
        {
            if (__instance == null)
            {
                return;
            }

            CeniReloadVaultController.AttachToLobby(__instance);
        }

        [HarmonyPatch(typeof(CharacterSelectController), "OnEnable")]
        [HarmonyPostfix]
        private static void OnCharacterSelectEnable(CharacterSelectController __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // AttachToLobby runs again on every enable and may return null, hence the
            // null-conditional call that refreshes the trigger label.
            var controller = CeniReloadVaultController.AttachToLobby(__instance);
            controller?.RefreshTriggerLabel();
        }

        [HarmonyPatch(typeof(MainMenuController), "Start")]
        [HarmonyPostfix]
        private static void OnMainMenuStart(MainMenuController __instance)
        {
            // Runs before the null check, so pending restore state is dropped whenever the main
            // menu starts, even without an instance.
            SnapshotRestore.ClearPending();
            if (__instance == null)
            {
                return;
            }

            CeniReloadVaultController.AttachToMainMenu(__instance);
        }
    }
}
