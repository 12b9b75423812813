/*
 * Runs a networked player's weapons. The local player reads keys and mouse, keeps per-weapon
 * magazine and reserve counts, spread and crosshair state, and plays its own shot sound and muzzle
 * straight away. CmdFire then has the server trace the shot, apply damage and RPG splash, and send
 * RpcShotEffect so clients draw tracers and impacts. The selected slot is a SyncVar: a switch is
 * sent with CmdSetSelectedWeapon and comes back through OnSelectedWeaponChanged, which cancels any
 * reload and swaps the procedural viewmodel. Weapon stats are rebuilt from constants in GetProfile
 * on each call, so server and clients read the same numbers without syncing them. Local setup
 * builds the shoot origin, viewmodels and hidden body once, after which Update drives spread
 * recovery, reserve regeneration, the helicopter, the grapple and fire input in that order.
 */
using System.Collections;
using Mirror;
using UnityEngine;

public partial class PlayerWeapon : NetworkBehaviour
{
    /// <summary>
    /// Combat slots are the enum values 0 through 6. IsCombatWeapon, GetWeaponIndex and the
    /// per-weapon ammo loops all rely on this count, and the grapple falls outside it.
    /// </summary>
    private const int CombatWeaponCount = 7;
    private const int WeaponAudioSampleRate = 44100;

    public Transform shootOrigin;
    /// <summary>
    /// Written by the server and replicated. On each client the hook runs when a new value arrives,
    /// and the profile lookups, the HUD properties and the server's CmdFire all read this field.
    /// </summary>
    [SyncVar(hook = nameof(OnSelectedWeaponChanged))] public WeaponSlot selectedWeapon = WeaponSlot.Ak47;
    public KeyCode grapplingGunKey = KeyCode.Alpha4;

    [Header("Magazine")]
    public bool infiniteReserveAmmo = false;
    /// <summary>
    /// When set, FireShot does not take a round from the magazine, but it still pauses reserve
    /// regeneration.
    /// </summary>
    public bool bottomlessMagazine = false;

    [Header("Viewmodel")]
    public Transform viewmodelRoot;
    public bool useReadyFpsArms = true;
    public bool useMagazineReloadAnimation = false;
    public GameObject fpsArmsPrefab;
    public GameObject ak47ViewmodelPrefab;
    public Material ak47BodyMaterial;
    public Material ak47MagazineMaterial;
    public Material ak47MetalMaterial;
    public Texture2D ak47AnimeSkinTexture;
    public Texture2D ak47NormalTexture;
    public GameObject m4ViewmodelPrefab;
    public Material m4BodyMaterial;
    public Material m4MagazineMaterial;
    public Material m4IronSightMaterial;
    public GameObject m16ViewmodelPrefab;
    public GameObject hkMp5ViewmodelPrefab;
    public GameObject fiveSevenViewmodelPrefab;
    public GameObject barrettViewmodelPrefab;
    public GameObject rpgViewmodelPrefab;
    public GameObject grappleViewmodelPrefab;
    public Material polyOneWeaponMaterial;
    public Texture2D polyOneWeaponTexture;
    public GameObject acogSightPrefab;
    public Material acogBodyMaterial;
    public Material acogFrontLensMaterial;
    public Material acogRearLensMaterial;

    [Header("Audio")]
    public AudioSource audioSource;
    public AudioClip shotClip;
    public AudioClip reloadClip;
    public AudioClip dryFireClip;
    public AudioClip ak47ShotClip;
    public AudioClip asValShotClip;
    public AudioClip m4ShotClip;
    public AudioClip smgShotClip;
    public AudioClip pistolShotClip;
    public AudioClip barrettShotClip;
    public AudioClip rpgShotClip;

    [Header("VFX")]
    public GameObject muzzleFlashPrefab;
    public GameObject hitEffectPrefab;
    public Texture2D muzzleFlashTexture;
    public Texture2D muzzleSmokeTexture;
    public Material tracerMaterial;
    public bool useLegacyMuzzleFlashPrefab = false;
    public bool useLegacyHitEffectPrefab = false;
    public bool showBulletTracers = true;

    [Header("Controllable Helicopter")]
    public GameObject controllableHelicopterPrefab;
    public AudioClip helicopterRotorLoopClip;

    /// <summary>
    /// Seeded in Awake from the magazine and reserve sizes. The firing, reload and HUD paths in
    /// this class read the per-weapon arrays instead.
    /// </summary>
    private int rifleAmmoInMag;
    private int pistolAmmoInMag;
    private int reserveAmmoCurrent;
    private int pistolReserveAmmoCurrent;
    /// <summary>
    /// Cone half-angle in degrees for the next shot. FireShot widens it and UpdateSpreadRecovery
    /// eases it back toward GetTargetSpread each frame.
    /// </summary>
    private float currentSpread;
    /// <summary>
    /// Compared with Time.time: a shot, or a grapple on the next field but one, is allowed only
    /// once Time.time reaches its value.
    /// </summary>
    private float nextShotTime;
    private float nextDryFireTime;
    private float nextGrappleTime;
    private bool isReloading;
    private bool isGrappling;
    private float reloadStartedAt;
    /// <summary>
    /// Handle of the running ReloadRoutine, kept so CancelReload can stop it. It is null while no
    /// reload runs.
    /// </summary>
    private Coroutine reloadRoutine;
    private Vector3 grapplePoint;
    private LineRenderer grappleLine;
    private Vector3 shotKickPosition;
    private Vector3 shotKickEuler;
    private Vector3 movementKickPosition;
    private Vector3 movementKickEuler;
    private float crosshairShotPulse;
    private float nextSprintBlockedFeedbackTime;
    private float bobTime;
    private Vector2 lookSway;
    private bool movementFeedbackInitialized;
    private bool wasSprinting;
    private bool wasSliding;
    private bool wasAirborne;
    private float sprintPose01;
    private int recoilBurstCount;
    private float lastRecoilShotTime;
    /// <summary>
    /// Makes EnsureLocalSetup run once. It is set even when no camera pivot was found, so a later
    /// pivot does not rebuild the viewmodel.
    /// </summary>
    private bool localSetupComplete;
    /// <summary>
    /// Filled once by HideLocalBodyRenderers and forced off every frame by KeepLocalBodyHidden.
    /// </summary>
    private Renderer[] localBodyRenderers;
    private GameObject localViewmodelInstance;
    private Transform proceduralViewmodelContainer;
    /// <summary>
    /// One root per slot under proceduralViewmodelContainer, listed here in the same order that
    /// SetActiveViewmodelForSlot indexes them.
    /// </summary>
    private Transform ak47ViewmodelRoot;
    private Transform asValViewmodelRoot;
    private Transform sniperViewmodelRoot;
    private Transform smgViewmodelRoot;
    private Transform pistolViewmodelRoot;
    private Transform barrettViewmodelRoot;
    private Transform rpgViewmodelRoot;
    private Transform grappleViewmodelRoot;
    private Transform fpsArmsRoot;
    /// <summary>
    /// Parts of the visible viewmodel, found again by name whenever the slot changes. The
    /// BasePosition and BaseRotation fields below hold their rest poses so moved parts can be put
    /// back.
    /// </summary>
    private Transform activeMuzzlePoint;
    private Transform activeMagazine;
    private Transform reloadProxyMagazine;
    private Transform activeBolt;
    private Transform activeLeftHand;
    private Transform activeRightHand;
    private Vector3 fpsArmsBasePosition;
    private Quaternion fpsArmsBaseRotation;
    private Vector3 activeMagazineBasePosition;
    private Vector3 reloadProxyMagazineBasePosition;
    private Vector3 activeBoltBasePosition;
    private Vector3 activeLeftHandBasePosition;
    private Vector3 activeRightHandBasePosition;
    private Quaternion activeMagazineBaseRotation;
    private Quaternion reloadProxyMagazineBaseRotation;
    private Quaternion activeBoltBaseRotation;
    private Quaternion activeLeftHandBaseRotation;
    private Quaternion activeRightHandBaseRotation;
    private AudioClip proceduralReloadClip;
    private AudioClip proceduralDryFireClip;
    /// <summary>
    /// Materials, textures and clips made in code on first use and reused after that.
    /// </summary>
    private Material runtimePolyOneBodyMaterial;
    private Material runtimePolyOneMagazineMaterial;
    private Material runtimePolyOneMetalMaterial;
    private Material runtimePolyOneBulletMaterial;
    private Material runtimeAk47AnimeBodyMaterial;
    private Material runtimeAk47AnimeMagazineMaterial;
    private Material runtimeAk47AnimeMetalMaterial;
    private Material runtimeReloadMagazineMaterial;
    private Material runtimeMuzzleFlashMaterial;
    private Material runtimeMuzzleSmokeMaterial;
    private Material runtimeTracerMaterial;
    private Material runtimeSparkMaterial;
    private Material runtimeBulletImpactMaterial;
    private Texture2D runtimeSparkTexture;
    private Texture2D runtimeBulletImpactTexture;
    private PlayerHelicopterController helicopterController;
    /// <summary>
    /// The helicopter timers come in two sets. The local ones feed the HUD properties below, and
    /// the serverHelicopter fields are separate storage, so client and server values never
    /// overwrite each other.
    /// </summary>
    private float localHelicopterAvailableAt;
    private float localHelicopterControlEndsAt;
    private float localNextHelicopterFireAt;
    private float serverHelicopterAvailableAt;
    private float serverHelicopterControlEndsAt;
    private float serverNextHelicopterFireAt;
    private Vector3 serverHelicopterPosition;
    private GameObject remoteHelicopterVisual;
    private Transform remoteHelicopterMainRotor;
    private Transform remoteHelicopterTailRotor;
    private AudioSource remoteHelicopterRotorAudio;
    private AudioClip runtimeHelicopterRotorClip;
    private AudioClip runtimeExplosionImpactClip;
    private Vector3 remoteHelicopterTargetPosition;
    private bool remoteHelicopterActive;
    private PlayerController controller;
    private PlayerHUD playerHud;

    /// <summary>
    /// Every ammo property reads 0 while the grapple is selected, because each getter checks
    /// IsCombatWeapon first.
    /// </summary>
    public int AmmoInMag => GetCurrentAmmoInMag();
    public int CurrentMagazineSize => GetCurrentMagazineSize();
    public int ReserveAmmo => GetCurrentReserveAmmo();
    public int ReserveAmmoMax => GetCurrentReserveSize();
    /// <summary>
    /// Fraction of the reserve capacity. For example, an AK-47 with 12 of 30 spare rounds gives
    /// 0.4. A capacity of 0 returns 0 instead of dividing by zero.
    /// </summary>
    public float ReserveAmmo01 => GetCurrentReserveSize() > 0 ? Mathf.Clamp01(GetCurrentReserveAmmo() / (float)GetCurrentReserveSize()) : 0f;
    public string ReserveAmmoText => GetCurrentReserveAmmo().ToString();
    public bool IsReloading => isReloading;
    public bool IsGrappling => isGrappling;
    public bool IsGrapplingGunSelected => selectedWeapon == WeaponSlot.GrapplingGun;
    public bool IsPistolSelected => selectedWeapon == WeaponSlot.Pl15;
    public WeaponSlot CurrentWeaponSlot => selectedWeapon;
    /// <summary>
    /// The grapple has no profile of its own, so its name and HUD label are fixed strings. Every
    /// other slot reads them from its profile.
    /// </summary>
    public string CurrentWeaponName => selectedWeapon == WeaponSlot.GrapplingGun ? "КОШКА" : GetCurrentProfile().displayName;
    public string CurrentWeaponHudLabel => selectedWeapon == WeaponSlot.GrapplingGun ? "4  КОШКА" : GetCurrentProfile().hudLabel;
    public KeyCode HelicopterUltimateKey => helicopterCallKey;
    public bool IsHelicopterUltimateActive => IsHelicopterControlActive();
    /// <summary>
    /// Ready only when no flight is running and the local cooldown deadline has passed.
    /// </summary>
    public bool IsHelicopterUltimateReady => !IsHelicopterControlActive() && Time.time >= localHelicopterAvailableAt;
    /// <summary>
    /// While flying this reads the controller's own countdown. Otherwise it counts down to
    /// localHelicopterControlEndsAt and never goes below 0.
    /// </summary>
    public float HelicopterUltimateFlightRemaining => IsHelicopterControlActive()
        ? helicopterController.SecondsLeft
        : Mathf.Max(0f, localHelicopterControlEndsAt - Time.time);
    public float HelicopterUltimateCooldownRemaining => IsHelicopterControlActive()
        ? 0f
        : Mathf.Max(0f, localHelicopterAvailableAt - Time.time);
    /// <summary>
    /// While flying, the bar shows the share of flight time left. Otherwise it fills from 0 to 1
    /// over the cooldown. For example, a 60 s cooldown with 15 s left gives 1 - 15/60 = 0.75.
    /// Mathf.Max(1, …) keeps each divisor at one second or more.
    /// </summary>
    public float HelicopterUltimateCharge01
    {
        get
        {
            if (IsHelicopterControlActive())
            {
                return Mathf.Clamp01(HelicopterUltimateFlightRemaining / Mathf.Max(1f, helicopterFlightSeconds));
            }

            float cooldown = HelicopterUltimateCooldownRemaining;
            return cooldown <= 0f ? 1f : Mathf.Clamp01(1f - cooldown / Mathf.Max(1f, helicopterCooldownSeconds));
        }
    }

    /// <summary>
    /// Visual family of a weapon, stored in each profile.
    /// </summary>
    enum WeaponVisualKind
    {
        Rifle,
        SuppressedRifle,
        Smg,
        Pistol,
        Sniper,
        Launcher
    }

    /// <summary>
    /// All the stats of one weapon. fireRate is in shots per second, and baseSpread, maxSpread and
    /// spreadIncrease are in degrees. The moving, sprint, crouch and ADS values multiply
    /// baseSpread, and falloffPerMeter is the share of damage lost per metre.
    /// </summary>
    [System.Serializable]
    struct WeaponProfile
    {
        public string displayName;
        public string hudLabel;
        public float fireRate;
        public float maxRange;
        public float falloffStart;
        public float falloffPerMeter;
        public int bodyDamage;
        public int headDamage;
        public int magazineSize;
        public int reserveAmmo;
        public float reloadTime;
        public float baseSpread;
        public float movingSpread;
        public float sprintSpread;
        public float crouchSpread;
        public float adsSpread;
        public float maxSpread;
        public float spreadIncrease;
        public float spreadRecovery;
        public float recoilPitch;
        public float recoilYaw;
        public float shotKickMultiplier;
        public bool automatic;
        public float soundRadius;
        public WeaponVisualKind visualKind;
    }

    /// <summary>
    /// Takes the rate in rounds per minute and stores shots per second: 650 rpm becomes 10.83 per
    /// second, or about 0.092 s between shots. The reserve capacity is set equal to the magazine
    /// size, so each weapon can hold one spare magazine, for example 30 + 30 for the AK-47.
    /// </summary>
    static WeaponProfile MakeProfile(
        string displayName,
        string hudLabel,
        float rpm,
        float maxRange,
        float falloffStart,
        float falloffPerMeter,
        int bodyDamage,
        int headDamage,
        int magazineSize,
        float reloadTime,
        float baseSpread,
        float movingSpread,
        float sprintSpread,
        float crouchSpread,
        float adsSpread,
        float maxSpread,
        float spreadIncrease,
        float spreadRecovery,
        float recoilPitch,
        float recoilYaw,
        float shotKickMultiplier,
        bool automatic,
        float soundRadius,
        WeaponVisualKind visualKind)
    {
        return new WeaponProfile
        {
            displayName = displayName,
            hudLabel = hudLabel,
            fireRate = rpm / 60f,
            maxRange = maxRange,
            falloffStart = falloffStart,
            falloffPerMeter = falloffPerMeter,
            bodyDamage = bodyDamage,
            headDamage = headDamage,
            magazineSize = magazineSize,
            reserveAmmo = magazineSize,
            reloadTime = reloadTime,
            baseSpread = baseSpread,
            movingSpread = movingSpread,
            sprintSpread = sprintSpread,
            crouchSpread = crouchSpread,
            adsSpread = adsSpread,
            maxSpread = maxSpread,
            spreadIncrease = spreadIncrease,
            spreadRecovery = spreadRecovery,
            recoilPitch = recoilPitch,
            recoilYaw = recoilYaw,
            shotKickMultiplier = shotKickMultiplier,
            automatic = automatic,
            soundRadius = soundRadius,
            visualKind = visualKind
        };
    }

    /// <summary>
    /// True for slot values 0 to 6. This is the test that keeps the grapple out of the ammo arrays
    /// and firing code.
    /// </summary>
    static bool IsCombatWeapon(WeaponSlot slot)
    {
        int index = (int)slot;
        return index >= 0 && index < CombatWeaponCount;
    }

    /// <summary>
    /// Clamps any slot value into the array range 0 to 6, so a value past the last combat slot maps
    /// to index 6. HandleInput returns for non-combat slots before it uses this index.
    /// </summary>
    static int GetWeaponIndex(WeaponSlot slot)
    {
        return Mathf.Clamp((int)slot, 0, CombatWeaponCount - 1);
    }

    /// <summary>
    /// Arguments follow the MakeProfile order. The default branch serves Ak47 and every slot not
    /// listed, so the grapple and any unknown value get AK-47 stats. Display names and labels stay
    /// exactly as written for each slot.
    /// </summary>
    static WeaponProfile GetProfile(WeaponSlot slot)
    {
        switch (slot)
        {
            case WeaponSlot.AsVal:
                return MakeProfile("АС ВАЛ", "2  АС ВАЛ", 700f, 76f, 18f, 0.022f, 18, 100, 20, 2.85f, 0.08f, 1.65f, 2.05f, 0.44f, 0.12f, 1.12f, 0.04f, 10.2f, 0.32f, 0.14f, 0.72f, true, 15f, WeaponVisualKind.SuppressedRifle);
            case WeaponSlot.Sv98:
                return MakeProfile("M4A1 Sopmod", "3  M4A1", 780f, 86f, 20f, 0.028f, 18, 95, 30, 2.45f, 0.10f, 2f, 2.55f, 0.5f, 0.16f, 1.35f, 0.05f, 9.4f, 0.42f, 0.18f, 0.88f, true, 45f, WeaponVisualKind.Rifle);
            case WeaponSlot.Aek918:
                return MakeProfile("HK MP5", "4  HK MP5", 820f, 52f, 16f, 0.03f, 15, 80, 30, 2.2f, 0.16f, 1.45f, 1.85f, 0.5f, 0.18f, 1.2f, 0.042f, 10.5f, 0.30f, 0.13f, 0.68f, true, 32f, WeaponVisualKind.Smg);
            case WeaponSlot.Pl15:
                return MakeProfile("FN Five-seveN", "5  Five-seveN", 420f, 48f, 18f, 0.03f, 20, 85, 20, 1.8f, 0.08f, 1.1f, 1.45f, 0.4f, 0.18f, 0.9f, 0.05f, 10.5f, 0.30f, 0.12f, 0.62f, false, 30f, WeaponVisualKind.Pistol);
            case WeaponSlot.BarrettM82A1:
                return MakeProfile("Barrett M82A1", "6  Barrett", 60f, 180f, 120f, 0.004f, 120, 180, 10, 4.1f, 0.025f, 3.2f, 4.2f, 0.75f, 0.02f, 2.4f, 0.26f, 5.0f, 1.7f, 0.35f, 1.85f, false, 75f, WeaponVisualKind.Sniper);
            case WeaponSlot.Rpg:
                return MakeProfile("РПГ-7", "7  РПГ-7", 28f, 170f, 140f, 0f, 240, 240, 1, 4.4f, 0.04f, 1.8f, 2.4f, 0.65f, 0.02f, 1.1f, 0.45f, 4.2f, 2.2f, 0.38f, 2.1f, false, 90f, WeaponVisualKind.Launcher);
            default:
                return MakeProfile("АК-47", "1  АК-47", 650f, 82f, 16f, 0.035f, 20, 100, 30, 2.75f, 0.12f, 2.4f, 2.85f, 0.55f, 0.18f, 1.6f, 0.055f, 8.8f, 0.52f, 0.22f, 1f, true, 50f, WeaponVisualKind.Rifle);
        }
    }

    WeaponProfile GetCurrentProfile()
    {
        // When the grapple is selected this falls back to the AK-47 profile, so spread, sound
        // radius and reload time still have values.
        return GetProfile(IsCombatWeapon(selectedWeapon) ? selectedWeapon : WeaponSlot.Ak47);
    }

    public static string GetDisplayNameForSlot(WeaponSlot slot)
    {
        return slot == WeaponSlot.GrapplingGun ? "КОШКА" : GetProfile(slot).displayName;
    }

    /// <summary>
    /// Ak47 and Sv98 both show "1" because the team loadout turns both into the same rifle key.
    /// Slots with no hotkey in that loadout show "-".
    /// </summary>
    public static string GetHotkeyForSlot(WeaponSlot slot)
    {
        switch (slot)
        {
            case WeaponSlot.Ak47:
                return "1";
            case WeaponSlot.Sv98:
                return "1";
            case WeaponSlot.AsVal:
                return "2";
            case WeaponSlot.Rpg:
                return "3";
            case WeaponSlot.GrapplingGun:
                return "4";
            default:
                return "-";
        }
    }

    private void Awake()
    {
        // Components are cached here. EnsureLocalSetup fills them again only if they are still
        // null.
        controller = GetComponent<PlayerController>();
        playerHud = GetComponent<PlayerHUD>();
        // Built here as a 3D source; EnsureLocalSetup later sets it up again as 2D for the local
        // player.
        EnsureAudioSource(false);
        InitializeWeaponAmmo();
        // A value of zero or less counts as unset and becomes a full magazine; anything else is
        // clamped to the size. The two reserve lines below use the same rule, with no upper clamp.
        rifleAmmoInMag = Mathf.Clamp(rifleAmmoInMag <= 0 ? magazineSize : rifleAmmoInMag, 0, magazineSize);
        pistolAmmoInMag = Mathf.Clamp(pistolAmmoInMag <= 0 ? pistolMagazineSize : pistolAmmoInMag, 0, pistolMagazineSize);
        reserveAmmoCurrent = Mathf.Max(0, reserveAmmoCurrent <= 0 ? reserveAmmo : reserveAmmoCurrent);
        pistolReserveAmmoCurrent = Mathf.Max(0, pistolReserveAmmoCurrent <= 0 ? pistolReserveAmmo : pistolReserveAmmoCurrent);
    }

    /// <summary>
    /// Walks slots 0 to 6 by casting the index to WeaponSlot. A magazine entry of zero or less
    /// means unset and becomes full, and a positive one is clamped. Reserve follows the same rule
    /// and is clamped to the capacity, so a stored 45 for the AK-47 becomes 30.
    /// </summary>
    void InitializeWeaponAmmo()
    {
        for (int i = 0; i < CombatWeaponCount; i++)
        {
            WeaponProfile profile = GetProfile((WeaponSlot)i);
            if (ammoInMagByWeapon[i] <= 0)
            {
                ammoInMagByWeapon[i] = profile.magazineSize;
            }
            else
            {
                ammoInMagByWeapon[i] = Mathf.Clamp(ammoInMagByWeapon[i], 0, profile.magazineSize);
            }
            reserveAmmoByWeapon[i] = Mathf.Clamp(
                reserveAmmoByWeapon[i] <= 0 ? profile.reserveAmmo : reserveAmmoByWeapon[i],
                0,
                profile.reserveAmmo);
        }
    }

    /// <summary>
    /// Finds or adds the source, then configures it. The local player gets spatialBlend 0, a 2D
    /// sound at full level. Others get 1, a 3D sound fading linearly from 2.5 m out to maxDistance.
    /// ReloadRoutine calls this again, so the settings follow the current weapon.
    /// </summary>
    void EnsureAudioSource(bool forceLocalMode)
    {
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }

        audioSource.playOnAwake = false;
        audioSource.dopplerLevel = 0.25f;
        audioSource.rolloffMode = AudioRolloffMode.Linear;
        audioSource.minDistance = 2.5f;
        // Never less than 15 m. The AS VAL's 15 stays 15, and the AK-47's 50 gives 50.
        audioSource.maxDistance = Mathf.Max(15f, GetCurrentProfile().soundRadius);
        audioSource.spatialBlend = (forceLocalMode || isLocalPlayer) ? 0f : 1f;
        audioSource.volume = 0.82f;
    }

    /// <summary>
    /// Both Start and OnStartLocalPlayer can reach EnsureLocalSetup. Its flag makes the second call
    /// return at once.
    /// </summary>
    private void Start()
    {
        if (isLocalPlayer)
        {
            EnsureLocalSetup();
        }
    }

    public override void OnStartLocalPlayer()
    {
        EnsureLocalSetup();
    }

    void Update()
    {
        // Runs on every instance, before the local-player check, so other players' helicopters
        // animate on this client.
        UpdateRemoteHelicopterVisual(Time.deltaTime);

        if (!isLocalPlayer)
        {
            return;
        }

        // Called every frame but does nothing after the first successful pass.
        EnsureLocalSetup();
        EnsureSelectedWeaponAllowed();
        KeepLocalBodyHidden();
        // Spread, regeneration, combat feel and the viewmodel keep updating even while a menu is
        // open or the player is dead.
        UpdateSpreadRecovery();
        UpdateReserveAmmoRegeneration(Time.deltaTime);
        UpdateCombatFeel(Time.deltaTime);
        UpdateViewmodel(Time.deltaTime);
        // An open pointer menu drops the grapple and skips the helicopter, grapple and fire input
        // for this frame.
        if (MainMenuUI.IsPointerMenuOpen)
        {
            StopGrapple();
            return;
        }

        // A dead player loses the grapple and the helicopter control, and gets no further input.
        if (playerHud != null && playerHud.isDead)
        {
            StopGrapple();
            StopHelicopterControlLocal(false);
            return;
        }

        UpdateHelicopterKillstreakInput();
        // While the helicopter is controlled, grapple and weapon input are skipped entirely.
        if (IsHelicopterControlActive())
        {
            return;
        }
        UpdateGrapple(Time.deltaTime);
        HandleInput();
    }

    void EnsureLocalSetup()
    {
        if (localSetupComplete)
        {
            return;
        }

        // Refills the cached components only if they are still null.
        controller = controller != null ? controller : GetComponent<PlayerController>();
        playerHud = playerHud != null ? playerHud : GetComponent<PlayerHUD>();
        // Passing true forces the 2D local mode, whatever isLocalPlayer reads at this moment.
        EnsureAudioSource(true);
        EnsureShootOrigin();
        EnsureViewmodel();
        // Runs after EnsureViewmodel on purpose. The body filter keeps every renderer under the
        // camera pivot, so the viewmodel just built there stays visible.
        HideLocalBodyRenderers();
        localSetupComplete = true;
    }

    void EnsureShootOrigin()
    {
        // Falls back to a child named "CameraPivot" when no controller is cached.
        Transform pivot = controller != null ? controller.cameraPivot : transform.Find("CameraPivot");
        if (shootOrigin == null)
        {
            Transform existingOrigin = pivot != null ? pivot.Find("ShootOrigin") : transform.Find("ShootOrigin");
            if (existingOrigin != null)
            {
                shootOrigin = existingOrigin;
            }
        }
        // With no existing origin a new one is made. If no pivot exists either, it stays
        // unparented.
        if (shootOrigin == null)
        {
            shootOrigin = new GameObject("ShootOrigin").transform;
        }

        if (pivot != null && shootOrigin.parent != pivot)
        {
            shootOrigin.SetParent(pivot, false);
        }

        // Shots start 0.55 m in front of the camera pivot. This pose is written again on every
        // setup, whatever it held before.
        shootOrigin.localPosition = new Vector3(0f, 0f, 0.55f);
        shootOrigin.localRotation = Quaternion.identity;
        shootOrigin.localScale = Vector3.one;
    }

    /// <summary>
    /// Either builds the procedural set of weapon models, or clones a scene object found by name
    /// and holds it at the hip pose. With no camera pivot it builds nothing.
    /// </summary>
    void EnsureViewmodel()
    {
        Transform pivot = controller != null ? controller.cameraPivot : transform.Find("CameraPivot");
        if (pivot == null)
        {
            return;
        }

        if (useProceduralViewmodels)
        {
            EnsureProceduralViewmodels(pivot);
            SetActiveViewmodelForSlot(true);
            return;
        }

        if (viewmodelRoot == null)
        {
            viewmodelRoot = FindViewmodelCandidate();
        }
        if (viewmodelRoot == null)
        {
            return;
        }

        if (localViewmodelInstance == null)
        {
            // A copy is held in front of the camera so the scene object itself is left as it was.
            localViewmodelInstance = Instantiate(viewmodelRoot.gameObject, pivot);
            localViewmodelInstance.name = viewmodelRoot.name + "_Viewmodel";

            // Colliders and rigidbodies are removed so the held copy does not collide or fall.
            // Destroy takes effect at the end of the frame.
            Collider[] colliders = localViewmodelInstance.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Destroy(colliders[i]);
            }

            Rigidbody[] rigidbodies = localViewmodelInstance.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rigidbodies.Length; i++)
            {
                Destroy(rigidbodies[i]);
            }

            // Animators are disabled rather than removed, so they stop driving the copied pose.
            Animator[] animators = localViewmodelInstance.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                animators[i].enabled = false;
            }

            // From here on viewmodelRoot refers to the clone, so later calls skip the cloning.
            viewmodelRoot = localViewmodelInstance.transform;
        }

        if (viewmodelRoot.parent != pivot)
        {
            viewmodelRoot.SetParent(pivot, false);
        }

        viewmodelRoot.localPosition = hipPosition;
        viewmodelRoot.localRotation = Quaternion.Euler(hipEuler);
        viewmodelRoot.localScale = Vector3.one;
    }

    /// <summary>
    /// Runs once, guarded by the container. Each slot gets a root, a model and a Muzzle_Point.
    /// Positions are metres in root space with +Z pointing forward. The roots must be assigned to
    /// the fields that SetActiveViewmodelForSlot lists in slot order.
    /// </summary>
    void EnsureProceduralViewmodels(Transform pivot)
    {
        if (proceduralViewmodelContainer != null)
        {
            return;
        }

        proceduralViewmodelContainer = new GameObject("Procedural_Viewmodels").transform;
        proceduralViewmodelContainer.SetParent(pivot, false);
        proceduralViewmodelContainer.localPosition = Vector3.zero;
        proceduralViewmodelContainer.localRotation = Quaternion.identity;
        proceduralViewmodelContainer.localScale = Vector3.one;

        ak47ViewmodelRoot = CreateViewmodelRoot("AK47_Viewmodel");
        BuildAk47Viewmodel(ak47ViewmodelRoot);
        // The AK-47 point is used as given (plus the visual offset), because CreateMuzzlePoint
        // never fits it to the renderers.
        CreateMuzzlePoint(ak47ViewmodelRoot, new Vector3(0.018f, -0.004f, 0.925f), Vector3.zero);

        asValViewmodelRoot = CreateViewmodelRoot("M16A1_Viewmodel");
        BuildM16Viewmodel(asValViewmodelRoot);
        CreateMuzzlePoint(asValViewmodelRoot, new Vector3(0.030f, 0.004f, 0.780f), Vector3.zero);

        sniperViewmodelRoot = CreateViewmodelRoot("M4A1_Viewmodel");
        BuildM4Viewmodel(sniperViewmodelRoot);
        CreateMuzzlePoint(sniperViewmodelRoot, new Vector3(0.025f, 0.0f, 0.765f), Vector3.zero);

        smgViewmodelRoot = CreateViewmodelRoot("HK_MP5_Viewmodel");
        BuildHkMp5Viewmodel(smgViewmodelRoot);
        CreateMuzzlePoint(smgViewmodelRoot, new Vector3(0.025f, 0f, 0.590f), Vector3.zero);

        pistolViewmodelRoot = CreateViewmodelRoot("FN_Five_Seven_Viewmodel");
        BuildFiveSevenViewmodel(pistolViewmodelRoot);
        CreateMuzzlePoint(pistolViewmodelRoot, new Vector3(0.030f, 0.015f, 0.385f), Vector3.zero);

        barrettViewmodelRoot = CreateViewmodelRoot("Barrett_M82A1_Viewmodel");
        BuildBarrettViewmodel(barrettViewmodelRoot);
        CreateMuzzlePoint(barrettViewmodelRoot, new Vector3(0.020f, 0f, 1.205f), Vector3.zero);

        rpgViewmodelRoot = CreateViewmodelRoot("RPG7_Viewmodel");
        BuildRpgViewmodel(rpgViewmodelRoot);
        CreateMuzzlePoint(rpgViewmodelRoot, new Vector3(0.025f, -0.005f, 0.845f), Vector3.zero);

        grappleViewmodelRoot = CreateViewmodelRoot("GrappleGun_Viewmodel");
        BuildGrappleViewmodel(grappleViewmodelRoot);
        CreateMuzzlePoint(grappleViewmodelRoot, new Vector3(0.030f, 0f, 0.485f), Vector3.zero);

        // The arms prefab goes into the same container, so it moves with the whole set of weapon
        // models.
        EnsureReadyFpsArmsViewmodel();
    }

    Transform CreateViewmodelRoot(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(proceduralViewmodelContainer, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        return go.transform;
    }

    /// <summary>
    /// Places or moves the Muzzle_Point child of a root. It is fitted to the barrel found in the
    /// renderers when that is enabled, and otherwise placed at the given spot. A null root returns
    /// null.
    /// </summary>
    Transform CreateMuzzlePoint(Transform root, Vector3 localPosition, Vector3 localEuler)
    {
        if (root == null)
        {
            return null;
        }

        Vector3 actualLocalPosition = localPosition;
        if (fitMuzzlePointToBarrel && root != ak47ViewmodelRoot && TryFindMuzzleLocalFromRenderers(root, out Vector3 detectedMuzzleLocal))
        {
            // The visual offset is applied on both paths. With the default offset, a fixed point
            // at z 0.925 ends up at z 0.943.
            actualLocalPosition = detectedMuzzleLocal + muzzleVisualOffset;
        }
        else
        {
            actualLocalPosition += muzzleVisualOffset;
        }

        // An existing point is moved rather than duplicated, so calling this again leaves one
        // Muzzle_Point per root.
        Transform existing = root.Find("Muzzle_Point");
        if (existing != null)
        {
            existing.localPosition = actualLocalPosition;
            existing.localRotation = Quaternion.Euler(localEuler);
            existing.localScale = Vector3.one;
            return existing;
        }

        Transform point = new GameObject("Muzzle_Point").transform;
        point.SetParent(root, false);
        point.localPosition = actualLocalPosition;
        point.localRotation = Quaternion.Euler(localEuler);
        point.localScale = Vector3.one;
        return point;
    }

    /// <summary>
    /// Skips when ready arms are turned off, the container is missing, the arms are already built,
    /// or no prefab is assigned.
    /// </summary>
    void EnsureReadyFpsArmsViewmodel()
    {
        if (!useReadyFpsArms || proceduralViewmodelContainer == null || fpsArmsRoot != null)
        {
            return;
        }
        if (fpsArmsPrefab == null)
        {
            return;
        }
        GameObject armsInstance = Instantiate(fpsArmsPrefab, proceduralViewmodelContainer);
        armsInstance.name = "Ready_FPS_Arms_Viewmodel";
        fpsArmsRoot = armsInstance.transform;
        fpsArmsRoot.localPosition = fpsArmsLocalPosition;
        fpsArmsRoot.localRotation = Quaternion.Euler(fpsArmsLocalEuler);
        fpsArmsRoot.localScale = fpsArmsLocalScale;
        // The rest pose is stored after placement, so later motion can be applied relative to it.
        fpsArmsBasePosition = fpsArmsRoot.localPosition;
        fpsArmsBaseRotation = fpsArmsRoot.localRotation;

        RemoveViewmodelPhysics(armsInstance);
        DisableReadyArmsGameplayComponents(armsInstance);
        ConfigureReadyArmsRenderers(armsInstance);
        CacheReadyArmsBones();
    }

    /// <summary>
    /// SyncVar hook. Only the local player acts on it, since remote players have no viewmodel or
    /// reload coroutine here.
    /// </summary>
    void OnSelectedWeaponChanged(WeaponSlot oldValue, WeaponSlot newValue)
    {
        if (!isLocalPlayer)
        {
            return;
        }

        // A reload started for the old weapon never finishes on the new one.
        CancelReload();
        // Not forced: nothing happens if the model for the new slot is already shown.
        SetActiveViewmodelForSlot(false);
    }

    int GetCurrentAmmoInMag()
    {
        return IsCombatWeapon(selectedWeapon) ? ammoInMagByWeapon[GetWeaponIndex(selectedWeapon)] : 0;
    }

    int GetCurrentMagazineSize()
    {
        return IsCombatWeapon(selectedWeapon) ? GetCurrentProfile().magazineSize : 0;
    }

    int GetCurrentReserveAmmo()
    {
        if (!IsCombatWeapon(selectedWeapon))
        {
            return 0;
        }
        // Infinite reserve reports the full capacity, so the HUD bar stays full and StartReload's
        // reserve check passes.
        return infiniteReserveAmmo ? GetCurrentReserveSize() : reserveAmmoByWeapon[GetWeaponIndex(selectedWeapon)];
    }

    int GetCurrentReserveSize()
    {
        return IsCombatWeapon(selectedWeapon) ? GetCurrentProfile().reserveAmmo : 0;
    }

    /// <summary>
    /// Uses the weapon selected now. ReloadRoutine reads it when the wait begins.
    /// </summary>
    float GetCurrentReloadTime()
    {
        return GetCurrentProfile().reloadTime;
    }

    float GetCurrentRecoilPitch()
    {
        return GetCurrentProfile().recoilPitch;
    }

    float GetCurrentRecoilYaw()
    {
        return GetCurrentProfile().recoilYaw;
    }

    /// <summary>
    /// Crosshair gap in HUD pixels: the current spread cone plus the short pulse of the last shot.
    /// </summary>
    public float GetCrosshairGap()
    {
        // For example, an AK-47 at rest has spread 0.12, which gives 1.92 px plus 4 px per unit of
        // shot pulse.
        return currentSpread * 16f + crosshairShotPulse * 4f;
    }

    /// <summary>
    /// The resting cone in degrees: the profile's base spread times the movement multipliers
    /// (sprint, slide and air share the sprint one; crouch and aim stack on top).
    /// </summary>
    float GetTargetSpread(WeaponProfile profile)
    {
        // Sprint, slide and air take priority over plain movement, and only one of them applies.
        // For example, an AK-47 walking gets 0.12 × 2.4 = 0.288°, and standing crouched while
        // aiming gets 0.12 × 0.55 × 0.18 ≈ 0.012°. With no controller the base spread is returned.
        float multiplier = 1f;
        if (controller != null)
        {
            if (controller.IsSprinting() || controller.IsSliding() || controller.IsAirborne())
            {
                multiplier *= profile.sprintSpread;
            }
            else if (controller.IsMoving())
            {
                multiplier *= profile.movingSpread;
            }
            if (controller.IsCrouching())
            {
                multiplier *= profile.crouchSpread;
            }
            if (controller.IsAiming())
            {
                multiplier *= profile.adsSpread;
            }
        }
        return profile.baseSpread * multiplier;
    }

    void UpdateSpreadRecovery()
    {
        WeaponProfile profile = GetCurrentProfile();
        // Frame-rate independent easing: each frame closes 1 - e^(-rate·dt) of the gap. For the
        // AK-47 at 60 fps that is 1 - e^(-8.8/60) ≈ 13.6% per frame. The 0.01 floor keeps the rate
        // positive.
        float returnT = 1f - Mathf.Exp(-Mathf.Max(0.01f, profile.spreadRecovery) * Time.deltaTime);
        currentSpread = Mathf.Lerp(currentSpread, GetTargetSpread(profile), returnT);
    }

    void UpdateCombatFeel(float dt)
    {
        // The crosshair pulse decays toward 0 with the same exponential easing.
        crosshairShotPulse = Mathf.Lerp(crosshairShotPulse, 0f, 1f - Mathf.Exp(-Mathf.Max(0.01f, shotCrosshairPulseRecovery) * dt));
        UpdateMovementWeaponFeedback(dt);
    }

    /// <summary>
    /// Each weapon's reserve refills one round at a time once it has not been fired or reloaded
    /// for reserveAmmoRegenDelay seconds; the RPG has its own, slower interval.
    /// </summary>
    void UpdateReserveAmmoRegeneration(float dt)
    {
        if (!regenerativeReserveAmmo)
        {
            return;
        }

        // Every combat weapon regenerates, not only the one selected.
        for (int i = 0; i < CombatWeaponCount; i++)
        {
            // A full or blocked weapon has its progress reset, so a part-filled interval is not
            // carried over into the next regeneration.
            if (reserveAmmoByWeapon[i] >= GetProfile((WeaponSlot)i).reserveAmmo || Time.time < reserveRegenBlockedUntilByWeapon[i])
            {
                reserveRegenProgressByWeapon[i] = 0f;
                continue;
            }

            // For example, with a 2 s rifle interval, a rifle gains one round every 2 s once the
            // delay has passed. A weapon gains at most one round per frame.
            float interval = (WeaponSlot)i == WeaponSlot.Rpg ? rpgReserveAmmoRegenInterval : rifleReserveAmmoRegenInterval;
            reserveRegenProgressByWeapon[i] += dt;
            if (reserveRegenProgressByWeapon[i] >= Mathf.Max(0.01f, interval))
            {
                reserveRegenProgressByWeapon[i] = 0f;
                reserveAmmoByWeapon[i]++;
            }
        }
    }

    void HandleInput()
    {
        // Switch keys are read first, so a new selection can be requested even while the grapple
        // is out.
        HandleWeaponSwitchInput();
        if (!IsCombatWeapon(selectedWeapon))
        {
            return;
        }

        WeaponProfile profile = GetCurrentProfile();
        int index = GetWeaponIndex(selectedWeapon);
        // Parsed as the reload key, or autoReload with an empty magazine. StartReload rejects
        // repeats, so calling it every frame while empty starts a single reload.
        if (Input.GetKeyDown(reloadKey) || autoReload && ammoInMagByWeapon[index] <= 0)
        {
            StartReload();
        }

        // Automatic weapons fire while the button is held, the others once per press.
        bool trigger = profile.automatic ? Input.GetMouseButton(0) : Input.GetMouseButtonDown(0);
        // Checked in this order: trigger, reload, then rate limit. The sprint block comes after
        // them, so its feedback plays only when a shot would otherwise have fired.
        if (!trigger || isReloading || Time.time < nextShotTime)
        {
            return;
        }
        if (controller != null && controller.IsSprinting())
        {
            PlaySprintBlockedFeedback();
            return;
        }
        // Reached with an empty magazine when no reload could start, for example with no reserve
        // or autoReload off.
        if (ammoInMagByWeapon[index] <= 0)
        {
            PlayDryFireLocal();
            return;
        }

        FireShot(profile, index);
    }

    void FireShot(WeaponProfile profile, int index)
    {
        // For example, an AK-47 at 10.83 shots per second gets its next shot about 0.092 s later.
        // The 0.01 floor avoids dividing by zero.
        nextShotTime = Time.time + 1f / Mathf.Max(0.01f, profile.fireRate);
        if (!bottomlessMagazine)
        {
            ammoInMagByWeapon[index]--;
        }
        // Any shot pauses this weapon's reserve regeneration for reserveAmmoRegenDelay seconds.
        reserveRegenBlockedUntilByWeapon[index] = Time.time + reserveAmmoRegenDelay;

        // The shot uses the cone as it stands, then the cone grows for the next one.
        float spread = Mathf.Max(currentSpread, GetTargetSpread(profile));
        // For example, an AK-47 at rest fires at 0.12° and leaves the cone at 0.175°, capped at
        // maxSpread 1.6°.
        currentSpread = Mathf.Min(profile.maxSpread, spread + profile.spreadIncrease);
        crosshairShotPulse = Mathf.Max(crosshairShotPulse, shotCrosshairPulse);
        // Two independent turns, each uniform in ±spread degrees: one about the origin's up axis
        // (yaw) and one about its right axis (pitch). Together they scatter shots over a square
        // patch around the aim point.
        Vector3 direction = Quaternion.AngleAxis(Random.Range(-spread, spread), shootOrigin.up)
            * Quaternion.AngleAxis(Random.Range(-spread, spread), shootOrigin.right)
            * shootOrigin.forward;

        // Recoil, kick, sound and muzzle happen locally before the server answers, so the shot
        // feels instant.
        ApplyLocalRecoil();
        ApplyViewKick();
        PlayShotSoundLocal();
        SpawnMuzzleLocal();
        // Only origin and direction go to the server. Damage, range and falloff are worked out
        // there from the server's own selectedWeapon.
        CmdFire(shootOrigin.position, direction);
    }

    /// <summary>
    /// The server traces the shot of the selected weapon, damages the player it hits (head or body,
    /// less beyond the profile's falloff start), explodes RPG rockets, and has every client draw it.
    /// </summary>
    [Command]
    private void CmdFire(Vector3 origin, Vector3 direction)
    {
        PlayerHUD hud = GetComponent<PlayerHUD>();
        // Shots from a dead shooter or while a non-combat slot is selected are dropped.
        if (hud == null || hud.isDead || !IsCombatWeapon(selectedWeapon))
        {
            return;
        }

        WeaponProfile profile = GetCurrentProfile();
        // A near-zero direction is replaced by the player's forward so the trace is always along a
        // unit vector.
        Vector3 dir = direction.sqrMagnitude > 0.0001f ? direction.normalized : transform.forward;
        // On a miss the end point sits at maximum range, and the impact normal faces back toward
        // the shooter.
        Vector3 hitPoint = origin + dir * profile.maxRange;
        Vector3 hitNormal = -dir;
        bool hit = TryGetValidHit(origin, dir, profile.maxRange, out RaycastHit rawHit);
        if (hit)
        {
            hitPoint = rawHit.point;
            hitNormal = rawHit.normal;
            PlayerHUD victim = rawHit.collider.GetComponentInParent<PlayerHUD>();
            if (victim != null)
            {
                // For example, an AK-47 body hit at 20 m loses (20 - 16) × 0.035 = 14% and deals
                // 17.
                bool headshot = IsHeadHit(rawHit, victim);
                victim.TakeDamage(GetShotDamage(profile, rawHit.distance, headshot), netId, origin, headshot, profile.displayName);
            }
        }
        // The RPG splash runs on a miss too, so a rocket that hits nothing explodes at maximum
        // range.
        if (selectedWeapon == WeaponSlot.Rpg)
        {
            ServerApplyRpgSplash(hud, hitPoint, profile.displayName);
        }
        RpcShotEffect(origin, hitPoint, hitNormal, hit);
    }

    /// <summary>
    /// Past falloffStart the damage drops by falloffPerMeter of itself per meter, down to 40%.
    /// </summary>
    static int GetShotDamage(WeaponProfile profile, float distance, bool headshot)
    {
        // For example, an AK-47 body hit at 40 m: (40 - 16) × 0.035 = 0.84, and 1 - 0.84 = 0.16
        // rises to the 0.4 floor, so 20 × 0.4 = 8 damage. A headshot from the same distance deals
        // 40.
        float falloff = Mathf.Max(0f, distance - profile.falloffStart) * profile.falloffPerMeter;
        return Mathf.RoundToInt((headshot ? profile.headDamage : profile.bodyDamage) * Mathf.Clamp(1f - falloff, 0.4f, 1f));
    }

    /// <summary>
    /// A hit at or above 78% of the victim's controller height, measured from its feet, is a head hit.
    /// </summary>
    static bool IsHeadHit(RaycastHit hit, PlayerHUD victim)
    {
        CharacterController body = victim.GetComponent<CharacterController>();
        // Without a CharacterController, 1.8 m is assumed, so head hits start at 1.404 m above the
        // victim's origin.
        float height = body != null ? body.height : 1.8f;
        return hit.point.y - victim.transform.position.y >= height * 0.78f;
    }

    /// <summary>
    /// Every living player within the radius takes damage fading linearly from max at the impact to
    /// min at the edge; the shooter takes rpgSelfDamageMultiplier of it.
    /// </summary>
    void ServerApplyRpgSplash(PlayerHUD shooterHud, Vector3 point, string weaponName)
    {
        // Every active PlayerHUD is checked, including the shooter; the code has no team test.
        foreach (PlayerHUD hud in FindObjectsByType<PlayerHUD>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            Collider body = hud.GetComponent<Collider>();
            // Distance is measured to the nearest point of the victim's collider bounds, so the
            // edge of a body counts. Without a collider it falls back to the transform position.
            float distance = Vector3.Distance(point, body != null ? body.bounds.ClosestPoint(point) : hud.transform.position);
            if (hud.isDead || distance > rpgSplashRadius)
            {
                continue;
            }

            // For example, with a 5 m radius and 100 to 20 damage, a body 2.5 m away takes 60, and
            // one at exactly 5 m takes 20.
            float damage = Mathf.Lerp(rpgSplashMaxDamage, rpgSplashMinDamage, distance / Mathf.Max(0.01f, rpgSplashRadius));
            if (hud == shooterHud)
            {
                damage *= rpgSelfDamageMultiplier;
            }
            hud.TakeDamage(Mathf.RoundToInt(damage), netId, point, false, weaponName);
        }
    }

    /// <summary>
    /// Lets server code that fires for bots reuse the same client effects. Mirror sends a ClientRpc
    /// from the server.
    /// </summary>
    public void ServerPlayBotShotEffect(Vector3 origin, Vector3 endPoint, Vector3 hitNormal, bool spawnImpact)
    {
        RpcShotEffect(origin, endPoint, hitNormal, spawnImpact);
    }

    /// <summary>
    /// The shooter already heard and saw its own muzzle; everyone else gets them here. The tracer
    /// of the local shooter starts at its visible muzzle.
    /// </summary>
    [ClientRpc]
    private void RpcShotEffect(Vector3 from, Vector3 to, Vector3 normal, bool spawnImpact)
    {
        Vector3 muzzle;
        // The local shooter already played its sound and muzzle in FireShot, so here it only moves
        // the tracer start to its visible muzzle. Without that pose it keeps the server's origin.
        if (isLocalPlayer && TryGetVisualMuzzlePose(out muzzle, out _))
        {
            from = muzzle;
        }
        else if (!isLocalPlayer)
        {
            PlayShotSoundLocal();
            SpawnMuzzleFireAndSmokeEffect(from, to - from);
        }

        // A tracer is drawn on a hit or a miss. The impact effect and bullet mark appear only for
        // a hit.
        SpawnTracer(from, to);
        if (spawnImpact)
        {
            SpawnImpactEffect(to, normal, true);
        }
    }

    void StartReload()
    {
        int index = GetWeaponIndex(selectedWeapon);
        // Refused while a reload runs, with a full magazine, or with no reserve. Infinite reserve
        // reports full, so it passes the reserve check.
        if (isReloading || ammoInMagByWeapon[index] >= GetCurrentMagazineSize() || GetCurrentReserveAmmo() <= 0)
        {
            return;
        }
        // The slot index is captured now, so the rounds go to the weapon that began the reload.
        reloadRoutine = StartCoroutine(ReloadRoutine(index));
    }

    IEnumerator ReloadRoutine(int index)
    {
        isReloading = true;
        reloadStartedAt = Time.time;
        EnsureAudioSource(isLocalPlayer);
        // The reload sound plays at the start. The wait uses the selected weapon's reloadTime, and
        // a weapon switch stops the coroutine through the hook before it can finish.
        audioSource.PlayOneShot(reloadClip != null ? reloadClip : GetProceduralReloadClip(), 0.8f);
        yield return new WaitForSeconds(GetCurrentReloadTime());

        // For example, an AK-47 with 12 in the magazine and 10 in reserve: it needs 18 but gets
        // min(18, 10) = 10, ending with 22 loaded and 0 in reserve.
        int loaded = GetProfile((WeaponSlot)index).magazineSize - ammoInMagByWeapon[index];
        if (!infiniteReserveAmmo)
        {
            loaded = Mathf.Min(loaded, reserveAmmoByWeapon[index]);
            reserveAmmoByWeapon[index] -= loaded;
        }
        ammoInMagByWeapon[index] += loaded;
        // Finishing a reload also pauses regeneration, just as firing does.
        reserveRegenBlockedUntilByWeapon[index] = Time.time + reserveAmmoRegenDelay;
        isReloading = false;
        reloadRoutine = null;
    }

    void CancelReload()
    {
        // When no reload is running it only clears the flags.
        if (reloadRoutine != null)
        {
            StopCoroutine(reloadRoutine);
        }
        reloadRoutine = null;
        isReloading = false;
    }

    void HandleWeaponSwitchInput()
    {
        WeaponSlot slot;
        if (!TryGetPressedSlot(out slot))
        {
            return;
        }

        // The key is normalised first, so pressing a slot that the team loadout turns into the
        // rifle already held does nothing.
        slot = NormalizeSlotForCurrentLoadout(slot);
        if (slot == selectedWeapon)
        {
            return;
        }
        // A locked slot gives a dry click and sends no command.
        if (!IsSlotUnlocked(slot))
        {
            PlayDryFireLocal();
            return;
        }
        // The switch takes effect when the server's value comes back through the SyncVar hook.
        // Only the feedback plays at once.
        CmdSetSelectedWeapon(slot);
        PlayWeaponSwitchFeedback();
    }

    /// <summary>
    /// With the team loadout, keys 1-4 are team rifle, AS VAL, RPG and grapple (GetHotkeyForSlot);
    /// otherwise every slot key selects its own slot.
    /// </summary>
    bool TryGetPressedSlot(out WeaponSlot slot)
    {
        // Keys and slots are paired by index, and the first pressed key in that order wins. In the
        // team loadout, sniperKey and rpgKey both give the RPG, and both grapple keys give the
        // grapple.
        KeyCode[] keys = restrictLoadoutByTeam
            ? new[] { rifleKey, asValKey, sniperKey, rpgKey, grapplingGunKey, grapplingGunAltKey }
            : new[] { rifleKey, asValKey, sniperKey, smgKey, pistolKey, barrettKey, rpgKey, grapplingGunAltKey };
        WeaponSlot[] slots = restrictLoadoutByTeam
            ? new[] { WeaponSlot.Ak47, WeaponSlot.AsVal, WeaponSlot.Rpg, WeaponSlot.Rpg, WeaponSlot.GrapplingGun, WeaponSlot.GrapplingGun }
            : new[] { WeaponSlot.Ak47, WeaponSlot.AsVal, WeaponSlot.Sv98, WeaponSlot.Aek918, WeaponSlot.Pl15, WeaponSlot.BarrettM82A1, WeaponSlot.Rpg, WeaponSlot.GrapplingGun };
        for (int i = 0; i < keys.Length; i++)
        {
            if (Input.GetKeyDown(keys[i]))
            {
                slot = slots[i];
                return true;
            }
        }
        // When no key was pressed the current slot is written out, so callers never see an unset
        // value.
        slot = selectedWeapon;
        return false;
    }

    /// <summary>
    /// The team loadout keeps AS VAL, RPG and the grapple and turns every other slot into the team
    /// rifle: the M4A1 (Sv98 slot) for defenders, the AK-47 for everyone else.
    /// </summary>
    WeaponSlot NormalizeSlotForCurrentLoadout(WeaponSlot slot)
    {
        if (!restrictLoadoutByTeam || slot == WeaponSlot.AsVal || slot == WeaponSlot.Rpg || slot == WeaponSlot.GrapplingGun)
        {
            return slot;
        }
        return playerHud != null && playerHud.team == ArenaTeam.Defenders ? WeaponSlot.Sv98 : WeaponSlot.Ak47;
    }

    static bool IsSlotUnlocked(WeaponSlot slot)
    {
        // Only the AS VAL is gated. It needs a LiveServiceClient instance that reports it
        // unlocked. Every other slot is always open.
        return slot != WeaponSlot.AsVal || LiveServiceClient.Instance != null && LiveServiceClient.Instance.IsWeaponUnlocked(slot);
    }

    /// <summary>
    /// Runs every frame. If the selection breaks the loadout or is locked, it falls back to the
    /// team rifle. The command is sent each frame until the server's value comes back.
    /// </summary>
    void EnsureSelectedWeaponAllowed()
    {
        WeaponSlot allowed = NormalizeSlotForCurrentLoadout(selectedWeapon);
        if (!IsSlotUnlocked(allowed))
        {
            allowed = NormalizeSlotForCurrentLoadout(WeaponSlot.Ak47);
        }
        if (allowed != selectedWeapon)
        {
            CmdSetSelectedWeapon(allowed);
        }
    }

    /// <summary>
    /// Shows only the procedural model of the selected slot (roots are in slot order) and caches its
    /// muzzle, magazine and bolt with their base poses for the reload animation.
    /// </summary>
    void SetActiveViewmodelForSlot(bool force)
    {
        // Only the procedural set is switched. A cloned scene viewmodel is left as it is.
        if (proceduralViewmodelContainer == null)
        {
            return;
        }

        Transform[] roots = { ak47ViewmodelRoot, asValViewmodelRoot, sniperViewmodelRoot, smgViewmodelRoot, pistolViewmodelRoot, barrettViewmodelRoot, rpgViewmodelRoot, grappleViewmodelRoot };
        // The slot's numeric value picks its root, so a slot outside this eight-entry list would
        // throw.
        Transform target = roots[(int)selectedWeapon];
        // Forcing is used on first build, when viewmodelRoot may still hold an earlier or empty
        // value.
        if (!force && target == viewmodelRoot)
        {
            return;
        }

        // Reload parts of the outgoing model are returned to rest first, so a switch mid-reload
        // does not leave a magazine displaced.
        ResetReloadPartTransformsOnly();
        foreach (Transform root in roots)
        {
            root.gameObject.SetActive(root == target);
        }
        viewmodelRoot = target;
        activeMuzzlePoint = target.Find("Muzzle_Point");
        // Parts are matched by name fragment, case-insensitively, and the first match in hierarchy
        // order wins. "slide" lets a pistol's slide act as the bolt. Models with no such children
        // leave these null.
        activeMagazine = FindChildContaining(target, new[] { "magazine" });
        activeBolt = FindChildContaining(target, new[] { "bolt", "slide" });
        if (activeMagazine != null)
        {
            activeMagazineBasePosition = activeMagazine.localPosition;
            activeMagazineBaseRotation = activeMagazine.localRotation;
        }
        if (activeBolt != null)
        {
            activeBoltBasePosition = activeBolt.localPosition;
            activeBoltBaseRotation = activeBolt.localRotation;
        }
    }

    Transform FindViewmodelCandidate()
    {
        // Looks up an active scene object by name; returns null when none matches.
        GameObject candidate = GameObject.Find(preferredViewmodelName);
        return candidate != null ? candidate.transform : null;
    }

    static Transform FindChildExact(Transform root, string name)
    {
        // Searches the whole hierarchy, inactive children included, but never returns the root
        // itself.
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            if (child != root && child.name == name)
            {
                return child;
            }
        }
        return null;
    }

    static Transform FindChildContaining(Transform root, string[] needles)
    {
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            // Each name is lowered once, and every needle is compared in lower case, so "Magazine"
            // matches "magazine".
            string lower = child.name.ToLowerInvariant();
            if (child != root && System.Array.Exists(needles, needle => lower.Contains(needle.ToLowerInvariant())))
            {
                return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Every renderer of the player outside the camera pivot is the body the local player must not see.
    /// </summary>
    void HideLocalBodyRenderers()
    {
        Transform pivot = controller != null ? controller.cameraPivot : transform.Find("CameraPivot");
        // The list is taken once. Renderers under the camera pivot (viewmodel and arms) are left
        // out, renderers added later are not in it, and with no pivot every renderer on the player
        // is hidden.
        localBodyRenderers = System.Array.FindAll(GetComponentsInChildren<Renderer>(true), r => pivot == null || !r.transform.IsChildOf(pivot));
        KeepLocalBodyHidden();
    }

    /// <summary>
    /// Runs each frame, so any cached body renderer that was turned back on is switched off again.
    /// Destroyed entries are skipped.
    /// </summary>
    void KeepLocalBodyHidden()
    {
        if (localBodyRenderers == null)
        {
            return;
        }
        foreach (Renderer body in localBodyRenderers)
        {
            if (body != null && body.enabled)
            {
                body.enabled = false;
            }
        }
    }

    /// <summary>
    /// Boxes and a cylinder with a matte black body and a dark grip. The children named "Magazine"
    /// and "Bolt" are the ones SetActiveViewmodelForSlot finds for the reload animation.
    /// </summary>
    void BuildAsValViewmodel(Transform root)
    {
        Material black = CreateViewmodelMaterial("VM_AsVal_Black", new Color(0.03f, 0.032f, 0.034f, 1f), 0.2f, 0.5f);
        Material wood = CreateViewmodelMaterial("VM_AsVal_Grip", new Color(0.12f, 0.1f, 0.08f, 1f), 0.02f, 0.4f);
        CreateBox(root, "Receiver", new Vector3(0.03f, -0.01f, 0.1f), new Vector3(0.1f, 0.1f, 0.34f), black);
        CreateCylinderZ(root, "Barrel_Suppressor", new Vector3(0.03f, 0.004f, 0.54f), 0.032f, 0.48f, black);
        CreateBox(root, "Stock", new Vector3(0.03f, -0.03f, -0.22f), new Vector3(0.05f, 0.09f, 0.3f), black);
        CreateBox(root, "Grip", new Vector3(0.025f, -0.15f, -0.01f), new Vector3(0.065f, 0.18f, 0.08f), new Vector3(-8f, 0f, 0f), wood);
        CreateBox(root, "Magazine", new Vector3(0.03f, -0.15f, 0.12f), new Vector3(0.06f, 0.16f, 0.08f), new Vector3(8f, 0f, 0f), black);
        CreateBox(root, "Bolt", new Vector3(0.085f, 0.01f, 0.12f), new Vector3(0.02f, 0.025f, 0.06f), black);
    }

    void BuildHkMp5Viewmodel(Transform root)
    {
        // An assigned prefab is tried first. The boxes below are built only when attaching it
        // fails.
        if (TryAttachViewmodelPrefab(root, hkMp5ViewmodelPrefab, "HK_MP5_Model", hkMp5PrefabLocalPosition, hkMp5PrefabLocalEuler, hkMp5PrefabLocalScale, true, null, null, true, 0.8f))
        {
            return;
        }

        Material black = CreateViewmodelMaterial("VM_MP5_Black", new Color(0.03f, 0.03f, 0.032f, 1f), 0.2f, 0.55f);
        CreateBox(root, "Receiver", new Vector3(0.025f, -0.01f, 0.12f), new Vector3(0.1f, 0.1f, 0.36f), black);
        CreateBox(root, "Handguard", new Vector3(0.025f, -0.015f, 0.36f), new Vector3(0.09f, 0.08f, 0.14f), black);
        CreateCylinderZ(root, "Barrel", new Vector3(0.025f, 0f, 0.5f), 0.016f, 0.18f, black);
        CreateBox(root, "Stock", new Vector3(0.025f, -0.02f, -0.17f), new Vector3(0.05f, 0.07f, 0.22f), black);
        CreateBox(root, "Grip", new Vector3(0.02f, -0.14f, 0.01f), new Vector3(0.06f, 0.16f, 0.075f), new Vector3(-8f, 0f, 0f), black);
        CreateBox(root, "Magazine", new Vector3(0.025f, -0.16f, 0.2f), new Vector3(0.05f, 0.2f, 0.07f), new Vector3(14f, 0f, 0f), black);
        CreateBox(root, "Bolt", new Vector3(0.025f, 0.05f, 0.26f), new Vector3(0.03f, 0.02f, 0.08f), black);
    }

    void BuildFiveSevenViewmodel(Transform root)
    {
        if (TryAttachViewmodelPrefab(root, fiveSevenViewmodelPrefab, "FN_Five_Seven_Model", fiveSevenPrefabLocalPosition, fiveSevenPrefabLocalEuler, fiveSevenPrefabLocalScale, true, null, null, true, 0.42f))
        {
            return;
        }

        // In this fallback the "Slide" box is what the bolt search finds, and the tan frame and
        // grip stand apart from the black slide.
        Material black = CreateViewmodelMaterial("VM_FiveSeven_Black", new Color(0.04f, 0.04f, 0.042f, 1f), 0.15f, 0.5f);
        Material tan = CreateViewmodelMaterial("VM_FiveSeven_Frame", new Color(0.42f, 0.37f, 0.28f, 1f), 0.04f, 0.45f);
        CreateBox(root, "Slide", new Vector3(0.03f, 0.015f, 0.2f), new Vector3(0.045f, 0.05f, 0.24f), black);
        CreateCylinderZ(root, "Barrel", new Vector3(0.03f, 0.015f, 0.35f), 0.008f, 0.06f, black);
        CreateBox(root, "Frame", new Vector3(0.03f, -0.02f, 0.2f), new Vector3(0.04f, 0.03f, 0.22f), tan);
        CreateBox(root, "Grip", new Vector3(0.03f, -0.1f, 0.12f), new Vector3(0.04f, 0.14f, 0.06f), new Vector3(-12f, 0f, 0f), tan);
        CreateBox(root, "Magazine", new Vector3(0.03f, -0.12f, 0.115f), new Vector3(0.03f, 0.12f, 0.045f), new Vector3(-12f, 0f, 0f), black);
    }

    void BuildBarrettViewmodel(Transform root)
    {
        if (TryAttachViewmodelPrefab(root, barrettViewmodelPrefab, "Barrett_M82A1_Model", barrettPrefabLocalPosition, barrettPrefabLocalEuler, barrettPrefabLocalScale, true, null, null, true, 1.4f))
        {
            return;
        }

        // The "Muzzle_Brake" box sits at z 1.16, just behind the muzzle point set at 1.205.
        Material black = CreateViewmodelMaterial("VM_Barrett_Black", new Color(0.035f, 0.036f, 0.038f, 1f), 0.2f, 0.5f);
        Material glass = CreateViewmodelMaterial("VM_Barrett_Glass", new Color(0.05f, 0.2f, 0.24f, 1f), 0f, 0.35f);
        CreateBox(root, "Receiver", new Vector3(0.02f, -0.02f, 0.15f), new Vector3(0.11f, 0.13f, 0.6f), black);
        CreateCylinderZ(root, "Barrel", new Vector3(0.02f, 0f, 0.8f), 0.022f, 0.7f, black);
        CreateBox(root, "Muzzle_Brake", new Vector3(0.02f, 0f, 1.16f), new Vector3(0.08f, 0.05f, 0.09f), black);
        CreateBox(root, "Stock", new Vector3(0.02f, -0.04f, -0.32f), new Vector3(0.07f, 0.14f, 0.34f), black);
        CreateBox(root, "Grip", new Vector3(0.015f, -0.17f, -0.02f), new Vector3(0.065f, 0.18f, 0.08f), new Vector3(-10f, 0f, 0f), black);
        CreateBox(root, "Magazine", new Vector3(0.02f, -0.16f, 0.12f), new Vector3(0.08f, 0.14f, 0.12f), black);
        CreateCylinderZ(root, "Scope_Tube", new Vector3(0.02f, 0.11f, 0.16f), 0.03f, 0.36f, black);
        CreateBox(root, "Scope_Lens", new Vector3(0.02f, 0.11f, 0.345f), new Vector3(0.06f, 0.06f, 0.01f), glass);
        CreateBox(root, "Bolt", new Vector3(0.08f, 0.01f, 0.05f), new Vector3(0.03f, 0.03f, 0.08f), black);
    }

    void BuildRpgViewmodel(Transform root)
    {
        if (TryAttachViewmodelPrefab(root, rpgViewmodelPrefab, "RPG7_Model", rpgPrefabLocalPosition, rpgPrefabLocalEuler, rpgPrefabLocalScale, true, null, null, true, 1.2f))
        {
            return;
        }

        // This fallback has no child named magazine, bolt or slide, so the reload finds no moving
        // part on it.
        Material olive = CreateViewmodelMaterial("VM_RPG_Tube", new Color(0.2f, 0.22f, 0.15f, 1f), 0.1f, 0.4f);
        Material wood = CreateViewmodelMaterial("VM_RPG_Wood", new Color(0.36f, 0.22f, 0.11f, 1f), 0f, 0.35f);
        CreateCylinderZ(root, "Launch_Tube", new Vector3(0.025f, -0.005f, 0.2f), 0.04f, 1.1f, olive);
        CreateCylinderZ(root, "Heat_Shield", new Vector3(0.025f, -0.005f, 0.15f), 0.05f, 0.3f, wood);
        CreateCylinderZ(root, "Warhead", new Vector3(0.025f, -0.005f, 0.86f), 0.07f, 0.24f, olive);
        CreateBox(root, "Grip", new Vector3(0.025f, -0.12f, 0.05f), new Vector3(0.05f, 0.16f, 0.06f), new Vector3(-10f, 0f, 0f), wood);
        CreateBox(root, "Sight", new Vector3(0.06f, 0.06f, 0.2f), new Vector3(0.025f, 0.05f, 0.06f), olive);
    }

    void BuildGrappleViewmodel(Transform root)
    {
        if (TryAttachViewmodelPrefab(root, grappleViewmodelPrefab, "GrappleGun_Model", grapplePrefabLocalPosition, grapplePrefabLocalEuler, grapplePrefabLocalScale, false, null, null, true, 0.6f))
        {
            return;
        }

        // The steel hook claw ends near z 0.49, in line with the muzzle point set at z 0.485.
        Material steel = CreateViewmodelMaterial("VM_Grapple_Steel", new Color(0.3f, 0.32f, 0.34f, 1f), 0.6f, 0.6f);
        Material orange = CreateViewmodelMaterial("VM_Grapple_Body", new Color(0.85f, 0.4f, 0.08f, 1f), 0.05f, 0.45f);
        CreateBox(root, "Body", new Vector3(0.03f, -0.01f, 0.15f), new Vector3(0.09f, 0.1f, 0.26f), orange);
        CreateCylinderZ(root, "Barrel", new Vector3(0.03f, 0f, 0.37f), 0.025f, 0.2f, steel);
        CreateBox(root, "Hook_Claw", new Vector3(0.03f, 0f, 0.47f), new Vector3(0.09f, 0.02f, 0.03f), steel);
        CreateBox(root, "Grip", new Vector3(0.03f, -0.13f, 0.06f), new Vector3(0.05f, 0.15f, 0.06f), new Vector3(-10f, 0f, 0f), orange);
        CreateCylinderZ(root, "Cable_Spool", new Vector3(0.03f, -0.07f, 0.2f), 0.035f, 0.08f, steel);
    }

    /// <summary>
    /// The fire button shoots the cable at the first surface within grappleRange (a sphere cast of
    /// grappleAimAssistRadius forgives a near miss) and pressing it again lets go.
    /// </summary>
    void UpdateGrapple(float dt)
    {
        // Leaving the grapple slot drops the cable at once.
        if (selectedWeapon != WeaponSlot.GrapplingGun)
        {
            StopGrapple();
            return;
        }
        // A press while hooked lets go. A press while free fires only once the cooldown has
        // passed.
        if (Input.GetMouseButtonDown(0))
        {
            if (isGrappling)
            {
                StopGrapple();
                return;
            }
            if (Time.time >= nextGrappleTime)
            {
                TryStartGrapple();
            }
        }
        if (!isGrappling)
        {
            return;
        }

        // The feet are pulled to a point grappleAnchorLift above the hook, so the pull ends over a
        // ledge; close to the edge it turns into the mantle, up and over at the boost speeds.
        Vector3 toAnchor = grapplePoint + Vector3.up * grappleAnchorLift - transform.position;
        // Within grappleStopDistance of the lifted anchor, the pull ends.
        if (toAnchor.magnitude <= grappleStopDistance)
        {
            StopGrapple();
            return;
        }
        Vector3 flat = new Vector3(toAnchor.x, 0f, toAnchor.z);
        // For example, with the anchor 1 m away flat and above the feet, and a mantle distance of
        // 1.5 m, the player gets the up and forward boosts. Farther away the pull is straight at
        // the anchor at grapplePullSpeed.
        Vector3 velocity = flat.magnitude <= grappleMantleDistance && toAnchor.y > 0f
            ? Vector3.up * grappleMantleUpBoost + flat.normalized * grappleMantleForwardBoost
            : toAnchor.normalized * grapplePullSpeed;
        // The step is capped at the remaining distance, so a fast pull cannot overshoot the
        // anchor. CharacterController.Move still stops at walls.
        GetComponent<CharacterController>().Move(Vector3.ClampMagnitude(velocity * dt, toAnchor.magnitude));
        Vector3 muzzle;
        // The cable starts at the visible muzzle when there is one, otherwise at the shoot origin.
        grappleLine.SetPosition(0, TryGetVisualMuzzlePose(out muzzle, out _) ? muzzle : shootOrigin.position);
        grappleLine.SetPosition(1, grapplePoint);
    }

    void TryStartGrapple()
    {
        RaycastHit hit;
        // && binds tighter than ||. The precise trace is tried first. If it misses, a sphere cast
        // over all layers, ignoring triggers, may hook anything that is not part of this player.
        bool found = TryGetValidHit(shootOrigin.position, shootOrigin.forward, grappleRange, out hit)
            || Physics.SphereCast(shootOrigin.position, grappleAimAssistRadius, shootOrigin.forward, out hit, grappleRange, ~0, QueryTriggerInteraction.Ignore)
            && !hit.collider.transform.IsChildOf(transform);
        if (!found)
        {
            PlayDryFireLocal();
            return;
        }

        grapplePoint = hit.point;
        isGrappling = true;
        // The cooldown starts when the hook lands, not when it is released.
        nextGrappleTime = Time.time + grappleCooldown;
        // The cable is created once as a child of the player with world-space points, and is only
        // enabled or disabled after that.
        if (grappleLine == null)
        {
            grappleLine = new GameObject("Grapple_Cable").AddComponent<LineRenderer>();
            grappleLine.transform.SetParent(transform, false);
            grappleLine.useWorldSpace = true;
            grappleLine.positionCount = 2;
            grappleLine.startWidth = grappleCableWidth;
            grappleLine.endWidth = grappleCableWidth;
            grappleLine.material = CreateEffectMaterial("FX_Grapple_Cable", null, new Color(0.15f, 0.15f, 0.15f, 1f));
        }
        grappleLine.enabled = true;
    }

    void StopGrapple()
    {
        isGrappling = false;
        if (grappleLine != null)
        {
            grappleLine.enabled = false;
        }
    }

    Material CreateEffectMaterial(string name, Texture texture, Color color)
    {
        Shader shader = Shader.Find("Particles/Standard Unlit");
        // Falls back to Sprites/Default when the particle shader is not found. A null texture
        // keeps the shader's default.
        Material material = new Material(shader != null ? shader : Shader.Find("Sprites/Default"));
        material.name = name;
        material.color = color;
        if (texture != null)
        {
            material.mainTexture = texture;
        }
        return material;
    }

    /// <summary>
    /// A round soft texture: centre colour fading to the edge colour at the rim.
    /// </summary>
    static Texture2D CreateRadialTexture(string name, Color centre, Color edge)
    {
        const int size = 32;
        Texture2D texture = new Texture2D(size, size);
        texture.name = name;
        // The centre is (15.5, 15.5), and the fade reaches the edge colour 16 px away. A corner is
        // about 21.9 px out, and Color.Lerp clamps its factor, so corners get the edge colour.
        Vector2 middle = new Vector2(size - 1, size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                texture.SetPixel(x, y, Color.Lerp(centre, edge, Vector2.Distance(new Vector2(x, y), middle) / (size * 0.5f)));
            }
        }
        texture.Apply();
        return texture;
    }

    Material GetMuzzleFlashMaterial()
    {
        // Built on first use and reused for every later flash; the smoke material below works the
        // same way.
        if (runtimeMuzzleFlashMaterial == null)
        {
            runtimeMuzzleFlashMaterial = CreateEffectMaterial("FX_MuzzleFlash", muzzleFlashTexture, new Color(1f, 0.82f, 0.5f, 1f));
        }
        return runtimeMuzzleFlashMaterial;
    }

    Material GetMuzzleSmokeMaterial()
    {
        if (runtimeMuzzleSmokeMaterial == null)
        {
            runtimeMuzzleSmokeMaterial = CreateEffectMaterial("FX_MuzzleSmoke", muzzleSmokeTexture, new Color(0.6f, 0.58f, 0.55f, 0.5f));
        }
        return runtimeMuzzleSmokeMaterial;
    }

    void SpawnTracer(Vector3 from, Vector3 to)
    {
        float distance = Vector3.Distance(from, to);
        // Very short shots draw nothing, which also keeps the division by distance below away from
        // zero.
        if (!showBulletTracers || distance < 0.1f)
        {
            return;
        }
        if (runtimeTracerMaterial == null)
        {
            // An assigned tracerMaterial wins. Otherwise one is made from tracerColor once and
            // reused.
            runtimeTracerMaterial = tracerMaterial != null ? tracerMaterial : CreateEffectMaterial("FX_Tracer", null, tracerColor);
        }

        // The streak leaves the muzzle and is at most tracerSegmentLength long.
        LineRenderer line = new GameObject("Bullet_Tracer").AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.SetPosition(0, from);
        // For example, an 80 m shot with a 6 m segment length draws its streak from the muzzle to
        // 6 m along the path.
        line.SetPosition(1, from + (to - from) / distance * Mathf.Min(distance, tracerSegmentLength));
        line.startWidth = 0.014f;
        line.endWidth = 0.004f;
        line.startColor = tracerColor;
        // The streak fades from tracerColor to transparent at its far end.
        line.endColor = new Color(tracerColor.r, tracerColor.g, tracerColor.b, 0f);
        line.material = runtimeTracerMaterial;
        Destroy(line.gameObject, tracerDuration);
    }

    void SpawnImpactEffect(Vector3 position, Vector3 normal, bool leaveMark)
    {
        // A zero normal falls back to up, so LookRotation always gets a usable direction.
        Vector3 n = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
        if (useLegacyHitEffectPrefab && hitEffectPrefab != null)
        {
            // The legacy prefab, the procedural sparks and the mark are independent; any
            // combination of them can spawn.
            Destroy(Instantiate(hitEffectPrefab, position, Quaternion.LookRotation(n)), 2f);
        }
        if (useProceduralShotVfx)
        {
            SpawnImpactSparks(position, n);
        }
        if (leaveMark)
        {
            SpawnBulletImpactMark(position, n);
        }
    }

    void SpawnImpactSparks(Vector3 position, Vector3 normal)
    {
        GameObject sparksObject = new GameObject("Impact_Sparks");
        // Raised 1 cm off the surface and turned to face along the normal, so the cone throws
        // sparks outward.
        sparksObject.transform.SetPositionAndRotation(position + normal * 0.01f, Quaternion.LookRotation(normal));
        ParticleSystem sparks = sparksObject.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = sparks.main;
        main.loop = false;
        main.duration = 0.05f;
        // Each spark lives between 40% and 100% of impactSparkLife, and the object is destroyed
        // 0.2 s after the longest one.
        main.startLifetime = new ParticleSystem.MinMaxCurve(impactSparkLife * 0.4f, impactSparkLife);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 5.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.03f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.5f, 1f), new Color(1f, 0.5f, 0.15f, 1f));
        main.gravityModifier = 1f;
        main.maxParticles = Mathf.Max(1, impactSparkCount);

        ParticleSystem.EmissionModule emission = sparks.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;
        // Everything comes out as one burst at time 0. The count is at least 1 and is cast to
        // short for the Burst API.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(1, impactSparkCount)) });

        ParticleSystem.ShapeModule shape = sparks.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 38f;
        shape.radius = 0.01f;

        if (runtimeSparkMaterial == null)
        {
            // Texture and material are made together on the first spark and shared by later ones.
            runtimeSparkTexture = CreateRadialTexture("FX_Spark", new Color(1f, 0.95f, 0.8f, 1f), new Color(1f, 0.6f, 0.2f, 0f));
            runtimeSparkMaterial = CreateEffectMaterial("FX_Spark", runtimeSparkTexture, Color.white);
        }
        sparks.GetComponent<ParticleSystemRenderer>().material = runtimeSparkMaterial;
        sparks.Play();
        Destroy(sparksObject, impactSparkLife + 0.2f);
    }

    /// <summary>
    /// A flat dark mark on the surface; the oldest goes once there are more than
    /// maxBulletImpactMarks, and each is removed after bulletImpactMarkLife.
    /// </summary>
    void SpawnBulletImpactMark(Vector3 position, Vector3 normal)
    {
        if (runtimeBulletImpactMaterial == null)
        {
            runtimeBulletImpactTexture = CreateRadialTexture("FX_BulletHole", new Color(0.03f, 0.03f, 0.03f, 1f), new Color(0.2f, 0.19f, 0.18f, 0f));
            runtimeBulletImpactMaterial = CreateEffectMaterial("FX_BulletHole", runtimeBulletImpactTexture, Color.white);
        }

        GameObject mark = GameObject.CreatePrimitive(PrimitiveType.Quad);
        mark.name = "Bullet_Impact_Mark";
        // LookRotation(-normal) turns the quad's visible side outward, and the 4 mm lift keeps it
        // from flickering against the surface.
        mark.transform.SetPositionAndRotation(position + normal * 0.004f, Quaternion.LookRotation(-normal));
        mark.transform.localScale = Vector3.one * bulletImpactMarkSize;
        ApplyPartMaterialAndRemoveCollider(mark, runtimeBulletImpactMaterial);
        // Each mark is destroyed after bulletImpactMarkLife, or sooner when the queue cap below
        // removes it.
        Destroy(mark, bulletImpactMarkLife);
        bulletImpactMarks.Enqueue(mark);
        // The cap is at least 1. Entries already destroyed come out as Unity null and are skipped.
        while (bulletImpactMarks.Count > Mathf.Max(1, maxBulletImpactMarks))
        {
            GameObject oldest = bulletImpactMarks.Dequeue();
            if (oldest != null)
            {
                Destroy(oldest);
            }
        }
    }

    /// <summary>
    /// The RPG's backblast: flame and smoke thrown out behind the launch tube.
    /// </summary>
    void SpawnRpgLaunchBackblastEffect(Vector3 position, Vector3 forward)
    {
        // A near-zero forward falls back to the player's forward.
        Vector3 direction = forward.sqrMagnitude > 0.0001f ? forward.normalized : transform.forward;
        GameObject backblast = new GameObject("RPG_Backblast");
        // The burst sits 1.05 m behind the given point, turned backward, and the whole object is
        // removed after 1.2 s.
        backblast.transform.SetPositionAndRotation(position - direction * 1.05f, Quaternion.LookRotation(-direction));
        SpawnMuzzleFlameBurst(backblast.transform, -direction);
        SpawnMuzzleSmokePuff(backblast.transform, -direction);
        Destroy(backblast, 1.2f);
    }
}
