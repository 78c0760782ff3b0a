/*
 * Subscribes one handler to Photon's event stream and exchanges two custom events. Broadcast sends
 * StaffProtocol-encoded snapshots unreliably to every other player, and RequestSnapshot asks the
 * master client reliably for one, which it answers only when NativeAccess.Host is true. Received
 * snapshots are decoded and passed, with the sender's actor number, to StaffDirector.Instance.
 * Events that arrive while that instance is null are dropped. The initialized flag makes repeated
 * Initialize calls subscribe only once.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Lorrato.RepoMoreStaffs;

/// <summary>
/// Carries snapshots from the host to the other players, and clients' requests for one, as Photon
/// events.
/// </summary>
public static class StaffNetwork
{
    public const byte SnapshotEventCode = 171;
    public const byte RequestEventCode = 172;
    private static bool initialized;

    public static void Initialize()
    {
        if (initialized)
        {
            return;
        }
        initialized = true;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    private static void OnEvent(EventData data)
    {
        StaffDirector? director = StaffDirector.Instance;
        if (director == null)
        {
            return;
        }
        // The sender check skips the local player's own snapshots. A payload that is not a byte
        // array decodes to null and is ignored.
        if (data.Code == SnapshotEventCode && data.Sender != PhotonNetwork.LocalPlayer.ActorNumber)
        {
            StaffSnapshot? snapshot = StaffProtocol.Decode(data.CustomData as byte[]);
            if (snapshot != null)
            {
                director.Receive(snapshot, data.Sender);
            }
        }
        else if (data.Code == RequestEventCode && NativeAccess.Host)
        {
            director.BroadcastNow();
        }
    }

    public static void Broadcast(StaffSnapshot snapshot)
    {
        PhotonNetwork.RaiseEvent(SnapshotEventCode, StaffProtocol.Encode(snapshot), new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendUnreliable);
    }

    public static void RequestSnapshot()
    {
        PhotonNetwork.RaiseEvent(RequestEventCode, null, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }
}
