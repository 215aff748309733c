// Stand-in for UnityEngine (runtime services): Time, Input with KeyCode, Cursor, Screen, Debug, Application, PlayerPrefs, inspector attributes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Emulates UnityEngine services for a host loop. Time.Advance adds scaled and unscaled frame
    /// time. The host queues keys, text and mouse events through the Host methods, and
    /// Input.BeginFrame moves them into the held and down sets read during that frame. PlayerPrefs
    /// loads a JSON file under HostLoop.GameDir on first use.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        // Like Unity's, the wall clock since the start, not the sum of the frame steps.
        static readonly Stopwatch sinceStart = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)sinceStart.Elapsed.TotalSeconds;
        public static int frameCount => HostLoop.FrameCount;
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
    }

    public enum IMECompositionMode { Auto, On, Off }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new(), qPress = new(), qHold = new(), qRelease = new();
        static string qType = "";
        static Vector3 pos, lastPos, qPos;
        public static string inputString { get; private set; } = "";
        public static Vector3 mousePosition => pos;
        /// <summary>
        /// This is never assigned, so it and the "Mouse ScrollWheel" axis always read zero.
        /// </summary>
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool anyKeyDown => down.Count > 0;
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static string compositionString => "";
        public static Vector2 compositionCursorPos { get; set; }

        public static void HostPress(KeyCode key)
        {
            qPress.Add(key);
            // Wie Unity: Return und Backspace erscheinen auch in inputString.
            if (key is KeyCode.Return or KeyCode.KeypadEnter) qType += "\n";
            else if (key == KeyCode.Backspace) qType += "\b";
        }
        public static void HostHold(KeyCode key) => qHold.Add(key);
        public static void HostRelease(KeyCode key) => qRelease.Add(key);
        public static void HostType(string text) => qType += text;
        public static void HostMouse(int button) => qPress.Add(KeyCode.Mouse0 + button);
        public static void HostMouseAt(float x, float y) => qPos = new Vector3(x, y, 0);

        static readonly HashSet<KeyCode> stay = new(), once = new();
        internal static void BeginFrame()
        {
            down.Clear();
            foreach (var k in once) if (!stay.Contains(k)) held.Remove(k);
            once.Clear();
            foreach (var k in qRelease) { stay.Remove(k); held.Remove(k); }
            foreach (var k in qHold) { stay.Add(k); if (held.Add(k)) down.Add(k); }
            foreach (var k in qPress) if (held.Add(k)) { down.Add(k); once.Add(k); }
            qPress.Clear(); qHold.Clear(); qRelease.Clear();
            inputString = qType; qType = "";
            lastPos = pos; pos = qPos;
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis name not listed gives 0 here, where Unity throws an ArgumentException for an
        /// axis that is not set up.
        /// </summary>
        public static float GetAxisRaw(string axis) => axis switch
        {
            "Horizontal" => (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f),
            "Vertical" => (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f),
            "Mouse X" => (pos.x - lastPos.x) * 0.1f,
            "Mouse Y" => (pos.y - lastPos.y) * 0.1f,
            "Mouse ScrollWheel" => mouseScrollDelta.y,
            _ => 0f
        };
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and report the real window; here they are
        /// settable and start at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        static void Write(string level, object m) => Console.WriteLine(level == null ? $"{m}" : $"{level}: {m}");
        public static void Log(object message) => Write(null, message);
        /// <summary>
        /// The context object is ignored here.
        /// </summary>
        public static void Log(object message, Object context) => Write(null, message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception", exception);
    }

    public static class Application
    {
        public static string persistentDataPath => Path.Combine(HostLoop.GameDir, "persistent");
        public static string dataPath => Path.Combine(HostLoop.GameDir, "Game_Data");
        /// <summary>
        /// Unity's version and unityVersion are read-only; here they are settable with fixed
        /// defaults.
        /// </summary>
        public static string version { get; set; } = "1.0";
        public static string unityVersion { get; set; } = "6000.0.0f1";
        /// <summary>
        /// OpenURL and Quit only print a line here, while Unity opens the address and ends the
        /// player.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[Application] OpenURL " + url);
        public static void Quit() => Console.WriteLine("[Application] Quit");
    }

    // Kept in <game dir>/playerprefs.json, written on each set and on Save.
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> data;
        static string File => Path.Combine(HostLoop.GameDir, "playerprefs.json");
        internal static void Reload() => data = null;
        static Dictionary<string, JsonElement> D
        {
            get
            {
                if (data != null) return data;
                try { data = System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File)) : null; } catch (Exception) { }
                return data ??= new();
            }
        }
        static void Put(string key, object v) { D[key] = JsonSerializer.SerializeToElement(v); Save(); }
        public static void SetString(string key, string value) => Put(key, value);
        public static void SetInt(string key, int value) => Put(key, value);
        public static int GetInt(string key, int defaultValue = 0) => D.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : defaultValue;
        public static string GetString(string key, string defaultValue = "") => D.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static void Save()
        {
            Directory.CreateDirectory(HostLoop.GameDir);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(D));
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;
        public RequireComponent(Type requiredComponent) { types = new[] { requiredComponent }; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { types = new[] { requiredComponent, requiredComponent2 }; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, DoubleQuote = 34,
        Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43,
        Comma = 44, Minus = 45, Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon, Less, Equals, Greater, Question, At, LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe, RightCurlyBracket, Tilde, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide,
        KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightMeta = 309, RightCommand = 309, RightApple = 309, LeftMeta = 310, LeftCommand = 310, LeftApple = 310, LeftWindows = 311,
        RightWindows = 312, AltGr = 313, Help = 315, Print, SysReq, Break, Menu,
        WheelUp = 321, WheelDown, Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }
}
