// The host's part, played by a console: it loads the plug-in as the loader does, builds what the game
// would (camera, event system, emote wheel, ground, character, room) and drives it from typed
// commands, one a line, running a frame after each. README.md lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using TrailMarks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

Session session = new();
// Reads standard input to its end, one command a line; Console.ReadLine gives null at the end of
// input, and that ends the run.
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
    session.Execute(line);

public sealed class Session
{
    /// <summary>
    /// Printed whenever a command is unknown, has too few words, or has a word that fails to parse.
    /// The catch in Execute is the only place it is shown.
    /// </summary>
    const string Usage = "usage: ground NAME X Y Z SX SY SZ | hide NAME | show NAME | remove NAME | look X Y Z TX TY TZ | spawn | join | peer N | leave N | open | lang NAME | pick P S | pad P S T | mark N ID KIND X Y Z NX NY NZ UX UY UZ | erase N ID | frames K | scene | marks";
    /// <summary>
    /// Sixteen names, which BuildWheel splits over eight slices into two pages. Their order decides
    /// page and slice: entry p * 8 + s is page p + 1, slice s + 1, so Wave is page 1 slice 1 and
    /// Clap is page 2 slice 1.
    /// </summary>
    static readonly string[] Emotes =
    {
        "Wave", "Point", "Thumbs up", "Salute", "Dance", "Sit", "Shrug", "Cheer",
        "Clap", "Bow", "Facepalm", "Laugh", "Cry", "Flex", "Think", "Sleep"
    };

    readonly Dictionary<string, GameObject> grounds = new();
    readonly EmoteWheel wheel;
    readonly Camera camera;
    /// <summary>
    /// How many entries of PhotonNetwork.Sent have been printed already, so each call to Execute
    /// prints only what was sent since the last one.
    /// </summary>
    int printed;

    public Session()
    {
        // The loader keeps its manager object for the whole game and adds each plug-in to it.
        GameObject manager = new("BepInEx_Manager");
        // Kept so that the scene command, which destroys every root object not kept, leaves the
        // plug-in, camera, event system and wheel in place.
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();

        GameObject eye = new("Main Camera");
        Object.DontDestroyOnLoad(eye);
        camera = eye.AddComponent<Camera>();
        GameObject events = new("EventSystem");
        Object.DontDestroyOnLoad(events);
        events.AddComponent<EventSystem>();

        // Slice s stands 90 + 45 s degrees clockwise from up, so the first one points right.
        wheel = BuildWheel(Enumerable.Range(0, 8).Select(s => Direction(90 + 45 * s)).ToArray(), GameEmotes());
        Object.DontDestroyOnLoad(wheel.gameObject);
        // Each played emote is printed by its localized name, so the lang command changes what
        // this line shows.
        wheel.Played += data => Console.WriteLine($"emote played: {LocalizedText.GetText(data.emoteName)}");
    }

    //On screen, x right and y up, for a direction counted clockwise from up.
    public static Vector3 Direction(float degrees) => new(Mathf.Sin(degrees * Mathf.Deg2Rad), Mathf.Cos(degrees * Mathf.Deg2Rad), 0f);

    //The game's own two pages: plain names and blank icons.
    public static EmoteWheelData[] GameEmotes() => Emotes.Select(name =>
    {
        EmoteWheelData data = ScriptableObject.CreateInstance<EmoteWheelData>();
        data.emoteName = name;
        data.anim = name;
        // Each emote gets its own blank 1 by 1 texture, so no two icons share one.
        data.emoteSprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
        return data;
    }).ToArray();

    //A closed wheel with one slice, each with its button, for each direction given.
    public static EmoteWheel BuildWheel(Vector3[] ups, EmoteWheelData[] data)
    {
        GameObject owner = new("EmoteWheel");
        // Made inactive before the component is added, so the wheel starts closed and is first
        // opened when the host enables it.
        owner.SetActive(false);
        EmoteWheel wheel = owner.AddComponent<EmoteWheel>();
        wheel.slices = ups.Select(up =>
        {
            GameObject child = new("EmoteWheelSlice");
            // Parented so that each slice is enabled, disabled and destroyed together with the
            // wheel.
            child.transform.SetParent(owner.transform, false);
            EmoteWheelSlice slice = child.AddComponent<EmoteWheelSlice>();
            slice.upVector = up;
            slice.button = child.AddComponent<Button>();
            return slice;
        }).ToArray();
        wheel.data = data;
        // Integer division: 16 emotes over 8 slices give 2 pages, and any emotes beyond the last
        // full page are not counted.
        wheel.pages = data.Length / ups.Length;
        return wheel;
    }

    public void Execute(string line)
    {
        // Runs of spaces are skipped, so a blank or all-space line does nothing and runs no frame.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // Parsers by word index. A missing word throws IndexOutOfRangeException and a bad number
        // throws FormatException, and both end in the usage line. The invariant culture keeps the
        // decimal point whatever the system locale.
        int Number(int i) => int.Parse(words[i], CultureInfo.InvariantCulture);
        Vector3 Point(int i) => new(Real(i), Real(i + 1), Real(i + 2));
        float Real(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        // Turns a 1-based choice into a 0-based index and refuses values outside 1..count. With
        // two pages, pick 3 1 throws, while pick 2 1 gives page index 1 and slice index 0.
        int Within(int i, int count) => Number(i) >= 1 && Number(i) <= count ? Number(i) - 1 : throw new FormatException();

        // Frames to step after the command. Only the frames command changes it, so frames 5 steps
        // five frames and frames 0 steps none.
        int frames = 1;
        try
        {
            switch (words[0])
            {
                case "ground":
                    Vector3 centre = Point(2), size = Point(5);
                    // A ground named again is replaced: the old object is destroyed before the new
                    // one takes its key, so the Add below never meets a duplicate.
                    if (grounds.Remove(words[1], out GameObject old)) Object.Destroy(old);
                    // Put on the terrain layer so that ray casts masking for that layer can land
                    // on the box.
                    GameObject ground = new(words[1]) { layer = HelperFunctions.TerrainLayer };
                    ground.transform.position = centre;
                    ground.AddComponent<BoxCollider>().size = size;
                    grounds.Add(words[1], ground);
                    break;
                // An unknown name throws KeyNotFoundException, which prints the usage line.
                case "hide": grounds[words[1]].SetActive(false); break;
                case "show": grounds[words[1]].SetActive(true); break;
                case "remove":
                    Object.Destroy(grounds[words[1]]);
                    grounds.Remove(words[1]);
                    break;
                case "look":
                    camera.transform.position = Point(1);
                    // The camera is placed at the first point and faces toward the second.
                    camera.transform.forward = Point(4) - Point(1);
                    break;
                case "spawn": new GameObject("Character").AddComponent<Character>(); break;
                case "join": PhotonNetwork.JoinRoom(); break;
                // Adds a player with actor number N and sets its MarkNet.PropertyKey custom
                // property to 1.
                case "peer": PhotonNetwork.Enter(Number(1)).SetCustomProperties(new Hashtable { { MarkNet.PropertyKey, 1 } }); break;
                case "leave": PhotonNetwork.Leave(Number(1)); break;
                case "open": Open(); break;
                // Language names match without regard to case; an unknown name throws
                // ArgumentException and prints the usage line.
                case "lang": LocalizedText.CurrentLanguage = Enum.Parse<LocalizedText.Language>(words[1], true); break;
                case "pick":
                case "pad":
                    // Held open first, so that the wheel has its pages when the page is chosen.
                    wheel.gameObject.SetActive(true);
                    // pad passes a third slice as the stick's direction; pick passes null and
                    // relies on the hovered slice alone.
                    Release(Within(1, wheel.pages), Within(2, 8), words[0] == "pad" ? Within(3, 8) : null);
                    break;
                case "mark":
                    // Feeds a mark event into the client as if actor N had sent it, so it enters
                    // by the path of a packet from another player.
                    PhotonNetwork.NetworkingClient.Receive(MarkNet.EventCode, new MarkPacket(Number(2), Number(3), Point(4), Point(7), Point(10)).Encode(), Number(1));
                    break;
                // An erase of mark ID, delivered as if sent by actor N.
                case "erase": PhotonNetwork.NetworkingClient.Receive(MarkNet.EventCode, MarkErase.Encode(Number(2)), Number(1)); break;
                case "frames": frames = Number(1); break;
                case "scene":
                    // Loading destroys every root object not kept, including all grounds, so the
                    // dictionary is emptied to match.
                    SceneManager.LoadScene("next");
                    grounds.Clear();
                    break;
                case "marks": ListMarks(); break;
                default: throw new FormatException();
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or KeyNotFoundException or ArgumentException or InvalidOperationException)
        {
            Console.WriteLine(Usage);
            // A rejected command runs no frame and prints no sent events.
            return;
        }

        for (int i = 0; i < frames; i++) EngineLoop.Step();
        // Events sent during the command or its frames are each printed once, starting after the
        // count already printed.
        foreach (SentEvent sent in PhotonNetwork.Sent.Skip(printed))
            Console.WriteLine($"sent to {string.Join(", ", sent.TargetActors)}: {Format(sent.Content)}");
        printed = PhotonNetwork.Sent.Count;
    }

    //Opening enables the wheel, as the game does each time the player holds the emote key.
    void Open()
    {
        // Disabled first if already open, so that enabling again delivers OnEnable just as a fresh
        // hold of the key does.
        if (wheel.gameObject.activeSelf) wheel.gameObject.SetActive(false);
        wheel.gameObject.SetActive(true);
        // Lists each page's slices with the mark kind each slice stands for, (s + 2) mod 8, so
        // slice 1 shows kind 2 and slice 7 shows kind 0. An empty entry shows a dash.
        for (int p = 0; p < wheel.pages; p++)
            Console.WriteLine($"page {p + 1}" + string.Concat(Enumerable.Range(0, 8).Select(s =>
                $" | {s + 1} {MarkKind.LogName((s + 2) % 8)}: {(wheel.data[p * 8 + s] == null ? "-" : LocalizedText.GetText(wheel.data[p * 8 + s].emoteName))}")));
    }

    //The pointer or the stick rests on a slice, and the player lets go of the wheel.
    void Release(int page, int slice, int? stickTo)
    {
        // The steps run in the order a player makes them: the page is shown, a slice hovered, the
        // stick moved if given, the choice made, and then the wheel closed.
        wheel.ShowPage(page);
        wheel.HoverSlice(slice);
        if (stickTo is int target)
        {
            // The stick is set to the target slice's own up vector, so it points straight at that
            // slice.
            wheel.stick = wheel.slices[target].GetUpVector();
            wheel.TestSelectSliceGamepad();
        }
        wheel.Choose();
        wheel.gameObject.SetActive(false);
    }

    void ListMarks()
    {
        // Find sees only active objects, so an inactive root counts as no marks.
        GameObject root = GameObject.Find("TrailMarks");
        int count = root == null ? 0 : root.transform.childCount;
        Console.WriteLine($"{count} marks drawn");
        for (int i = 0; i < count; i++)
        {
            GameObject mark = root.transform.GetChild(i).gameObject;
            Texture2D icon = mark.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            // A mark's kind is found by matching its material's texture against each kind's icon
            // texture by reference; if none matches, it prints unknown.
            string kind = Enumerable.Range(0, MarkKind.Count).Where(k => MarkIcons.Get(k).texture == icon).Select(MarkKind.LogName).FirstOrDefault() ?? "unknown";
            // Every three indices make one triangle.
            Console.WriteLine($"  {kind} at {mark.transform.position}, {mark.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3} triangles, {(mark.activeSelf ? "shown" : "hidden")}");
        }
    }

    /// <summary>
    /// Nested object arrays are formatted recursively, and floats are shown with at most two
    /// decimals.
    /// </summary>
    static string Format(object value) => value switch
    {
        object[] items => "[" + string.Join(", ", items.Select(Format)) + "]",
        float[] numbers => "[" + string.Join(", ", numbers.Select(n => n.ToString("0.##", CultureInfo.InvariantCulture))) + "]",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };
}
