// Stand-in for the host (the game's session and scene flow): the main menu, hosting or joining a
// lobby, launching the run from the lobby, loading stages, and going back to the main menu. Each
// screen is built the way the game shows it: a canvas, its controller, and the controller's buttons.
using System.Collections.Generic;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2.Networking
{
    public static class NetworkManagerSystem
    {
        public const string ClassicRunName = "ClassicRun";

        private static readonly List<GameObject> SessionObjects = new List<GameObject>();

        /// <summary>An object of the network session: kept from scene to scene, gone when the session ends.</summary>
        internal static void KeepForSession(GameObject go)
        {
            Object.DontDestroyOnLoad(go);
            SessionObjects.Add(go);
        }

        private static void EndSession()
        {
            foreach (GameObject go in SessionObjects)
            {
                Object.DestroyImmediate(go);
            }
            SessionObjects.Clear();
            NetworkServer.active = false;
        }

        /// <summary>
        /// Scene changes happen at once here. Root objects not kept for the session are destroyed
        /// and only currentSceneDef changes. No scene content is loaded, whereas the game loads the
        /// named stage as a Unity scene.
        /// </summary>
        private static void LoadScene(string sceneName)
        {
            Lifecycle.UnloadScene();
            SceneCatalog.currentSceneDef = SceneCatalog.FindSceneDef(sceneName);
        }

        /// <summary>The title screen: Single Player and Multiplayer host a lobby.</summary>
        public static MainMenuController ShowMainMenu()
        {
            EndSession();
            LoadScene("title");
            MPEventSystem eventSystem = MPEventSystemManager.primaryEventSystem;

            RectTransform canvas = CreateCanvas("MainMenuCanvas");
            RectTransform screen = CreateRect("MainMenuScreen", canvas);
            screen.gameObject.SetActive(false);
            Stretch(screen);
            UILayerKey layerKey = CreateLayerKey(screen.gameObject, 0);

            RectTransform panel = CreateRect("MainMenuButtonPanel", screen);
            RectTransform descriptionRect = CreateRect("DescriptionText", screen);
            descriptionRect.gameObject.AddComponent<TextMeshProUGUI>();
            LanguageTextMeshController description = descriptionRect.gameObject.AddComponent<LanguageTextMeshController>();

            HGButton single = CreateMenuButton("GenericMenuButton (Singleplayer)", panel, "TITLE_SINGLEPLAYER", layerKey, description, () => HostLobby(GameModeCatalog.FindGameModeIndex(ClassicRunName)));
            HGButton multi = CreateMenuButton("GenericMenuButton (Multiplayer)", panel, "TITLE_MULTIPLAYER", layerKey, description, () => HostLobby(GameModeCatalog.FindGameModeIndex(ClassicRunName)));
            HGButton settings = CreateMenuButton("GenericMenuButton (Settings)", panel, "TITLE_SETTINGS", layerKey, description, null);
            HGButton quit = CreateMenuButton("GenericMenuButton (Quit)", panel, "TITLE_QUIT", layerKey, description, Application.Quit);
            LinkVertically(single, multi, settings, quit);

            MainMenuController controller = screen.gameObject.AddComponent<MainMenuController>();
            controller.singlePlayerButton = single;
            controller.onlineMultiplayerButtonTransition = multi;
            controller.mainMenuButtonPanel = panel.gameObject;
            screen.gameObject.SetActive(true);
            return controller;
        }

        /// <summary>Hosts a lobby in the game mode: this machine is the server, its local user joins.</summary>
        public static PreGameController HostLobby(GameModeIndex gameMode)
        {
            EndSession();
            NetworkServer.active = true;
            return OpenLobby(gameMode);
        }

        /// <summary>Joins a lobby that another machine hosts: this machine is a client only.</summary>
        public static PreGameController JoinLobbyAsClient(GameModeIndex gameMode)
        {
            EndSession();
            NetworkServer.active = false;
            return OpenLobby(gameMode);
        }

        /// <summary>A player on another machine joins the session.</summary>
        public static NetworkUser AddRemotePlayer(string userName, NetworkUserId id, SurvivorDef survivorPreference)
        {
            GameObject go = new GameObject("NetworkUser " + userName);
            KeepForSession(go);
            NetworkUser user = go.AddComponent<NetworkUser>();
            user.userName = userName;
            user.id = id;
            user.survivorPreference = survivorPreference;
            return user;
        }

        private static PreGameController OpenLobby(GameModeIndex gameMode)
        {
            LoadScene("lobby");
            MPEventSystem eventSystem = MPEventSystemManager.primaryEventSystem;

            foreach (LocalUser localUser in LocalUserManager.readOnlyLocalUsersList)
            {
                GameObject userObject = new GameObject("NetworkUser " + localUser.userProfile.name);
                KeepForSession(userObject);
                NetworkUser user = userObject.AddComponent<NetworkUser>();
                user.isLocalPlayer = true;
                user.localUser = localUser;
                user.userName = localUser.userProfile.name;
                user.id = new NetworkUserId(localUser.platformUserId, 0);
                localUser.currentNetworkUser = user;
            }

            GameObject preGameObject = new GameObject("PreGameController");
            preGameObject.SetActive(false);
            PreGameController preGame = preGameObject.AddComponent<PreGameController>();
            preGame.gameModeIndex = gameMode;
            preGameObject.SetActive(true);

            RectTransform canvas = CreateCanvas("CharacterSelectCanvas");
            RectTransform screen = CreateRect("CharacterSelectUI", canvas);
            screen.gameObject.SetActive(false);
            Stretch(screen);
            UILayerKey layerKey = CreateLayerKey(screen.gameObject, 0);

            HGButton ready = CreateMenuButton("ReadyButton", screen, "READY", layerKey, null, () => PreGameController.instance?.StartLaunch());
            Place(ready, new Vector2(260f, 50f), new Vector2(-280f, 40f));
            HGButton unready = CreateMenuButton("UnreadyButton", screen, "NOT_READY", layerKey, null, null);
            Place(unready, new Vector2(260f, 50f), new Vector2(-280f, 40f));
            unready.gameObject.SetActive(false);

            RectTransform footer = CreateRect("FooterPanel", screen);
            Stretch(footer);
            HGButton back = CreateMenuButton("BackButton", footer, "BACK", layerKey, null, () => ShowMainMenu());
            Place(back, new Vector2(200f, 50f), new Vector2(-40f, 40f));

            CharacterSelectController controller = screen.gameObject.AddComponent<CharacterSelectController>();
            controller.readyButton = ready;
            controller.unreadyButton = unready;
            screen.gameObject.SetActive(true);
            return preGame;
        }

        /// <summary>The lobby launches: the run is made from the game mode's prefab and the lobby closes.</summary>
        internal static void LaunchRun(PreGameController preGame)
        {
            Run prefab = GameModeCatalog.GetGameModePrefabComponent(preGame.gameModeIndex);
            if (prefab == null) return;
            GameObject runObject = Object.Instantiate(prefab.gameObject);
            KeepForSession(runObject);
            Lifecycle.UnloadScene();
        }

        /// <summary>The stage's scene loads: the previous scene's objects go and the stage begins.</summary>
        internal static void LoadStage(SceneDef sceneDef)
        {
            LoadScene(sceneDef != null ? sceneDef.baseSceneName : string.Empty);
            SceneCatalog.currentSceneDef = sceneDef;
            GameObject stageObject = new GameObject("Stage");
            stageObject.SetActive(false);
            stageObject.AddComponent<Stage>().sceneDef = sceneDef;
            stageObject.SetActive(true);
        }

        private static RectTransform CreateCanvas(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Canvas));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(1920f, 1080f);
            return rect;
        }

        private static RectTransform CreateRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }

        /// <summary>Bottom-right anchored, at the offset from the corner.</summary>
        private static void Place(Button button, Vector2 size, Vector2 offset)
        {
            RectTransform rect = (RectTransform)button.transform;
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.sizeDelta = size;
            rect.anchoredPosition = offset;
        }

        private static UILayerKey CreateLayerKey(GameObject owner, int priority)
        {
            UILayer layer = ScriptableObject.CreateInstance<UILayer>();
            layer.priority = priority;
            UILayerKey key = owner.AddComponent<UILayerKey>();
            key.layer = layer;
            return key;
        }

        private static HGButton CreateMenuButton(string name, Transform parent, string token, UILayerKey layerKey, LanguageTextMeshController description, UnityEngine.Events.UnityAction onClick)
        {
            RectTransform rect = CreateRect(name, parent);
            rect.sizeDelta = new Vector2(320f, 48f);
            rect.gameObject.AddComponent<Image>();
            HGButton button = rect.gameObject.AddComponent<HGButton>();
            button.requiredTopLayer = layerKey;
            button.hoverToken = token + "_DESC";
            button.updateTextOnHover = description != null;
            button.hoverLanguageTextMeshController = description;
            if (onClick != null) button.onClick.AddListener(onClick);

            RectTransform label = CreateRect("Text", rect);
            Stretch(label);
            label.gameObject.AddComponent<TextMeshProUGUI>();
            label.gameObject.AddComponent<LanguageTextMeshController>().token = token;
            return button;
        }

        private static void LinkVertically(params Selectable[] buttons)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                Navigation nav = buttons[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = i > 0 ? buttons[i - 1] : null;
                nav.selectOnDown = i + 1 < buttons.Length ? buttons[i + 1] : null;
                buttons[i].navigation = nav;
            }
        }
    }
}

namespace RoR2
{
    /// <summary>The lobby: its game mode and rule book, and the launch of the run on the host.</summary>
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        public GameModeIndex gameModeIndex = GameModeIndex.Invalid;
        public RuleBook ruleBook = new RuleBook();

        private void Awake() => instance = this;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Start()
        {
            // The lobby is open; the stand-in has nothing more to set up here.
        }

        /// <summary>Only the host launches.</summary>
        public void StartLaunch()
        {
            if (!NetworkServer.active) return;
            Networking.NetworkManagerSystem.LaunchRun(this);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
