/*
 * Checks StaffDirector's handling of host snapshots: which ones Receive accepts, how long accepted
 * staff states keep overriding local values, and how often the host sends. Snapshot builds a
 * snapshot stamped with the current PhotonNetwork time minus an age, for the active scene unless
 * another scene is given.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lorrato.RepoMoreStaffs.Tests;

public class DirectorTests : HostedTest
{
    /// <summary>
    /// A larger age pushes the timestamp further into the past, so a snapshot can be older even
    /// when its sequence is higher.
    /// </summary>
    private static StaffSnapshot Snapshot(int sequence, double age = 0.0, string epoch = "a", string scene = null) => new()
    {
        Epoch = epoch,
        Sequence = sequence,
        Time = PhotonNetwork.Time - age,
        Scene = scene ?? SceneManager.GetActiveScene().name,
        BeamDuration = 2.2f,
        BeamRange = 15f
    };

    [Fact]
    public void Receive_TakesOnlyTheLatestFromASenderInThisScene()
    {
        StaffDirector director = StaffDirector.Instance;
        // Another scene is refused. Sequence 6 at age 1.0 is refused after 5 at age 0.5 because it
        // is older, and a repeat of 5 is refused. A new epoch restarts at sequence 1, and sender 2
        // is tracked apart from sender 1. After the scene load, sender 2 is accepted again even
        // with an older time.
        Assert.False(director.Receive(Snapshot(1, scene: "Elsewhere"), 1));
        Assert.True(director.Receive(Snapshot(5, age: 0.5), 1));
        Assert.False(director.Receive(Snapshot(6, age: 1.0), 1));
        Assert.False(director.Receive(Snapshot(5), 1));
        Assert.True(director.Receive(Snapshot(1, epoch: "b"), 1));
        Assert.True(director.Receive(Snapshot(1, age: 2.0), 2));
        SceneManager.LoadScene("Level");
        Assert.True(director.Receive(Snapshot(1, age: 3.0), 2));
    }

    [Fact]
    public void Receive_StatesApplyUntilTwoSecondsAfterTheLastSnapshot()
    {
        Game.gameMode = 1;
        ClownBeamStaff staff = SpawnNetworked();
        // The staff is spawned while this side is master; this side then turns into a client, so
        // the received battery value of 30 is what ends up on the staff.
        PhotonNetwork.IsMasterClient = false;
        EngineLoop.Frame(Step);
        StaffSnapshot snapshot = Snapshot(1);
        snapshot.Staffs.Add(new StaffInstanceState { StaffId = staff.Id, Kind = StaffKind.ClownBeam, Battery = 30f });
        Assert.True(StaffDirector.Instance.Receive(snapshot, 1));
        EngineLoop.Frame(Step);
        Assert.Equal(30f, staff.Battery.batteryLife);
        // While the snapshot is fresh, a local write of 100 is put back to 30. After 1.5 s plus
        // 0.6 s, which is 2.1 s, the write of 100 is left alone.
        staff.Battery.batteryLife = 100f;
        Frames(1.5f);
        Assert.Equal(30f, staff.Battery.batteryLife);
        Frames(0.6f);
        staff.Battery.batteryLife = 100f;
        EngineLoop.Frame(Step);
        Assert.Equal(100f, staff.Battery.batteryLife);
    }

    [Fact]
    public void Host_SendsTenSnapshotsASecondWhileABeamFiresTwoOtherwiseAndAnswersRequests()
    {
        Game.gameMode = 1;
        // Without a beam, one second yields one or two snapshot events. While firing, one second
        // yields eight to eleven, and the ranges allow for frame timing. A request event from
        // actor 2 is answered with exactly one snapshot.
        ClownBeamStaff staff = Loaded(SpawnNetworked());
        PhotonNetwork.SentEvents.Clear();
        Frames(1f);
        Assert.InRange(PhotonNetwork.SentEvents.Count(e => e.Code == StaffNetwork.SnapshotEventCode), 1, 2);
        Firing(staff);
        Frames(0.5f);
        PhotonNetwork.SentEvents.Clear();
        Frames(1f);
        Assert.InRange(PhotonNetwork.SentEvents.Count(e => e.Code == StaffNetwork.SnapshotEventCode), 8, 11);
        PhotonNetwork.SentEvents.Clear();
        PhotonNetwork.NetworkingClient.ReceiveEvent(StaffNetwork.RequestEventCode, null, 2);
        Assert.Single(PhotonNetwork.SentEvents, e => e.Code == StaffNetwork.SnapshotEventCode);
    }
}
