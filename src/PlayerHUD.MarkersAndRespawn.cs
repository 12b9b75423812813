/*
 * Declares entry types for world markers and kill-feed lines, and a server-side coroutine that
 * counts down before respawning.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerHUD : NetworkBehaviour
{
    private class WorldMarkerEntry
    {
        public PlayerHUD player;
        public GameObject root;
        public RectTransform rect;
        public TextMeshProUGUI label;
        public RectTransform healthFill;
        public Image healthFillImage;
    }

    private struct KillFeedEntry
    {
        public string text;
        public float expiresAt;
    }

    private List<WorldMarkerEntry> worldMarkers;
    private List<KillFeedEntry> killFeedEntries;

    // ---- Server: respawn after delay ----
    [Server]
    private IEnumerator RespawnCoroutine()
    {
        // Sends the owner a count rounded up once per second, so the wait is the delay rounded up
        // to whole seconds. A delay of 2.5 sends 3, 2, 1 and respawns after 3 s.
        float remaining = respawnDelay;
        while (remaining > 0f)
        {
            // Update the HUD respawn countdown for the owner client
            if (connectionToClient != null)
            {
                // With no owning connection, the countdown is skipped but the respawn still
                // happens.
                TargetUpdateRespawnTimer(connectionToClient, Mathf.CeilToInt(remaining));
            }
            yield return new WaitForSeconds(1f);
            remaining -= 1f;
        }
        ServerRespawn();
    }
}
