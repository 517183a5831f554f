// The test host: a fresh stand-in world for each test, with the plug-in loaded as BepInEx loads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HostSession;
using RoR2;
using RoR2.Networking;
using Torrenix.CeniReload;
using Torrenix.CeniReload.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CeniReload.Tests
{
    /// <summary>
    /// As an ILogListener it collects every BepInEx log event as "Level: data" in Log, which the
    /// tests search for Info and Warning lines.
    /// </summary>
    public sealed class HostWorld : IDisposable, ILogListener
    {
        /// <summary>
        /// A fresh Guid folder per instance keeps tests from sharing config or vault files. Dispose
        /// deletes it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ceni-reload-tests", Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();
        public LocalUser LocalUser { get; private set; }

        public string ConfigFilePath => Path.Combine(Paths.ConfigPath, CeniReloadPlugin.PluginGuid + ".cfg");
        public string VaultRoot => Path.Combine(Paths.ConfigPath, "Torrenix.CENI_RELOAD", "Vault");

        /// <summary>
        /// The constructor resets static state that outlives a test. The assembly attribute turns
        /// off test parallelization, so only one HostWorld uses that state at a time.
        /// </summary>
        public HostWorld()
        {
            FrameLoop.DestroyAll();
            Chat.Clear();
            SnapshotRestore.ClearPending();
            LocalUserManager.ClearUsers();
            Chainloader.PluginInfos.Clear();
            Language.currentLanguageName = "en";
            // No server is active until a lobby or run is hosted.
            NetworkServer.active = false;
            RoR2Application.cloudStorage = null;
            // Moving the config path under Root puts both the .cfg and the vault in the temp
            // folder.
            Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // The listener is removed again in Dispose, so earlier worlds stop collecting log
            // lines.
            BepInEx.Logging.Logger.Listeners.Add(this);
            HostContent.Fill();
            // The profile's fileName, "PlayerOneProfile", is the vault folder name the tests use.
            LocalUser = LocalUserManager.AddUser(new UserProfile { fileName = "PlayerOneProfile", name = "Player One" }, 76561190000000001UL);
            // Preferring Scout makes solo runs save into the "ScoutBody" bucket.
            LocalUser.userProfile.SetSurvivorPreference(HostContent.Scout);
        }

        /// <summary>Writes .cfg lines before the plug-in loads, as a user editing the file would.</summary>
        public void WriteConfig(params string[] lines) => File.WriteAllLines(ConfigFilePath, lines);

        /// <summary>
        /// Loading through the Chainloader runs Awake just as a game start would. It returns the
        /// plug-in instance.
        /// </summary>
        public CeniReloadPlugin LoadPlugin() => (CeniReloadPlugin)Chainloader.LoadPlugin(typeof(CeniReloadPlugin));

        /// <summary>Main menu, Single Player, Ready: a solo run standing on its first stage.</summary>
        public Run StartSoloRun()
        {
            NetworkManagerSystem.ShowMainMenu();
            // Each pair of frames lets the next screen build before its button is clicked.
            FrameLoop.Run(2);
            Click("GenericMenuButton (Singleplayer)");
            FrameLoop.Run(2);
            Click("ReadyButton");
            FrameLoop.Run(2);
            return Run.instance;
        }

        /// <summary>Clears the stage and lets the next one run long enough for the auto-save.</summary>
        public void ClearStage(SceneDef next = null)
        {
            // A null scene lets the run choose the next stage.
            Run.instance.AdvanceStage(next);
            // One second covers the auto-save delay, which AutoSaveTests shows lands between 0.5 s
            // and 1.0 s.
            FrameLoop.RunFor(1f);
        }

        public CharacterMaster Player(int index = 0) => PlayerCharacterMasterController.instances[index].master;

        /// <summary>
        /// It throws with the object's name instead of returning null, so a missing button fails
        /// clearly.
        /// </summary>
        public static GameObject Find(string name) => GameObject.Find(name) ?? throw new InvalidOperationException($"'{name}' is not in the scene");

        public static void Click(string name) => EventSystem.SendPointerClick(Find(name));

        public static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left) => EventSystem.SendPointerClick(target, button);

        /// <summary>
        /// The files are sorted so tests can compare arrays in a fixed order. There are none while
        /// the vault folder does not exist yet.
        /// </summary>
        public string[] VaultFiles() => Directory.Exists(VaultRoot)
            ? Directory.GetFiles(VaultRoot, "*.cenireload.json", SearchOption.AllDirectories).OrderBy(f => f).ToArray()
            : Array.Empty<string>();

        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add($"{eventArgs.Level}: {eventArgs.Data}");

        public void Dispose()
        {
            // Destroying the plug-in's object runs OnDestroy, which removes its Harmony patches.
            FrameLoop.DestroyAll();
            BepInEx.Logging.Logger.Listeners.Remove(this);
            Chainloader.PluginInfos.Clear();
            // Failing to delete the temp folder does not fail the test.
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
