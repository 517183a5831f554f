// Stand-in for the host (Rewired): players, joysticks with buttons and templates, and per-frame "just pressed" state.
using System.Collections.Generic;
using System.Linq;

namespace Rewired
{
    public enum ControllerType
    {
        Joystick
    }

    public static class ReInput
    {
        /// <summary>
        /// This is always true in the stub; in Rewired, isReady is false until the Rewired input
        /// manager has initialized.
        /// </summary>
        public static bool isReady => true;

        public static ControllerHelper controllers { get; } = new ControllerHelper();

        public static PlayerHelper players { get; } = new PlayerHelper();

        /// <summary>
        /// Called by the frame loop at the start of every frame: presses made since the last frame
        /// become "just pressed" for this frame, and last frame's are cleared.
        /// </summary>
        internal static void OnFrameStart()
        {
            foreach (Joystick joystick in controllers.Joysticks)
            {
                joystick.Latch();
            }
            foreach (Player player in players.All)
            {
                player.controllers.NoteActivity();
            }
        }

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> _joysticks = new List<Joystick>();

            public IList<Joystick> Joysticks => _joysticks;

            public void AddJoystick(Joystick joystick) => _joysticks.Add(joystick);

            /// <summary>A disconnected joystick leaves every player too, and is no one's last active controller.</summary>
            public void RemoveJoystick(Joystick joystick)
            {
                _joysticks.Remove(joystick);
                foreach (Player player in players.All)
                {
                    player.controllers.Remove(joystick);
                }
            }
        }

        public sealed class PlayerHelper
        {
            private readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();

            internal IEnumerable<Player> All => _players.Values;

            /// <summary>
            /// An unknown id creates a new player in this stub, whereas Rewired returns null for a
            /// player id that does not exist.
            /// </summary>
            public Player GetPlayer(int playerId)
            {
                if (!_players.TryGetValue(playerId, out Player player))
                {
                    player = new Player();
                    _players[playerId] = player;
                }
                return player;
            }
        }
    }

    public class Player
    {
        private readonly Dictionary<int, List<int>> _actionElements = new Dictionary<int, List<int>>();

        public ControllerHelper controllers { get; } = new ControllerHelper();

        /// <summary>The host maps an action to a joystick button; there are no default maps.</summary>
        public void MapAction(int actionId, int elementId)
        {
            if (!_actionElements.TryGetValue(actionId, out List<int> elements))
            {
                elements = new List<int>();
                _actionElements[actionId] = elements;
            }
            elements.Add(elementId);
        }

        public bool GetButtonDown(int actionId)
        {
            return _actionElements.TryGetValue(actionId, out List<int> elements)
                && controllers.Joysticks.Any(j => elements.Any(j.GetButtonDownById));
        }

        public sealed class ControllerHelper
        {
            private Joystick _lastActive;

            public IList<Joystick> Joysticks { get; } = new List<Joystick>();

            public void AddController(Joystick joystick) => Joysticks.Add(joystick);

            /// <summary>The joystick of this player whose button was pressed most recently.</summary>
            public Controller GetLastActiveController() => _lastActive;

            internal void NoteActivity()
            {
                Joystick active = Joysticks.FirstOrDefault(j => j.Buttons.Any(b => b.justPressed));
                if (active != null) _lastActive = active;
            }

            internal void Remove(Joystick joystick)
            {
                Joysticks.Remove(joystick);
                if (_lastActive == joystick) _lastActive = null;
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
        protected Controller(ControllerType type, string name, string hardwareName, string[] buttonNames)
        {
            this.type = type;
            this.name = name;
            this.hardwareName = hardwareName;
            Buttons = buttonNames.Select((n, i) => new Button(new ControllerElementIdentifier(i, n))).ToList();
        }

        public ControllerType type { get; }
        public string name { get; }
        public string hardwareName { get; }
        public IList<Button> Buttons { get; }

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

    /// <summary>Button i has element id i and the i-th name.</summary>
    public sealed class Joystick : Controller
    {
        private readonly HashSet<int> _pending = new HashSet<int>();

        public Joystick(string name, string hardwareName, params string[] buttonNames)
            : base(ControllerType.Joystick, name, hardwareName, buttonNames)
        {
        }

        public int buttonCount => Buttons.Count;
        public int templateCount => Templates.Count;
        public IList<IControllerTemplate> Templates { get; } = new List<IControllerTemplate>();

        public void AddTemplate(IControllerTemplate template) => Templates.Add(template);

        public bool GetButtonDownById(int elementId) => elementId >= 0 && elementId < Buttons.Count && Buttons[elementId].justPressed;

        /// <summary>The host presses a button; it is just pressed during the next frame only.</summary>
        public void PressButton(int elementId) => _pending.Add(elementId);

        internal void Latch()
        {
            for (int i = 0; i < Buttons.Count; i++)
            {
                Buttons[i].justPressed = _pending.Contains(i);
            }
            _pending.Clear();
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

    /// <summary>A gamepad layout: descriptive button names over a joystick's elements.</summary>
    public sealed class GamepadTemplate : IControllerTemplate
    {
        private readonly Joystick _joystick;

        public GamepadTemplate(Joystick joystick)
        {
            _joystick = joystick;
        }

        public IList<IControllerTemplateElement> elements { get; } = new List<IControllerTemplateElement>();

        public void AddButton(string descriptiveName, int elementId) => elements.Add(new TemplateButton(_joystick, descriptiveName, elementId));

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
            public bool exists => _elementId >= 0 && _elementId < _joystick.buttonCount;
            public bool justPressed => _joystick.GetButtonDownById(_elementId);
        }
    }
}
