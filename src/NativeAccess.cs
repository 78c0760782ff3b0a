/*
 * Reaches private state of game components through Harmony field references, so other code can
 * read and write fields the game does not expose. The static readonly references are built when
 * the class is first used, each bound to one field name. StopLaserImmediately uses the private
 * laser references to force a beam off in a single call. Host and Multiplayer check
 * GameManager.instance first, so both return false before the game manager exists. Id picks its
 * source of number from Multiplayer.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.RepoMoreStaffs
{
    public static class NativeAccess
    {
        /// <summary>
        /// Forces the beam straight into its ended state instead of letting its timers run down:
        /// both timers are zeroed, the active, previous-active, hitting and start flags are cleared
        /// and the end flag is set. A null laser is ignored.
        /// </summary>
        public static void StopLaserImmediately(SemiLaser laser)
        {
            if (laser == null) return;
            LaserActiveTimer(laser) = 0f;
            LaserIsActive(laser) = false;
            LaserIsActivePrev(laser) = false;
            LaserHittingTimer(laser) = 0f;
            LaserIsHitting(laser) = false;
            LaserStartFlag(laser) = false;
            LaserEndFlag(laser) = true;
            // Prefers the cached hurtCollider field and falls back to searching children,
            // including inactive ones, so a collider is still found when the field was never
            // assigned; disabling its object stops further damage from the beam.
            var collider = LaserHurtCollider(laser) != null ? LaserHurtCollider(laser) : laser.GetComponentInChildren<HurtCollider>(true);
            if (collider != null) collider.gameObject.SetActive(false);
            if (laser.enableLaser != null) laser.enableLaser.SetActive(false);
        }

        /// <summary>
        /// Each FieldRef call returns a ref to the named private field, so assigning through it, as
        /// StopLaserImmediately does, writes the field on that instance.
        /// </summary>
        internal static readonly AccessTools.FieldRef<ItemAttributes, string> InstanceName = AccessTools.FieldRefAccess<ItemAttributes, string>("instanceName");
        internal static readonly AccessTools.FieldRef<ItemAttributes, string> ItemName = AccessTools.FieldRefAccess<ItemAttributes, string>("itemName");
        internal static readonly AccessTools.FieldRef<ItemAttributes, string> CachedItemName = AccessTools.FieldRefAccess<ItemAttributes, string>("cachedItemName");
        internal static readonly AccessTools.FieldRef<ItemAttributes, string> ItemTag = AccessTools.FieldRefAccess<ItemAttributes, string>("itemTag");
        internal static readonly AccessTools.FieldRef<ItemAttributes, string> PromptName = AccessTools.FieldRefAccess<ItemAttributes, string>("promptName");
        internal static readonly AccessTools.FieldRef<StatsManager, System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.Dictionary<string, int>>> Dictionaries = AccessTools.FieldRefAccess<StatsManager, System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.Dictionary<string, int>>>("dictionaryOfDictionaries");
        /// <summary>
        /// Held as a FieldInfo rather than a FieldRef, so callers go through reflection GetValue
        /// and SetValue.
        /// </summary>
        internal static readonly FieldInfo SingleplayerPoolField = AccessTools.Field(typeof(RunManager), "singleplayerPool");
        private static readonly AccessTools.FieldRef<SemiLaser, float> LaserActiveTimer = AccessTools.FieldRefAccess<SemiLaser, float>("isActiveTimer");
        private static readonly AccessTools.FieldRef<SemiLaser, bool> LaserIsActive = AccessTools.FieldRefAccess<SemiLaser, bool>("isActive");
        private static readonly AccessTools.FieldRef<SemiLaser, bool> LaserIsActivePrev = AccessTools.FieldRefAccess<SemiLaser, bool>("isActivePrev");
        private static readonly AccessTools.FieldRef<SemiLaser, float> LaserHittingTimer = AccessTools.FieldRefAccess<SemiLaser, float>("isHittingTimer");
        private static readonly AccessTools.FieldRef<SemiLaser, bool> LaserIsHitting = AccessTools.FieldRefAccess<SemiLaser, bool>("isHitting");
        private static readonly AccessTools.FieldRef<SemiLaser, bool> LaserStartFlag = AccessTools.FieldRefAccess<SemiLaser, bool>("laserStart");
        private static readonly AccessTools.FieldRef<SemiLaser, bool> LaserEndFlag = AccessTools.FieldRefAccess<SemiLaser, bool>("laserEnd");
        internal static readonly AccessTools.FieldRef<SemiLaser, HurtCollider> LaserHurtCollider = AccessTools.FieldRefAccess<SemiLaser, HurtCollider>("hurtCollider");
        internal static readonly AccessTools.FieldRef<ItemBattery, int> BatteryLifeInt = AccessTools.FieldRefAccess<ItemBattery, int>("batteryLifeInt");
        internal static readonly AccessTools.FieldRef<ItemEquippable, bool> EquippableIsEquipped = AccessTools.FieldRefAccess<ItemEquippable, bool>("isEquipped");
        internal static readonly AccessTools.FieldRef<PhysGrabObject, PhysGrabObjectImpactDetector> PhysImpactDetector = AccessTools.FieldRefAccess<PhysGrabObject, PhysGrabObjectImpactDetector>("impactDetector");
        internal static readonly AccessTools.FieldRef<PhysGrabObject, PlayerAvatar> PhysLastPlayerGrabbing = AccessTools.FieldRefAccess<PhysGrabObject, PlayerAvatar>("lastPlayerGrabbing");
        internal static readonly AccessTools.FieldRef<PhysGrabObject, bool> PhysIsRotating = AccessTools.FieldRefAccess<PhysGrabObject, bool>("isRotating");
        internal static readonly AccessTools.FieldRef<HurtCollider, PlayerAvatar> HurtPlayerCausingOverride = AccessTools.FieldRefAccess<HurtCollider, PlayerAvatar>("playerCausingHurtOverride");
        internal static readonly AccessTools.FieldRef<PropLight, Light> PropLightComponent = AccessTools.FieldRefAccess<PropLight, Light>("lightComponent");
        public static bool Host { get { return GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer(); } }
        public static bool Multiplayer { get { return GameManager.instance != null && SemiFunc.IsMultiplayer(); } }
        /// <summary>
        /// Returns 0 for a null component. Offline, the Unity instance ID is used, which is local
        /// to this process. In multiplayer the PhotonView ViewID is used so all clients agree on
        /// the number. A component without a PhotonView also yields 0, the same as null.
        /// </summary>
        public static int Id(Component component)
        {
            if (component == null) return 0;
            if (!Multiplayer) return component.GetInstanceID();
            PhotonView view = component.GetComponent<PhotonView>();
            return view != null ? view.ViewID : 0;
        }
        /// <summary>
        /// True only when x, y and z each pass StaffRules.Finite.
        /// </summary>
        public static bool Finite(Vector3 value) { return StaffRules.Finite(value.x) && StaffRules.Finite(value.y) && StaffRules.Finite(value.z); }
    }
}
