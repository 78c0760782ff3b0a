/*
 * Runs one check for each plugin job against the plugin as the hosted game loaded it: settings and
 * patches, the item catalog, template spawning, localization, handling, beam behaviour and network
 * sync. The tests drive staffs by stepping frames and then assert on each staff's state, battery
 * and beam fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using State = Lorrato.RepoMoreStaffs.MoreStaffBase.StaffState;

namespace Lorrato.RepoMoreStaffs.Tests;

/// <summary>
/// One test for each of the plugin's jobs, from the plugin as the host loaded it.
/// </summary>
public class JobTests : HostedTest
{
    [Fact]
    public void Load_BindsTheSettingsAppliesThePatchesAndKeepsOneDirector()
    {
        // The config file is read from disk, so each setting must have been bound under its key
        // during load.
        string config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));
        foreach (string key in new[] { "BeamDuration", "BeamRange", "EnemyDamageMultiplier", "FriendlyFire", "PriceMultiplier" })
        {
            Assert.Contains(key + " = ", config);
        }
        // Only the methods patched under this plugin's Harmony ID are listed, as Type.Method
        // sorted by name. The list must match exactly, so adding or dropping a patch changes this
        // test.
        IEnumerable<string> patched = Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).Select(m => m.DeclaringType.Name + "." + m.Name);
        Assert.Equal(new[] { "ItemAttributes.RefreshLocalizations", "ItemAttributes.StartSetup", "ItemManager.GetPurchasedItems", "ItemManager.ItemsInitialize",
            "Resources.Load", "ShopManager.GetAllItemsFromStatsManager", "StatsManager.LoadItemsFromFolder" }, patched.OrderBy(n => n));
        StaffDirector director = StaffDirector.Instance;
        // The director must survive a scene load and remain the single instance. The check
        // director != null uses Unity's overloaded comparison, which is also false for a destroyed
        // object.
        SceneManager.LoadScene("Level 2");
        Assert.True(director != null);
        Assert.Same(director, StaffDirector.Instance);
    }

    [Fact]
    public void Catalog_RegistersThePricedStaffAndRebindsItForANewStatsManager()
    {
        Item item = StaffAssets.Registered[StaffKind.ClownBeam];
        Assert.StartsWith("Ready", StaffAssets.Status);
        Assert.Same(item, StatsManager.instance.itemDictionary[item.name]);
        // The price 9200 matches ScaledShopValue(8000, 1.15f, 9500) in RuleTests.
        Assert.Equal((9200f, 11500f), (item.value.valueMin, item.value.valueMax));
        GameObject template = StaffAssets.Templates[StaffKind.ClownBeam];
        // The template must have lost the torque staff's component and its PhysGrabObjectCollider
        // children. It must instead carry a ClownBeamStaff with a laser and a red light.
        Assert.Null(template.GetComponent<ItemStaffTorque>());
        Assert.Null(template.GetComponentInChildren<PhysGrabObjectCollider>(true));
        Assert.NotNull(template.GetComponent<ClownBeamStaff>().semiLaser);
        Assert.Equal(new Color(1f, 0f, 0f, 1f), template.GetComponentInChildren<Light>(true).color);

        // A fresh StatsManager lacks the item, so Ready turns false. The patched
        // GetAllItemsFromStatsManager then registers the item again, and the same Item object
        // reaches the shop's potential items.
        Object.DestroyImmediate(StatsManager.instance);
        Game.gameObject.AddComponent<StatsManager>();
        Assert.False(StaffAssets.Ready);
        ShopManager.instance.GetAllItemsFromStatsManager();
        Assert.Contains(item, ShopManager.instance.potentialItems);
        Assert.True(StaffAssets.Ready);
    }

    [Fact]
    public void Spawn_ResourcesLoadServesTheStaffTemplateForItsItemPath()
    {
        GameObject template = StaffAssets.Templates[StaffKind.ClownBeam];
        Assert.Same(template, Resources.Load(StaffPath, typeof(GameObject)));
        // The private singleplayerPool of RunManager, read through reflection, must hold the
        // template under the item path. Spawning must add the staff to MoreStaffBase.Active.
        var pool = (Dictionary<string, Object>)AccessTools.Field(typeof(RunManager), "singleplayerPool").GetValue(RunManager.instance);
        Assert.Same(template, pool[StaffPath]);
        Assert.Contains(Spawn(), MoreStaffBase.Active);
    }

    [Fact]
    public void Language_JapaneseReachesTheItemTheTemplateAndLiveStaffs()
    {
        ClownBeamStaff staff = Spawn();
        EngineLoop.Frame(Step);
        // Switching the locale and refreshing one live staff's attributes must rename the
        // registered Item, the template and that live staff. Afterwards the locale goes back to
        // English and StaffAssets is refreshed, so other tests see English names.
        Game.localeCode = "ja";
        ItemAttributes attributes = staff.GetComponent<ItemAttributes>();
        attributes.RefreshLocalizations();
        // itemName is a private field of ItemAttributes, so it is read through a Harmony field
        // reference.
        AccessTools.FieldRef<ItemAttributes, string> shownName = AccessTools.FieldRefAccess<ItemAttributes, string>("itemName");
        Assert.Equal("ピエロビームの杖", StaffAssets.Registered[StaffKind.ClownBeam].itemName);
        Assert.Equal("ピエロビームの杖", shownName(StaffAssets.Templates[StaffKind.ClownBeam].GetComponent<ItemAttributes>()));
        Assert.Equal("ピエロビームの杖", shownName(attributes));
        Game.localeCode = "en";
        StaffAssets.RefreshLocalization();
    }

    [Fact]
    public void Handling_LookingUpLoadsAndTheToggleCastsForOneBar()
    {
        ClownBeamStaff staff = Loaded();
        // Flipping a loaded staff starts casting with the battery still full. A quarter of the
        // battery, from 100 down to 75, is taken only when the spell becomes active.
        Flip(staff);
        Frames(0.3f);
        Assert.Equal(State.Casting, staff.CurrentState);
        Assert.Equal(100f, staff.Battery.batteryLife);
        RunUntil(() => staff.CurrentState == State.ActiveSpell);
        Assert.Equal(75f, staff.Battery.batteryLife);
    }

    [Fact]
    public void Beam_HitsTheWallHurtsEnemiesSparesTheHolderAndEndsLowering()
    {
        // With the wall at 10, the beam ends at z 9.5. A damage scale of 2 gives 50, matching
        // ScaledDamage(25, 2f) in RuleTests. Players are hurt but the holder is ignored, and the
        // staff is pushed back along negative z. Lowering begins 2.15 to 2.25 s after firing,
        // around the 2.2 s that BeamDuration falls back to.
        Wall(10f);
        Plugin.BeamEnemyDamageScale.Value = 2f;
        ClownBeamStaff staff = Firing();
        float started = Time.time;
        HurtCollider hurt = staff.BeamHurtCollider;
        Assert.True(staff.LastBeamHitting);
        Assert.Equal(9.5f, staff.LastBeamEnd.z, 3);
        Assert.Equal(50, hurt.enemyDamage);
        Assert.True(hurt.playerLogic);
        Assert.Equal(new[] { Player }, hurt.ignorePlayers);
        Assert.True(staff.Physics.rb.velocity.z < 0f);
        RunUntil(() => staff.CurrentState == State.Lowering);
        Assert.InRange(Time.time - started, 2.15f, 2.25f);
    }

    [Fact]
    public void Sync_TheHostsSnapshotDrawsItsBeamOnAClient()
    {
        Game.gameMode = 1;
        ClownBeamStaff staff = Firing(SpawnNetworked());
        (byte Code, object Content, ReceiverGroup Receivers) sent = PhotonNetwork.SentEvents.Last(e => e.Code == StaffNetwork.SnapshotEventCode);
        Assert.Equal(ReceiverGroup.Others, sent.Receivers);
        StaffInstanceState state = StaffProtocol.Decode((byte[])sent.Content).Staffs.Single();
        Assert.True(state.Firing);

        // The beam is cancelled, and this side becomes a client with actor number 2, so its next
        // frame sends to the master. Feeding the saved host snapshot back in, as if from actor 1,
        // must bring the beam back at the snapshot's end point.
        staff.CancelSpell();
        PhotonNetwork.IsMasterClient = false;
        PhotonNetwork.LocalPlayer.ActorNumber = 2;
        EngineLoop.Frame(Step);
        Assert.Equal(ReceiverGroup.MasterClient, PhotonNetwork.SentEvents.Last().Receivers);
        PhotonNetwork.NetworkingClient.ReceiveEvent(StaffNetwork.SnapshotEventCode, sent.Content, 1);
        Frames(2 * Step);
        Assert.True(staff.IsBeamActive);
        // Comparing ToString forms compares rounded text rather than exact floats.
        Assert.Equal(new Vector3(state.EndX, state.EndY, state.EndZ).ToString(), staff.semiLaser.end.ToString());
    }
}
