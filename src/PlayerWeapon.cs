using Mirror;
using UnityEngine;

public partial class PlayerWeapon : NetworkBehaviour
{
    private const int CombatWeaponCount = 7;
    private const int WeaponAudioSampleRate = 44100;

    public Transform shootOrigin;
    [SyncVar(hook = nameof(OnSelectedWeaponChanged))] public WeaponSlot selectedWeapon = WeaponSlot.Ak47;
    public KeyCode grapplingGunKey = KeyCode.Alpha4;

    [Header("Weapon Settings")]
    public float fireRate = 10f;

    [Header("Magazine")]
    public int magazineSize = 30;
    public int reserveAmmo = 90;
    public float reloadTime = 2.8f;
    public int pistolMagazineSize = 15;
    public int pistolReserveAmmo = 75;
    public bool infiniteReserveAmmo = false;
    public bool bottomlessMagazine = false;

    [Header("Accuracy")]
    public float baseSpread = 0.035f;
    public float movingSpread = 2.45f;
    public float sprintSpread = 3.1f;
    public float crouchSpread = 0.55f;
    public float adsSpread = 0.18f;
    public float maxSpread = 1.7f;

    [Header("Recoil")]
    public float recoilPitch = 0.52f;
    public float recoilYaw = 0.18f;

    [Header("Viewmodel")]
    public Transform viewmodelRoot;
    public bool useProceduralViewmodels = true;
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
    public Vector3 fpsArmsLocalPosition = new Vector3(-0.012f, 0.002f, 0.34f);
    public Vector3 fpsArmsLocalEuler = new Vector3(9.5f, -7.8f, 3.2f);
    public Vector3 fpsArmsLocalScale = Vector3.one;
    public Vector3 hipPosition = new Vector3(0.42f, -0.26f, 0.84f);
    public Vector3 hipEuler = new Vector3(3.2f, -13f, -1.6f);
    public bool fitMuzzlePointToBarrel = false;
    public Vector3 muzzleVisualOffset = new Vector3(0f, 0.012f, 0.03f);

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
    public KeyCode helicopterCallKey = KeyCode.T;
    public float helicopterFlightSeconds = 15f;
    public float helicopterCooldownSeconds = 20f;
    public GameObject controllableHelicopterPrefab;
    public AudioClip helicopterRotorLoopClip;

    private int rifleAmmoInMag;
    private int pistolAmmoInMag;
    private readonly int[] ammoInMagByWeapon = new int[CombatWeaponCount];
    private readonly int[] reserveAmmoByWeapon = new int[CombatWeaponCount];
    private int reserveAmmoCurrent;
    private int pistolReserveAmmoCurrent;
    private float currentSpread;
    private float nextShotTime;
    private float nextDryFireTime;
    private float nextGrappleTime;
    private bool isReloading;
    private bool isGrappling;
    private float reloadStartedAt;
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
    private bool localSetupComplete;
    private Renderer[] localBodyRenderers;
    private GameObject localViewmodelInstance;
    private Transform proceduralViewmodelContainer;
    private Transform ak47ViewmodelRoot;
    private Transform asValViewmodelRoot;
    private Transform sniperViewmodelRoot;
    private Transform smgViewmodelRoot;
    private Transform pistolViewmodelRoot;
    private Transform barrettViewmodelRoot;
    private Transform rpgViewmodelRoot;
    private Transform grappleViewmodelRoot;
    private Transform fpsArmsRoot;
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
    private float localHelicopterAvailableAt;
    private float localHelicopterControlEndsAt;
    private float localNextHelicopterFireAt;
    private float serverHelicopterAvailableAt;
    private float serverHelicopterControlEndsAt;
    private float serverNextHelicopterFireAt;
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

    public int AmmoInMag => GetCurrentAmmoInMag();
    public int CurrentMagazineSize => GetCurrentMagazineSize();
    public int ReserveAmmo => GetCurrentReserveAmmo();
    public int ReserveAmmoMax => GetCurrentReserveSize();
    public float ReserveAmmo01 => GetCurrentReserveSize() > 0 ? Mathf.Clamp01(GetCurrentReserveAmmo() / (float)GetCurrentReserveSize()) : 0f;
    public string ReserveAmmoText => GetCurrentReserveAmmo().ToString();
    public bool IsReloading => isReloading;
    public bool IsGrappling => isGrappling;
    public bool IsGrapplingGunSelected => selectedWeapon == WeaponSlot.GrapplingGun;
    public bool IsPistolSelected => selectedWeapon == WeaponSlot.Pl15;
    public WeaponSlot CurrentWeaponSlot => selectedWeapon;
    public string CurrentWeaponName => selectedWeapon == WeaponSlot.GrapplingGun ? "КОШКА" : GetCurrentProfile().displayName;
    public string CurrentWeaponHudLabel => selectedWeapon == WeaponSlot.GrapplingGun ? "4  КОШКА" : GetCurrentProfile().hudLabel;
    public KeyCode HelicopterUltimateKey => helicopterCallKey;
    public bool IsHelicopterUltimateActive => IsHelicopterControlActive();
    public bool IsHelicopterUltimateReady => !IsHelicopterControlActive() && Time.time >= localHelicopterAvailableAt;
    public float HelicopterUltimateFlightRemaining => IsHelicopterControlActive()
        ? helicopterController.SecondsLeft
        : Mathf.Max(0f, localHelicopterControlEndsAt - Time.time);
    public float HelicopterUltimateCooldownRemaining => IsHelicopterControlActive()
        ? 0f
        : Mathf.Max(0f, localHelicopterAvailableAt - Time.time);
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

    enum WeaponVisualKind
    {
        Rifle,
        SuppressedRifle,
        Smg,
        Pistol,
        Sniper,
        Launcher
    }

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
        // Builds one weapon's stats. rpm is per minute and is stored as shots per second, so 650
        // rpm becomes a fireRate of about 10.83. The reserve is set equal to the magazine size, so
        // each weapon carries one spare magazine (30 for a 30-round rifle, 1 for the launcher).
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
    /// Only slots whose integer value falls in 0..CombatWeaponCount-1 have ammo arrays and
    /// profiles. Any slot outside that range, such as the grappling gun, is treated as non-combat
    /// here.
    /// </summary>
    static bool IsCombatWeapon(WeaponSlot slot)
    {
        int index = (int)slot;
        return index >= 0 && index < CombatWeaponCount;
    }

    /// <summary>
    /// Clamps the index instead of rejecting it, so a non-combat slot maps onto the first or last
    /// combat index. Callers that need to tell slots apart must check IsCombatWeapon first.
    /// </summary>
    static int GetWeaponIndex(WeaponSlot slot)
    {
        return Mathf.Clamp((int)slot, 0, CombatWeaponCount - 1);
    }

    /// <summary>
    /// Any slot without its own case, including Ak47 and non-combat slots, gets the default
    /// profile. Display names and visual kinds here do not follow the enum names (Sv98 gets the
    /// M4A1 profile, Aek918 the MP5 profile), so change names and stats by case, not by slot name.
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

    /// <summary>
    /// Non-combat selections fall back to the Ak47 profile, so profile-driven values such as the
    /// audio range still have numbers while another tool is held.
    /// </summary>
    WeaponProfile GetCurrentProfile()
    {
        return GetProfile(IsCombatWeapon(selectedWeapon) ? selectedWeapon : WeaponSlot.Ak47);
    }

    /// <summary>
    /// The grappling gun has no profile of its own, so its name is returned directly. Every other
    /// slot goes through GetProfile, which means a non-combat slot would get the default name.
    /// </summary>
    public static string GetDisplayNameForSlot(WeaponSlot slot)
    {
        return slot == WeaponSlot.GrapplingGun ? "КОШКА" : GetProfile(slot).displayName;
    }

    /// <summary>
    /// Ak47 and Sv98 both return "1". Any slot not listed here shows "-".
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

    /// <summary>
    /// Ammo is filled in Awake so the counters already hold values when Update and the HUD first
    /// read them. Because this runs on every instance, it is not limited to the local player.
    /// </summary>
    private void Awake()
    {
        controller = GetComponent<PlayerController>();
        playerHud = GetComponent<PlayerHUD>();
        EnsureAudioSource(false);
        InitializeWeaponAmmo();
        // A count of zero or less is treated as never set and refilled to a full magazine. A
        // positive count is clamped into the 0..size range. This means an empty magazine is
        // indistinguishable from an unset one at this point.
        rifleAmmoInMag = Mathf.Clamp(rifleAmmoInMag <= 0 ? magazineSize : rifleAmmoInMag, 0, magazineSize);
        pistolAmmoInMag = Mathf.Clamp(pistolAmmoInMag <= 0 ? pistolMagazineSize : pistolAmmoInMag, 0, pistolMagazineSize);
        // The reserve only has a lower bound, so a value that was already set can stay above the
        // Inspector default.
        reserveAmmoCurrent = Mathf.Max(0, reserveAmmoCurrent <= 0 ? reserveAmmo : reserveAmmoCurrent);
        pistolReserveAmmoCurrent = Mathf.Max(0, pistolReserveAmmoCurrent <= 0 ? pistolReserveAmmo : pistolReserveAmmoCurrent);
    }

    /// <summary>
    /// Fills the per-weapon arrays from the profiles, using the same rule in both arrays: zero or
    /// less means unset and is filled to the profile value, and anything else is clamped to the
    /// profile's limit. With a 30-round magazine, a stored 45 becomes 30 and a stored 0 becomes 30.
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
    /// Reuses an assigned or existing AudioSource before adding one, so the component is never
    /// duplicated on repeat calls. The settings below are applied every time. Setting spatialBlend
    /// to 0 makes the local player's own shots play as 2D sound, while remote players' shots are
    /// 3D.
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
        // The hearing range follows the weapon profile but never drops below 15 meters. It is read
        // at the moment this runs, so a later weapon change does not update it here.
        audioSource.maxDistance = Mathf.Max(15f, GetCurrentProfile().soundRadius);
        // forceLocalMode covers calls made before isLocalPlayer is known to be true, such as from
        // EnsureLocalSetup.
        audioSource.spatialBlend = (forceLocalMode || isLocalPlayer) ? 0f : 1f;
        audioSource.volume = 0.82f;
    }

    /// <summary>
    /// Both Start and OnStartLocalPlayer can trigger setup. Which one runs first depends on the
    /// order of spawn and authority. The localSetupComplete flag makes the second call do nothing.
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

    /// <summary>
    /// The remote helicopter visual updates on every instance, before the local-player check, so
    /// other players can see helicopters too. Everything after the check runs only for the owning
    /// client.
    /// </summary>
    void Update()
    {
        UpdateRemoteHelicopterVisual(Time.deltaTime);

        if (!isLocalPlayer)
        {
            return;
        }

        // Per-frame upkeep runs before the menu and death early returns, so spread, ammo
        // regeneration and the viewmodel keep updating while input is blocked.
        EnsureLocalSetup();
        EnsureSelectedWeaponAllowed();
        KeepLocalBodyHidden();
        UpdateSpreadRecovery();
        UpdateReserveAmmoRegeneration(Time.deltaTime);
        UpdateCombatFeel(Time.deltaTime);
        UpdateViewmodel(Time.deltaTime);
        // The grapple is released while a menu is open, so the player is not left being pulled
        // without any input.
        if (MainMenuUI.IsPointerMenuOpen)
        {
            StopGrapple();
            return;
        }

        // On death, both the grapple and helicopter control are ended locally before any input is
        // read.
        if (playerHud != null && playerHud.isDead)
        {
            StopGrapple();
            StopHelicopterControlLocal(false);
            return;
        }

        UpdateHelicopterKillstreakInput();
        // While the player controls the helicopter, the grapple and weapon input are skipped
        // entirely, so the two kinds of input never act together.
        if (IsHelicopterControlActive())
        {
            return;
        }
        UpdateGrapple(Time.deltaTime);
        HandleInput();
    }

    /// <summary>
    /// Runs at most once after it succeeds. Because it is called every frame, a failure earlier in
    /// it is retried on the next frame. The order matters: the shoot origin and the viewmodel both
    /// depend on the camera pivot found through the controller.
    /// </summary>
    void EnsureLocalSetup()
    {
        if (localSetupComplete)
        {
            return;
        }

        controller = controller != null ? controller : GetComponent<PlayerController>();
        playerHud = playerHud != null ? playerHud : GetComponent<PlayerHUD>();
        EnsureAudioSource(true);
        EnsureShootOrigin();
        EnsureViewmodel();
        HideLocalBodyRenderers();
        localSetupComplete = true;
    }

    /// <summary>
    /// The camera pivot comes from the controller when one exists. Without it, the code looks for a
    /// child named "CameraPivot". A newly created origin that finds no pivot stays at the scene
    /// root.
    /// </summary>
    void EnsureShootOrigin()
    {
        Transform pivot = controller != null ? controller.cameraPivot : transform.Find("CameraPivot");
        if (shootOrigin == null)
        {
            Transform existingOrigin = pivot != null ? pivot.Find("ShootOrigin") : transform.Find("ShootOrigin");
            if (existingOrigin != null)
            {
                shootOrigin = existingOrigin;
            }
        }
        if (shootOrigin == null)
        {
            GameObject origin = new GameObject("ShootOrigin");
            shootOrigin = origin.transform;
        }

        if (pivot != null && shootOrigin.parent != pivot)
        {
            shootOrigin.SetParent(pivot, false);
        }

        // The local pose is reset on every call, so an offset set in the Inspector on an existing
        // ShootOrigin is overwritten with a point 0.55 m in front of the pivot.
        shootOrigin.localPosition = new Vector3(0f, 0f, 0.55f);
        shootOrigin.localRotation = Quaternion.identity;
        shootOrigin.localScale = Vector3.one;
    }

    /// <summary>
    /// Without a camera pivot, no viewmodel is built. With procedural viewmodels on, every weapon
    /// model is built once and the slot decides which is visible. Otherwise a single scene object
    /// is cloned and attached to the camera.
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

        // The clone is stripped of colliders and rigidbodies and its animators are disabled, so
        // the first-person copy cannot collide with the world or be moved by physics or animation.
        // Destroy is deferred until the end of the frame.
        if (localViewmodelInstance == null)
        {
            localViewmodelInstance = Instantiate(viewmodelRoot.gameObject, pivot);
            localViewmodelInstance.name = viewmodelRoot.name + "_Viewmodel";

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

            Animator[] animators = localViewmodelInstance.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                animators[i].enabled = false;
            }

            // From this point viewmodelRoot refers to the clone, so later calls never clone the
            // source a second time.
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
    /// The container acts as the guard: once it exists, no model is built again. Each model gets a
    /// muzzle point at a fixed local position, and the field names do not match the models built
    /// under them (asValViewmodelRoot holds the M16 model, sniperViewmodelRoot the M4).
    /// </summary>
    void EnsureProceduralViewmodels(Transform pivot)
    {
        if (proceduralViewmodelContainer != null)
        {
            return;
        }

        GameObject container = new GameObject("Procedural_Viewmodels");
        proceduralViewmodelContainer = container.transform;
        proceduralViewmodelContainer.SetParent(pivot, false);
        proceduralViewmodelContainer.localPosition = Vector3.zero;
        proceduralViewmodelContainer.localRotation = Quaternion.identity;
        proceduralViewmodelContainer.localScale = Vector3.one;

        ak47ViewmodelRoot = CreateViewmodelRoot("AK47_Viewmodel");
        BuildAk47Viewmodel(ak47ViewmodelRoot);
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
    /// Returns null when there is no root. An existing "Muzzle_Point" child is reused and moved
    /// rather than duplicated. The AK-47 always keeps its fixed position, even when fitting to the
    /// barrel is turned on.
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
            // at z 0.925 ends up at z 0.955 and raised by 0.012.
            actualLocalPosition = detectedMuzzleLocal + muzzleVisualOffset;
        }
        else
        {
            actualLocalPosition += muzzleVisualOffset;
        }

        Transform existing = root.Find("Muzzle_Point");
        if (existing != null)
        {
            existing.localPosition = actualLocalPosition;
            existing.localRotation = Quaternion.Euler(localEuler);
            existing.localScale = Vector3.one;
            return existing;
        }

        GameObject go = new GameObject("Muzzle_Point");
        Transform point = go.transform;
        point.SetParent(root, false);
        point.localPosition = actualLocalPosition;
        point.localRotation = Quaternion.Euler(localEuler);
        point.localScale = Vector3.one;
        return point;
    }

    /// <summary>
    /// Runs only once, only with the procedural container, and only when arms are wanted and a
    /// prefab is assigned. The base pose is stored before any motion is added, so later animation
    /// can offset from it and return to it.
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
        fpsArmsBasePosition = fpsArmsRoot.localPosition;
        fpsArmsBaseRotation = fpsArmsRoot.localRotation;

        // The cleanup steps run after the base pose is stored. Bones are cached last, after the
        // renderers are configured.
        RemoveViewmodelPhysics(armsInstance);
        DisableReadyArmsGameplayComponents(armsInstance);
        ConfigureReadyArmsRenderers(armsInstance);
        CacheReadyArmsBones();
    }
}
