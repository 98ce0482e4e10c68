/*
 * Carries marks between players over Photon. A player counts as ready once it is in a room with a
 * local character, and it announces this through a player property. When another player's
 * announcement arrives, this player's placed marks are sent to that player, oldest first. New
 * marks and erasures go out as reliable, uncached events to announced players only. Incoming
 * events with this code are decoded either as an erasure or as a mark and passed to MarkStore
 * under the sender's actor number.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrailMarks;

internal sealed class MarkNet : MonoBehaviour, IInRoomCallbacks
{
    internal const byte EventCode = 149;
    internal const string PropertyKey = "quadero.trailmarks";

    private static bool reportedInvalid;
    private bool wasReady;
    private int readyCount;

    private void OnEnable()
    {
        PhotonNetwork.AddCallbackTarget(this);
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        // A scene change destroys the previous local character while this component survives,
        // so its ready state from the closed room must not leak into the next one.
        wasReady = false;
    }

    private void Update()
    {
        // Only the change from not ready to ready publishes the property.
        var ready = PhotonNetwork.InRoom && Character.localCharacter;
        if (ready && !wasReady)
            PhotonNetwork.LocalPlayer.SetCustomProperties(
                new Hashtable { { PropertyKey, ++readyCount } });
        wasReady = ready;
    }

    internal static void SendToReady(MarkPacket packet)
    {
        var actors = ReadyActors();
        if (actors != null) Send(packet, actors);
    }

    internal static void SendEraseToReady(int id)
    {
        var actors = ReadyActors();
        if (actors != null) Raise(MarkErase.Encode(id), actors);
    }

    private static int[] ReadyActors()
    {
        // Null means there is no one to send to, so the callers raise no event; being offline or
        // outside a room counts as having no recipients.
        if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return null;
        var actors = new System.Collections.Generic.List<int>();
        foreach (var player in PhotonNetwork.PlayerListOthers)
            if (player.CustomProperties.ContainsKey(PropertyKey))
                actors.Add(player.ActorNumber);
        return actors.Count == 0 ? null : actors.ToArray();
    }

    private static void Send(MarkPacket packet, int[] actors)
    {
        Raise(packet.Encode(), actors);
    }

    private static void Raise(object content, int[] actors)
    {
        PhotonNetwork.RaiseEvent(
            EventCode,
            content,
            new RaiseEventOptions { TargetActors = actors, CachingOption = EventCaching.DoNotCache },
            SendOptions.SendReliable);
    }

    private static void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != EventCode) return;
        try
        {
            if (MarkErase.TryDecode(photonEvent.CustomData, out var id))
            {
                if (MarkStore.RemoveRemote(photonEvent.Sender, id))
                    Plugin.Log.LogInfo("TrailMarks: another player erased one of their marks.");
                return;
            }
            if (!MarkPacket.TryDecode(photonEvent.CustomData, out var packet))
            {
                // The warning is given once per process, however many unrecognised events share
                // the code.
                if (!reportedInvalid)
                {
                    reportedInvalid = true;
                    Plugin.Log.LogWarning("TrailMarks: ignored an event with the TrailMarks code that is not a TrailMarks mark.");
                }
                return;
            }
            MarkStore.AddRemote(photonEvent.Sender, packet);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("TrailMarks: could not receive a mark. " + e.Message);
        }
    }

    public void OnPlayerPropertiesUpdate(Player target, Hashtable changed)
    {
        // Only other players' ready announcements trigger a resend. Sending oldest first lets the
        // receiver's ten-mark cap keep the same newest marks.
        if (target.IsLocal || !changed.ContainsKey(PropertyKey) ||
            !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
        foreach (var packet in MarkStore.LocalMarksOldestFirst())
            Send(packet, new[] { target.ActorNumber });
    }

    public void OnPlayerLeftRoom(Player other)
    {
        MarkStore.RemoveOwner(other.ActorNumber);
    }

    public void OnPlayerEnteredRoom(Player other) { }

    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }

    public void OnMasterClientSwitched(Player newMasterClient) { }
}
