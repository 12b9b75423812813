/*
 * Holds the inspector tuning values for weapons, viewmodel poses, shot effects and the helicopter
 * killstreak, plus per-weapon ammo arrays, and runs the helicopter killstreak over Mirror. A key
 * press sends CmdRequestHelicopterControl; after alive, match and cooldown checks the server
 * stores end and availability times, hands control to the owner with TargetStartHelicopterControl
 * and shows the helicopter to everyone with RpcSetHelicopterVisualActive. While flying, the public
 * SyncHelicopterPose and FireHelicopter send poses and shots to the server, which relays poses and
 * resolves shots with a raycast and splash damage. serverHelicopterControlEndsAt gates every later
 * pose and fire command, and ending control hides the visual on all clients.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public partial class PlayerWeapon : NetworkBehaviour
{
    /// <summary>
    /// The value travels through CmdSetSelectedWeapon, where the server passes it through
    /// NormalizeSlotForCurrentLoadout before storing it.
    /// </summary>
    public enum WeaponSlot
    {
        Ak47,
        AsVal,
        Sv98,
        Aek918,
        Pl15,
        BarrettM82A1,
        Rpg,
        GrapplingGun
    }

    [Header("Weapon Settings")]
    public float fireRate = 8.5f;
    public float range = 120f;
    public int damage = 25;
    public KeyCode rifleKey = KeyCode.Alpha1;
    public KeyCode asValKey = KeyCode.Alpha2;
    public KeyCode sniperKey = KeyCode.Alpha3;
    public KeyCode smgKey = KeyCode.Alpha4;
    public KeyCode pistolKey = KeyCode.Alpha5;
    public KeyCode barrettKey = KeyCode.Alpha6;
    public KeyCode rpgKey = KeyCode.Alpha7;
    public KeyCode grapplingGunAltKey = KeyCode.Alpha8;

    [Header("Magazine")]
    public int magazineSize = 30;
    public int reserveAmmo = 30;
    public float reloadTime = 2.05f;
    public KeyCode reloadKey = KeyCode.R;
    public bool autoReload = true;
    public bool regenerativeReserveAmmo = true;
    public float reserveAmmoRegenDelay = 1.35f;
    public float rifleReserveAmmoRegenInterval = 0.42f;
    public float rpgReserveAmmoRegenInterval = 7.5f;

    [Header("Team Loadout")]
    public bool restrictLoadoutByTeam = true;

    [Header("Pistol")]
    public float pistolFireRate = 5.6f;
    public float pistolRange = 72f;
    public int pistolDamage = 18;
    public int pistolMagazineSize = 15;
    public int pistolReserveAmmo = 999;
    public float pistolReloadTime = 1.55f;
    public float pistolBaseSpread = 0.10f;
    public float pistolMovingSpread = 1.12f;
    public float pistolSprintSpread = 1.55f;
    public float pistolCrouchSpread = 0.44f;
    public float pistolAdsSpread = 0.20f;
    public float pistolMaxSpread = 1.15f;
    public float pistolSpreadIncreasePerShot = 0.07f;
    public float pistolSpreadDecreaseSpeed = 9.5f;
    public float pistolRecoilPitch = 0.38f;
    public float pistolRecoilYaw = 0.15f;

    [Header("Accuracy")]
    public float baseSpread = 0.12f;
    public float movingSpread = 1.25f;
    public float sprintSpread = 1.9f;
    public float crouchSpread = 0.45f;
    public float adsSpread = 0.18f;
    public float maxSpread = 1.45f;
    public float spreadIncreasePerShot = 0.045f;
    public float spreadDecreaseSpeed = 8.5f;

    [Header("Recoil")]
    public float recoilPitch = 0.52f;
    public float recoilYaw = 0.20f;

    public bool useProceduralViewmodels = true;
    public Vector3 fpsArmsLocalPosition = new Vector3(0.00f, -0.34f, 0.02f);
    public Vector3 fpsArmsLocalEuler = new Vector3(0f, 0f, 0f);
    public Vector3 fpsArmsLocalScale = new Vector3(0.42f, 0.42f, 0.42f);
    public string preferredViewmodelName = "Ak47";
    public bool useAk47AnimeSkin = true;
    public Vector3 ak47PrefabLocalPosition = Vector3.zero;
    public Vector3 ak47PrefabLocalEuler = new Vector3(0f, -6f, 0f);
    public Vector3 ak47PrefabLocalScale = Vector3.one;
    public bool ak47FrameToBounds = true;
    public float ak47FrameMaxLocalSize = 1.3f;
    public Vector3 ak47HipPosition = new Vector3(0.21f, -0.255f, 0.46f);
    public Vector3 ak47HipEuler = new Vector3(2.2f, -0.8f, -1.6f);
    public Vector3 ak47AimPosition = new Vector3(0.105f, -0.262f, 0.585f);
    public Vector3 ak47AimEuler = new Vector3(1.1f, -0.35f, -0.8f);
    public Vector3 ak47SprintPosition = new Vector3(0.17f, -0.255f, 0.41f);
    public Vector3 ak47SprintEuler = new Vector3(-37f, 3f, 2f);
    public Vector3 m4PrefabLocalPosition = Vector3.zero;
    public Vector3 m4PrefabLocalEuler = new Vector3(0f, 176f, 0f);
    public Vector3 m4PrefabLocalScale = Vector3.one;
    public Vector3 m4HipPosition = new Vector3(0.20f, -0.245f, 0.40f);
    public Vector3 m4HipEuler = new Vector3(3f, -0.5f, -1.2f);
    public Vector3 m4AimPosition = new Vector3(0.105f, -0.245f, 0.535f);
    public Vector3 m4AimEuler = new Vector3(0.9f, -0.2f, -0.6f);
    public Vector3 m4SprintPosition = new Vector3(0.17f, -0.25f, 0.40f);
    public Vector3 m4SprintEuler = new Vector3(-36f, 3f, 2f);
    public Vector3 m16PrefabLocalPosition = Vector3.zero;
    public Vector3 m16PrefabLocalEuler = new Vector3(0f, 90f, 0f);
    public Vector3 m16PrefabLocalScale = Vector3.one;
    public Vector3 hkMp5PrefabLocalPosition = Vector3.zero;
    public Vector3 hkMp5PrefabLocalEuler = new Vector3(0f, 90f, 0f);
    public Vector3 hkMp5PrefabLocalScale = Vector3.one;
    public Vector3 fiveSevenPrefabLocalPosition = Vector3.zero;
    public Vector3 fiveSevenPrefabLocalEuler = new Vector3(0f, 0f, 0f);
    public Vector3 fiveSevenPrefabLocalScale = Vector3.one;
    public Vector3 barrettPrefabLocalPosition = Vector3.zero;
    public Vector3 barrettPrefabLocalEuler = new Vector3(0f, 90f, 0f);
    public Vector3 barrettPrefabLocalScale = Vector3.one;
    public Vector3 rpgPrefabLocalPosition = Vector3.zero;
    public Vector3 rpgPrefabLocalEuler = new Vector3(0f, -90f, 0f);
    public Vector3 rpgPrefabLocalScale = Vector3.one;
    public Vector3 grapplePrefabLocalPosition = Vector3.zero;
    public Vector3 grapplePrefabLocalEuler = Vector3.zero;
    public Vector3 grapplePrefabLocalScale = Vector3.one;
    public Vector3 ak47OpticLocalPosition = new Vector3(0.025f, 0.12f, 0.165f);
    public Vector3 ak47OpticLocalEuler = new Vector3(0f, -6f, 0f);
    public Vector3 ak47OpticLocalScale = new Vector3(0.028f, 0.028f, 0.028f);
    public Vector3 m4OpticLocalPosition = new Vector3(0.025f, 0.105f, 0.145f);
    public Vector3 m4OpticLocalEuler = new Vector3(0f, 176f, 0f);
    public Vector3 m4OpticLocalScale = new Vector3(0.028f, 0.028f, 0.028f);
    public Vector3 hipPosition = new Vector3(0.22f, -0.22f, 0.38f);
    public Vector3 hipEuler = new Vector3(4f, 0f, 0f);
    public Vector3 aimPosition = new Vector3(0.07f, -0.18f, 0.25f);
    public Vector3 aimEuler = new Vector3(2f, 0f, 0f);
    public Vector3 sprintPosition = new Vector3(0.17f, -0.25f, 0.40f);
    public Vector3 sprintEuler = new Vector3(-36f, 3f, 2f);
    public Vector3 slidePosition = new Vector3(0.18f, -0.34f, 0.42f);
    public Vector3 slideEuler = new Vector3(22f, -6f, -12f);
    public Vector3 jumpPosition = new Vector3(0.18f, -0.18f, 0.34f);
    public Vector3 jumpEuler = new Vector3(-5f, 0f, 5f);
    public Vector3 pistolHipPosition = new Vector3(0.16f, -0.22f, 0.31f);
    public Vector3 pistolHipEuler = new Vector3(3f, -1f, -2f);
    public Vector3 pistolAimPosition = new Vector3(0.045f, -0.17f, 0.22f);
    public Vector3 pistolAimEuler = new Vector3(1f, 0f, 0f);
    public Vector3 pistolSprintPosition = new Vector3(0.13f, -0.22f, 0.31f);
    public Vector3 pistolSprintEuler = new Vector3(-30f, 2.5f, 2f);
    public float viewmodelLerpSpeed = 18f;

    [Header("RPG Explosion")]
    public float rpgSplashRadius = 5.8f;
    public int rpgSplashMaxDamage = 118;
    public int rpgSplashMinDamage = 26;
    public float rpgSelfDamageMultiplier = 0.55f;

    [Header("Reload Viewmodel")]
    public float reloadLift = 0.13f;
    public float reloadPullback = 0.065f;
    public float reloadPitchAngle = -32f;
    public float reloadYawAngle = 0.8f;
    public float reloadRollAngle = -2.2f;

    [Header("Grappling Gun")]
    public float grappleRange = 95f;
    public float grapplePullSpeed = 18f;
    public float grappleStopDistance = 0.7f;
    public float grappleCooldown = 0.45f;
    public float grappleAimAssistRadius = 0.35f;
    public float grappleCableWidth = 0.025f;
    public float grappleAnchorLift = 0.85f;
    public float grappleMantleDistance = 1.25f;
    public float grappleMantleUpBoost = 4.8f;
    public float grappleMantleForwardBoost = 3.2f;
    public Vector3 grapplePosition = new Vector3(0.18f, -0.20f, 0.33f);
    public Vector3 grappleEuler = new Vector3(3f, -8f, -4f);

    /// <summary>
    /// ~0 sets every bit, so by default the check includes every layer.
    /// </summary>
    [Header("Wall Handling")]
    public LayerMask viewmodelWallMask = ~0;
    public float viewmodelWallCheckDistance = 1.15f;
    public float viewmodelWallCheckRadius = 0.11f;
    public float viewmodelWallRetract = 0.48f;
    public float viewmodelWallLower = 0.30f;
    public float viewmodelWallPitch = 28f;

    [Header("Viewmodel Motion")]
    public float idleBobAmount = 0.006f;
    public float moveBobAmount = 0.024f;
    public float sprintBobAmount = 0.04f;
    public float slideBobAmount = 0.018f;
    public float walkBobSpeed = 7.5f;
    public float sprintBobSpeed = 11.5f;
    public float swayPositionAmount = 0.01f;
    public float swayRotationAmount = 1.4f;
    public float swayReturnSpeed = 13f;
    [Header("Shot Kick")]
    public float shotKickDistance = 0.030f;
    public float shotKickReturnSpeed = 0.78f;
    public float shotKickPitchAngle = 0.92f;
    public float shotKickYawAngle = 0.22f;
    public float shotKickRollAngle = 0.18f;

    [Header("Combat Feel")]
    public float sprintFireBlockFeedbackInterval = 0.22f;
    public float sprintRaiseAmount = 0.018f;
    public float sprintRaisePitch = -7f;
    public float sprintRaiseRoll = 0.8f;
    public float sprintPoseEnterSpeed = 5.8f;
    public float sprintPoseExitSpeed = 8.5f;
    public float shotCrosshairPulse = 1f;
    public float shotCrosshairPulseRecovery = 9.5f;

    [Header("Movement Weapon Feel")]
    public float movementKickReturnSpeed = 11.5f;
    public float sprintStartWeaponKick = 0.9f;
    public float sprintStopWeaponKick = 0.72f;
    public float slideStartWeaponKick = 1.05f;
    public float jumpWeaponKick = 0.58f;
    public float landingWeaponKick = 0.95f;
    public float weaponSwitchKick = 0.75f;
    public float adsMovementKickMultiplier = 0.38f;

    [Header("Recoil Comfort")]
    public float adsRecoilMultiplier = 0.72f;
    public float crouchRecoilMultiplier = 0.86f;
    public float movingRecoilMultiplier = 1.08f;
    public float firstShotRecoilMultiplier = 0.92f;
    public float sustainedRecoilStep = 0.035f;
    public float sustainedRecoilMax = 0.32f;

    public float tracerDuration = 0.05f;
    public float muzzleLife = 0.07f;
    public bool useProceduralShotVfx = true;
    public int muzzleSparkCount = 10;
    public float muzzleSparkLife = 0.16f;
    public int impactSparkCount = 12;
    public float impactSparkLife = 0.32f;
    public float bulletImpactMarkSize = 0.085f;
    public float bulletImpactMarkLife = 22f;
    public int maxBulletImpactMarks = 56;
    public float tracerSegmentLength = 18f;
    public Color tracerColor = new Color(0.78f, 0.9f, 1f, 0.34f);
    public bool fitMuzzlePointToBarrel = true;
    public Vector3 muzzleVisualOffset = new Vector3(0.0f, 0.0f, 0.018f);

    [Header("Controllable Helicopter")]
    public KeyCode helicopterCallKey = KeyCode.H;
    public KeyCode helicopterCancelKey = KeyCode.H;
    /// <summary>
    /// The server raises this to at least 6 s and the cooldown to at least 5 s. The cooldown counts
    /// from the end of the flight, so with the defaults a call is possible again 28 + 65 = 93 s
    /// after the last one.
    /// </summary>
    public float helicopterFlightSeconds = 28f;
    public float helicopterCooldownSeconds = 65f;
    public float helicopterCallStartAltitude = 34f;
    public float helicopterMoveSpeed = 23f;
    public float helicopterBoostSpeed = 9f;
    public float helicopterVerticalSpeed = 16f;
    public float helicopterAcceleration = 48f;
    public float helicopterLookSensitivity = 1.05f;
    public float helicopterBankAngle = 10f;
    public float helicopterNosePitchAngle = 13f;
    public float helicopterMinAltitude = 16f;
    public float helicopterMaxAltitude = 76f;
    public float helicopterMapPadding = 8f;
    /// <summary>
    /// Floored at 0.04 s by both the client throttle in FireHelicopter and the server throttle in
    /// CmdHelicopterFire.
    /// </summary>
    public float helicopterFireInterval = 0.105f;
    /// <summary>
    /// The server clamps this to 40–320 m before raycasting.
    /// </summary>
    public float helicopterFireRange = 220f;
    /// <summary>
    /// Splash damage raises this to at least 0.5 m, while the explosion light uses the raw value
    /// times 1.6.
    /// </summary>
    public float helicopterSplashRadius = 5.4f;
    /// <summary>
    /// Splash damage falls linearly from this to helicopterSplashMinDamage at the edge of the
    /// radius. With the defaults, a player 2.7 m from the impact (half of 5.4) takes round(lerp(44,
    /// 14, 0.5)) = 29.
    /// </summary>
    public int helicopterDirectDamage = 44;
    public int helicopterSplashMinDamage = 14;
    /// <summary>
    /// Multiplied by frame time before being handed to SpinRotors for remote copies.
    /// </summary>
    public float helicopterRotorSpeed = 1660f;

    private readonly int[] ammoInMagByWeapon = new int[CombatWeaponCount];
    private readonly int[] reserveAmmoByWeapon = new int[CombatWeaponCount];
    private readonly float[] reserveRegenProgressByWeapon = new float[CombatWeaponCount];
    private readonly float[] reserveRegenBlockedUntilByWeapon = new float[CombatWeaponCount];
    private AudioClip[] proceduralShotClips = new AudioClip[CombatWeaponCount];
    private readonly Queue<GameObject> bulletImpactMarks = new Queue<GameObject>();
    private uint proceduralAudioNoiseState = 0xA53C4D2Bu;

    /// <summary>
    /// Last rotation received for other players' helicopters. The remote visual eases toward it
    /// each frame instead of snapping.
    /// </summary>
    private Quaternion remoteHelicopterTargetRotation = Quaternion.identity;

    /// <summary>
    /// Runs on the server for the owning client. The stored selectedWeapon is whatever
    /// NormalizeSlotForCurrentLoadout returns for the request, not the raw request.
    /// </summary>
    [Command]
    private void CmdSetSelectedWeapon(WeaponSlot slot)
    {
        slot = NormalizeSlotForCurrentLoadout(slot);
        selectedWeapon = slot;
    }

    /// <summary>
    /// Ends in one of three replies to the caller: denied, still cooling down, or control granted.
    /// </summary>
    [Command]
    private void CmdRequestHelicopterControl()
    {
        PlayerHUD hud = GetComponent<PlayerHUD>();
        GameNetworkManager gameManager = NetworkManager.singleton as GameNetworkManager;
        // && binds tighter than ||, so the call is refused when there is no HUD, when the player
        // is dead, or when a GameNetworkManager exists and reports no live match. With no
        // GameNetworkManager at all, only the HUD checks apply.
        if (hud == null || hud.isDead || gameManager != null && !gameManager.IsMatchLive())
        {
            TargetHelicopterDenied(connectionToClient, "ВЕРТОЛЕТ НЕДОСТУПЕН");
            return;
        }
        if (Time.time < serverHelicopterAvailableAt)
        {
            // Sends the remaining seconds rather than a server timestamp, because the client
            // rebuilds the time on its own clock in TargetHelicopterCooldown.
            float remaining = Mathf.Max(0f, serverHelicopterAvailableAt - Time.time);
            TargetHelicopterCooldown(connectionToClient, remaining);
            return;
        }

        Vector3 startPosition;
        Quaternion startRotation;
        GetServerHelicopterStartPose(out startPosition, out startRotation);

        float duration = Mathf.Max(6f, helicopterFlightSeconds);
        float cooldown = Mathf.Max(5f, helicopterCooldownSeconds);
        // Example: a call at t = 100 with defaults gives control until 128 and the next call at
        // 193.
        serverHelicopterControlEndsAt = Time.time + duration;
        serverHelicopterAvailableAt = serverHelicopterControlEndsAt + cooldown;
        // Clears the fire throttle so the first shot of this flight is accepted at once.
        serverNextHelicopterFireAt = 0f;
        // Seeds the reference point for the origin distance check in CmdHelicopterFire before the
        // first pose sync arrives.
        serverHelicopterPosition = startPosition;

        TargetStartHelicopterControl(connectionToClient, startPosition, startRotation, duration, cooldown);
        // Reaches every client, including the owner. The owner skips building a remote copy while
        // its own controller is enabled.
        RpcSetHelicopterVisualActive(startPosition, startRotation, true);
    }

    [TargetRpc]
    private void TargetStartHelicopterControl(NetworkConnection target, Vector3 position, Quaternion rotation, float duration, float cooldown)
    {
        EnsureLocalSetup();
        EnsureHelicopterController();
        localHelicopterControlEndsAt = Time.time + Mathf.Max(1f, duration);
        localHelicopterAvailableAt = localHelicopterControlEndsAt + Mathf.Max(1f, cooldown);
        // Removes any remote copy so the owner does not see a second helicopter beside the one it
        // flies.
        DestroyRemoteHelicopterVisual();
        Camera cam = controller != null ? controller.LocalCamera : Camera.main;
        if (cam != null)
        {
            helicopterController.Begin(this, controllableHelicopterPrefab, cam, position, rotation, duration);
        }
    }

    [TargetRpc]
    private void TargetHelicopterCooldown(NetworkConnection target, float secondsRemaining)
    {
        localHelicopterAvailableAt = Time.time + Mathf.Max(0f, secondsRemaining);
        PlayDryFireLocal();
    }

    [TargetRpc]
    private void TargetHelicopterDenied(NetworkConnection target, string reason)
    {
        PlayDryFireLocal();
    }

    [Command]
    private void CmdSyncHelicopterPose(Vector3 position, Quaternion rotation)
    {
        if (Time.time > serverHelicopterControlEndsAt + 0.25f) return;
        serverHelicopterPosition = position;
        RpcSyncHelicopterPose(position, rotation);
    }

    [Command]
    private void CmdEndHelicopterControl()
    {
        serverHelicopterControlEndsAt = 0f;
        RpcSetHelicopterVisualActive(Vector3.zero, Quaternion.identity, false);
    }

    [Command]
    private void CmdHelicopterFire(Vector3 origin, Vector3 forward)
    {
        PlayerHUD hud = GetComponent<PlayerHUD>();
        GameNetworkManager gameManager = NetworkManager.singleton as GameNetworkManager;
        // Same alive and match checks as the call request, plus the flight window; a failed check
        // drops the shot silently.
        if (hud == null || hud.isDead || Time.time > serverHelicopterControlEndsAt || gameManager != null && !gameManager.IsMatchLive()) return;
        if (Time.time < serverNextHelicopterFireAt) return;
        // The shot leaves the gunner's seat, a few metres from the last pose the server relayed.
        if ((origin - serverHelicopterPosition).sqrMagnitude > 12f * 12f) return;
        // The server throttles on its own, so shots arrive no faster than the interval whatever
        // the client sends.
        serverNextHelicopterFireAt = Time.time + Mathf.Max(0.04f, helicopterFireInterval);

        // A near-zero forward vector falls back to the player's facing.
        Vector3 dir = forward.sqrMagnitude > 0.0001f ? forward.normalized : transform.forward;
        float fireRange = Mathf.Clamp(helicopterFireRange, 40f, 320f);
        // On a miss the shot still ends at full range, with a normal pointing back along the ray,
        // so the explosion and splash happen in mid-air at that point.
        Vector3 hitPoint = origin + dir * fireRange;
        Vector3 hitNormal = -dir;
        bool hit = TryGetValidHit(origin, dir, fireRange, out RaycastHit rawHit);
        if (hit)
        {
            hitPoint = rawHit.point;
            hitNormal = rawHit.normal;
        }
        // Applied on hits and misses alike; the hit flag only decides whether a mark is left.
        ServerApplyHelicopterSplash(hud, hitPoint, hitNormal);
        RpcHelicopterShot(origin, hitPoint, hitNormal, hit);
    }

    [ClientRpc]
    private void RpcHelicopterShot(Vector3 from, Vector3 to, Vector3 normal, bool leaveMark)
    {
        SpawnHelicopterTracer(from, to);
        SpawnHelicopterExplosion(to, normal);
        SpawnImpactEffect(to, normal, leaveMark);
    }

    [ClientRpc]
    private void RpcSetHelicopterVisualActive(Vector3 position, Quaternion rotation, bool active)
    {
        if (!active)
        {
            remoteHelicopterActive = false;
            DestroyRemoteHelicopterVisual();
            return;
        }
        if (isLocalPlayer && IsHelicopterControlActive()) return;
        EnsureRemoteHelicopterVisual();
        remoteHelicopterVisual.transform.SetPositionAndRotation(position, rotation);
        remoteHelicopterTargetPosition = position;
        remoteHelicopterTargetRotation = rotation;
        remoteHelicopterActive = true;
    }

    [ClientRpc]
    private void RpcSyncHelicopterPose(Vector3 position, Quaternion rotation)
    {
        if (isLocalPlayer && IsHelicopterControlActive()) return;
        EnsureRemoteHelicopterVisual();
        remoteHelicopterTargetPosition = position;
        remoteHelicopterTargetRotation = rotation;
        remoteHelicopterActive = true;
    }

    /// <summary>
    /// The controller is added disabled, so enabled doubles as the "flying" flag on this client.
    /// </summary>
    bool IsHelicopterControlActive()
    {
        return helicopterController != null && helicopterController.enabled;
    }

    /// <summary>
    /// Client-side throttle with the same interval as the server, so shots are not sent faster than
    /// the server would accept them.
    /// </summary>
    public void FireHelicopter(Vector3 origin, Vector3 forward)
    {
        if (Time.time < localNextHelicopterFireAt) return;
        localNextHelicopterFireAt = Time.time + Mathf.Max(0.04f, helicopterFireInterval);
        CmdHelicopterFire(origin, forward);
    }

    public void SyncHelicopterPose(Vector3 position, Quaternion rotation) => CmdSyncHelicopterPose(position, rotation);

    void UpdateHelicopterKillstreakInput()
    {
        // Polled only while not flying, so the same key press cannot request a second helicopter
        // mid-flight.
        if (!IsHelicopterControlActive() && Input.GetKeyDown(helicopterCallKey))
        {
            CmdRequestHelicopterControl();
        }
    }

    // raiseWeapon plays the weapon switch feedback as the player's view returns to the gun; a
    // death passes false.
    public void StopHelicopterControlLocal(bool raiseWeapon)
    {
        // Does nothing when not flying, so calling it twice is harmless.
        if (!IsHelicopterControlActive()) return;
        helicopterController.End();
        // Min keeps an end time that has already passed instead of pushing it forward.
        localHelicopterControlEndsAt = Mathf.Min(localHelicopterControlEndsAt, Time.time);
        CmdEndHelicopterControl();
        if (raiseWeapon) PlayWeaponSwitchFeedback();
    }

    void EnsureHelicopterController()
    {
        // Added once and left disabled until flight begins; later calls reuse it.
        if (helicopterController != null) return;
        helicopterController = gameObject.AddComponent<PlayerHelicopterController>();
        helicopterController.enabled = false;
    }

    // The start is callStartAltitude over the player, moved inside the floor bounds by the map
    // padding, facing the player's heading.
    void GetServerHelicopterStartPose(out Vector3 position, out Quaternion rotation)
    {
        position = transform.position;
        // Without floor bounds, the start stays directly above the player's current position.
        if (SceneFloorUtility.TryGetFloorBounds(out Bounds bounds))
        {
            position = SceneFloorUtility.ClampToFloorXZ(position, bounds, helicopterMapPadding);
        }
        position.y += helicopterCallStartAltitude;
        // Only the yaw is kept, so the helicopter starts level.
        rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
    }

    // Damage falls from helicopterDirectDamage at the impact to helicopterSplashMinDamage at the
    // splash radius, measured to the nearest point of each player's collider; the shooter is spared.
    void ServerApplyHelicopterSplash(PlayerHUD shooterHud, Vector3 point, Vector3 normal)
    {
        float radius = Mathf.Max(0.5f, helicopterSplashRadius);
        // Each shot scans every active PlayerHUD; only the shooter and dead units are skipped.
        foreach (PlayerHUD unit in FindObjectsByType<PlayerHUD>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (unit == shooterHud || unit.isDead) continue;
            Collider body = unit.GetComponent<Collider>();
            // Distance runs to the nearest point of the collider's bounds, so a large body is
            // reached sooner. Without a Collider, the unit's pivot is used.
            float distance = Vector3.Distance(body != null ? body.bounds.ClosestPoint(point) : unit.transform.position, point);
            if (distance > radius) continue;
            int splashDamage = Mathf.RoundToInt(Mathf.Lerp(helicopterDirectDamage, helicopterSplashMinDamage, distance / radius));
            // shooterHud is non-null here because CmdHelicopterFire returns early when the HUD is
            // missing; its netId credits the damage to the shooter.
            unit.TakeDamage(splashDamage, shooterHud.netId, point, false, "ВЕРТОЛЕТ");
        }
    }

    // The nearest non-trigger hit in range that is not one of this player's own colliders.
    bool TryGetValidHit(Vector3 origin, Vector3 direction, float range, out RaycastHit hit)
    {
        hit = default;
        bool found = false;
        // RaycastAll returns hits in no guaranteed order, so the closest valid one is tracked by
        // hand.
        foreach (RaycastHit candidate in Physics.RaycastAll(origin, direction, range, ~0, QueryTriggerInteraction.Ignore))
        {
            // IsChildOf also returns true for the transform itself, which excludes the player's
            // root collider along with every child collider.
            if (candidate.collider.transform.IsChildOf(transform) || found && candidate.distance >= hit.distance) continue;
            hit = candidate;
            found = true;
        }
        return found;
    }

    void SpawnHelicopterTracer(Vector3 from, Vector3 to)
    {
        LineRenderer line = new GameObject("Helicopter_Tracer").AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.startWidth = 0.09f;
        line.endWidth = 0.035f;
        // Falls back to the muzzle flash material when no tracer material is assigned.
        line.material = tracerMaterial != null ? tracerMaterial : GetMuzzleFlashMaterial();
        line.startColor = new Color(1f, 0.82f, 0.45f, 0.85f);
        line.endColor = new Color(1f, 0.6f, 0.25f, 0.4f);
        Destroy(line.gameObject, Mathf.Max(0.06f, tracerDuration * 1.6f));
    }

    void SpawnHelicopterExplosion(Vector3 position, Vector3 normal)
    {
        GameObject root = new GameObject("Helicopter_Explosion");
        root.transform.SetPositionAndRotation(position, Quaternion.LookRotation(normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up));

        ParticleSystem blast = root.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = blast.main;
        main.loop = false;
        main.duration = 0.3f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 9f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 1.3f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.82f, 0.4f, 1f), new Color(0.35f, 0.3f, 0.27f, 0.7f));
        main.maxParticles = 40;
        ParticleSystem.EmissionModule emission = blast.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)28) });
        ParticleSystem.ShapeModule shape = blast.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 60f;
        shape.radius = 0.4f;
        blast.GetComponent<ParticleSystemRenderer>().material = GetMuzzleFlashMaterial();
        blast.Play();

        Light flash = root.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(1f, 0.7f, 0.35f);
        flash.range = helicopterSplashRadius * 1.6f;
        flash.intensity = 4f;
        Destroy(flash, 0.09f);

        AudioSource boom = root.AddComponent<AudioSource>();
        boom.spatialBlend = 1f;
        boom.minDistance = 6f;
        boom.maxDistance = 160f;
        // Built on first use and cached, so later explosions reuse the same clip.
        if (runtimeExplosionImpactClip == null) runtimeExplosionImpactClip = CreateHelicopterNoiseClip("ProceduralHelicopterImpact", 0.7f, 7f, 0xB10B5EEDu);
        boom.PlayOneShot(runtimeExplosionImpactClip, 0.9f);
        Destroy(root, 1.6f);
    }

    internal AudioClip GetHelicopterRotorClip()
    {
        if (helicopterRotorLoopClip != null) return helicopterRotorLoopClip;
        if (runtimeHelicopterRotorClip == null) runtimeHelicopterRotorClip = CreateHelicopterNoiseClip("ProceduralHelicopterRotor", 1f, 0f, 0x0DD5EEDu);
        return runtimeHelicopterRotorClip;
    }

    // Decay 0 gives a looping rotor chop of 18 blade passes a second; otherwise a blast that
    // dies away at that rate. Both are noise over a 48 Hz rumble.
    AudioClip CreateHelicopterNoiseClip(string clipName, float length, float decay, uint noiseState)
    {
        // One sample per tick for length seconds, rounded up. The rotor clip is exactly 1 s, so
        // its 18 chop peaks and 48 Hz tone both complete whole cycles and the loop joins without a
        // step.
        float[] samples = new float[Mathf.CeilToInt(WeaponAudioSampleRate * length)];
        for (int i = 0; i < samples.Length; i++)
        {
            float time = i / (float)WeaponAudioSampleRate;
            // |sin(18πt)| has a period of 1/18 s, and the sixth power narrows each peak into a
            // short chop. With decay 7, the blast falls to e^-4.9 ≈ 0.007 of full level by the end
            // of its 0.7 s.
            float envelope = decay > 0f ? Mathf.Exp(-time * decay) : Mathf.Pow(Mathf.Abs(Mathf.Sin(time * Mathf.PI * 18f)), 6f);
            // sin(96πt) is the 48 Hz tone. The clamp keeps the noise-plus-tone sum inside the [-1,
            // 1] range that clips use.
            samples[i] = Mathf.Clamp((NextNoise(ref noiseState) * 0.6f + Mathf.Sin(time * Mathf.PI * 96f) * 0.45f) * envelope, -1f, 1f);
        }
        // Mono and not streamed, so the samples must be written with SetData before use.
        AudioClip clip = AudioClip.Create(clipName, samples.Length, 1, WeaponAudioSampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    void EnsureRemoteHelicopterVisual()
    {
        if (remoteHelicopterVisual != null) return;
        remoteHelicopterVisual = PlayerHelicopterController.CreateBody(controllableHelicopterPrefab, "Remote_Helicopter", GetHelicopterRotorClip(), out remoteHelicopterMainRotor, out remoteHelicopterTailRotor);
        remoteHelicopterVisual.transform.SetPositionAndRotation(remoteHelicopterTargetPosition, remoteHelicopterTargetRotation);
        remoteHelicopterRotorAudio = remoteHelicopterVisual.GetComponent<AudioSource>();
    }

    void DestroyRemoteHelicopterVisual()
    {
        // Destroy is deferred to the end of the frame, so the field is cleared at once and
        // EnsureRemoteHelicopterVisual can rebuild straight away.
        if (remoteHelicopterVisual != null) Destroy(remoteHelicopterVisual);
        remoteHelicopterVisual = null;
    }

    // Others see the helicopter ease toward the last synced pose with its rotors turning.
    void UpdateRemoteHelicopterVisual(float dt)
    {
        if (!remoteHelicopterActive || remoteHelicopterVisual == null) return;
        Transform visual = remoteHelicopterVisual.transform;
        // 1 − e^(−10·dt) makes the easing independent of frame rate. At 60 fps t ≈ 0.154 per
        // frame, and after 0.1 s about 63% (1 − e^−1) of any gap is closed.
        float t = 1f - Mathf.Exp(-10f * dt);
        visual.SetPositionAndRotation(Vector3.Lerp(visual.position, remoteHelicopterTargetPosition, t), Quaternion.Slerp(visual.rotation, remoteHelicopterTargetRotation, t));
        PlayerHelicopterController.SpinRotors(remoteHelicopterMainRotor, remoteHelicopterTailRotor, helicopterRotorSpeed * dt);
    }
}
