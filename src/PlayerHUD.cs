using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mirror;

public partial class PlayerHUD : NetworkBehaviour
{
    static PlayerHUD localHud;

    // -------------------------------------------------------
    //  Awards
    // -------------------------------------------------------
    [Header("HUD Audio")]
    public AudioClip hitMarkerClip;
    public AudioClip killClip;
    public AudioClip deathClip;
    public AudioClip respawnClip;
    public AudioClip awardClip;

    [Header("HUD Award Patches")]
    public Texture2D killPatchTexture;
    public Texture2D helicopterDoublePatchTexture;

    [SyncVar] public bool isDead;
    [SyncVar] public bool spawnProtected;

    // -------------------------------------------------------
    //  HUD
    // -------------------------------------------------------
    [Header("Kills")]
    [SyncVar(hook = nameof(OnKillsChanged))]
    public int kills;
    [SyncVar] public int deaths;
    [SyncVar] public bool isPracticeBot;

    [Header("Match")]
    [SyncVar] public ArenaMatchState matchState;
    [SyncVar] public int matchSecondsRemaining;
    [SyncVar] public int matchTopScore;
    [SyncVar] public int matchPlayerCount;
    [SyncVar(hook = nameof(OnMatchAnnouncementChanged))]
    public int matchAnnouncementId;
    [SyncVar] public ArenaTeam team;
    [SyncVar] public bool objectiveFlareActive;
    [SyncVar] public Vector3 objectiveFlarePosition;
    [SyncVar(hook = nameof(OnObjectiveStrikePulseChanged))]
    public int objectiveStrikePulse;
    [SyncVar] public int attackerObjectiveScore;
    [SyncVar] public int defenderObjectiveScore;
    [SyncVar] public int objectiveBoxHealth;
    [SyncVar] public int objectiveHelicopterHealth;
    [SyncVar] public ArenaTeam objectiveOwnerTeam;
    [SyncVar(hook = nameof(OnObjectivePhaseChanged))]
    public ObjectiveControlPhase objectiveControlPhase;
    [SyncVar] public uint lastAttackerNetId;
    [SyncVar] public bool lastDamageHeadshot;

    GameNetworkManager gm;
    Behaviour[] gameplayBehaviours;
    Collider[] hitColliders;
    Renderer[] visuals;
    Canvas canvas;
    GameObject crosshairGroup;
    GameObject deathPanel;
    TextMeshProUGUI deathTimerText;
    TextMeshProUGUI healthText;
    TextMeshProUGUI ammoText;
    TextMeshProUGUI scoreText;
    TextMeshProUGUI statusText;
    TextMeshProUGUI weaponNameText;
    TextMeshProUGUI matchText;
    TextMeshProUGUI timerText;
    TextMeshProUGUI leaderboardText;
    TextMeshProUGUI objectiveText;
    TextMeshProUGUI bannerText;
    TextMeshProUGUI killFeedText;
    RectTransform compactAwardsRoot;
    TextMeshProUGUI compactKillsText;
    Image compactKillPatchIcon;
    Image compactHelicopterPatchIcon;
    TextMeshProUGUI hitFeedbackText;
    TextMeshProUGUI deathTitleText;
    TextMeshProUGUI deathSourceText;
    TextMeshProUGUI spawnProtectionText;
    RectTransform worldMarkerRoot;
    TextMeshProUGUI objectiveWaypointText;
    RectTransform objectiveWaypointRT;
    Image objectiveWaypointDot;
    RectTransform[] crosshairLines;
    Image[] crosshairLineImages;
    Vector2[] crosshairDirections;
    GameObject hitMarker;
    RectTransform hitMarkerRT;
    Image hitMarkerImage;
    GameObject killMarker;
    RectTransform killMarkerRT;
    Image killMarkerImage;
    RectTransform hitFeedbackRT;
    GameObject awardPatchRoot;
    RectTransform awardPatchRT;
    CanvasGroup awardPatchCanvasGroup;
    Image awardPatchBackImage;
    Image awardPatchIconImage;
    TextMeshProUGUI awardPatchTitleText;
    TextMeshProUGUI awardPatchSubtitleText;
    Image damageVignette;
    Image[] damageIndicators;
    RectTransform healthBarFill;
    Image healthBarFillImage;
    RectTransform ammoReserveFill;
    Image ammoReserveFillImage;
    Image weaponIconImage;
    RectTransform helicopterUltimateRoot;
    Image helicopterUltimateBackImage;
    Image helicopterUltimateFillImage;
    Image helicopterUltimateIconImage;
    TextMeshProUGUI helicopterUltimateKeyText;
    TextMeshProUGUI helicopterUltimateStatusText;
    Sprite helicopterUltimateDiamondSprite;
    Sprite helicopterUltimateIconSprite;
    PlayerWeapon.WeaponSlot currentHudIconSlot;
    bool hasHudIconSlot;
    float[] damageIndicatorTimers;
    AudioSource hudAudioSource;
    PlayerWeapon weapon;
    GameObject objectiveFlareVisual;
    Light objectiveFlareLight;
    Transform objectiveCrateBody;
    Transform objectiveCrateLid;
    Transform objectiveCrateFlare;
    GameObject objectiveHelicopterVisual;
    Transform objectiveHelicopterMainRotor;
    Transform objectiveHelicopterTailRotor;
    AudioSource objectiveHelicopterAudio;
    AudioClip objectiveHelicopterClip;
    AudioClip objectiveAutocannonClip;
    AudioClip objectiveTerminalClip;
    AudioClip objectiveHackClip;
    AudioClip proceduralHitClip;
    AudioClip proceduralHeadshotClip;
    AudioClip proceduralKillClip;
    AudioClip proceduralDeathClip;
    AudioClip proceduralRespawnClip;
    Sprite killPatchSprite;
    Sprite helicopterDoublePatchSprite;
    float hitMarkerTimer;
    float hitMarkerDuration;
    float killMarkerTimer;
    float killMarkerDuration;
    float crosshairFeedbackPulse;
    float hitFeedbackTimer;
    float hitFeedbackDuration;
    bool hitFeedbackIsKill;
    float localKillChainExpiresAt;
    int localKillChainCount;
    int localHelicopterKillCount;
    bool localHelicopterDoubleAwardShown;
    float awardPatchTimer;
    float damageVignetteTimer;
    float bannerTimer;
    float spawnProtectionUntil;
    float localSpawnProtectionUntil;
    float objectiveUseHeldSeconds;
    float objectiveVisualActivatedAt;
    float objectiveHelicopterLeaveUntil;
    float objectiveRotorAudioPhase;
    float objectiveRotorSpin;
    Vector3 objectiveHelicopterExitStart;
    bool objectiveUseSent;
    bool objectiveWasActive;
    ArenaTeam objectiveVisualOwnerTeam;
    ObjectiveControlPhase objectiveVisualPhase;

    public override void OnStartLocalPlayer()
    {
        // Points the static field at the local instance. OnDestroy clears it only when it still
        // refers to this instance.
        localHud = this;
        // Downloaded assets must load before the HUD is built so the UI and sounds use the
        // replacements. A missing resource keeps the inspector value.
        LoadDownloadedHudAssets();
        CreateCanvas();
        CreateCrosshair();
        CreateCombatHud();
        CreateMatchHud();
        CreateSpawnProtectionIndicator();
        CreateKillFeed();
        CreateWorldMarkers();
        CreateDamageIndicators();
        CreateDeathPanel();
        CreateHitMarker();
        CreateKillMarker();
        CreateAwardPatchHud();
        weapon = GetComponent<PlayerWeapon>();
    }

    void OnDestroy()
    {
        if (localHud == this)
            localHud = null;

        // The canvas is created at runtime and is not a child of the player, so it has to be
        // destroyed explicitly.
        if (canvas != null)
            Destroy(canvas.gameObject);
    }

    void Start()
    {
        gm = (GameNetworkManager)NetworkManager.singleton;
        CacheGameplayRefs();

        // Only the server sets the starting health. Clients receive it through sync.
        if (isServer)
        {
            health = maxHealth;
            isDead = false;
        }
    }

    void LoadDownloadedHudAssets()
    {
        AudioClip downloadedHit = Resources.Load<AudioClip>("Audio/HUD/hit_marker_kenney_select_007");
        if (downloadedHit != null)
            hitMarkerClip = downloadedHit;

        AudioClip downloadedKill = Resources.Load<AudioClip>("Audio/HUD/kill_confirm_kenney_confirmation_001");
        if (downloadedKill != null)
            killClip = downloadedKill;

        AudioClip downloadedAward = Resources.Load<AudioClip>("Audio/HUD/award_kenney_confirmation_004");
        if (downloadedAward != null)
            awardClip = downloadedAward;

        Texture2D downloadedKillPatch = Resources.Load<Texture2D>("Awards/kill_patch_medal_skull");
        if (downloadedKillPatch != null)
            killPatchTexture = downloadedKillPatch;

        Texture2D downloadedHelicopterPatch = Resources.Load<Texture2D>("Awards/helicopter_double_snail");
        if (downloadedHelicopterPatch != null)
            helicopterDoublePatchTexture = downloadedHelicopterPatch;
    }

    void Update()
    {
        // Server-side protection expiry runs for every player object, including bots, before the
        // local-player early return.
        if (isServer)
            ServerUpdateSpawnProtection();

        if (!isLocalPlayer)
            return;

        RefreshCombatHud();
        RefreshMatchHud();
        HandleObjectiveInput();
        UpdateObjectiveVisual();
        UpdateDeathCamera();
        UpdateWorldMarkers();
        UpdateSpawnProtectionIndicator();
        UpdateCrosshair();
        UpdateDamageIndicators();
        UpdateKillFeed();

        if (bannerText != null && bannerText.gameObject.activeSelf)
        {
            bannerTimer -= Time.deltaTime;
            if (bannerTimer <= 0f)
                bannerText.gameObject.SetActive(false);
        }

        UpdateHitMarkerFeedback();
        UpdateKillMarkerFeedback();
        UpdateHitFeedbackText();
        UpdateAwardPatchFeedback();
    }

    [Server]
    public bool TakeDamage(int damage, uint attackerNetId)
    {
        // Without a known origin, the damage indicator points at a spot 4 units behind the player.
        Vector3 fallbackDirection = transform.position - transform.forward * 4f;
        return TakeDamage(damage, attackerNetId, fallbackDirection, false);
    }

    [Server]
    public bool TakeDamage(int damage, uint attackerNetId, Vector3 damageOrigin, bool headshot, string weaponName = "")
    {
        // A hit on a dead player or on zero health is ignored, so a death cannot be counted twice
        // from hits in the same frame.
        if (isDead)
            return false;

        if (health <= 0)
            return false;

        GameNetworkManager manager = gm != null ? gm : NetworkManager.singleton as GameNetworkManager;
        // Damage is dropped only when a manager exists and reports the match as not live. Without
        // a manager, damage is still applied.
        if (manager != null && !manager.IsMatchLive())
            return false;

        if (IsSpawnProtected())
            return false;

        lastAttackerNetId = attackerNetId;
        lastDamageOrigin = damageOrigin;
        // Every accepted hit costs at least 1 health, so zero or negative damage still counts as a
        // hit.
        int appliedDamage = Mathf.Max(1, damage);
        health -= appliedDamage;
        bool killed = health <= 0;

        // The indicator is sent before the death branch so the victim also sees the fatal hit.
        // Server-only units such as bots have no client connection and are skipped.
        if (connectionToClient != null)
            TargetShowDamageIndicator(connectionToClient, damageOrigin, appliedDamage, killed);

        if (health <= 0)
        {
            health = 0;
            isDead = true;
            // Protection is cleared on death so the respawn starts a fresh protection window.
            spawnProtected = false;
            spawnProtectionUntil = 0f;

            string attackerLabel = GetPlayerLabel(attackerNetId);
            string victimLabel = GetPlayerLabel(netId);
            string confirmedWeaponName = string.IsNullOrWhiteSpace(weaponName) ? "ОГОНЬ" : weaponName;
            lastAttackerLabel = attackerLabel;
            lastDamageWeapon = confirmedWeaponName;
            lastDamageHeadshot = headshot;
            lastDamageOrigin = damageOrigin;

            // A self-inflicted death gives no kill, although the death is still counted below.
            if (attackerNetId != netId)
                GiveKillTo(attackerNetId, victimLabel, confirmedWeaponName, headshot);

            RpcShowKillFeed(attackerNetId, netId, attackerLabel, victimLabel, confirmedWeaponName, headshot);

            deaths++;

            if (connectionToClient != null)
                TargetShowDeathDetails(connectionToClient, attackerLabel, confirmedWeaponName, headshot);

            RpcDie();
            // The respawn comes from a coroutine, so ServerResetForMatch's StopAllCoroutines
            // cancels a pending respawn before it teleports the player again.
            StartCoroutine(ServerRespawnTimer());
            return true;
        }
        return false;
    }

    [Server]
    public void ServerSetMatchInfo(ArenaMatchState state, int secondsRemaining, int scoreLimit, int topScore, int playerCount, string leaderName, bool announce)
    {
        matchState = state;
        matchSecondsRemaining = secondsRemaining;
        matchScoreLimit = scoreLimit;
        matchTopScore = topScore;
        matchPlayerCount = playerCount;
        matchLeaderName = leaderName;
        if (announce)
            matchAnnouncementId++;
    }

    [Server]
    public void ServerSetObjectiveInfo(ArenaGameMode mode, ArenaTeam assignedTeam, bool flareActive, Vector3 flarePosition, int strikePulse, int attackerScore, int defenderScore, int boxHealth, int boxMaxHealth, int scoreLimit, int helicopterHealth, int helicopterMaxHealth, ArenaTeam ownerTeam, ObjectiveControlPhase phase, float terminalUseDistance, float terminalHackSeconds, float helicopterArrivalSeconds, string status)
    {
        matchMode = mode;
        team = assignedTeam;
        objectiveFlareActive = flareActive;
        objectiveFlarePosition = flarePosition;
        objectiveStrikePulse = strikePulse;
        attackerObjectiveScore = attackerScore;
        defenderObjectiveScore = defenderScore;
        objectiveBoxHealth = boxHealth;
        // Max values and limits are clamped to at least 1, so client ratios like health over max
        // health never divide by zero.
        objectiveBoxMaxHealth = Mathf.Max(1, boxMaxHealth);
        objectiveScoreLimit = Mathf.Max(1, scoreLimit);
        objectiveHelicopterHealth = helicopterHealth;
        objectiveHelicopterMaxHealth = Mathf.Max(1, helicopterMaxHealth);
        objectiveOwnerTeam = ownerTeam;
        objectiveControlPhase = phase;
        // The floors of 0.5 s, 0.5 s and 1 s keep the terminal usable and the timings nonzero even
        // if the server passes zero.
        objectiveTerminalUseDistance = Mathf.Max(0.5f, terminalUseDistance);
        objectiveTerminalHackSeconds = Mathf.Max(0.5f, terminalHackSeconds);
        objectiveHelicopterArrivalSeconds = Mathf.Max(1f, helicopterArrivalSeconds);
        objectiveStatusText = status ?? "";
    }

    [Server]
    public void ServerResetForMatch(Vector3 position, Quaternion rotation)
    {
        // Cancels any pending respawn timer so it cannot fire after the reset and move the player
        // away from the new spawn pose.
        StopAllCoroutines();
        health = maxHealth;
        isDead = false;
        kills = 0;
        deaths = 0;
        spawnProtected = false;
        spawnProtectionUntil = 0f;
        lastAttackerLabel = "";
        lastDamageWeapon = "";
        lastDamageHeadshot = false;
        lastDamageOrigin = Vector3.zero;
        transform.SetPositionAndRotation(position, rotation);
        // Protection starts after the teleport so the window covers the player's arrival at the
        // new pose.
        ServerStartSpawnProtection();
        RpcRespawn();

        if (connectionToClient != null)
            TargetHideDeathScreen(connectionToClient);
    }

    [Server]
    public void ServerConfigurePracticeBot(string botName)
    {
        isPracticeBot = true;
        displayName = string.IsNullOrWhiteSpace(botName) ? "БОТ" : botName.Trim();
    }

    public string GetDisplayLabel()
    {
        if (!string.IsNullOrWhiteSpace(displayName))
            return displayName;

        // For a human without a name, the label is built from the network id. A bot falls back to
        // the fixed bot label.
        if (!isPracticeBot)
            return "И" + netId;

        return "БОТ";
    }

    [Server]
    void ServerStartSpawnProtection()
    {
        float seconds = Mathf.Max(0f, spawnProtectionSeconds);
        // Durations at or below 0.01 s count as no protection, so the client is never sent a tiny
        // timer.
        if (seconds <= 0.01f)
        {
            spawnProtected = false;
            spawnProtectionUntil = 0f;
            return;
        }

        spawnProtected = true;
        spawnProtectionUntil = Time.time + seconds;
        if (connectionToClient != null)
            TargetStartSpawnProtection(connectionToClient, seconds);
    }

    [Server]
    void ServerUpdateSpawnProtection()
    {
        if (!spawnProtected)
            return;

        // Protection ends on death or when the deadline passes. The server checks this every frame
        // in Update and again whenever damage arrives.
        if (isDead || Time.time >= spawnProtectionUntil)
        {
            spawnProtected = false;
            spawnProtectionUntil = 0f;
        }
    }

    [Server]
    public bool IsSpawnProtected()
    {
        // Re-evaluates the deadline before answering, so a hit that lands in the same frame the
        // protection expires is not blocked.
        ServerUpdateSpawnProtection();
        return spawnProtected;
    }

    [Server]
    void GiveKillTo(uint attackerId, string victimLabel, string weaponName, bool headshot)
    {
        // Net id 0 is the helicopter's attacker id, as GetPlayerLabel shows, and earns no one a
        // kill.
        if (attackerId == 0) return;

        // Scans every active PlayerHUD for each kill or label lookup. The cost grows with player
        // count, and an inactive attacker is never found, so it gets no credit.
        PlayerHUD[] allUnits = FindObjectsByType<PlayerHUD>(FindObjectsInactive.Exclude);
        foreach (var unit in allUnits)
        {
            if (unit != null && unit.netId == attackerId)
            {
                unit.kills++;
                if (unit.connectionToClient != null)
                    unit.TargetShowKillMarker(unit.connectionToClient, victimLabel, weaponName, headshot);
                break;
            }
        }
    }

    [Server]
    string GetPlayerLabel(uint playerNetId)
    {
        // Id 0 is reserved for the helicopter strike.
        if (playerNetId == 0)
            return "ВЕРТОЛЕТ";

        PlayerHUD[] allUnits = FindObjectsByType<PlayerHUD>(FindObjectsInactive.Exclude);
        foreach (var unit in allUnits)
        {
            if (unit != null && unit.netId == playerNetId)
                return unit.GetDisplayLabel();
        }

        // An attacker that is no longer present still gets a readable id-based label.
        return "И" + playerNetId;
    }

    [Server]
    IEnumerator ServerRespawnTimer()
    {
        yield return new WaitForSeconds(2f);
        ServerRespawn();
    }

    [Server]
    void ServerRespawn()
    {
        isDead = false;
        health = maxHealth;
        spawnProtected = false;
        spawnProtectionUntil = 0f;
        lastAttackerLabel = "";
        lastDamageWeapon = "";
        lastDamageHeadshot = false;
        lastDamageOrigin = Vector3.zero;

        Vector3 spawnPos;
        Quaternion spawnRot;

        if (gm != null)
            gm.GetArenaSpawnPose(transform.position, transform.rotation, out spawnPos, out spawnRot);
        else
        {
            // Used only without a network manager: a random spot in a 10 by 10 area around the
            // origin, at a height of 1.5.
            spawnPos = new Vector3(Random.Range(-5f, 5f), 1.5f, Random.Range(-5f, 5f));
            spawnRot = Quaternion.identity;
        }

        transform.SetPositionAndRotation(spawnPos, spawnRot);
        ServerStartSpawnProtection();
        RpcRespawn();

        if (connectionToClient != null)
            TargetHideDeathScreen(connectionToClient);
    }

    void OnHealthChanged(int oldHp, int newHp)
    {
    }

    void OnKillsChanged(int oldKills, int newKills)
    {
        if (!isLocalPlayer)
            return;

        // A drop in kills or a reset to zero means a new match or a reset. The local award chains
        // restart so a kill chain or helicopter double cannot span matches.
        if (newKills < oldKills || newKills == 0)
        {
            localKillChainCount = 0;
            localHelicopterKillCount = 0;
            localHelicopterDoubleAwardShown = false;
        }
    }

    void OnNameChanged(string oldName, string newName)
    {
    }

    void OnMatchAnnouncementChanged(int oldValue, int newValue)
    {
        // The announcement id is only a counter that is bumped to retrigger the banner. The text
        // comes from the current match state, so the state must be synced before or together with
        // the id.
        if (!isLocalPlayer || oldValue == newValue)
            return;

        // Any state not listed, including waiting for players, falls through to the waiting
        // message.
        string message = matchState == ArenaMatchState.Warmup ? "МАТЧ СКОРО НАЧНЕТСЯ"
            : matchState == ArenaMatchState.InProgress ? "МАТЧ НАЧАЛСЯ"
            : matchState == ArenaMatchState.Finished ? "МАТЧ ОКОНЧЕН" : "ОЖИДАНИЕ ИГРОКОВ";
        ShowBanner(message);

        if (matchState == ArenaMatchState.InProgress)
            PlayRespawnSound(0.8f);
        else if (matchState == ArenaMatchState.Finished)
            PlayKillConfirmSound(false, 0.72f, 1);
    }

    void OnObjectiveStrikePulseChanged(int oldValue, int newValue)
    {
        // Only positive, changed pulse values play the strike. A reset to zero never triggers an
        // effect.
        if (!isLocalPlayer || oldValue == newValue || newValue <= 0)
            return;

        StartCoroutine(ShowHelicopterStrikeEffect(objectiveFlarePosition));
        PlayObjectiveAutocannonSound();
    }

    void OnObjectivePhaseChanged(ObjectiveControlPhase oldValue, ObjectiveControlPhase newValue)
    {
        if (!isLocalPlayer || oldValue == newValue)
            return;

        // Any phase change clears the local hold. Progress toward calling the helicopter cannot
        // carry over into reprogramming, or the reverse.
        objectiveUseHeldSeconds = 0f;
        objectiveUseSent = false;
        if (newValue == ObjectiveControlPhase.HelicopterInbound)
        {
            ShowBanner("ВЕРТОЛЕТ ВЫЗВАН");
            PlayHudSound(GetObjectiveTerminalClip(), 0.75f);
        }
        else if (newValue == ObjectiveControlPhase.HelicopterActive)
        {
            ShowBanner("ВЕРТОЛЕТ В ЗОНЕ");
            PlayHudSound(GetObjectiveHackClip(), 0.72f);
        }
        else if (newValue == ObjectiveControlPhase.Idle)
        {
            ShowBanner("ТЕРМИНАЛ СВОБОДЕН");
            PlayHudSound(GetObjectiveTerminalClip(), 0.55f);
        }
    }

    void HandleObjectiveInput()
    {
        if (matchMode != ArenaGameMode.AssaultDefense || matchState != ArenaMatchState.InProgress || isDead)
        {
            ResetObjectiveUseHold();
            return;
        }

        string action;
        if (!CanUseObjectiveTerminal(out action) || (!Input.GetKey(KeyCode.F) && !MobileControlsUI.UseHeld))
        {
            ResetObjectiveUseHold();
            return;
        }

        // Accumulates hold time, capped at the hack duration so the value never grows past the
        // threshold. Example: with a 2 s hack at 60 fps it takes about 120 frames of holding to
        // reach 2.0; releasing at 1.9 s resets to zero.
        objectiveUseHeldSeconds = Mathf.Min(Mathf.Max(0.5f, objectiveTerminalHackSeconds), objectiveUseHeldSeconds + Time.deltaTime);
        // The command is sent once per continuous hold. objectiveUseSent stays true until the hold
        // is reset or the phase changes, so holding the key past the threshold does not resend it.
        if (objectiveUseSent || objectiveUseHeldSeconds < Mathf.Max(0.5f, objectiveTerminalHackSeconds))
            return;

        objectiveUseSent = true;
        PlayHudSound(GetObjectiveHackClip(), 0.68f);
        CmdUseObjective(objectiveFlarePosition);
    }

    bool CanUseObjectiveTerminal(out string action)
    {
        action = "";
        if (team == ArenaTeam.None)
            return false;

        // Adds 0.35 units of slack on top of the server distance. Example: a 2.0 use distance
        // allows the hold from up to 2.35 units away, so small position differences between client
        // and server do not cancel a hold at the edge.
        float allowedDistance = Mathf.Max(0.5f, objectiveTerminalUseDistance) + 0.35f;
        if (Vector3.Distance(transform.position, objectiveFlarePosition) > allowedDistance)
            return false;

        if (objectiveControlPhase == ObjectiveControlPhase.Idle)
        {
            action = "ВЫЗОВ ВЕРТОЛЕТА";
            return true;
        }

        // Reprogramming is offered only while the helicopter is active and owned by the other
        // team. A player on the owning team, or one facing an unowned helicopter, gets no action.
        if (objectiveControlPhase == ObjectiveControlPhase.HelicopterActive &&
            objectiveOwnerTeam != ArenaTeam.None &&
            team != objectiveOwnerTeam)
        {
            action = "ПЕРЕПРОГРАММИРОВАНИЕ";
            return true;
        }

        return false;
    }

    void ResetObjectiveUseHold()
    {
        objectiveUseHeldSeconds = 0f;
        objectiveUseSent = false;
    }

    [Command]
    void CmdUseObjective(Vector3 targetPoint)
    {
        GameNetworkManager manager = gm != null ? gm : NetworkManager.singleton as GameNetworkManager;
        manager?.ServerUseObjectiveTerminal(gameObject, targetPoint);
    }

    /// <summary>
    /// Sets the flag on clients right away. The SyncVar also carries it, so this only avoids
    /// waiting for the next sync.
    /// </summary>
    [ClientRpc]
    void RpcDie() { isDead = true; }

    [ClientRpc]
    void RpcRespawn() { isDead = false; }
}
