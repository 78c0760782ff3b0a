/*
 * Harmony patches that make staff prefabs loadable and keep the staff catalogue registered.
 * Resources.Load(string, Type) calls for GameObject are answered first from StaffAssets templates
 * by path, then from REPOLib's network prefabs. Only when both miss does the original load run.
 * Other patches call StaffAssets.TryRegister around several item, shop and stats catalogue
 * methods, and reapply staff text after ItemAttributes localization or setup.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Lorrato.RepoMoreStaffs
{
    [HarmonyPatch(typeof(Resources), "Load", new Type[] { typeof(string), typeof(Type) })]
    internal static class StaffPrefabResourceFallback
    {
        private delegate bool TryGetNetPrefabDelegate(string prefabId, out GameObject prefab);

        // Built once when the type initializes. It is null if the REPOLib method is not found, and
        // the network prefab lookup is then skipped.
        private static readonly TryGetNetPrefabDelegate TryGetNetPrefab = CreateDelegate();

        private static TryGetNetPrefabDelegate CreateDelegate()
        {
            MethodInfo method = AccessTools.Method(
                typeof(REPOLib.Modules.NetworkPrefabs),
                "TryGetNetworkPrefab",
                new Type[] { typeof(string), typeof(GameObject).MakeByRefType() });
            if (method == null) return null;
            return (TryGetNetPrefabDelegate)Delegate.CreateDelegate(typeof(TryGetNetPrefabDelegate), method);
        }

        // Returning false skips Resources.Load and uses __result. Non-GameObject requests and
        // paths found by neither lookup return true and load normally.
        private static bool Prefix(string path, Type systemTypeInstance, ref UnityEngine.Object __result)
        {
            if (systemTypeInstance == typeof(GameObject))
            {
                GameObject staff;
                if (StaffAssets.TryGetTemplateByPath(path, out staff) && staff != null)
                {
                    __result = staff;
                    return false;
                }
                GameObject prefab;
                if (TryGetNetPrefab != null && TryGetNetPrefab(path, out prefab) && prefab != null)
                {
                    __result = prefab;
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
    internal static class NativeStaffCatalogReady
    {
        /// <summary>
        /// Runs after the stats manager has loaded its items from the folder.
        /// </summary>
        private static void Postfix()
        {
            StaffAssets.TryRegister();
        }
    }

    [HarmonyPatch]
    internal static class TruckStaffCatalogReady
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            // Patches every method named ItemsInitialize declared on ItemManager, whatever its
            // parameters.
            return AccessTools.GetDeclaredMethods(typeof(ItemManager))
                .Where(m => m.Name == "ItemsInitialize");
        }

        private static void Prefix() { StaffAssets.TryRegister(); }
    }

    [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
    internal static class ShopStaffCatalogReady
    {
        private static void Prefix() { StaffAssets.TryRegister(); }
    }

    [HarmonyPatch(typeof(ItemManager), "GetPurchasedItems")]
    internal static class OwnedStaffCatalogReady
    {
        private static void Prefix() { StaffAssets.TryRegister(); }
    }

    [HarmonyPatch]
    internal static class StaffLocalizationReady
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo localization = AccessTools.Method(typeof(ItemAttributes), "RefreshLocalizations");
            // Only methods that are found are yielded, so a missing one is simply not patched.
            if (localization != null) yield return localization;
            MethodInfo setup = AccessTools.Method(typeof(ItemAttributes), "StartSetup");
            if (setup != null) yield return setup;
        }

        private static void Postfix(ItemAttributes __instance)
        {
            // Refreshes staff localization generally, then applies kind-specific text only when
            // this ItemAttributes is recognized as a staff.
            StaffAssets.RefreshLocalization(false);
            StaffKind kind;
            if (StaffAssets.TryGetKind(__instance, out kind))
                StaffAssets.ApplyLocalization(__instance, kind);
        }
    }
}
