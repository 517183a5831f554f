/*
 * Builds and runs a checkpoint vault window that attaches either to the character-select lobby or
 * to the main menu. A static attach method adds one component per host controller. That component
 * creates a trigger button and a hidden modal whose cards list snapshots read from
 * VaultRepository. Update polls language, input source, host status and gamepad buttons every
 * frame. Opening the modal or changing the filter rebuilds the cards, while selection and lock
 * changes recolor them in place and re-wire explicit gamepad navigation. Frame stamps shared by
 * Update and the button handlers stop one press from acting twice, and loading hands the chosen
 * snapshot to SnapshotRestore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Torrenix.CeniReload.Core;
using Torrenix.CeniReload.Localization;
using Torrenix.CeniReload.Model;
using Torrenix.CeniReload.Storage;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Torrenix.CeniReload.UI
{
    /// <summary>
    /// Checkpoint vault modal.
    /// - Open button in the character select lobby
    /// - Load button on the main menu
    /// </summary>
    public class CeniReloadVaultController : MonoBehaviour
    {
        /// <summary>
        /// Chooses which snapshots the card list shows. CurrentSurvivor and Multiplayer each show
        /// one bucket of fixed slots, and All shows every snapshot of the profile as a flat list.
        /// Lobby mode starts at Multiplayer when more than one network user is present and at
        /// CurrentSurvivor otherwise. Main-menu mode starts at All.
        /// </summary>
        private enum VaultFilterMode { CurrentSurvivor, Multiplayer, All }
        /// <summary>
        /// Every GameObject placed in the card container, including the empty-notice panel.
        /// RebuildSlotCards destroys everything in this list before building new cards.
        /// </summary>
        private readonly List<GameObject> _spawnedCards = new List<GameObject>();
        /// <summary>
        /// One view per slot card, in creation order. The empty-notice panel never appears here.
        /// WireModalNavigation uses this order for up and down links, and the in-place recolor and
        /// lock paths walk this list instead of the scene.
        /// </summary>
        private readonly List<SlotCardView> _cardViews = new List<SlotCardView>();

        private CharacterSelectController _lobby;
        private MainMenuController _mainMenu;
        /// <summary>
        /// Picks between the two hosts. Only the matching field of _lobby or _mainMenu is set, so
        /// code that reads one of them either checks this flag or null-checks the field.
        /// </summary>
        private bool _isMainMenuMode;
        private VaultFilterMode _filterMode = VaultFilterMode.CurrentSurvivor;

        private MPButton _triggerButton;
        private TextMeshProUGUI _triggerLabel;

        /// <summary>
        /// The full-screen backdrop that is the modal's root. Its activeSelf is used throughout as
        /// the "modal is open" flag.
        /// </summary>
        private GameObject _modalRoot;
        /// <summary>
        /// Pins the modal's event system. SetModalOpen re-points it at the currently resolved event
        /// system on every open.
        /// </summary>
        private MPEventSystemProvider _modalEventSystemProvider;
        /// <summary>
        /// A UILayer created at runtime with CreateInstance. OnDestroy destroys it explicitly.
        /// </summary>
        private UILayer _modalLayer;
        /// <summary>
        /// The key is enabled only while the modal is open. Modal buttons use it as their required
        /// top layer, and Update checks representsTopLayer before it pulls gamepad focus back into
        /// the modal.
        /// </summary>
        private UILayerKey _modalLayerKey;

        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _subtitleText;
        private MPButton _filterButton;
        private TextMeshProUGUI _filterButtonLabel;
        private MPButton _closeButton;
        private TextMeshProUGUI _closeButtonLabel;
        private TextMeshProUGUI _footerHintText;

        private ScrollRect _scrollRect;
        private Image _leftPanelImage;
        private RectTransform _leftPanelRect;
        private RectTransform _rightPanelRect;
        private Transform _cardsContainer;

        private Image _inspectorPortraitFrame;
        private RawImage _inspectorLockBadge;
        private TextMeshProUGUI _inspectorTitle;
        private TextMeshProUGUI _inspectorBody;
        private TextMeshProUGUI _inspectorModStatus;
        private GameObject _allLockedWarningBanner;
        private TextMeshProUGUI _allLockedWarningText;

        private MPButton _loadButton;
        private TextMeshProUGUI _loadButtonLabel;
        private MPButton _deleteButton;
        private TextMeshProUGUI _deleteButtonLabel;
        private GameObject _deleteConfirmBar;
        private TextMeshProUGUI _confirmPromptText;
        private MPButton _confirmYesButton;
        private TextMeshProUGUI _confirmYesLabel;
        private MPButton _confirmNoButton;
        private TextMeshProUGUI _confirmNoLabel;

        /// <summary>
        /// May be null. It is always compared with IsSameSnapshot (slot index plus storage bucket),
        /// never by reference. For that reason, lock state is copied onto every matching instance
        /// when it changes.
        /// </summary>
        private CheckpointSnapshot _selectedSnapshot;
        /// <summary>
        /// The frame in which the modal last opened. Update and CanHandleModalButtonClick ignore
        /// modal input during this frame, so the press that opened the vault cannot also act inside
        /// it.
        /// </summary>
        private int _openedFrame = -1;
        /// <summary>
        /// The frame in which an open modal was last closed. The gamepad shortcut requires a later
        /// frame, so a close press does not reopen the vault at once.
        /// </summary>
        private int _closedFrame = -1;
        /// <summary>
        /// Allows at most one action per frame across Update (close, lock toggle) and the button
        /// callbacks. Whichever runs first stamps the current frame, and the others then see the
        /// stamp and skip.
        /// </summary>
        private int _lastActionFrame = -1;
        /// <summary>
        /// Set once AlignTriggerAboveBackButton has found a valid spot above the back button. Later
        /// alignments reuse _cachedDockSize and _cachedDockLocalPos when the back button can no
        /// longer be measured.
        /// </summary>
        private bool _hasCachedDock;
        private Vector2 _cachedDockSize;
        private Vector3 _cachedDockLocalPos;
        private MPEventSystem.InputSource _lastInputSource = MPEventSystem.InputSource.MouseAndKeyboard;
        /// <summary>
        /// Starts false, so the first Update that has an event system always refreshes the trigger
        /// text and footer hint, even if the source equals the default MouseAndKeyboard.
        /// </summary>
        private bool _hasLastInputSource;
        /// <summary>
        /// Starts null, so the first Update with a non-null language name takes the relocalize
        /// path.
        /// </summary>
        private string _lastLanguageName;
        private bool _loggedLobbyGamepadInfo;
        /// <summary>
        /// Starts at -10 so that the first lock toggle always passes the 0.18 second debounce in
        /// ToggleLockOnSnapshot.
        /// </summary>
        private float _lastLockToggleTime = -10f;
        /// <summary>
        /// Handles kept so that scheduling again stops the pending coroutine first. Each handle is
        /// cleared inside its own coroutine once it has resumed.
        /// </summary>
        private Coroutine _alignCoroutine;
        private Coroutine _focusCoroutine;

        /// <summary>
        /// Same as AttachToLobby.
        /// </summary>
        public static CeniReloadVaultController AttachTo(CharacterSelectController controller)
        {
            return AttachToLobby(controller);
        }

        /// <summary>
        /// Idempotent. If the lobby controller's GameObject already carries the component, that
        /// component is returned and no UI is built again. Only a newly added component runs
        /// InitializeLobby. A null controller returns null.
        /// </summary>
        public static CeniReloadVaultController AttachToLobby(CharacterSelectController controller)
        {
            if (controller == null) return null;
            var existing = controller.GetComponent<CeniReloadVaultController>();
            if (existing != null) return existing;
            var comp = controller.gameObject.AddComponent<CeniReloadVaultController>();
            comp.InitializeLobby(controller);
            return comp;
        }

        /// <summary>
        /// Main-menu counterpart of AttachToLobby, with the same reuse of an existing component and
        /// null handling.
        /// </summary>
        public static CeniReloadVaultController AttachToMainMenu(MainMenuController controller)
        {
            if (controller == null) return null;
            var existing = controller.GetComponent<CeniReloadVaultController>();
            if (existing != null) return existing;
            var comp = controller.gameObject.AddComponent<CeniReloadVaultController>();
            comp.InitializeMainMenu(controller);
            return comp;
        }

        private void InitializeLobby(CharacterSelectController controller)
        {
            _lobby = controller;
            _isMainMenuMode = false;
            // The filter is chosen before BuildVaultModal, and RefreshLocalization later reads it
            // to label the filter button. SetModalOpen(true) re-applies Multiplayer each time the
            // modal opens in a multiplayer lobby.
            _filterMode = IsInMultiplayerLobby() ? VaultFilterMode.Multiplayer : VaultFilterMode.CurrentSurvivor;
            BuildLobbyTriggerButton();
            BuildVaultModal();
            // Leaves the modal hidden. The modal is already inactive at this point, so the close
            // branch does not stamp _closedFrame or move focus.
            SetModalOpen(false);
        }

        private void InitializeMainMenu(MainMenuController controller)
        {
            _mainMenu = controller;
            _isMainMenuMode = true;
            _filterMode = VaultFilterMode.All;
            BuildMainMenuTriggerButton();
            BuildVaultModal();
            SetModalOpen(false);
        }

        private static bool IsInMultiplayerLobby()
        {
            // True only when a pre-game controller exists and more than one network user is
            // listed. Two users gives true, and a single local user gives false.
            return PreGameController.instance != null && NetworkUser.readOnlyInstancesList != null && NetworkUser.readOnlyInstancesList.Count > 1;
        }

        /// <summary>
        /// In the lobby, this returns false only when a pre-game controller exists and this
        /// instance is not the active network server, so clients do not see the trigger. In
        /// main-menu mode, or with no pre-game controller, it returns true.
        /// </summary>
        private bool IsLobbyHostAllowed()
        {
            if (_isMainMenuMode) return true;
            if (PreGameController.instance != null && !UnityEngine.Networking.NetworkServer.active)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unity stops a behaviour's coroutines when it is disabled, so re-enabling starts a fresh
        /// alignment pass for the lobby trigger.
        /// </summary>
        private void OnEnable()
        {
            if (!_isMainMenuMode && _triggerButton != null)
            {
                ScheduleLobbyAlignment();
            }
        }

        private void OnDestroy()
        {
            // Runs before the quit check, so the modal layer stops claiming the top layer even
            // during shutdown.
            if (_modalLayerKey != null) _modalLayerKey.enabled = false;

            // Skip explicit UI destruction while the application is quitting.
            if (CeniReloadPlugin.IsApplicationQuitting) return;

            // Destroys the objects this component created: the backdrop (with every card under
            // it), the trigger button (in main-menu mode this is the cloned menu button) and the
            // runtime UILayer.
            if (_modalRoot != null) { Destroy(_modalRoot); _modalRoot = null; }
            if (_triggerButton != null) { Destroy(_triggerButton.gameObject); _triggerButton = null; }
            if (_modalLayer != null) { Destroy(_modalLayer); _modalLayer = null; }
        }

        private void Update()
        {
            // The event system is resolved once and shared by every check below. It may be null,
            // and each use guards against that.
            MPEventSystem es = ResolveActiveEventSystem();
            
            string currentLang = Language.currentLanguageName;
            // Card texts are baked in when the cards are created. A language change while the
            // modal is open therefore rebuilds the cards as well as the labels. While the modal is
            // closed, only the trigger label is refreshed.
            if (!string.Equals(currentLang, _lastLanguageName, StringComparison.Ordinal))
            {
                _lastLanguageName = currentLang;
                if (_modalRoot != null && _modalRoot.activeSelf)
                {
                    RefreshLocalization();
                    RebuildSlotCards();
                }
                else
                {
                    RefreshTriggerLabel();
                }
            }

            // Swap keyboard/gamepad prompt labels when the active input source changes.
            if (es != null)
            {
                MPEventSystem.InputSource src = es.currentInputSource;
                // When the source changes, the lobby trigger gets its glyph prefix and is
                // re-aligned, because AlignTriggerAboveBackButton docks bottom-right for gamepad
                // input and above the back button otherwise.
                if (!_hasLastInputSource || src != _lastInputSource)
                {
                    _hasLastInputSource = true;
                    _lastInputSource = src;
                    if (!_isMainMenuMode && _triggerButton != null)
                    {
                        UpdateLobbyTriggerText(es);
                        ScheduleLobbyAlignment();
                    }
                    UpdateFooterHint(es);
                }
            }

            // Evaluated every frame. The trigger's visibility changes only when it differs from
            // hostAllowed, and losing host status while the modal is open closes it.
            bool hostAllowed = IsLobbyHostAllowed();
            
            if (!_isMainMenuMode && _triggerButton != null)
            {
                if (_triggerButton.gameObject.activeSelf != hostAllowed)
                {
                    _triggerButton.gameObject.SetActive(hostAllowed);
                    if (!hostAllowed && _modalRoot != null && _modalRoot.activeSelf)
                    {
                        SetModalOpen(false);
                    }
                }

                if (hostAllowed)
                {
                    // Logged once per component, the first time gamepad input is seen while the
                    // trigger is allowed.
                    if (!_loggedLobbyGamepadInfo && es != null && es.currentInputSource == MPEventSystem.InputSource.Gamepad)
                    {
                        _loggedLobbyGamepadInfo = true;
                        LogLobbyGamepadDiagnostics(es);
                    }

                    // The shortcut opens the vault only if the modal is closed, the current frame
                    // is past both the last open and the last close, the trigger is visible in the
                    // hierarchy and no pause screen, dialog or other top layer covers the lobby.
                    if (_modalRoot != null && !_modalRoot.activeSelf && Time.frameCount > _openedFrame && Time.frameCount > _closedFrame
                        && _triggerButton.gameObject.activeInHierarchy
                        && IsGamepadVaultShortcutPressed(es) && !IsLobbyBlockedByOverlay())
                    {
                        CeniReloadPlugin.Log?.LogInfo("Opening Checkpoint Vault via Lobby gamepad shortcut.");
                        SetModalOpen(true);
                        // Ends this frame's handling right after opening. The modal checks below
                        // also require a frame later than _openedFrame, so the same press is not
                        // read again.
                        return;
                    }
                }
            }

            // Everything below handles an open modal, starting the frame after it opened.
            if (_modalRoot != null && _modalRoot.activeSelf && Time.frameCount > _openedFrame)
            {
                if (es != null && es.currentInputSource == MPEventSystem.InputSource.Gamepad)
                {
                    // Runs only when the modal layer is on top, or when no key exists. If gamepad
                    // selection is empty, inactive or outside the modal, focus is pulled back to a
                    // default modal control so navigation cannot wander into the host screen.
                    if (_modalLayerKey == null || _modalLayerKey.representsTopLayer)
                    {
                        GameObject current = es.currentSelectedGameObject;
                        if (current == null || !current.activeInHierarchy || !current.transform.IsChildOf(_modalRoot.transform))
                        {
                            FocusDefaultModalControl();
                        }
                    }
                }

                // Lock toggle on the left face button while the delete confirmation is hidden.
                if (_selectedSnapshot != null && _lastActionFrame != Time.frameCount)
                {
                    // Skips the lock toggle while the delete confirmation bar is shown, so a lock
                    // cannot flip during a pending delete.
                    bool deleteConfirmActive = _deleteConfirmBar != null && _deleteConfirmBar.activeSelf;
                    if (!deleteConfirmActive && IsGamepadLockButtonPressed(es))
                    {
                        _lastActionFrame = Time.frameCount;
                        ToggleLockOnSnapshot(_selectedSnapshot);
                        return;
                    }
                }

                // Escape, raw joystick button 1, or Rewired action 15 on the event system's player
                // each count as a close request.
                bool closeRequested = Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton1);
                if (!closeRequested && es != null && es.player != null && es.player.GetButtonDown(15))
                {
                    closeRequested = true;
                }

                // Closing happens in two steps. A request first hides an open delete confirmation,
                // and only a later request closes the modal. Stamping _lastActionFrame keeps a
                // button callback in the same frame from acting as well.
                if (closeRequested && _lastActionFrame != Time.frameCount)
                {
                    _lastActionFrame = Time.frameCount;
                    if (_deleteConfirmBar != null && _deleteConfirmBar.activeSelf)
                    {
                        SetDeleteConfirmVisible(false);
                    }
                    else
                    {
                        SetModalOpen(false);
                    }
                }
            }
        }

        /// <summary>
        /// In main-menu mode the label is a fixed localized string. In lobby mode the glyph is
        /// taken from the primary event system, not from the one Update resolves.
        /// </summary>
        public void RefreshTriggerLabel()
        {
            if (_triggerLabel != null)
            {
                if (_isMainMenuMode)
                {
                    _triggerLabel.text = CeniReloadStrings.Get("CENIRELOAD_MAINMENU_LOAD");
                }
                else
                {
                    UpdateLobbyTriggerText(MPEventSystemManager.primaryEventSystem);
                }
            }
            // ScheduleLobbyAlignment returns early when inactive. The isActiveAndEnabled check
            // here only avoids that call.
            if (!_isMainMenuMode && isActiveAndEnabled && _triggerButton != null)
            {
                ScheduleLobbyAlignment();
            }
        }

        private void UpdateLobbyTriggerText(MPEventSystem es)
        {
            if (_triggerLabel == null) return;
            string baseText = CeniReloadStrings.Get("CENIRELOAD_BTN_OPEN_VAULT");
            string glyph = GetGamepadVaultGlyph(es);
            // The glyph is a TextMeshPro sprite tag that ends in a space, so the result reads as
            // the icon followed by the button text. With keyboard and mouse the glyph is empty and
            // only the base text shows.
            _triggerLabel.text = string.IsNullOrEmpty(glyph) ? baseText : glyph + baseText;
        }

        /// <summary>
        /// Returns empty unless the input source is Gamepad. The controller name comes from the
        /// last active joystick, or else from the first joystick of the player, in lowercase. The
        /// first matching family wins, so the PS5 check must stay before the PS4 check, which also
        /// matches "sony" and "playstation". An empty or unmatched name falls through to the Xbox
        /// sprite.
        /// </summary>
        private static string GetGamepadVaultGlyph(MPEventSystem es)
        {
            if (es == null || es.currentInputSource != MPEventSystem.InputSource.Gamepad)
                return string.Empty;

            string controllerName = string.Empty;
            Rewired.Player.ControllerHelper controllers = es.player != null ? es.player.controllers : null;
            Rewired.Controller best = controllers != null ? controllers.GetLastActiveController() : null;
            if (best != null && best.type == Rewired.ControllerType.Joystick)
            {
                controllerName = (best.name + " " + best.hardwareName).ToLowerInvariant();
            }
            else if (controllers != null && controllers.Joysticks != null && controllers.Joysticks.Count > 0)
            {
                Rewired.Joystick first = controllers.Joysticks[0];
                if (first != null)
                {
                    controllerName = (first.name + " " + first.hardwareName).ToLowerInvariant();
                }
            }

            if (controllerName.Contains("dualsense") || controllerName.Contains("ps5"))
                return "<sprite=\"tmpsprPS5GlyphsUnified\" name=\"texPS5GlyphsUnified_Triangle\"> ";
            if (controllerName.Contains("dualshock") || controllerName.Contains("ps4") ||
                controllerName.Contains("playstation") || controllerName.Contains("sony"))
                return "<sprite=\"tmpsprPS4GlyphsUnified\" name=\"texPS4GlyphsUnified_1\"> ";
            if (controllerName.Contains("switch") || controllerName.Contains("pro controller") ||
                controllerName.Contains("joy-con"))
                return "<sprite=\"tmpsprSwitchGlyphsUnified\" name=\"texSwitchGlyphsUnified_2\"> ";
            return "<sprite=\"tmpsprXboxOneGlyphs\" name=\"texXBoxOneGlyphs_11\"> ";
        }

        /// <summary>
        /// Prefers the lobby's own event-system locator, since the lobby can belong to a specific
        /// local user's event system. Without one it uses the primary event system, then the
        /// combined one. The result may be null.
        /// </summary>
        private MPEventSystem ResolveActiveEventSystem()
        {
            if (_lobby != null)
            {
                MPEventSystemLocator locator = _lobby.GetComponent<MPEventSystemLocator>();
                if (locator != null && locator.eventSystem != null)
                {
                    return locator.eventSystem;
                }
            }
            return MPEventSystemManager.primaryEventSystem ?? MPEventSystemManager.combinedEventSystem;
        }

        /// <summary>
        /// Takes an already resolved event system when given one. Otherwise it resolves one.
        /// </summary>
        private bool IsGamepadActive(MPEventSystem es = null)
        {
            MPEventSystem active = es ?? ResolveActiveEventSystem();
            return active != null && active.currentInputSource == MPEventSystem.InputSource.Gamepad;
        }

        /// <summary>
        /// Uses the same controller-name detection as GetGamepadVaultGlyph but returns different
        /// sprite names. Edits to one name list usually belong in both.
        /// </summary>
        private static string GetGamepadLockGlyph(MPEventSystem es)
        {
            if (es == null || es.currentInputSource != MPEventSystem.InputSource.Gamepad)
                return string.Empty;

            string controllerName = string.Empty;
            Rewired.Player.ControllerHelper controllers = es.player != null ? es.player.controllers : null;
            Rewired.Controller best = controllers != null ? controllers.GetLastActiveController() : null;
            if (best != null && best.type == Rewired.ControllerType.Joystick)
            {
                controllerName = (best.name + " " + best.hardwareName).ToLowerInvariant();
            }
            else if (controllers != null && controllers.Joysticks != null && controllers.Joysticks.Count > 0)
            {
                Rewired.Joystick first = controllers.Joysticks[0];
                if (first != null)
                {
                    controllerName = (first.name + " " + first.hardwareName).ToLowerInvariant();
                }
            }

            if (controllerName.Contains("dualsense") || controllerName.Contains("ps5"))
                return "<sprite=\"tmpsprPS5GlyphsUnified\" name=\"texPS5GlyphsUnified_Square\"> ";
            if (controllerName.Contains("dualshock") || controllerName.Contains("ps4") ||
                controllerName.Contains("playstation") || controllerName.Contains("sony"))
                return "<sprite=\"tmpsprPS4GlyphsUnified\" name=\"texPS4GlyphsUnified_3\"> ";
            if (controllerName.Contains("switch") || controllerName.Contains("pro controller") ||
                controllerName.Contains("joy-con"))
                return "<sprite=\"tmpsprSwitchGlyphsUnified\" name=\"texSwitchGlyphsUnified_3\"> ";
            return "<sprite=\"tmpsprXboxOneGlyphs\" name=\"texXBoxOneGlyphs_7\"> ";
        }

        /// <summary>
        /// With a gamepad, the footer hint is a format string that has the lock glyph inserted.
        /// Otherwise it is the keyboard and mouse text. SyncFooterSpriteAsset gives the footer the
        /// host's sprite asset, so the glyph tag can render.
        /// </summary>
        private void UpdateFooterHint(MPEventSystem es = null)
        {
            if (_footerHintText == null) return;
            MPEventSystem active = es ?? ResolveActiveEventSystem();
            if (IsGamepadActive(active))
            {
                string glyph = GetGamepadLockGlyph(active);
                _footerHintText.text = CeniReloadStrings.Format("CENIRELOAD_UI_HINT_GAMEPAD", glyph);
            }
            else
            {
                _footerHintText.text = CeniReloadStrings.Get("CENIRELOAD_UI_HINT_KBM");
            }
        }

        /// <summary>
        /// The checks run in layers, and the first hit wins. Rewired action 31 counts, but only
        /// while the input source is Gamepad. Next come physical left-face detection on the
        /// player's joysticks, then on every Rewired joystick regardless of assignment, then raw
        /// Unity joystick button 2. The two joystick scans do not depend on the current input
        /// source.
        /// </summary>
        private bool IsGamepadLockButtonPressed(MPEventSystem es)
        {
            bool hasJoystickConnected = false;
            MPEventSystem active = es ?? ResolveActiveEventSystem();
            
            if (active != null && active.player != null)
            {
                if (active.currentInputSource == MPEventSystem.InputSource.Gamepad && active.player.GetButtonDown(31))
                {
                    return true;
                }

                if (active.player.controllers != null)
                {
                    IList<Rewired.Joystick> joys = active.player.controllers.Joysticks;
                    // Notes whether any joystick was seen, so the raw Unity fallback below is used
                    // only when Rewired reports none.
                    if (joys.Count > 0) hasJoystickConnected = true;
                    for (int i = 0; i < joys.Count; i++)
                    {
                        if (IsJoystickLeftFaceButtonJustPressed(joys[i]))
                        {
                            return true;
                        }
                    }
                }
            }
            
            if (Rewired.ReInput.isReady && Rewired.ReInput.controllers != null)
            {
                IList<Rewired.Joystick> joys = Rewired.ReInput.controllers.Joysticks;
                if (joys.Count > 0) hasJoystickConnected = true;
                for (int i = 0; i < joys.Count; i++)
                {
                    if (IsJoystickLeftFaceButtonJustPressed(joys[i]))
                    {
                        return true;
                    }
                }
            }

            // Raw joystick button fallback only when Rewired reports no joystick.
            if (!hasJoystickConnected && Input.GetKeyDown(KeyCode.JoystickButton2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true on the first of three tiers that matches. The first tier checks template
        /// buttons pressed this frame whose descriptive name contains one of three phrases,
        /// ignoring case. The second checks a fixed element id, and the third scans every button
        /// pressed this frame for known ids or names.
        /// </summary>
        private static bool IsJoystickLeftFaceButtonJustPressed(Rewired.Joystick joy)
        {
            if (joy == null) return false;

            // Also check named Action Left in layout templates.
            IList<Rewired.IControllerTemplate> templates = joy.Templates;
            if (templates != null)
            {
                for (int t = 0; t < templates.Count; t++)
                {
                    Rewired.IControllerTemplate templ = templates[t];
                    if (templ == null || templ.elements == null) continue;
                    IList<Rewired.IControllerTemplateElement> elements = templ.elements;
                    for (int e = 0; e < elements.Count; e++)
                    {
                        Rewired.IControllerTemplateButton templBtn = elements[e] as Rewired.IControllerTemplateButton;
                        if (templBtn == null || !templBtn.exists || !templBtn.justPressed) continue;
                        string name = elements[e].descriptiveName ?? string.Empty;
                        if (name.IndexOf("Action Top Row 1", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Action Left", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Left Face", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }

            // Direct element ID fallback.
            string joyName = (joy.name + " " + joy.hardwareName).ToLowerInvariant();
            // Uses the same substring test as the glyph methods. On Switch-named controllers,
            // element id 6 and the name "Y" stand for the left face button. On other controllers
            // these are id 8 and "X".
            bool isSwitch = joyName.Contains("switch") || joyName.Contains("pro controller") || joyName.Contains("joy-con");
            if (!isSwitch)
            {
                if (joy.GetButtonDownById(8)) return true;
            }
            else
            {
                if (joy.GetButtonDownById(6)) return true;
            }

            IList<Rewired.Controller.Button> buttons = joy.Buttons;
            for (int i = 0; i < buttons.Count; i++)
            {
                Rewired.Controller.Button b = buttons[i];
                if (b == null || !b.justPressed) continue;

                string elName = (b.elementIdentifier != null ? b.elementIdentifier.name : null) ?? string.Empty;
                int elId = b.elementIdentifier != null ? b.elementIdentifier.id : -1;

                // "Square", "Action Top Row 1" and "Button X" match on any controller. The X and Y
                // names and the numeric ids depend on the isSwitch flag.
                bool match = (!isSwitch && elId == 8)
                          || (isSwitch && elId == 6)
                          || (!isSwitch && elName.Equals("X", StringComparison.OrdinalIgnoreCase))
                          || (isSwitch && elName.Equals("Y", StringComparison.OrdinalIgnoreCase))
                          || elName.Equals("Square", StringComparison.OrdinalIgnoreCase)
                          || elName.Equals("Action Top Row 1", StringComparison.OrdinalIgnoreCase)
                          || elName.Equals("Button X", StringComparison.OrdinalIgnoreCase);

                if (match) return true;

                // Last resort: a just-pressed button at list index 2 whose name is blank or
                // generic. For example, "Button 2" counts, while "Select" does not.
                if (i == 2 && IsGenericOrUnlabeledButton(elName)) return true;
            }
            return false;
        }

        /// <summary>
        /// The lobby is treated as covered while any pause screen or simple dialog exists. It is
        /// also covered when the trigger's required layer is active but not the top layer.
        /// </summary>
        private bool IsLobbyBlockedByOverlay()
        {
            if (PauseScreenController.instancesList != null && PauseScreenController.instancesList.Count > 0) return true;
            if (SimpleDialogBox.instancesList != null && SimpleDialogBox.instancesList.Count > 0) return true;
            UILayerKey requiredLayer = _triggerButton != null ? _triggerButton.requiredTopLayer : null;
            if (requiredLayer != null && requiredLayer.isActiveAndEnabled && !requiredLayer.representsTopLayer)
            {
                return true;
            }
            return false;
        }

        private void LogLobbyGamepadDiagnostics(MPEventSystem es)
        {
            // Diagnostics only. Any exception is swallowed, so logging can never interrupt Update.
            try
            {
                string joyInfo = "none";
                if (es != null && es.player != null && es.player.controllers != null && es.player.controllers.Joysticks.Count > 0)
                {
                    Rewired.Joystick j = es.player.controllers.Joysticks[0];
                    if (j != null) joyInfo = $"'{j.name}' (hw='{j.hardwareName}', buttons={j.buttonCount}, templates={j.templateCount})";
                }
                else if (Rewired.ReInput.isReady && Rewired.ReInput.controllers != null && Rewired.ReInput.controllers.Joysticks.Count > 0)
                {
                    Rewired.Joystick j = Rewired.ReInput.controllers.Joysticks[0];
                    if (j != null) joyInfo = $"global '{j.name}' (hw='{j.hardwareName}', buttons={j.buttonCount}, templates={j.templateCount})";
                }

                UILayerKey lobbyLayer = _triggerButton != null ? _triggerButton.requiredTopLayer : null;
                string layerInfo = lobbyLayer != null ? $"{lobbyLayer.name} (active={lobbyLayer.isActiveAndEnabled}, top={lobbyLayer.representsTopLayer})" : "null";
                
                CeniReloadPlugin.Log?.LogInfo("Lobby gamepad ready: joystick=" + joyInfo + ", lobbyLayer=" + layerInfo);
            }
            catch { }
        }

        /// <summary>
        /// Checks the joysticks of the resolved player first, then those of every other
        /// MPEventSystem's player, then every Rewired joystick. Finally it checks raw Unity
        /// joystick button 3. Unlike the lock check, this raw check is not limited to the case
        /// where Rewired sees no joystick.
        /// </summary>
        private bool IsGamepadVaultShortcutPressed(MPEventSystem es)
        {
            MPEventSystem active = es ?? ResolveActiveEventSystem();

            if (active != null && active.player != null && active.player.controllers != null)
            {
                IList<Rewired.Joystick> joys = active.player.controllers.Joysticks;
                for (int i = 0; i < joys.Count; i++)
                {
                    if (IsJoystickTopFaceButtonJustPressed(joys[i]))
                    {
                        return true;
                    }
                }
            }

            ReadOnlyCollection<MPEventSystem> allEventSystems = MPEventSystem.readOnlyInstancesList;
            if (allEventSystems != null)
            {
                for (int i = 0; i < allEventSystems.Count; i++)
                {
                    MPEventSystem ev = allEventSystems[i];
                    // The resolved event system was already scanned above, so it is skipped here.
                    if (ev == null || ev == active) continue;
                    if (ev.player != null && ev.player.controllers != null)
                    {
                        IList<Rewired.Joystick> joys = ev.player.controllers.Joysticks;
                        for (int j = 0; j < joys.Count; j++)
                        {
                            if (IsJoystickTopFaceButtonJustPressed(joys[j]))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            if (Rewired.ReInput.isReady && Rewired.ReInput.controllers != null)
            {
                IList<Rewired.Joystick> joys = Rewired.ReInput.controllers.Joysticks;
                for (int i = 0; i < joys.Count; i++)
                {
                    if (IsJoystickTopFaceButtonJustPressed(joys[i]))
                    {
                        return true;
                    }
                }
            }

            return Input.GetKeyDown(KeyCode.JoystickButton3);
        }

        /// <summary>
        /// This mirrors IsJoystickLeftFaceButtonJustPressed for the vault shortcut. It checks
        /// template names Action Top Row 2 or Top Face, then element id 9 (7 on Switch-named
        /// controllers), then names such as Y (not on Switch-named controllers, where Y is the
        /// left face button) or Triangle.
        /// </summary>
        private static bool IsJoystickTopFaceButtonJustPressed(Rewired.Joystick joy)
        {
            if (joy == null) return false;

            // Also check named Action Top Row 2 in layout templates.
            IList<Rewired.IControllerTemplate> templates = joy.Templates;
            if (templates != null)
            {
                for (int t = 0; t < templates.Count; t++)
                {
                    Rewired.IControllerTemplate templ = templates[t];
                    if (templ == null || templ.elements == null) continue;
                    IList<Rewired.IControllerTemplateElement> elements = templ.elements;
                    for (int e = 0; e < elements.Count; e++)
                    {
                        Rewired.IControllerTemplateButton templBtn = elements[e] as Rewired.IControllerTemplateButton;
                        if (templBtn == null || !templBtn.exists || !templBtn.justPressed) continue;
                        string name = elements[e].descriptiveName ?? string.Empty;
                        if (name.IndexOf("Action Top Row 2", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Top Face", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }

            // Direct element ID fallback.
            string joyName = (joy.name + " " + joy.hardwareName).ToLowerInvariant();
            bool isSwitch = joyName.Contains("switch") || joyName.Contains("pro controller") || joyName.Contains("joy-con");
            if (!isSwitch)
            {
                if (joy.GetButtonDownById(9)) return true;
            }
            else
            {
                if (joy.GetButtonDownById(7)) return true;
            }

            IList<Rewired.Controller.Button> buttons = joy.Buttons;
            for (int i = 0; i < buttons.Count; i++)
            {
                Rewired.Controller.Button b = buttons[i];
                if (b == null || !b.justPressed) continue;

                string elName = (b.elementIdentifier != null ? b.elementIdentifier.name : null) ?? string.Empty;
                int elId = b.elementIdentifier != null ? b.elementIdentifier.id : -1;

                bool match = (!isSwitch && elId == 9)
                          || (isSwitch && elId == 7)
                          || (!isSwitch && elName.Equals("Y", StringComparison.OrdinalIgnoreCase))
                          || elName.Equals("Triangle", StringComparison.OrdinalIgnoreCase)
                          || elName.Equals("Action Top Row 2", StringComparison.OrdinalIgnoreCase)
                          || elName.Equals("Button Y", StringComparison.OrdinalIgnoreCase)
                          || elName.Equals("Face Button Top", StringComparison.OrdinalIgnoreCase);

                if (match) return true;

                // The fourth button in the list (index 3) is accepted when its name is blank or
                // generic, mirroring the index-2 rule for the left face button.
                if (i == 3 && IsGenericOrUnlabeledButton(elName)) return true;
            }
            return false;
        }

        /// <summary>
        /// True for null or whitespace names, and for names starting with "Button " after trimming.
        /// For example, "Button 4" and " Button 1 " are both true, while "Triangle" is false.
        /// "Button Y" also passes, because only the prefix is checked.
        /// </summary>
        private static bool IsGenericOrUnlabeledButton(string elName)
        {
            if (string.IsNullOrWhiteSpace(elName)) return true;
            string n = elName.Trim();
            if (n.StartsWith("Button ", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Keeps at most one alignment pending. A new request stops the running coroutine and
        /// starts over, so only the latest layout state is applied.
        /// </summary>
        private void ScheduleLobbyAlignment()
        {
            if (!isActiveAndEnabled || _isMainMenuMode || _triggerButton == null) return;
            if (_alignCoroutine != null)
            {
                StopCoroutine(_alignCoroutine);
            }
            _alignCoroutine = StartCoroutine(AlignTriggerAboveBackButton());
        }

        /// <summary>
        /// Returns the root canvas of whichever host is set, so the modal and the lobby trigger are
        /// parented at the top of the canvas and can span the whole screen. Main-menu mode tries
        /// the controller, then the button panel, then the single-player button. The result may be
        /// null.
        /// </summary>
        private Canvas ResolveHostCanvas()
        {
            Canvas hostCanvas = null;
            if (_isMainMenuMode && _mainMenu != null)
            {
                hostCanvas = _mainMenu.GetComponentInParent<Canvas>();
                if (hostCanvas == null && _mainMenu.mainMenuButtonPanel != null)
                {
                    hostCanvas = _mainMenu.mainMenuButtonPanel.GetComponentInParent<Canvas>();
                }
                if (hostCanvas == null && _mainMenu.singlePlayerButton != null)
                {
                    hostCanvas = _mainMenu.singlePlayerButton.GetComponentInParent<Canvas>();
                }
            }
            else if (_lobby != null)
            {
                hostCanvas = _lobby.GetComponentInParent<Canvas>();
            }

            if (hostCanvas != null && hostCanvas.rootCanvas != null)
            {
                return hostCanvas.rootCanvas;
            }

            return hostCanvas;
        }

        /// <summary>
        /// Prefers the ready button's required layer when it is active. Next it tries an active key
        /// on an ancestor, then an active key on a child, and otherwise returns null.
        /// </summary>
        private UILayerKey FindLobbyLayerKey()
        {
            if (_lobby == null) return null;
            if (_lobby.readyButton != null && _lobby.readyButton.requiredTopLayer != null && _lobby.readyButton.requiredTopLayer.isActiveAndEnabled)
            {
                return _lobby.readyButton.requiredTopLayer;
            }
            var keyParent = _lobby.GetComponentInParent<UILayerKey>();
            if (keyParent != null && keyParent.isActiveAndEnabled) return keyParent;
            var keyChild = _lobby.GetComponentInChildren<UILayerKey>(false);
            if (keyChild != null && keyChild.isActiveAndEnabled) return keyChild;
            return null;
        }

        /// <summary>
        /// Unlike the lobby search, this does not check whether the key is active, and the child
        /// search includes inactive objects.
        /// </summary>
        private UILayerKey FindMainMenuLayerKey()
        {
            if (_mainMenu == null) return null;
            if (_mainMenu.singlePlayerButton != null && _mainMenu.singlePlayerButton.requiredTopLayer != null)
            {
                return _mainMenu.singlePlayerButton.requiredTopLayer;
            }
            return _mainMenu.GetComponentInParent<UILayerKey>()
                ?? _mainMenu.GetComponentInChildren<UILayerKey>(true);
        }

        /// <summary>
        /// The body prefab name of the first local user's preferred survivor. This name serves as
        /// the storage bucket in CurrentSurvivor mode. The result is empty when there is no user,
        /// profile or preference.
        /// </summary>
        private string GetSelectedSurvivorBodyName()
        {
            SurvivorDef survivorDef = LocalUserManager.GetFirstLocalUser()?.userProfile?.GetSurvivorPreference();
            if (survivorDef != null && survivorDef.bodyPrefab != null)
            {
                return survivorDef.bodyPrefab.name;
            }
            return string.Empty;
        }

        /// <summary>
        /// The localized survivor name, falling back to the survivor's cached name inside
        /// LocalizeGameToken. The result is "-" when no survivor is preferred.
        /// </summary>
        private string GetSelectedSurvivorDisplayName()
        {
            SurvivorDef survivorDef = LocalUserManager.GetFirstLocalUser()?.userProfile?.GetSurvivorPreference();
            if (survivorDef != null)
            {
                return CeniReloadStrings.LocalizeGameToken(survivorDef.displayNameToken, survivorDef.cachedName);
            }
            return "-";
        }

        private void BuildLobbyTriggerButton()
        {
            Canvas hostCanvas = ResolveHostCanvas();
            // The root canvas is preferred, so the trigger can later be placed in canvas-local
            // coordinates that match the back button measurement.
            Transform parent = hostCanvas != null ? hostCanvas.transform : _lobby.transform;
            UILayerKey lobbyLayerKey = FindLobbyLayerKey();
            _triggerButton = UiFactory.CreateButton(
                "CENIRELOAD_OpenVaultButton", parent, CeniReloadStrings.Get("CENIRELOAD_BTN_OPEN_VAULT"),
                new Color(0.08f, 0.24f, 0.36f, 0.96f), UiFactory.AccentCyan, 14f,
                () => SetModalOpen(true), out _triggerLabel, lobbyLayerKey);

            if (_triggerLabel != null)
            {
                // Auto-sizing between 10 and 15 points without wrapping lets a glyph-prefixed
                // label fit in the docked size.
                _triggerLabel.enableAutoSizing = true;
                _triggerLabel.fontSizeMin = 10f;
                _triggerLabel.fontSizeMax = 15f;
                _triggerLabel.enableWordWrapping = false;
            }

            RectTransform trigRect = _triggerButton.GetComponent<RectTransform>();
            RectTransform canvasRect = parent as RectTransform;
            // The button starts at the bottom-right dock. AlignTriggerAboveBackButton moves it
            // later, once the layout has settled.
            ApplyFallbackBottomRightDock(trigRect, canvasRect);

            Navigation nav = _triggerButton.navigation;
            // Navigation None keeps gamepad navigation from landing on the trigger. Gamepad users
            // open the vault through the top-face shortcut in Update.
            nav.mode = Navigation.Mode.None;
            _triggerButton.navigation = nav;

            // Whether a VaultFocusHighlight or an Outline is present depends on
            // UiFactory.CreateButton. Each branch re-applies the same base and accent colors.
            VaultFocusHighlight vfh = _triggerButton.gameObject.GetComponent<VaultFocusHighlight>();
            if (vfh != null)
            {
                vfh.SetBaseColors(new Color(0.08f, 0.24f, 0.36f, 0.96f), UiFactory.AccentCyan);
            }
            else
            {
                Outline triggerOutline = _triggerButton.gameObject.GetComponent<Outline>();
                if (triggerOutline != null)
                {
                    triggerOutline.effectColor = UiFactory.AccentCyan;
                }
            }

            ScheduleLobbyAlignment();
        }

        private void BuildMainMenuTriggerButton()
        {
            // Without a menu controller no button is built, which leaves _triggerButton null.
            if (_mainMenu == null) return;

            HGButton singleBtn = _mainMenu.singlePlayerButton;
            Transform parent = singleBtn != null ? singleBtn.transform.parent : null;
            if (parent == null && _mainMenu.mainMenuButtonPanel != null)
            {
                HGButton panelBtn = _mainMenu.mainMenuButtonPanel
                    .GetComponentInChildren<HGButton>(true);
                if (panelBtn != null)
                {
                    singleBtn = panelBtn;
                    parent = panelBtn.transform.parent;
                }
            }
            if (parent == null) parent = _mainMenu.transform;

            // Destroy any previously created buttons to prevent UI duplication during scene transitions
            string[] triggerNames = { "CENIRELOAD_MainMenuLoadButton", "CENIRELOAD_MainMenuVaultButton" };
            foreach (string name in triggerNames)
            {
                Transform existing = parent.Find(name);
                if (existing != null)
                {
                    // Destroy only takes effect at the end of the frame. Deactivating and
                    // unparenting first removes the old button from layout and from later
                    // parent.Find calls at once.
                    existing.gameObject.SetActive(false);
                    existing.SetParent(null, false);
                    UnityEngine.Object.Destroy(existing.gameObject);
                }
            }

            // Resolve the Multiplayer button (stock Lan/Multiplayer button)
            HGButton multiBtn = null;
            if (_mainMenu.onlineMultiplayerButtonTransition != null
                && _mainMenu.onlineMultiplayerButtonTransition.transform.parent == parent)
            {
                multiBtn = _mainMenu.onlineMultiplayerButtonTransition;
            }
            else
            {
                // Search top-level siblings under parent for a button looking like Multiplayer
                string multiTokenText = Language.GetString("TITLE_MULTIPLAYER") ?? "Multiplayer";
                for (int idx = 0; idx < parent.childCount; idx++)
                {
                    Transform child = parent.GetChild(idx);
                    HGButton btn = child.GetComponent<HGButton>();
                    if (btn == null || btn == singleBtn) continue;

                    TextMeshProUGUI txt = btn.GetComponentInChildren<TextMeshProUGUI>(true);
                    string txtStr = txt != null ? StripRichTextTags(txt.text).Trim() : string.Empty;

                    // A sibling counts as the Multiplayer button if its name contains "Multi" or
                    // its stripped label equals the localized title or one of two fixed words. The
                    // single-player button is excluded, and only the first match is used.
                    if (child.name.IndexOf("Multi", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        txtStr.Equals(multiTokenText, StringComparison.OrdinalIgnoreCase) ||
                        txtStr.Equals("Multiplayer", StringComparison.OrdinalIgnoreCase) ||
                        txtStr.Equals("Multijogador", StringComparison.OrdinalIgnoreCase))
                    {
                        multiBtn = btn;
                        break;
                    }
                }
            }

            if (singleBtn != null)
            {
                // Instantiate a clone of single player button for native style
                GameObject loadObj = UnityEngine.Object.Instantiate(singleBtn.gameObject, parent, false);
                loadObj.name = "CENIRELOAD_MainMenuLoadButton";
                loadObj.SetActive(true);

                // Strip all localization and visibility controllers
                foreach (LanguageTextMeshController ltmc in loadObj.GetComponentsInChildren<LanguageTextMeshController>(true))
                    UnityEngine.Object.DestroyImmediate(ltmc);
                foreach (ViewableTag vt in loadObj.GetComponentsInChildren<ViewableTag>(true))
                    UnityEngine.Object.DestroyImmediate(vt);

                // Hide "New" / "Notification" child objects
                for (int i = loadObj.transform.childCount - 1; i >= 0; i--)
                {
                    Transform child = loadObj.transform.GetChild(i);
                    if (child.name.IndexOf("New", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        child.name.IndexOf("Notification", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        child.gameObject.SetActive(false);
                    }
                }

                HGButton btn = loadObj.GetComponent<HGButton>();
                _triggerButton = btn;
                // Takes the first TextMeshProUGUI found in the clone, including inactive ones, as
                // the label that RefreshTriggerLabel updates later.
                _triggerLabel = loadObj.GetComponentInChildren<TextMeshProUGUI>(true);
                if (_triggerLabel != null)
                {
                    _triggerLabel.text = CeniReloadStrings.Get("CENIRELOAD_MAINMENU_LOAD");
                }

                if (btn != null)
                {
                    // Replacing the event object drops every listener copied from the
                    // single-player button, so clicking the clone only opens the vault.
                    btn.onClick = new Button.ButtonClickedEvent();
                    btn.onClick.AddListener(() => SetModalOpen(true));

                    // Configure localized hover text (show description in tooltip)
                    btn.updateTextOnHover = false;
                    btn.hoverToken = string.Empty;

                    LanguageTextMeshController desc = btn.hoverLanguageTextMeshController;
                    if (desc != null)
                    {
                        TextMeshProUGUI hoverTmp = desc.GetComponent<TextMeshProUGUI>();
                        if (hoverTmp != null)
                        {
                            // The description is written both on select (gamepad or keyboard
                            // focus) and on pointer enter (mouse). The shared hover text therefore
                            // shows the vault description whichever way the button is reached.
                            btn.onSelect.AddListener(() => hoverTmp.text = CeniReloadStrings.Get("CENIRELOAD_MAINMENU_LOAD_DESC"));

                            EventTrigger et = loadObj.GetComponent<EventTrigger>();
                            if (et == null) et = loadObj.AddComponent<EventTrigger>();
                            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                            entry.callback.AddListener((_) => hoverTmp.text = CeniReloadStrings.Get("CENIRELOAD_MAINMENU_LOAD_DESC"));
                            et.triggers.Add(entry);
                        }
                    }
                }

                // Arrange new button immediately below Multiplayer button
                int insertIdx = multiBtn != null ? multiBtn.transform.GetSiblingIndex() + 1 : Math.Min(singleBtn.transform.GetSiblingIndex() + 2, parent.childCount - 1);
                loadObj.transform.SetSiblingIndex(insertIdx);

                // Navigation Wiring: Link above-and-below navigation members in the Main Menu cycle
                HGButton above = multiBtn != null ? multiBtn : singleBtn;
                if (above != null && _triggerButton != null)
                {
                    // The clone is spliced into the chain only when the button above uses explicit
                    // navigation. The clone takes over the old down link, and the old down target
                    // points back up to the clone only if its own navigation is explicit.
                    if (above.navigation.mode == Navigation.Mode.Explicit)
                    {
                        Navigation n1 = above.navigation;
                        Selectable oldDown = n1.selectOnDown;
                        n1.selectOnDown = _triggerButton;
                        above.navigation = n1;

                        Navigation n2 = _triggerButton.navigation;
                        n2.mode = Navigation.Mode.Explicit;
                        n2.selectOnUp = above;
                        n2.selectOnDown = oldDown;
                        _triggerButton.navigation = n2;

                        if (oldDown != null)
                        {
                            Navigation n3 = oldDown.navigation;
                            if (n3.mode == Navigation.Mode.Explicit)
                            {
                                n3.selectOnUp = _triggerButton;
                                oldDown.navigation = n3;
                            }
                        }
                    }
                }
            }
            else
            {
                // Fallback: build the button with UiFactory when there is no button to clone
                UILayerKey mainMenuLayerKey = FindMainMenuLayerKey();
                _triggerButton = UiFactory.CreateButton(
                    "CENIRELOAD_MainMenuLoadButton", parent, CeniReloadStrings.Get("CENIRELOAD_MAINMENU_LOAD"),
                    new Color(0.16f, 0.20f, 0.26f, 0.94f), UiFactory.TextPrimary, 18f,
                    () => SetModalOpen(true), out _triggerLabel, mainMenuLayerKey);

                // The 46-unit preferred height and flexible width let any layout group on the
                // parent size this built button like a menu row.
                LayoutElement trigLayout = _triggerButton.gameObject.AddComponent<LayoutElement>();
                trigLayout.minHeight = 46f;
                trigLayout.preferredHeight = 46f;
                trigLayout.flexibleWidth = 1f;
            }
        }

        /// <summary>Bottom-right fallback position on the host canvas.</summary>
        private void ApplyFallbackBottomRightDock(RectTransform trigRect, RectTransform canvasRect)
        {
            // Anchors, pivot and position all sit at the bottom-right corner. That puts the 192 by
            // 40 button 92 units in from the right edge and 88 units up from the bottom. It is
            // reparented to the canvas first when needed.
            if (trigRect == null) return;

            if (canvasRect != null && trigRect.parent != canvasRect)
            {
                trigRect.SetParent(canvasRect, false);
            }

            trigRect.anchorMin = new Vector2(1f, 0f);
            trigRect.anchorMax = new Vector2(1f, 0f);
            trigRect.pivot = new Vector2(1f, 0f);
            trigRect.sizeDelta = new Vector2(192f, 40f);
            trigRect.anchoredPosition = new Vector2(-92f, 88f);
            trigRect.localScale = Vector3.one;
            trigRect.localRotation = Quaternion.identity;
        }

        private void ApplyCachedDock(RectTransform trigRect, RectTransform canvasRect)
        {
            // A centre anchor with a bottom-centre pivot means the cached localPosition marks the
            // button's bottom-centre in canvas space. This is the same point
            // AlignTriggerAboveBackButton measured. The size copies the back button's measured
            // size.
            if (trigRect == null || canvasRect == null) return;

            if (trigRect.parent != canvasRect)
            {
                trigRect.SetParent(canvasRect, false);
            }

            trigRect.anchorMin = new Vector2(0.5f, 0.5f);
            trigRect.anchorMax = new Vector2(0.5f, 0.5f);
            trigRect.pivot = new Vector2(0.5f, 0f);
            trigRect.sizeDelta = _cachedDockSize;
            trigRect.localPosition = _cachedDockLocalPos;
            trigRect.localScale = Vector3.one;
            trigRect.localRotation = Quaternion.identity;
        }

        private IEnumerator AlignTriggerAboveBackButton()
        {
            // Waits two frames before measuring, so the host layout has run and the back button's
            // corners are current.
            yield return null;
            yield return null;
            _alignCoroutine = null;

            if (_triggerButton == null || _lobby == null || _isMainMenuMode) yield break;

            // Assigns the lobby layer key now if it could not be found when the button was built.
            if (_triggerButton.requiredTopLayer == null)
            {
                UILayerKey lobbyLayerKey = FindLobbyLayerKey();
                if (lobbyLayerKey != null)
                {
                    _triggerButton.requiredTopLayer = lobbyLayerKey;
                }
            }

            Canvas hostCanvas = ResolveHostCanvas();
            if (hostCanvas == null) yield break;

            RectTransform trigRect = _triggerButton.GetComponent<RectTransform>();
            RectTransform canvasRect = hostCanvas.transform as RectTransform;
            if (trigRect == null || canvasRect == null) yield break;

            if (_triggerLabel != null && _lobby.readyButton != null)
            {
                // Copies the ready button's font and sprite asset, so the trigger label matches
                // the lobby style and can render the glyph sprite tags.
                TextMeshProUGUI readyText = _lobby.readyButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (readyText != null)
                {
                    if (readyText.font != null)
                    {
                        _triggerLabel.font = readyText.font;
                    }
                    if (readyText.spriteAsset != null)
                    {
                        _triggerLabel.spriteAsset = readyText.spriteAsset;
                    }
                }
            }

            MPEventSystem es = ResolveActiveEventSystem();
            bool isGamepadInput = es != null && es.currentInputSource == MPEventSystem.InputSource.Gamepad;

            // Gamepad input always uses the bottom-right dock and never measures or caches the
            // back-button placement.
            if (isGamepadInput)
            {
                ApplyFallbackBottomRightDock(trigRect, canvasRect);
                yield break;
            }

            RectTransform backRect = FindBackButtonRect(hostCanvas.transform, canvasRect);
            if (backRect != null && backRect.gameObject.activeInHierarchy)
            {
                // Unity returns world corners as bottom-left, top-left, top-right, bottom-right.
                Vector3[] corners = new Vector3[4];
                backRect.GetWorldCorners(corners);
                Vector3 blLocal = canvasRect.InverseTransformPoint(corners[0]);
                Vector3 tlLocal = canvasRect.InverseTransformPoint(corners[1]);
                Vector3 trLocal = canvasRect.InverseTransformPoint(corners[2]);

                // Width and height come from the converted corners in canvas-local units, so
                // canvas scaling does not affect the size comparison.
                float width = Mathf.Abs(trLocal.x - tlLocal.x);
                float height = Mathf.Abs(tlLocal.y - blLocal.y);
                var centerX = (tlLocal.x + trLocal.x) * 0.5f;
                // The trigger's bottom-centre is placed 4 units above the back button's top edge.
                var topY = tlLocal.y;

                // These values are relative to the canvas rect's pivot. With a centred pivot on a
                // 1920 by 1080 canvas, centerX must be at least 480 and topY at most -270, which
                // puts the back button in the lower-right area. It must also be at least 110 by
                // 26.
                bool backInBottomRight = width >= 110f
                    && height >= 26f
                    && centerX >= canvasRect.rect.width * 0.25f
                    && topY <= -canvasRect.rect.height * 0.25f;

                if (backInBottomRight)
                {
                    Vector2 btnSize = new Vector2(width, height);
                    Vector3 localPos = new Vector3(centerX, topY + 4f, 0f);

                    // The candidate rect's left edge is centerX minus half the width, and its
                    // bottom is topY + 4. With a 200-wide back button centred at x = 700, it spans
                    // x from 600 to 800. The placement is cached and applied only if this rect
                    // misses the ready button.
                    Rect candidateRect = new Rect(localPos.x - btnSize.x * 0.5f, localPos.y, btnSize.x, btnSize.y);
                    if (!OverlapsReadyButton(canvasRect, candidateRect))
                    {
                        _hasCachedDock = true;
                        _cachedDockSize = btnSize;
                        _cachedDockLocalPos = localPos;
                        ApplyCachedDock(trigRect, canvasRect);
                        yield break;
                    }
                }
            }

            // If no usable back button was found this time, the last good placement is reused
            // before falling back to the corner dock.
            if (_hasCachedDock)
            {
                ApplyCachedDock(trigRect, canvasRect);
                yield break;
            }

            ApplyFallbackBottomRightDock(trigRect, canvasRect);
        }

        private bool OverlapsReadyButton(RectTransform canvasRect, Rect candidateLocalRect)
        {
            // A missing or inactive ready button counts as no overlap.
            if (_lobby == null || _lobby.readyButton == null || !_lobby.readyButton.gameObject.activeInHierarchy)
            {
                return false;
            }

            var readyRect = _lobby.readyButton.GetComponent<RectTransform>();
            if (readyRect == null)
            {
                return false;
            }

            Vector3[] rc = new Vector3[4];
            // World corners 0 and 2 are opposite corners (bottom-left and top-right). After
            // conversion to canvas space, min and max give an axis-aligned rect.
            readyRect.GetWorldCorners(rc);
            Vector3 a = canvasRect.InverseTransformPoint(rc[0]);
            Vector3 b = canvasRect.InverseTransformPoint(rc[2]);
            float minX = Mathf.Min(a.x, b.x);
            float maxX = Mathf.Max(a.x, b.x);
            float minY = Mathf.Min(a.y, b.y);
            float maxY = Mathf.Max(a.y, b.y);

            // A ready rect narrower or shorter than 10 units counts as no overlap.
            if (maxX - minX < 10f || maxY - minY < 10f)
            {
                return false;
            }

            Rect readyLocal = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return candidateLocalRect.Overlaps(readyLocal);
        }

        /// <summary>
        /// Buttons that must never serve as the dock reference are null buttons, this trigger, the
        /// lobby's ready and unready buttons, anything named with the CENIRELOAD_ prefix, and names
        /// containing "Ready" or "Tutorial", ignoring case.
        /// </summary>
        private bool IsDisallowedDockButton(Button btn)
        {
            if (btn == null || btn == _triggerButton) return true;

            if (_lobby != null)
            {
                if (_lobby.readyButton != null && btn == _lobby.readyButton) return true;
                if (_lobby.unreadyButton != null && btn == _lobby.unreadyButton) return true;
            }

            string name = (btn.name ?? string.Empty);
            if (name.StartsWith("CENIRELOAD_", StringComparison.Ordinal)) return true;
            if (name.IndexOf("Ready", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Tutorial", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        private static string StripRichTextTags(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            // Removes every <...> tag, then trims. For example, "<b> Back </b>" becomes "Back".
            return System.Text.RegularExpressions.Regex.Replace(input, "<[^>]+>", string.Empty).Trim();
        }

        /// <summary>
        /// A button counts as a back button when its stripped label equals the localized BACK text
        /// or one of four fixed words, ignoring case, or when its object name contains "Back".
        /// </summary>
        private bool IsBackButtonCandidate(Button btn, string localizedBack)
        {
            TextMeshProUGUI label = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null && !string.IsNullOrEmpty(label.text))
            {
                string stripped = StripRichTextTags(label.text);
                if (stripped.Equals(localizedBack, StringComparison.OrdinalIgnoreCase) ||
                    stripped.Equals("Voltar", StringComparison.OrdinalIgnoreCase) ||
                    stripped.Equals("Back", StringComparison.OrdinalIgnoreCase) ||
                    stripped.Equals("Cancelar", StringComparison.OrdinalIgnoreCase) ||
                    stripped.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            string name = (btn.name ?? string.Empty);
            return name.IndexOf("Back", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the first active back button of at least 40 by 16 at once. Failing that, it
        /// returns the first back candidate of any state or size. Otherwise it returns the first
        /// large-enough button inside a footer or back panel whose centre is in the bottom-right
        /// quadrant. The search also covers inactive buttons.
        /// </summary>
        private RectTransform FindBackButtonRect(Transform root, RectTransform canvasRect)
        {
            string localizedBack = StripRichTextTags(Language.GetString("BACK") ?? "Back");
            Button[] buttons = root.GetComponentsInChildren<Button>(true);
            RectTransform backBtnRect = null;
            RectTransform firstBackCandidateRect = null;
            RectTransform bestDockButtonRect = null;

            for (int i = 0; i < buttons.Length; i++)
            {
                Button btn = buttons[i];
                if (IsDisallowedDockButton(btn)) continue;

                RectTransform rt = btn.GetComponent<RectTransform>();
                if (rt == null) continue;

                if (IsBackButtonCandidate(btn, localizedBack))
                {
                    if (btn.gameObject.activeInHierarchy && rt.rect.width >= 40f && rt.rect.height >= 16f)
                    {
                        backBtnRect = rt;
                        break;
                    }
                    if (firstBackCandidateRect == null)
                    {
                        firstBackCandidateRect = rt;
                    }
                }
                else if (bestDockButtonRect == null
                         && IsInsideFooterDock(btn.transform)
                         && rt.rect.width >= 40f
                         && rt.rect.height >= 16f
                         && IsInBottomRightQuadrant(rt, canvasRect))
                {
                    bestDockButtonRect = rt;
                }
            }

            if (backBtnRect != null) return backBtnRect;
            if (firstBackCandidateRect != null) return firstBackCandidateRect;
            return bestDockButtonRect;
        }

        private static bool IsInBottomRightQuadrant(RectTransform rt, RectTransform canvasRect)
        {
            if (rt == null || canvasRect == null) return false;
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            Vector3 centerLocal = canvasRect.InverseTransformPoint((c[0] + c[2]) * 0.5f);
            // Takes the rect's centre as the midpoint of world corners 0 and 2. The quadrant is
            // measured from the canvas pivot, so a centred pivot splits at the screen centre.
            return centerLocal.x >= 0f && centerLocal.y <= 0f;
        }

        private static bool IsInsideFooterDock(Transform t)
        {
            Transform parent = t != null ? t.parent : null;
            // Walks up to five ancestors, starting at the direct parent, and matches names
            // containing FooterPanel or BackPanel, ignoring case.
            for (int depth = 0; parent != null && depth < 5; parent = parent.parent, depth++)
            {
                string parentName = parent.name ?? string.Empty;
                if (parentName.IndexOf("FooterPanel", StringComparison.OrdinalIgnoreCase) >= 0
                    || parentName.IndexOf("BackPanel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void BuildVaultModal()
        {
            Canvas hostCanvas = ResolveHostCanvas();
            // Falls back to the host controller's own transform when no canvas is found. In that
            // case _lobby or _mainMenu must be set for the mode in use.
            Transform hostTransform = hostCanvas != null
                ? hostCanvas.transform
                : (_isMainMenuMode ? _mainMenu.transform : _lobby.transform);

            Image backdrop = UiFactory.CreatePanel("CENIRELOAD_VaultModalBackdrop", hostTransform, UiFactory.BackdropColor);
            UiFactory.StretchFull(backdrop.rectTransform);
            _modalRoot = backdrop.gameObject;
            // The backdrop is created inactive. Every later child is built under an inactive root
            // and first shows when SetModalOpen(true) runs.
            _modalRoot.SetActive(false);

            _modalEventSystemProvider = _modalRoot.AddComponent<MPEventSystemProvider>();
            // The provider uses the resolved event system when one exists. The fallback flag lets
            // it use the main event system otherwise.
            _modalEventSystemProvider.fallBackToMainEventSystem = true;
            MPEventSystem preferredES = ResolveActiveEventSystem();
            if (preferredES != null)
            {
                _modalEventSystemProvider.eventSystem = preferredES;
            }

            _modalLayer = ScriptableObject.CreateInstance<UILayer>();
            // Priority 100 is meant to rank the modal above the host screen's layers while its key
            // is enabled.
            _modalLayer.priority = 100;

            _modalLayerKey = _modalRoot.AddComponent<UILayerKey>();
            _modalLayerKey.layer = _modalLayer;
            // Makes sure both events exist on the key that was added at runtime.
            if (_modalLayerKey.onBeginRepresentTopLayer == null) _modalLayerKey.onBeginRepresentTopLayer = new UnityEvent();
            if (_modalLayerKey.onEndRepresentTopLayer == null) _modalLayerKey.onEndRepresentTopLayer = new UnityEvent();
            // Stays disabled until SetModalOpen(true), so the modal does not take the top layer
            // while hidden.
            _modalLayerKey.enabled = false;

            Image windowPanel = UiFactory.CreatePanel("CENIRELOAD_VaultWindow", backdrop.transform,
                UiFactory.PanelBgColor, UiFactory.AccentCyan);
            RectTransform windowRect = windowPanel.rectTransform;
            windowRect.anchorMin = new Vector2(0.5f, 0.5f);
            windowRect.anchorMax = new Vector2(0.5f, 0.5f);
            windowRect.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 960 by 620 window, centred on the backdrop. The header takes the top 82
            // units of it.
            windowRect.sizeDelta = new Vector2(960f, 620f);

            Image headerBar = UiFactory.CreatePanel("HeaderBar", windowPanel.transform, new Color(0.04f, 0.07f, 0.12f, 1f));
            RectTransform headerRect = headerBar.rectTransform;
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.sizeDelta = new Vector2(0f, 82f);

            _titleText = UiFactory.CreateText("Title", headerBar.transform, CeniReloadStrings.Get("CENIRELOAD_UI_TITLE"), 22f,
                UiFactory.AccentCyan, TextAlignmentOptions.Left, FontStyles.Bold);
            _titleText.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            _titleText.rectTransform.anchorMax = new Vector2(0.58f, 1f);
            _titleText.rectTransform.offsetMin = new Vector2(24f, 2f);
            _titleText.rectTransform.offsetMax = new Vector2(0f, -8f);

            _subtitleText = UiFactory.CreateText("Subtitle", headerBar.transform, CeniReloadStrings.Get("CENIRELOAD_UI_SUBTITLE"), 14f,
                UiFactory.TextMuted, TextAlignmentOptions.Left);
            _subtitleText.rectTransform.anchorMin = new Vector2(0f, 0f);
            _subtitleText.rectTransform.anchorMax = new Vector2(0.58f, 0.5f);
            _subtitleText.rectTransform.offsetMin = new Vector2(24f, 8f);
            _subtitleText.rectTransform.offsetMax = new Vector2(0f, 0f);

            _filterButton = UiFactory.CreateButton("FilterButton", headerBar.transform, "",
                new Color(0.12f, 0.20f, 0.32f, 1f), UiFactory.TextPrimary, 14f, ToggleFilterMode, out _filterButtonLabel, _modalLayerKey);
            RectTransform filterRect = _filterButton.GetComponent<RectTransform>();
            filterRect.anchorMin = new Vector2(1f, 0.5f);
            filterRect.anchorMax = new Vector2(1f, 0.5f);
            filterRect.pivot = new Vector2(1f, 0.5f);
            filterRect.sizeDelta = new Vector2(240f, 38f);
            filterRect.anchoredPosition = new Vector2(-126f, 0f);

            _closeButton = UiFactory.CreateButton("CloseButton", headerBar.transform, CeniReloadStrings.Get("CENIRELOAD_UI_CLOSE"),
                new Color(0.32f, 0.14f, 0.18f, 1f), UiFactory.TextPrimary, 15f, OnClickCloseModal, out _closeButtonLabel, _modalLayerKey);
            RectTransform closeRect = _closeButton.GetComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(1f, 0.5f);
            closeRect.anchorMax = new Vector2(1f, 0.5f);
            closeRect.pivot = new Vector2(1f, 0.5f);
            closeRect.sizeDelta = new Vector2(96f, 38f);
            closeRect.anchoredPosition = new Vector2(-20f, 0f);

            Image leftPanel = UiFactory.CreatePanel("LeftSlotList", windowPanel.transform, UiFactory.SubPanelBgColor);
            _leftPanelImage = leftPanel;
            _leftPanelRect = leftPanel.rectTransform;
            _leftPanelRect.anchorMin = new Vector2(0f, 0f);
            _leftPanelRect.anchorMax = new Vector2(0.54f, 1f);
            _leftPanelRect.offsetMin = new Vector2(20f, 40f);
            // Bottom offset 40 leaves room for the 28-unit footer. Top offset -98 clears the
            // 82-unit header plus a gap. UpdateAllLockedWarningBanner raises the bottom to 72 for
            // both panels while the banner is shown.
            _leftPanelRect.offsetMax = new Vector2(-10f, -98f);

            _scrollRect = leftPanel.gameObject.AddComponent<ScrollRect>();
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            // The list scrolls vertically only. Scroll sensitivity sets how far one mouse wheel
            // step moves it.
            _scrollRect.scrollSensitivity = 28f;

            RectTransform viewport = UiFactory.CreateRect("Viewport", leftPanel.transform);
            UiFactory.StretchFull(viewport, 8f, 8f);
            // A Mask needs a graphic to define its area. This nearly transparent image provides
            // one, and showMaskGraphic false keeps it from being drawn.
            Image viewportMask = viewport.gameObject.AddComponent<Image>();
            viewportMask.color = new Color(1f, 1f, 1f, 0.01f);
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            RectTransform content = UiFactory.CreateRect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = new Vector2(0f, 0f);
            // The layout group stacks cards 10 units apart and stretches them to full width. Card
            // heights come from each card's LayoutElement, and the ContentSizeFitter grows the
            // content to the stack's preferred height, which gives the ScrollRect something to
            // scroll.
            VerticalLayoutGroup cardsLayout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            cardsLayout.spacing = 10f;
            cardsLayout.padding = new RectOffset(4, 4, 4, 4);
            cardsLayout.childControlWidth = true;
            cardsLayout.childControlHeight = false;
            cardsLayout.childForceExpandWidth = true;
            cardsLayout.childForceExpandHeight = false;
            ContentSizeFitter fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _scrollRect.viewport = viewport;
            _scrollRect.content = content;
            _cardsContainer = content;

            Image rightPanel = UiFactory.CreatePanel("RightInspector", windowPanel.transform, UiFactory.SubPanelBgColor);
            _rightPanelRect = rightPanel.rectTransform;
            _rightPanelRect.anchorMin = new Vector2(0.54f, 0f);
            _rightPanelRect.anchorMax = new Vector2(1f, 1f);
            _rightPanelRect.offsetMin = new Vector2(10f, 40f);
            _rightPanelRect.offsetMax = new Vector2(-20f, -98f);

            // A 48 by 48 portrait at the top-left. The title's left offset of 76 leaves room for
            // it, and UpdateInspectorPanel moves the title to 18 when the portrait is hidden.
            _inspectorPortraitFrame = UiFactory.CreatePortraitFrame("InspectorPortrait", rightPanel.transform, null, UiFactory.AccentCyan);
            RectTransform inspPortRect = _inspectorPortraitFrame.rectTransform;
            inspPortRect.anchorMin = new Vector2(0f, 1f);
            inspPortRect.anchorMax = new Vector2(0f, 1f);
            inspPortRect.pivot = new Vector2(0f, 1f);
            inspPortRect.sizeDelta = new Vector2(48f, 48f);
            inspPortRect.anchoredPosition = new Vector2(18f, -14f);

            _inspectorLockBadge = UiFactory.CreatePadlockBadge("InspectorLockBadge", rightPanel.transform, 34f);
            RectTransform inspLockRect = _inspectorLockBadge.rectTransform;
            inspLockRect.anchorMin = new Vector2(1f, 1f);
            inspLockRect.anchorMax = new Vector2(1f, 1f);
            inspLockRect.pivot = new Vector2(1f, 1f);
            inspLockRect.anchoredPosition = new Vector2(-16f, -20f);
            // Hidden until a locked snapshot is selected.
            _inspectorLockBadge.gameObject.SetActive(false);

            _inspectorTitle = UiFactory.CreateText("InspectorTitle", rightPanel.transform, "", 19f,
                UiFactory.AccentCyan, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
            _inspectorTitle.enableAutoSizing = true;
            _inspectorTitle.fontSizeMin = 13f;
            _inspectorTitle.fontSizeMax = 19f;
            _inspectorTitle.rectTransform.anchorMin = new Vector2(0f, 1f);
            _inspectorTitle.rectTransform.anchorMax = new Vector2(1f, 1f);
            _inspectorTitle.rectTransform.pivot = new Vector2(0f, 1f);
            _inspectorTitle.rectTransform.offsetMin = new Vector2(76f, -62f);
            _inspectorTitle.rectTransform.offsetMax = new Vector2(-18f, -14f);

            _inspectorBody = UiFactory.CreateText("InspectorBody", rightPanel.transform, "", 14.5f, UiFactory.TextPrimary, TextAlignmentOptions.TopLeft);
            _inspectorBody.rectTransform.anchorMin = new Vector2(0f, 0f);
            _inspectorBody.rectTransform.anchorMax = new Vector2(1f, 1f);
            // The body spans from 166 units above the bottom to 72 below the top. That keeps it
            // clear of the status, load and delete stack below and the portrait row above.
            _inspectorBody.rectTransform.offsetMin = new Vector2(18f, 166f);
            _inspectorBody.rectTransform.offsetMax = new Vector2(-18f, -72f);

            _inspectorModStatus = UiFactory.CreateText("ModStatus", rightPanel.transform, "", 13f,
                UiFactory.AccentGreen, TextAlignmentOptions.Left, FontStyles.Italic);
            _inspectorModStatus.enableAutoSizing = true;
            _inspectorModStatus.fontSizeMin = 10.5f;
            _inspectorModStatus.fontSizeMax = 13.5f;
            _inspectorModStatus.rectTransform.anchorMin = new Vector2(0f, 0f);
            _inspectorModStatus.rectTransform.anchorMax = new Vector2(1f, 0f);
            _inspectorModStatus.rectTransform.pivot = new Vector2(0.5f, 0f);
            _inspectorModStatus.rectTransform.sizeDelta = new Vector2(-36f, 50f);
            // The bottom stack, measured from the panel's bottom edge: delete button 16 to 52,
            // load button 62 to 106, mod status 112 to 162, body from 166 up.
            _inspectorModStatus.rectTransform.anchoredPosition = new Vector2(0f, 112f);

            _loadButton = UiFactory.CreateButton("LoadCheckpointButton", rightPanel.transform, CeniReloadStrings.Get("CENIRELOAD_UI_BTN_LOAD"),
                new Color(0.10f, 0.45f, 0.62f, 1f), Color.white, 16f, OnClickLoadSelected, out _loadButtonLabel, _modalLayerKey);
            RectTransform loadRect = _loadButton.GetComponent<RectTransform>();
            loadRect.anchorMin = new Vector2(0f, 0f);
            loadRect.anchorMax = new Vector2(1f, 0f);
            loadRect.pivot = new Vector2(0.5f, 0f);
            loadRect.sizeDelta = new Vector2(-36f, 44f);
            loadRect.anchoredPosition = new Vector2(0f, 62f);

            _deleteButton = UiFactory.CreateButton("DeleteSlotButton", rightPanel.transform, CeniReloadStrings.Get("CENIRELOAD_UI_BTN_DELETE"),
                new Color(0.45f, 0.14f, 0.18f, 1f), Color.white, 14f, OnClickRequestDelete, out _deleteButtonLabel, _modalLayerKey);
            RectTransform deleteRect = _deleteButton.GetComponent<RectTransform>();
            deleteRect.anchorMin = new Vector2(0f, 0f);
            deleteRect.anchorMax = new Vector2(1f, 0f);
            deleteRect.pivot = new Vector2(0.5f, 0f);
            deleteRect.sizeDelta = new Vector2(-36f, 36f);
            deleteRect.anchoredPosition = new Vector2(0f, 16f);

            Image confirmBar = UiFactory.CreatePanel("DeleteConfirmBar", rightPanel.transform, new Color(0.28f, 0.08f, 0.1f, 1f), UiFactory.AccentRed);
            RectTransform confirmRect = confirmBar.rectTransform;
            confirmRect.anchorMin = new Vector2(0f, 0f);
            confirmRect.anchorMax = new Vector2(1f, 0f);
            confirmRect.pivot = new Vector2(0.5f, 0f);
            confirmRect.sizeDelta = new Vector2(-36f, 40f);
            // The confirmation bar sits where the delete button is (14 to 54 from the bottom).
            // SetDeleteConfirmVisible shows exactly one of the two.
            confirmRect.anchoredPosition = new Vector2(0f, 14f);
            _deleteConfirmBar = confirmBar.gameObject;

            _confirmPromptText = UiFactory.CreateText("ConfirmText", confirmBar.transform, CeniReloadStrings.Get("CENIRELOAD_UI_CONFIRM_DELETE"), 13f,
                Color.white, TextAlignmentOptions.Left, FontStyles.Bold);
            _confirmPromptText.rectTransform.anchorMin = new Vector2(0f, 0f);
            _confirmPromptText.rectTransform.anchorMax = new Vector2(0.46f, 1f);
            _confirmPromptText.rectTransform.offsetMin = new Vector2(10f, 2f);
            _confirmPromptText.rectTransform.offsetMax = new Vector2(0f, -2f);

            _confirmYesButton = UiFactory.CreateButton("ConfirmYes", confirmBar.transform, CeniReloadStrings.Get("CENIRELOAD_UI_BTN_CONFIRM_YES"),
                UiFactory.AccentRed, Color.white, 12f, OnConfirmDeleteSelected, out _confirmYesLabel, _modalLayerKey);
            RectTransform yesRect = _confirmYesButton.GetComponent<RectTransform>();
            yesRect.anchorMin = new Vector2(0.47f, 0.12f);
            yesRect.anchorMax = new Vector2(0.73f, 0.88f);
            yesRect.offsetMin = Vector2.zero;
            yesRect.offsetMax = Vector2.zero;

            _confirmNoButton = UiFactory.CreateButton("ConfirmNo", confirmBar.transform, CeniReloadStrings.Get("CENIRELOAD_UI_BTN_CONFIRM_NO"),
                new Color(0.22f, 0.26f, 0.34f, 1f), Color.white, 12f, OnClickCancelDelete, out _confirmNoLabel, _modalLayerKey);
            RectTransform noRect = _confirmNoButton.GetComponent<RectTransform>();
            noRect.anchorMin = new Vector2(0.75f, 0.12f);
            noRect.anchorMax = new Vector2(0.98f, 0.88f);
            noRect.offsetMin = Vector2.zero;
            noRect.offsetMax = Vector2.zero;

            _deleteConfirmBar.SetActive(false);

            Image warningBanner = UiFactory.CreatePanel("AllLockedWarningBanner", windowPanel.transform,
                new Color(0.32f, 0.08f, 0.1f, 0.98f), UiFactory.AccentAmber);
            RectTransform warningRect = warningBanner.rectTransform;
            warningRect.anchorMin = new Vector2(0f, 0f);
            warningRect.anchorMax = new Vector2(1f, 0f);
            warningRect.pivot = new Vector2(0.5f, 0f);
            warningRect.sizeDelta = new Vector2(-40f, 32f);
            // The banner occupies 34 to 66 from the window's bottom, which is why both panels move
            // their bottom edge to 72 while it is visible.
            warningRect.anchoredPosition = new Vector2(0f, 34f);
            _allLockedWarningBanner = warningBanner.gameObject;

            _allLockedWarningText = UiFactory.CreateText("AllLockedWarningText", warningBanner.transform, "", 12.5f,
                new Color(1f, 0.88f, 0.32f, 1f), TextAlignmentOptions.Center, FontStyles.Bold);
            _allLockedWarningText.enableAutoSizing = true;
            _allLockedWarningText.fontSizeMin = 10f;
            _allLockedWarningText.fontSizeMax = 13f;
            UiFactory.StretchFull(_allLockedWarningText.rectTransform, 12f, 3f);
            _allLockedWarningBanner.SetActive(false);

            Image footerHintBar = UiFactory.CreatePanel("FooterHintBar", windowPanel.transform, new Color(0.04f, 0.06f, 0.11f, 0.96f));
            RectTransform footerHintRect = footerHintBar.rectTransform;
            footerHintRect.anchorMin = new Vector2(0f, 0f);
            footerHintRect.anchorMax = new Vector2(1f, 0f);
            footerHintRect.pivot = new Vector2(0.5f, 0f);
            footerHintRect.sizeDelta = new Vector2(0f, 28f);
            _footerHintText = UiFactory.CreateText("FooterHintText", footerHintBar.transform,
                CeniReloadStrings.Get("CENIRELOAD_UI_HINT_CLOSE"), 12f,
                UiFactory.TextMuted, TextAlignmentOptions.Center, FontStyles.Normal);
            UiFactory.StretchFull(_footerHintText.rectTransform, 16f, 2f);
            // Run once at build time, so the footer's glyph sprite tags use the host's sprite
            // asset.
            SyncFooterSpriteAsset();
        }

        /// <summary>
        /// Copies font and sprite asset from the lobby's ready button, or in main-menu mode from
        /// the single-player button. Each is copied only when it is non-null.
        /// </summary>
        private void SyncFooterSpriteAsset()
        {
            if (_footerHintText == null) return;
            TextMeshProUGUI source = null;
            if (_lobby != null && _lobby.readyButton != null)
            {
                source = _lobby.readyButton.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            else if (_mainMenu != null && _mainMenu.singlePlayerButton != null)
            {
                source = _mainMenu.singlePlayerButton.GetComponentInChildren<TextMeshProUGUI>(true);
            }

            if (source != null)
            {
                if (source.font != null)
                {
                    _footerHintText.font = source.font;
                }
                if (source.spriteAsset != null)
                {
                    _footerHintText.spriteAsset = source.spriteAsset;
                }
            }
        }

        private void SetModalOpen(bool open)
        {
            if (_modalRoot == null) return;

            if (open)
            {
                MPEventSystem preferredES = ResolveActiveEventSystem();
                if (_modalEventSystemProvider != null && preferredES != null)
                {
                    // Re-points the provider on every open, because the active event system can
                    // change between the time of building and the time of opening.
                    _modalEventSystemProvider.eventSystem = preferredES;
                }

                _openedFrame = Time.frameCount;
                // Stamping both frames means the click or press that opened the modal cannot also
                // trigger a modal button or the close check in this frame.
                _lastActionFrame = Time.frameCount;

                if (!_isMainMenuMode && IsInMultiplayerLobby())
                {
                    _filterMode = VaultFilterMode.Multiplayer;
                }

                _modalRoot.SetActive(true);

                if (_modalLayerKey != null)
                {
                    _modalLayerKey.enabled = true;
                }

                // Moving the root to the last sibling draws it above the host's other UI under the
                // same parent.
                _modalRoot.transform.SetAsLastSibling();

                RefreshLocalization();
                // Labels are refreshed before the cards are rebuilt, and the rebuild schedules
                // focus for the next frame.
                RebuildSlotCards();
            }
            else
            {
                // Records whether the modal was really open, so closing an already hidden modal
                // does not stamp _closedFrame or move focus.
                bool wasActive = _modalRoot.activeSelf;
                if (_focusCoroutine != null)
                {
                    StopCoroutine(_focusCoroutine);
                    _focusCoroutine = null;
                }

                if (_modalLayerKey != null)
                {
                    _modalLayerKey.enabled = false;
                }
                _modalRoot.SetActive(false);

                if (wasActive)
                {
                    _closedFrame = Time.frameCount;

                    // Focus goes back to the trigger on the main menu, if it is interactable. In
                    // the lobby it goes to the ready button instead, because the lobby trigger has
                    // navigation None.
                    if (_isMainMenuMode)
                    {
                        if (_triggerButton != null && _triggerButton.gameObject.activeInHierarchy && _triggerButton.interactable)
                        {
                            SetSelectedGameObject(_triggerButton.gameObject);
                        }
                    }
                    else if (_lobby != null && _lobby.readyButton != null && _lobby.readyButton.gameObject.activeInHierarchy)
                    {
                        SetSelectedGameObject(_lobby.readyButton.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// A shared gate for every modal button. It rejects clicks while the modal is closed,
        /// during the opening frame, or when an action already ran this frame. Otherwise it
        /// consumes the frame. Example: the modal opens at frame 100, so a click in frame 100 is
        /// rejected. The first click in frame 101 is accepted and stamps 101, and any later action
        /// in frame 101 is then refused.
        /// </summary>
        private bool CanHandleModalButtonClick()
        {
            if (_modalRoot == null || !_modalRoot.activeSelf) return false;
            if (Time.frameCount <= _openedFrame || _lastActionFrame == Time.frameCount) return false;
            _lastActionFrame = Time.frameCount;
            return true;
        }

        private void OnClickCloseModal()
        {
            if (!CanHandleModalButtonClick()) return;
            SetModalOpen(false);
        }

        private void OnClickRequestDelete()
        {
            if (!CanHandleModalButtonClick()) return;
            // Ignores delete requests when no snapshot is selected or the selection is locked.
            if (_selectedSnapshot == null || _selectedSnapshot.isLocked) return;
            SetDeleteConfirmVisible(true);
        }

        private void OnClickCancelDelete()
        {
            if (!CanHandleModalButtonClick()) return;
            SetDeleteConfirmVisible(false);
        }

        private void ToggleFilterMode()
        {
            if (!CanHandleModalButtonClick()) return;

            string profileKey = VaultRepository.GetCurrentProfileKey();
            // Multiplayer counts as available inside a multiplayer lobby even when the profile has
            // no multiplayer saves yet.
            bool hasMultiplayerSaves = IsInMultiplayerLobby() || VaultRepository.HasAnyMultiplayerSnapshots(profileKey);
            bool hasCurrentSurvivor = !string.IsNullOrEmpty(GetSelectedSurvivorBodyName());

            // The filter cycles from CurrentSurvivor to Multiplayer (or All when there are no
            // multiplayer saves), from Multiplayer to All, and from All back to a start state.
            // Example: from All, outside a multiplayer lobby, with a survivor chosen, the next
            // mode is CurrentSurvivor. With no survivor chosen and no multiplayer saves, it stays
            // All.
            if (_filterMode == VaultFilterMode.CurrentSurvivor)
            {
                _filterMode = hasMultiplayerSaves ? VaultFilterMode.Multiplayer : VaultFilterMode.All;
            }
            else if (_filterMode == VaultFilterMode.Multiplayer)
            {
                _filterMode = VaultFilterMode.All;
            }
            else
            {
                if (!_isMainMenuMode && IsInMultiplayerLobby())
                {
                    _filterMode = VaultFilterMode.Multiplayer;
                }
                else if (hasCurrentSurvivor)
                {
                    _filterMode = VaultFilterMode.CurrentSurvivor;
                }
                else
                {
                    _filterMode = hasMultiplayerSaves ? VaultFilterMode.Multiplayer : VaultFilterMode.All;
                }
            }

            // The selection is cleared so the rebuild picks the first snapshot of the new filter.
            _selectedSnapshot = null;
            RefreshLocalization();
            RebuildSlotCards();
        }

        /// <summary>
        /// Assumes BuildVaultModal has created every label. The subtitle gains a colored cloud tag
        /// when the repository reports cloud storage. The filter label in CurrentSurvivor mode
        /// includes the survivor's display name.
        /// </summary>
        private void RefreshLocalization()
        {
            RefreshTriggerLabel();

            _titleText.text = CeniReloadStrings.Get("CENIRELOAD_UI_TITLE");
            string baseSubtitle = CeniReloadStrings.Get("CENIRELOAD_UI_SUBTITLE");
            _subtitleText.text = VaultRepository.IsUsingCloudStorage() ? baseSubtitle + "  •  <color=#38bdf8>[" + CeniReloadStrings.Get("CENIRELOAD_UI_STORAGE_CLOUD") + "]</color>" : baseSubtitle;
            _closeButtonLabel.text = CeniReloadStrings.Get("CENIRELOAD_UI_CLOSE");
            _loadButtonLabel.text = CeniReloadStrings.Get("CENIRELOAD_UI_BTN_LOAD");
            _deleteButtonLabel.text = CeniReloadStrings.Get("CENIRELOAD_UI_BTN_DELETE");
            _confirmPromptText.text = CeniReloadStrings.Get("CENIRELOAD_UI_CONFIRM_DELETE");
            _confirmYesLabel.text = CeniReloadStrings.Get("CENIRELOAD_UI_BTN_CONFIRM_YES");
            _confirmNoLabel.text = CeniReloadStrings.Get("CENIRELOAD_UI_BTN_CONFIRM_NO");
            UpdateFooterHint();

            switch (_filterMode)
            {
                case VaultFilterMode.All:
                    _filterButtonLabel.text = CeniReloadStrings.Get("CENIRELOAD_UI_FILTER_ALL");
                    break;
                case VaultFilterMode.Multiplayer:
                    _filterButtonLabel.text = CeniReloadStrings.Get("CENIRELOAD_UI_FILTER_MULTIPLAYER");
                    break;
                default:
                    _filterButtonLabel.text = CeniReloadStrings.Format("CENIRELOAD_UI_FILTER_SURVIVOR", GetSelectedSurvivorDisplayName());
                    break;
            }
        }

        private void RebuildSlotCards()
        {
            foreach (GameObject oldCard in _spawnedCards)
            {
                if (oldCard != null)
                {
                    // Destroy is deferred to the end of the frame. Deactivating and detaching
                    // first keeps old cards out of the layout group and ScrollRect content while
                    // new cards are added.
                    oldCard.SetActive(false);
                    oldCard.transform.SetParent(null, false);
                    Destroy(oldCard);
                }
            }
            _spawnedCards.Clear();
            _cardViews.Clear();

            string profileKey = VaultRepository.GetCurrentProfileKey();
            // A kept selection is dropped if the repository no longer loads a snapshot for its
            // bucket and slot, for example after a delete.
            if (_selectedSnapshot != null && !IsSnapshotStillValid(_selectedSnapshot, profileKey))
            {
                _selectedSnapshot = null;
            }
            
            MPButton firstSelectableCardButton = null;
            MPButton selectedCardButton = null;
            CheckpointSnapshot firstSnap = null;

            if (_filterMode == VaultFilterMode.All)
            {
                List<CheckpointSnapshot> all = VaultRepository.GetAllProfileSnapshots(profileKey);
                // No snapshots gives a single notice panel. _cardViews stays empty, the selection
                // stays null, and focus falls back to the close button.
                if (all.Count == 0)
                {
                    CreateEmptyNoticeCard();
                }
                else
                {
                    if (_selectedSnapshot == null)
                    {
                        _selectedSnapshot = all[0];
                    }
                    for (int i = 0; i < all.Count; i++)
                    {
                        CheckpointSnapshot snap = all[i];
                        // In All mode each card shows the snapshot's own slotIndex, so numbers
                        // from different buckets can repeat in the list.
                        MPButton cardBtn = CreateSlotCard(snap.slotIndex, snap);
                        if (firstSelectableCardButton == null) firstSelectableCardButton = cardBtn;
                        if (firstSnap == null) firstSnap = snap;
                        
                        if (IsSameSnapshot(snap, _selectedSnapshot))
                        {
                            selectedCardButton = cardBtn;
                        }
                    }
                }
            }
            else
            {
                // The CurrentSurvivor bucket is the preferred body name and may be empty when no
                // survivor is preferred.
                string bucket = _filterMode == VaultFilterMode.Multiplayer ? VaultRepository.MultiplayerBucket : GetSelectedSurvivorBodyName();
                // The loops below read slots[i] for every i below MaxSlotsPerSurvivor, so the
                // array must have at least that many entries, with null for empty slots. Each card
                // is numbered i + 1.
                CheckpointSnapshot[] slots = VaultRepository.GetSurvivorSlots(profileKey, bucket);
                
                if (_selectedSnapshot == null)
                {
                    for (int i = 0; i < VaultRepository.MaxSlotsPerSurvivor; i++)
                    {
                        if (slots[i] != null) { _selectedSnapshot = slots[i]; break; }
                    }
                }

                for (int i = 0; i < VaultRepository.MaxSlotsPerSurvivor; i++)
                {
                    CheckpointSnapshot snap = slots[i];
                    MPButton cardBtn = CreateSlotCard(i + 1, snap);
                    // The first filled card takes precedence for focus. An empty card is only a
                    // fallback until a filled one appears. With slot 1 empty and slot 2 filled,
                    // focus goes to slot 2. With all slots empty, it goes to slot 1.
                    if (snap != null && firstSnap == null)
                    {
                        firstSnap = snap;
                        firstSelectableCardButton = cardBtn;
                    }
                    else if (firstSelectableCardButton == null)
                    {
                        firstSelectableCardButton = cardBtn;
                    }

                    if (snap != null && IsSameSnapshot(snap, _selectedSnapshot))
                    {
                        selectedCardButton = cardBtn;
                    }
                }
            }

            if (_selectedSnapshot == null)
            {
                _selectedSnapshot = firstSnap;
            }

            // Colors, inspector and navigation are refreshed in that order, since navigation
            // depends on the load and delete state set by the inspector. Focus is set a frame
            // later through ScheduleFocusNextFrame.
            UpdateCardVisualsInPlace();
            UpdateInspectorPanel();
            WireModalNavigation();

            MPButton targetFocusButton = selectedCardButton ?? firstSelectableCardButton ?? _closeButton;
            if (targetFocusButton != null)
            {
                ScheduleFocusNextFrame(targetFocusButton.gameObject);
            }
        }

        private void SelectSnapshotInPlace(CheckpointSnapshot snapshot)
        {
            // Returns early only when both snapshots are non-null and match. IsSameSnapshot is
            // false whenever either side is null, so choosing an empty card always runs the
            // refresh.
            if (IsSameSnapshot(_selectedSnapshot, snapshot) && (_selectedSnapshot == null) == (snapshot == null))
            {
                return;
            }

            _selectedSnapshot = snapshot;
            UpdateCardVisualsInPlace();
            UpdateInspectorPanel();
            WireModalNavigation();
        }

        private void ToggleLockOnSnapshot(CheckpointSnapshot snapshot)
        {
            if (snapshot == null) return;

            // Uses unscaled time, so pause or time scale does not change the 0.18 second window.
            // Toggles at 5.00 and 5.10 seconds apply only the first, while a toggle at 5.20
            // applies again.
            if (Time.unscaledTime - _lastLockToggleTime < 0.18f) return;
            _lastLockToggleTime = Time.unscaledTime;

            string profileKey = VaultRepository.GetCurrentProfileKey();
            string bucket = snapshot.GetStorageBucket();

            // The repository returns the new lock state. When it reports failure, nothing in the
            // UI changes.
            if (!VaultRepository.ToggleSlotLock(profileKey, bucket, snapshot.slotIndex, out bool newLocked))
            {
                return;
            }

            snapshot.isLocked = newLocked;
            if (IsSameSnapshot(_selectedSnapshot, snapshot))
            {
                _selectedSnapshot.isLocked = newLocked;
            }

            // Snapshot identity is slot plus bucket, so every card view holding a matching
            // snapshot instance gets the new lock state, not just the object that was passed in.
            for (int i = 0; i < _cardViews.Count; i++)
            {
                SlotCardView view = _cardViews[i];
                if (view?.Snapshot == null || !IsSameSnapshot(view.Snapshot, snapshot)) continue;
                view.Snapshot.isLocked = newLocked;
            }

            UpdateCardVisualsInPlace();
            UpdateInspectorPanel();
            WireModalNavigation();

            MPEventSystem es = ResolveActiveEventSystem();
            // Locking makes the delete button non-interactable. If the delete button had focus,
            // focus moves to the primary action, then the selected or first card, then the close
            // button.
            if (newLocked && es != null && _deleteButton != null
                && es.currentSelectedGameObject == _deleteButton.gameObject)
            {
                MPButton focusTarget = GetPrimaryActionButton()
                    ?? GetSelectedOrFirstCardButton()
                    ?? _closeButton;
                if (focusTarget != null)
                {
                    ScheduleFocusNextFrame(focusTarget.gameObject);
                }
            }
        }

        /// <summary>
        /// Empty slots get the empty color. Multiplayer takes precedence over special mode, which
        /// takes precedence over the normal colors, and each has a selected and an unselected
        /// variant.
        /// </summary>
        private static Color GetCardBackgroundColor(CheckpointSnapshot snapshot, bool isSelected)
        {
            if (snapshot == null) return UiFactory.CardEmptyColor;
            if (snapshot.IsMultiplayer())
            {
                return isSelected ? UiFactory.CardMultiplayerSelectedColor : UiFactory.CardMultiplayerBgColor;
            }
            if (snapshot.IsSpecialModeOrArtifact())
            {
                return isSelected ? UiFactory.CardSpecialModeSelectedColor : UiFactory.CardSpecialModeBgColor;
            }
            return isSelected ? UiFactory.CardSelectedColor : UiFactory.CardBgColor;
        }

        /// <summary>
        /// The first matching rule wins: empty, missing survivor (red), locked (amber), multiplayer
        /// (red), special mode (green), mod mismatch (amber), otherwise cyan. For example, a locked
        /// multiplayer snapshot is amber, and a locked snapshot with a missing survivor is red.
        /// </summary>
        private static Color GetCardAccentColor(CheckpointSnapshot snapshot, bool missingSurvivor, bool modMismatch)
        {
            if (snapshot == null) return new Color(0.28f, 0.34f, 0.44f, 0.70f);
            if (missingSurvivor) return UiFactory.AccentRed;
            if (snapshot.isLocked) return UiFactory.AccentAmber;
            if (snapshot.IsMultiplayer()) return UiFactory.AccentRed;
            if (snapshot.IsSpecialModeOrArtifact()) return UiFactory.AccentGreen;
            if (modMismatch) return UiFactory.AccentAmber;
            return UiFactory.AccentCyan;
        }

        private void UpdateLeftPanelThemeColor()
        {
            if (_leftPanelImage == null) return;
            bool isMultiplayer = false;
            bool isSpecialMode = false;

            // The Multiplayer filter always tints the panel. Otherwise the selected snapshot
            // decides, and with no selection the live pre-game state decides.
            if (_filterMode == VaultFilterMode.Multiplayer)
            {
                isMultiplayer = true;
            }
            else if (_selectedSnapshot != null)
            {
                isMultiplayer = _selectedSnapshot.IsMultiplayer();
                isSpecialMode = !isMultiplayer && _selectedSnapshot.IsSpecialModeOrArtifact();
            }
            else
            {
                if (PreGameController.instance != null)
                {
                    isMultiplayer = NetworkUser.readOnlyInstancesList != null && NetworkUser.readOnlyInstancesList.Count > 1;
                    string gm = GameModeCatalog.GetGameModeName(PreGameController.instance.gameModeIndex) ?? string.Empty;
                    // A game mode whose name contains "InfiniteTower", outside multiplayer, counts
                    // as special mode for the tint.
                    if (!isMultiplayer && gm.IndexOf("InfiniteTower", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isSpecialMode = true;
                    }
                }
            }

            if (isMultiplayer)
            {
                _leftPanelImage.color = UiFactory.SubPanelMultiplayerBgColor;
                return;
            }
            else if (isSpecialMode)
            {
                _leftPanelImage.color = UiFactory.SubPanelSpecialModeBgColor;
                return;
            }
            _leftPanelImage.color = UiFactory.SubPanelBgColor;
        }

        private void UpdateAllLockedWarningBanner()
        {
            if (_allLockedWarningBanner == null || _allLockedWarningText == null) return;

            string profileKey = VaultRepository.GetCurrentProfileKey();
            // The bucket comes from the selected snapshot when there is one. Otherwise it follows
            // the filter, and in All mode with nothing selected it is empty, so no banner shows.
            string bucket = _selectedSnapshot != null
                ? _selectedSnapshot.GetStorageBucket()
                : _filterMode == VaultFilterMode.Multiplayer ? VaultRepository.MultiplayerBucket
                : _filterMode == VaultFilterMode.CurrentSurvivor ? GetSelectedSurvivorBodyName() : string.Empty;

            bool showWarning = !string.IsNullOrEmpty(bucket) && VaultRepository.AreAllSlotsLocked(profileKey, bucket);
            _allLockedWarningBanner.SetActive(showWarning);

            if (showWarning)
            {
                // The multiplayer bucket is labeled with the fixed word "Multiplayer". Survivor
                // buckets use the selected snapshot's localized survivor name, or else the
                // currently preferred survivor's name.
                string bucketLabel = string.Equals(bucket, VaultRepository.MultiplayerBucket, StringComparison.OrdinalIgnoreCase)
                    ? "Multiplayer"
                    : _selectedSnapshot != null
                        ? CeniReloadStrings.LocalizeGameToken(_selectedSnapshot.survivorDisplayToken, _selectedSnapshot.survivorBodyName)
                        : GetSelectedSurvivorDisplayName();
                _allLockedWarningText.text = CeniReloadStrings.Format("CENIRELOAD_UI_ALL_LOCKED_WARN", bucketLabel);
            }

            // Raises both panels' bottom edge from 40 to 72 while the banner (34 to 66) is
            // visible, and restores 40 when it is hidden.
            float leftBottom = showWarning ? 72f : 40f;
            if (_leftPanelRect != null)
            {
                _leftPanelRect.offsetMin = new Vector2(_leftPanelRect.offsetMin.x, leftBottom);
            }
            if (_rightPanelRect != null)
            {
                _rightPanelRect.offsetMin = new Vector2(_rightPanelRect.offsetMin.x, leftBottom);
            }
        }

        /// <summary>
        /// Recomputes the same colors CreateSlotCard uses at build time, without rebuilding.
        /// Changes to either color rule belong in both places.
        /// </summary>
        private void UpdateCardVisualsInPlace()
        {
            for (int i = 0; i < _cardViews.Count; i++)
            {
                SlotCardView view = _cardViews[i];
                if (view == null) continue;

                bool isEmpty = view.Snapshot == null;
                bool isSelected = !isEmpty && IsSameSnapshot(view.Snapshot, _selectedSnapshot);
                bool missingSurvivor = !isEmpty && view.Snapshot.HasMissingSurvivors();
                bool modMismatch = !isEmpty && view.Snapshot.HasModMismatch();
                bool isLocked = !isEmpty && view.Snapshot.isLocked;

                Color bg = GetCardBackgroundColor(view.Snapshot, isSelected);
                Color accent = GetCardAccentColor(view.Snapshot, missingSurvivor, modMismatch);
                // Selected cards get a solid border: red for a missing survivor, amber when
                // locked, otherwise cyan. Unselected cards use faint versions of red and amber, or
                // a nearly transparent white.
                Color border = isSelected
                    ? (missingSurvivor ? UiFactory.AccentRed : (isLocked ? UiFactory.AccentAmber : UiFactory.AccentCyan))
                    : (missingSurvivor ? new Color(0.88f, 0.28f, 0.32f, 0.50f) : (isLocked ? new Color(0.98f, 0.78f, 0.22f, 0.65f) : new Color(1f, 1f, 1f, 0.12f)));

                if (view.Highlight != null)
                {
                    view.Highlight.SetBaseColors(bg, border);
                }
                if (view.AccentStrip != null)
                {
                    view.AccentStrip.color = accent;
                }

                if (view.LockBadge != null)
                {
                    view.LockBadge.gameObject.SetActive(isLocked);
                }

                // Empty cards have no portrait, so only filled cards get their frame outline
                // recolored.
                if (view.PortraitFrame != null && !isEmpty)
                {
                    Color frameColor = missingSurvivor
                        ? UiFactory.AccentRed
                        : (isLocked ? UiFactory.AccentAmber : (isSelected ? UiFactory.AccentCyan : new Color(1f, 1f, 1f, 0.22f)));
                    Outline frameOutline = view.PortraitFrame.GetComponent<Outline>();
                    if (frameOutline != null)
                    {
                        frameOutline.effectColor = frameColor;
                    }
                }
            }
            UpdateLeftPanelThemeColor();
        }

        /// <summary>
        /// Priority order: the interactable load button, the cancel button while the confirmation
        /// bar shows, the interactable delete button, and finally the close button.
        /// </summary>
        private MPButton GetPrimaryActionButton()
        {
            if (_loadButton != null && _loadButton.gameObject.activeInHierarchy && _loadButton.interactable)
            {
                return _loadButton;
            }
            if (_deleteConfirmBar != null && _deleteConfirmBar.activeSelf && _confirmNoButton != null && _confirmNoButton.interactable)
            {
                return _confirmNoButton;
            }
            if (_deleteButton != null && _deleteButton.gameObject.activeInHierarchy && _deleteButton.interactable)
            {
                return _deleteButton;
            }
            return _closeButton;
        }

        /// <summary>
        /// Only cards active in the hierarchy are considered. The result is the card holding the
        /// selected snapshot, or the first card when none matches, or null when there are no cards.
        /// </summary>
        private MPButton GetSelectedOrFirstCardButton()
        {
            MPButton firstSelectableCardButton = null;
            for (int i = 0; i < _cardViews.Count; i++)
            {
                SlotCardView view = _cardViews[i];
                if (view == null || view.Button == null || !view.Button.gameObject.activeInHierarchy) continue;
                if (firstSelectableCardButton == null)
                {
                    firstSelectableCardButton = view.Button;
                }
                if (view.Snapshot != null && IsSameSnapshot(view.Snapshot, _selectedSnapshot))
                {
                    return view.Button;
                }
            }
            return firstSelectableCardButton;
        }

        private void FocusDefaultModalControl()
        {
            // With no cards, the target falls through to the primary action and then the close
            // button.
            MPButton target = GetSelectedOrFirstCardButton() ?? GetPrimaryActionButton() ?? _closeButton;
            if (target != null && target.gameObject.activeInHierarchy)
            {
                SetSelectedGameObject(target.gameObject);
            }
        }

        /// <summary>
        /// Cards form a vertical chain. The first card goes up to the filter button, the last has
        /// no down link, and every card goes right to the primary action. Example: with three
        /// cards, card 2 goes up to card 1 and down to card 3. The header buttons link to each
        /// other and down into the list or actions. Every action button goes left to the selected
        /// card.
        /// </summary>
        private void WireModalNavigation()
        {
            MPButton firstCard = GetSelectedOrFirstCardButton();
            MPButton primaryAction = GetPrimaryActionButton();

            bool loadActive = _loadButton != null && _loadButton.gameObject.activeInHierarchy && _loadButton.interactable;
            bool deleteActive = _deleteButton != null && _deleteButton.gameObject.activeInHierarchy && _deleteButton.interactable;
            bool confirmActive = _deleteConfirmBar != null && _deleteConfirmBar.activeSelf;

            for (int i = 0; i < _cardViews.Count; i++)
            {
                MPButton btn = _cardViews[i]?.Button;
                if (btn == null) continue;
                MPButton upNeighbor = i > 0 ? _cardViews[i - 1]?.Button : _filterButton;
                MPButton downNeighbor = i + 1 < _cardViews.Count ? _cardViews[i + 1]?.Button : null;
                SetExplicitNavigation(btn, up: upNeighbor, down: downNeighbor, left: null, right: primaryAction);
            }

            SetExplicitNavigation(_filterButton, up: null, down: firstCard ?? primaryAction, left: null, right: _closeButton);
            SetExplicitNavigation(_closeButton, up: null, down: primaryAction ?? firstCard, left: _filterButton, right: null);

            // Down from load goes to the cancel button during a delete confirmation, to delete
            // when it is usable, and nowhere otherwise.
            MPButton deleteDefaultSelectable = confirmActive ? _confirmNoButton : (deleteActive ? _deleteButton : null);

            if (_loadButton != null)
            {
                SetExplicitNavigation(_loadButton, up: _closeButton, down: deleteDefaultSelectable, left: firstCard ?? _filterButton, right: null);
            }
            if (_deleteButton != null)
            {
                SetExplicitNavigation(_deleteButton, up: loadActive ? _loadButton : _closeButton, down: null, left: firstCard ?? _filterButton, right: null);
            }
            if (_confirmYesButton != null)
            {
                SetExplicitNavigation(_confirmYesButton, up: loadActive ? _loadButton : _closeButton, down: null, left: firstCard ?? _filterButton, right: _confirmNoButton);
            }
            if (_confirmNoButton != null)
            {
                SetExplicitNavigation(_confirmNoButton, up: loadActive ? _loadButton : _closeButton, down: null, left: _confirmYesButton, right: null);
            }
        }

        /// <summary>
        /// Navigation is a struct, so it is copied, edited and assigned back. Nulls clear the
        /// corresponding direction.
        /// </summary>
        private static void SetExplicitNavigation(Selectable target, Selectable up, Selectable down, Selectable left, Selectable right)
        {
            if (target == null) return;
            Navigation nav = target.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = up;
            nav.selectOnDown = down;
            nav.selectOnLeft = left;
            nav.selectOnRight = right;
            target.navigation = nav;
        }

        private void ScheduleFocusNextFrame(GameObject target)
        {
            if (target == null) return;

            // Coroutines cannot start on an inactive behaviour, so without an active modal the
            // selection is applied at once.
            if (!isActiveAndEnabled || _modalRoot == null || !_modalRoot.activeInHierarchy)
            {
                SetSelectedGameObject(target);
                return;
            }

            // Replacing the pending coroutine means the most recent focus request wins.
            if (_focusCoroutine != null)
            {
                StopCoroutine(_focusCoroutine);
            }

            _focusCoroutine = StartCoroutine(EnsureFocusNextFrame(target));
        }

        private IEnumerator EnsureFocusNextFrame(GameObject target)
        {
            yield return null;
            _focusCoroutine = null;

            // After one frame, focus is applied only if the target still exists and is active and
            // the modal is still open.
            if (target != null && target.activeInHierarchy && _modalRoot != null && _modalRoot.activeInHierarchy)
            {
                SetSelectedGameObject(target);
            }
        }

        private void SetSelectedGameObject(GameObject target)
        {
            if (target == null) return;

            MPEventSystem preferredES = ResolveActiveEventSystem();
            // Prefers the resolved MPEventSystem, so the selection lands on the event system the
            // modal uses, and falls back to EventSystem.current.
            EventSystem es = preferredES != null ? preferredES : EventSystem.current;
            if (es != null)
            {
                es.SetSelectedGameObject(target);
            }
        }

        /// <summary>
        /// Identity is the slot index plus the storage bucket, compared ignoring case. A null on
        /// either side never matches, even when both are null.
        /// </summary>
        private static bool IsSameSnapshot(CheckpointSnapshot a, CheckpointSnapshot b)
        {
            if (a == null || b == null) return false;
            return a.slotIndex == b.slotIndex
                && string.Equals(a.GetStorageBucket(), b.GetStorageBucket(), StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSnapshotStillValid(CheckpointSnapshot snap, string profileKey)
        {
            if (snap == null) return false;
            // A snapshot is still valid when the repository loads a non-null slot for the current
            // profile, its bucket and its slot index.
            return VaultRepository.LoadSlot(profileKey, snap.GetStorageBucket(), snap.slotIndex) != null;
        }

        private void CreateEmptyNoticeCard()
        {
            Image panel = UiFactory.CreatePanel("EmptyNotice", _cardsContainer, UiFactory.CardEmptyColor);
            LayoutElement le = panel.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 76f;
            TextMeshProUGUI text = UiFactory.CreateText("NoticeText", panel.transform, CeniReloadStrings.Get("CENIRELOAD_UI_NO_SAVES"), 15f,
                UiFactory.TextMuted, TextAlignmentOptions.Center);
            UiFactory.StretchFull(text.rectTransform, 14f, 10f);
            // Tracked only in _spawnedCards, so it is destroyed on rebuild but never takes part in
            // navigation or recoloring.
            _spawnedCards.Add(panel.gameObject);
        }

        /// <summary>
        /// Builds one card and returns its button. Its colors come from the same rules as
        /// UpdateCardVisualsInPlace, and its explicit navigation is filled in later by
        /// WireModalNavigation. Empty slots get a two-line placeholder. Filled slots get a
        /// portrait, survivor, date, stage, metrics and a lock badge. Every card is added to both
        /// tracking lists.
        /// </summary>
        private MPButton CreateSlotCard(int slotNumber, CheckpointSnapshot snapshot)
        {
            bool isEmpty = snapshot == null;
            bool isSelected = !isEmpty && IsSameSnapshot(snapshot, _selectedSnapshot);
            bool missingSurvivor = !isEmpty && snapshot.HasMissingSurvivors();
            bool modMismatch = !isEmpty && snapshot.HasModMismatch();
            bool isLocked = !isEmpty && snapshot.isLocked;

            Color bgColor = GetCardBackgroundColor(snapshot, isSelected);
            Color accentColor = GetCardAccentColor(snapshot, missingSurvivor, modMismatch);
            Color baseBorder = isSelected
                ? (missingSurvivor ? UiFactory.AccentRed : (isLocked ? UiFactory.AccentAmber : UiFactory.AccentCyan))
                : (missingSurvivor ? new Color(0.88f, 0.28f, 0.32f, 0.50f) : (isLocked ? new Color(0.98f, 0.78f, 0.22f, 0.65f) : new Color(1f, 1f, 1f, 0.12f)));

            Image panel = UiFactory.CreatePanel($"CENIRELOAD_SlotCard_{slotNumber}", _cardsContainer, bgColor, baseBorder);
            Outline cardOutline = panel.GetComponent<Outline>();
            LayoutElement le = panel.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 84f;

            Image accentStrip = UiFactory.CreatePanel("AccentStrip", panel.transform, accentColor);
            accentStrip.raycastTarget = false;
            accentStrip.rectTransform.anchorMin = new Vector2(0f, 0f);
            accentStrip.rectTransform.anchorMax = new Vector2(0f, 1f);
            accentStrip.rectTransform.pivot = new Vector2(0f, 0.5f);
            accentStrip.rectTransform.sizeDelta = new Vector2(6f, 0f);

            MPButton btn = panel.gameObject.AddComponent<MPButton>();
            btn.targetGraphic = panel;
            // The card accepts input from any event system but only while the modal's layer key is
            // on top.
            btn.allowAllEventSystems = true;
            btn.requiredTopLayer = _modalLayerKey;
            btn.defaultFallbackButton = false;

            ColorBlock colors = btn.colors;
            // White tints for normal, highlighted and selected states leave the colors from
            // VaultFocusHighlight unchanged. Only a press darkens the card slightly.
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.selectedColor = Color.white;
            colors.pressedColor = new Color(0.84f, 0.86f, 0.90f, 1f);
            colors.colorMultiplier = 1f;
            btn.colors = colors;

            Navigation nav = btn.navigation;
            // Set to explicit with no links yet. WireModalNavigation fills in the neighbours after
            // all cards exist.
            nav.mode = Navigation.Mode.Explicit;
            btn.navigation = nav;

            VaultFocusHighlight vfh = panel.gameObject.AddComponent<VaultFocusHighlight>();
            // The highlight component receives the card's image, outline and base colors, plus a
            // callback that selects this card's snapshot in place.
            vfh.Configure(panel, cardOutline, bgColor, baseBorder, () => { SelectSnapshotInPlace(snapshot); });

            if (!isEmpty)
            {
                // Only filled cards get the right-click handler. It passes the shared frame gate,
                // selects the card, then toggles its lock.
                panel.gameObject.AddComponent<VaultRightClickHandler>().Initialize(() => {
                    if (!CanHandleModalButtonClick()) return;
                    SelectSnapshotInPlace(snapshot);
                    ToggleLockOnSnapshot(snapshot);
                });
            }

            // A click selects the card. With a gamepad on a filled card, focus then moves to the
            // primary action, so one more press loads the snapshot.
            btn.onClick.AddListener(() => {
                if (!CanHandleModalButtonClick()) return;
                SelectSnapshotInPlace(snapshot);
                if (snapshot != null && IsGamepadActive())
                {
                    MPButton primary = GetPrimaryActionButton();
                    if (primary != null && primary != btn)
                    {
                        ScheduleFocusNextFrame(primary.gameObject);
                    }
                }
            });

            // The auto-scroll component gets the list's ScrollRect and this card's rect.
            panel.gameObject.AddComponent<VaultAutoScroll>().Initialize(_scrollRect, panel.rectTransform);

            Image portraitFrame = null;
            RawImage lockBadge = null;
            string slotLabel = CeniReloadStrings.Format("CENIRELOAD_UI_SLOT_LABEL", slotNumber);
            if (isEmpty)
            {
                TextMeshProUGUI emptyTitle = UiFactory.CreateText("SlotTitle", panel.transform, slotLabel + " — " + CeniReloadStrings.Get("CENIRELOAD_UI_SLOT_EMPTY"),
                    15f, UiFactory.TextMuted, TextAlignmentOptions.Left, FontStyles.Bold);
                emptyTitle.rectTransform.anchorMin = new Vector2(0f, 0.5f);
                emptyTitle.rectTransform.anchorMax = new Vector2(1f, 1f);
                emptyTitle.rectTransform.offsetMin = new Vector2(18f, 2f);
                emptyTitle.rectTransform.offsetMax = new Vector2(-14f, -8f);

                TextMeshProUGUI emptyHint = UiFactory.CreateText("SlotHint", panel.transform, CeniReloadStrings.Get("CENIRELOAD_UI_SLOT_EMPTY_HINT"),
                    12f, new Color(0.45f, 0.52f, 0.62f, 1f), TextAlignmentOptions.Left);
                emptyHint.rectTransform.anchorMin = new Vector2(0f, 0f);
                emptyHint.rectTransform.anchorMax = new Vector2(1f, 0.5f);
                emptyHint.rectTransform.offsetMin = new Vector2(18f, 8f);
                emptyHint.rectTransform.offsetMax = new Vector2(-14f, 0f);
            }
            else
            {
                Texture portrait = PortraitCache.GetPortrait(snapshot.survivorBodyName);
                Color portraitFrameColor = missingSurvivor ? UiFactory.AccentRed
                    : (isLocked ? UiFactory.AccentAmber : (isSelected ? UiFactory.AccentCyan : new Color(1f, 1f, 1f, 0.22f)));
                portraitFrame = UiFactory.CreatePortraitFrame("Portrait", panel.transform, portrait, portraitFrameColor);
                RectTransform portRect = portraitFrame.rectTransform;
                portRect.anchorMin = new Vector2(0f, 0.5f);
                portRect.anchorMax = new Vector2(0f, 0.5f);
                portRect.pivot = new Vector2(0f, 0.5f);
                portRect.sizeDelta = new Vector2(56f, 56f);
                portRect.anchoredPosition = new Vector2(14f, 0f);

                string charName = CeniReloadStrings.LocalizeGameToken(snapshot.survivorDisplayToken, snapshot.survivorBodyName);
                string stageDisp = CeniReloadStrings.LocalizeGameToken(snapshot.stageDisplayToken, snapshot.stageSceneName);
                string diffDisp = CeniReloadStrings.LocalizeGameToken(snapshot.difficultyDisplayToken, snapshot.difficultyName);

                TextMeshProUGUI topLeftTitle = UiFactory.CreateText("TopLeft", panel.transform, slotLabel + "  •  " + charName,
                    14.5f, UiFactory.TextPrimary, TextAlignmentOptions.Left, FontStyles.Bold);
                topLeftTitle.enableWordWrapping = false;
                topLeftTitle.overflowMode = TextOverflowModes.Ellipsis;
                topLeftTitle.rectTransform.anchorMin = new Vector2(0f, 0.62f);
                topLeftTitle.rectTransform.anchorMax = new Vector2(0.72f, 1f);
                topLeftTitle.rectTransform.offsetMin = new Vector2(80f, 0f);
                topLeftTitle.rectTransform.offsetMax = new Vector2(-4f, -6f);

                TextMeshProUGUI topRightDate = UiFactory.CreateText("TopRight", panel.transform, snapshot.FormatSavedDate(), 11.5f,
                    UiFactory.TextMuted, TextAlignmentOptions.Right);
                topRightDate.enableWordWrapping = false;
                topRightDate.rectTransform.anchorMin = new Vector2(0.70f, 0.62f);
                topRightDate.rectTransform.anchorMax = new Vector2(1f, 1f);
                topRightDate.rectTransform.offsetMin = new Vector2(0f, 0f);
                topRightDate.rectTransform.offsetMax = new Vector2(-12f, -6f);

                string stageLabel = CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_STAGE");
                // The displayed stage is stageClearCount + 1, so a run with 0 clears shows stage
                // 1. A missing survivor adds a red badge before the stage name.
                string stageLine = missingSurvivor
                    ? $"<color=#ff5c5c><b>[{CeniReloadStrings.Get("CENIRELOAD_UI_MISSING_SURVIVOR_BADGE")}]</b></color>  {stageDisp} ({stageLabel} {snapshot.stageClearCount + 1})"
                    : $"{stageDisp}  ({stageLabel} {snapshot.stageClearCount + 1})";

                TextMeshProUGUI midCenterLastStage = UiFactory.CreateText("Mid", panel.transform, stageLine,
                    13.5f, UiFactory.AccentCyan, TextAlignmentOptions.Left);
                midCenterLastStage.enableWordWrapping = false;
                midCenterLastStage.overflowMode = TextOverflowModes.Ellipsis;
                midCenterLastStage.rectTransform.anchorMin = new Vector2(0f, 0.30f);
                midCenterLastStage.rectTransform.anchorMax = new Vector2(1f, 0.64f);
                midCenterLastStage.rectTransform.offsetMin = new Vector2(80f, 0f);
                midCenterLastStage.rectTransform.offsetMax = new Vector2(-46f, 0f);

                // The bottom line joins run time, difficulty and total item count with separators.
                // It ends in an ellipsis when too long.
                TextMeshProUGUI botMetrics = UiFactory.CreateText("Bot", panel.transform,
                    $"{snapshot.FormatRunTime()}  |  {diffDisp}  |  {snapshot.GetTotalItemCount()} {CeniReloadStrings.Get("CENIRELOAD_UI_ITEMS_SHORT")}", 12f,
                    UiFactory.TextMuted, TextAlignmentOptions.Left);
                botMetrics.enableWordWrapping = false;
                botMetrics.overflowMode = TextOverflowModes.Ellipsis;
                botMetrics.rectTransform.anchorMin = new Vector2(0f, 0f);
                botMetrics.rectTransform.anchorMax = new Vector2(1f, 0.32f);
                botMetrics.rectTransform.offsetMin = new Vector2(80f, 6f);
                botMetrics.rectTransform.offsetMax = new Vector2(-46f, 0f);

                lockBadge = UiFactory.CreatePadlockBadge("LockBadge", panel.transform, 30f);
                RectTransform badgeRect = lockBadge.rectTransform;
                badgeRect.anchorMin = new Vector2(1f, 0f);
                badgeRect.anchorMax = new Vector2(1f, 0f);
                badgeRect.pivot = new Vector2(1f, 0f);
                badgeRect.anchoredPosition = new Vector2(-10f, 8f);
                // The badge is created for every filled card and only shown when locked, so a lock
                // toggle can show it without rebuilding.
                lockBadge.gameObject.SetActive(isLocked);
            }

            // The view keeps references to the parts that later recoloring and lock changes
            // update. Snapshot is null for empty slots.
            _cardViews.Add(new SlotCardView
            {
                SlotNumber = slotNumber,
                Snapshot = snapshot,
                Button = btn,
                AccentStrip = accentStrip,
                PortraitFrame = portraitFrame,
                LockBadge = lockBadge,
                Highlight = vfh
            });

            _spawnedCards.Add(panel.gameObject);
            return btn;
        }

        private void UpdateInspectorPanel()
        {
            // Every inspector refresh first hides a pending delete confirmation without moving
            // focus.
            SetDeleteConfirmVisible(false, skipFocusShift: true);

            if (_selectedSnapshot == null)
            {
                if (_inspectorPortraitFrame != null)
                {
                    _inspectorPortraitFrame.gameObject.SetActive(false);
                }
                if (_inspectorLockBadge != null)
                {
                    _inspectorLockBadge.gameObject.SetActive(false);
                }
                // With nothing selected, the portrait is hidden and the title moves left to the
                // 18-unit inset. Load and delete are disabled, which also takes them out of
                // GetPrimaryActionButton.
                _inspectorTitle.rectTransform.offsetMin = new Vector2(18f, -62f);
                _inspectorTitle.rectTransform.offsetMax = new Vector2(-18f, -14f);

                _inspectorTitle.text = CeniReloadStrings.Get("CENIRELOAD_UI_SLOT_EMPTY");
                _inspectorBody.text = CeniReloadStrings.Get("CENIRELOAD_UI_INSPECT_EMPTY");
                _inspectorModStatus.text = string.Empty;
                _loadButton.interactable = false;
                _deleteButton.interactable = false;
                _deleteButtonLabel.text = CeniReloadStrings.Get("CENIRELOAD_UI_BTN_DELETE");
                UpdateAllLockedWarningBanner();
                UpdateLeftPanelThemeColor();
                WireModalNavigation();
                return;
            }

            CheckpointSnapshot s = _selectedSnapshot;
            bool missingSurvivor = s.HasMissingSurvivors();
            bool isLocked = s.isLocked;

            if (_inspectorPortraitFrame != null)
            {
                _inspectorPortraitFrame.gameObject.SetActive(true);
                Texture portrait = PortraitCache.GetPortrait(s.survivorBodyName);
                Color frameCol = missingSurvivor ? UiFactory.AccentRed : (isLocked ? UiFactory.AccentAmber : UiFactory.AccentCyan);
                UiFactory.UpdatePortraitFrame(_inspectorPortraitFrame, portrait, frameCol);
                _inspectorTitle.rectTransform.offsetMin = new Vector2(76f, -62f);
            }
            if (_inspectorLockBadge != null)
            {
                _inspectorLockBadge.gameObject.SetActive(isLocked);
            }
            // While locked, the title's right inset grows to 58, which clears the 34-unit badge
            // placed 16 in from the right edge.
            _inspectorTitle.rectTransform.offsetMax = new Vector2(isLocked ? -58f : -18f, -14f);

            string charName = CeniReloadStrings.LocalizeGameToken(s.survivorDisplayToken, s.survivorBodyName);
            string stageName = CeniReloadStrings.LocalizeGameToken(s.stageDisplayToken, s.stageSceneName);
            string diffName = CeniReloadStrings.LocalizeGameToken(s.difficultyDisplayToken, s.difficultyName);

            // Gold and void coins come from the first player only, and both show 0 when the
            // snapshot has no players.
            PlayerSnapshot primaryPlayer = s.players != null && s.players.Count > 0 ? s.players[0] : null;
            uint gold = primaryPlayer != null ? primaryPlayer.money : 0;
            uint voidCoins = primaryPlayer != null ? primaryPlayer.voidCoins : 0;

            int tempCount = s.GetTotalTempItemCount();
            string tempStr = tempCount > 0 ? $" (+{tempCount} temp)" : string.Empty;
            // The wave line appears only when the wave index is above zero, so it is left out for
            // other runs.
            string simWaveLine = s.simulacrumWaveIndex > 0
                ? $"<b>{CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_WAVE")}:</b> {s.simulacrumWaveIndex}\n"
                : string.Empty;

            string playerRoster = BuildMultiplayerRosterText(s);

            // Multiplayer titles show the slot number and player count, for example "… — MP (3P)".
            // Other titles show the slot number and survivor name.
            _inspectorTitle.text = s.IsMultiplayer()
                ? $"{CeniReloadStrings.Format("CENIRELOAD_UI_SLOT_LABEL", s.slotIndex)} — MP ({s.players.Count}P)"
                : CeniReloadStrings.Format("CENIRELOAD_UI_SLOT_LABEL", s.slotIndex) + " — " + charName;

            _inspectorBody.text =
                $"<b>{CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_STAGE")}:</b> <color=#38bdf8>{stageName}</color>\n" +
                $"<b>{CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_STAGE_NUM")}:</b> {s.stageClearCount + 1}\n" +
                simWaveLine +
                $"<b>{CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_LOOP")}:</b> {s.loopClearCount}\n" +
                $"<b>{CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_TIME")}:</b> {s.FormatRunTime()}\n" +
                $"<b>{CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_DIFFICULTY")}:</b> {diffName}\n" +
                $"<b>{CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_GOLD")}:</b> ${gold} / {voidCoins}\n" +
                $"<b>{CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_ITEMS")}:</b> {s.GetTotalItemCount()}{tempStr} / {s.GetTotalMinionCount()}\n" +
                $"<b>{CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_SAVED_AT")}:</b> {s.FormatSavedDate()}{playerRoster}";

            // Button states: a missing survivor disables load, and delete follows the lock. Locked
            // allows load but not delete. Otherwise both are enabled. The status text color and
            // style change with each case.
            if (missingSurvivor)
            {
                _inspectorModStatus.fontStyle = FontStyles.Bold;
                _inspectorModStatus.color = UiFactory.AccentRed;
                _inspectorModStatus.text = CeniReloadStrings.Format("CENIRELOAD_UI_MISSING_SURVIVOR_WARN", s.GetFirstMissingSurvivorName());
                _loadButton.interactable = false;
                _deleteButton.interactable = !isLocked;
            }
            else if (isLocked)
            {
                bool modsDiffer = s.HasModMismatch();
                _inspectorModStatus.fontStyle = FontStyles.Bold;
                _inspectorModStatus.color = UiFactory.AccentAmber;
                _inspectorModStatus.text = modsDiffer
                    ? CeniReloadStrings.Get("CENIRELOAD_UI_LOCK_PROTECTED") + "\n" + CeniReloadStrings.Get("CENIRELOAD_UI_MOD_MISMATCH")
                    : CeniReloadStrings.Get("CENIRELOAD_UI_LOCK_PROTECTED");
                _loadButton.interactable = true;
                _deleteButton.interactable = false;
            }
            else
            {
                bool modsDiffer = s.HasModMismatch();
                _inspectorModStatus.fontStyle = FontStyles.Italic;
                _inspectorModStatus.text = modsDiffer ? CeniReloadStrings.Get("CENIRELOAD_UI_MOD_MISMATCH") : CeniReloadStrings.Get("CENIRELOAD_UI_MOD_OK");
                _inspectorModStatus.color = modsDiffer ? UiFactory.AccentAmber : UiFactory.AccentGreen;
                _loadButton.interactable = true;
                _deleteButton.interactable = true;
            }

            // A locked selection relabels the disabled delete button with the locked text, so the
            // user sees why it does not respond.
            _deleteButtonLabel.text = isLocked ? CeniReloadStrings.Get("CENIRELOAD_UI_BTN_LOCKED") : CeniReloadStrings.Get("CENIRELOAD_UI_BTN_DELETE");
            UpdateAllLockedWarningBanner();
            UpdateLeftPanelThemeColor();
            WireModalNavigation();
        }

        /// <summary>
        /// Shows exactly one of the confirmation bar and the delete button, then re-wires
        /// navigation, because GetPrimaryActionButton changes with the bar. Unless skipFocusShift
        /// is set, showing the bar focuses the cancel button. Hiding an open bar returns focus to
        /// delete if delete is usable.
        /// </summary>
        private void SetDeleteConfirmVisible(bool visible, bool skipFocusShift = false)
        {
            bool wasConfirmingDelete = _deleteConfirmBar != null && _deleteConfirmBar.activeSelf;

            if (_deleteConfirmBar != null) _deleteConfirmBar.SetActive(visible);
            if (_deleteButton != null) _deleteButton.gameObject.SetActive(!visible);
            WireModalNavigation();

            if (!skipFocusShift && _modalRoot != null && _modalRoot.activeInHierarchy)
            {
                if (visible && _confirmNoButton != null)
                {
                    ScheduleFocusNextFrame(_confirmNoButton.gameObject);
                }
                else if (!visible && wasConfirmingDelete && _deleteButton != null && _deleteButton.gameObject.activeInHierarchy && _deleteButton.interactable)
                {
                    ScheduleFocusNextFrame(_deleteButton.gameObject);
                }
            }
        }

        private void OnClickLoadSelected()
        {
            if (!CanHandleModalButtonClick()) return;
            // Refuses to load with no selection or with a missing survivor, matching the disabled
            // load button.
            if (_selectedSnapshot == null || _selectedSnapshot.HasMissingSurvivors()) return;

            // The restore entry point depends on the host screen. The modal closes only when the
            // call returns true. On false it stays open with the same selection.
            bool ok = _isMainMenuMode
                ? SnapshotRestore.BeginLoadFromMainMenu(_selectedSnapshot)
                : SnapshotRestore.BeginLoadFromLobby(_selectedSnapshot);

            if (ok)
            {
                SetModalOpen(false);
            }
        }

        /// <summary>
        /// Returns empty except for multiplayer snapshots with players. In the lobby, each saved
        /// player with an id is compared with the identities of the current network users. Present
        /// players are green, and absent ones are red with an absent tag. On the main menu, names
        /// are plain. A blank name becomes P plus the position, for example "P2".
        /// </summary>
        private string BuildMultiplayerRosterText(CheckpointSnapshot snap)
        {
            if (snap == null || !snap.IsMultiplayer() || snap.players == null || snap.players.Count == 0)
                return string.Empty;

            HashSet<string> currentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool hasLobby = !_isMainMenuMode && NetworkUser.readOnlyInstancesList != null && NetworkUser.readOnlyInstancesList.Count > 0;
            if (hasLobby)
            {
                for (int i = 0; i < NetworkUser.readOnlyInstancesList.Count; i++)
                {
                    string id = SnapshotCapture.BuildPlayerIdentity(NetworkUser.readOnlyInstancesList[i]);
                    if (!string.IsNullOrEmpty(id)) currentIds.Add(id);
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("\n<b>" + CeniReloadStrings.Get("CENIRELOAD_UI_LABEL_PLAYERS") + ":</b> ");
            for (int i = 0; i < snap.players.Count; i++)
            {
                PlayerSnapshot p = snap.players[i];
                if (p == null) continue;

                if (i > 0) sb.Append(", ");

                string playerName = !string.IsNullOrEmpty(p.playerName) ? p.playerName : $"P{i + 1}";
                if (hasLobby && !string.IsNullOrEmpty(p.playerId))
                {
                    string colored = currentIds.Contains(p.playerId)
                        ? $"<color=#4ade80>{playerName}</color>"
                        : $"<color=#f87171>{playerName} ({CeniReloadStrings.Get("CENIRELOAD_UI_PLAYER_ABSENT")})</color>";
                    sb.Append(colored);
                }
                else
                {
                    sb.Append(playerName);
                }
            }
            return sb.ToString();
        }

        private void OnConfirmDeleteSelected()
        {
            if (!CanHandleModalButtonClick()) return;
            if (_selectedSnapshot == null || _selectedSnapshot.isLocked) return;

            // Deletes from the repository with the same profile, bucket and slot that
            // IsSameSnapshot compares.
            VaultRepository.DeleteSlot(VaultRepository.GetCurrentProfileKey(), _selectedSnapshot.GetStorageBucket(), _selectedSnapshot.slotIndex);
            // The selection is cleared before the rebuild, so RebuildSlotCards selects the first
            // remaining snapshot. The bar is hidden without a focus shift, because the rebuild
            // schedules its own focus.
            _selectedSnapshot = null;
            SetDeleteConfirmVisible(false, skipFocusShift: true);
            RebuildSlotCards();
        }

        /// <summary>
        /// Per-card references kept so selection and lock changes can recolor cards, toggle badges
        /// and wire navigation without rebuilding them.
        /// </summary>
        private sealed class SlotCardView
        {
            public int SlotNumber;
            public CheckpointSnapshot Snapshot;
            public MPButton Button;
            public Image AccentStrip;
            public Image PortraitFrame;
            public RawImage LockBadge;
            public VaultFocusHighlight Highlight;
        }
    }
}
