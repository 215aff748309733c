using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using HostProgram = Stubs.Host.Program;
using Stubs.Server;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RankedPeak.Tests;

/// <summary>
/// One game for the whole test run, started as the host starts it: the server stand-in on a loopback port,
/// a fresh game dir whose plug-in config points at it, then the host's chainloader and the Title scene.
/// </summary>
public sealed class GameFixture : IDisposable
{
    public GameFixture()
    {
        var original = Console.Out;
        Console.SetOut(new TeeWriter(original, Log));
        Server = RankedServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--newest", "9.9.9", "--allowlist", "com.example.allowed" });
        Server.StartAsync().GetAwaiter().GetResult();
        BaseUrl = Server.Urls.First();
        GameDir = Path.Combine(Path.GetTempPath(), "rankedpeak-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(GameDir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(GameDir, "BepInEx", "config", "com.rankedpeak.mod.cfg"), $"[Server]\nApiBaseUrl = {BaseUrl}\n");
        // A stranger's plug-in in the plugins folder (tests/ForeignPlugin): one of its two mods is allowlisted.
        Directory.CreateDirectory(Path.Combine(GameDir, "BepInEx", "plugins"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ForeignPlugin.dll"), Path.Combine(GameDir, "BepInEx", "plugins", "ForeignPlugin.dll"));
        HostProgram.Start(GameDir, SteamId, "Tester");
        Frames(5);
    }

    /// <summary>Everything the game printed (the plug-in's log among it).</summary>
    public static readonly StringBuilder Log = new StringBuilder();

    public const ulong SteamId = 76561190000000042UL;
    public WebApplication Server { get; }
    public string BaseUrl { get; }
    public string GameDir { get; }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) HostLoop.Frame(1f / 60f);
    }

    /// <summary>Runs frames in real time until the condition holds (HTTP answers arrive in the background).</summary>
    public static bool Until(Func<bool> condition, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            if (condition()) return true;
            HostLoop.Frame(1f / 60f);
            Thread.Sleep(2);
        }
        return condition();
    }

    public static string Run(string line)
    {
        var parts = line.Split(' ', 2);
        return HostProgram.Run(parts[0], parts.Length > 1 ? parts[1] : "");
    }

    public void Dispose()
    {
        var logFile = Environment.GetEnvironmentVariable("RANKEDPEAK_TEST_LOG");
        if (!string.IsNullOrEmpty(logFile)) File.WriteAllText(logFile, Log.ToString());
        Server.StopAsync().GetAwaiter().GetResult();
        try { Directory.Delete(GameDir, true); } catch (IOException) { }
    }
}

internal sealed class TeeWriter : TextWriter
{
    private readonly TextWriter _out;
    private readonly StringBuilder _log;

    public TeeWriter(TextWriter output, StringBuilder log) { _out = output; _log = log; }

    public override Encoding Encoding => _out.Encoding;

    public override void Write(char value)
    {
        lock (_log) _log.Append(value);
    }

    public override void Write(string value)
    {
        lock (_log) _log.Append(value);
    }

    public override void WriteLine(string value) => Write(value + "\n");
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
