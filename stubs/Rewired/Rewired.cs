// Stand-in for the host (Rewired): players, joysticks with buttons and templates, and per-frame "just pressed" state.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace Rewired
{
    public enum ControllerType
    {
        Keyboard,
        Mouse,
        Joystick
    }

    public static class ReInput
    {
        private static long _pressSequence;

        public static bool isReady
        {
            get
            {
                return true;
            }
        }

        public static ControllerHelper controllers { get; } = new ControllerHelper();

        public static PlayerHelper players { get; } = new PlayerHelper();

        // Called by the frame loop at the start of every frame: presses made since the last frame
        // become "just pressed" for this frame, and last frame's ones are cleared.
        internal static void OnFrameStart()
        {
            foreach (Joystick joystick in controllers.Joysticks)
            {
                joystick.Latch();
            }
            foreach (Player player in players.All)
            {
                player.UpdateLastActiveController();
            }
        }

        internal static long NextPressSequence()
        {
            return Interlocked.Increment(ref _pressSequence);
        }

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> _joysticks = new List<Joystick>();
            private readonly ReadOnlyCollection<Joystick> _joysticksView;

            internal ControllerHelper()
            {
                _joysticksView = _joysticks.AsReadOnly();
            }

            public IList<Joystick> Joysticks
            {
                get
                {
                    return _joysticksView;
                }
            }

            public void AddJoystick(Joystick joystick)
            {
                if (joystick == null)
                {
                    throw new ArgumentNullException(nameof(joystick));
                }
                if (!_joysticks.Contains(joystick))
                {
                    _joysticks.Add(joystick);
                }
            }

            public void RemoveJoystick(Joystick joystick)
            {
                if (joystick == null || !_joysticks.Remove(joystick))
                {
                    return;
                }
                joystick.ClearState();
                foreach (Player player in players.All)
                {
                    player.controllers.RemoveJoystick(joystick);
                }
            }
        }

        public sealed class PlayerHelper
        {
            private readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();
            private readonly List<Player> _all = new List<Player>();

            internal PlayerHelper()
            {
            }

            internal IList<Player> All
            {
                get
                {
                    return _all;
                }
            }

            public Player GetPlayer(int playerId)
            {
                Player player;
                if (!_players.TryGetValue(playerId, out player))
                {
                    player = new Player();
                    _players.Add(playerId, player);
                    _all.Add(player);
                }
                return player;
            }
        }
    }

    public class Player
    {
        private readonly Dictionary<int, List<int>> _actionElements = new Dictionary<int, List<int>>();

        internal Player()
        {
            controllers = new ControllerHelper();
        }

        public ControllerHelper controllers { get; }

        public void MapAction(int actionId, int elementId)
        {
            List<int> elements;
            if (!_actionElements.TryGetValue(actionId, out elements))
            {
                elements = new List<int>();
                _actionElements.Add(actionId, elements);
            }
            if (!elements.Contains(elementId))
            {
                elements.Add(elementId);
            }
        }

        public bool GetButtonDown(int actionId)
        {
            List<int> elements;
            if (!_actionElements.TryGetValue(actionId, out elements))
            {
                return false;
            }
            foreach (Joystick joystick in controllers.Joysticks)
            {
                foreach (int elementId in elements)
                {
                    if (joystick.GetButtonDownById(elementId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal void UpdateLastActiveController()
        {
            controllers.UpdateLastActive();
        }

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> _joysticks = new List<Joystick>();
            private readonly ReadOnlyCollection<Joystick> _joysticksView;
            private Joystick _lastActive;

            internal ControllerHelper()
            {
                _joysticksView = _joysticks.AsReadOnly();
            }

            public IList<Joystick> Joysticks
            {
                get
                {
                    return _joysticksView;
                }
            }

            public void AddController(Joystick joystick)
            {
                if (joystick == null)
                {
                    throw new ArgumentNullException(nameof(joystick));
                }
                if (!_joysticks.Contains(joystick))
                {
                    _joysticks.Add(joystick);
                }
            }

            public Controller GetLastActiveController()
            {
                return _lastActive;
            }

            internal void RemoveJoystick(Joystick joystick)
            {
                _joysticks.Remove(joystick);
                if (_lastActive == joystick)
                {
                    _lastActive = null;
                }
            }

            internal void UpdateLastActive()
            {
                Joystick latest = null;
                foreach (Joystick joystick in _joysticks)
                {
                    if (joystick.PressedThisFrame && (latest == null || joystick.LastPressSequence > latest.LastPressSequence))
                    {
                        latest = joystick;
                    }
                }
                if (latest != null)
                {
                    _lastActive = latest;
                }
            }
        }
    }

    public sealed class ControllerElementIdentifier
    {
        internal ControllerElementIdentifier(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public int id { get; }

        public string name { get; }
    }

    public abstract class Controller
    {
        private readonly ReadOnlyCollection<Button> _buttons;

        protected Controller(ControllerType type, string name, string hardwareName, string[] buttonNames)
        {
            this.type = type;
            this.name = name;
            this.hardwareName = hardwareName;
            List<Button> buttons = new List<Button>();
            if (buttonNames != null)
            {
                for (int i = 0; i < buttonNames.Length; i++)
                {
                    buttons.Add(new Button(new ControllerElementIdentifier(i, buttonNames[i])));
                }
            }
            _buttons = buttons.AsReadOnly();
        }

        public ControllerType type { get; }

        public string name { get; }

        public string hardwareName { get; }

        public IList<Button> Buttons
        {
            get
            {
                return _buttons;
            }
        }

        public sealed class Button
        {
            internal Button(ControllerElementIdentifier elementIdentifier)
            {
                this.elementIdentifier = elementIdentifier;
            }

            public bool justPressed { get; internal set; }

            public ControllerElementIdentifier elementIdentifier { get; }
        }
    }

    public sealed class Joystick : Controller
    {
        private readonly object _pendingSync = new object();
        private readonly List<KeyValuePair<int, long>> _pendingPresses = new List<KeyValuePair<int, long>>();
        private readonly List<IControllerTemplate> _templates = new List<IControllerTemplate>();
        private readonly ReadOnlyCollection<IControllerTemplate> _templatesView;

        public Joystick(string name, string hardwareName, params string[] buttonNames)
            : base(ControllerType.Joystick, name, hardwareName, buttonNames)
        {
            _templatesView = _templates.AsReadOnly();
        }

        public int buttonCount
        {
            get
            {
                return Buttons.Count;
            }
        }

        public int templateCount
        {
            get
            {
                return _templates.Count;
            }
        }

        public IList<IControllerTemplate> Templates
        {
            get
            {
                return _templatesView;
            }
        }

        internal bool PressedThisFrame { get; private set; }

        internal long LastPressSequence { get; private set; }

        public void AddTemplate(IControllerTemplate template)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }
            _templates.Add(template);
        }

        public bool GetButtonDownById(int elementId)
        {
            return elementId >= 0 && elementId < Buttons.Count && Buttons[elementId].justPressed;
        }

        // The press shows at the start of the next frame and lasts that frame only.
        public void PressButton(int elementId)
        {
            if (elementId < 0 || elementId >= Buttons.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(elementId), "Joystick '" + name + "' has no button " + elementId + ".");
            }
            lock (_pendingSync)
            {
                _pendingPresses.Add(new KeyValuePair<int, long>(elementId, ReInput.NextPressSequence()));
            }
        }

        internal void Latch()
        {
            ClearPressed();
            lock (_pendingSync)
            {
                foreach (KeyValuePair<int, long> press in _pendingPresses)
                {
                    Buttons[press.Key].justPressed = true;
                    PressedThisFrame = true;
                    if (press.Value > LastPressSequence)
                    {
                        LastPressSequence = press.Value;
                    }
                }
                _pendingPresses.Clear();
            }
        }

        internal void ClearState()
        {
            ClearPressed();
            lock (_pendingSync)
            {
                _pendingPresses.Clear();
            }
        }

        private void ClearPressed()
        {
            foreach (Button button in Buttons)
            {
                button.justPressed = false;
            }
            PressedThisFrame = false;
        }
    }

    public interface IControllerTemplate
    {
        IList<IControllerTemplateElement> elements { get; }
    }

    public interface IControllerTemplateElement
    {
        string descriptiveName { get; }
    }

    public interface IControllerTemplateButton : IControllerTemplateElement
    {
        bool exists { get; }

        bool justPressed { get; }
    }

    public sealed class GamepadTemplate : IControllerTemplate
    {
        private readonly Joystick _joystick;
        private readonly List<IControllerTemplateElement> _elements = new List<IControllerTemplateElement>();
        private readonly ReadOnlyCollection<IControllerTemplateElement> _elementsView;

        public GamepadTemplate(Joystick joystick)
        {
            if (joystick == null)
            {
                throw new ArgumentNullException(nameof(joystick));
            }
            _joystick = joystick;
            _elementsView = _elements.AsReadOnly();
        }

        public IList<IControllerTemplateElement> elements
        {
            get
            {
                return _elementsView;
            }
        }

        public void AddButton(string descriptiveName, int elementId)
        {
            _elements.Add(new TemplateButton(_joystick, descriptiveName, elementId));
        }

        private sealed class TemplateButton : IControllerTemplateButton
        {
            private readonly Joystick _joystick;
            private readonly int _elementId;

            internal TemplateButton(Joystick joystick, string descriptiveName, int elementId)
            {
                _joystick = joystick;
                _elementId = elementId;
                this.descriptiveName = descriptiveName;
            }

            public string descriptiveName { get; }

            public bool exists
            {
                get
                {
                    return _elementId >= 0 && _elementId < _joystick.buttonCount;
                }
            }

            public bool justPressed
            {
                get
                {
                    return _joystick.GetButtonDownById(_elementId);
                }
            }
        }
    }
}
