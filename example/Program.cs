// The start: does the host's part that BepInEx and the game play around the plugin, on the
// stand-ins in stubs/, and prints what the plugin computed. The settings come from
// BepInEx/config/com.lorrato.repomorestaffs.cfg below the working folder; the game's language from
// the first argument (en or ja).
using System;
using System.IO;
using System.Linq;
using Lorrato.RepoMoreStaffs;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// 1. Load: BepInEx adds the plugin to its manager object, kept across scenes; the game creates its
// managers and loads a level.
GameObject manager = new("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();
Console.WriteLine($"1. Load: config {Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg")}");
Console.WriteLine($"   BeamDuration={Plugin.BeamDuration.Value} BeamRange={Plugin.BeamRange.Value} EnemyDamageMultiplier={Plugin.BeamEnemyDamageScale.Value} " +
                  $"FriendlyFire={Plugin.BeamFriendlyFire.Value} PriceMultiplier={Plugin.ShopPriceMultiplier.Value}");
GameManager game = new GameObject("Game").AddComponent<GameManager>();
game.localeCode = args.Length > 0 ? args[0] : "en";
SceneManager.LoadScene("Level - Arena");
Console.WriteLine($"   scene {SceneManager.GetActiveScene().name}, director created: {StaffDirector.Instance != null}");

// 2. Catalog: StatsManager loads its items on its first frame; the shop lists what it may offer.
EngineLoop.Frame(0.02f);
Item item = StaffAssets.Registered[StaffKind.ClownBeam];
Console.WriteLine($"2. Catalog: {StaffAssets.Status}\n   laser from {StaffAssets.LaserSourceUsed}");
Console.WriteLine($"   {item.name}: \"{item.itemName}\" - {item.description}\n   value {item.value.valueMin}..{item.value.valueMax}");
ShopManager.instance.GetAllItemsFromStatsManager();
Console.WriteLine("   shop offers: " + string.Join(", ", ShopManager.instance.potentialItems.Select(i => i.itemName)));

// 3. Spawn: the game loads the bought item's prefab by its path and places a copy.
ClownBeamStaff staff = Object.Instantiate(Resources.Load<GameObject>(item.prefab.ResourcePath), new Vector3(0f, 1f, 0f), Quaternion.identity).GetComponent<ClownBeamStaff>();
Console.WriteLine($"3. Spawn: {item.prefab.ResourcePath} -> {staff.gameObject.name} carries a ClownBeamStaff: {staff != null}");

// 4. Handling and beam, in singleplayer, with a wall 10 m ahead.
PlayerAvatar player = new GameObject("Player").AddComponent<PlayerAvatar>();
BoxCollider wall = new GameObject("Wall").AddComponent<BoxCollider>();
wall.transform.position = new Vector3(0f, 1f, 10f);
wall.size = new Vector3(10f, 10f, 1f);
Transform look = player.localCamera.transform;
MoreStaffBase.StaffState shown = staff.CurrentState;
void Run(MoreStaffBase target, Func<bool> until)
{
    for (int i = 0; i < 1000 && !until(); i++)
    {
        EngineLoop.Frame(0.02f);
        if (target.CurrentState != shown) Console.WriteLine($"   t={Time.time:F2} s: {shown = target.CurrentState}");
    }
}
void Cast(MoreStaffBase target)
{
    target.Physics.GrabStarted(player.physGrabber);
    look.rotation = Quaternion.Euler(-60f, 0f, 0f);
    Run(target, () => target.CurrentState == MoreStaffBase.StaffState.Loaded);
    look.rotation = Quaternion.identity;
    target.Toggle.toggleState = !target.Toggle.toggleState;
    Run(target, () => target.CurrentState == MoreStaffBase.StaffState.ActiveSpell);
}
Console.WriteLine("4. Handling: grab, look 60 degrees up, lower the view, flip the toggle");
float battery = staff.Battery.batteryLife;
Cast(staff);
float started = Time.time;
HurtCollider hurt = staff.BeamHurtCollider;
Console.WriteLine($"   battery {battery} -> {staff.Battery.batteryLife}");
Console.WriteLine($"   beam {staff.LastBeamOrigin} -> {staff.LastBeamEnd}, hit the wall: {staff.LastBeamHitting}");
Console.WriteLine($"   HurtCollider: enemy damage {hurt.enemyDamage}, player damage {hurt.playerDamage} (players hurt: {hurt.playerLogic}), " +
                  $"ignored players: {string.Join(", ", hurt.ignorePlayers.Select(p => p.name))}");
Run(staff, () => !staff.IsBeamActive);
Console.WriteLine($"   the beam lasted {Time.time - started:F2} s");
Run(staff, () => staff.CurrentState == MoreStaffBase.StaffState.Grabbed);
battery = staff.Battery.batteryLife;
staff.Toggle.toggleState = !staff.Toggle.toggleState;
float flipped = Time.time;
Run(staff, () => Time.time > Math.Max(started + 5f, flipped + 1f));
Console.WriteLine($"   toggle flipped while not loaded: denied, state {staff.CurrentState}, beam firing: {staff.IsBeamActive}, battery {battery} -> {staff.Battery.batteryLife}");

// 5. Multiplayer: the master client fires a staff spawned through Photon, then this player becomes a client.
Object.Destroy(staff.gameObject);
game.gameMode = 1;
ClownBeamStaff shared = PhotonNetwork.Instantiate(item.prefab.ResourcePath, new Vector3(0f, 1f, 0f), Quaternion.identity).GetComponent<ClownBeamStaff>();
shown = shared.CurrentState;
Console.WriteLine($"5. Multiplayer, as master client: staff {shared.Id} spawned through Photon");
Cast(shared);
EngineLoop.Frame(0.02f);
byte[] sent = (byte[])PhotonNetwork.SentEvents.Last(e => e.Code == StaffNetwork.SnapshotEventCode).Content;
StaffSnapshot snapshot = StaffProtocol.Decode(sent);
StaffInstanceState state = snapshot.Staffs.Single();
Console.WriteLine($"   host sent snapshot {snapshot.Sequence} of scene {snapshot.Scene}, beam {snapshot.BeamDuration} s / {snapshot.BeamRange} m: staff {state.StaffId} " +
                  $"state {(MoreStaffBase.StaffState)state.State}, battery {state.Battery}, firing {state.Firing} from ({state.OriginX:F2}, {state.OriginY:F2}, {state.OriginZ:F2}) " +
                  $"to ({state.EndX:F2}, {state.EndY:F2}, {state.EndZ:F2}), hitting {state.Hitting}");
shared.CancelSpell();
Console.WriteLine($"   host cancelled: firing {shared.IsBeamActive}, laser shown {shared.semiLaser.enableLaser.activeSelf}");
PhotonNetwork.IsMasterClient = false;
PhotonNetwork.LocalPlayer.ActorNumber = 2;
EngineLoop.Frame(0.02f);
PhotonNetwork.NetworkingClient.ReceiveEvent(StaffNetwork.SnapshotEventCode, sent, 1);
float received = Time.time;
EngineLoop.Frame(0.02f);
EngineLoop.Frame(0.02f);
Console.WriteLine($"   as client, from actor 1's snapshot: drawing {shared.IsBeamActive}, beam {shared.semiLaser.start} -> {shared.semiLaser.end}, hitting {shared.semiLaser.hitting}");
Run(shared, () => !shared.IsBeamActive);
Console.WriteLine($"   with no further snapshot the beam lapsed {Time.time - received:F2} s after it " +
                  "(the director keeps applying a state for 2 s, each application draws it for 0.35 s)");
