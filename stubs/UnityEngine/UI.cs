// Stand-in for the host (Unity UI): events, the event system with selection and pointer events, and
// the UI components the plug-in builds its window from. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>A copy of the event with a listener list of its own (used by Instantiate).</summary>
        internal abstract UnityEventBase CloneWithListeners();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> _listeners = new List<UnityAction>();

        /// <summary>
        /// Only AddListener exists in this stub; Unity's UnityEvent also offers RemoveListener and
        /// RemoveAllListeners, and it runs persistent listeners set in the inspector, which are not
        /// modelled here.
        /// </summary>
        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
            {
                call();
            }
        }

        internal override UnityEventBase CloneWithListeners()
        {
            UnityEvent copy = (UnityEvent)MemberwiseClone();
            copy._listeners = new List<UnityAction>(_listeners);
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in _listeners.ToArray())
            {
                call(arg0);
            }
        }

        internal override UnityEventBase CloneWithListeners()
        {
            UnityEvent<T0> copy = (UnityEvent<T0>)MemberwiseClone();
            copy._listeners = new List<UnityAction<T0>>(_listeners);
            return copy;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        public EventSystem eventSystem { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>OnDeselect reaches the old object's handlers, then OnSelect the new one's.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            BaseEventData data = new BaseEventData(this);
            if (previous != null)
            {
                Execute<IDeselectHandler>(previous, h => h.OnDeselect(data));
            }
            if (selected != null)
            {
                Execute<ISelectHandler>(selected, h => h.OnSelect(data));
            }
        }

        protected virtual void OnEnable()
        {
            if (current == null) current = this;
        }

        /// <summary>
        /// The host's pointer click: it reaches the IPointerClickHandler components of the target,
        /// or of its nearest parent that has one, as a click on a label reaches its button.
        /// </summary>
        public static void SendPointerClick(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            PointerEventData data = new PointerEventData(current) { button = button };
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                if (Execute<IPointerClickHandler>(t.gameObject, h => h.OnPointerClick(data))) return;
            }
        }

        /// <summary>The host's pointer moving onto the target: the target and its parents hear it.</summary>
        public static void SendPointerEnter(GameObject target)
        {
            PointerEventData data = new PointerEventData(current);
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                Execute<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(data));
            }
        }

        /// <summary>Calls every active and enabled handler of type T on the object; false when none.</summary>
        private static bool Execute<T>(GameObject go, Action<T> call) where T : IEventSystemHandler
        {
            if (go == null || !go.activeInHierarchy) return false;
            bool any = false;
            foreach (Component c in go.components.ToArray())
            {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled))
                {
                    any = true;
                    call(handler);
                }
            }
            return any;
        }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerClick = 4,
    }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        private void Fire(EventTriggerType id, BaseEventData data)
        {
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry.eventID == id) entry.callback?.Invoke(data);
            }
        }

        public void OnPointerEnter(PointerEventData eventData) => Fire(EventTriggerType.PointerEnter, eventData);
        public void OnPointerExit(PointerEventData eventData) => Fire(EventTriggerType.PointerExit, eventData);
        public void OnPointerClick(PointerEventData eventData) => Fire(EventTriggerType.PointerClick, eventData);
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic = true;
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode;
        public Selectable selectOnUp;
        public Selectable selectOnDown;
        public Selectable selectOnLeft;
        public Selectable selectOnRight;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        /// <summary>
        /// Every state colour starts as white here, while Unity's default block tints the
        /// highlighted, pressed, selected and disabled states.
        /// </summary>
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1f };
        public Graphic targetGraphic;

        public bool IsActive() => isActiveAndEnabled;
        public virtual bool IsInteractable() => interactable;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>A left click invokes onClick while the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public bool horizontal = true;
        public bool vertical = true;
        public float scrollSensitivity = 1f;
        public RectTransform viewport;
        public RectTransform content;
        /// <summary>
        /// In this stub this is a plain field, so setting it moves nothing; in Unity it is a
        /// property that scrolls the content.
        /// </summary>
        public float verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// These settings are only stored, and no child is ever arranged. Unity's layout groups
    /// position and size their children from these settings.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public bool childControlWidth = true;
        public bool childControlHeight = true;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    /// <summary>
    /// The fit mode is only stored, and the rect transform's size never changes; Unity resizes the
    /// rect to the content's minimum or preferred size.
    /// </summary>
    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize,
        }

        public FitMode verticalFit;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight = -1f;
        public float preferredHeight = -1f;
        public float flexibleWidth = -1f;
    }
}
