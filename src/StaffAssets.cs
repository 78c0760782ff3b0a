/*
 * Builds and registers a cloned staff item at runtime. It picks a native staff item carrying
 * ItemStaffTorque from the game's item dictionary and the library catalog, clones its prefab under
 * an inactive holder that survives scene loads, and replaces the torque component with a
 * ClownBeamStaff wired to the old component's particles, sounds and a cloned SemiLaser. It then
 * registers a cloned Item through Items.RegisterItem. TryRegister can be called repeatedly: once
 * templates exist it only rebinds them into StatsManager's item dictionary, the singleplayer
 * prefab pool and a path lookup. The localization helpers rewrite names and descriptions from the
 * current locale on templates and on live staffs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.RepoMoreStaffs;

public static class StaffAssets
{
    public const string NativeSourceStaffName = "Item Staff Torque";
    public const string NativeSourceStaffPath = "Items/Item Staff Torque";
    public const string DumgolfStaffPath = "Valuables/06 Tall/Valuable Wizard Dumgolfs Staff";
    public const string FallbackLaserItemPath = "Items/Item Gun Laser";

    /// <summary>
    /// One cloned Item per StaffKind, stored only after Register succeeds. SafeGetNativeItemPrefab
    /// skips these values, so a clone never becomes a source.
    /// </summary>
    public static readonly Dictionary<StaffKind, Item> Registered = new();
    /// <summary>
    /// The dormant prefab clones parented to holder, keyed the same way as Registered.
    /// </summary>
    public static readonly Dictionary<StaffKind, GameObject> Templates = new();
    /// <summary>
    /// Case-insensitive lookup from both resource path and item name to template. SyncPrefabPools
    /// fills it and TryGetTemplateByPath reads it.
    /// </summary>
    private static readonly Dictionary<string, GameObject> TemplatesByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of StaffKind values. Both dictionaries must reach this count before TemplatesReady is
    /// true.
    /// </summary>
    private static readonly int ExpectedKindCount = Enum.GetValues(typeof(StaffKind)).Length;
    /// <summary>
    /// Inactive parent kept across scene loads, so cloned templates stay dormant and are not
    /// unloaded with the scene.
    /// </summary>
    private static Transform? holder;
    /// <summary>
    /// Null until the first refresh, so the first non-forced RefreshLocalization always applies
    /// names.
    /// </summary>
    private static bool? lastLocaleJa;

    public static string Status { get; private set; } = "Waiting for native catalog";
    public static string LaserSourceUsed { get; private set; } = "Unresolved";

    /// <summary>
    /// True when every kind has a live template and an Item with a prefab. It does not check
    /// whether the current StatsManager catalog holds them.
    /// </summary>
    private static bool TemplatesReady => Registered.Count == ExpectedKindCount &&
                                          Templates.Count == ExpectedKindCount &&
                                          Templates.Values.All(t => t != null) &&
                                          Registered.Values.All(i => i != null && i.prefab != null);

    /// <summary>
    /// Adds a catalog check: each registered Item must be the exact instance stored under its name
    /// in the current itemDictionary. A new StatsManager, or a replaced entry, makes this false,
    /// and the director then retries registration.
    /// </summary>
    public static bool Ready => TemplatesReady &&
                                StatsManager.instance != null &&
                                Registered.Values.All(i => StatsManager.instance.itemDictionary.TryGetValue(i.name, out Item? current) && current == i);

    /// <summary>
    /// Returns false for a null or empty path, an unknown path or a destroyed template. In that
    /// case prefab is null despite the non-nullable signature.
    /// </summary>
    public static bool TryGetTemplateByPath(string path, out GameObject prefab)
    {
        if (!string.IsNullOrEmpty(path) && TemplatesByPath.TryGetValue(path, out GameObject? template) && template != null)
        {
            prefab = template;
            return true;
        }
        prefab = null!;
        return false;
    }

    /// <summary>
    /// Reads the RunManager's singleplayer prefab pool through a reflected field. Returns null when
    /// the run manager or the field is missing, or when the value is not that dictionary type.
    /// </summary>
    private static Dictionary<string, UnityEngine.Object>? GetSingleplayerPool()
    {
        if (RunManager.instance == null || NativeAccess.SingleplayerPoolField == null)
        {
            return null;
        }
        return NativeAccess.SingleplayerPoolField.GetValue(RunManager.instance) as Dictionary<string, UnityEngine.Object>;
    }

    /// <summary>
    /// Returns null for registered clones, for items without a resource path and for the Clown Beam
    /// path. Otherwise it prefers the pooled object for the path and falls back to loading that
    /// same path from Resources.
    /// </summary>
    private static GameObject? SafeGetNativeItemPrefab(Item item)
    {
        if (item == null || item.prefab == null || Registered.Values.Contains(item))
        {
            return null;
        }

        string? path = item.prefab.ResourcePath;
        if (string.IsNullOrEmpty(path) || string.Equals(path, "Items/Item Staff Clown Beam", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        Dictionary<string, UnityEngine.Object>? pool = GetSingleplayerPool();
        if (pool != null && pool.TryGetValue(path, out UnityEngine.Object value) && value is GameObject pooled && pooled != null)
        {
            return pooled;
        }

        // Load only catalog prefabs already defined for this ItemAttributes.
        // Never scan or call Resources.LoadAll for unrelated custom mods.
        return Resources.Load<GameObject>(path);
    }

    /// <summary>
    /// Search order: the wizard staff valuable's semiLaser field, then any SemiLaser under it, then
    /// the laser gun's semiLaser field, then any SemiLaser under the gun. sourceLabel records which
    /// one matched, or "None" when all four fail.
    /// </summary>
    private static SemiLaser? ResolveNativeSemiLaser(out string sourceLabel)
    {
        GameObject? primary = Resources.Load<GameObject>(DumgolfStaffPath);
        if (primary != null)
        {
            // Passing true to GetComponentInChildren also searches inactive children.
            ValuableWizardStaff? staff = primary.GetComponent<ValuableWizardStaff>() ?? primary.GetComponentInChildren<ValuableWizardStaff>(true);
            if (staff != null && staff.semiLaser != null)
            {
                sourceLabel = $"{DumgolfStaffPath} (ValuableWizardStaff.semiLaser)";
                return staff.semiLaser;
            }
            SemiLaser? child = primary.GetComponentInChildren<SemiLaser>(true);
            if (child != null)
            {
                sourceLabel = $"{DumgolfStaffPath} (Child SemiLaser)";
                return child;
            }
        }

        // Fallback: the laser gun item's beam.
        GameObject? secondary = Resources.Load<GameObject>(FallbackLaserItemPath);
        if (secondary != null)
        {
            ItemGunLaser? gun = secondary.GetComponent<ItemGunLaser>() ?? secondary.GetComponentInChildren<ItemGunLaser>(true);
            if (gun != null && gun.semiLaser != null)
            {
                sourceLabel = $"{FallbackLaserItemPath} (ItemGunLaser.semiLaser)";
                return gun.semiLaser;
            }
            SemiLaser? child = secondary.GetComponentInChildren<SemiLaser>(true);
            if (child != null)
            {
                sourceLabel = $"{FallbackLaserItemPath} (Child SemiLaser)";
                return child;
            }
        }

        sourceLabel = "None";
        return null;
    }

    /// <summary>
    /// Returns Ready on success, and every early return leaves its reason in Status. Once templates
    /// exist it skips cloning and only rebinds, so the director's half-second retries stay cheap
    /// after the first success.
    /// </summary>
    public static bool TryRegister()
    {
        if (StatsManager.instance == null)
        {
            Status = "Waiting for StatsManager";
            return false;
        }

        if (TemplatesReady)
        {
            return BindCurrentCatalog();
        }

        // Candidates are de-duplicated items from both catalogs whose loadable prefab has
        // ItemStaffTorque but not MoreStaffBase. Ordinal sorting by name makes the fallback choice
        // stable when the named source is absent.
        Item[] candidates = StatsManager.instance.itemDictionary.Values
            .Concat(Items.AllItems)
            .Distinct()
            .Select(i => new { Item = i, Prefab = SafeGetNativeItemPrefab(i) })
            .Where(x => x.Item != null && x.Prefab != null && x.Prefab.GetComponent<ItemStaffTorque>() != null && x.Prefab.GetComponent<MoreStaffBase>() == null)
            .OrderBy(x => x.Item.name, StringComparer.Ordinal)
            .Select(x => x.Item)
            .ToArray();
        // Prefers the exact native staff name; otherwise the first candidate in sorted order.
        Item? source = candidates.FirstOrDefault(x => string.Equals(x.name, NativeSourceStaffName, StringComparison.Ordinal)) ??
            candidates.FirstOrDefault();

        if (source == null)
        {
            Status = $"Native source staff unavailable; catalog count={Items.AllItems.Count}";
            return false;
        }

        SemiLaser? semiLaser = ResolveNativeSemiLaser(out string sourceLabel);
        LaserSourceUsed = sourceLabel;
        if (semiLaser == null)
        {
            Status = "Native SemiLaser source unavailable";
            return false;
        }

        // Created once. Because the holder is inactive, clones parented to it stay inactive in the
        // hierarchy even though Register sets each clone itself active.
        if (holder == null)
        {
            GameObject g = new("More Staffs dormant templates");
            g.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(g);
            holder = g.transform;
        }

        // Only kinds lacking an Item or a live template are rebuilt, so an earlier partial failure
        // resumes without duplicating finished kinds.
        foreach (StaffKind kind in Enum.GetValues(typeof(StaffKind)))
        {
            if (!Registered.ContainsKey(kind) || !Templates.TryGetValue(kind, out GameObject? oldTemplate) || oldTemplate == null)
            {
                Register(source, semiLaser, kind);
            }
        }
        return BindCurrentCatalog();
    }

    /// <summary>
    /// Maps both the resource path and the item name to the template, and puts the template into
    /// the singleplayer pool under that path, so spawning by path finds the clone. Without a
    /// resource path, an item named X uses "Items/X".
    /// </summary>
    private static void SyncPrefabPools(Item item, GameObject template)
    {
        if (item == null || item.prefab == null || template == null)
        {
            return;
        }

        string? path = item.prefab.ResourcePath;
        if (string.IsNullOrEmpty(path))
        {
            path = "Items/" + item.name;
        }

        // Known-path map is exactly scoped. No global Resources.LoadAll and no
        // PhotonNetwork.PrefabCache/NetworkPrefabs mutation here.
        TemplatesByPath[path] = template;
        TemplatesByPath[item.name] = template;

        Dictionary<string, UnityEngine.Object>? pool = GetSingleplayerPool();
        if (pool != null)
        {
            pool[path] = template;
        }
    }

    /// <summary>
    /// Writes each registered item into the current StatsManager itemDictionary. It stops with
    /// false when a different Item instance already holds the same name, which leaves later kinds
    /// unbound. The Status text is set before returning, but the result comes from the live Ready
    /// check.
    /// </summary>
    private static bool BindCurrentCatalog()
    {
        StatsManager? stats = StatsManager.instance;
        if (stats == null)
        {
            return false;
        }

        foreach (KeyValuePair<StaffKind, Item> pair in Registered)
        {
            Item item = pair.Value;
            if (item == null)
            {
                continue;
            }

            if (Templates.TryGetValue(pair.Key, out GameObject? template) && template != null)
            {
                SyncPrefabPools(item, template);
            }

            // A null entry or our own item is overwritten; only a distinct non-null Item counts as
            // a conflict.
            if (stats.itemDictionary.TryGetValue(item.name, out Item? existing) && existing != null && existing != item)
            {
                Status = "Conflicting native item ID: " + item.name;
                return false;
            }
            stats.itemDictionary[item.name] = item;
        }
        RefreshLocalization(force: true);
        Status = "Ready: Clown Beam Staff registered (" + LaserSourceUsed + ")";
        return Ready;
    }

    /// <summary>
    /// Any exception from the locale lookup counts as not Japanese. A code such as "ja-JP" matches
    /// by prefix, ignoring case.
    /// </summary>
    public static bool IsJapanese()
    {
        try
        {
            string? code = SemiFunc.LocaleGetCode();
            return !string.IsNullOrEmpty(code) && code.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unknown kinds get a fixed English placeholder whatever the locale.
    /// </summary>
    public static string ResolveName(StaffKind kind)
    {
        bool ja = IsJapanese();
        return kind switch
        {
            StaffKind.ClownBeam => ja ? "ピエロビームの杖" : "Clown Beam Staff",
            _ => "Unknown Staff"
        };
    }

    public static string ResolveDescription(StaffKind kind)
    {
        bool ja = IsJapanese();
        return kind switch
        {
            StaffKind.ClownBeam => ja
                ? "上を向いて魔力を溜め、前へ構えて撃つピエロビームの杖。高威力の深紅レーザーを照射し、敵を撃破する。照射中に手放すと激しい反動で暴れる。"
                : "Look up to charge, lower to aim, and fire a sweeping Clown laser beam. Burns enemies on contact and bucks with wild recoil if dropped mid-blast.",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Without force, does nothing when the Japanese/non-Japanese result has not changed since the
    /// last call. Otherwise it updates the Item data and template ItemAttributes for each
    /// registered kind, then every live staff in MoreStaffBase.Active, so a language switch also
    /// reaches staffs already spawned.
    /// </summary>
    public static void RefreshLocalization(bool force = false)
    {
        bool ja = IsJapanese();
        if (!force && lastLocaleJa == ja)
        {
            return;
        }
        lastLocaleJa = ja;

        foreach (KeyValuePair<StaffKind, Item> pair in Registered)
        {
            Item? item = pair.Value;
            if (item == null)
            {
                continue;
            }

            item.itemName = ResolveName(pair.Key);
            // Keep Localized collection empty so the cloned prefab's ItemAttributes.UpdateLocalization()
            // does not override our manual name.
            item.itemNameLocalized = null!;
            item.description = ResolveDescription(pair.Key);

            if (Templates.TryGetValue(pair.Key, out GameObject? template) && template != null)
            {
                ItemAttributes? attrs = template.GetComponent<ItemAttributes>();
                if (attrs != null)
                {
                    ApplyLocalization(attrs, pair.Key);
                }
            }
        }

        foreach (MoreStaffBase active in MoreStaffBase.Active)
        {
            if (active != null)
            {
                ItemAttributes? attrs = active.GetComponent<ItemAttributes>();
                if (attrs != null)
                {
                    ApplyLocalization(attrs, active.Kind);
                }
            }
        }
    }

    /// <summary>
    /// Writes name and description onto the shared Item, then sets internal ItemAttributes fields
    /// through NativeAccess: both name fields get the resolved name, and the tag and prompt name
    /// are cleared.
    /// </summary>
    public static void ApplyLocalization(ItemAttributes attributes, StaffKind kind)
    {
        if (attributes == null)
        {
            return;
        }

        string name = ResolveName(kind);
        string desc = ResolveDescription(kind);
        if (attributes.item != null)
        {
            attributes.item.itemName = name;
            attributes.item.itemNameLocalized = null!;
            attributes.item.description = desc;
        }

        NativeAccess.ItemName(attributes) = name;
        NativeAccess.CachedItemName(attributes) = name;
        NativeAccess.ItemTag(attributes) = string.Empty;
        NativeAccess.PromptName(attributes) = string.Empty;
    }

    /// <summary>
    /// Tries the MoreStaffBase component first, then a registered Item matched by reference or by
    /// name. On failure it still sets kind to ClownBeam and returns false, so callers must check
    /// the result.
    /// </summary>
    public static bool TryGetKind(ItemAttributes? attributes, out StaffKind kind)
    {
        if (attributes != null)
        {
            MoreStaffBase? moreStaff = attributes.GetComponent<MoreStaffBase>();
            if (moreStaff != null)
            {
                kind = moreStaff.Kind;
                return true;
            }

            // Fall back to matching the registered item by reference or name.
            if (attributes.item != null)
            {
                foreach (KeyValuePair<StaffKind, Item> pair in Registered)
                {
                    if (pair.Value == attributes.item || pair.Value.name == attributes.item.name)
                    {
                        kind = pair.Key;
                        return true;
                    }
                }
            }
        }

        kind = StaffKind.ClownBeam;
        return false;
    }

    /// <summary>
    /// Builds one undo action for each StatsManager dictionary whose key starts with "item". Each
    /// action restores the earlier value for itemName, or removes the key if it was absent. Values
    /// are captured now, so running the actions later undoes whatever RegisterItem wrote for this
    /// name.
    /// </summary>
    private static List<Action> PreserveExistingStats(string itemName)
    {
        List<Action> restore = new();
        if (StatsManager.instance == null)
        {
            return restore;
        }

        // Remember the item* stat entries for this name so they can be restored
        // after RegisterItem returns.
        foreach (KeyValuePair<string, Dictionary<string, int>> pair in NativeAccess.Dictionaries(StatsManager.instance))
        {
            if (!pair.Key.StartsWith("item", StringComparison.Ordinal))
            {
                continue;
            }

            Dictionary<string, int> data = pair.Value;
            bool existed = data.TryGetValue(itemName, out int value);
            restore.Add(() =>
            {
                if (existed)
                {
                    data[itemName] = value;
                }
                else
                {
                    data.Remove(itemName);
                }
            });
        }
        return restore;
    }

    /// <summary>
    /// Throws on failure; the director catches and logs the exception. The order matters: the old
    /// ItemStaffTorque references are read before the component is destroyed, and the Item and
    /// ItemAttributes are filled before RegisterItem runs.
    /// </summary>
    private static void Register(Item source, SemiLaser sourceSemiLaser, StaffKind kind)
    {
        // Source prefab order: the pool or Resources copy by path, then the PrefabRef's prefab,
        // then the fixed native path.
        GameObject prefabSource = SafeGetNativeItemPrefab(source) ?? source.prefab.Prefab ?? Resources.Load<GameObject>(NativeSourceStaffPath) ??
            throw new InvalidOperationException("Source staff prefab missing");
        GameObject staff = UnityEngine.Object.Instantiate(prefabSource, holder, false);
        // Sets the clone itself active so later copies made from it start active, while the holder
        // keeps this template inactive.
        staff.SetActive(true);
        staff.name = StaffRules.ItemName(kind);

        ItemStaffTorque? old = staff.GetComponent<ItemStaffTorque>();
        if (old == null)
        {
            throw new InvalidOperationException("Cloned template missing ItemStaffTorque");
        }
        ParticleSystem? sparkle = old.particleSparkle;
        ParticleSystem? loaded = old.loadedParticles;
        ParticleSystem? denyP = old.denyParticles;
        ParticleSystem? chargeP = old.chargeUpParticles;
        Sound? denySound = old.denySound;
        Sound? denyUi = old.denySoundUI;
        Sound? chargeSound = old.chargeUpSound;
        Sound? lightning = old.lightning01Sound;
        Sound? cast = old.castSound;
        Sound? choir1 = old.choir01Sound;
        Sound? choir2 = old.choir02Sound;
        Sound? chargeLoop = old.chargeUpSoundLoop;
        Sound? lowLoop = old.loadedLowSoundLoop;
        Sound? highLoop = old.loadedHighSoundLoop;
        Transform? projectileSpawn = old.projectileSpawnPoint;
        Material? crystal = old.crystalMaterial;
        Renderer? crystalRenderer = old.crystalRenderer;
        Transform? screenArrow = old.screenArrow;
        // DestroyImmediate removes the torque component at once rather than at frame end, so it
        // never coexists with the staff component added below.
        UnityEngine.Object.DestroyImmediate(old);

        // The laser copy is parented to the staff and placed at the projectile spawn point's local
        // position, or at a fixed offset when there is none.
        GameObject semiLaserClone = UnityEngine.Object.Instantiate(sourceSemiLaser.gameObject, staff.transform, false);
        semiLaserClone.name = "ClownBeamSemiLaser";
        semiLaserClone.transform.localPosition = projectileSpawn != null ? projectileSpawn.localPosition : new Vector3(0f, 0.595f, 0f);
        semiLaserClone.transform.localRotation = Quaternion.identity;
        // Strips any valuable, wizard staff and grab-collider scripts the laser copy carried over
        // from its source object.
        foreach (ValuableObject v in semiLaserClone.GetComponentsInChildren<ValuableObject>(true))
        {
            UnityEngine.Object.DestroyImmediate(v);
        }
        foreach (ValuableWizardStaff v in semiLaserClone.GetComponentsInChildren<ValuableWizardStaff>(true))
        {
            UnityEngine.Object.DestroyImmediate(v);
        }
        foreach (PhysGrabObjectCollider v in semiLaserClone.GetComponentsInChildren<PhysGrabObjectCollider>(true))
        {
            UnityEngine.Object.DestroyImmediate(v);
        }
        SemiLaser clonedSemiLaser = semiLaserClone.GetComponent<SemiLaser>() ??
            throw new InvalidOperationException("Cloned SemiLaser object missing SemiLaser component");
        // The beam visual starts hidden.
        if (clonedSemiLaser.enableLaser != null)
        {
            clonedSemiLaser.enableLaser.SetActive(false);
        }

        PropLight? propLight = staff.GetComponentInChildren<PropLight>(true);
        Material? staffMaterial = StaffVisuals.ApplyClownBeamLook(staff, crystal, crystalRenderer, propLight, sparkle, loaded, chargeP, projectileSpawn, screenArrow);

        ClownBeamStaff component = staff.AddComponent<ClownBeamStaff>();
        component.Kind = kind;
        component.particleSparkle = sparkle;
        component.loadedParticles = loaded;
        component.denyParticles = denyP;
        component.chargeUpParticles = chargeP;
        component.denySound = denySound;
        component.denySoundUI = denyUi;
        component.chargeUpSound = chargeSound;
        component.lightning01Sound = lightning;
        component.castSound = cast;
        component.choir01Sound = choir1;
        component.choir02Sound = choir2;
        component.chargeUpSoundLoop = chargeLoop;
        component.loadedLowSoundLoop = lowLoop;
        component.loadedHighSoundLoop = highLoop;
        // These fields may still be null when the source prefab lacked them; the null-forgiving
        // operator only silences the compiler.
        component.projectileSpawnPoint = projectileSpawn!;
        component.crystalMaterial = staffMaterial!;
        component.crystalRenderer = crystalRenderer!;
        component.screenArrow = screenArrow!;
        component.loadedColor = StaffVisuals.MainColor(kind);
        component.semiLaser = clonedSemiLaser;

        // Instantiate copies the Item asset. value and colorPreset are copied as well, so editing
        // them leaves the source item unchanged.
        Item item = UnityEngine.Object.Instantiate(source);
        item.name = staff.name;
        item.itemName = ResolveName(kind);
        item.itemNameLocalized = null!;
        item.description = ResolveDescription(kind);
        // The multiplier comes from config, or 1.15 when that entry is absent. ScaledShopValue
        // receives the source bound, the multiplier and 9500 or 11500.
        float shopMultiplier = Plugin.ShopPriceMultiplier != null ? Plugin.ShopPriceMultiplier.Value : 1.15f;
        int sourceMin = source.value != null ? (int)source.value.valueMin : 0;
        int sourceMax = source.value != null ? (int)source.value.valueMax : 0;
        item.value = source.value != null ? UnityEngine.Object.Instantiate(source.value) : ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = StaffRules.ScaledShopValue(sourceMin, shopMultiplier, 9500);
        item.value.valueMax = StaffRules.ScaledShopValue(sourceMax, shopMultiplier, 11500);
        // Keeps the range from being inverted: if scaling gave min 12000 and max 11500, max
        // becomes 12000.
        if (item.value.valueMax < item.value.valueMin)
        {
            item.value.valueMax = item.value.valueMin;
        }

        Color kindMain = StaffVisuals.MainColor(kind);
        item.colorPreset = source.colorPreset != null ? UnityEngine.Object.Instantiate(source.colorPreset) : ScriptableObject.CreateInstance<ColorPresets>();
        item.colorPreset.colorMain = kindMain;
        // The light color is 25% of the way toward white, and the dark color multiplies every
        // channel, alpha included, by 0.55. For red (1,0,0,1) that gives light (1,0.25,0.25,1) and
        // dark (0.55,0,0,0.55).
        item.colorPreset.colorLight = Color.Lerp(kindMain, Color.white, 0.25f);
        item.colorPreset.colorDark = kindMain * 0.55f;
        item.itemType = source.itemType;
        item.itemVolume = source.itemVolume;
        item.itemSecretShopType = SemiFunc.itemSecretShopType.Disabled;
        item.spawnRotationOffset = source.spawnRotationOffset;
        item.physicalItem = true;
        item.disabled = false;
        item.maxPurchase = false;
        item.status = Item.Status.Active;
        item.minPlayerCount = 1;
        // At least 3 owned and at least 1 in the shop; higher source limits are kept.
        item.maxAmount = Math.Max(source.maxAmount, 3);
        item.maxAmountInShop = Math.Max(source.maxAmountInShop, 1);

        ItemAttributes attributes = staff.GetComponent<ItemAttributes>();
        attributes.item = item;
        attributes.icon = null;
        ApplyLocalization(attributes, kind);
        // The restore actions run in the finally block, so the stats are put back even when
        // RegisterItem throws. A failed registration destroys the clone, so a retry leaves no
        // orphan under the holder.
        List<Action> restoreOtherStats = PreserveExistingStats(item.name);
        PrefabRef prefab;
        try
        {
            prefab = Items.RegisterItem(attributes);
        }
        catch
        {
            UnityEngine.Object.Destroy(staff);
            throw;
        }
        finally
        {
            foreach (Action restore in restoreOtherStats)
            {
                restore();
            }
        }
        if (prefab == null)
        {
            UnityEngine.Object.Destroy(staff);
            throw new InvalidOperationException("Cannot register " + staff.name);
        }

        // The dictionaries are filled only after success, so an earlier throw leaves this kind
        // eligible for a rebuild on the next TryRegister.
        item.prefab = prefab;
        Registered[kind] = item;
        Templates[kind] = staff;
        SyncPrefabPools(item, staff);
        Plugin.Log.LogInfo($"Registered {item.itemName} (value={item.value.valueMin}..{item.value.valueMax}, type={item.itemType}, vol={item.itemVolume}, source={LaserSourceUsed}).");
    }
}
