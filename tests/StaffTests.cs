/*
 * Drives a ClownBeamStaff through its grab, load, cast and fire states, and checks the cases where
 * the state machine must refuse or reset. The tests also assert that no battery is spent whenever
 * no beam fires.
 */
using UnityEngine;
using Xunit;
using State = Lorrato.RepoMoreStaffs.MoreStaffBase.StaffState;

namespace Lorrato.RepoMoreStaffs.Tests;

public class StaffTests : HostedTest
{
    [Fact]
    public void Toggle_WhileNotLoadedIsDeniedAndSpendsNothing()
    {
        ClownBeamStaff staff = Spawn();
        // A staff that is grabbed but not loaded ignores the flip for a whole second and keeps a
        // full battery.
        staff.Physics.GrabStarted(Player.physGrabber);
        RunUntil(() => staff.CurrentState == State.Grabbed);
        Flip(staff);
        Frames(1f);
        Assert.Equal(State.Grabbed, staff.CurrentState);
        Assert.Equal(100f, staff.Battery.batteryLife);
    }

    [Fact]
    public void Release_WhileLoadedDiscardsTheCharge()
    {
        ClownBeamStaff staff = Loaded();
        // Letting go drops a loaded staff to Idle. Grabbing it again only reaches Grabbed, so the
        // earlier load is lost and the flip does nothing.
        staff.Physics.GrabEnded(Player.physGrabber);
        Frames(0.1f);
        Assert.Equal(State.Idle, staff.CurrentState);
        staff.Physics.GrabStarted(Player.physGrabber);
        Flip(staff);
        Frames(1f);
        Assert.Equal(State.Grabbed, staff.CurrentState);
        Assert.Equal(100f, staff.Battery.batteryLife);
    }

    [Fact]
    public void Cast_IsRefusedWithAnEmptyBatteryOrInACart()
    {
        ClownBeamStaff drained = Loaded();
        // One frame runs after the battery is emptied and before the flip. The staff then stays
        // Loaded and fires no beam.
        drained.Battery.batteryLife = 0f;
        EngineLoop.Frame(Step);
        Flip(drained);
        Frames(1f);
        Assert.False(drained.IsBeamActive);
        Assert.Equal(State.Loaded, drained.CurrentState);

        ClownBeamStaff carted = Loaded();
        // In a cart the cast still runs through to Lowering, but no beam fires and the battery
        // stays full.
        carted.GetComponent<PhysGrabObjectImpactDetector>().inCart = true;
        Flip(carted);
        RunUntil(() => carted.CurrentState == State.Lowering);
        Assert.False(carted.IsBeamActive);
        Assert.Equal(100f, carted.Battery.batteryLife);
    }

    [Fact]
    public void Equipping_ResetsAFiringStaffToIdle()
    {
        ClownBeamStaff staff = Firing();
        // Equipping the staff mid-beam must end the beam, hide the laser object and return the
        // staff to Idle within one frame.
        staff.Equippable.SetEquipped(true);
        EngineLoop.Frame(Step);
        Assert.Equal(State.Idle, staff.CurrentState);
        Assert.False(staff.IsBeamActive);
        Assert.False(staff.semiLaser.enableLaser.activeSelf);
    }

    [Fact]
    public void Beam_WithoutFriendlyFireHurtsNoPlayer()
    {
        // With friendly fire off, the beam still hurts enemies at the base damage of 25, but it
        // has no player logic and no player damage.
        Plugin.BeamFriendlyFire.Value = false;
        HurtCollider hurt = Firing().BeamHurtCollider;
        Assert.True(hurt.enemyLogic);
        Assert.Equal(25, hurt.enemyDamage);
        Assert.False(hurt.playerLogic);
        Assert.Equal(0, hurt.playerDamage);
    }

    [Fact]
    public void Beam_ReachesBeamRangeOrStopsAtTheFirstObstacle()
    {
        // A range of 100 is held at 30, so the unobstructed beam is 30 long. Of the walls at 12
        // and 6, the nearer one stops the beam, at z 5.5.
        Plugin.BeamRange.Value = 100f;
        ClownBeamStaff staff = Firing();
        Assert.False(staff.LastBeamHitting);
        Assert.Equal(30f, Vector3.Distance(staff.LastBeamOrigin, staff.LastBeamEnd), 3);
        Wall(12f);
        Wall(6f);
        EngineLoop.Frame(Step);
        Assert.True(staff.LastBeamHitting);
        Assert.Equal(5.5f, staff.LastBeamEnd.z, 3);
    }

    [Fact]
    public void Cancel_StopsTheLaserAtOnce()
    {
        // Cancelling takes effect without a frame step: the beam flag, the laser object, the hurt
        // collider and the state all change at once.
        ClownBeamStaff staff = Firing();
        Assert.True(staff.semiLaser.enableLaser.activeSelf);
        staff.CancelSpell();
        Assert.False(staff.IsBeamActive);
        Assert.False(staff.semiLaser.enableLaser.activeSelf);
        Assert.False(staff.BeamHurtCollider.gameObject.activeSelf);
        Assert.Equal(State.Idle, staff.CurrentState);
    }
}
