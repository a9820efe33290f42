// Stand-in for InControl: input devices, player actions and action sets (state set by the host).
namespace InControl
{
    /// <summary>An input device (a game pad); null means keyboard and mouse.</summary>
    public class InputDevice
    {
        public string Name { get; set; } = "";
    }

    /// <summary>A one-axis control: pressed or not.</summary>
    public class OneAxisInputControl
    {
        /// <summary>Whether the control is held; set by the host's input (e.g. a bot).</summary>
        public bool IsPressed { get; set; }
    }

    /// <summary>A named action of a player.</summary>
    public class PlayerAction : OneAxisInputControl
    {
        public PlayerAction(string name, PlayerActionSet owner)
        {
            Name = name;
            Owner = owner;
        }

        public string Name { get; }
        public PlayerActionSet Owner { get; }
    }

    /// <summary>The actions of one player and the device bound to them.</summary>
    public abstract class PlayerActionSet
    {
        public InputDevice Device { get; set; }

        protected PlayerAction CreatePlayerAction(string name) => new PlayerAction(name, this);
    }
}
