// Stand-in for the Input System package (UnityEngine.InputSystem): Keyboard.current with named keys,
// InputAction/InputActionMap bound to keyboard paths like "<Keyboard>/space". The host presses keys.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        static Keyboard s_Current;
        static bool s_Hooked;
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        public static Keyboard current
        {
            get
            {
                Hook();
                // current is made on first access and is never null here, while the Input System
                // gives null when no keyboard is connected.
                return s_Current ??= new Keyboard();
            }
        }

        public KeyControl leftArrowKey => this["leftArrow"];
        public KeyControl rightArrowKey => this["rightArrow"];

        /// <summary>The key with this control name ("space", "leftArrow", "a"...), made on first use.</summary>
        public KeyControl this[string keyName]
        {
            get
            {
                // Any name makes a new key here, while the Input System's indexer throws for a
                // control the keyboard does not have.
                if (!keys.TryGetValue(keyName, out var key))
                    keys[keyName] = key = new KeyControl(keyName);
                return key;
            }
        }

        /// <summary>Host: holds the key down for the next frame (pressed this frame, released at its end).</summary>
        public static void Press(string keyName)
        {
            var key = current[keyName.Substring(keyName.LastIndexOf('/') + 1)];
            key.isPressed = true;
            key.wasPressedThisFrame = true;
        }

        internal static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            Engine.FrameStart += InputAction.RaisePerformed;
            Engine.FrameEnd += () =>
            {
                if (s_Current == null) return;
                foreach (var key in s_Current.keys.Values)
                    key.isPressed = key.wasPressedThisFrame = false;
            };
            Engine.Resetting += () =>
            {
                s_Current = null;
                InputAction.s_Enabled.Clear();
            };
        }
    }

    public enum InputActionType { Value, Button, PassThrough }

    public class InputAction
    {
        internal static readonly List<InputAction> s_Enabled = new List<InputAction>();
        readonly List<string> bindings = new List<string>();

        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
        }

        /// <summary>
        /// type is ignored in this stub, while the Input System uses it to decide how an action's
        /// phases and value are driven.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;

        /// <summary>A keyboard binding path such as "&lt;Keyboard&gt;/space".</summary>
        public void AddBinding(string path) { bindings.Add(path); }

        public void Enable()
        {
            Keyboard.Hook();
            if (enabled) return;
            enabled = true;
            s_Enabled.Add(this);
        }

        public void Disable()
        {
            enabled = false;
            s_Enabled.Remove(this);
        }

        // Each frame: performed for every enabled action whose key went down this frame.
        internal static void RaisePerformed()
        {
            foreach (var action in s_Enabled.ToArray())
            {
                if (!action.enabled) continue;
                foreach (var path in action.bindings)
                {
                    // Only keyboard paths are honoured here, and only performed is raised, never
                    // started or canceled as in the Input System.
                    if (!path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase)) continue;
                    if (Keyboard.current[path.Substring(path.IndexOf('/') + 1)].wasPressedThisFrame)
                    {
                        action.performed?.Invoke(new CallbackContext { action = action });
                        break;
                    }
                }
            }
        }
    }

    public class InputActionMap
    {
        readonly List<InputAction> actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionName)
        {
            return actions.Find(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
        }

        public void Enable()
        {
            enabled = true;
            foreach (var action in actions) action.Enable();
        }

        public void Disable()
        {
            enabled = false;
            foreach (var action in actions) action.Disable();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal KeyControl(string name) { this.name = name; }

        public string name { get; }
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }
}
