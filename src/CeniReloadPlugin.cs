/*
 * Acts as the mod's entry point under BepInEx. Awake binds four settings, stored in static
 * properties for other code to read, then loads translation overrides from the plugin's own folder
 * and applies every Harmony patch in the assembly. A quit flag set by OnApplicationQuit tells
 * OnDestroy to leave patches in place during shutdown.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using System.IO;
using Zio;
using Torrenix.CeniReload.Localization;

namespace Torrenix.CeniReload
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CeniReloadPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.Torrenix.CENI_RELOAD";
        public const string PluginName = "CENI_RELOAD";
        public const string PluginVersion = "1.0.0";

        private Harmony _harmony;

        public static ManualLogSource Log { get; private set; }

        public static ConfigEntry<bool> AutoSaveEnabled { get; private set; }
        public static ConfigEntry<bool> ShowChatNotifications { get; private set; }
        public static ConfigEntry<bool> UseCloudStorage { get; private set; }
        public static ConfigEntry<string> CloudStorageSubDirectory { get; private set; }

        public static bool IsApplicationQuitting { get; private set; } = false;

        private void Awake()
        {
            // Set first so any code that runs after this point can log through the static
            // property.
            Log = base.Logger;

            AutoSaveEnabled = base.Config.Bind(
                "Checkpoints",
                "AutoSaveOnStageStart",
                true,
                "Automatically record a checkpoint at the start of every gameplay stage from Stage 2 onward."
            );

            ShowChatNotifications = base.Config.Bind(
                "Notifications",
                "ShowChatMessages",
                true,
                "Show a chat notification when CENI_RELOAD saves or restores a checkpoint."
            );

            UseCloudStorage = base.Config.Bind(
                "Storage",
                "UseCloudStorage",
                false,
                "Store the 5-slot Checkpoint Vault in Steam / Epic Games Cloud Storage instead of local BepInEx/config."
            );

            // The default is the plugin name, so the cloud subdirectory is CENI_RELOAD unless the
            // user changes it.
            CloudStorageSubDirectory = base.Config.Bind(
                "Storage",
                "CloudStorageSubDirectory",
                PluginName,
                "Subdirectory inside Steam / Epic Cloud Storage used when UseCloudStorage is enabled (change to isolate mod profiles)."
            );

            // Load external translation files from the plugin directory
            CeniReloadStrings.LoadExternalOverrides(Path.GetDirectoryName(base.Info.Location));

            // The Harmony ID is the plugin GUID, so UnpatchSelf later removes only patches made
            // under this ID.
            _harmony = new Harmony(PluginGuid);
            // Runs after the settings and strings are ready, so patched methods find them already
            // set.
            _harmony.PatchAll(typeof(CeniReloadPlugin).Assembly);

            Log.LogInfo($"{PluginName} v{PluginVersion} initialized.");
        }

        private void OnApplicationQuit()
        {
            IsApplicationQuitting = true;
        }

        private void OnDestroy()
        {
            // Unpatching happens only when the plugin is destroyed while the game keeps running.
            if (!IsApplicationQuitting)
            {
                // The null check covers OnDestroy running when Awake never created the Harmony
                // instance.
                _harmony?.UnpatchSelf();
            }
        }
    }
}
