/*
 * Checks how StaffAssets registers the ClownBeam staff item against StatsManager and the native
 * sources it clones from, and how the patched Resources.Load answers paths. Unregister removes the
 * item from the dictionary and clears Registered and Templates, so the next TryRegister starts
 * from nothing. The status test breaks one source at a time, checks the reported reason, then
 * restores that source before the next step, so the order of its blocks matters.
 */
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Lorrato.RepoMoreStaffs.Tests;

public class CatalogTests : HostedTest
{
    /// <summary>
    /// The staff's item ID is the key in both itemDictionary and itemsPurchased, and is also a name
    /// that Resources.Load answers with the template.
    /// </summary>
    private static readonly string ItemName = StaffRules.ItemName(StaffKind.ClownBeam);

    /// <summary>
    /// Forgets the registered staff, so that the next TryRegister clones it anew.
    /// </summary>
    private static void Unregister()
    {
        // The dictionary entry and both caches are cleared together, so no step below sees a
        // half-registered staff.
        StatsManager.instance.itemDictionary.Remove(ItemName);
        StaffAssets.Registered.Clear();
        StaffAssets.Templates.Clear();
    }

    [Fact]
    public void Status_SaysWhyTheStaffIsNotReady()
    {
        // With no StatsManager, TryRegister must fail before it looks at any source. A new
        // StatsManager is then added and loads its items, so the later steps have a native
        // dictionary again.
        Object.DestroyImmediate(StatsManager.instance);
        Assert.False(StaffAssets.TryRegister());
        Assert.Equal("Waiting for StatsManager", StaffAssets.Status);
        Game.gameObject.AddComponent<StatsManager>().LoadItemsFromFolder();

        // Removing the native source staff from the dictionary takes away the first source that
        // registration needs. It is put back under its own name afterwards.
        Unregister();
        Item torque = StatsManager.instance.itemDictionary[StaffAssets.NativeSourceStaffName];
        StatsManager.instance.itemDictionary.Remove(torque.name);
        Assert.False(StaffAssets.TryRegister());
        Assert.StartsWith("Native source staff unavailable", StaffAssets.Status);
        StatsManager.instance.itemDictionary[torque.name] = torque;

        // The laser can come from the Dumgolf wizard staff or, failing that, from the fallback
        // laser gun. Destroying the wizard's semiLaser forces the fallback, and LaserSourceUsed
        // names the path and the field it came from.
        ValuableWizardStaff wizard = Resources.Load<GameObject>(StaffAssets.DumgolfStaffPath).GetComponent<ValuableWizardStaff>();
        ItemGunLaser gun = Resources.Load<GameObject>(StaffAssets.FallbackLaserItemPath).GetComponent<ItemGunLaser>();
        Object.DestroyImmediate(wizard.semiLaser.gameObject);
        Assert.True(StaffAssets.TryRegister());
        Assert.Equal(StaffAssets.FallbackLaserItemPath + " (ItemGunLaser.semiLaser)", StaffAssets.LaserSourceUsed);
        Unregister();
        // With both lasers gone there is no SemiLaser to copy. Both are then rebuilt with
        // GameContent.Laser, so that later steps see the sources whole.
        Object.DestroyImmediate(gun.semiLaser.gameObject);
        Assert.False(StaffAssets.TryRegister());
        Assert.Equal("Native SemiLaser source unavailable", StaffAssets.Status);
        wizard.semiLaser = GameContent.Laser(wizard.transform, 20, 10);
        gun.semiLaser = GameContent.Laser(gun.transform, 15, 10);

        // A foreign Item under the staff's ID is refused rather than overwritten. Once that Item
        // is removed, registration succeeds and takes the laser from the Dumgolf staff again.
        Item other = ScriptableObject.CreateInstance<Item>();
        other.name = ItemName;
        StatsManager.instance.itemDictionary[ItemName] = other;
        Assert.False(StaffAssets.TryRegister());
        Assert.Equal("Conflicting native item ID: " + ItemName, StaffAssets.Status);
        StatsManager.instance.itemDictionary.Remove(ItemName);
        Assert.True(StaffAssets.TryRegister());
        Assert.StartsWith(StaffAssets.DumgolfStaffPath, StaffAssets.LaserSourceUsed);
    }

    [Fact]
    public void Register_KeepsTheItemsEarlierStats()
    {
        // Two purchases recorded before re-registration must survive it, and ItemsInitialize must
        // list the newly registered Item twice. The count is set back to 0 at the end, so other
        // tests start with none bought.
        StatsManager.instance.itemsPurchased[ItemName] = 2;
        Unregister();
        Assert.True(StaffAssets.TryRegister());
        Assert.Equal(2, StatsManager.instance.itemsPurchased[ItemName]);
        ItemManager.instance.ItemsInitialize();
        Assert.Equal(2, ItemManager.instance.purchasedItems.Count(i => i == StaffAssets.Registered[StaffKind.ClownBeam]));
        StatsManager.instance.itemsPurchased[ItemName] = 0;
    }

    [Fact]
    public void ResourcesLoad_ServesTemplatesThenNetworkPrefabsAndLeavesTheRestNative()
    {
        // The lowercased path and the bare item name both resolve to the template, and a prefab
        // registered through NetworkPrefabs is served next. A non-GameObject type and an unknown
        // path give null, while the native staff path still loads the real torque staff.
        GameObject template = StaffAssets.Templates[StaffKind.ClownBeam];
        Assert.Same(template, Resources.Load(StaffPath.ToLowerInvariant(), typeof(GameObject)));
        Assert.Same(template, Resources.Load<GameObject>(ItemName));
        GameObject networked = new("Networked");
        NetworkPrefabs.RegisterNetworkPrefab("Custom/Networked", networked);
        Assert.Same(networked, Resources.Load<GameObject>("Custom/Networked"));
        Assert.Null(Resources.Load(StaffPath, typeof(Material)));
        Assert.Null(Resources.Load<GameObject>("Items/Unknown"));
        Assert.NotNull(Resources.Load<GameObject>(StaffAssets.NativeSourceStaffPath).GetComponent<ItemStaffTorque>());
    }
}
