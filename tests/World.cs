using System;
using System.IO;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The plug-in is created once per process, into the example's level; each test gets a fresh level.
/// Before that first load a user's config file holds Range = 25 and Text Size = 7 (clamped to 3).
/// </summary>
public static class World
{
    public static readonly string ConfigFile, StartLog;
    static Session _current;

    static World()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "pingit-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Paths.ConfigPath);
        ConfigFile = Path.Combine(Paths.ConfigPath, "zalretix.pingit.cfg");
        File.WriteAllText(ConfigFile, "[Ping]\nRange = 25\n\n[Labels]\nText Size = 7\n");
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { _current = new Session(); }
        finally { Console.SetOut(console); }
        StartLog = log.ToString();
    }

    /// <summary>A fresh level, with the last ping's cooldown over.</summary>
    public static Session New()
    {
        _current.Level.Destroy();
        Host.RunFrame(1f);
        return _current = new Session();
    }
}
