/*
 * Drives a held spell staff through a per-frame state machine. Grabbing moves it from Idle to
 * Grabbed. Looking up past the activation threshold charges it. After a short hold it is Loaded. A
 * toggle press while Loaded starts Casting, and after a delay the cast spends a battery bar on the
 * host and asks the subclass whether to stay in ActiveSpell or go to Lowering. Each Update, the
 * holder's camera pitch is read first, then the state machine runs, then a fixed chain of
 * presentation updates uses the same pitch and state for crystal glow, light flashes, particles,
 * choir and loop sounds, camera shake, battery UI and enemy alerts. Physics impulses, ammo use and
 * enemy investigation run only on the master client or in singleplayer, and network snapshots
 * carry kind, state and battery, with subclass hooks for extra fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.RepoMoreStaffs
{
    // Shared state machine and lifecycle for the modded spell staffs. Subclasses plug in
    // kind-specific behavior through the hooks below.
    public abstract partial class MoreStaffBase : MonoBehaviour
    {
        /// <summary>
        /// Static registry shared by every subclass: OnEnable adds an instance only if it is not
        /// already present, and OnDisable and OnDestroy remove it.
        /// </summary>
        public static readonly List<MoreStaffBase> Active = new();
        /// <summary>
        /// Looked up once so the per-frame emission reads and writes on the crystal material avoid
        /// hashing the property name each call.
        /// </summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Transitions: Idle to Grabbed on pickup; Grabbed to Charging below the pitch threshold;
        /// Charging to Loaded after chargingTimerMax; Loaded to Casting on toggle; Casting to
        /// ActiveSpell or Lowering; Lowering back to Grabbed or Idle. BuildNetworkState sends the
        /// value as an int, so reordering members changes what is sent.
        /// </summary>
        public enum StaffState
        {
            Idle,
            Grabbed,
            Charging,
            Loaded,
            Casting,
            ActiveSpell,
            Lowering
        }

        public int Id => NativeAccess.Id(this);
        /// <summary>
        /// Snapshot for replication. Battery is clamped to 0..100, or 0 when there is no battery
        /// component. The subclass hook runs last.
        /// </summary>
        public StaffInstanceState BuildNetworkState()
        {
            StaffInstanceState state = new()
            {
                StaffId = Id,
                Kind = Kind,
                State = (int)currentState,
                Battery = itemBattery != null ? Mathf.Clamp(itemBattery.batteryLife, 0f, 100f) : 0f
            };

            // Called after the base fields are filled, so a subclass can read them or add its own.
            OnPopulateNetworkState(state);

            return state;
        }

        public void ApplyNetworkState(StaffInstanceState state)
        {
            // A null snapshot or one for another staff kind is dropped whole, battery included.
            if (state == null || state.Kind != Kind)
            {
                return;
            }

            if (itemBattery != null)
            {
                // Clamped again on receipt so an out-of-range value never reaches the battery
                // component.
                itemBattery.batteryLife = Mathf.Clamp(state.Battery, 0f, 100f);
            }

            OnApplyNetworkState(state);
        }
        public StaffState CurrentState => currentState;
        /// <summary>
        /// Signed degrees, negative when looking up. SetCameraPitch leaves the last value in place
        /// while nobody holds the staff.
        /// </summary>
        public float CameraPitch { get; private set; }
        public float LookUpProgress { get; private set; }
        /// <summary>
        /// Tints the crystal emission in UpdateCrystalEmission and is also the flash color for deny
        /// feedback.
        /// </summary>
        public Color loadedColor = new(1f, 0.12f, 0.18f, 1f);
        public StaffKind Kind;
        public ParticleSystem particleSparkle;
        public ParticleSystem loadedParticles;
        public ParticleSystem denyParticles;
        public ParticleSystem chargeUpParticles;
        public Sound denySound;
        public Sound denySoundUI;
        public Sound chargeUpSound;
        public Sound lightning01Sound;
        public Sound castSound;
        public Sound choir01Sound;
        public Sound choir02Sound;
        // Continuous-loop counterparts of the one-shot sounds above.
        public Sound chargeUpSoundLoop;
        public Sound loadedLowSoundLoop;
        public Sound loadedHighSoundLoop;
        public Transform projectileSpawnPoint;
        public Transform screenArrow;
        public Material crystalMaterial;
        public Renderer crystalRenderer;
        /// <summary>
        /// Parallel to originalEmissionRates. Index 0 is loadedParticles itself and the rest are
        /// its direct child systems, both filled together in Awake.
        /// </summary>
        private readonly List<ParticleSystem> loadedParticleChildren = new();
        /// <summary>
        /// Base rateOverTimeMultiplier values recorded before any scaling, so
        /// UpdateLoadedParticleEmissionRate always multiplies from the originals and never
        /// compounds.
        /// </summary>
        private readonly List<float> originalEmissionRates = new();
        /// <summary>
        /// Crystal intensity while loaded. UpdateCrystalEmission multiplies it by 3, so 1 gives an
        /// emission factor of 3 on loadedColor.
        /// </summary>
        private float crystalLoadedMultiplier = 1f;
        /// <summary>
        /// Light intensity target while loaded, and the top of the look-up ramp before loading.
        /// </summary>
        private float initialLightIntensity = 5f;
        /// <summary>
        /// Pitch in degrees that must be passed, by looking more than 50 degrees up, to charge.
        /// Charging, lowering, the choir, the sound latches and the emission latches all compare
        /// against it.
        /// </summary>
        private float activationThreshold = -50f;
        protected PhysGrabObject physGrabObject;
        protected ItemBattery itemBattery;
        protected ItemToggle itemToggle;
        protected ItemEquippable itemEquippable;
        protected PropLight propLight;
        protected ItemAttributes itemAttributes;
        private bool choirPlaying;
        /// <summary>
        /// Set once a loaded staff is lowered above the threshold. It silences the choir until the
        /// staff leaves the loaded states.
        /// </summary>
        private bool choirLocked;
        /// <summary>
        /// The last choir pitch and volume values are reused when stopping the loops, so the
        /// fade-out starts from what was playing.
        /// </summary>
        private float lastChoirPitch01 = 1f;
        private float lastChoirPitch02 = 1f;
        private float lastChoirVolume01;
        private float lastChoirVolume02;
        /// <summary>
        /// Latched when Loaded and pitch rises above the threshold. It dims the loaded particles
        /// and is cleared only when the state leaves Loaded, Casting and ActiveSpell.
        /// </summary>
        private bool emissionLocked;
        /// <summary>
        /// Same latch for the charge particles, pinning their rate to 5. It is cleared whenever the
        /// state is not Loaded.
        /// </summary>
        private bool chargeEmissionLocked;
        private bool loadedSoundLowActive;
        /// <summary>
        /// True for the first frame after StateSet. Each State method clears it to run its entry
        /// actions once. It starts true so Idle's entry reset runs on the first frame.
        /// </summary>
        private bool stateImpulse = true;
        /// <summary>
        /// Light override targets. The matching Default fields hold the look to fade back to.
        /// </summary>
        private Color lightOverrideColor;
        private Color lightOverrideColorDefault;
        private Color crystalOverrideColorDefault;
        private float lightOverrideIntensity;
        private float lightOverrideIntensityDefault;
        private float lightOverrideRange;
        private float lightOverrideRangeDefault;
        private float lightOverrideTimer;
        private float lightOverrideLerp;
        /// <summary>
        /// Fade durations in seconds. OverrideLightAndCrystal floors them at 0.01 so the per-frame
        /// step deltaTime divided by fade can't divide by zero.
        /// </summary>
        private float lightOverrideFadeIn = 0.2f;
        private float lightOverrideFadeOut = 0.2f;
        private bool lightOverrideActive;
        /// <summary>
        /// 0 fades in, 1 holds for lightOverrideTimer, and any other value fades out.
        /// </summary>
        private int lightOverridePhase;
        /// <summary>
        /// Set to 0.5 on a cast. It keeps the battery UI at its normal color while it counts down.
        /// </summary>
        private float batteryTimer;
        /// <summary>
        /// The toggle is edge-detected against this, so a flip in either direction counts as one
        /// press.
        /// </summary>
        private bool prevToggleState;
        private float castTimer;
        /// <summary>
        /// Seconds between entering Casting and TryExecuteCast.
        /// </summary>
        private float castTimerMax = 0.5f;
        /// <summary>
        /// Time the staff has been released while Lowering. More than 2 seconds returns it to Idle.
        /// </summary>
        private float droppedTimer;
        private float chargingTimer;
        private float chargingTimerMax = 0.5f;
        /// <summary>
        /// Subclasses may read it, but changes must go through StateSet so stateImpulse is raised
        /// and the entry actions run.
        /// </summary>
        protected StaffState currentState = StaffState.Idle;

        public PhysGrabObject Physics => physGrabObject;
        public ItemBattery Battery => itemBattery;
        public ItemToggle Toggle => itemToggle;
        public ItemEquippable Equippable => itemEquippable;
        /// <summary>
        /// Broken when there is no battery component or the integer battery life is at or below
        /// zero.
        /// </summary>
        public bool IsBroken => itemBattery == null || NativeAccess.BatteryLifeInt(itemBattery) <= 0;
        /// <summary>
        /// True for any holder, not only the local player.
        /// </summary>
        public bool IsGrabbed => physGrabObject != null && physGrabObject.playerGrabbing != null && physGrabObject.playerGrabbing.Count > 0;
        public bool IsEquipped => itemEquippable != null && NativeAccess.EquippableIsEquipped(itemEquippable);
        protected Vector3 SpawnOrigin => projectileSpawnPoint != null ? projectileSpawnPoint.position : transform.position;

        // Subclasses override these hooks rather than the lifecycle methods below.
        protected virtual void OnStaffAwake()
        {
        }

        protected virtual void OnStaffStart()
        {
        }

        // Return true to enter the active spell state or false to lower the staff.
        protected virtual bool OnSpellCast() => false;
        /// <summary>
        /// The default sends the staff to Lowering on the first ActiveSpell frame, so a subclass
        /// that returns true from OnSpellCast must override this to stay active.
        /// </summary>
        protected virtual void OnActiveSpellUpdate() => StateSet(StaffState.Lowering);
        /// <summary>
        /// Called from FixedUpdate only while in ActiveSpell and not equipped.
        /// </summary>
        protected virtual void OnActiveSpellFixedUpdate()
        {
        }

        /// <summary>
        /// CancelSpell calls this unconditionally, from OnDisable, OnDestroy, on equip and from
        /// outside, so it must tolerate being called when no spell is running.
        /// </summary>
        protected virtual void OnSpellCancel()
        {
        }

        protected virtual void OnPopulateNetworkState(StaffInstanceState state)
        {
        }

        protected virtual void OnApplyNetworkState(StaffInstanceState state)
        {
        }

        /// <summary>
        /// Any of these may be null. Update does nothing until the grab object, battery and toggle
        /// are present. The light is searched in inactive children as well.
        /// </summary>
        protected void CacheComponents()
        {
            physGrabObject = GetComponent<PhysGrabObject>();
            itemBattery = GetComponent<ItemBattery>();
            itemToggle = GetComponent<ItemToggle>();
            itemEquippable = GetComponent<ItemEquippable>();
            propLight = GetComponentInChildren<PropLight>(true);
            itemAttributes = GetComponent<ItemAttributes>();
        }

        /// <summary>
        /// Runs the base setup before OnStaffAwake, so subclasses see cached components and the
        /// cloned material.
        /// </summary>
        private void Awake()
        {
            CacheComponents();

            if (crystalMaterial != null)
            {
                // Cloned so per-staff emission changes don't alter the shared material asset or
                // other staffs.
                crystalMaterial = new Material(crystalMaterial);
                if (crystalRenderer != null)
                {
                    crystalRenderer.material = crystalMaterial;
                }
            }

            // Hurt colliders in the hierarchy start disabled, except those under a SemiLaser.
            foreach (HurtCollider c in GetComponentsInChildren<HurtCollider>(true))
            {
                if (c == null)
                {
                    continue;
                }
                if (c.GetComponentInParent<SemiLaser>() != null)
                {
                    continue;
                }
                c.gameObject.SetActive(false);
            }

            if (screenArrow != null)
            {
                screenArrow.gameObject.SetActive(false);
            }

            // Starts the loaded particles stopped and records the root and each direct child's
            // base emission rate. Deeper descendants are not tracked.
            if (loadedParticles != null)
            {
                loadedParticles.Stop();
                loadedParticleChildren.Clear();
                originalEmissionRates.Clear();
                loadedParticleChildren.Add(loadedParticles);
                originalEmissionRates.Add(loadedParticles.emission.rateOverTimeMultiplier);
                foreach (Transform child in loadedParticles.transform)
                {
                    ParticleSystem particleSystem = child.GetComponent<ParticleSystem>();
                    if (particleSystem != null)
                    {
                        loadedParticleChildren.Add(particleSystem);
                        originalEmissionRates.Add(particleSystem.emission.rateOverTimeMultiplier);
                    }
                }
            }

            OnStaffAwake();
        }

        private void OnEnable()
        {
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }
        }

        /// <summary>
        /// Cancels and silences the loops so a disabled staff leaves no sounds or particles
        /// running.
        /// </summary>
        private void OnDisable()
        {
            CancelSpell();
            StopAllLoopingSounds();
            Active.Remove(this);
        }

        private void OnDestroy()
        {
            CancelSpell();
            StopAllLoopingSounds();
            Active.Remove(this);
        }

        /// <summary>
        /// Seeding prevToggleState stops the toggle's starting value from being read as a press on
        /// the first frame.
        /// </summary>
        private void Start()
        {
            if (itemToggle != null)
            {
                prevToggleState = itemToggle.toggleState;
            }

            OnStaffStart();
        }

        /// <summary>
        /// While equipped, any spell is cancelled and the state forced to Idle. prevToggleState is
        /// kept in sync so a toggle change made while equipped is not read as a press after
        /// unequipping.
        /// </summary>
        protected virtual void Update()
        {
            if (physGrabObject == null || itemBattery == null || itemToggle == null)
            {
                return;
            }

            if (IsEquipped)
            {
                if (currentState != StaffState.Idle)
                {
                    CancelSpell();
                    StateSet(StaffState.Idle);
                }

                prevToggleState = itemToggle.toggleState;
                StopAllLoopingSounds();
                return;
            }

            // Pitch is read first so the state machine and every effect see this frame's value.
            // The state machine runs before the effects so they show a transition on the same
            // frame.
            SetCameraPitch();
            StateMachine();
            UpdateChargeShake();
            UpdateCrystalEmission();
            LightOverrideTick();
            UpdateScreenArrow();
            UpdateLoadedParticleEmissionRate();
            UpdateChargeParticleEmissionRate();
            UpdateChoirSounds();
            UpdateLoadedSoundLoops();
            UpdateChargeSoundLoop();
            UpdateBatteryUI();
            UpdateInvestigation();
        }

        /// <summary>
        /// Virtual: an override must call base to keep OnActiveSpellFixedUpdate running.
        /// </summary>
        protected virtual void FixedUpdate()
        {
            if (IsEquipped)
            {
                return;
            }

            if (currentState == StaffState.ActiveSpell)
            {
                OnActiveSpellFixedUpdate();
            }
        }

        /// <summary>
        /// Setting the same state is a no-op, so entry actions never rerun. The screen arrow is
        /// hidden for every state except Grabbed and Charging.
        /// </summary>
        protected void StateSet(StaffState nextState)
        {
            if (currentState == nextState)
            {
                return;
            }

            currentState = nextState;
            stateImpulse = true;

            if (nextState != StaffState.Grabbed && nextState != StaffState.Charging && screenArrow != null)
            {
                screenArrow.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Calls the subclass hook first, then sends the spell states to Idle. Idle, Grabbed and
        /// Lowering keep their state but still have particles and the arrow cleared.
        /// </summary>
        public void CancelSpell()
        {
            OnSpellCancel();

            if (currentState == StaffState.Charging ||
                currentState == StaffState.Loaded ||
                currentState == StaffState.Casting ||
                currentState == StaffState.ActiveSpell)
            {
                StateSet(StaffState.Idle);
            }

            StopParticleHierarchy(loadedParticles);
            StopParticleHierarchy(chargeUpParticles);

            if (screenArrow != null)
            {
                screenArrow.gameObject.SetActive(false);
            }
        }

        private void StateMachine()
        {
            switch (currentState)
            {
                case StaffState.Idle:
                    StateIdle();
                    break;
                case StaffState.Grabbed:
                    StateGrabbed();
                    break;
                case StaffState.Charging:
                    StateCharging();
                    break;
                case StaffState.Loaded:
                    StateLoaded();
                    break;
                case StaffState.Casting:
                    StateCasting();
                    break;
                case StaffState.ActiveSpell:
                    StateActiveSpell();
                    break;
                case StaffState.Lowering:
                    StateLowering();
                    break;
            }
        }

        /// <summary>
        /// Entry clears particles and both timers, so a later charge or cast always starts from
        /// zero.
        /// </summary>
        private void StateIdle()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                if (screenArrow != null)
                {
                    screenArrow.gameObject.SetActive(false);
                }

                StopParticleHierarchy(loadedParticles);
                StopParticleHierarchy(chargeUpParticles);
                chargingTimer = 0f;
                castTimer = 0f;
            }

            if (IsGrabbed)
            {
                StateSet(StaffState.Grabbed);
            }
        }

        /// <summary>
        /// The arrow and charge particles appear only if battery remains.
        /// </summary>
        private void StateGrabbed()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                if (screenArrow != null)
                {
                    screenArrow.gameObject.SetActive(!IsBroken);
                }

                if (!IsBroken && chargeUpParticles != null)
                {
                    chargeUpParticles.Play(true);
                }
            }

            if (!IsGrabbed)
            {
                StateSet(StaffState.Idle);
                return;
            }

            AlignToWorldUp();
            OnTogglePressed();

            // For example, pitch -60 is below -50 and starts charging; -40 does not.
            if (CameraPitch < activationThreshold && !IsBroken)
            {
                StateSet(StaffState.Charging);
            }
        }

        /// <summary>
        /// chargingTimer counts only while pitch stays below the threshold. Dropping back to
        /// Grabbed and re-entering resets it, so 0.5 s of continuous looking up is needed.
        /// </summary>
        private void StateCharging()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                if (screenArrow != null)
                {
                    screenArrow.gameObject.SetActive(!IsBroken);
                }

                chargingTimer = 0f;
                chargeUpSound?.Play(projectileSpawnPoint != null ? projectileSpawnPoint : transform, 1f, 1f, 1f, 1f);
                ChargeImpact(2f);
            }

            if (!IsGrabbed)
            {
                StateSet(StaffState.Idle);
                return;
            }

            // A battery that empties mid-charge falls back to Grabbed, not Idle.
            if (IsBroken)
            {
                StateSet(StaffState.Grabbed);
                return;
            }

            AlignToWorldUp();
            OnTogglePressed();

            if (CameraPitch >= activationThreshold)
            {
                StateSet(StaffState.Grabbed);
                return;
            }

            chargingTimer += Time.deltaTime;
            if (chargingTimer >= chargingTimerMax)
            {
                // Only the host pushes the rigidbody, with an impulse of 3 along the spawn point's
                // forward at the spawn origin.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    if (physGrabObject?.rb != null)
                    {
                        Vector3 jumpDir = projectileSpawnPoint != null ? projectileSpawnPoint.forward : transform.up;
                        physGrabObject.rb.AddForceAtPosition(jumpDir * 3f, SpawnOrigin, ForceMode.Impulse);
                    }
                }

                LightningSfx();

                if (loadedParticles != null)
                {
                    loadedParticles.Play();
                }

                // White flash: intensity 25, range 10, held 0.1 s, 0.05 s fade-in and 0.5 s
                // fade-out.
                OverrideLightAndCrystal(Color.white, 25f, 10f, 0.1f, 0.05f, 0.5f);
                StateSet(StaffState.Loaded);
            }
        }

        /// <summary>
        /// Loaded has no pitch check, so the charge is kept while lowering and lost only by release
        /// or spent by the toggle. On entry the host alerts enemies within 7.5 units.
        /// </summary>
        private void StateLoaded()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                if (screenArrow != null)
                {
                    screenArrow.gameObject.SetActive(false);
                }

                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    SemiFunc.EnemyInvestigate(transform.position, 7.5f, false);
                }
            }

            // Releasing a loaded staff discards the charge with deny feedback and returns to Idle
            // without spending battery.
            if (!IsGrabbed)
            {
                if (denyParticles != null)
                {
                    denyParticles.Play(true);
                }

                denySound?.Play(projectileSpawnPoint != null ? projectileSpawnPoint : transform, 1f, 1f, 1f, 1f);
                OverrideLightAndCrystal(loadedColor, 1f, 0f, 0.1f, 0.2f);
                StateSet(StaffState.Idle);
                return;
            }

            OnTogglePressed();
            ApplyStaffForwardTilt();
        }

        private void StateCasting()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                castSound?.Play(projectileSpawnPoint != null ? projectileSpawnPoint : transform, 1f, 1f, 1f, 1f);
                ChargeImpact(3f);
                if (screenArrow != null)
                {
                    screenArrow.gameObject.SetActive(false);
                }

                if (loadedParticles != null)
                {
                    loadedParticles.Stop();
                }

                StopParticleHierarchy(chargeUpParticles);
                castTimer = 0f;
            }

            // Releasing during the cast delay aborts to Idle before TryExecuteCast runs.
            if (!IsGrabbed)
            {
                StateSet(StaffState.Idle);
                return;
            }

            ApplyStaffForwardTilt();

            // With castTimerMax 0.5, about 30 frames at 60 fps pass before the cast.
            // TryExecuteCast always changes state, so it runs once per cast.
            castTimer += Time.deltaTime;
            if (castTimer >= castTimerMax)
            {
                TryExecuteCast();
            }
        }

        private void StateActiveSpell()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
            }

            OnActiveSpellUpdate();
        }

        /// <summary>
        /// Lowering leaves for Grabbed only when pitch is at or above the threshold. After a cast
        /// the player must look down past -50 degrees before looking up can charge again.
        /// </summary>
        private void StateLowering()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                droppedTimer = 0f;
            }

            // Regrabbing within 2 seconds keeps the staff in Lowering. The timer resets on each
            // held frame.
            if (!IsGrabbed)
            {
                droppedTimer += Time.deltaTime;
                if (droppedTimer > 2f)
                {
                    StateSet(StaffState.Idle);
                }
                return;
            }

            droppedTimer = 0f;
            AlignToWorldUp();
            OnTogglePressed();

            if (CameraPitch >= activationThreshold)
            {
                StateSet(StaffState.Grabbed);
            }
        }

        // Fires on the physical toggle switch.
        private void OnTogglePressed()
        {
            // No change since the last frame means no press.
            if (itemToggle == null || itemToggle.toggleState == prevToggleState)
            {
                return;
            }

            prevToggleState = itemToggle.toggleState;

            // Only a press in Loaded with battery left casts. Every other press gives deny
            // feedback; the random impulse happens only on the host, and the UI sound and shake
            // only for the local holder with battery left.
            if (currentState == StaffState.Loaded && !IsBroken)
            {
                StateSet(StaffState.Casting);
            }
            else
            {
                OverrideLightAndCrystal(loadedColor, 1f, 0f, 0.1f, 0.2f);
                denySound?.Play(projectileSpawnPoint != null ? projectileSpawnPoint : transform, 1f, 1f, 1f, 1f);
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    if (physGrabObject?.rb != null)
                    {
                        physGrabObject.rb.AddForce(UnityEngine.Random.insideUnitSphere.normalized * 1f, ForceMode.Impulse);
                    }
                }
                if (denyParticles != null)
                {
                    denyParticles.Play(true);
                }

                if (physGrabObject != null && physGrabObject.grabbedLocal && !IsBroken)
                {
                    denySoundUI?.Play(projectileSpawnPoint != null ? projectileSpawnPoint : transform, 1f, 1f, 1f, 1f);
                    if (BatteryUI.instance != null)
                    {
                        BatteryUI.instance.DenyShake();
                    }
                    SemiFunc.CameraShake(0.5f, 0.1f);
                    SemiFunc.CameraShakeImpact(1f, 0.1f);
                }
            }
        }

        /// <summary>
        /// When broken or InCart, the cast is abandoned to Lowering without a flash, battery use or
        /// OnSpellCast.
        /// </summary>
        private void TryExecuteCast()
        {
            if (IsBroken || InCart)
            {
                StateSet(StaffState.Lowering);
                return;
            }

            OverrideLightAndCrystal(Color.white, 15f, 0f, 0.1f, 0.2f);
            SemiFunc.CameraShakeDistance(SpawnOrigin, 3f, 0.1f, 3f, 8f);
            SemiFunc.CameraShakeImpactDistance(SpawnOrigin, 6f, 0.1f, 3f, 8f);
            // Keeps the battery UI at its normal color for 0.5 s after the cast.
            batteryTimer = 0.5f;

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                if (physGrabObject != null && NativeAccess.PhysLastPlayerGrabbing(physGrabObject) != null)
                {
                    SemiFunc.PlayerShopKeeperStaffCastHost(NativeAccess.PhysLastPlayerGrabbing(physGrabObject));
                }

                // Only the host removes the battery bar.
                ConsumeAmmo();
            }

            // OnSpellCast runs on every machine that reaches this point, not only the host, so
            // subclasses must gate authoritative work themselves.
            bool keepActive = OnSpellCast();
            StateSet(keepActive ? StaffState.ActiveSpell : StaffState.Lowering);
        }

        protected void ConsumeAmmo()
        {
            if (itemBattery != null)
            {
                itemBattery.RemoveFullBar(1);
            }
        }

        /// <summary>
        /// While the holder isn't rotating the object by hand, the grab rotation is tilted 75
        /// degrees about X.
        /// </summary>
        protected void ApplyStaffForwardTilt()
        {
            if (physGrabObject != null && IsGrabbed && !NativeAccess.PhysIsRotating(physGrabObject))
            {
                physGrabObject.TurnXYZ(Quaternion.Euler(75f, 0f, 0f), Quaternion.identity, Quaternion.identity);
            }
        }

        /// <summary>
        /// Fallback chain: with no holder or camera, it returns the spawn point's forward (or
        /// transform.up), or world forward if that is near zero. With a camera it blends toward the
        /// view direction and falls back to the staff direction if the blend cancels out.
        /// </summary>
        protected Vector3 ComputeAimDirection()
        {
            Vector3 staffForward = projectileSpawnPoint != null ? projectileSpawnPoint.forward : transform.up;
            if (physGrabObject == null || physGrabObject.playerGrabbing == null || physGrabObject.playerGrabbing.Count == 0)
            {
                return staffForward.sqrMagnitude > 0.0001f ? staffForward.normalized : Vector3.forward;
            }

            PhysGrabber holder = physGrabObject.playerGrabbing[0];
            Transform look = holder != null && holder.playerAvatar != null && holder.playerAvatar.localCamera != null
                ? holder.playerAvatar.localCamera.GetOverrideTransform()
                : null;

            if (look == null)
            {
                return staffForward.sqrMagnitude > 0.0001f ? staffForward.normalized : Vector3.forward;
            }

            // The weight comes from StaffRules and depends on whether the player is rotating the
            // held object.
            float blend = StaffRules.AimBlendWeight(NativeAccess.PhysIsRotating(physGrabObject));
            Vector3 aim = Vector3.Lerp(staffForward, look.forward, blend);
            return aim.sqrMagnitude > 0.0001f ? aim.normalized : staffForward.normalized;
        }

        // Pins the holding player's grab vectors to world up and horizontal forward each frame so
        // the staff never visibly rolls while carried.
        private void AlignToWorldUp()
        {
            // Host only. The Loaded, Casting and ActiveSpell states are skipped so this pinning
            // doesn't compete with ApplyStaffForwardTilt.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || physGrabObject == null || currentState == StaffState.Loaded ||
                currentState == StaffState.Casting || currentState == StaffState.ActiveSpell)
            {
                return;
            }

            if (physGrabObject.playerGrabbing == null || physGrabObject.playerGrabbing.Count == 0)
            {
                return;
            }

            PhysGrabber holder = physGrabObject.playerGrabbing[0];
            if (holder == null || holder.playerAvatar == null || holder.playerAvatar.localCamera == null)
            {
                return;
            }

            Transform camOverride = holder.playerAvatar.localCamera.GetOverrideTransform();
            // The grabber stores camera-relative vectors, so world up and the flattened forward
            // are rotated by the camera's inverse.
            Quaternion invCam = Quaternion.Inverse(camOverride.rotation);

            Vector3 forward = camOverride.forward;
            // Forward is flattened to the horizontal plane. Looking straight up or down leaves it
            // near zero, so world forward is used instead.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.forward;
            }
            else
            {
                forward.Normalize();
            }

            holder.cameraRelativeGrabbedForward = invCam * forward;
            holder.cameraRelativeGrabbedUp = invCam * Vector3.up;
        }

        private void SetCameraPitch()
        {
            if (physGrabObject == null || physGrabObject.playerGrabbing == null || physGrabObject.playerGrabbing.Count == 0)
            {
                return;
            }

            PhysGrabber holder = physGrabObject.playerGrabbing[0];
            if (holder == null || holder.playerAvatar == null || holder.playerAvatar.localCamera == null)
            {
                return;
            }

            // eulerAngles.x is 0..360. Values above 180 are mapped to negative, for example 310
            // becomes -50, looking 50 degrees up.
            float pitch = holder.playerAvatar.localCamera.GetOverrideTransform().eulerAngles.x;
            if (pitch > 180f)
            {
                pitch -= 360f;
            }

            CameraPitch = pitch;
            LookUpProgress = StaffRules.LookUpProgress(pitch, activationThreshold);
        }

        private void UpdateInvestigation()
        {
            // Host only, about once per second, while held with battery left.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.PerSecond(1f, this) || !IsGrabbed || IsBroken)
            {
                return;
            }

            float lookProgress = StaffRules.LookUpProgress(CameraPitch, activationThreshold);

            if (currentState != StaffState.Grabbed && currentState != StaffState.Charging)
            {
                return;
            }

            if (!(lookProgress > 0.05f))
            {
                return;
            }

            // The alert radius grows from 8 to 18 with look-up progress, for example 13 at
            // progress 0.5. Progress of 0.05 or less raises no alert.
            float investigateRadius = Mathf.Lerp(8f, 18f, lookProgress);
            SemiFunc.EnemyInvestigate(transform.position, investigateRadius, false);
        }

        private void UpdateScreenArrow()
        {
            if (screenArrow == null || !screenArrow.gameObject.activeSelf)
            {
                return;
            }

            float amplitude = 0.025f;
            float frequency = 10f;
            float stepsPerSecond = 8f;
            // Time is floored to 1/8 s steps, so the arrow bob jumps 8 times a second instead of
            // gliding, within plus or minus 0.025 units.
            float offset = Mathf.Sin(Mathf.Floor(Time.time * stepsPerSecond) / stepsPerSecond * frequency) * amplitude;
            screenArrow.localPosition = new Vector3(0f, offset, 0f);
        }

        private void UpdateChargeParticleEmissionRate()
        {
            if (chargeUpParticles == null)
            {
                return;
            }

            // Not held or broken stops both the charge and loaded particle hierarchies every
            // frame.
            if (!IsGrabbed || IsBroken)
            {
                StopParticleHierarchy(chargeUpParticles);
                StopParticleHierarchy(loadedParticles);
                return;
            }

            if (CameraPitch > activationThreshold && currentState == StaffState.Loaded)
            {
                chargeEmissionLocked = true;
            }

            if (currentState != StaffState.Loaded)
            {
                chargeEmissionLocked = false;
            }

            // Rate ramps from 0 to 25 with look-up progress, or stays at 5 once latched. The same
            // rate is written to each direct child.
            float baseRate = chargeEmissionLocked ? 5f : Mathf.Lerp(0f, 25f, StaffRules.LookUpProgress(CameraPitch, activationThreshold));

            ParticleSystem.EmissionModule emission = chargeUpParticles.emission;
            emission.rateOverTime = baseRate;

            foreach (Transform child in chargeUpParticles.transform)
            {
                ParticleSystem childParticles = child.GetComponent<ParticleSystem>();
                if (childParticles != null)
                {
                    ParticleSystem.EmissionModule childEmission = childParticles.emission;
                    childEmission.rateOverTime = baseRate;
                }
            }
        }


        private void UpdateLoadedParticleEmissionRate()
        {
            if (loadedParticleChildren.Count == 0)
            {
                return;
            }

            if (currentState != StaffState.Loaded && currentState != StaffState.Casting && currentState != StaffState.ActiveSpell)
            {
                emissionLocked = false;
                return;
            }

            // Rates are rewritten about ten times a second, not every frame.
            if (!SemiFunc.PerSecond(10f, this))
            {
                return;
            }

            if (currentState == StaffState.Loaded && CameraPitch > activationThreshold)
            {
                emissionLocked = true;
            }

            float intensity = emissionLocked ? 0.1f : 1f;
            if (currentState == StaffState.Casting || currentState == StaffState.ActiveSpell)
            {
                intensity = 1f;
            }

            for (int i = 0; i < loadedParticleChildren.Count; i++)
            {
                var child = loadedParticleChildren[i];
                if (child == null)
                {
                    continue;
                }

                var emission = child.emission;
                // The root is never fully muted. When latched, intensity 0.1 gives the root 0.109
                // of its base rate and children 0.1, so a base of 20 becomes 2.18 on the root.
                float multiplier = i == 0 ? Mathf.Lerp(0.01f, 1f, intensity) : intensity;
                emission.rateOverTimeMultiplier = originalEmissionRates[i] * multiplier;
            }
        }

        /// <summary>
        /// Not broken: the base is 0.18 crystal and 0.4 light; broken makes both 0. When held, or
        /// in ActiveSpell even if released, the loaded states flicker around the loaded values (sin
        /// of 12 times time, ±0.1 crystal, ±1 light). Other states ramp with LookUpProgress.
        /// </summary>
        private void UpdateCrystalEmission()
        {
            bool isLoaded = currentState == StaffState.Loaded || currentState == StaffState.Casting || currentState == StaffState.ActiveSpell;
            float crystalIntensity = IsBroken ? 0f : 0.18f;
            float lightIntensity = IsBroken ? 0f : 0.4f;

            if (IsGrabbed || currentState == StaffState.ActiveSpell)
            {
                if (!IsBroken)
                {
                    if (isLoaded)
                    {
                        crystalIntensity = crystalLoadedMultiplier;
                        lightIntensity = initialLightIntensity;
                        float flicker = Mathf.Sin(Time.time * 12f);
                        crystalIntensity += flicker * 0.1f;
                        lightIntensity += flicker;
                    }
                    else
                    {
                        crystalIntensity = Mathf.Lerp(0.18f, crystalLoadedMultiplier, LookUpProgress);
                        lightIntensity = Mathf.Lerp(0.4f, initialLightIntensity, LookUpProgress);
                    }
                }
            }

            // Emission is loadedColor times three times the intensity, for example 0.18 gives 0.54
            // times the color.
            Color emissionColor = loadedColor * (crystalIntensity * 3f);
            // While an override runs, nothing is written. The fresh values become the fade-back
            // targets, so the fade-out lands on the current look.
            if (lightOverrideActive)
            {
                lightOverrideIntensityDefault = lightIntensity;
                crystalOverrideColorDefault = emissionColor;
                return;
            }

            crystalMaterial?.SetColor(EmissionColorId, emissionColor);
            propLight?.SetIntensity(lightIntensity);
        }

        /// <summary>
        /// A range of -1 means keep the light's current range.
        /// </summary>
        public void OverrideLightAndCrystal(Color color, float intensity, float holdTime, float fadeIn = 0.2f, float fadeOut = 0.2f)
        {
            OverrideLightAndCrystal(color, intensity, -1f, holdTime, fadeIn, fadeOut);
        }

        public void OverrideLightAndCrystal(Color color, float intensity, float range, float holdTime, float fadeIn, float fadeOut)
        {
            Light lightComponent = propLight != null ? NativeAccess.PropLightComponent(propLight) : null;
            // Without both a light and the crystal material the call does nothing.
            if (lightComponent == null || crystalMaterial == null)
            {
                return;
            }

            // Defaults are captured only when no override is running, so a chained flash fades
            // back to the pre-flash look, not a mid-fade value.
            if (!lightOverrideActive)
            {
                lightOverrideColorDefault = lightComponent.color;
                lightOverrideIntensityDefault = lightComponent.intensity;
                lightOverrideRangeDefault = lightComponent.range;
                crystalOverrideColorDefault = crystalMaterial.GetColor(EmissionColorId);
            }
            lightOverrideColor = color;
            lightOverrideIntensity = intensity;
            lightOverrideRange = range < 0f ? lightOverrideRangeDefault : range;
            lightOverrideTimer = holdTime;
            lightOverrideFadeIn = Mathf.Max(0.01f, fadeIn);
            lightOverrideFadeOut = Mathf.Max(0.01f, fadeOut);
            lightOverrideLerp = 0f;
            lightOverridePhase = 0;
            lightOverrideActive = true;
        }

        /// <summary>
        /// Each phase step is deltaTime divided by the fade, so a 0.1 s fade-in reaches 1 in 0.1 s.
        /// The hold then counts down, and the fade-out runs until the blend reaches zero.
        /// </summary>
        private void LightOverrideTick()
        {
            Light lightComponent = propLight != null ? NativeAccess.PropLightComponent(propLight) : null;
            // A missing light or material ends any override at once.
            if (!lightOverrideActive || lightComponent == null || crystalMaterial == null)
            {
                lightOverrideActive = false;
                return;
            }

            if (lightOverridePhase == 0)
            {
                lightOverrideLerp = Mathf.MoveTowards(lightOverrideLerp, 1f, Time.deltaTime / lightOverrideFadeIn);
                if (lightOverrideLerp >= 0.999f)
                {
                    lightOverrideLerp = 1f;
                    lightOverridePhase = 1;
                }
            }
            else if (lightOverridePhase == 1)
            {
                lightOverrideTimer -= Time.deltaTime;
                if (lightOverrideTimer <= 0f)
                {
                    lightOverridePhase = 2;
                }
            }
            else
            {
                lightOverrideLerp = Mathf.MoveTowards(lightOverrideLerp, 0f, Time.deltaTime / lightOverrideFadeOut);
            }

            lightComponent.color = Color.Lerp(lightOverrideColorDefault, lightOverrideColor, lightOverrideLerp);
            lightComponent.intensity = Mathf.Lerp(lightOverrideIntensityDefault, lightOverrideIntensity, lightOverrideLerp);
            lightComponent.range = Mathf.Lerp(lightOverrideRangeDefault, lightOverrideRange, lightOverrideLerp);
            crystalMaterial.SetColor(EmissionColorId, Color.Lerp(crystalOverrideColorDefault, lightOverrideColor, lightOverrideLerp));

            // Once faded out, UpdateCrystalEmission resumes writing from the next frame.
            if (lightOverrideLerp <= 0.001f)
            {
                lightOverrideLerp = 0f;
                lightOverrideActive = false;
            }
        }

        /// <summary>
        /// Two choir layers. Layer 1 fades in between pitch 0 and -15, then crossfades to layer 2
        /// between -15 and -40. At -27.5 both volumes are 0.5, layer 1 pitch is about 0.86 and
        /// layer 2 about 0.89. Release stops both using their last values.
        /// </summary>
        private void UpdateChoirSounds()
        {
            bool isLoaded = currentState == StaffState.Loaded || currentState == StaffState.Casting || currentState == StaffState.ActiveSpell;
            if (!isLoaded)
            {
                choirLocked = false;
            }

            if (!IsGrabbed)
            {
                choir01Sound?.PlayLoop(false, 2f, 1f, lastChoirPitch01, lastChoirVolume01);
                choir02Sound?.PlayLoop(false, 2f, 1f, lastChoirPitch02, lastChoirVolume02);
                return;
            }

            float choirProgress = Mathf.InverseLerp(-10f, activationThreshold, CameraPitch);
            float choirSecondProgress = Mathf.InverseLerp(0f, activationThreshold, CameraPitch);

            if (isLoaded && CameraPitch > activationThreshold)
            {
                choirLocked = true;
            }

            // Plays only while looking above the horizon, with battery left, and not latched.
            choirPlaying = CameraPitch < 0f && !choirLocked && !IsBroken;

            float choirFadeIn = Mathf.InverseLerp(0f, -15f, CameraPitch);
            float choirCrossFade = Mathf.InverseLerp(-15f, -40f, CameraPitch);
            float pitch02 = choirLocked ? 1f : Mathf.Lerp(0.75f, 1f, choirSecondProgress);
            float pitch01 = choirLocked ? 1f : Mathf.Lerp(0.75f, 1f, choirProgress);
            float volume01 = choirFadeIn * (1f - choirCrossFade);
            float volume02 = choirCrossFade;

            lastChoirPitch01 = pitch01;
            lastChoirPitch02 = pitch02;
            lastChoirVolume01 = volume01;
            lastChoirVolume02 = volume02;

            choir01Sound?.PlayLoop(choirPlaying, 2f, 1f, pitch01, volume01);
            choir02Sound?.PlayLoop(choirPlaying, 2f, 1f, pitch02, volume02);
        }

        // Pitch-up-to-charge windup loop, ramps up together with the screen arrow.
        private void UpdateChargeSoundLoop()
        {
            // Plays only in Grabbed. Volume is the clamped look-up progress, or 0 when broken.
            bool windingUp = currentState == StaffState.Grabbed;
            float power = IsBroken ? 0f : Mathf.Clamp01(StaffRules.LookUpProgress(CameraPitch, activationThreshold));
            chargeUpSoundLoop?.PlayLoop(windingUp, 2f, 1f, 1f, power);
        }

        // Switches from the high to the low loop once the loaded staff is lowered.
        private void UpdateLoadedSoundLoops()
        {
            // ActiveSpell falls in this branch, so both loaded loops stop once a spell goes
            // active, and the low latch resets.
            if (currentState != StaffState.Loaded && currentState != StaffState.Casting)
            {
                loadedHighSoundLoop?.PlayLoop(false, 2f, 1f, 1f, 1f);
                loadedLowSoundLoop?.PlayLoop(false, 2f, 1f, 1f, 1f);
                loadedSoundLowActive = false;
                return;
            }

            // Latched: once the loaded staff drops above the threshold, the low loop stays until
            // the state leaves Loaded or Casting.
            if (CameraPitch > activationThreshold)
            {
                loadedSoundLowActive = true;
            }

            loadedHighSoundLoop?.PlayLoop(!loadedSoundLowActive, 2f, 1f, 1f, 1f);
            loadedLowSoundLoop?.PlayLoop(loadedSoundLowActive, 2f, 1f, 1f, 1f);
        }

        private void StopAllLoopingSounds()
        {
            choir01Sound?.PlayLoop(false, 2f, 1f, lastChoirPitch01, lastChoirVolume01);
            choir02Sound?.PlayLoop(false, 2f, 1f, lastChoirPitch02, lastChoirVolume02);
            chargeUpSoundLoop?.PlayLoop(false, 2f, 1f, 1f, 0f);
            loadedHighSoundLoop?.PlayLoop(false, 2f, 1f, 1f, 1f);
            loadedLowSoundLoop?.PlayLoop(false, 2f, 1f, 1f, 1f);
        }

        private void UpdateChargeShake()
        {
            // Shake is only for the local holder with battery left and an unequipped staff.
            if (physGrabObject == null || !physGrabObject.grabbedLocal || IsEquipped || IsBroken || GameDirector.instance == null)
            {
                return;
            }

            float strength = 0f;
            if (currentState == StaffState.Grabbed)
            {
                strength = Mathf.Lerp(0f, 4f, LookUpProgress);
            }
            else if (currentState == StaffState.Charging)
            {
                // stateImpulse is still set when the state changed earlier this frame, while the
                // timer may hold a stale value, so progress starts at 0. For example, 0.25 s into
                // a 0.5 s charge gives strength 5.
                float prog = stateImpulse ? 0f : Mathf.Clamp01(chargingTimer / Mathf.Max(chargingTimerMax, 0.01f));
                strength = Mathf.Lerp(4f, 6f, prog);
            }
            else if (currentState == StaffState.Casting)
            {
                float prog = stateImpulse ? 0f : Mathf.Clamp01(castTimer / Mathf.Max(castTimerMax, 0.01f));
                strength = Mathf.Lerp(2f, 5f, prog);
            }

            if (strength > 0f)
            {
                GameDirector.instance.CameraShake.Shake(strength, 0.1f);
            }
        }

        private void LightningSfx()
        {
            lightning01Sound?.Play(projectileSpawnPoint != null ? projectileSpawnPoint : transform, 1f, 1f, 1f, 1f);
            ChargeImpact(5f);
        }

        /// <summary>
        /// Impact shake only for the local holder of an unequipped staff with battery left.
        /// </summary>
        private void ChargeImpact(float strength)
        {
            if (physGrabObject != null && physGrabObject.grabbedLocal && !IsEquipped && !IsBroken)
            {
                SemiFunc.CameraShakeImpact(strength, 0.08f);
            }
        }


        // Greys out the game's battery UI while the staff is not loaded.
        private void UpdateBatteryUI()
        {
            if (physGrabObject == null || !physGrabObject.grabbedLocal || BatteryUI.instance == null)
            {
                return;
            }

            // The normal color is also kept for 0.5 s after a cast and when broken. batteryTimer
            // counts down only while the local player holds the staff.
            bool keepNormalColor = currentState == StaffState.Loaded ||
                             currentState == StaffState.Casting ||
                             currentState == StaffState.ActiveSpell ||
                             batteryTimer > 0f ||
                             IsBroken;

            if (batteryTimer > 0f)
            {
                batteryTimer -= Time.deltaTime;
            }

            if (!keepNormalColor)
            {
                BatteryUI.instance.OverrideColor(Color.grey, 0.3f);
            }
        }

        /// <summary>
        /// Stops the system and its children together.
        /// </summary>
        private static void StopParticleHierarchy(ParticleSystem ps)
        {
            if (ps != null)
            {
                ps.Stop(true);
            }
        }
    }
}
