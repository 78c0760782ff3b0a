/*
 * Drives staff registration and multiplayer staff sync every frame. Until StaffAssets reports
 * Ready, it retries registration every half second and waits ten extra seconds after an exception.
 * In multiplayer the host broadcasts snapshots of active staffs, every 0.1 s while a beam fires
 * and every 0.5 s otherwise. Clients request a snapshot every 3 s, keep the last accepted one as a
 * map keyed by staff Id and apply it to matching staffs each frame. Actor, epoch, sequence and
 * Photon time decide whether an incoming snapshot counts as newer.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.RepoMoreStaffs;

/// <summary>
/// An order of 10000 makes Update run after scripts with lower execution order values.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class StaffDirector : MonoBehaviour
{
    public static StaffDirector? Instance { get; private set; }
    /// <summary>
    /// States from the last accepted snapshot, keyed by staff Id; cleared once no snapshot has
    /// arrived for two seconds.
    /// </summary>
    private readonly Dictionary<int, StaffInstanceState> remote = new();
    private float nextCatalog, nextBroadcast, nextRequest, remoteUntil;
    private bool wasHost;
    /// <summary>
    /// On the host, epoch and seq identify the outgoing stream; on a client, seq holds the last
    /// accepted sequence.
    /// </summary>
    private string epoch = Guid.NewGuid().ToString("N");
    private int seq;
    private double acceptedTime = -1;
    private int acceptedActor;
    private string acceptedEpoch = string.Empty;

    private void Awake()
    {
        Instance = this;
        Plugin.Log.LogInfo("More Staffs director created.");
    }

    /// <summary>
    /// Resets stream state and timers so snapshots from the previous scene are never compared with
    /// new ones.
    /// </summary>
    public void SceneChanged()
    {
        remote.Clear();
        remoteUntil = 0f;
        epoch = Guid.NewGuid().ToString("N");
        seq = 0;
        acceptedTime = -1;
        acceptedActor = 0;
        acceptedEpoch = string.Empty;
        nextBroadcast = nextRequest = 0f;
    }

    private void Update()
    {
        if (!StaffAssets.Ready && Time.unscaledTime >= nextCatalog)
        {
            nextCatalog = Time.unscaledTime + 0.5f;
            try
            {
                StaffAssets.TryRegister();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Staff registration failed: " + e);
                nextCatalog += 10f;
            }
        }

        bool host = NativeAccess.Host;
        // When this peer becomes host, a fresh epoch lets clients accept sequences that restart at
        // 1.
        if (host != wasHost)
        {
            if (host)
            {
                epoch = Guid.NewGuid().ToString("N");
                seq = 0;
            }
            remote.Clear();
            wasHost = host;
        }
        if (!NativeAccess.Multiplayer)
        {
            return;
        }
        if (host)
        {
            bool active = false;
            for (int i = 0; i < MoreStaffBase.Active.Count; i++)
            {
                if (MoreStaffBase.Active[i] is ClownBeamStaff clown && clown.IsBeamActive)
                {
                    active = true;
                    break;
                }
            }

            float interval = active ? 0.1f : 0.5f;
            if (Time.unscaledTime >= nextBroadcast)
            {
                nextBroadcast = Time.unscaledTime + interval;
                BroadcastNow();
            }
        }
        else
        {
            if (Time.unscaledTime > remoteUntil)
            {
                remote.Clear();
            }
            for (int i = 0; i < MoreStaffBase.Active.Count; i++)
            {
                MoreStaffBase? staff = MoreStaffBase.Active[i];
                if (staff != null && staff.Id > 0 && remote.TryGetValue(staff.Id, out StaffInstanceState? state))
                {
                    staff.ApplyNetworkState(state);
                }
            }
            if (Time.unscaledTime >= nextRequest)
            {
                nextRequest = Time.unscaledTime + 3f;
                StaffNetwork.RequestSnapshot();
            }
        }
    }

    public void BroadcastNow()
    {
        if (!NativeAccess.Host || !NativeAccess.Multiplayer || MoreStaffBase.Active.Count == 0)
        {
            return;
        }
        StaffSnapshot snap = new()
        {
            Epoch = epoch,
            Sequence = ++seq,
            Time = PhotonNetwork.Time,
            Scene = SceneManager.GetActiveScene().name,
            BeamDuration = StaffRules.BeamDuration(Plugin.BeamDuration.Value),
            BeamRange = StaffRules.BeamRange(Plugin.BeamRange.Value)
        };
        for (int i = 0; i < MoreStaffBase.Active.Count; i++)
        {
            MoreStaffBase? staff = MoreStaffBase.Active[i];
            // At most 32 staff states per snapshot; staffs without a positive Id are skipped.
            if (staff != null && staff.Id > 0 && snap.Staffs.Count < 32)
            {
                snap.Staffs.Add(staff.BuildNetworkState());
            }
        }
        StaffNetwork.Broadcast(snap);
    }

    /// <summary>
    /// A snapshot counts as newer if it comes from a different actor than the last accepted one, or
    /// if its time is not earlier and it has either a new epoch or a higher sequence. For example,
    /// with the same actor and epoch and a last sequence of 7, sequence 7 is rejected and 8 is
    /// accepted. It must also pass StaffProtocol.Valid and match the active scene name.
    /// </summary>
    public bool Receive(StaffSnapshot snapshot, int actor)
    {
        bool latest = actor != acceptedActor ||
                      (snapshot.Time >= acceptedTime && (snapshot.Epoch != acceptedEpoch || snapshot.Sequence > seq));
        if (!StaffProtocol.Valid(snapshot, PhotonNetwork.Time) ||
            snapshot.Scene != SceneManager.GetActiveScene().name || !latest)
        {
            return false;
        }
        acceptedActor = actor;
        acceptedEpoch = snapshot.Epoch;
        acceptedTime = snapshot.Time;
        seq = snapshot.Sequence;
        // Refreshes the two-second window that Update uses to drop stale remote state.
        remoteUntil = Time.unscaledTime + 2f;
        remote.Clear();
        for (int i = 0; i < snapshot.Staffs.Count; i++)
        {
            StaffInstanceState state = snapshot.Staffs[i];
            remote[state.StaffId] = state;
        }
        return true;
    }

    private void OnDestroy()
    {
        SceneChanged();
        if (Instance == this) Instance = null;
    }
}
