// Stand-in for the host (the game's UI): event systems per player, UI layers, the game's buttons,
// the localized text controller, and the main menu and lobby screen controllers.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2
{
    public static class MPEventSystemManager
    {
        /// <summary>The first local player's event system, made on first use and kept for the session.</summary>
        public static MPEventSystem primaryEventSystem
        {
            get
            {
                if (_primary == null)
                {
                    GameObject go = new GameObject("MPEventSystem Player0");
                    Object.DontDestroyOnLoad(go);
                    _primary = go.AddComponent<MPEventSystem>();
                    _primary.player = Rewired.ReInput.players.GetPlayer(0);
                    EventSystem.current = _primary;
                }
                return _primary;
            }
        }

        public static MPEventSystem combinedEventSystem => primaryEventSystem;

        private static MPEventSystem _primary;
    }
}

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        public enum InputSource
        {
            MouseAndKeyboard,
            Gamepad,
        }

        private static readonly List<MPEventSystem> Instances = new List<MPEventSystem>();

        public static ReadOnlyCollection<MPEventSystem> readOnlyInstancesList => Instances.AsReadOnly();

        /// <summary>Set by the host to the device the player last used.</summary>
        public InputSource currentInputSource = InputSource.MouseAndKeyboard;
        public Rewired.Player player;

        private void Awake() => Instances.Add(this);

        private void OnDestroy() => Instances.Remove(this);
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystem eventSystem => MPEventSystemManager.primaryEventSystem;
    }

    public class MPEventSystemProvider : MonoBehaviour
    {
        public MPEventSystem eventSystem;
        public bool fallBackToMainEventSystem;
    }

    public class UILayer : ScriptableObject
    {
        public int priority;
    }

    /// <summary>Of the enabled keys, the one whose layer has the highest priority is the top layer.</summary>
    public class UILayerKey : MonoBehaviour
    {
        private static readonly List<UILayerKey> EnabledKeys = new List<UILayerKey>();

        public UILayer layer;
        /// <summary>
        /// These two events are never invoked in this stub, so listeners do not learn when the key
        /// gains or loses the top layer; in the game, UILayerKey invokes them when that changes.
        /// </summary>
        public UnityEvent onBeginRepresentTopLayer;
        public UnityEvent onEndRepresentTopLayer;

        public bool representsTopLayer
        {
            get
            {
                if (!isActiveAndEnabled || layer == null) return false;
                UILayerKey top = null;
                foreach (UILayerKey key in EnabledKeys)
                {
                    if (key.layer != null && (top == null || key.layer.priority >= top.layer.priority)) top = key;
                }
                return top == this;
            }
        }

        private void OnEnable() => EnabledKeys.Add(this);

        private void OnDisable() => EnabledKeys.Remove(this);
    }

    public class PauseScreenController : MonoBehaviour
    {
        public static readonly List<PauseScreenController> instancesList = new List<PauseScreenController>();

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);
    }

    public class SimpleDialogBox : MonoBehaviour
    {
        public static readonly List<SimpleDialogBox> instancesList = new List<SimpleDialogBox>();

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);
    }

    /// <summary>Shows a token's text in the current language on its object's text component.</summary>
    public class LanguageTextMeshController : MonoBehaviour
    {
        private string _token;
        private string _appliedLanguage;

        public string token
        {
            get => _token;
            set
            {
                _token = value;
                Apply();
            }
        }

        private void Apply()
        {
            TextMeshProUGUI label = GetComponent<TextMeshProUGUI>();
            if (label != null && !string.IsNullOrEmpty(_token)) label.text = Language.GetString(_token);
            _appliedLanguage = Language.currentLanguageName;
        }

        private void Start() => Apply();

        private void Update()
        {
            if (_appliedLanguage != Language.currentLanguageName) Apply();
        }
    }

    public class ViewableTag : MonoBehaviour
    {
    }

    /// <summary>A button that obeys only while its required UI layer is the top layer.</summary>
    public class MPButton : Button
    {
        public UILayerKey requiredTopLayer;
        public bool allowAllEventSystems;
        public bool defaultFallbackButton;

        public override void OnPointerClick(PointerEventData eventData)
        {
            if (requiredTopLayer != null && !requiredTopLayer.representsTopLayer) return;
            base.OnPointerClick(eventData);
        }
    }

    /// <summary>The game's menu button: it raises onSelect, and shows its hover token in a description text.</summary>
    public class HGButton : MPButton, ISelectHandler, IPointerEnterHandler
    {
        public bool updateTextOnHover;
        public string hoverToken;
        public LanguageTextMeshController hoverLanguageTextMeshController;
        public UnityEvent onSelect = new UnityEvent();

        public void OnSelect(BaseEventData eventData)
        {
            ShowHoverText();
            onSelect.Invoke();
        }

        public void OnPointerEnter(PointerEventData eventData) => ShowHoverText();

        private void ShowHoverText()
        {
            if (updateTextOnHover && hoverLanguageTextMeshController != null)
            {
                hoverLanguageTextMeshController.token = hoverToken;
            }
        }
    }

    /// <summary>The lobby's survivor screen; its ready button launches the run on the host.</summary>
    public class CharacterSelectController : MonoBehaviour
    {
        public HGButton readyButton;
        public HGButton unreadyButton;
        private LocalUser _localUser;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            _localUser = LocalUserManager.GetFirstLocalUser();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            if (readyButton != null) readyButton.gameObject.SetActive(NetworkServer.active || _localUser != null);
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        public HGButton singlePlayerButton;
        public HGButton onlineMultiplayerButtonTransition;
        public GameObject mainMenuButtonPanel;

        /// <summary>The menu opens with its first button selected.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (singlePlayerButton != null) MPEventSystemManager.primaryEventSystem.SetSelectedGameObject(singlePlayerButton.gameObject);
        }
    }
}
