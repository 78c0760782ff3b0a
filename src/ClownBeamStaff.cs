/*
 * Runs a timed laser beam from the staff, driven by the host or in singleplayer. A cast starts a
 * countdown, and each active frame raycasts along an aim direction, draws the result through
 * SemiLaser and pushes the staff back against the beam. The laser's HurtCollider is reconfigured
 * from config before the cast and on every active frame, with the players holding the staff
 * excluded from damage. The beam's endpoints and firing flag go into network state. A non-host
 * client copies them into the remote fields and redraws the beam from its Update for 0.35 seconds
 * after each received state.
 */
using System;
using UnityEngine;

namespace Lorrato.RepoMoreStaffs
{
    public sealed class ClownBeamStaff : MoreStaffBase
    {
        public SemiLaser semiLaser;

        private float beamTimer;
        private bool beamActive;
        /// <summary>
        /// The last drawn beam values are what gets sent over the network, and lastBeamDir also
        /// sets the recoil direction in OnActiveSpellFixedUpdate.
        /// </summary>
        private Vector3 lastBeamOrigin = Vector3.zero;
        private Vector3 lastBeamEnd = Vector3.zero;
        private bool lastBeamHitting;
        private Vector3 lastBeamDir = Vector3.forward;
        private HurtCollider cachedHurtCollider;
        /// <summary>
        /// These 25 defaults stand until the first EnsureLaserConfigured call that finds a collider
        /// replaces them once from it.
        /// </summary>
        private int baseEnemyDamage = 25;
        private int basePlayerDamage = 25;
        private bool baseDamageCaptured;
        /// <summary>
        /// The remote fields hold the host's last broadcast beam on a client and are only drawn
        /// while Time.unscaledTime &lt;= remoteBeamUntil.
        /// </summary>
        private bool remoteBeamActive;
        private float remoteBeamUntil;
        private Vector3 remoteOrigin;
        private Vector3 remoteEnd;
        private bool remoteHitting;

        /// <summary>
        /// True on the host while its own beam runs, or on a client while the 0.35 s window from
        /// the last received state is still open.
        /// </summary>
        public bool IsBeamActive => beamActive || (remoteBeamActive && Time.unscaledTime <= remoteBeamUntil);
        public float RemainingBeamTime => beamActive ? Mathf.Max(0f, beamTimer) : 0f;
        public Vector3 LastBeamOrigin => lastBeamOrigin;
        public Vector3 LastBeamEnd => lastBeamEnd;
        public bool LastBeamHitting => lastBeamHitting;

        public HurtCollider BeamHurtCollider
        {
            get
            {
                if (semiLaser == null) return null;
                // The native accessor is asked on every call and wins when it returns a collider.
                // The child search includes inactive objects and runs only when nothing is cached
                // yet.
                HurtCollider nativeCollider = NativeAccess.LaserHurtCollider(semiLaser);
                if (nativeCollider != null)
                {
                    cachedHurtCollider = nativeCollider;
                    return nativeCollider;
                }
                if (cachedHurtCollider == null)
                    cachedHurtCollider = semiLaser.GetComponentInChildren<HurtCollider>(true);
                return cachedHurtCollider;
            }
        }

        protected override void OnStaffStart()
        {
            EnsureLaserConfigured();
        }

        protected override void Update()
        {
            base.Update();
            if (!NativeAccess.Host && NativeAccess.Multiplayer)
            {
                UpdateRemoteBeam();
            }
        }

        private void EnsureLaserConfigured()
        {
            HurtCollider hurtCollider = BeamHurtCollider;
            if (hurtCollider == null) return;

            if (!baseDamageCaptured)
            {
                baseDamageCaptured = true;
                // Enemy damage is floored at 25 (10 becomes 25, 40 stays 40). Player damage of 0
                // or less falls back to 25.
                baseEnemyDamage = Math.Max(hurtCollider.enemyDamage, 25);
                basePlayerDamage = hurtCollider.playerDamage > 0 ? hurtCollider.playerDamage : 25;
            }

            // Keep the native HurtCollider ignore list in sync with actual grabbers.
            if (physGrabObject != null && !hurtCollider.ignoreObjects.Contains(physGrabObject))
                hurtCollider.ignoreObjects.Add(physGrabObject);

            // A missing config entry means scale 1 and friendly fire on. Scaling always starts
            // from the captured base, so repeated calls do not compound the factor.
            float enemyScale = Plugin.BeamEnemyDamageScale != null ? Plugin.BeamEnemyDamageScale.Value : 1f;
            bool friendlyFire = Plugin.BeamFriendlyFire == null || Plugin.BeamFriendlyFire.Value;
            hurtCollider.enemyLogic = true;
            hurtCollider.enemyDamage = StaffRules.ScaledDamage(baseEnemyDamage, enemyScale);
            hurtCollider.playerLogic = friendlyFire;
            // With friendly fire off, player logic is disabled and player damage is zeroed as
            // well.
            hurtCollider.playerDamage = friendlyFire ? basePlayerDamage : 0;
            // Credits hits to the last player who grabbed the staff, or to no one when there is no
            // grab object.
            NativeAccess.HurtPlayerCausingOverride(hurtCollider) = physGrabObject != null ? NativeAccess.PhysLastPlayerGrabbing(physGrabObject) : null;

            // The list is rebuilt on every call, so players who have let go become hittable again.
            hurtCollider.ignorePlayers.Clear();
            if (IsGrabbed && physGrabObject != null)
            {
                for (int i = 0; i < physGrabObject.playerGrabbing.Count; i++)
                {
                    PhysGrabber grabber = physGrabObject.playerGrabbing[i];
                    if (grabber != null && grabber.playerAvatar != null && !hurtCollider.ignorePlayers.Contains(grabber.playerAvatar))
                        hurtCollider.ignorePlayers.Add(grabber.playerAvatar);
                }
            }
        }

        /// <summary>
        /// Returns false with no laser, and on a multiplayer client after applying the collider
        /// settings, so only the host or singleplayer starts the timer.
        /// </summary>
        protected override bool OnSpellCast()
        {
            if (semiLaser == null) return false;
            EnsureLaserConfigured();

            // Only the host (or singleplayer) starts the beam.
            if (!NativeAccess.Host && NativeAccess.Multiplayer) return false;

            // Falls back to 2.2 s when the config entry is missing, then passes the value through
            // StaffRules.BeamDuration.
            float configuredDuration = Plugin.BeamDuration != null ? Plugin.BeamDuration.Value : 2.2f;
            beamTimer = StaffRules.BeamDuration(configuredDuration);
            beamActive = true;

            Vector3 firingDirection = ComputeAimDirection();
            // Recoil: the local holder gets an impulse of 6 opposite the aim, and the staff's
            // rigidbody gets 4 at the spawn origin.
            if (physGrabObject != null && physGrabObject.grabbedLocal && PlayerController.instance != null)
            {
                PlayerController.instance.ForceImpulse(-firingDirection * 6f);
            }
            if (physGrabObject?.rb != null)
            {
                physGrabObject.rb.AddForceAtPosition(-firingDirection * 4f, SpawnOrigin, ForceMode.Impulse);
            }

            SemiFunc.EnemyInvestigate(transform.position, 24f, false);
            OverrideLightAndCrystal(Color.white, 24f, 10f, 0.15f, 0.04f, 0.25f);
            // Draws the first beam frame before broadcasting, so the sent origin, end and hit flag
            // are already current.
            StepBeamVisualAndRaycast(firingDirection);
            StaffDirector.Instance?.BroadcastNow();
            return true;
        }

        protected override void OnActiveSpellUpdate()
        {
            // Clients never run the beam themselves and just lower the staff.
            if (!NativeAccess.Host && NativeAccess.Multiplayer)
            {
                StateSet(StaffState.Lowering);
                return;
            }

            if (!beamActive || semiLaser == null)
            {
                StateSet(StaffState.Lowering);
                return;
            }

            // Equipping the staff mid-beam cancels it and returns the staff to Idle rather than
            // Lowering.
            if (IsEquipped)
            {
                CancelSpell();
                StateSet(StaffState.Idle);
                return;
            }

            ApplyStaffForwardTilt();
            EnsureLaserConfigured();

            // Like the native shopkeeper laser, this beam is world-space rather than
            // child-transform based. It must keep working after the item is placed down.
            Vector3 direction = IsGrabbed ? ComputeAimDirection() : (projectileSpawnPoint != null ? projectileSpawnPoint.forward : transform.up);
            // While held, the beam follows the aim; when dropped, it follows the spawn point's
            // forward, or the transform's up if there is no spawn point.
            StepBeamVisualAndRaycast(direction);
            if (physGrabObject != null && NativeAccess.PhysLastPlayerGrabbing(physGrabObject) != null)
            {
                // Ticks the native shopkeeper laser logic every active frame for the last grabbing
                // player.
                SemiFunc.PlayerShopKeeperLaserTickHost(NativeAccess.PhysLastPlayerGrabbing(physGrabObject));
            }

            if (SemiFunc.PerSecond(2f, this))
            {
                // The enemy investigate call is throttled through SemiFunc.PerSecond(2f, this),
                // with a smaller radius (22) than the cast's 24.
                SemiFunc.EnemyInvestigate(transform.position, 22f, false);
            }

            // Counts down by frame time. On expiry it broadcasts immediately, so clients receive
            // Firing = false before the staff lowers.
            beamTimer -= Time.deltaTime;
            if (beamTimer <= 0f)
            {
                beamActive = false;
                beamTimer = 0f;
                StaffDirector.Instance?.BroadcastNow();
                StateSet(StaffState.Lowering);
            }
        }

        protected override void OnActiveSpellFixedUpdate()
        {
            // Physics pushes are applied only on the master client or in singleplayer.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!beamActive || physGrabObject?.rb == null) return;

            // Push the staff back against the firing direction while the beam is active.
            if (IsGrabbed)
            {
                physGrabObject.rb.AddForce(-lastBeamDir * 12f, ForceMode.Force);
            }
            else
            {
                const float maxItemDragAccel = 420f;
                // Sets the force per physics step from an acceleration budget; for example 420 ×
                // 0.02 s = 8.4 when fixedDeltaTime is 0.02.
                physGrabObject.rb.AddForce(-lastBeamDir * (maxItemDragAccel * Time.fixedDeltaTime), ForceMode.Force);
            }
        }

        protected override void OnSpellCancel()
        {
            // Clears both the host and remote beam state, so IsBeamActive reads false right away
            // on either side.
            beamActive = false;
            beamTimer = 0f;
            remoteBeamActive = false;
            remoteBeamUntil = 0f;
            NativeAccess.StopLaserImmediately(semiLaser);
            StaffDirector.Instance?.BroadcastNow();
        }

        private void StepBeamVisualAndRaycast(Vector3 direction)
        {
            if (semiLaser == null) return;

            // Mirror the native LaserShopkeeper beam format: origin/end/hit state,
            // drawn by SemiLaser in world space.
            Vector3 safeDirection = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            Vector3 origin = SpawnOrigin;
            Vector3 beamStart = origin;
            // Moves the start 0.18 forward only when nothing obstructs that short segment;
            // otherwise the beam starts at the spawn origin so it does not begin inside a wall.
            if (!UnityEngine.Physics.Raycast(origin, safeDirection, 0.18f, SemiFunc.LayerMaskGetVisionObstruct()))
                beamStart = origin + safeDirection * 0.18f;

            // The range defaults to 15 when the config entry is missing. Without a hit, the end
            // lies at the full range from the start.
            float maxRange = StaffRules.BeamRange(Plugin.BeamRange != null ? Plugin.BeamRange.Value : 15f);
            Vector3 end = beamStart + safeDirection * maxRange;
            bool hitting = false;
            if (UnityEngine.Physics.Raycast(beamStart, safeDirection, out RaycastHit raycastHit, maxRange, SemiFunc.LayerMaskGetVisionObstruct()))
            {
                end = raycastHit.point;
                hitting = true;
            }

            semiLaser.LaserActive(beamStart, end, hitting, 3f, 6f, 2f);
            lastBeamOrigin = beamStart;
            lastBeamEnd = end;
            lastBeamHitting = hitting;
            lastBeamDir = safeDirection;
        }

        private void UpdateRemoteBeam()
        {
            // Nothing is drawn while the staff is equipped, in the cart or broken, even if a state
            // arrived.
            if (semiLaser == null || IsEquipped || InCart || IsBroken) return;
            if (remoteBeamActive && Time.unscaledTime <= remoteBeamUntil)
            {
                EnsureLaserConfigured();
                semiLaser.LaserActive(remoteOrigin, remoteEnd, remoteHitting, 3f, 6f, 2f);
                lastBeamOrigin = remoteOrigin;
                lastBeamEnd = remoteEnd;
                lastBeamHitting = remoteHitting;
                Vector3 direction = remoteEnd - remoteOrigin;
                // The previous direction is kept when the origin and end coincide.
                if (direction.sqrMagnitude > 0.0001f) lastBeamDir = direction.normalized;
            }
            else if (remoteBeamActive)
            {
                remoteBeamActive = false;
            }
        }

        protected override void OnPopulateNetworkState(StaffInstanceState state)
        {
            state.Firing = beamActive;
            // RemainingBeamTime is clamped to 0–10 s before being sent.
            state.RemainingBeamTime = Mathf.Clamp(RemainingBeamTime, 0f, 10f);
            state.OriginX = lastBeamOrigin.x; state.OriginY = lastBeamOrigin.y; state.OriginZ = lastBeamOrigin.z;
            state.EndX = lastBeamEnd.x; state.EndY = lastBeamEnd.y; state.EndZ = lastBeamEnd.z;
            state.Hitting = lastBeamHitting;
        }

        protected override void OnApplyNetworkState(StaffInstanceState state)
        {
            remoteBeamActive = state.Firing;
            remoteOrigin = new Vector3(state.OriginX, state.OriginY, state.OriginZ);
            remoteEnd = new Vector3(state.EndX, state.EndY, state.EndZ);
            remoteHitting = state.Hitting;
            // Each Firing state opens a 0.35 s window. If updates stop arriving, the client beam
            // disappears once that window passes.
            remoteBeamUntil = state.Firing ? Time.unscaledTime + 0.35f : 0f;
        }
    }
}
