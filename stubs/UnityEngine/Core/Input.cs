// Stand-in for UnityEngine.Input, Touch, TouchPhase and KeyCode (Unity engine), written from the game's calls.
using System;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271, Menu = 319 }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>
    /// No touch screen: a key pressed on the console (when stdin is a terminal) is a key press for that
    /// frame, and any key but Escape also stands for a tap (one touch that begins).
    /// </summary>
    public static class Input
    {
        private static bool consoleUsable = true;
        private static KeyCode keyDown;
        private static bool keyPressed;
        private static bool tapped;

        public static bool anyKey => keyPressed;
        public static bool anyKeyDown => keyPressed;
        public static int touchCount => tapped ? 1 : 0;
        public static Vector3 mousePosition => Vector3.zero;

        public static bool GetKeyDown(KeyCode key) => keyPressed && keyDown == key;

        public static Touch GetTouch(int index)
        {
            if (!tapped || index != 0) throw new ArgumentException("Index out of bounds.");
            return new Touch { position = Vector2.zero, phase = TouchPhase.Began };
        }

        internal static void Poll()
        {
            keyPressed = tapped = false;
            keyDown = KeyCode.None;
            if (!consoleUsable) return;
            try
            {
                if (Console.IsInputRedirected || !Console.KeyAvailable) return;
                ConsoleKeyInfo info = Console.ReadKey(true);
                keyPressed = true;
                switch (info.Key)
                {
                    case ConsoleKey.Escape: keyDown = KeyCode.Escape; break;
                    case ConsoleKey.Enter: keyDown = KeyCode.Return; break;
                    case ConsoleKey.Backspace: keyDown = KeyCode.Backspace; break;
                    case ConsoleKey.Tab: keyDown = KeyCode.Tab; break;
                    case ConsoleKey.Spacebar: keyDown = KeyCode.Space; break;
                }
                tapped = keyDown != KeyCode.Escape;
            }
            catch (InvalidOperationException)
            {
                consoleUsable = false;
            }
        }

        internal static void Reset()
        {
            keyPressed = tapped = false;
            keyDown = KeyCode.None;
        }
    }
}
