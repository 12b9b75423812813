/*
 * Picks the viewmodel's resting position and rotation from the selected weapon and the
 * controller's movement state, and produces the local feedback for firing: view kick, camera
 * recoil, shot, dry-fire and switch sounds, and muzzle effects. Each weapon's pose is found by a
 * priority chain where the first matching state returns; every state check also requires not
 * reloading, so a reload drops to that weapon's resting pose. Kick and feedback methods add into
 * the shared fields shotKickPosition, shotKickEuler and crosshairShotPulse rather than overwriting
 * them. Recoil keeps burst state in recoilBurstCount and lastRecoilShotTime, which a weapon switch
 * resets. Procedural sound clips are synthesized on first use and cached in fields, while muzzle
 * effects are rebuilt as temporary GameObjects on every shot and destroyed on timers.
 */
using Mirror;
using UnityEngine;

public partial class PlayerWeapon : NetworkBehaviour
{
    private void GetBaseViewmodelPose(out Vector3 position, out Vector3 euler)
    {
        // The grappling gun uses one fixed pose and ignores movement and reload state entirely.
        if (selectedWeapon == WeaponSlot.GrapplingGun)
        {
            position = grapplePosition;
            euler = grappleEuler;
            return;
        }

        // The RPG has no slide or airborne pose, and sprint is checked before aim.
        if (selectedWeapon == WeaponSlot.Rpg)
        {
            // Sprint poses are used only when ShouldUseLegacySprintPose() agrees, so with it off
            // sprinting falls through to aim or hip.
            if (ShouldUseLegacySprintPose() && controller != null && controller.IsSprinting() && !isReloading)
            {
                position = new Vector3(0.20f, -0.23f, 0.41f);
                euler = new Vector3(-50f, 4f, 3f);
                return;
            }

            if (controller != null && controller.IsAiming() && !isReloading)
            {
                position = new Vector3(0.06f, -0.16f, 0.16f);
                euler = new Vector3(0.5f, 0f, 0f);
                return;
            }

            position = new Vector3(0.18f, -0.21f, 0.32f);
            euler = new Vector3(3f, -2f, -2f);
            return;
        }

        // Barrett order is slide, aim, sprint, airborne, then hip. Its slide and jump poses are
        // small offsets added to the shared slidePosition/jumpPosition values, so changing those
        // shared values also moves the Barrett.
        if (selectedWeapon == WeaponSlot.BarrettM82A1)
        {
            if (controller != null && controller.IsSliding() && !isReloading)
            {
                position = slidePosition + new Vector3(-0.025f, -0.005f, 0.03f);
                euler = slideEuler + new Vector3(-3f, -2f, 3f);
                return;
            }

            if (controller != null && controller.IsAiming() && !isReloading)
            {
                position = new Vector3(0.09f, -0.235f, 0.565f);
                euler = new Vector3(0.7f, -0.25f, -0.7f);
                return;
            }

            if (ShouldUseLegacySprintPose() && controller != null && controller.IsSprinting() && !isReloading)
            {
                position = new Vector3(0.21f, -0.23f, 0.45f);
                euler = new Vector3(-48f, 4f, 3f);
                return;
            }

            if (controller != null && controller.IsAirborne() && !isReloading)
            {
                position = jumpPosition + new Vector3(0.015f, -0.018f, 0.04f);
                euler = jumpEuler + new Vector3(-1f, -1f, -1f);
                return;
            }

            position = new Vector3(0.2f, -0.25f, 0.43f);
            euler = new Vector3(3f, -0.7f, -1.2f);
            return;
        }

        // This branch is chosen by the profile's visual kind, not the slot, and sits after the RPG
        // and Barrett checks. Any slot whose profile is a Pistol kind stops here, which would skip
        // the AsVal, Sv98 and Ak47 branches below. Pistols have no slide or airborne pose.
        if (GetCurrentProfile().visualKind == WeaponVisualKind.Pistol)
        {
            if (ShouldUseLegacySprintPose() && controller != null && controller.IsSprinting() && !isReloading)
            {
                position = pistolSprintPosition;
                euler = pistolSprintEuler;
                return;
            }

            if (controller != null && controller.IsAiming() && !isReloading)
            {
                position = pistolAimPosition;
                euler = pistolAimEuler;
                return;
            }

            position = pistolHipPosition;
            euler = pistolHipEuler;
            return;
        }

        // AsVal follows the same slide, aim, sprint, airborne, hip order as the Barrett, with its
        // own fixed aim and hip values.
        if (selectedWeapon == WeaponSlot.AsVal)
        {
            if (controller != null && controller.IsSliding() && !isReloading)
            {
                position = slidePosition + new Vector3(0.01f, -0.01f, 0.03f);
                euler = slideEuler + new Vector3(-2f, 1f, 2f);
                return;
            }

            if (controller != null && controller.IsAiming() && !isReloading)
            {
                position = new Vector3(0.122f, -0.272f, 0.445f);
                euler = new Vector3(1.1f, -0.25f, -0.8f);
                return;
            }

            if (ShouldUseLegacySprintPose() && controller != null && controller.IsSprinting() && !isReloading)
            {
                position = new Vector3(0.18f, -0.23f, 0.41f);
                euler = new Vector3(-52f, 4f, 3f);
                return;
            }

            if (controller != null && controller.IsAirborne() && !isReloading)
            {
                position = jumpPosition + new Vector3(0.005f, -0.024f, 0.03f);
                euler = jumpEuler + new Vector3(0f, -1f, -1f);
                return;
            }

            position = new Vector3(0.245f, -0.292f, 0.435f);
            euler = new Vector3(3f, -0.8f, -1.8f);
            return;
        }

        if (selectedWeapon == WeaponSlot.Sv98)
        {
            if (controller != null && controller.IsSliding() && !isReloading)
            {
                position = slidePosition + new Vector3(-0.015f, 0f, 0.02f);
                euler = slideEuler + new Vector3(-2f, 0f, 2f);
                return;
            }

            // Sv98 reuses the m4 aim, sprint and hip pose fields, so editing those fields changes
            // this weapon.
            if (controller != null && controller.IsAiming() && !isReloading)
            {
                position = m4AimPosition;
                euler = m4AimEuler;
                return;
            }

            if (ShouldUseLegacySprintPose() && controller != null && controller.IsSprinting() && !isReloading)
            {
                position = m4SprintPosition;
                euler = m4SprintEuler;
                return;
            }

            if (controller != null && controller.IsAirborne() && !isReloading)
            {
                position = jumpPosition + new Vector3(0f, -0.016f, 0.025f);
                euler = jumpEuler + new Vector3(0f, -1f, -1f);
                return;
            }

            position = m4HipPosition;
            euler = m4HipEuler;
            return;
        }

        // Aek918 overrides only sprint and aim, and this block has no final return. Sliding,
        // airborne and hip states fall past the Ak47 check into the generic chain at the end.
        // Because sprint is tested first here, a sliding sprint returns the sprint pose, not the
        // slide pose.
        if (selectedWeapon == WeaponSlot.Aek918)
        {
            if (ShouldUseLegacySprintPose() && controller != null && controller.IsSprinting() && !isReloading)
            {
                position = sprintPosition + new Vector3(-0.01f, 0.005f, -0.01f);
                euler = sprintEuler + new Vector3(-4f, 0f, 0f);
                return;
            }

            if (controller != null && controller.IsAiming() && !isReloading)
            {
                position = aimPosition + new Vector3(-0.01f, 0.01f, -0.02f);
                euler = aimEuler;
                return;
            }
        }

        if (selectedWeapon == WeaponSlot.Ak47)
        {
            if (controller != null && controller.IsSliding() && !isReloading)
            {
                position = slidePosition + new Vector3(-0.02f, 0.005f, 0.02f);
                euler = slideEuler + new Vector3(-2f, 0f, 2f);
                return;
            }

            if (controller != null && controller.IsAiming() && !isReloading)
            {
                position = ak47AimPosition;
                euler = ak47AimEuler;
                return;
            }

            if (ShouldUseLegacySprintPose() && controller != null && controller.IsSprinting() && !isReloading)
            {
                position = ak47SprintPosition;
                euler = ak47SprintEuler;
                return;
            }

            if (controller != null && controller.IsAirborne() && !isReloading)
            {
                position = jumpPosition + new Vector3(0f, -0.02f, 0.03f);
                euler = jumpEuler + new Vector3(0f, -1f, -1f);
                return;
            }

            position = ak47HipPosition;
            euler = ak47HipEuler;
            return;
        }

        // The generic chain serves every slot not handled above and Aek918's leftover states, in
        // the order slide, aim, sprint, airborne, hip.
        if (controller != null && controller.IsSliding() && !isReloading)
        {
            position = slidePosition;
            euler = slideEuler;
            return;
        }

        if (controller != null && controller.IsAiming() && !isReloading)
        {
            position = aimPosition;
            euler = aimEuler;
            return;
        }

        if (ShouldUseLegacySprintPose() && controller != null && controller.IsSprinting() && !isReloading)
        {
            position = sprintPosition;
            euler = sprintEuler;
            return;
        }

        if (controller != null && controller.IsAirborne() && !isReloading)
        {
            position = jumpPosition;
            euler = jumpEuler;
            return;
        }

        position = hipPosition;
        euler = hipEuler;
    }

    /// <summary>
    /// Adds one shot's kick on top of the current kick, so rapid shots stack. The backward push on
    /// z is always -shotKickDistance times the multiplier, while x and y are random. The y range is
    /// biased downward. For example, a distance of 0.05 with multiplier 1 gives x in ±0.005, y in
    /// [-0.006, 0.004] and z of -0.05.
    /// </summary>
    private void ApplyViewKick()
    {
        float kickMultiplier = GetCurrentProfile().shotKickMultiplier;
        shotKickPosition += new Vector3(
            Random.Range(-shotKickDistance * 0.1f, shotKickDistance * 0.1f) * kickMultiplier,
            Random.Range(-shotKickDistance * 0.12f, shotKickDistance * 0.08f) * kickMultiplier,
            -shotKickDistance * kickMultiplier);
        // Pitch kick is a fixed negative amount per shot; yaw and roll are random and symmetric
        // within their angle limits.
        shotKickEuler += new Vector3(
            -shotKickPitchAngle * kickMultiplier,
            Random.Range(-shotKickYawAngle, shotKickYawAngle) * kickMultiplier,
            Random.Range(-shotKickRollAngle, shotKickRollAngle) * kickMultiplier);
    }

    /// <summary>
    /// Sends one shot's camera recoil to the controller. The size grows with consecutive shots and
    /// is scaled by aim, crouch and movement state. Without a controller it does nothing, and the
    /// burst state is left unchanged.
    /// </summary>
    private void ApplyLocalRecoil()
    {
        if (controller == null)
        {
            return;
        }

        WeaponProfile profile = GetCurrentProfile();
        // The Max guard keeps a zero fire rate from dividing by zero. For example, a fireRate of
        // 10 gives a 0.1 s interval, so shots no more than 0.165 s apart count as the same burst.
        float shotInterval = 1f / Mathf.Max(0.01f, profile.fireRate);
        if (Time.time - lastRecoilShotTime <= shotInterval * 1.65f)
        {
            // The count is capped at 28, which also bounds the sine wave input below.
            recoilBurstCount = Mathf.Min(recoilBurstCount + 1, 28);
        }
        else
        {
            recoilBurstCount = 0;
        }

        lastRecoilShotTime = Time.time;
        // The first shot of a burst uses firstShotRecoilMultiplier. Later shots use 1 plus count
        // times step, capped at sustainedRecoilMax, and negative settings are treated as 0. For
        // example, a step of 0.05 and a max of 0.6 give 1.2 at count 4 and 1.6 from count 12 on.
        float burstMultiplier = recoilBurstCount == 0
            ? firstShotRecoilMultiplier
            : 1f + Mathf.Min(Mathf.Max(0f, sustainedRecoilMax), recoilBurstCount * Mathf.Max(0f, sustainedRecoilStep));

        float conditionMultiplier = 1f;
        if (controller.IsAiming())
        {
            conditionMultiplier *= adsRecoilMultiplier;
        }

        if (controller.IsCrouching())
        {
            conditionMultiplier *= crouchRecoilMultiplier;
        }

        // The moving multiplier applies only while standing, so crouch and move never stack.
        if (controller.IsMoving() && !controller.IsCrouching())
        {
            conditionMultiplier *= movingRecoilMultiplier;
        }

        // The 0.05 floor keeps small multipliers from cancelling recoil entirely.
        float recoilMultiplier = Mathf.Max(0.05f, burstMultiplier * conditionMultiplier);
        float yawAmount = GetCurrentRecoilYaw();
        // From the third shot of a burst (count of 2 or more), a sine of the count adds a
        // repeatable sideways drift of up to 34% of the yaw amount. For example, at count 2,
        // sin(3.46) is about -0.31, which adds about -0.106 × yaw.
        float burstWave = recoilBurstCount > 1 ? Mathf.Sin(recoilBurstCount * 1.73f) * yawAmount * 0.34f : 0f;
        float randomYaw = (Random.Range(-yawAmount, yawAmount) + burstWave) * recoilMultiplier;
        float pitchAmount = GetCurrentRecoilPitch() * recoilMultiplier;

        controller.AddRecoil(pitchAmount, randomYaw);
    }

    /// <summary>
    /// Plays the shot sound on the player's shared audio source.
    /// </summary>
    private void PlayShotSoundLocal()
    {
        EnsureAudioSource(isLocalPlayer);
        if (audioSource == null)
        {
            return;
        }

        WeaponProfile profile = GetCurrentProfile();
        // The local player hears the shot as flat 2D; other players hear it fully positioned in
        // 3D.
        audioSource.spatialBlend = isLocalPlayer ? 0f : 1f;
        // Hearing distance follows the profile's sound radius but never drops below 15.
        audioSource.maxDistance = Mathf.Max(15f, profile.soundRadius);

        // Clip resolution order: the per-slot configured clip, then the generic shotClip (only for
        // the Ak47), then a synthesized clip.
        AudioClip clipToUse = GetConfiguredShotClip(selectedWeapon);
        if (clipToUse == null && selectedWeapon == WeaponSlot.Ak47 && shotClip != null)
        {
            clipToUse = shotClip;
        }

        if (clipToUse == null)
        {
            clipToUse = GetProceduralShotClip(selectedWeapon, profile);
        }

        // InverseLerp clamps, so radii of 15 or less give 0.48, 70 or more give 1, and 42.5 gives
        // 0.74.
        float volume = Mathf.Lerp(0.48f, 1f, Mathf.InverseLerp(15f, 70f, profile.soundRadius));
        // Pitch is set on the shared source, not per clip, giving each shot a ±3.5% variation.
        audioSource.pitch = Random.Range(0.965f, 1.035f);
        audioSource.PlayOneShot(clipToUse, volume);
    }

    /// <summary>
    /// Maps a slot to its inspector clip. Sv98 reads m4ShotClip and Aek918 reads smgShotClip. The
    /// grappling gun and any unlisted slot return null, which sends the caller to the procedural
    /// clip.
    /// </summary>
    private AudioClip GetConfiguredShotClip(WeaponSlot slot)
    {
        switch (slot)
        {
            case WeaponSlot.Ak47:
                return ak47ShotClip;
            case WeaponSlot.AsVal:
                return asValShotClip;
            case WeaponSlot.Sv98:
                return m4ShotClip;
            case WeaponSlot.Aek918:
                return smgShotClip;
            case WeaponSlot.Pl15:
                return pistolShotClip;
            case WeaponSlot.BarrettM82A1:
                return barrettShotClip;
            case WeaponSlot.Rpg:
                return rpgShotClip;
            default:
                return null;
        }
    }

    /// <summary>
    /// Throttled so holding the trigger on an empty weapon clicks at most once every 0.22 s. The
    /// procedural click stands in when no dry-fire clip is assigned.
    /// </summary>
    private void PlayDryFireLocal()
    {
        if (Time.time < nextDryFireTime)
        {
            return;
        }

        nextDryFireTime = Time.time + 0.22f;
        EnsureAudioSource(isLocalPlayer);
        if (audioSource != null)
        {
            audioSource.PlayOneShot(dryFireClip != null ? dryFireClip : GetProceduralDryFireClip(), 0.75f);
        }
    }

    /// <summary>
    /// Throttled by sprintFireBlockFeedbackInterval, with a 0.05 s floor. It raises the crosshair
    /// pulse to at least 0.45 without lowering a larger one, adds a small fixed kick, and plays the
    /// procedural click quieter than a real dry fire.
    /// </summary>
    private void PlaySprintBlockedFeedback()
    {
        if (Time.time < nextSprintBlockedFeedbackTime)
        {
            return;
        }

        nextSprintBlockedFeedbackTime = Time.time + Mathf.Max(0.05f, sprintFireBlockFeedbackInterval);
        crosshairShotPulse = Mathf.Max(crosshairShotPulse, 0.45f);
        shotKickPosition += new Vector3(0.01f, -0.01f, -0.012f);
        shotKickEuler += new Vector3(0.8f, 0f, -1.6f);
        EnsureAudioSource(isLocalPlayer);
        if (audioSource != null)
        {
            audioSource.PlayOneShot(GetProceduralDryFireClip(), 0.34f);
        }
    }

    /// <summary>
    /// Clearing the burst state makes the next shot count as the first of a burst. Setting
    /// lastRecoilShotTime to 0 only acts as "long ago" once Time.time exceeds 1.65 shot intervals;
    /// before that, the next shot would still count as continuing a burst.
    /// </summary>
    private void PlayWeaponSwitchFeedback()
    {
        recoilBurstCount = 0;
        lastRecoilShotTime = 0f;
        crosshairShotPulse = Mathf.Max(crosshairShotPulse, 0.22f);
        // The kick goes through AddMovementWeaponKick with the weaponSwitchKick setting rather
        // than straight into the shot kick fields.
        AddMovementWeaponKick(
            new Vector3(0.010f, -0.044f, -0.040f),
            new Vector3(6.2f, -1.8f, 4.4f),
            weaponSwitchKick);
        EnsureAudioSource(isLocalPlayer);
        if (audioSource != null)
        {
            audioSource.PlayOneShot(GetProceduralDryFireClip(), 0.18f);
        }
    }

    /// <summary>
    /// Synthesizes a mono gunshot for a slot once and caches it by weapon index; later calls return
    /// the cached clip. Shape parameters come from the profile's visual kind, with Launcher checked
    /// before Sniper and SuppressedRifle.
    /// </summary>
    private AudioClip GetProceduralShotClip(WeaponSlot slot, WeaponProfile profile)
    {
        int index = GetWeaponIndex(slot);
        if (proceduralShotClips[index] != null)
        {
            return proceduralShotClips[index];
        }

        bool isSuppressed = profile.visualKind == WeaponVisualKind.SuppressedRifle;
        bool isLauncher = profile.visualKind == WeaponVisualKind.Launcher;
        // Clip length in seconds: launcher 0.34, sniper 0.28, suppressed 0.12, everything else
        // 0.18.
        float length = isLauncher ? 0.34f : profile.visualKind == WeaponVisualKind.Sniper ? 0.28f : isSuppressed ? 0.12f : 0.18f;
        int sampleCount = Mathf.CeilToInt(WeaponAudioSampleRate * length);
        float[] samples = new float[sampleCount];
        // The seed depends on the weapon index, so each weapon gets different but repeatable
        // noise.
        uint noiseState = (uint)(0x9E3779B9 + index * 0x9E3779B1);
        float bodyFrequency = isLauncher ? 42f : profile.visualKind == WeaponVisualKind.Sniper ? 54f : isSuppressed ? 115f : 78f;
        float noiseLevel = isLauncher ? 0.65f : isSuppressed ? 0.28f : 0.86f;
        float noiseDecay = isLauncher ? 9f : isSuppressed ? 34f : 18f;
        // This volume scales only the initial click envelope. Noise, body and the other layers
        // have their own levels.
        float volume = isLauncher ? 0.72f : profile.visualKind == WeaponVisualKind.Sniper ? 0.95f : isSuppressed ? 0.28f : 0.74f;

        // Each sample is a fast click, decaying noise, a low body tone, a short overtone, a rumble
        // and, for launchers only, a slow thump. The sum is scaled by 0.82 and clamped to [-1, 1].
        for (int i = 0; i < sampleCount; i++)
        {
            float time = i / (float)WeaponAudioSampleRate;
            float noiseEnvelope = Mathf.Exp(-time * noiseDecay);
            float clickEnvelope = Mathf.Exp(-time * 210f) * volume;
            float noise = NextNoise(ref noiseState) * noiseEnvelope * noiseLevel;
            float body = Mathf.Sin(time * Mathf.PI * 2f * bodyFrequency)
                * Mathf.Exp(-time * (isLauncher ? 12f : 22f))
                * (isLauncher ? 0.62f : isSuppressed ? 0.18f : 0.38f);
            // The overtone frequency shifts by 37 Hz per weapon index, so index 2 gives 494 Hz,
            // which adds a per-weapon timbre.
            float overtone = Mathf.Sin(time * Mathf.PI * 2f * (420f + index * 37f))
                * Mathf.Exp(-time * 48f)
                * 0.08f;
            float rumble = Mathf.Sin(time * Mathf.PI * 2f * (isLauncher ? 31f : 46f))
                * Mathf.Exp(-time * (isLauncher ? 5.2f : 8.5f))
                * (isLauncher ? 0.24f : 0.16f);
            float launchThump = isLauncher
                ? Mathf.Sin(time * Mathf.PI * 2f * 23f) * Mathf.Exp(-time * 5.5f) * 0.18f
                : 0f;
            samples[i] = Mathf.Clamp((clickEnvelope + noise + body + rumble + overtone + launchThump) * 0.82f, -1f, 1f);
        }

        // The clip is mono at WeaponAudioSampleRate and not streamed. Its name includes the
        // profile's display name.
        proceduralShotClips[index] = AudioClip.Create("ProceduralShot_" + profile.displayName, sampleCount, 1, WeaponAudioSampleRate, false);
        proceduralShotClips[index].SetData(samples, 0);
        return proceduralShotClips[index];
    }

    /// <summary>
    /// Synthesizes the reload sound once and caches it. It consists of three short 760 Hz ticks
    /// centred at 0.06, 0.34 and 0.52 s, weighted 1, 0.8 and 0.65, over a broad noise bump around
    /// 0.22 s.
    /// </summary>
    private AudioClip GetProceduralReloadClip()
    {
        if (proceduralReloadClip != null)
        {
            return proceduralReloadClip;
        }

        float length = 0.62f;
        int sampleCount = Mathf.CeilToInt(WeaponAudioSampleRate * length);
        float[] samples = new float[sampleCount];
        // The seed is read from the shared proceduralAudioNoiseState and written back afterwards,
        // so the field advances when this clip is built.
        uint noiseState = proceduralAudioNoiseState;

        for (int i = 0; i < sampleCount; i++)
        {
            float time = i / (float)WeaponAudioSampleRate;
            float magOut = Mathf.Exp(-Mathf.Pow((time - 0.06f) * 95f, 2f));
            float magIn = Mathf.Exp(-Mathf.Pow((time - 0.34f) * 85f, 2f));
            float release = Mathf.Exp(-Mathf.Pow((time - 0.52f) * 105f, 2f));
            float mechanical = Mathf.Sin(time * Mathf.PI * 2f * 760f) * (magOut + magIn * 0.8f + release * 0.65f);
            float contact = NextNoise(ref noiseState) * Mathf.Exp(-Mathf.Pow((time - 0.22f) * 9f, 2f)) * 0.1f;
            samples[i] = Mathf.Clamp(mechanical * 0.23f + contact, -1f, 1f);
        }

        proceduralAudioNoiseState = noiseState;
        proceduralReloadClip = AudioClip.Create("ProceduralReload", sampleCount, 1, WeaponAudioSampleRate, false);
        proceduralReloadClip.SetData(samples, 0);
        return proceduralReloadClip;
    }

    /// <summary>
    /// Synthesizes the dry-fire click once and caches it. It is a Gaussian tick peaking at 18 ms
    /// plus a fast-decaying 1080 Hz tone. The fixed seed makes it identical on every build.
    /// </summary>
    private AudioClip GetProceduralDryFireClip()
    {
        if (proceduralDryFireClip != null)
        {
            return proceduralDryFireClip;
        }

        float length = 0.1f;
        int sampleCount = Mathf.CeilToInt(WeaponAudioSampleRate * length);
        float[] samples = new float[sampleCount];
        uint noiseState = 0xC001D00D;

        for (int i = 0; i < sampleCount; i++)
        {
            float time = i / (float)WeaponAudioSampleRate;
            float tick = Mathf.Exp(-Mathf.Pow((time - 0.018f) * 120f, 2f));
            float thump = Mathf.Sin(time * Mathf.PI * 2f * 1080f) * Mathf.Exp(-time * 58f);
            samples[i] = Mathf.Clamp(tick * 0.42f + thump * 0.15f + NextNoise(ref noiseState) * tick * 0.08f, -1f, 1f);
        }

        proceduralDryFireClip = AudioClip.Create("ProceduralDryFire", sampleCount, 1, WeaponAudioSampleRate, false);
        proceduralDryFireClip.SetData(samples, 0);
        return proceduralDryFireClip;
    }

    /// <summary>
    /// Linear congruential step on uint, which wraps on overflow under C#'s default unchecked
    /// arithmetic. The top 24 bits are mapped to [-1, 1]: 0 gives -1 and 16777215 gives 1.
    /// </summary>
    private static float NextNoise(ref uint state)
    {
        state = state * 1664525u + 1013904223u;
        return (state >> 8) / 16777215f * 2f - 1f;
    }

    /// <summary>
    /// Does nothing when no muzzle pose is available. The procedural effect and the legacy prefab
    /// are controlled by separate flags, so both can spawn on the same shot.
    /// </summary>
    private void SpawnMuzzleLocal()
    {
        if (!TryGetVisualMuzzlePose(out Vector3 position, out Vector3 forward))
        {
            return;
        }

        if (useProceduralShotVfx)
        {
            SpawnMuzzleFireAndSmokeEffect(position, forward);
            if (selectedWeapon == WeaponSlot.Rpg)
            {
                // Only the RPG adds a backblast on top of the normal fire and smoke.
                SpawnRpgLaunchBackblastEffect(position, forward);
            }
        }

        if (useLegacyMuzzleFlashPrefab && muzzleFlashPrefab != null)
        {
            GameObject flash = Instantiate(muzzleFlashPrefab, position, Quaternion.LookRotation(forward));
            // The prefab instance is removed after muzzleLife seconds.
            Destroy(flash, muzzleLife);
        }
    }

    /// <summary>
    /// Muzzle lookup in order: explicit muzzle point, then a per-kind offset on the viewmodel, then
    /// the shoot origin. It returns false when the explicit muzzle point has no usable forward, or
    /// when none of them is usable.
    /// </summary>
    private bool TryGetVisualMuzzlePose(out Vector3 position, out Vector3 forward)
    {
        // Forward is set before any check so callers still get a direction when the method returns
        // false.
        position = Vector3.zero;
        forward = shootOrigin != null ? shootOrigin.forward : transform.forward;

        if (activeMuzzlePoint != null && activeMuzzlePoint.gameObject.activeInHierarchy)
        {
            position = activeMuzzlePoint.position;
            forward = activeMuzzlePoint.forward;
            return forward.sqrMagnitude > 0.0001f;
        }

        if (viewmodelRoot != null && viewmodelRoot.gameObject.activeInHierarchy)
        {
            // The offset is in viewmodel local space and depends on the weapon's visual kind, so
            // it follows the weapon's animated pose.
            position = viewmodelRoot.TransformPoint(GetVisualMuzzleLocalFallback());
            forward = viewmodelRoot.TransformDirection(Vector3.forward).normalized;
            // A degenerate viewmodel forward falls through to the shoot origin instead of failing.
            if (forward.sqrMagnitude > 0.0001f)
            {
                return true;
            }
        }

        if (shootOrigin == null)
        {
            return false;
        }

        position = shootOrigin.position;
        forward = shootOrigin.forward;
        return true;
    }

    /// <summary>
    /// Approximate muzzle tips in viewmodel space per visual kind; the default case covers every
    /// kind not listed, such as rifles.
    /// </summary>
    private Vector3 GetVisualMuzzleLocalFallback()
    {
        switch (GetCurrentProfile().visualKind)
        {
            case WeaponVisualKind.Pistol:
                return new Vector3(0.030f, 0.015f, 0.360f);
            case WeaponVisualKind.Launcher:
                return new Vector3(0.025f, -0.005f, 0.970f);
            case WeaponVisualKind.Sniper:
                return new Vector3(0.020f, 0f, 1.180f);
            case WeaponVisualKind.Smg:
                return new Vector3(0.025f, 0f, 0.560f);
            default:
                return new Vector3(0.018f, -0.004f, 0.925f);
        }
    }

    /// <summary>
    /// Builds one temporary effect root holding a flame burst, a smoke puff and a brief point
    /// light. A zero forward falls back to this object's forward.
    /// </summary>
    private void SpawnMuzzleFireAndSmokeEffect(Vector3 position, Vector3 forward)
    {
        Vector3 direction = forward.sqrMagnitude > 0.0001f ? forward.normalized : transform.forward;
        Quaternion rotation = Quaternion.LookRotation(direction);
        GameObject effectRoot = new GameObject("Muzzle_FireSmoke");
        // The root is nudged 0.012 forward from the muzzle.
        effectRoot.transform.SetPositionAndRotation(position + direction * 0.012f, rotation);

        SpawnMuzzleFlameBurst(effectRoot.transform, direction);
        SpawnMuzzleSmokePuff(effectRoot.transform, direction);

        Light flash = effectRoot.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(1f, 0.78f, 0.42f);
        flash.range = 1.35f;
        flash.intensity = 2.2f;
        // Only the Light component goes after 0.045 s. Destroying the root after 0.85 s also
        // removes the flame and smoke children.
        Destroy(flash, 0.045f);
        Destroy(effectRoot, 0.85f);
    }

    /// <summary>
    /// Builds a one-shot flame particle system under the effect root.
    /// </summary>
    private void SpawnMuzzleFlameBurst(Transform parent, Vector3 direction)
    {
        GameObject flameObject = new GameObject("Muzzle_Flame");
        flameObject.transform.SetParent(parent, false);
        flameObject.transform.localPosition = new Vector3(0f, 0f, 0.012f);
        flameObject.transform.localRotation = Quaternion.identity;

        ParticleSystem flame = flameObject.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = flame.main;
        main.loop = false;
        main.duration = 0.055f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.035f, 0.070f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.45f, 1.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.24f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.88f, 0.42f, 0.98f),
            new Color(1f, 0.36f, 0.08f, 0.86f));
        // Local simulation space keeps the particles attached to the root.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 12;

        ParticleSystem.EmissionModule emission = flame.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;
        // The burst is clamped to 3..10 so it never exceeds maxParticles of 12 and always emits at
        // least 3.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(muzzleSparkCount, 3, 10)) });

        ParticleSystem.ShapeModule shape = flame.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 11f;
        shape.radius = 0.010f;

        ParticleSystem.TextureSheetAnimationModule sheet = flame.textureSheetAnimation;
        // The sprite sheet animation is enabled only when a flash texture is assigned. Each
        // particle gets a random constant frame value between 0 and 3 across the 4×1 grid.
        sheet.enabled = muzzleFlashTexture != null;
        sheet.mode = ParticleSystemAnimationMode.Grid;
        sheet.numTilesX = 4;
        sheet.numTilesY = 1;
        sheet.animation = ParticleSystemAnimationType.SingleRow;
        sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 3f);

        ParticleSystemRenderer renderer = flame.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.normalDirection = 1f;
        renderer.material = GetMuzzleFlashMaterial();
        flame.Play();
    }

    /// <summary>
    /// Builds a faint smoke puff that drifts forward and fades.
    /// </summary>
    private void SpawnMuzzleSmokePuff(Transform parent, Vector3 direction)
    {
        GameObject smokeObject = new GameObject("Muzzle_Smoke");
        smokeObject.transform.SetParent(parent, false);
        smokeObject.transform.localPosition = new Vector3(0f, 0f, 0.035f);
        smokeObject.transform.localRotation = Quaternion.identity;

        ParticleSystem smoke = smokeObject.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = smoke.main;
        main.loop = false;
        main.duration = 0.22f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.16f, 0.34f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.10f, 0.34f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.036f, 0.090f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.52f, 0.50f, 0.46f, 0.28f),
            new Color(0.22f, 0.21f, 0.20f, 0.12f));
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.gravityModifier = 0f;
        main.maxParticles = 4;

        ParticleSystem.EmissionModule emission = smoke.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;
        // The integer Random.Range excludes its upper bound, so this emits 1 or 2 particles.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Random.Range(1, 3)) });

        ParticleSystem.ShapeModule shape = smoke.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 7f;
        shape.radius = 0.018f;

        ParticleSystem.VelocityOverLifetimeModule velocity = smoke.velocityOverLifetime;
        velocity.enabled = true;
        // Velocity is in the puff's local space, so the main drift is along its forward (z) axis
        // at 0.06 to 0.17.
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = new ParticleSystem.MinMaxCurve(-0.010f, 0.010f);
        velocity.y = new ParticleSystem.MinMaxCurve(-0.006f, 0.008f);
        velocity.z = new ParticleSystem.MinMaxCurve(0.060f, 0.170f);

        ParticleSystem.SizeOverLifetimeModule size = smoke.sizeOverLifetime;
        size.enabled = true;
        // The size multiplier eases from 0.48 at birth to 1.05 at death, so the puff swells.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.48f, 1f, 1.05f));

        ParticleSystem.ColorOverLifetimeModule color = smoke.colorOverLifetime;
        color.enabled = true;
        // Alpha starts at 0.30, drops to 0.14 at 38% of life, and reaches 0 at the end, while the
        // colour darkens.
        Gradient fade = new Gradient();
        fade.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.62f, 0.58f, 0.52f), 0f),
                new GradientColorKey(new Color(0.24f, 0.23f, 0.22f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0.30f, 0f),
                new GradientAlphaKey(0.14f, 0.38f),
                new GradientAlphaKey(0f, 1f)
            });
        color.color = fade;

        ParticleSystemRenderer renderer = smoke.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.material = GetMuzzleSmokeMaterial();
        smoke.Play();
    }
}
