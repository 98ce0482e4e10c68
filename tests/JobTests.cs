using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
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

    [Fact]
    public void ReleasingOnAMarkSpraysItOntoTheAimedGroundAndSendsItToReadyPeers()
    {
        string log = Run("scene", Floor, Ahead, "spawn", "join", "peer 21", "pick 3 7", "marks");
        Assert.Contains("TrailMarks: placed a mark (up).", log);
        Assert.Contains("1 marks drawn", log);
        Assert.Contains("  up at (0.00, 0.00, 1.00), 1152 triangles, shown", log);
        Assert.DoesNotContain("emote played", log);
        object[] content = (object[])PhotonNetwork.Sent.Last().Content;
        Assert.Equal(new[] { 21 }, PhotonNetwork.Sent.Last().TargetActors);
        Assert.Equal(("quadero.trailmarks/1", 0), ((string)content[0], (int)content[2]));

        // An emote's slice still plays the emote.
        Assert.Contains("emote played: Wave", Run("pick 1 1"));
        Run("leave 21");
    }

    [Fact]
    public void NothingIsSprayedWithoutGroundWithinReachOrACharacter()
    {
        int sent = PhotonNetwork.Sent.Count;
        string log = Run("scene", Floor, Ahead, "join", "peer 22", "pick 3 7");
        Assert.DoesNotContain("placed", log);
        Assert.DoesNotContain("emote played", log);

        // Level with the floor, and 20 m above it: nothing to mark within 10 m either time.
        log = Run("spawn", "look 0 1.7 -2 0 1.7 5", "pick 3 7", "look 0 20 0 0 0 0", "pick 3 7", "marks", "leave 22");
        Assert.Equal(2, Matches(log, "TrailMarks: no mark placed (nothing to mark within 10 m where you aim)."));
        Assert.Contains("0 marks drawn", log);
        Assert.Equal(sent, PhotonNetwork.Sent.Count);
    }

    [Fact]
    public void TheEraserRemovesTheClosestOwnMarkWithinOneMetre()
    {
        // Looking straight down, the aimed points are exact: marks at x = 0 and x = 1.
        Run("scene", Floor, "spawn", "join", "peer 23", "look 0 2 0 0 0 0", "pick 3 7", "look 1 2 0 1 0 0", "pick 3 1");
        string log = Run("look 0.4 2 0 0.4 0 0", "pick 4 5", "marks");
        Assert.Contains("TrailMarks: erased one of your marks.", log);
        Assert.Contains("1 marks drawn", log);
        Assert.Contains("  right at (1.00, 0.00, 0.00)", log);
        Assert.Equal("quadero.trailmarks/erase/1", ((object[])PhotonNetwork.Sent.Last().Content)[0]);
        Assert.Equal(new[] { 23 }, PhotonNetwork.Sent.Last().TargetActors);

        // Exactly 1 m away still counts; after that none is left near.
        log = Run("look 2 2 0 2 0 0", "pick 4 5", "pick 4 5", "marks", "leave 23");
        Assert.Equal(1, Matches(log, "TrailMarks: erased one of your marks."));
        Assert.Contains("TrailMarks: no mark erased (none of your marks within 1 m of the aimed point).", log);
        Assert.Contains("0 marks drawn", log);
    }

    [Fact]
    public void MovingTheStickFromAMarkToAnEmptySliceSpraysNothing()
    {
        // Page 4 has danger up (slice 7), nothing down-right (slice 2) and the cross right (slice 1).
        string log = Run("scene", Floor, Ahead, "spawn", "pad 4 7 2", "marks");
        Assert.DoesNotContain("placed", log);
        Assert.Contains("0 marks drawn", log);
        Assert.Contains("TrailMarks: placed a mark (cross).", Run("pad 4 7 1"));
    }

    [Fact]
    public void APeerThatAnnouncesIsSentThisPCsLiveMarksOldestFirst()
    {
        Run("join", "scene");
        object Announced() => PhotonNetwork.LocalPlayer.CustomProperties.GetValueOrDefault(MarkNet.PropertyKey);
        object before = Announced();
        Run(Floor);
        Assert.Equal(before, Announced());
        Run("spawn");
        Assert.NotEqual(before, Announced());

        // The next scene's character may come before a frame has run without one: it is announced all the same.
        before = Announced();
        SceneManager.LoadScene("next");
        new GameObject("Character").AddComponent<Character>();
        Run(Floor);
        Assert.NotEqual(before, Announced());

        PhotonNetwork.Enter(24);
        Run("look 0 2 0 0 0 0", "pick 3 7", "look 1 2 0 1 0 0", "pick 3 1");
        int sent = PhotonNetwork.Sent.Count;
        Run("peer 25");
        Assert.Equal(new[] { 0, 2 }, PhotonNetwork.Sent.Skip(sent).Select(e => (int)((object[])e.Content)[2]));
        Assert.All(PhotonNetwork.Sent.Skip(sent), e => Assert.Equal(new[] { 25 }, e.TargetActors));
        Assert.DoesNotContain(PhotonNetwork.Sent, e => e.TargetActors.Contains(24));
        Run("leave 24", "leave 25");
    }

    [Fact]
    public void APeersMarkIsDrawnHereOnceAndItsTenNewestAreKept()
    {
        // A repeated id, then the eraser's kind and a zero normal, which are no marks.
        string log = Run("scene", Floor, "peer 26", "mark 26 1 9 2 0 2 0 1 0 0 0 1", "mark 26 1 9 2 0 2 0 1 0 0 0 1",
            "mark 26 2 11 2 0 2 0 1 0 0 0 1", "mark 26 3 1 2 0 2 0 0 0 0 0 1", "marks");
        Assert.Contains("1 marks drawn", log);
        Assert.Contains("  danger at (2.00, 0.00, 2.00), 1152 triangles, shown", log);
        Assert.Equal(1, Matches(log, "TrailMarks: ignored an event with the TrailMarks code that is not a TrailMarks mark."));

        log = Run(Enumerable.Range(4, 10).Select(id => $"mark 26 {id} 0 2 0 2 0 1 0 0 0 1").Append("marks").ToArray());
        Assert.Contains("10 marks drawn", log);
        Assert.DoesNotContain("danger", log);

        // Its ground is not here yet: it waits, and is drawn within a second of the ground appearing.
        log = Run("mark 26 20 8 -30 0 0 0 1 0 0 0 1", "ground far -30 -0.5 0 4 1 4", "frames 10", "marks", "leave 26");
        Assert.Contains("TrailMarks: a mark from another player waits for its ground on this PC.", log);
        Assert.Contains("TrailMarks: a mark from another player was placed after its ground appeared.", log);
        Assert.Contains("  luggage at (-30.00, 0.00, 0.00), 1152 triangles, shown", log);
    }

    [Fact]
    public void APeersEraseOrDepartureRemovesThatPeersMarksAndNoOthers()
    {
        // The same id from three players: only the sender's mark is erased, only the leaver's go.
        Run("scene", Floor, "peer 27", "peer 28", "peer 29", "mark 27 1 0 1 0 1 0 1 0 0 0 1", "mark 28 1 2 -1 0 1 0 1 0 0 0 1",
            "mark 29 1 4 -1 0 -1 0 1 0 0 0 1");
        string log = Run("erase 27 1", "marks");
        Assert.Contains("TrailMarks: another player erased one of their marks.", log);
        Assert.Contains("2 marks drawn", log);
        Assert.DoesNotContain("  up at", log);

        log = Run("leave 28", "marks", "leave 27", "leave 29");
        Assert.Contains("1 marks drawn", log);
        Assert.Contains("  down at (-1.00, 0.00, -1.00)", log);
    }

    [Fact]
    public void MarksFollowTheirGround()
    {
        Run("scene", Floor, "ground ledge 5 0 5 2 1 2", "spawn", "look 0 2 0 0 0 0", "pick 3 7", "peer 31",
            "mark 31 1 9 5 0.5 5 0 1 0 0 0 1", "mark 31 2 8 -30 0 0 0 1 0 0 0 1");
        string log = Run("hide ledge", "marks");
        Assert.Contains("  up at (0.00, 0.00, 0.00), 1152 triangles, shown", log);
        Assert.Contains("  danger at (5.00, 0.50, 5.00), 1152 triangles, hidden", log);

        log = Run("show ledge", "remove floor", "marks");
        Assert.Contains("1 marks drawn", log);
        Assert.Contains("  danger at (5.00, 0.50, 5.00), 1152 triangles, shown", log);

        // The luggage waited for ground in the scene it came in, so it is not drawn in the next one.
        log = Run("scene", "ground far -30 -0.5 0 4 1 4", "frames 10", "marks", "leave 31");
        Assert.Contains("0 marks drawn", log);
    }

    [Fact]
    public void NoTriangleCrossesFromOneColliderToAnother()
    {
        // Two level boxes meet at x = 0, so one column of the mark's 24 by 24 cells lies across the seam.
        string log = Run("scene", "ground west -5 -0.5 0 10 1 10", "ground east 5 -0.5 0 10 1 10", "spawn",
            "look 0.01 2 0 0.01 0 0", "pick 3 7", "marks");
        Assert.Contains("  up at (0.01, 0.00, 0.00), 1104 triangles, shown", log);
    }
}
