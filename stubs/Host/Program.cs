// The start: plays BepInEx's chainloader (loads the plug-ins by path) and the game's frame loop, driven by commands on standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Stubs;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Stubs.Host;

public static class Program
{
    private const float FrameSeconds = 1f / 60f;

    private static int Main(string[] args)
    {
        string gameDir = null, name = "Climber";
        ulong steamId = 76561190000000001UL;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--game-dir": gameDir = args[i + 1]; break;
                case "--steam-id": steamId = ulong.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--name": name = args[i + 1]; break;
                default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
            }
        }
        if (gameDir == null)
        {
            Console.Error.WriteLine("usage: Host --game-dir DIR [--steam-id N] [--name NAME]");
            return 2;
        }

        Start(gameDir, steamId, name);
        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double waitUntil = 0;
        while (true)
        {
            if (clock.Elapsed.TotalSeconds >= waitUntil)
            {
                if (commands.IsCompleted) break;
                if (commands.TryTake(out var line))
                {
                    var parts = line.Trim().Split(' ', 2);
                    if (parts[0] == "quit") break;
                    if (parts[0] == "wait")
                    {
                        waitUntil = clock.Elapsed.TotalSeconds + double.Parse(parts[1], CultureInfo.InvariantCulture);
                        continue;
                    }
                    if (parts[0].Length > 0) Console.WriteLine("> " + line.Trim() + Environment.NewLine + Run(parts[0], parts.Length > 1 ? parts[1] : ""));
                }
            }
            double frameStart = clock.Elapsed.TotalSeconds;
            HostLoop.Frame(FrameSeconds);
            int rest = (int)((FrameSeconds - (clock.Elapsed.TotalSeconds - frameStart)) * 1000);
            if (rest > 0) Thread.Sleep(rest);
        }
        return 0;
    }

    /// <summary>Sets the stand-ins up, loads the plug-ins as BepInEx's chainloader does and opens the Title scene.</summary>
    public static void Start(string gameDir, ulong steamId, string name)
    {
        gameDir = Path.GetFullPath(gameDir);
        Directory.CreateDirectory(gameDir);
        HostLoop.GameDir = gameDir;
        Paths.HostSetGameDir(gameDir);
        Steamworks.SteamUser.HostSteamId = steamId;
        PhotonNetwork.NickName = name;
        PhotonNetwork.HostInstall();
        GameHost.Install();

        // Files are taken in discovery order, with RankedPeak.dll from the host's own folder
        // first. BepInEx's chainloader instead orders plug-ins by their BepInDependency attributes
        // and skips any whose hard dependencies or target process do not match, and none of that
        // is checked here.
        var files = new List<string> { Path.Combine(AppContext.BaseDirectory, "RankedPeak.dll") };
        files.AddRange(Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories));
        var found = new List<(Type type, PluginInfo info)>();
        foreach (var file in files.Where(File.Exists))
        {
            Assembly asm;
            try { asm = Assembly.LoadFrom(file); }
            catch (Exception e) { Console.WriteLine($"[Error:BepInEx] {file}: {e.Message}"); continue; }
            foreach (var type in asm.GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                // When two plug-ins share a GUID, the first one found is kept, whereas BepInEx
                // keeps the one with the highest version.
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || Chainloader.PluginInfos.ContainsKey(meta.GUID)) continue;
                var info = new PluginInfo { Metadata = meta, Location = file };
                Chainloader.PluginInfos[meta.GUID] = info;
                found.Add((type, info));
            }
        }
        foreach (var (type, info) in found)
        {
            Console.WriteLine($"[Info:BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            // Each plug-in gets its own persistent GameObject named by its GUID, whereas BepInEx
            // adds all plug-ins as components of one shared manager object.
            var go = new GameObject(info.Metadata.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            info.Instance = (BaseUnityPlugin)go.AddComponent(type);
        }
        SceneManager.LoadScene("Title");
    }

    /// <summary>Runs one command (all but wait and quit) and returns what it printed.</summary>
    public static string Run(string command, string arg)
    {
        try
        {
            switch (command)
            {
                case "scene": SceneManager.LoadScene(arg); return "scene " + SceneManager.GetActiveScene().name;
                case "key": Input.HostPress(ParseKey(arg)); return "pressed " + arg;
                case "hold": Input.HostHold(ParseKey(arg)); return "holding " + arg;
                case "release": Input.HostRelease(ParseKey(arg)); return "released " + arg;
                case "type": Input.HostType(arg); return "typed " + arg;
                case "click": return Click(arg);
                case "set": return Set(arg);
                case "screen": return Screen();
                case "move":
                    var v = arg.Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    return GameHost.Move(v[0], v[1], v[2]);
                case "campfire": return GameHost.Campfire();
                case "die": return GameHost.Die();
                case "passout": return GameHost.PassOut();
                case "summit": return GameHost.Summit();
                default: return "unknown command " + command;
            }
        }
        catch (Exception e)
        {
            return "error: " + e;
        }
    }

    private static KeyCode ParseKey(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "").Trim();

    private static string Label(Button button)
    {
        var text = button.GetComponentInChildren<TMP_Text>();
        return text != null ? Plain(text.text) : "";
    }

    private static string Click(string what)
    {
        var buttons = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .Where(b => b.gameObject.activeInHierarchy && b.interactable).OrderByDescending(DrawOrder).ToList();
        var hit = buttons.FirstOrDefault(b => Label(b) == what || b.gameObject.name == what)
            ?? buttons.FirstOrDefault(b => string.Equals(Label(b), what, StringComparison.OrdinalIgnoreCase))
            ?? buttons.FirstOrDefault(b => Label(b).EndsWith(" " + what, StringComparison.OrdinalIgnoreCase));
        if (hit == null) return "no active button " + what;
        hit.onClick.Invoke();
        return "clicked " + hit.gameObject.name;
    }

    // Where several buttons match, the one drawn on top gets the click, as for a player: the higher canvas, then the later sibling.
    private static (int, string) DrawOrder(Button button)
    {
        int order = 0;
        string path = "";
        for (var t = button.transform; t != null; t = t.parent)
        {
            path = t.GetSiblingIndex().ToString("D5") + "." + path;
            var canvas = t.GetComponent<Canvas>();
            if (canvas != null) order = canvas.sortingOrder;
        }
        return (order, path);
    }

    private static string Set(string arg)
    {
        var parts = arg.Split(' ', 2);
        string target = parts[0], value = parts.Length > 1 ? parts[1] : "";
        var field = UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None)
            .FirstOrDefault(f => f.gameObject.activeInHierarchy && f.gameObject.name == target);
        if (field != null)
        {
            field.text = value;
            field.onEndEdit.Invoke(value);
            return $"{target} = {field.text}";
        }
        var slider = UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None)
            .FirstOrDefault(s => s.gameObject.activeInHierarchy && s.gameObject.name == target);
        if (slider == null) return "no active input field or slider " + target;
        slider.value = float.Parse(value, CultureInfo.InvariantCulture);
        return $"{target} = {slider.value.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>The active canvases' texts and buttons in hierarchy order, then the IMGUI texts of the last frame.</summary>
    private static string Screen()
    {
        var sb = new StringBuilder();
        foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            var parent = canvas.transform.parent;
            if (!canvas.gameObject.activeInHierarchy || !canvas.enabled || (parent != null && parent.GetComponentInParent<Canvas>() != null)) continue;
            sb.AppendLine("== " + canvas.gameObject.name);
            Walk(canvas.transform, sb, 1);
        }
        if (GUI.HostLastFrame.Count > 0) sb.AppendLine("== IMGUI");
        foreach (var text in GUI.HostLastFrame) sb.AppendLine("  " + Plain(text));
        return sb.ToString().TrimEnd();
    }

    private static void Walk(Transform node, StringBuilder sb, int depth)
    {
        for (int i = 0; i < node.childCount; i++)
        {
            var child = node.GetChild(i);
            if (!child.gameObject.activeSelf) continue;
            var button = child.GetComponent<Button>();
            if (button != null)
            {
                sb.Append(' ', depth * 2).AppendLine($"[{(Label(button).Length > 0 ? Label(button) : child.name)}]");
                continue;
            }
            var text = child.GetComponent<TMP_Text>();
            if (text != null && text.enabled && Plain(text.text).Length > 0)
                sb.Append(' ', depth * 2).AppendLine(Plain(text.text).Replace("\n", " / "));
            Walk(child, sb, depth + 1);
        }
    }
}
