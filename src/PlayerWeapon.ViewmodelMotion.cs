/*
 * Poses the first-person weapon model each frame. UpdateViewmodel builds a target local pose in
 * layers (base pose, sprint blend, reload motion, bob and look sway, wall obstruction, then
 * additive movement and shot kicks) and eases viewmodelRoot toward it with frame-rate-independent
 * exponential smoothing. UpdateMovementWeaponFeedback watches the controller for sprint, slide,
 * jump and landing transitions and adds impulses to movementKickPosition/Euler, which decay each
 * frame and are read by UpdateViewmodel. Reload visuals run on normalized time since
 * reloadStartedAt. Magazine, bolt, hands and arms are reset to stored base poses each frame before
 * being offset, so their motion never accumulates.
 */
using UnityEngine;
using Mirror;

public partial class PlayerWeapon : NetworkBehaviour
{
    /// <summary>
    /// The sprint blend lerps (replaces) the pose rather than adding to it, so it runs before the
    /// additive layers. Moving it later would partly cancel bob, sway and obstruction while
    /// sprinting.
    /// </summary>
    void UpdateViewmodel(float dt)
    {
        if (viewmodelRoot == null) return;

        SetActiveViewmodelForSlot(false);

        Vector3 targetPosition;
        Vector3 targetEuler;
        GetBaseViewmodelPose(out targetPosition, out targetEuler);
        // The blend factor is advanced before it is applied, so this frame's sprint state takes
        // effect without a one-frame lag.
        UpdateSprintPoseBlend(dt);
        ApplySprintPoseBlend(ref targetPosition, ref targetEuler);

        if (isReloading)
        {
            // Normalized reload progress, clamped to 0..1. The 0.01 floor avoids dividing by zero
            // when the reload time is zero. Example: a 2 s reload, 0.5 s in, gives 0.25; sine =
            // sin(0.25π) ≈ 0.707; SmoothStep gives rise ≈ 0.793. Rise is 0 at both ends and 1 at
            // the midpoint.
            float normalized = Mathf.Clamp01((Time.time - reloadStartedAt) / Mathf.Max(0.01f, GetCurrentReloadTime()));
            float sine = Mathf.Sin(normalized * Mathf.PI);
            float rise = Mathf.SmoothStep(0f, 1f, sine);
            ApplyWholeWeaponReloadMotion(normalized, rise, ref targetPosition, ref targetEuler);
            ApplyReloadPartAnimation();
        }
        else
        {
            // Runs every non-reloading frame so parts moved by a reload return to their base poses
            // as soon as it ends.
            ResetReloadPartAnimation();
        }

        ApplyProceduralMotion(dt, ref targetPosition, ref targetEuler);
        ApplyWallObstruction(ref targetPosition, ref targetEuler);
        // Kicks are added after every other layer, so the sprint lerp and obstruction never scale
        // them. They still pass through the smoothing below, which softens their onset.
        targetPosition += movementKickPosition;
        targetEuler += movementKickEuler;
        targetPosition += shotKickPosition;
        targetEuler += shotKickEuler;

        // 1 - exp(-k·dt) gives the same convergence per second at any frame rate. Example: speed
        // 12 at dt 1/60 gives 1 - exp(-0.2) ≈ 0.18 of the remaining gap closed this frame.
        float returnT = 1f - Mathf.Exp(-viewmodelLerpSpeed * dt);
        viewmodelRoot.localPosition = Vector3.Lerp(viewmodelRoot.localPosition, targetPosition, returnT);
        viewmodelRoot.localRotation = Quaternion.Slerp(viewmodelRoot.localRotation, Quaternion.Euler(targetEuler), returnT);

        // Shot kick decays only after it has been added to this frame's target, so a fresh kick
        // reaches the pose at full size once. Example: shotKickReturnSpeed 1 at dt 1/60 gives 1 -
        // exp(-0.3) ≈ 0.26 per frame.
        float kickReturnT = 1f - Mathf.Exp(-Mathf.Max(0.01f, shotKickReturnSpeed * 18f) * dt);
        shotKickPosition = Vector3.Lerp(shotKickPosition, Vector3.zero, kickReturnT);
        shotKickEuler = Vector3.Lerp(shotKickEuler, Vector3.zero, kickReturnT);
    }

    /// <summary>
    /// Edge detection: kicks fire only on frames where a controller state differs from the stored
    /// previous state, not while the state holds.
    /// </summary>
    void UpdateMovementWeaponFeedback(float dt)
    {
        // Without a controller no new kicks can start, but existing ones still decay back to zero.
        if (controller == null)
        {
            DecayMovementWeaponKick(dt);
            return;
        }

        bool sprinting = controller.IsSprinting();
        bool sliding = controller.IsSliding();
        bool airborne = controller.IsAirborne();

        // On the first call the previous-state flags are seeded from the current state. This stops
        // a spurious kick when the player begins already sprinting, sliding or airborne.
        if (!movementFeedbackInitialized)
        {
            wasSprinting = sprinting;
            wasSliding = sliding;
            wasAirborne = airborne;
            movementFeedbackInitialized = true;
        }

        // Sprint start and stop exclude each other. Slide and jump/landing are checked
        // independently, so several kicks can stack in one frame.
        if (sprinting && !wasSprinting)
        {
            AddMovementWeaponKick(new Vector3(0f, 0.042f, -0.018f), new Vector3(-4.2f, 0.4f, 1.6f), sprintStartWeaponKick);
        }
        else if (!sprinting && wasSprinting)
        {
            AddMovementWeaponKick(new Vector3(0f, -0.026f, 0.016f), new Vector3(2.2f, -0.2f, -1f), sprintStopWeaponKick);
        }

        if (sliding && !wasSliding)
        {
            AddMovementWeaponKick(new Vector3(0.018f, -0.05f, -0.028f), new Vector3(5.2f, -2f, -7f), slideStartWeaponKick);
        }

        if (airborne && !wasAirborne)
        {
            AddMovementWeaponKick(new Vector3(0f, -0.018f, -0.012f), new Vector3(-2f, 0f, 2.4f), jumpWeaponKick);
        }
        else if (!airborne && wasAirborne)
        {
            // Landing strength maps 0..1 onto a 0.45..1.15 multiplier; for example, impact 0.5
            // scales landingWeaponKick by 0.8. Impacts at or below 0.01 add no kick.
            float impact = controller.ConsumeLandingImpact01();
            if (impact > 0.01f)
            {
                AddMovementWeaponKick(new Vector3(0f, -0.026f, -0.018f), new Vector3(3.8f, 0f, -2.8f), landingWeaponKick * Mathf.Lerp(0.45f, 1.15f, impact));
            }
        }

        // Previous states are stored only after all transitions are checked; storing them earlier
        // would hide every edge.
        wasSprinting = sprinting;
        wasSliding = sliding;
        wasAirborne = airborne;
        DecayMovementWeaponKick(dt);
    }

    /// <summary>
    /// Kicks accumulate into the shared offsets rather than replacing them. Negative amounts are
    /// clamped to zero, and the scales multiply. Example: a pistol during a reload with amount 1
    /// gives 0.68 × 0.45 = 0.306, times adsMovementKickMultiplier when aiming.
    /// </summary>
    void AddMovementWeaponKick(Vector3 position, Vector3 euler, float amount)
    {
        float visualScale = GetCurrentProfile().visualKind == WeaponVisualKind.Pistol ? 0.68f : 1f;
        float adsScale = controller != null && controller.IsAiming() ? adsMovementKickMultiplier : 1f;
        float reloadScale = isReloading ? 0.45f : 1f;
        float scale = Mathf.Max(0f, amount) * visualScale * adsScale * reloadScale;
        movementKickPosition += position * scale;
        movementKickEuler += euler * scale;
    }

    /// <summary>
    /// Uses the same exponential decay as the viewmodel smoothing. The 0.01 floor keeps a zero or
    /// negative return speed from freezing or inverting the decay.
    /// </summary>
    void DecayMovementWeaponKick(float dt)
    {
        float returnT = 1f - Mathf.Exp(-Mathf.Max(0.01f, movementKickReturnSpeed) * dt);
        movementKickPosition = Vector3.Lerp(movementKickPosition, Vector3.zero, returnT);
        movementKickEuler = Vector3.Lerp(movementKickEuler, Vector3.zero, returnT);
    }

    /// <summary>
    /// Eases sprintPose01 toward 1 while sprinting and toward 0 otherwise, with separate enter and
    /// exit speeds. Reloading and the grappling gun force the target to 0.
    /// </summary>
    void UpdateSprintPoseBlend(float dt)
    {
        bool sprintPoseActive = controller != null && controller.IsSprinting() && !isReloading && selectedWeapon != WeaponSlot.GrapplingGun;
        float target = sprintPoseActive ? 1f : 0f;
        float speed = sprintPoseActive ? sprintPoseEnterSpeed : sprintPoseExitSpeed;
        float returnT = 1f - Mathf.Exp(-Mathf.Max(0.01f, speed) * dt);
        sprintPose01 = Mathf.Lerp(sprintPose01, target, returnT);
        // Snapping near the ends lets ApplySprintPoseBlend's "<= 0" early return fire, instead of
        // the value creeping toward zero forever.
        if (sprintPose01 < 0.001f)
        {
            sprintPose01 = 0f;
        }
        else if (sprintPose01 > 0.999f)
        {
            sprintPose01 = 1f;
        }
    }

    /// <summary>
    /// Half-sine bump: 0 outside (start, end) and 1 at the midpoint. Example: t 0.25 over
    /// 0.12..0.38 gives InverseLerp 0.5 and sin(π/2) = 1.
    /// </summary>
    float SmoothPulse(float t, float start, float end)
    {
        if (t <= start || t >= end) return 0f;
        return Mathf.Sin(Mathf.InverseLerp(start, end, t) * Mathf.PI);
    }

    /// <summary>
    /// Clamped ramp: 0 before start, 1 after end, SmoothStep in between. It holds its final value,
    /// unlike SmoothPulse, which returns to zero.
    /// </summary>
    float Smooth01(float t, float start, float end)
    {
        if (t <= start) return 0f;
        if (t >= end) return 1f;
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, t));
    }

    /// <summary>
    /// Three overlapping phases: pull (0.12-0.38), insert (0.42-0.78) and racking (0.72-0.96).
    /// Insert and racking overlap between 0.72 and 0.78. The tremble (7 cycles) and backlash (11.5
    /// cycles) oscillations are multiplied by sin(tπ), so they vanish at the start and end of the
    /// reload.
    /// </summary>
    void ApplyWholeWeaponReloadMotion(float t, float rise, ref Vector3 targetPosition, ref Vector3 targetEuler)
    {
        float pull = SmoothPulse(t, 0.12f, 0.38f);
        float insert = SmoothPulse(t, 0.42f, 0.78f);
        float racking = SmoothPulse(t, 0.72f, 0.96f);
        float globalBlend = Mathf.Sin(t * Mathf.PI);
        float tremble = Mathf.Sin(t * Mathf.PI * 14f) * globalBlend;
        float backlash = Mathf.Sin(t * Mathf.PI * 23f) * globalBlend;
        // All offsets and angles are scaled by weapon kind, so pistols (0.72) and launchers (0.78)
        // move less than rifles (1).
        float scale = GetWholeWeaponReloadScale();
        targetPosition += new Vector3(0.010f * pull + 0.008f * tremble,
                                      reloadLift * 1.5f * rise + 0.020f * insert + 0.007f * backlash,
                                      -reloadPullback * 1.2f * rise - 0.040f * racking) * scale;
        targetEuler += new Vector3(reloadPitchAngle * 1.15f * rise - 4.5f * racking + 1.7f * tremble,
                                   reloadYawAngle * 1.1f * pull + 0.55f * tremble,
                                   reloadRollAngle * 1.1f * rise - 1.4f * insert + 1.7f * backlash) * scale;
    }

    /// <summary>
    /// Lerps the pose toward the slot's sprint pose by sprintPose01, then adds a raise and a slow
    /// sway. Every added term is multiplied by sprintPose01, so the whole effect fades in and out
    /// with the blend.
    /// </summary>
    void ApplySprintPoseBlend(ref Vector3 targetPosition, ref Vector3 targetEuler)
    {
        if (sprintPose01 <= 0f || controller == null || selectedWeapon == WeaponSlot.GrapplingGun) return;

        Vector3 sprintPosition;
        Vector3 sprintEuler;
        // Every case in TryGetSprintViewmodelPose returns true, so this lerp always runs once past
        // the early return.
        if (TryGetSprintViewmodelPose(out sprintPosition, out sprintEuler))
        {
            targetPosition = Vector3.Lerp(targetPosition, sprintPosition, sprintPose01);
            targetEuler = Vector3.Lerp(targetEuler, sprintEuler, sprintPose01);
        }

        float visualScale = GetCurrentProfile().visualKind == WeaponVisualKind.Pistol ? 0.65f : 1f;
        // bobTime is advanced later in the frame by ApplyProceduralMotion, so this wave uses the
        // previous frame's phase. The 1.35 factor makes the sprint sway run slightly faster than
        // the bob's horizontal wave.
        float sprintWave = Mathf.Sin(bobTime * 1.35f);
        targetPosition += new Vector3(0.004f * sprintWave, sprintRaiseAmount, -0.018f) * visualScale * sprintPose01;
        targetEuler += new Vector3(sprintRaisePitch, 0.28f * sprintWave, sprintRaiseRoll + sprintWave * 0.45f) * visualScale * sprintPose01;
    }

    /// <summary>
    /// Chooses a sprint pose per slot. Rpg and BarrettM82A1 use fixed values, AsVal shifts the
    /// shared sprint pose slightly down and forward, and all other slots use the shared
    /// sprintPosition/sprintEuler.
    /// </summary>
    bool TryGetSprintViewmodelPose(out Vector3 position, out Vector3 euler)
    {
        switch (selectedWeapon)
        {
            case WeaponSlot.Ak47:
                position = ak47SprintPosition;
                euler = ak47SprintEuler;
                return true;
            case WeaponSlot.Sv98:
                position = m4SprintPosition;
                euler = m4SprintEuler;
                return true;
            case WeaponSlot.Pl15:
                position = pistolSprintPosition;
                euler = pistolSprintEuler;
                return true;
            case WeaponSlot.Rpg:
                position = new Vector3(0.19f, -0.255f, 0.40f);
                euler = new Vector3(-34f, 3f, 2f);
                return true;
            case WeaponSlot.BarrettM82A1:
                position = new Vector3(0.20f, -0.255f, 0.43f);
                euler = new Vector3(-32f, 3f, 2f);
                return true;
            case WeaponSlot.AsVal:
                position = sprintPosition + new Vector3(0f, -0.005f, 0.010f);
                euler = sprintEuler;
                return true;
            default:
                position = sprintPosition;
                euler = sprintEuler;
                return true;
        }
    }

    bool ShouldUseLegacySprintPose()
    {
        return false;
    }

    /// <summary>
    /// Shared by the whole-weapon reload motion; Sniper sits between launcher and rifle, and every
    /// other kind gets the full 1.
    /// </summary>
    float GetWholeWeaponReloadScale()
    {
        switch (GetCurrentProfile().visualKind)
        {
            case WeaponVisualKind.Pistol: return 0.72f;
            case WeaponVisualKind.Launcher: return 0.78f;
            case WeaponVisualKind.Sniper: return 0.88f;
            default: return 1f;
        }
    }

    /// <summary>
    /// Resets first, so every frame animates from base poses and the proxy magazine stays hidden
    /// unless AnimateReloadMagazine shows it.
    /// </summary>
    void ApplyReloadPartAnimation()
    {
        ResetReloadPartTransformsOnly();
        if (!useMagazineReloadAnimation || !isReloading || selectedWeapon == WeaponSlot.GrapplingGun) return;

        float t = Mathf.Clamp01((Time.time - reloadStartedAt) / Mathf.Max(0.01f, GetCurrentReloadTime()));
        // Falls back to the proxy magazine when the slot has no active magazine.
        Transform magazine = activeMagazine != null ? activeMagazine : reloadProxyMagazine;
        // True only when there is no active magazine and a proxy exists, so the magazine animation
        // uses the proxy's base pose.
        bool usingProxyMagazine = activeMagazine == null && reloadProxyMagazine != null;

        if (magazine != null)
        {
            AnimateReloadMagazine(magazine, usingProxyMagazine, t);
        }

        AnimateReadyArmsRoot(t);
        AnimateReloadHands(t);
        AnimateReloadBolt(t);
    }

    void ResetReloadPartAnimation()
    {
        ResetReloadPartTransformsOnly();
    }

    /// <summary>
    /// Restores each present part to its stored base pose. The active magazine is made visible
    /// again and the proxy is hidden.
    /// </summary>
    void ResetReloadPartTransformsOnly()
    {
        if (fpsArmsRoot != null)
        {
            fpsArmsRoot.localPosition = fpsArmsBasePosition;
            fpsArmsRoot.localRotation = fpsArmsBaseRotation;
        }

        if (activeMagazine != null)
        {
            activeMagazine.gameObject.SetActive(true);
            activeMagazine.localPosition = activeMagazineBasePosition;
            activeMagazine.localRotation = activeMagazineBaseRotation;
        }

        if (reloadProxyMagazine != null)
        {
            reloadProxyMagazine.gameObject.SetActive(false);
            reloadProxyMagazine.localPosition = reloadProxyMagazineBasePosition;
            reloadProxyMagazine.localRotation = reloadProxyMagazineBaseRotation;
        }

        if (activeBolt != null)
        {
            activeBolt.localPosition = activeBoltBasePosition;
            activeBolt.localRotation = activeBoltBaseRotation;
        }

        if (activeLeftHand != null)
        {
            activeLeftHand.localPosition = activeLeftHandBasePosition;
            activeLeftHand.localRotation = activeLeftHandBaseRotation;
        }

        if (activeRightHand != null)
        {
            activeRightHand.localPosition = activeRightHandBasePosition;
            activeRightHand.localRotation = activeRightHandBaseRotation;
        }
    }

    /// <summary>
    /// Magazine timeline: it drops out while t &lt; 0.42 (ramp 0.10-0.30), is hidden from 0.42 to
    /// 0.52, and is inserted from the insert offset back to base (0.52-0.78). A small downward
    /// settle dip runs from 0.72 to 0.86.
    /// </summary>
    void AnimateReloadMagazine(Transform magazine, bool usingProxyMagazine, float t)
    {
        Vector3 basePosition = usingProxyMagazine ? reloadProxyMagazineBasePosition : activeMagazineBasePosition;
        Quaternion baseRotation = usingProxyMagazine ? reloadProxyMagazineBaseRotation : activeMagazineBaseRotation;
        Vector3 drop = GetReloadMagazineDropOffset();
        Vector3 insert = GetReloadMagazineInsertOffset();

        if (t < 0.42f)
        {
            float out01 = Smooth01(t, 0.10f, 0.30f);
            // The proxy stays hidden until the drop has visibly begun, so it never shows in its
            // rest pose.
            if (usingProxyMagazine && out01 <= 0.02f)
            {
                magazine.gameObject.SetActive(false);
                return;
            }

            magazine.gameObject.SetActive(true);
            magazine.localPosition = basePosition + Vector3.Lerp(Vector3.zero, drop, out01);
            magazine.localRotation = baseRotation * Quaternion.Euler(18f * out01, -5f * out01, -10f * out01);
            return;
        }

        if (t < 0.52f)
        {
            magazine.gameObject.SetActive(false);
            return;
        }

        // Example: t 0.65 gives InverseLerp 0.5 and SmoothStep 0.5. The magazine is halfway from
        // the insert offset to base, tilted (8°, 3°, 4°).
        float in01 = Smooth01(t, 0.52f, 0.78f);
        float settle = SmoothPulse(t, 0.72f, 0.86f);
        magazine.gameObject.SetActive(true);
        magazine.localPosition = basePosition + Vector3.Lerp(insert, Vector3.zero, in01) + Vector3.down * (settle * 0.014f);
        magazine.localRotation = baseRotation * Quaternion.Euler(16f * (1f - in01), 6f * (1f - in01), 8f * (1f - in01));
    }

    /// <summary>
    /// The magazine leaves toward this offset but returns from the insert offset, so its exit and
    /// entry paths differ.
    /// </summary>
    Vector3 GetReloadMagazineDropOffset()
    {
        switch (GetCurrentProfile().visualKind)
        {
            case WeaponVisualKind.Pistol: return new Vector3(-0.010f, -0.210f, -0.030f);
            case WeaponVisualKind.Launcher: return new Vector3(-0.055f, -0.135f, -0.210f);
            case WeaponVisualKind.Sniper: return new Vector3(-0.030f, -0.300f, -0.070f);
            default: return new Vector3(-0.035f, -0.295f, -0.065f);
        }
    }

    Vector3 GetReloadMagazineInsertOffset()
    {
        switch (GetCurrentProfile().visualKind)
        {
            case WeaponVisualKind.Pistol: return new Vector3(-0.055f, -0.185f, -0.040f);
            case WeaponVisualKind.Launcher: return new Vector3(-0.100f, -0.085f, -0.300f);
            case WeaponVisualKind.Sniper: return new Vector3(-0.105f, -0.260f, -0.085f);
            default: return new Vector3(-0.105f, -0.250f, -0.075f);
        }
    }

    /// <summary>
    /// The left hand reaches toward the drop point (0.08-0.32), holds near the insert point from
    /// 0.44 to 0.56, then settles back to base.
    /// </summary>
    void AnimateReloadHands(float t)
    {
        if (activeLeftHand != null)
        {
            Vector3 handOffset;
            if (t < 0.44f)
            {
                float reach = Smooth01(t, 0.08f, 0.32f);
                handOffset = Vector3.Lerp(new Vector3(-0.010f, 0.012f, 0.015f), GetReloadMagazineDropOffset() * 0.66f + new Vector3(-0.010f, 0.040f, 0.028f), reach);
            }
            else if (t < 0.56f)
            {
                handOffset = GetReloadMagazineInsertOffset() * 0.72f + new Vector3(-0.030f, -0.025f, 0.020f);
            }
            else
            {
                float settle = Smooth01(t, 0.56f, 0.82f);
                // The settle lerps the offset to zero by t 0.82; the grip dip still lowers the hand
                // until t 0.88.
                handOffset = Vector3.Lerp(GetReloadMagazineInsertOffset() * 0.72f + new Vector3(-0.020f, 0.015f, 0.030f), Vector3.zero, settle);
            }

            // Dip is positive during the pull and negative during the insert pulse, so the wrist
            // tilts one way, then the other.
            float dip = SmoothPulse(t, 0.12f, 0.34f) - SmoothPulse(t, 0.56f, 0.82f);
            float grip = SmoothPulse(t, 0.72f, 0.88f);
            activeLeftHand.localPosition = activeLeftHandBasePosition + handOffset + Vector3.down * (grip * 0.010f);
            activeLeftHand.localRotation = activeLeftHandBaseRotation * Quaternion.Euler(10f * dip - 4f * grip, -8f * dip, 12f * dip);
        }

        if (activeRightHand != null)
        {
            // The right hand gets a gentle lift over the whole reload, plus a pull-back grip
            // during 0.76-0.94, timed with the bolt rack.
            float support = Mathf.Sin(t * Mathf.PI);
            float grip = SmoothPulse(t, 0.76f, 0.94f);
            activeRightHand.localPosition = activeRightHandBasePosition + new Vector3(0.005f * support, 0.004f * support, -0.026f * grip);
            activeRightHand.localRotation = activeRightHandBaseRotation * Quaternion.Euler(-2.2f * support, 0.6f * support, -4.5f * grip);
        }
    }

    /// <summary>
    /// The arms root follows two pull pulses; the second, during the insert, has 0.75 weight. Its
    /// grip pulse matches the bolt and right hand.
    /// </summary>
    void AnimateReadyArmsRoot(float t)
    {
        if (fpsArmsRoot == null) return;
        float lift = Mathf.Sin(t * Mathf.PI);
        float pull = SmoothPulse(t, 0.12f, 0.42f) + SmoothPulse(t, 0.52f, 0.84f) * 0.75f;
        float grip = SmoothPulse(t, 0.76f, 0.94f);
        fpsArmsRoot.localPosition = fpsArmsBasePosition + new Vector3(-0.010f * pull, 0.018f * lift, -0.026f * grip);
        fpsArmsRoot.localRotation = fpsArmsBaseRotation * Quaternion.Euler(-3f * lift - 2f * grip, -1.4f * pull, 1.8f * pull);
    }

    void AnimateReloadBolt(float t)
    {
        // Weapons without a bolt transform skip this step, and the rest of the reload still plays.
        if (activeBolt == null) return;
        float rack = SmoothPulse(t, 0.76f, 0.94f);
        activeBolt.localPosition = activeBoltBasePosition + GetBoltRackOffset() * rack;
        activeBolt.localRotation = activeBoltBaseRotation * Quaternion.Euler(0f, 0f, -7f * rack);
    }

    /// <summary>
    /// Sniper has no case and uses the default rack offset.
    /// </summary>
    Vector3 GetBoltRackOffset()
    {
        switch (GetCurrentProfile().visualKind)
        {
            case WeaponVisualKind.Pistol: return new Vector3(0f, 0f, -0.055f);
            case WeaponVisualKind.Launcher: return new Vector3(-0.025f, 0f, -0.040f);
            default: return new Vector3(-0.040f, 0f, -0.045f);
        }
    }

    /// <summary>
    /// Pushes the weapon down and back and pitches it as obstruction rises. Aiming (1.35) and long
    /// guns (1.25) multiply, giving up to 1.6875.
    /// </summary>
    void ApplyWallObstruction(ref Vector3 targetPosition, ref Vector3 targetEuler)
    {
        float obstruction = GetViewmodelObstruction01();
        if (obstruction <= 0f) return;

        float aimScale = controller != null && controller.IsAiming() ? 1.35f : 1f;
        float longGunScale = selectedWeapon == WeaponSlot.Ak47 || selectedWeapon == WeaponSlot.Sv98 || selectedWeapon == WeaponSlot.BarrettM82A1 ? 1.25f : 1.00f;
        float scale = aimScale * longGunScale;
        targetPosition += new Vector3(0f, -viewmodelWallLower * scale * obstruction, -viewmodelWallRetract * scale * obstruction);
        targetEuler += new Vector3(viewmodelWallPitch * scale * obstruction, 0f, -10f * scale * obstruction);
    }

    float GetViewmodelObstruction01()
    {
        Transform cam = controller != null ? controller.cameraPivot : null;
        if (cam == null) return 0f;

        // SphereCastAll results are sorted nearest-first so the loop can return on the first valid
        // hit.
        RaycastHit[] hits = Physics.SphereCastAll(cam.position, Mathf.Max(0.01f, viewmodelWallCheckRadius), cam.forward, Mathf.Max(0.05f, viewmodelWallCheckDistance), viewmodelWallMask, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            // Colliders under this player and any PlayerHUD object are skipped, so they never
            // count as walls.
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.collider.GetComponentInParent<PlayerHUD>() != null) continue;
            // Hits at 0.18 or closer give 1, and hits at the check distance give 0. Example: check
            // distance 0.68 with a hit at 0.43 gives 0.5.
            return 1f - Mathf.InverseLerp(0.18f, viewmodelWallCheckDistance, hit.distance);
        }
        return 0f;
    }

    /// <summary>
    /// Bob amount starts idle, switches to move or sprint when moving, and is overridden by slide.
    /// Aiming (0.25), reloading (0.35) and airborne (0.2) then stack; for example, aiming during a
    /// reload gives 0.0875.
    /// </summary>
    void ApplyProceduralMotion(float dt, ref Vector3 targetPosition, ref Vector3 targetEuler)
    {
        if (controller == null) return;

        bool moving = controller.IsMoving();
        bool sprinting = controller.IsSprinting();
        bool sliding = controller.IsSliding();
        bool airborne = controller.IsAirborne();
        bool aiming = controller.IsAiming();
        float planarSpeed01 = controller.GetPlanarSpeed01();
        float bobSpeed = sprinting || sliding ? sprintBobSpeed : walkBobSpeed;
        float bobAmount = idleBobAmount;

        if (moving)
        {
            bobAmount = sprinting ? sprintBobAmount : moveBobAmount;
        }
        if (sliding) bobAmount = slideBobAmount;
        if (aiming) bobAmount *= 0.25f;
        if (isReloading) bobAmount *= 0.35f;
        if (airborne) bobAmount *= 0.2f;

        // Movement scales the bob rate by planar speed (0.65-1.15). Standing still keeps a slow
        // idle rate of 0.35.
        float speedScale = (moving || sliding) ? Mathf.Lerp(0.65f, 1.15f, planarSpeed01) : 0.35f;
        bobTime += dt * bobSpeed * speedScale;
        float horizontalWave = Mathf.Sin(bobTime);
        // The vertical offset uses |cos(2·bobTime)|, giving four bumps per horizontal cycle. Pitch
        // uses the signed value, giving two.
        float verticalWave = Mathf.Cos(bobTime * 2f);
        float bobPosX = sprinting ? bobAmount * 0.45f : bobAmount;
        float bobEulerY = sprinting ? bobAmount * 7f : bobAmount * 18f;
        float bobEulerZ = sprinting ? bobAmount * 46f : bobAmount * 38f;

        targetPosition += new Vector3(horizontalWave * bobPosX, Mathf.Abs(verticalWave) * bobAmount, 0f);
        targetEuler += new Vector3(verticalWave * bobAmount * 30f, horizontalWave * bobEulerY, -horizontalWave * bobEulerZ);

        // Raw mouse deltas are clamped to ±2 and ignored while mobile controls are active, so
        // touch look produces no sway.
        float lookX = MobileControlsUI.Active ? 0f : Mathf.Clamp(Input.GetAxisRaw("Mouse X"), -2f, 2f);
        float lookY = MobileControlsUI.Active ? 0f : Mathf.Clamp(Input.GetAxisRaw("Mouse Y"), -2f, 2f);
        Vector2 targetSway = new Vector2(-lookX, lookY);
        float swayT = 1f - Mathf.Exp(-swayReturnSpeed * dt);
        // The sway target is the clamped look delta, with X negated so the weapon trails
        // horizontal look. It is eased with the same exponential factor as the other layers.
        lookSway = Vector2.Lerp(lookSway, targetSway, swayT);

        float aimSwayScale = aiming ? 0.35f : 1f;
        targetPosition += new Vector3(lookSway.x * swayPositionAmount * aimSwayScale, lookSway.y * swayPositionAmount * aimSwayScale, 0f);
        targetEuler += new Vector3(-lookSway.y * swayRotationAmount * aimSwayScale,
                                   lookSway.x * swayRotationAmount * aimSwayScale,
                                   lookSway.x * swayRotationAmount * 0.45f * aimSwayScale);
    }
}
