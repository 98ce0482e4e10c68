using System;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TrailMarks.Tests;

//Each test starts a new scene, so the ground, the character and the marks of the others are gone;
//each uses peers of its own and lets them leave.
public class JobTests
{
    const string Floor = "ground floor 0 -0.5 0 20 1 20";
    const string Ahead = "look 0 1.7 -2 0 0 1";

    static string Run(params string[] lines) => Host.Run(lines);
    static int Matches(string text, string pattern) => Regex.Matches(text, Regex.Escape(pattern)).Count;

    [Fact]
    public void LoadPatchesTheWheelAndAddsTheServices()
    {
        foreach (string part in new[] { "choose", "page", "gamepad" })
            Assert.Contains($"TrailMarks: patched wheel {part}.", Host.LoadLog);
        Assert.Contains("TrailMarks 1.1.0 loaded. Parts off: none", Host.LoadLog);
        Assert.Equal(3, Harmony.GetAllPatchedMethods().Count());
        GameObject manager = GameObject.Find("BepInEx_Manager");
        Assert.True(manager.GetComponent<MarkStore>() != null && manager.GetComponent<MarkNet>() != null);
    }

    [Fact]
    public void DisabledInTheSettingsPatchesNothing()
    {
        Assert.Contains("TrailMarks 1.1.0 loaded. Enabled = false; nothing is patched.", Host.DisabledLog);
        Assert.False(Host.DisabledPatched);
        Assert.Equal(2, Host.DisabledPages);
    }

    [Fact]
    public void OpeningTheWheelAddsTheMarksPagesOnce()
    {
        string log = Run("lang English", "open");
        Assert.Contains("page 1 | 1 right: Wave | 2 down-right: Point", log);
        // Slice 1 points right and slice 7 up, so each arrow follows its slice's direction.
        Assert.Contains("page 3 | 1 right: Mark: right | 2 down-right: Mark: down-right | 3 down: Mark: down | 4 down-left: Mark: down-left | 5 left: Mark: left | 6 up-left: Mark: up-left | 7 up: Mark: up | 8 up-right: Mark: up-right", log);
        Assert.Contains("page 4 | 1 right: Mark: X | 2 down-right: - | 3 down: Mark: luggage | 4 down-left: - | 5 left: Erase my mark | 6 up-left: - | 7 up: Mark: danger | 8 up-right: -", log);

        log = Run("lang Japanese", "open", "lang English");
        Assert.DoesNotContain("added the marks pages", log);
        Assert.DoesNotContain("page 5", log);
        Assert.Contains("page 4 | 1 right: 印：× | 2 down-right: - | 3 down: 印：スーツケース | 4 down-left: - | 5 left: 自分の印を消す | 6 up-left: - | 7 up: 印：危険", log);
    }

    [Fact]
    public void AWheelWithoutEightDirectionsIsLeftAloneWithOneWarning()
    {
        foreach (int count in new[] { 7, 8 })
        {
            // All slices point up: seven are too few, eight share one direction.
            EmoteWheel wheel = Session.BuildWheel(Enumerable.Repeat(Vector3.up, count).ToArray(), Session.GameEmotes());
            Run();
            wheel.gameObject.SetActive(true);
            wheel.gameObject.SetActive(false);
            wheel.gameObject.SetActive(true);
            Assert.Equal(1, Matches(Host.Take(), "the marks pages were not added."));
            Assert.Equal(16, wheel.data.Length);
            Object.Destroy(wheel.gameObject);
        }
    }

    [Fact]
    public void EachEntryHasItsOwnIconAndEachArrowPointsItsWay()
    {
        Run("open");
        EmoteWheelData[] entries = GameObject.Find("EmoteWheel").GetComponent<EmoteWheel>().data.Skip(16).Where(d => d != null).ToArray();
        float[][] alpha = entries.Select(d => d.emoteSprite.texture.GetPixels().Select(c => c.a).ToArray()).ToArray();
        Assert.Equal(12, alpha.Length);
        for (int i = 0; i < alpha.Length; i++)
            for (int j = 0; j < i; j++)
                Assert.True(alpha[i].Zip(alpha[j], (a, b) => Math.Abs(a - b)).Average() > 0.07f, $"{entries[i].emoteName} looks like {entries[j].emoteName}");

        // The arrow's head weighs more than its tail, so the chalk's centre of weight lies toward
        // where it points; page 3 starts with the arrow that points right.
        for (int k = 0; k < 8; k++)
        {
            float x = 0f, y = 0f;
            for (int p = 0; p < alpha[k].Length; p++)
            {
                x += alpha[k][p] * (p % 128 - 63.5f);
                y += alpha[k][p] * (p / 128 - 63.5f);
            }
            float clockwiseFromUp = Mathf.Repeat(Mathf.Atan2(x, y) * Mathf.Rad2Deg, 360f);
            Assert.InRange(Mathf.Abs(Mathf.Repeat(clockwiseFromUp - 90f - 45f * k + 180f, 360f) - 180f), 0f, 10f);
        }
    }
}
