// Stand-in for the Unity engine (UnityEngine.dll): time, screen, cursor, keyboard and GUI events, and
// the player loop that calls Update and OnGUI. No engine source was used.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        // The engine sets these from the window; here the host's part may set another size.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        PageUp = 280,
        PageDown = 281,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key)
        {
            return Held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return Pressed.Contains(key);
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        KeyDown = 4,
        Repaint = 7,
        Used = 12
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        // The press point in screen pixels. The engine hands it out through the inverse of GUI.matrix,
        // in the units that the GUI draws in.
        internal Vector2 ScreenMouse;

        public EventType type { get; set; }
        public Vector2 mousePosition => new Vector2(ScreenMouse.x / GUI.matrix.m00, ScreenMouse.y / GUI.matrix.m11);
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public EventModifiers modifiers { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    /// <summary>
    /// The stand-in's own entry, which the engine's API has no counterpart for: the host's part empties
    /// the world, queues the next frame's input, runs frames and reads what the GUI drew in the last one.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Event> _queued = new List<Event>();
        private static readonly List<KeyCode> _held = new List<KeyCode>();
        private static Vector2 _mouse;

        /// <summary>What the last frame's Repaint drew, in drawing order and screen pixels.</summary>
        public static readonly List<Drawing> Drawn = new List<Drawing>();

        public static void Reset()
        {
            foreach (Object obj in Object.Live.ToArray()) Object.Destroy(obj);
            Time.unscaledTime = 0f;
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            _queued.Clear();
            _held.Clear();
            _mouse = new Vector2(0f, 0f);
            Drawn.Clear();
        }

        /// <summary>Queues a key press for the next frame, with the given modifier keys held during it.</summary>
        public static void Press(KeyCode key, params KeyCode[] held)
        {
            EventModifiers modifiers = EventModifiers.None;
            foreach (KeyCode modifier in held)
            {
                _held.Add(modifier);
                if (modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift) modifiers |= EventModifiers.Shift;
                if (modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl) modifiers |= EventModifiers.Control;
                if (modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt) modifiers |= EventModifiers.Alt;
            }
            _queued.Add(new Event { type = EventType.KeyDown, keyCode = key, modifiers = modifiers });
        }

        /// <summary>Queues a left mouse press for the next frame at a screen point, top-left origin as GUI reads it.</summary>
        public static void Click(float x, float y)
        {
            _queued.Add(new Event { type = EventType.MouseDown, ScreenMouse = new Vector2(x, y), button = 0 });
        }

        public static void Frame(float seconds = 0.25f)
        {
            Time.unscaledTime += seconds;
            foreach (Event queued in _queued.Where(queued => queued.type == EventType.KeyDown)) Input.Pressed.Add(queued.keyCode);
            Input.Held.UnionWith(_held);
            Input.Held.UnionWith(Input.Pressed);
            List<MonoBehaviour> behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour.isActiveAndEnabled) behaviour.Call("Update");

            foreach (Event queued in _queued)
            {
                if (queued.type == EventType.MouseDown) _mouse = queued.ScreenMouse;
                else queued.ScreenMouse = _mouse;
                Gui(behaviours, queued);
            }
            Drawn.Clear();
            Gui(behaviours, new Event { type = EventType.Repaint, ScreenMouse = _mouse });
            _queued.Clear();
            _held.Clear();
            Input.Held.Clear();
            Input.Pressed.Clear();
        }

        private static void Gui(List<MonoBehaviour> behaviours, Event e)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.isActiveAndEnabled) continue;
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                GUI.tooltip = "";
                Event.current = e;
                behaviour.Call("OnGUI");
            }
            Event.current = null;
        }
    }
}
