/*
 * Gives each test a host like the one the plugin runs in. The static constructor loads the plugin
 * once on a manager kept across scenes and creates the game manager. Each test's constructor then
 * resets the game mode, Photon flags and settings, loads a level and runs one frame. Helpers drive
 * the engine loop in 0.02 s frames, and Loaded and Firing chain grab, look-up, levelled view and
 * toggle flip to bring a staff to its Loaded or ActiveSpell state.
 */
using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The plugin's statics (StaffAssets, MoreStaffBase.Active, the director, the patches) are shared, so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrato.RepoMoreStaffs.Tests;

/// <summary>
/// Loads the plugin once as BepInEx does, beside the game's managers, and starts each test in a
/// freshly loaded level, in singleplayer, with the default settings and a player.
/// </summary>
public abstract class HostedTest
{
    protected const float Step = 0.02f;
    protected const string StaffPath = "Items/Item Staff Clown Beam";
    protected static readonly GameManager Game;
    protected readonly PlayerAvatar Player;

    static HostedTest()
    {
        GameObject manager = new("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
        Game = new GameObject("Game").AddComponent<GameManager>();
    }

    protected HostedTest()
    {
        // These are statics shared by every test, so each test sets them back to the defaults; a
        // value changed by one test would otherwise carry into the next.
        Game.gameMode = 0;
        Game.localeCode = "en";
        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.LocalPlayer.ActorNumber = 1;
        Plugin.BeamDuration.Value = 2.2f;
        Plugin.BeamRange.Value = 15f;
        Plugin.BeamEnemyDamageScale.Value = 1f;
        Plugin.BeamFriendlyFire.Value = true;
        Plugin.ShopPriceMultiplier.Value = 1.15f;
        SceneManager.LoadScene("Level");
        EngineLoop.Frame(Step);
        // Cleared after the first frame, so a test reads only the events sent after its setup.
        PhotonNetwork.SentEvents.Clear();
        Player = new GameObject("Player").AddComponent<PlayerAvatar>();
    }

    protected static void Frames(float seconds)
    {
        // The frame count is seconds over Step, rounded: 0.5 s gives 25 frames, 0.005 s gives
        // none.
        for (int i = 0; i < Mathf.RoundToInt(seconds / Step); i++) EngineLoop.Frame(Step);
    }

    protected static void RunUntil(Func<bool> done)
    {
        // Capped at 1000 frames, 20 s of game time, so a condition never met fails the assertion
        // instead of looping forever.
        for (int i = 0; i < 1000 && !done(); i++) EngineLoop.Frame(Step);
        Assert.True(done());
    }

    protected static void Flip(MoreStaffBase staff) => staff.Toggle.toggleState = !staff.Toggle.toggleState;

    protected static ClownBeamStaff Spawn() =>
        Object.Instantiate(Resources.Load<GameObject>(StaffPath), new Vector3(0f, 1f, 0f), Quaternion.identity).GetComponent<ClownBeamStaff>();

    protected static ClownBeamStaff SpawnNetworked() =>
        PhotonNetwork.Instantiate(StaffPath, new Vector3(0f, 1f, 0f), Quaternion.identity).GetComponent<ClownBeamStaff>();

    protected void Look(float pitch) => Player.localCamera.transform.rotation = Quaternion.Euler(pitch, 0f, 0f);

    /// <summary>
    /// Grabbed, charged by looking 60 degrees up, and the view level again.
    /// </summary>
    protected ClownBeamStaff Loaded(ClownBeamStaff staff = null)
    {
        // With no staff passed, a fresh one is spawned; Firing hands its argument on here.
        staff ??= Spawn();
        staff.Physics.GrabStarted(Player.physGrabber);
        // The staff reaches Loaded while the view stays tilted up; only then is it levelled.
        Look(-60f);
        RunUntil(() => staff.CurrentState == MoreStaffBase.StaffState.Loaded);
        Look(0f);
        return staff;
    }

    protected ClownBeamStaff Firing(ClownBeamStaff staff = null)
    {
        staff = Loaded(staff);
        // Inverting works whatever the toggle's starting value.
        Flip(staff);
        RunUntil(() => staff.CurrentState == MoreStaffBase.StaffState.ActiveSpell);
        return staff;
    }

    protected static BoxCollider Wall(float z)
    {
        BoxCollider wall = new GameObject("Wall").AddComponent<BoxCollider>();
        // Centred at height 1, the spawn height, with its near face 0.5 m before z.
        wall.transform.position = new Vector3(0f, 1f, z);
        wall.size = new Vector3(10f, 10f, 1f);
        return wall;
    }
}
