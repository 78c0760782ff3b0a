// Stand-in for the game the plugin is made for: the types and fields the plugin uses (private ones
// under the names it binds), the methods its patches target, run where the game runs them, and
// GameContent, the game's items, prefabs and valuables that the plugin reads, made as the game loads.
// Its sounds, camera shakes, enemies and shopkeeper are not rebuilt: those calls do nothing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class SemiFunc
{
    public enum itemSecretShopType { None, Disabled }
    public enum itemType { tool, gun }
    public enum itemVolume { small, medium, large }

    private static readonly Dictionary<(int, float), float> NextTick = new();

    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static string LocaleGetCode() => GameManager.instance != null ? GameManager.instance.localeCode : "en";
    public static int LayerMaskGetVisionObstruct() => ~0;

    /// <summary>
    /// True at most `rate` times a second for each owner and rate.
    /// </summary>
    public static bool PerSecond(float rate, Object owner)
    {
        (int, float) key = (owner.GetInstanceID(), rate);
        if (NextTick.TryGetValue(key, out float next) && Time.time < next) return false;
        NextTick[key] = Time.time + 1f / rate;
        return true;
    }

    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly) { }
    public static void CameraShake(float strength, float duration) { }
    public static void CameraShakeImpact(float strength, float duration) { }
    public static void CameraShakeDistance(Vector3 position, float strength, float duration, float distanceMin, float distanceMax) { }
    public static void CameraShakeImpactDistance(Vector3 position, float strength, float duration, float distanceMin, float distanceMax) { }
    public static void PlayerShopKeeperStaffCastHost(PlayerAvatar player) { }
    public static void PlayerShopKeeperLaserTickHost(PlayerAvatar player) { }
}

public class PrefabRef
{
    public string PrefabName { get; set; }
    public string ResourcePath { get; set; }
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
}

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class ColorPresets : ScriptableObject
{
    public Color colorMain, colorLight, colorDark;
}

public class Item : ScriptableObject
{
    public enum Status { Active, Disabled }

    public string itemName;
    public string itemNameLocalized;
    public string description;
    public PrefabRef prefab;
    public Value value;
    public ColorPresets colorPreset;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public Quaternion spawnRotationOffset = Quaternion.identity;
    public bool physicalItem = true, disabled, maxPurchase;
    public Status status;
    public int minPlayerCount = 1, maxAmount = 1, maxAmountInShop = 1;
}

[System.Serializable]
public class Sound
{
    public void Play(Transform origin, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier) { }
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier, float volumeMultiplier) { }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 singleplayer, 1 multiplayer.</summary>
    public int gameMode;
    public string localeCode = "en";

    /// <summary>
    /// The game's managers live beside it and survive scene loads.
    /// </summary>
    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        gameObject.AddComponent<RunManager>();
        gameObject.AddComponent<StatsManager>();
        gameObject.AddComponent<ItemManager>();
        gameObject.AddComponent<ShopManager>();
        gameObject.AddComponent<GameDirector>();
        gameObject.AddComponent<BatteryUI>();
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    private Dictionary<string, Object> singleplayerPool = new();

    private void Awake()
    {
        instance = this;
        GameContent.Load();
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> itemsPurchased = new(), itemsPurchasedTotal = new(), itemsUpgradesPurchased = new(), itemBatteryUpgrades = new(), playerUpgradeHealth = new();
    private SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new();

    private void Awake()
    {
        instance = this;
        dictionaryOfDictionaries = new SortedDictionary<string, Dictionary<string, int>>
        {
            ["itemsPurchased"] = itemsPurchased,
            ["itemsPurchasedTotal"] = itemsPurchasedTotal,
            ["itemsUpgradesPurchased"] = itemsUpgradesPurchased,
            ["itemBatteryUpgrades"] = itemBatteryUpgrades,
            ["playerUpgradeHealth"] = playerUpgradeHealth
        };
    }

    private void Start() => LoadItemsFromFolder();

    public IEnumerable<Dictionary<string, int>> ItemDictionaries() =>
        dictionaryOfDictionaries.Where(pair => pair.Key.StartsWith("item")).Select(pair => pair.Value);

    /// <summary>
    /// Puts the game's items in itemDictionary, each with its stats.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItemsFromFolder()
    {
        foreach (Item item in GameContent.Items)
        {
            itemDictionary[item.name] = item;
            foreach (Dictionary<string, int> stats in ItemDictionaries())
            {
                if (!stats.ContainsKey(item.name)) stats[item.name] = 0;
            }
        }
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<Item> purchasedItems = new();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemsInitialize() => GetPurchasedItems();

    /// <summary>
    /// Lists each item bought, as many times as StatsManager counts it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        foreach (KeyValuePair<string, int> pair in StatsManager.instance.itemsPurchased)
        {
            if (StatsManager.instance.itemDictionary.TryGetValue(pair.Key, out Item item))
            {
                purchasedItems.AddRange(Enumerable.Repeat(item, pair.Value));
            }
        }
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItems = new();

    private void Awake() => instance = this;

    /// <summary>
    /// Lists the items the shop may offer: the physical items not disabled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems = StatsManager.instance.itemDictionary.Values.Where(item => item != null && !item.disabled && item.physicalItem).ToList();
    }
}

public class CameraShake
{
    public void Shake(float strength, float time) { }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake = new();
    private void Awake() => instance = this;
}

public class BatteryUI : MonoBehaviour
{
    public static BatteryUI instance;
    private void Awake() => instance = this;
    public void DenyShake() { }
    public void OverrideColor(Color color, float time) { }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Vector3 lastImpulse;
    private void Awake() => instance = this;
    public void ForceImpulse(Vector3 force) => lastImpulse = force;
}

public class PlayerLocalCamera : MonoBehaviour
{
    /// <summary>Where the player looks.</summary>
    public Transform GetOverrideTransform() => transform;
}

/// <summary>
/// The local player: a camera child and a grabber, and the player controller.
/// </summary>
public class PlayerAvatar : MonoBehaviour
{
    public PlayerLocalCamera localCamera;
    public PhysGrabber physGrabber;

    private void Awake()
    {
        GameObject camera = new("Camera");
        camera.transform.SetParent(transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        localCamera = camera.AddComponent<PlayerLocalCamera>();
        physGrabber = gameObject.AddComponent<PhysGrabber>();
        physGrabber.playerAvatar = this;
        if (PlayerController.instance == null) gameObject.AddComponent<PlayerController>();
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Vector3 cameraRelativeGrabbedForward, cameraRelativeGrabbedUp;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
}

public class PhysGrabObjectCollider : MonoBehaviour { }

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public bool grabbedLocal;
    public Rigidbody rb;
    private PhysGrabObjectImpactDetector impactDetector;
    private PlayerAvatar lastPlayerGrabbing;
    private bool isRotating;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    public void GrabStarted(PhysGrabber grabber)
    {
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        lastPlayerGrabbing = grabber.playerAvatar;
        grabbedLocal = true;
    }

    public void GrabEnded(PhysGrabber grabber)
    {
        playerGrabbing.Remove(grabber);
        grabbedLocal = playerGrabbing.Count > 0;
    }

    public void TurnXYZ(Quaternion turnX, Quaternion turnY, Quaternion turnZ) { }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 4;
    private int batteryLifeInt;

    private void Awake() => Update();

    /// <summary>
    /// batteryLifeInt counts the bars the charge fills.
    /// </summary>
    private void Update() => batteryLifeInt = Mathf.RoundToInt(batteryLife * batteryBars / 100f);

    public void RemoveFullBar(int bars)
    {
        batteryLife = Mathf.Max(0f, batteryLife - bars * 100f / batteryBars);
        Update();
    }
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
}

public class ItemEquippable : MonoBehaviour
{
    private bool isEquipped;
    public void SetEquipped(bool equipped) => isEquipped = equipped;
}

public class PropLight : MonoBehaviour
{
    [SerializeField] private Light lightComponent;
    public void SetIntensity(float intensity) => lightComponent.intensity = intensity;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
    private string instanceName, itemName, cachedItemName, itemTag, promptName;

    private void Start() => StartSetup();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSetup()
    {
        instanceName = item != null ? item.name : name;
        RefreshLocalizations();
    }

    /// <summary>
    /// Shows the item's name in the current language.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLocalizations()
    {
        itemName = cachedItemName = item != null ? item.itemName : name;
        promptName = itemName;
    }
}

public class ItemStaffTorque : MonoBehaviour
{
    public ParticleSystem particleSparkle, loadedParticles, denyParticles, chargeUpParticles;
    public Sound denySound, denySoundUI, chargeUpSound, lightning01Sound, castSound, choir01Sound, choir02Sound;
    public Sound chargeUpSoundLoop, loadedLowSoundLoop, loadedHighSoundLoop;
    public Transform projectileSpawnPoint, screenArrow;
    public Material crystalMaterial;
    public Renderer crystalRenderer;
}

public class HurtCollider : MonoBehaviour
{
    public bool enemyLogic, playerLogic;
    public int enemyDamage, playerDamage;
    public List<PhysGrabObject> ignoreObjects = new();
    public List<PlayerAvatar> ignorePlayers = new();
    private PlayerAvatar playerCausingHurtOverride;
}

/// <summary>
/// A beam drawn from start to end while LaserActive is called; it lapses a moment after the last
/// call.
/// </summary>
public class SemiLaser : MonoBehaviour
{
    public GameObject enableLaser;
    public Vector3 start, end;
    public bool hitting;
    [SerializeField] private HurtCollider hurtCollider;
    private float isActiveTimer, isHittingTimer;
    private bool isActive, isActivePrev, isHitting, laserStart, laserEnd;

    public void LaserActive(Vector3 startPosition, Vector3 endPosition, bool isHitting, float width, float beamSpeed, float hitEffectScale)
    {
        start = startPosition;
        end = endPosition;
        hitting = this.isHitting = isHitting;
        laserStart = !isActive;
        laserEnd = false;
        isActive = true;
        isActiveTimer = 0.1f;
        isHittingTimer = isHitting ? 0.1f : 0f;
        if (enableLaser != null) enableLaser.SetActive(true);
        if (hurtCollider != null) hurtCollider.gameObject.SetActive(true);
    }

    private void Update()
    {
        isActivePrev = isActive;
        if (isActive && (isActiveTimer -= Time.deltaTime) <= 0f)
        {
            isActive = isHitting = false;
            laserEnd = true;
            if (enableLaser != null) enableLaser.SetActive(false);
            if (hurtCollider != null) hurtCollider.gameObject.SetActive(false);
        }
    }
}

public class ValuableObject : MonoBehaviour { }

public class ValuableWizardStaff : MonoBehaviour
{
    public SemiLaser semiLaser;
}

public class ItemGunLaser : MonoBehaviour
{
    public SemiLaser semiLaser;
}

/// <summary>
/// The game's content as it loads: the torque staff and the laser gun items with their prefabs, and
/// the Dumgolf staff valuable, registered under their resource paths. Prefabs sit under an inactive
/// holder, as assets outside the scene do.
/// </summary>
public static class GameContent
{
    public const string TorqueStaffPath = "Items/Item Staff Torque";
    public const string LaserGunPath = "Items/Item Gun Laser";
    public const string DumgolfStaffPath = "Valuables/06 Tall/Valuable Wizard Dumgolfs Staff";
    public static readonly List<Item> Items = new();
    private static Transform assets;

    public static void Load()
    {
        if (assets != null) return;
        GameObject holder = new("Game assets");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        assets = holder.transform;

        GameObject staff = Part("Item Staff Torque", assets);
        staff.AddComponent<PhotonView>();
        staff.AddComponent<Rigidbody>();
        staff.AddComponent<PhysGrabObjectImpactDetector>();
        staff.AddComponent<PhysGrabObject>();
        staff.AddComponent<ItemBattery>();
        staff.AddComponent<ItemToggle>();
        staff.AddComponent<ItemEquippable>();
        ItemStaffTorque torque = staff.AddComponent<ItemStaffTorque>();
        torque.particleSparkle = Particles("Sparkle", staff.transform, false);
        torque.loadedParticles = Particles("Loaded Particles", staff.transform, true);
        torque.denyParticles = Particles("Deny Particles", staff.transform, false);
        torque.chargeUpParticles = Particles("Charge Particles", staff.transform, true);
        foreach (System.Reflection.FieldInfo field in typeof(ItemStaffTorque).GetFields().Where(f => f.FieldType == typeof(Sound)))
        {
            field.SetValue(torque, new Sound());
        }
        torque.projectileSpawnPoint = Part("Projectile Spawn", staff.transform).transform;
        torque.projectileSpawnPoint.localPosition = new Vector3(0f, 0.6f, 0f);
        torque.screenArrow = Part("Screen Arrow", staff.transform).transform;
        torque.crystalMaterial = new Material(Shader.Find("Crystal"));
        torque.crystalRenderer = Part("Crystal", staff.transform).AddComponent<MeshRenderer>();
        torque.crystalRenderer.material = torque.crystalMaterial;
        GameObject light = Part("Light", staff.transform);
        light.AddComponent<Light>().color = new Color(0.4f, 0.6f, 1f);
        typeof(PropLight).GetField("lightComponent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(light.AddComponent<PropLight>(), light.GetComponent<Light>());
        Items.Add(ItemFor(staff, "Torque Staff", 8000f, 10000f, TorqueStaffPath));

        GameObject gun = Part("Item Gun Laser", assets);
        gun.AddComponent<PhysGrabObject>();
        gun.AddComponent<ItemGunLaser>().semiLaser = Laser(gun.transform, 15, 10);
        Items.Add(ItemFor(gun, "Laser Gun", 5000f, 6000f, LaserGunPath));

        GameObject valuable = Part("Valuable Wizard Dumgolfs Staff", assets);
        valuable.AddComponent<ValuableObject>();
        valuable.AddComponent<PhysGrabObjectCollider>();
        valuable.AddComponent<ValuableWizardStaff>().semiLaser = Laser(valuable.transform, 20, 10);
        Resources.Register(DumgolfStaffPath, valuable);
    }

    private static GameObject Part(string name, Transform parent)
    {
        GameObject part = new(name);
        part.transform.SetParent(parent, false);
        return part;
    }

    private static ParticleSystem Particles(string name, Transform parent, bool withChild)
    {
        ParticleSystem particles = Part(name, parent).AddComponent<ParticleSystem>();
        if (withChild) Part(name + " Child", particles.transform).AddComponent<ParticleSystem>().emissionRate = 5f;
        return particles;
    }

    /// <summary>
    /// A laser whose parts copied with it include a grab collider, as a valuable's do.
    /// </summary>
    public static SemiLaser Laser(Transform parent, int enemyDamage, int playerDamage)
    {
        GameObject laserObject = Part("Semi Laser", parent);
        laserObject.AddComponent<PhysGrabObjectCollider>();
        SemiLaser laser = laserObject.AddComponent<SemiLaser>();
        laser.enableLaser = Part("Laser Beam", laserObject.transform);
        laser.enableLaser.SetActive(false);
        HurtCollider hurt = Part("Hurt Collider", laserObject.transform).AddComponent<HurtCollider>();
        hurt.enemyDamage = enemyDamage;
        hurt.playerDamage = playerDamage;
        hurt.gameObject.SetActive(false);
        typeof(SemiLaser).GetField("hurtCollider", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(laser, hurt);
        return laser;
    }

    private static Item ItemFor(GameObject prefab, string itemName, float valueMin, float valueMax, string path)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = prefab.name;
        item.itemName = itemName;
        item.description = itemName + " from the shop.";
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = valueMin;
        item.value.valueMax = valueMax;
        item.colorPreset = ScriptableObject.CreateInstance<ColorPresets>();
        item.prefab = new PrefabRef { PrefabName = prefab.name, ResourcePath = path };
        item.maxAmount = 2;
        prefab.AddComponent<ItemAttributes>().item = item;
        Resources.Register(path, prefab);
        return item;
    }
}
