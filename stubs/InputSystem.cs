// Stand-in for Unity's Input System package (UnityEngine.InputSystem with its Controls, LowLevel and
// EnhancedTouch namespaces): plain working replacement so the game's scripts build and run outside
// Unity. Keyboard, mouse and touchscreen are devices whose state the host sets (or which it removes,
// as a device without them); InputAction reads them through keyboard and mouse bindings.
//
// Per frame: a host change waits on its device and lands in the first frame (Time.frameCount) that
// reads the device, stamped with that frame, as Unity's input update applies queued events before
// the frame's scripts run. So wasPressedThisFrame is true in that one frame, and a mouse delta or
// scroll lasts that one frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    // Host side: fresh devices (nothing held, no touches) and EnhancedTouch off, for a fresh world.
    public static class InputHost
    {
        public static void Reset()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Touchscreen.current = new Touchscreen();
            EnhancedTouchSupport.Disable();
        }
    }

    public static class InputSystem
    {
        // As unplugging it: the device is no longer current (Mouse.current is null with no mouse).
        public static void RemoveDevice(InputDevice device)
        {
            if (Keyboard.current == device) Keyboard.current = null;
            if (Mouse.current == device) Mouse.current = null;
            if (Touchscreen.current == device) Touchscreen.current = null;
        }
    }

    public abstract class InputDevice
    {
        private readonly List<Action<int>> pending = new List<Action<int>>();
        private int syncedFrame = int.MinValue;

        protected void Queue(Action<int> change)
        {
            pending.Add(change);
        }

        // Applies the waiting host changes once per frame, before anything of that frame is read.
        internal void Sync()
        {
            int frame = Time.frameCount;
            if (frame == syncedFrame)
                return;
            syncedFrame = frame;
            BeginFrame();
            foreach (var change in pending)
                change(frame);
            pending.Clear();
        }

        protected virtual void BeginFrame()
        {
        }
    }

    public abstract class InputControl
    {
        internal readonly InputDevice device;

        internal InputControl(InputDevice device)
        {
            this.device = device;
        }
    }

    // Only the keys the game's bindings name; control paths name them in lower camel case
    // ("<Keyboard>/space", "<Keyboard>/leftShift", "<Keyboard>/w").
    public enum Key
    {
        Space,
        A, D, E, S, W,
        LeftShift,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control))
                {
                    control = new KeyControl(this);
                    keys[key] = control;
                }
                return control;
            }
        }

        // Host side: hold or release a key.
        public void SetKey(Key key, bool down)
        {
            var control = this[key];
            Queue(frame => control.Apply(down, frame));
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; } = new Mouse();

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }

        public Mouse()
        {
            leftButton = new ButtonControl(this);
            rightButton = new ButtonControl(this);
            position = new Vector2Control(this);
            delta = new Vector2Control(this);
            scroll = new Vector2Control(this);
        }

        // Host side: hold or release a button.
        public void SetButton(MouseButton button, bool down)
        {
            var control = button == MouseButton.Left ? leftButton : rightButton;
            Queue(frame => control.Apply(down, frame));
        }

        // Host side: the pointer position in screen pixels; it stays.
        public void SetPosition(Vector2 value)
        {
            Queue(frame => position.value = value);
        }

        // Host side: the movement in pixels of the next frame only.
        public void SetDelta(Vector2 value)
        {
            Queue(frame => delta.value = value);
        }

        // Host side: the wheel movement of the next frame only (y: up positive).
        public void SetScroll(Vector2 value)
        {
            Queue(frame => scroll.value = value);
        }

        protected override void BeginFrame()
        {
            delta.value = Vector2.zero;
            scroll.value = Vector2.zero;
        }
    }

    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary,
    }

    public class Touchscreen : InputDevice
    {
        private readonly List<TouchControl> slots = new List<TouchControl>();

        public static Touchscreen current { get; internal set; } = new Touchscreen();

        // Ten touch slots, as on Unity's touchscreen; a free slot is not pressed.
        public IReadOnlyList<TouchControl> touches => slots;

        public Touchscreen()
        {
            for (int i = 0; i < 10; i++)
                slots.Add(new TouchControl(this));
        }

        // Host side: a finger goes down (use ids from 1; a free slot reads 0).
        public void BeginTouch(int touchId, Vector2 position)
        {
            Queue(frame =>
            {
                var slot = slots.Find(s => s.phase == TouchPhase.None);
                if (slot == null)
                    return;
                slot.touchId.value = touchId;
                slot.position.value = position;
                slot.delta.value = Vector2.zero;
                slot.press.Apply(true, frame);
                slot.phase = TouchPhase.Began;
            });
        }

        // Host side: a held finger moves to a new position.
        public void MoveTouch(int touchId, Vector2 position)
        {
            Queue(frame =>
            {
                var slot = FindHeld(touchId);
                if (slot == null)
                    return;
                slot.delta.value += position - slot.position.value;
                slot.position.value = position;
                if (slot.phase != TouchPhase.Began)
                    slot.phase = TouchPhase.Moved;
            });
        }

        // Host side: a held finger lifts.
        public void EndTouch(int touchId)
        {
            Queue(frame =>
            {
                var slot = FindHeld(touchId);
                if (slot == null)
                    return;
                slot.press.Apply(false, frame);
                slot.phase = TouchPhase.Ended;
            });
        }

        private TouchControl FindHeld(int touchId)
        {
            return slots.Find(s => s.touchId.value == touchId && s.press.pressed);
        }

        // A touch that ended last frame frees its slot; a held one is stationary until it moves.
        protected override void BeginFrame()
        {
            foreach (var slot in slots)
            {
                slot.delta.value = Vector2.zero;
                if (slot.phase == TouchPhase.Ended || slot.phase == TouchPhase.Canceled)
                {
                    slot.phase = TouchPhase.None;
                    slot.touchId.value = 0;
                }
                else if (slot.phase == TouchPhase.Began || slot.phase == TouchPhase.Moved)
                {
                    slot.phase = TouchPhase.Stationary;
                }
            }
        }

        internal List<TouchControl> ReadSlots()
        {
            Sync();
            return slots;
        }
    }

    public enum InputActionType
    {
        Value,
        Button,
    }

    // An action reads its bindings' controls on the current devices. A value action gives the bound
    // control (or composite) with the largest magnitude; it counts as pressed from 0.5 on, as with
    // Unity's default press point. A disabled action reads its default value and is not pressed.
    public class InputAction
    {
        private sealed class Binding
        {
            public string path;
            public List<(string part, string path)> parts;
        }

        private readonly List<Binding> bindings = new List<Binding>();

        public string name { get; }
        public bool enabled { get; private set; }

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null)
                AddBindingPath(binding);
        }

        public void Enable()
        {
            enabled = true;
        }

        public void Disable()
        {
            enabled = false;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (typeof(TValue) == typeof(Vector2))
                return (TValue)(object)(enabled ? ReadVector() : Vector2.zero);
            if (typeof(TValue) == typeof(float))
                return (TValue)(object)(enabled ? ReadActuation() : 0f);
            throw new InvalidOperationException(
                $"Cannot read value of type '{typeof(TValue).Name}' from action '{name}'");
        }

        public bool IsPressed()
        {
            return enabled && ReadActuation() >= 0.5f;
        }

        // Pressed now, and one of its bound buttons went down in this frame.
        public bool WasPressedThisFrame()
        {
            if (!IsPressed())
                return false;
            foreach (var binding in bindings)
            {
                foreach (string path in Paths(binding))
                {
                    if (FindControl(path) is ButtonControl button && button.wasPressedThisFrame)
                        return true;
                }
            }
            return false;
        }

        internal void AddBindingPath(string path)
        {
            bindings.Add(new Binding { path = path });
        }

        internal List<(string part, string path)> AddComposite(string composite)
        {
            if (!string.Equals(composite, "2DVector", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"Composite '{composite}' is not supported by the stand-in");
            var binding = new Binding { parts = new List<(string part, string path)>() };
            bindings.Add(binding);
            return binding.parts;
        }

        private static IEnumerable<string> Paths(Binding binding)
        {
            if (binding.parts == null)
                return new[] { binding.path };
            return binding.parts.ConvertAll(p => p.path);
        }

        private Vector2 ReadVector()
        {
            Vector2 best = Vector2.zero;
            foreach (var binding in bindings)
            {
                Vector2 value = ReadBinding(binding);
                if (value.sqrMagnitude > best.sqrMagnitude)
                    best = value;
            }
            return best;
        }

        private float ReadActuation()
        {
            float best = 0f;
            foreach (var binding in bindings)
                best = Mathf.Max(best, ReadBinding(binding).magnitude);
            return best;
        }

        // A button reads as (0 or 1, 0); a 2D vector composite as (right - left, up - down),
        // normalized like Unity's default digital mode.
        private static Vector2 ReadBinding(Binding binding)
        {
            if (binding.parts == null)
            {
                var control = FindControl(binding.path);
                if (control is ButtonControl button)
                    return new Vector2(button.isPressed ? 1f : 0f, 0f);
                if (control is Vector2Control vector)
                    return vector.ReadValue();
                return Vector2.zero;
            }

            float up = 0f, down = 0f, left = 0f, right = 0f;
            foreach (var (part, path) in binding.parts)
            {
                bool pressed = FindControl(path) is ButtonControl button && button.isPressed;
                if (!pressed)
                    continue;
                switch (part.ToLowerInvariant())
                {
                    case "up": up = 1f; break;
                    case "down": down = 1f; break;
                    case "left": left = 1f; break;
                    case "right": right = 1f; break;
                }
            }
            return new Vector2(right - left, up - down).normalized;
        }

        // Control paths the stand-in knows: "<Keyboard>/" and a key ("w", "space", "leftShift",
        // "upArrow"), "<Mouse>/" and leftButton or delta. Any other path binds nothing, as a
        // binding to a device that is not there.
        private static InputControl FindControl(string path)
        {
            int slash = path.IndexOf('/');
            if (slash < 0)
                return null;
            string device = path.Substring(0, slash);
            string control = path.Substring(slash + 1);

            if (device == "<Keyboard>" && Keyboard.current != null)
            {
                if (control.Length > 0 && !char.IsDigit(control[0]) && Enum.TryParse(control, true, out Key key))
                    return Keyboard.current[key];
            }
            else if (device == "<Mouse>" && Mouse.current != null)
            {
                switch (control)
                {
                    case "leftButton": return Mouse.current.leftButton;
                    case "delta": return Mouse.current.delta;
                }
            }
            return null;
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> actions = new List<InputAction>();

        public InputActionMap(string name)
        {
        }

        public void Enable()
        {
            foreach (var action in actions)
                action.Enable();
        }

        public void Disable()
        {
            foreach (var action in actions)
                action.Disable();
        }
    }

    public static class InputActionSetupExtensions
    {
        public struct CompositeSyntax
        {
            private readonly List<(string part, string path)> parts;

            internal CompositeSyntax(List<(string part, string path)> parts)
            {
                this.parts = parts;
            }

            public CompositeSyntax With(string name, string binding)
            {
                parts.Add((name, binding));
                return this;
            }
        }

        public static InputAction AddAction(this InputActionMap map, string name,
            InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, binding);
            map.actions.Add(action);
            return action;
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            return new CompositeSyntax(action.AddComposite(composite));
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum MouseButton
    {
        Left,
        Right,
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool pressed;
        private int pressFrame = int.MinValue;

        internal ButtonControl(InputDevice device) : base(device)
        {
        }

        public bool isPressed
        {
            get { device.Sync(); return pressed; }
        }

        public bool wasPressedThisFrame
        {
            get { device.Sync(); return pressFrame == Time.frameCount; }
        }

        internal void Apply(bool down, int frame)
        {
            if (down == pressed)
                return;
            pressed = down;
            if (down)
                pressFrame = frame;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device) : base(device)
        {
        }
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;

        internal Vector2Control(InputDevice device) : base(device)
        {
        }

        public Vector2 ReadValue()
        {
            device.Sync();
            return value;
        }
    }

    public class IntegerControl : InputControl
    {
        internal int value;

        internal IntegerControl(InputDevice device) : base(device)
        {
        }

        public int ReadValue()
        {
            device.Sync();
            return value;
        }
    }

    public class TouchControl : InputControl
    {
        internal TouchPhase phase;

        public IntegerControl touchId { get; }
        public ButtonControl press { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }

        internal TouchControl(InputDevice device) : base(device)
        {
            touchId = new IntegerControl(device);
            press = new ButtonControl(device);
            position = new Vector2Control(device);
            delta = new Vector2Control(device);
        }
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }

        public static void Enable()
        {
            enabled = true;
        }

        public static void Disable()
        {
            enabled = false;
        }
    }

    // One finger on Touchscreen.current: held ones, and those that ended in this frame.
    public struct Touch
    {
        public int touchId { get; private set; }
        public TouchPhase phase { get; private set; }
        public Vector2 screenPosition { get; private set; }

        public static IReadOnlyList<Touch> activeTouches
        {
            get
            {
                if (!EnhancedTouchSupport.enabled)
                    throw new InvalidOperationException(
                        "EnhancedTouch API is not enabled; call EnhancedTouchSupport.Enable()");
                var result = new List<Touch>();
                if (Touchscreen.current == null)
                    return result;
                foreach (var slot in Touchscreen.current.ReadSlots())
                {
                    if (slot.phase == TouchPhase.None)
                        continue;
                    result.Add(new Touch
                    {
                        touchId = slot.touchId.value,
                        phase = slot.phase,
                        screenPosition = slot.position.value,
                    });
                }
                return result;
            }
        }
    }
}
