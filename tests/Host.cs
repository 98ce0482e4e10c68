using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

//The plug-in's state is static and Harmony patches once a process, so the tests share one game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrailMarks.Tests;

//The loader's work is done once for the run: first with Enabled = false in the settings file, then
//with the default settings, as the example starts the game.
static class Host
{
    static readonly StringWriter Output = new();
    internal static readonly Session Game;
    internal static readonly string DisabledLog, LoadLog;
    internal static readonly bool DisabledPatched;
    internal static readonly int DisabledPages;

    static Host()
    {
        Console.SetOut(Output);
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("trailmarks").FullName);
        string settings = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(settings));
        File.WriteAllText(settings, "[General]\nEnabled = false\n");

        EmoteWheel wheel = Session.BuildWheel(Enumerable.Range(0, 8).Select(s => Session.Direction(45f * s)).ToArray(), Session.GameEmotes());
        GameObject manager = new("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        wheel.gameObject.SetActive(true);
        DisabledPatched = Harmony.GetAllPatchedMethods().Any();
        DisabledPages = wheel.pages;
        Object.Destroy(wheel.gameObject);
        Object.Destroy(manager);
        DisabledLog = Take();

        File.Delete(settings);
        Game = new Session();
        LoadLog = Take();
    }

    internal static string Take()
    {
        string text = Output.ToString();
        Output.GetStringBuilder().Clear();
        return text;
    }

    //What the plug-in, the game and the example print while the lines are typed.
    internal static string Run(params string[] lines)
    {
        Take();
        foreach (string line in lines) Game.Execute(line);
        return Take();
    }
}
