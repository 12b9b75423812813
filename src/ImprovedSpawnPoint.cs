/*
 * Extends Mirror's NetworkStartPosition with a check that the spot is free and has ground below
 * it, and shows that result in the editor. IsValidSpawn overlaps a capsule rising
 * collisionCheckHeight from the point, rejects any Player-tagged collider or solid collider
 * outside validSpawnLayers, then requires a downward ray to hit something within raycastDistance.
 * OnDrawGizmosSelected reruns that check on each draw to colour its box.
 */
using UnityEngine;
using Mirror;

public class ImprovedSpawnPoint : NetworkStartPosition
{
    [Header("Spawn Validation")]
    public float collisionCheckRadius = 0.5f;
    public float collisionCheckHeight = 1.8f;
    public LayerMask validSpawnLayers;
    public float raycastDistance = 5f;

    [Header("Visuals")]
    public float gizmoSize = 0.5f;
    public Color validSpawnColor = Color.green;
    public Color invalidSpawnColor = Color.red;

    public bool IsValidSpawn()
    {
        // Kapsül engelleri kontrol et
        Collider[] hitColliders = Physics.OverlapCapsule(
            transform.position,
            transform.position + Vector3.up * collisionCheckHeight,
            collisionCheckRadius
        );

        foreach (Collider col in hitColliders)
        {
            // The tag is tested first, so a Player-tagged trigger also blocks the spot.
            if (col.CompareTag("Player")) return false;
            // Other triggers are ignored, and solid colliders on layers in validSpawnLayers are
            // tolerated; with an empty mask any solid collider blocks.
            if (!col.isTrigger && !IsLayerInMask(col.gameObject.layer, validSpawnLayers))
                return false;
        }

        // Zemin kontrolü (aşağı yönlü raycast)
        if (!Physics.Raycast(
            transform.position,
            Vector3.down,
            out RaycastHit hit,
            raycastDistance
        )) return false;

        return true;
    }

    private bool IsLayerInMask(int layer, LayerMask mask)
    {
        // Tests the layer's bit, so layer 8 checks mask bit 256.
        return (mask.value & (1 << layer)) != 0;
    }

    /// <summary>
    /// The box approximates the capsule: width twice the radius, full check height, centred half
    /// that height above the point.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        // Spawn noktasının geçerli/geçersiz durumunu göster
        Gizmos.color = IsValidSpawn() ? validSpawnColor : invalidSpawnColor;

        // Kapsül alanı
        Gizmos.DrawWireCube(
            transform.position + Vector3.up * (collisionCheckHeight * 0.5f),
            new Vector3(collisionCheckRadius * 2, collisionCheckHeight, collisionCheckRadius * 2)
        );

        // Yön indikatörü
        Gizmos.color = Color.cyan;
        Gizmos.DrawRay(
            transform.position + Vector3.up,
            transform.forward * 2f
        );
    }
}
