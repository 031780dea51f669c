// Stand-in for the Unity Input System package: keyboard, mouse, no gamepad, and input actions bound to keys.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<TValue>
    {
        public abstract TValue ReadValue();
    }

    /// <summary>An axis of a device the host never moves (the mouse, the absent gamepad): it reads 0.</summary>
    public class AxisControl : InputControl<float>
    {
        public override float ReadValue() => 0f;
    }

    public class ButtonControl : AxisControl
    {
        internal bool held;
        private bool pressEvent, pressedNow, heldNow;

        public bool isPressed => heldNow;
        public bool wasPressedThisFrame => pressedNow;
        public override float ReadValue() => heldNow ? 1f : 0f;

        internal void Set(bool down)
        {
            if (down == held) return;
            held = down;
            if (down) pressEvent = true;
        }

        internal void Sample()
        {
            pressedNow = pressEvent;
            heldNow = held;
            pressEvent = false;
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();
        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape, LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        LeftArrow, RightArrow, UpArrow, DownArrow, NumpadEnter,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice { }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// The keyboard is always present here and is the same instance for the whole run; in the
        /// Input System, Keyboard.current is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        private Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key))) keys[key] = new KeyControl();
        }

        public KeyControl this[Key key] => keys[key];

        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl lKey => keys[Key.L];
        public KeyControl rKey => keys[Key.R];
        public KeyControl sKey => keys[Key.S];
        public KeyControl wKey => keys[Key.W];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl backspaceKey => keys[Key.Backspace];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];

        /// <summary>Stand-in: the host holds a key down or lets it go; the change is seen at the next frame.</summary>
        public void SetKey(Key key, bool down) => keys[key].Set(down);

        internal void ReleaseAll()
        {
            foreach (KeyControl k in keys.Values) { k.Set(false); k.Sample(); k.Sample(); }
        }

        internal void Sample()
        {
            foreach (KeyControl k in keys.Values) k.Sample();
        }
    }

    public abstract class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    /// <summary>No gamepad is attached: current is always null.</summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current => null;
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public Vector2Control leftStick { get; } = new Vector2Control();
    }

    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public class InputAction
    {
        private static readonly List<InputAction> all = new List<InputAction>();
        private readonly List<Key> buttons = new List<Key>();
        private readonly List<Key[]> composites = new List<Key[]>();
        private object lastValue;
        private bool active;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
            all.Add(this);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
            public InputActionPhase phase { get; internal set; }
            public TValue ReadValue<TValue>() where TValue : struct => action.ReadValue<TValue>();
        }

        /// <summary>Binds a key, as "&lt;Keyboard&gt;/j".</summary>
        public void AddBinding(string path) => buttons.Add(ParseKey(path));

        /// <summary>A 2D-vector composite of four keys (up, down, left, right).</summary>
        public void AddVector2Composite(string up, string down, string left, string right) =>
            composites.Add(new[] { ParseKey(up), ParseKey(down), ParseKey(left), ParseKey(right) });

        /// <summary>
        /// Only the text after the last slash is read, as a Key name in any case or as a number:
        /// "&lt;Keyboard&gt;/space" works, but a mouse or gamepad path throws ArgumentException,
        /// and "&lt;Keyboard&gt;/1" parses as Key value 1, which is Space; the Input System binds
        /// controls of any device.
        /// </summary>
        private static Key ParseKey(string path)
        {
            string keyName = path.Substring(path.LastIndexOf('/') + 1);
            return (Key)Enum.Parse(typeof(Key), keyName, true);
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            lastValue = null;
            active = false;
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            if (active)
            {
                active = false;
                canceled?.Invoke(new CallbackContext { action = this, phase = InputActionPhase.Canceled });
            }
        }

        public bool IsPressed() => enabled && Magnitude() > 0.5f;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            object value = typeof(TValue) == typeof(Vector2) ? (object)Vector2Value() : (object)Magnitude();
            // A type the action does not produce, such as int, gives default here; the Input
            // System throws when the requested value type does not match the control's.
            return value is TValue t ? t : default;
        }

        private Vector2 Vector2Value()
        {
            Vector2 v = Vector2.zero;
            Keyboard kb = Keyboard.current;
            // Composites are summed, then clipped to length 1: with WASD and the arrows bound, W
            // and the up arrow give (0,2), clipped to (0,1), and W with the down arrow cancels to
            // (0,0); the Input System instead resolves such a conflict by taking one control's
            // value.
            foreach (Key[] c in composites)
            {
                v += new Vector2((kb[c[3]].isPressed ? 1f : 0f) - (kb[c[2]].isPressed ? 1f : 0f),
                    (kb[c[0]].isPressed ? 1f : 0f) - (kb[c[1]].isPressed ? 1f : 0f));
            }
            return v.sqrMagnitude > 1f ? v.normalized : v;
        }

        private float Magnitude()
        {
            float m = Vector2Value().magnitude;
            foreach (Key k in buttons)
            {
                if (Keyboard.current[k].isPressed) m = 1f;
            }
            return m;
        }

        private void Evaluate()
        {
            if (!enabled) return;
            bool pressedThisFrame = false;
            foreach (Key k in buttons) pressedThisFrame |= Keyboard.current[k].wasPressedThisFrame;
            float magnitude = Magnitude();
            object value = composites.Count > 0 ? (object)Vector2Value() : magnitude;
            CallbackContext context = new CallbackContext { action = this };
            // Every action type, PassThrough included, goes through Started before Performed here;
            // a PassThrough action in the Input System skips Started and is only performed.
            if (!active && (magnitude > 0f || pressedThisFrame))
            {
                active = true;
                context.phase = InputActionPhase.Started;
                started?.Invoke(context);
                context.phase = InputActionPhase.Performed;
                performed?.Invoke(context);
            }
            else if (active && magnitude > 0f && type != InputActionType.Button && !value.Equals(lastValue))
            {
                context.phase = InputActionPhase.Performed;
                performed?.Invoke(context);
            }
            if (active && magnitude <= 0f)
            {
                active = false;
                context.phase = InputActionPhase.Canceled;
                canceled?.Invoke(context);
            }
            lastValue = value;
        }

        internal static void UpdateAll()
        {
            foreach (InputAction action in all.ToArray()) action.Evaluate();
        }

        internal static void Clear() => all.Clear();
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action)
        {
            InputActionReference reference = CreateInstance<InputActionReference>();
            reference.action = action;
            reference.name = action.name;
            return reference;
        }
    }

    /// <summary>Stand-in: the input update the player loop runs at the start of each frame.</summary>
    internal static class InputState
    {
        internal static void Update()
        {
            Keyboard.current.Sample();
            Mouse.current.leftButton.Sample();
            InputAction.UpdateAll();
        }

        internal static void Reset()
        {
            Keyboard.current.ReleaseAll();
            InputAction.Clear();
        }
    }
}
