// The vault window's jobs (lobby, filter, main menu, lock, delete, language) and the inspector rules
// they rest on, driven through the stand-in game and the host's input only.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HostSession;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using Torrenix.CeniReload;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace CeniReload.Tests
{
    /// <summary>
    /// Drives the vault window only through clicks, keys, pad buttons and frame steps on a fresh
    /// HostWorld, then reads the result back from UI object names, their texts and the slot files
    /// on disk.
    /// </summary>
    public class VaultWindowTests
    {
        /// <summary>
        /// GameObject.Find on this name tells whether the window is open.
        /// </summary>
        private const string Backdrop = "CENIRELOAD_VaultModalBackdrop";
        /// <summary>
        /// Button ids for the top and left face buttons on a pad built by ConnectPad, where every
        /// button has a generic name.
        /// </summary>
        private const int TopFace = 9;
        private const int LeftFace = 8;
        /// <summary>
        /// Expected ModStatus colours: Red for a missing survivor, Amber for a changed mod list.
        /// </summary>
        private static readonly Color Red = new Color(0.88f, 0.28f, 0.32f, 1f);
        private static readonly Color Amber = new Color(0.98f, 0.72f, 0.20f, 1f);

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void Lobby_HostGetsVaultButtonDockedAboveBack_OpensOnCurrentSurvivor_EscapeCloses_GamepadReopens()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();
            // Three SpeedBoots yield the "3 items" text in the first card's bottom line.
            world.Player().inventory.GiveItem(ItemCatalog.FindItemIndex("SpeedBoots"), 3);
            // Clearing into dunes, then marsh, saves slot 1 as Dry Dunes (Stage 2) and slot 2 as
            // Misty Marsh (Stage 3).
            world.ClearStage(Scene("dunes"));
            world.ClearStage(Scene("marsh"));
            // The run ends and two frames pass before the lobby is entered.
            Run.instance.BeginGameOver();
            FrameLoop.Run(2);

            // Joining as a client leaves the vault button inactive; only the host gets an active
            // one.
            NetworkManagerSystem.JoinLobbyAsClient(ClassicMode);
            FrameLoop.Run(2);
            Assert.False(Child(HostWorld.Find("CharacterSelectCanvas"), "CENIRELOAD_OpenVaultButton").activeSelf);

            NetworkManagerSystem.HostLobby(ClassicMode);
            // Three frames let the lobby build the button and dock it.
            FrameLoop.Run(3);
            GameObject trigger = HostWorld.Find("CENIRELOAD_OpenVaultButton");
            Assert.Equal("CENI RELOAD VAULT", Text(trigger));
            Vector3[] t = Corners(trigger);
            Vector3[] back = Corners(HostWorld.Find("BackButton"));
            // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so the
            // trigger's bottom sits 4 units above the back button's top, and the two horizontal
            // centres match to 3 decimals.
            Assert.Equal(back[1].y + 4f, t[0].y, 3);
            Assert.Equal((back[0].x + back[2].x) / 2f, (t[0].x + t[2].x) / 2f, 3);

            Press(trigger);
            GameObject modal = HostWorld.Find(Backdrop);
            // The window opens filtered to the survivor currently picked.
            Assert.Equal("Survivor: Scout", Text("FilterButton"));
            GameObject[] cards = Cards(modal);
            // Five cards, named by slot number, in slot order.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }.Select(n => "CENIRELOAD_SlotCard_" + n), cards.Select(c => c.name));
            Assert.Equal("Dry Dunes  (Stage 2)", Text(Child(cards[0], "Mid")));
            // Bottom line: a two-digit clock, the difficulty, then the item count.
            Assert.Matches(@"^\d\d:\d\d  \|  Normal  \|  3 items$", Text(Child(cards[0], "Bot")));
            Assert.Equal("Misty Marsh  (Stage 3)", Text(Child(cards[1], "Mid")));
            Assert.Contains("Empty Slot", Text(cards[2]));
            // Slot 1 is selected on open; clicking another card moves the inspector to that card.
            Assert.Equal("SLOT 1 — Scout", Text("InspectorTitle"));
            Assert.Contains("Dry Dunes", Text("InspectorBody"));
            Press(cards[1]);
            Assert.Equal("SLOT 2 — Scout", Text("InspectorTitle"));
            Assert.Contains("Misty Marsh", Text("InspectorBody"));

            // Escape closes the window within one frame.
            Input.PressKey(KeyCode.Escape);
            FrameLoop.Step();
            Assert.Null(GameObject.Find(Backdrop));

            // On a Switch-named pad, Y is the left face button: it does not open the vault.
            Rewired.Joystick switchPad = new Rewired.Joystick("Pro Controller", "Nintendo Switch",
                Enumerable.Range(0, 14).Select(i => i == 6 ? "Y" : "Button " + i).ToArray());
            // Button 6 on this pad is named "Y" and the rest are generic; pressing it must leave
            // the window closed.
            Rewired.ReInput.controllers.AddJoystick(switchPad);
            try
            {
                switchPad.PressButton(6);
                FrameLoop.Step();
                Assert.Null(GameObject.Find(Backdrop));
            }
            finally
            {
                // The pad is removed in finally, so it leaves the controller list even when an
                // assertion fails.
                Rewired.ReInput.controllers.RemoveJoystick(switchPad);
            }

            // A DualSense-named pad whose buttons all carry generic names, so the default ids
            // apply.
            Rewired.Joystick pad = ConnectPad("DualSense Wireless Controller", "Sony DualSense");
            try
            {
                // Top face (id 9) reopens the window.
                pad.PressButton(TopFace);
                FrameLoop.Step();
                Assert.NotNull(GameObject.Find(Backdrop));
                // Once the input source is the gamepad, the footer hint uses the PS5 glyph sprite
                // asset that matches the pad's hardware name.
                MPEventSystemManager.primaryEventSystem.currentInputSource = MPEventSystem.InputSource.Gamepad;
                FrameLoop.Step();
                Assert.Contains("tmpsprPS5GlyphsUnified", Text("FooterHintText"));
            }
            finally
            {
                Rewired.ReInput.controllers.RemoveJoystick(pad);
            }
        }

        [Fact]
        public void Filter_CyclesSurvivorMultiplayerAll_AllListsNewestFirst_EmptyViewShowsNotice()
        {
            using HostWorld world = new HostWorld();
            // No runs exist yet.
            world.LoadPlugin();

            // No multiplayer saves yet: the filter skips Multiplayer, and the empty All view says so.
            OpenLobbyVault();
            Assert.Equal("Survivor: Scout", Text("FilterButton"));
            Press("FilterButton");
            Assert.Equal("View: All Survivors", Text("FilterButton"));
            Assert.Equal("No checkpoints found for this view.", Text("EmptyNotice"));
            Input.PressKey(KeyCode.Escape);
            FrameLoop.Step();

            // Two Scout slots from the solo run, then one multiplayer slot from the meadow run.
            SoloRun(world, "dunes", "marsh");
            MultiplayerRun(world, "Friend", "meadow");

            GameObject modal = OpenLobbyVault();
            Assert.Equal("Survivor: Scout", Text("FilterButton"));
            // The survivor view lists slots in order: dunes in slot 1, then marsh.
            Assert.Equal(new[] { "Dry Dunes", "Misty Marsh" }, Cards(modal).Take(2).Select(c => StageOf(c)));
            Press("FilterButton");
            // The Multiplayer view now appears, and it always shows five cards, with empty ones
            // included.
            Assert.Equal("Multiplayer (5 Slots)", Text("FilterButton"));
            GameObject[] cards = Cards(modal);
            Assert.Equal(5, cards.Length);
            Assert.Equal("Windy Meadow", StageOf(cards[0]));
            Assert.Contains("Empty Slot", Text(cards[1]));
            Press("FilterButton");
            Assert.Equal("View: All Survivors", Text("FilterButton"));
            // All lists the newest save first: meadow was saved last, then marsh, then dunes.
            Assert.Equal(new[] { "Windy Meadow", "Misty Marsh", "Dry Dunes" }, Cards(modal).Select(c => StageOf(c)));
        }

        [Fact]
        public void MainMenu_LoadGameIsACopyOfSinglePlayerAfterMultiplayer_ShowsItsHoverText_OpensAllView()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            // One frame lets the plugin add its button to the menu.
            MainMenuController menu = NetworkManagerSystem.ShowMainMenu();
            FrameLoop.Step();

            GameObject load = HostWorld.Find("CENIRELOAD_MainMenuLoadButton");
            GameObject single = HostWorld.Find("GenericMenuButton (Singleplayer)");
            Assert.NotNull(load.GetComponent<HGButton>());
            Assert.Equal("Load Game", Text(load));
            Assert.Equal("Single Player", Text(single));
            // Load Game shares Single Player's parent and sits just after the online multiplayer
            // button.
            Assert.Same(single.transform.parent, load.transform.parent);
            Assert.Equal(menu.onlineMultiplayerButtonTransition.transform.GetSiblingIndex() + 1, load.transform.GetSiblingIndex());

            // Hovering shows its own text in the menu's description panel.
            EventSystem.SendPointerEnter(load);
            Assert.Equal("Open the CENI RELOAD Checkpoint Vault to load a saved run.", Text("DescriptionText"));

            Press(load);
            // Load Game starts no pregame; it opens the vault in the All view.
            Assert.Null(PreGameController.instance);
            Assert.NotNull(GameObject.Find(Backdrop));
            Assert.Equal("View: All Survivors", Text("FilterButton"));
            Input.PressKey(KeyCode.Escape);
            FrameLoop.Step();
            Assert.Null(GameObject.Find(Backdrop));

            // Single Player still starts a pregame, so the copy did not take over its action.
            Press(single);
            Assert.NotNull(PreGameController.instance);
        }

        [Fact]
        public void Lock_RightClickOrGamepadLeftFace_WritesLockShowsPadlock_BlocksDelete_RightClickAgainUnlocks()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            // Three clears with the game's own stage picks fill Scout slots 1 to 3.
            SoloRun(world, null, null, null);
            string slot1 = SlotFile(world, "ScoutBody", 1);
            string slot2 = SlotFile(world, "ScoutBody", 2);

            GameObject modal = OpenLobbyVault();
            GameObject[] cards = Cards(modal);
            Assert.False(Child(cards[0], "LockBadge").activeSelf);
            // Right-click toggles the lock and writes it to the slot file at once.
            Press(cards[0], PointerEventData.InputButton.Right);
            Assert.True(IsLockedInFile(slot1));
            Assert.True(Child(cards[0], "LockBadge").activeSelf);
            GameObject delete = HostWorld.Find("DeleteSlotButton");
            // A locked slot disables delete, and pressing the button opens no confirm bar.
            Assert.Equal("SLOT LOCKED", Text(delete));
            Assert.False(delete.GetComponent<MPButton>().interactable);
            Press(delete);
            Assert.Null(GameObject.Find("DeleteConfirmBar"));
            Assert.True(File.Exists(slot1));

            // 0.2 s of frames pass before each further lock toggle, as in every lock step of these
            // tests.
            FrameLoop.RunFor(0.2f);
            Press(cards[1]);
            Assert.Equal("SLOT 2 — Scout", Text("InspectorTitle"));
            Rewired.Joystick pad = ConnectPad("Xbox Controller", "xbox");
            try
            {
                // Left face (id 8) locks the selected slot 2 and leaves slot 3 unlocked.
                pad.PressButton(LeftFace);
                FrameLoop.Step();
            }
            finally
            {
                Rewired.ReInput.controllers.RemoveJoystick(pad);
            }
            Assert.True(IsLockedInFile(slot2));
            Assert.True(Child(cards[1], "LockBadge").activeSelf);
            Assert.False(IsLockedInFile(SlotFile(world, "ScoutBody", 3)));

            FrameLoop.RunFor(0.2f);
            // A right-click on card 1 selects it and unlocks it in the same press.
            Press(cards[0], PointerEventData.InputButton.Right);
            Assert.Equal("SLOT 1 — Scout", Text("InspectorTitle"));
            Assert.False(IsLockedInFile(slot1));
            Assert.False(Child(cards[0], "LockBadge").activeSelf);
            // Once unlocked, the delete button shows its normal label and works again.
            Assert.Equal("DELETE SLOT", Text(delete));
            Assert.True(delete.GetComponent<MPButton>().interactable);
        }

        [Fact]
        public void Gamepad_TemplateTopFaceOpens_LeftFaceLocks_Action31Unlocks_Action15Closes()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            SoloRun(world, "dunes");
            string slot1 = SlotFile(world, "ScoutBody", 1);
            NetworkManagerSystem.HostLobby(ClassicMode);
            FrameLoop.Run(3);

            // The face buttons sit on other ids than 9 / 8, so only the template's names find them.
            Rewired.Joystick pad = ConnectPad("Arcade Pad", "arcade");
            // The template maps "Top Face" to button 4 and "Left Face" to button 5, while actions
            // 31 and 15 are mapped to buttons 6 and 7.
            Rewired.GamepadTemplate template = new Rewired.GamepadTemplate(pad);
            template.AddButton("Top Face", 4);
            template.AddButton("Left Face", 5);
            pad.AddTemplate(template);
            Rewired.Player player = MPEventSystemManager.primaryEventSystem.player;
            player.MapAction(31, 6);
            player.MapAction(15, 7);
            try
            {
                // Button 4 opens the window through the template's Top Face name.
                pad.PressButton(4);
                FrameLoop.Step();
                GameObject card = Cards(HostWorld.Find(Backdrop))[0];
                Assert.Equal("SLOT 1 — Scout", Text("InspectorTitle"));

                // Button 5 locks the selected slot 1 through Left Face.
                pad.PressButton(5);
                FrameLoop.Step();
                Assert.True(IsLockedInFile(slot1));
                Assert.True(Child(card, "LockBadge").activeSelf);

                // Action 31 counts only while the player's input source is the gamepad.
                MPEventSystemManager.primaryEventSystem.currentInputSource = MPEventSystem.InputSource.Gamepad;
                FrameLoop.RunFor(0.2f);
                // Action 31 unlocks only after the input source was set to the gamepad above.
                pad.PressButton(6);
                FrameLoop.Step();
                Assert.False(IsLockedInFile(slot1));
                Assert.False(Child(card, "LockBadge").activeSelf);

                // Action 15 closes the window.
                pad.PressButton(7);
                FrameLoop.Step();
                Assert.Null(GameObject.Find(Backdrop));
            }
            finally
            {
                Rewired.ReInput.controllers.RemoveJoystick(pad);
            }
        }

        [Fact]
        public void Delete_AsksFirst_EscapeOrCancelOnlyHideTheQuestion_YesRemovesTheFile()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            SoloRun(world, "dunes", "marsh");
            string slot1 = SlotFile(world, "ScoutBody", 1);
            GameObject modal = OpenLobbyVault();

            // Escape hides only the confirm bar; the window stays open. Two frames pass.
            Press("DeleteSlotButton");
            Assert.NotNull(GameObject.Find("DeleteConfirmBar"));
            Input.PressKey(KeyCode.Escape);
            FrameLoop.Run(2);
            Assert.Null(GameObject.Find("DeleteConfirmBar"));
            Assert.NotNull(GameObject.Find(Backdrop));

            Press("DeleteSlotButton");
            // No hides the question, and the file stays.
            Press("ConfirmNo");
            Assert.Null(GameObject.Find("DeleteConfirmBar"));
            Assert.NotNull(GameObject.Find(Backdrop));
            Assert.True(File.Exists(slot1));

            Press("DeleteSlotButton");
            // Yes deletes only slot 1's file, and its card turns into an empty slot.
            Press("ConfirmYes");
            Assert.False(File.Exists(slot1));
            Assert.True(File.Exists(SlotFile(world, "ScoutBody", 2)));
            Assert.Equal("SLOT 1 — Empty Slot", Text(Child(Cards(modal)[0], "SlotTitle")));
        }

        [Fact]
        public void Language_OpenWindowRelabelsOnSwitch_AndAnOverrideFileReplacesSingleStrings()
        {
            using HostWorld world = new HostWorld();
            // A Language folder beside the plugin assembly holds an xx-TEST override folder for
            // this test.
            string langDir = Path.Combine(Path.GetDirectoryName(typeof(CeniReloadPlugin).Assembly.Location), "Language");
            string testDir = Path.Combine(langDir, "xx-TEST");
            Directory.CreateDirectory(testDir);
            try
            {
                // The override replaces just the load button's string.
                File.WriteAllText(Path.Combine(testDir, "ceni_reload.json"), "{\"strings\": {\"CENIRELOAD_UI_BTN_LOAD\": \"LOAD IT\"}}");
                world.LoadPlugin();
                OpenLobbyVault();
                // Default labels are English.
                Assert.Equal("LOAD CHECKPOINT", Text("LoadCheckpointButton"));

                // Switching the language while the window is open relabels it after one frame.
                Language.currentLanguageName = "pt-BR";
                FrameLoop.Step();
                Assert.Equal("CARREGAR CHECKPOINT", Text("LoadCheckpointButton"));
                Assert.Equal("Fechar", Text("CloseButton"));

                Language.currentLanguageName = "xx-TEST";
                FrameLoop.Step();
                // Under xx-TEST, the overridden string shows, and the others fall back to English.
                Assert.Equal("LOAD IT", Text("LoadCheckpointButton"));
                Assert.Equal("Close", Text("CloseButton"));
            }
            finally
            {
                // The test folder is removed, and the Language folder too if that leaves it empty.
                Directory.Delete(testDir, true);
                if (!Directory.EnumerateFileSystemEntries(langDir).Any()) Directory.Delete(langDir);
            }
        }

        // ---------------------------------------------------------------- inspector rules

        [Fact]
        public void MissingSurvivor_RedBadgeAndWarning_LoadDisabled_DeleteAllowed()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            SoloRun(world, "dunes");
            // The body catalog now holds only RangerBody and TurretBody, so the saved ScoutBody is
            // missing.
            BodyCatalog.SetBodyPrefabs(new[] { BodyCatalog.FindBodyPrefab("RangerBody"), BodyCatalog.FindBodyPrefab("TurretBody") });

            GameObject modal = OpenLobbyVault();
            // The card's middle line gets a red Missing Mod prefix.
            Assert.Equal("<color=#ff5c5c><b>[Missing Mod]</b></color>  Dry Dunes (Stage 2)", Text(Child(Cards(modal)[0], "Mid")));
            TextMeshProUGUI status = Label("ModStatus");
            Assert.Contains("Survivor 'ScoutBody' is not installed", status.text);
            Assert.Equal(Red, status.color);
            // Load is disabled; delete still works and asks for confirmation.
            Assert.False(HostWorld.Find("LoadCheckpointButton").GetComponent<MPButton>().interactable);
            Assert.True(HostWorld.Find("DeleteSlotButton").GetComponent<MPButton>().interactable);
            Press("DeleteSlotButton");
            Assert.NotNull(GameObject.Find("DeleteConfirmBar"));
        }

        [Fact]
        public void ModListChanged_AmberWarning()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            SoloRun(world, "dunes");

            OpenLobbyVault();
            // With no other plugin present, the profile matches.
            Assert.Equal("Mod profile matches.", Text("ModStatus"));
            Input.PressKey(KeyCode.Escape);
            FrameLoop.Step();

            // Registering another plugin changes the mod list, and the vault is reopened from the
            // same lobby.
            Chainloader.PluginInfos["other.mod"] = new PluginInfo(new BepInPlugin("other.mod", "Other", "1.0.0"), "x.dll");
            Press(HostWorld.Find("CENIRELOAD_OpenVaultButton"));
            TextMeshProUGUI status = Label("ModStatus");
            Assert.Equal("Warning: Mod list changed since this checkpoint was saved.", status.text);
            Assert.Equal(Amber, status.color);
            // An amber warning still allows loading.
            Assert.True(HostWorld.Find("LoadCheckpointButton").GetComponent<MPButton>().interactable);
        }

        [Fact]
        public void AllFiveSlotsLocked_ShowsNoFreeSlotsBanner()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            // Five clears fill all five Scout slots.
            SoloRun(world, null, null, null, null, null);

            GameObject[] cards = Cards(OpenLobbyVault());
            // The banner is checked before each lock, so it may appear only after the fifth.
            for (int i = 0; i < 5; i++)
            {
                Assert.Null(GameObject.Find("AllLockedWarningBanner"));
                FrameLoop.RunFor(0.2f);
                Press(cards[i], PointerEventData.InputButton.Right);
            }
            Assert.Contains("NO FREE SLOTS (Scout)", Text("AllLockedWarningBanner"));
        }

        [Fact]
        public void MultiplayerLobby_OpensOnMultiplayer_RosterMarksAbsentPlayers()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            // A multiplayer save on dunes with Friend as the second player.
            MultiplayerRun(world, "Friend", "dunes");

            NetworkManagerSystem.HostLobby(ClassicMode);
            // A different remote player joins, so the saved friend is not in this lobby.
            NetworkManagerSystem.AddRemotePlayer("Stranger", new NetworkUserId(76561190000000003UL, 0), HostContent.Ranger);
            FrameLoop.Run(3);
            Press(HostWorld.Find("CENIRELOAD_OpenVaultButton"));

            Assert.Equal("Multiplayer (5 Slots)", Text("FilterButton"));
            // A lobby with more than one player opens on Multiplayer; 2P counts the players stored
            // in the save.
            Assert.Equal("SLOT 1 — MP (2P)", Text("InspectorTitle"));
            string body = Text("InspectorBody");
            // Present players show green, and absent ones red with an (Absent) tag.
            Assert.Contains("<color=#4ade80>Player One</color>", body);
            Assert.Contains("<color=#f87171>Friend (Absent)</color>", body);
        }

        // ---------------------------------------------------------------- helpers

        private static GameModeIndex ClassicMode => GameModeCatalog.FindGameModeIndex(NetworkManagerSystem.ClassicRunName);

        /// <summary>
        /// A null name gives a null SceneDef, which lets the game pick the next stage.
        /// </summary>
        private static SceneDef Scene(string name) => name != null ? SceneCatalog.FindSceneDef(name) : null;

        /// <summary>A solo run that clears into each given stage (null: the game's pick), then game over.</summary>
        private static void SoloRun(HostWorld world, params string[] stages)
        {
            world.StartSoloRun();
            foreach (string stage in stages) world.ClearStage(Scene(stage));
            // Game over and two frames end the run, so a lobby can be hosted afterwards.
            Run.instance.BeginGameOver();
            FrameLoop.Run(2);
        }

        /// <summary>The local player hosts, a friend joins, Ready; the run clears into each stage, then game over.</summary>
        private static void MultiplayerRun(HostWorld world, string friend, params string[] stages)
        {
            NetworkManagerSystem.HostLobby(ClassicMode);
            NetworkManagerSystem.AddRemotePlayer(friend, new NetworkUserId(76561190000000002UL, 0), HostContent.Ranger);
            FrameLoop.Run(2);
            // Clicking Ready starts the run with the joined friend.
            HostWorld.Click("ReadyButton");
            FrameLoop.Run(2);
            foreach (string stage in stages) world.ClearStage(Scene(stage));
            Run.instance.BeginGameOver();
            FrameLoop.Run(2);
        }

        private static GameObject OpenLobbyVault()
        {
            // Hosts the lobby again each time, then opens the window from the lobby's button.
            NetworkManagerSystem.HostLobby(ClassicMode);
            FrameLoop.Run(3);
            Press(HostWorld.Find("CENIRELOAD_OpenVaultButton"));
            return HostWorld.Find(Backdrop);
        }

        /// <summary>A click, then a frame (the window takes one action per frame).</summary>
        private static void Press(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            HostWorld.Click(target, button);
            FrameLoop.Step();
        }

        private static void Press(string name) => Press(HostWorld.Find(name));

        private static Rewired.Joystick ConnectPad(string name, string hardwareName)
        {
            // Fourteen generically named buttons, so no name-based mapping applies and the raw ids
            // 9 and 8 are used.
            Rewired.Joystick pad = new Rewired.Joystick(name, hardwareName, Enumerable.Range(0, 14).Select(i => "Button " + i).ToArray());
            Rewired.ReInput.controllers.AddJoystick(pad);
            // The pad is added to the primary event system's player so its presses reach the UI.
            MPEventSystemManager.primaryEventSystem.player.controllers.AddController(pad);
            return pad;
        }

        /// <summary>
        /// Searches inactive children too, and throws an error naming the missing child.
        /// </summary>
        private static GameObject Child(GameObject root, string name) =>
            root.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == name)
            ?? throw new InvalidOperationException($"'{name}' is not under '{root.name}'");

        /// <summary>The cards in the window's list, top to bottom.</summary>
        private static GameObject[] Cards(GameObject modal)
        {
            Transform content = Child(modal, "Content").transform;
            // Only active children count, so hidden cards are left out.
            return Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).gameObject).Where(g => g.activeSelf).ToArray();
        }

        /// <summary>
        /// Cuts the stage suffix: "Dry Dunes  (Stage 2)" becomes "Dry Dunes".
        /// </summary>
        private static string StageOf(GameObject card) => Regex.Replace(Text(Child(card, "Mid")), @"\s+\(.*$", string.Empty);

        private static TextMeshProUGUI Label(string name) => HostWorld.Find(name).GetComponentInChildren<TextMeshProUGUI>(true);

        private static string Text(string name) => Text(HostWorld.Find(name));

        /// <summary>
        /// Joins every active text under the object with newlines.
        /// </summary>
        private static string Text(GameObject root) =>
            string.Join("\n", root.GetComponentsInChildren<TextMeshProUGUI>(true).Where(t => t.gameObject.activeInHierarchy).Select(t => t.text));

        private static Vector3[] Corners(GameObject go)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)go.transform).GetWorldCorners(corners);
            return corners;
        }

        private static string SlotFile(HostWorld world, string bucket, int slot) =>
            Path.Combine(world.VaultRoot, "PlayerOneProfile", bucket, $"slot_{slot}.cenireload.json");

        /// <summary>
        /// Allows whitespace around the colon in the slot file's JSON.
        /// </summary>
        private static bool IsLockedInFile(string path) => Regex.IsMatch(File.ReadAllText(path), "\"isLocked\"\\s*:\\s*true");
    }
}
