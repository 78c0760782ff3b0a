/*
 * Loads the mod under BepInEx: binds the Clown Beam and shop settings, applies every Harmony patch
 * in the assembly, starts StaffNetwork, and hooks scene loads. On each loaded scene it makes sure
 * one persistent StaffDirector exists and tells it the scene changed.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Lorrato.RepoMoreStaffs
{
    [BepInPlugin(Guid, "Repo More Staffs", Version), BepInDependency("REPOLib", "4.2.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid serves as both the BepInEx plugin id and the Harmony instance id.
        /// </summary>
        public const string Guid = "com.lorrato.repomorestaffs", Version = "0.1.0";
        internal static ManualLogSource Log;
        public static ConfigEntry<float> BeamDuration, BeamRange, BeamEnemyDamageScale;
        public static ConfigEntry<bool> BeamFriendlyFire;
        public static ConfigEntry<float> ShopPriceMultiplier;
        private Harmony patches;

        private void Awake()
        {
            Log = Logger;
            // Settings are bound before PatchAll so patched methods that read these entries never
            // find them null.
            BeamDuration = Config.Bind("ClownBeamStaff", "BeamDuration", 2.2f, "Duration in seconds of each Clown Beam burst (0.5 - 6.0).");
            BeamRange = Config.Bind("ClownBeamStaff", "BeamRange", 15f, "Maximum reach in metres of the Clown Beam raycast (5 - 30).");
            BeamEnemyDamageScale = Config.Bind("ClownBeamStaff", "EnemyDamageMultiplier", 1f, "Enemy damage multiplier applied to the Clown Beam HurtCollider (0.25 - 3.0).");
            BeamFriendlyFire = Config.Bind("ClownBeamStaff", "FriendlyFire", true, "Whether the Clown Beam can hurt non-holding players (matches vanilla Clown/Dumgolf chaos; current holder is shielded at muzzle).");
            ShopPriceMultiplier = Config.Bind("Shop", "PriceMultiplier", 1.15f, "Price multiplier relative to vanilla Staff base value (0.5 - 3.0).");
            patches = new Harmony(Guid);
            patches.PatchAll(typeof(Plugin).Assembly);
            StaffNetwork.Initialize();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo("Repo More Staffs loaded; Clown Beam Staff registered when catalog initializes.");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The director object is created only when none exists and is marked
            // DontDestroyOnLoad, so later scenes reuse it; the next line expects Instance to be
            // set once AddComponent returns.
            if (StaffDirector.Instance == null) { var directorObject = new GameObject("More Staffs Director"); UnityEngine.Object.DontDestroyOnLoad(directorObject); directorObject.AddComponent<StaffDirector>(); }
            StaffDirector.Instance.SceneChanged();
        }

        /// <summary>
        /// Only logs: the patches and the static sceneLoaded handler stay active after this
        /// component is gone.
        /// </summary>
        private void OnDestroy()
        {
            Log.LogInfo("Repo More Staffs loader component destroyed; static hooks retained.");
        }
    }
}
