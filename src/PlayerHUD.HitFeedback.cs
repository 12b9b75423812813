/*
 * Hit reports from the server are routed to the attacking player's own client. The server searches
 * for the PlayerHUD whose netId matches the attacker and sends it a targeted RPC for either a
 * normal or a spawn-protected hit marker. Each marker RPC sets a duration, restarts the timer,
 * tints the image, raises the crosshair pulse and plays a confirm sound. Other targeted RPCs start
 * a local spawn-protection countdown and show damage indicators. The kill feed goes to every
 * client and is added to the local HUD.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerHUD : NetworkBehaviour
{
    [TargetRpc]
    private void TargetShowProtectedHitMarker(NetworkConnection target)
    {
        // The null checks here let the feedback text and sound still play when the marker objects
        // are absent.
        if (hitMarker != null)
        {
            hitMarker.SetActive(true);
            hitMarkerDuration = 0.16f;
            // The timer restarts at full duration, so a second hit while the marker is visible
            // extends it.
            hitMarkerTimer = hitMarkerDuration;
            if (hitMarkerImage != null)
            {
                hitMarkerImage.color = new Color(0.42f, 0.78f, 1f, 1f);
            }
        }

        // Max keeps a stronger pulse that is already running: after a recent normal hit at 0.5,
        // the pulse stays 0.5 instead of dropping to 0.35.
        crosshairFeedbackPulse = Mathf.Max(crosshairFeedbackPulse, 0.35f);
        ShowHitFeedback("ЗАЩИТА СПАВНА", false, false);
        PlayHitConfirmSound(false, false, 0.48f);
    }

    [TargetRpc]
    private void TargetShowHitMarker(NetworkConnection target, bool headshot)
    {
        hitMarker.SetActive(true);
        hitMarkerDuration = 0.2f;
        hitMarkerTimer = hitMarkerDuration;
        hitMarkerImage.color = headshot ? new Color(1f, 0.82f, 0.3f, 1f) : Color.white;
        crosshairFeedbackPulse = Mathf.Max(crosshairFeedbackPulse, 0.5f);
        if (headshot)
        {
            ShowHitFeedback("ХЕДШОТ", true, false);
        }
        PlayHitConfirmSound(headshot, false, 0.6f);
    }

    // The attacker's HUD shows a hit marker for a hit that did not kill, or the protected marker
    // when spawn protection blocked it; a kill shows the kill marker instead (GiveKillTo).
    [Server]
    private void ServerShowHitMarkerTo(uint attackerId, bool headshot, bool blocked)
    {
        // Zero means there is no attacker. A match with this object's own netId is self-damage, so
        // no marker is sent.
        if (attackerId == 0 || attackerId == netId)
        {
            return;
        }

        // This scans every active PlayerHUD; inactive ones are excluded. HUDs without a client
        // connection are skipped because a TargetRpc needs one.
        foreach (PlayerHUD unit in FindObjectsByType<PlayerHUD>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (unit.netId == attackerId && unit.connectionToClient != null)
            {
                if (blocked)
                {
                    unit.TargetShowProtectedHitMarker(unit.connectionToClient);
                }
                else
                {
                    unit.TargetShowHitMarker(unit.connectionToClient, headshot);
                }
            }
        }
    }

    [TargetRpc]
    private void TargetStartSpawnProtection(NetworkConnection target, float seconds)
    {
        // The end time is stored as an absolute local-clock deadline. Negative seconds clamp to
        // zero, so the protection ends at once.
        localSpawnProtectionUntil = Time.time + Mathf.Max(0f, seconds);
        if (spawnProtectionText != null)
        {
            spawnProtectionText.gameObject.SetActive(true);
        }
    }

    [TargetRpc]
    private void TargetShowDamageIndicator(NetworkConnection target, Vector3 damageOrigin, int damage, bool killed)
    {
        ShowDamageIndicator(damageOrigin, damage, killed);
        if (killed)
        {
            ShowBanner("\u0412\u0410\u0421 \u0423\u0411\u0418\u041B\u0418");
        }
    }

    [ClientRpc]
    private void RpcShowKillFeed(uint attackerId, uint victimId, string attackerLabel, string victimLabel, string weaponName, bool headshot)
    {
        // A ClientRpc runs on this object's copy on each client, which is not necessarily the
        // local player's, so the entry is sent to the cached or found local HUD.
        PlayerHUD receiver = localHud != null ? localHud : FindLocalHud();
        if (receiver == null)
        {
            return;
        }

        // Blank labels fall back to a fixed prefix followed by the numeric id.
        string attacker = string.IsNullOrWhiteSpace(attackerLabel) ? "\u0418" + attackerId : attackerLabel;
        string victim = string.IsNullOrWhiteSpace(victimLabel) ? "\u0418" + victimId : victimLabel;
        string weaponLabel = string.IsNullOrWhiteSpace(weaponName) ? "\u041E\u0413\u041E\u041D\u042C" : weaponName;
        // Headshot entries put a bracketed tag between the names; other entries use an arrow.
        string entry = headshot ? attacker + "  [ХЕД]  " + victim + "  |  " + weaponLabel : attacker + "  >  " + victim + "  |  " + weaponLabel;
        receiver.AddKillFeedEntry(entry);
    }
}
