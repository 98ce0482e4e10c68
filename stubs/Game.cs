// Stand-in for the host game's classes that TrailMarks uses, which can't be had here: the local
// character, the emote wheel with its slices and entries, the localization table and the layer
// masks. Members marked "host" let the example or a test do what the player and the game would.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    public static Character localCharacter;

    void Awake() => localCharacter = this;
}

public class EmoteWheelData : ScriptableObject
{
    public string emoteName;
    public Sprite emoteSprite;
    public string anim;
    public bool requireGrounded;
}

public class EmoteWheelSlice : MonoBehaviour
{
    public Button button;

    //Host: where the slice stands on screen, x right and y up.
    public Vector3 upVector;

    public Vector3 GetUpVector() => upVector;
}

//The wheel opens by being enabled, shows one page of data at a time, one entry a slice, and plays
//the chosen entry on release. Harmony patches the methods marked NoInlining.
public class EmoteWheel : MonoBehaviour
{
    public EmoteWheelSlice[] slices;
    public EmoteWheelData[] data;
    public int pages;
    EmoteWheelData chosenEmoteData;
    int page;

    //Host: where the gamepad's stick points, x right and y up.
    public Vector3 stick;

    //Host: an emote the wheel plays.
    public event Action<EmoteWheelData> Played;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable()
    {
        chosenEmoteData = null;
        ShowPage(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Choose()
    {
        if (chosenEmoteData != null) Played?.Invoke(chosenEmoteData);
        chosenEmoteData = null;
    }

    //The stick selects the slice it points closest to, and hovers it where the page has an entry.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TestSelectSliceGamepad()
    {
        int best = 0;
        for (int s = 1; s < slices.Length; s++)
            if (Vector3.Dot(slices[s].GetUpVector(), stick) > Vector3.Dot(slices[best].GetUpVector(), stick)) best = s;
        EventSystem.current.SetSelectedGameObject(slices[best].button.gameObject);
        HoverSlice(best);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dehover(EmoteWheelData emoteWheelData)
    {
        if (chosenEmoteData == emoteWheelData) chosenEmoteData = null;
    }

    //Host: shows a page, counted from 0; a slice can be pressed where the page has an entry.
    public void ShowPage(int index)
    {
        page = index;
        for (int s = 0; s < slices.Length; s++) slices[s].button.interactable = Entry(s) != null;
    }

    //Host: the pointer rests on a slice of the page shown, counted from 0.
    public void HoverSlice(int slice)
    {
        if (Entry(slice) != null) chosenEmoteData = Entry(slice);
    }

    EmoteWheelData Entry(int slice)
    {
        int index = page * slices.Length + slice;
        return index < data.Length ? data[index] : null;
    }
}

public static class LocalizedText
{
    public enum Language { English, French, German, Spanish, Japanese, Korean }

    //One row a key, one string a language.
    public static Dictionary<string, List<string>> mainTable = new();

    //Host: the language the player chose.
    public static Language CurrentLanguage;

    //Host: a key's text in the current language; a key with no row is shown as it is.
    public static string GetText(string key) => mainTable.TryGetValue(key, out List<string> row) ? row[(int)CurrentLanguage] : key;
}

public static class HelperFunctions
{
    public enum LayerType { TerrainMap, TerrainProp }

    //Host: the layers that terrain, map pieces and props stand on.
    public const int TerrainLayer = 8, MapLayer = 9, PropLayer = 10;

    public static LayerMask GetMask(LayerType layerType) =>
        (1 << TerrainLayer) | (1 << MapLayer) | (layerType == LayerType.TerrainProp ? 1 << PropLayer : 0);
}
