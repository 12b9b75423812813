/*
 * Static helpers find a floor region in the scene and derive its world bounds and ground height,
 * falling back through looser searches. TryGetFloorBounds first uses a named floor root. Without
 * one, it unions the bounds of renderers and colliders with ground-like names, and failing that,
 * takes the flattened extent of most renderers. TryGetFloorY prefers a median of ground surface
 * heights and otherwise uses the bottom of those bounds. Nothing is cached, so each call rescans
 * the scene, inactive objects included.
 */
using System.Collections.Generic;
using UnityEngine;

public static class SceneFloorUtility
{
    /// <summary>
    /// Matched exactly, after lowercasing, in FindFloorRoot, and as a substring in IsGroundLike.
    /// </summary>
    private const string PrimaryFloorName = "flooor";
    /// <summary>
    /// This path is relative to a Resources folder, as Resources.Load requires.
    /// </summary>
    private const string FloorMaterialPath = "Materials/Floor_BattleConcrete";

    /// <summary>
    /// When a root is found but has no renderers or colliders under it, the method returns false
    /// and leaves a zero-size box at the root position. It does not fall back to the scene-wide
    /// searches in that case.
    /// </summary>
    public static bool TryGetFloorBounds(out Bounds bounds)
    {
        Transform floorRoot = FindFloorRoot();
        if (floorRoot == null)
        {
            return TryGetGroundLikeBounds(out bounds);
        }

        bool hasBounds = false;
        // This is only a placeholder. The first real bounds replace it rather than being
        // encapsulated, so the root's pivot is never pulled into the box.
        bounds = new Bounds(floorRoot.position, Vector3.zero);

        Renderer[] renderers = floorRoot.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;
            if (!hasBounds)
            {
                bounds = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        Collider[] colliders = floorRoot.GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in colliders)
        {
            if (collider == null) continue;
            if (!hasBounds)
            {
                bounds = collider.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }

        return hasBounds;
    }

    private static bool TryGetGroundLikeBounds(out Bounds bounds)
    {
        bounds = new Bounds(Vector3.zero, Vector3.zero);
        bool hasBounds = false;

        Renderer[] renderers = Object.FindObjectsOfType<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || !IsGroundLike(renderer.transform)) continue;
            if (!hasBounds)
            {
                bounds = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        Collider[] colliders = Object.FindObjectsOfType<Collider>(true);
        foreach (Collider collider in colliders)
        {
            if (collider == null || !IsGroundLike(collider.transform)) continue;
            if (!hasBounds)
            {
                bounds = collider.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }

        if (hasBounds)
        {
            return true;
        }

        return TryGetLargestStaticMapBounds(out bounds);
    }

    private static bool TryGetLargestStaticMapBounds(out Bounds bounds)
    {
        Renderer[] renderers = Object.FindObjectsOfType<Renderer>(true);
        bounds = new Bounds(Vector3.zero, Vector3.zero);
        bool hasBounds = false;

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;
            // Player and effect renderers are skipped so players and moving props do not stretch the
            // map extent.
            if (renderer.GetComponentInParent<PlayerHUD>() != null) continue;

            // The combined name covers the object and up to three ancestors, lowercased, so these
            // are case-insensitive substring tests anywhere in that chain.
            string hierarchyName = GetHierarchyName(renderer.transform);
            if (hierarchyName.Contains("helicopter") ||
                hierarchyName.Contains("weapon") ||
                hierarchyName.Contains("muzzle") ||
                hierarchyName.Contains("hit")) continue;

            if (!hasBounds)
            {
                bounds = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        if (!hasBounds)
        {
            return false;
        }

        // Flattens the union to a 1-unit-high slab at Y 0 and keeps only the XZ extent. For
        // example, renderers spanning x from -40 to 60 give center x 10 and size x 100. The
        // flattened bounds are written even when the size test then returns false.
        bounds = new Bounds(new Vector3(bounds.center.x, 0f, bounds.center.z), new Vector3(bounds.size.x, 1f, bounds.size.z));
        return bounds.size.x > 2f && bounds.size.z > 2f;
    }

    private static bool IsGroundLike(Transform transform)
    {
        string hierarchyName = GetHierarchyName(transform);
        return hierarchyName.Contains(PrimaryFloorName) ||
               hierarchyName.Contains("floor") ||
               hierarchyName.Contains("ground") ||
               hierarchyName.Contains("terrain") ||
               hierarchyName.Contains("road") ||
               hierarchyName.Contains("asphalt") ||
               hierarchyName.Contains("concrete");
    }

    /// <summary>
    /// Joins the names with spaces and lowercases them. "Tile" under Road, City, Map and World
    /// gives "tile road city map", because World lies past the third ancestor. A null transform
    /// gives an empty string.
    /// </summary>
    private static string GetHierarchyName(Transform transform)
    {
        if (transform == null) return "";

        string combined = transform.name;
        Transform parent = transform.parent;
        int depth = 0;
        while (parent != null && depth < 3)
        {
            combined += " " + parent.name;
            parent = parent.parent;
            depth++;
        }

        return combined.ToLowerInvariant();
    }

    public static bool ContainsXZ(Vector3 point, Bounds bounds, float margin)
    {
        // Negative margins count as zero, and the margin shrinks each side. The edges are
        // inclusive and Y is ignored, so the result is always false once twice the margin exceeds
        // the width or depth.
        float clampedMargin = Mathf.Max(0f, margin);
        return point.x >= bounds.min.x + clampedMargin &&
               point.x <= bounds.max.x - clampedMargin &&
               point.z >= bounds.min.z + clampedMargin &&
               point.z <= bounds.max.z - clampedMargin;
    }

    public static Vector3 ClampToFloorXZ(Vector3 point, Bounds bounds, float margin)
    {
        float clampedMargin = Mathf.Max(0f, margin);
        // If twice the margin exceeds the bounds width, min passes max and Mathf.Clamp returns the
        // lower limit plus margin for points below it and the upper limit less margin otherwise,
        // never a centered value.
        float x = Mathf.Clamp(point.x, bounds.min.x + clampedMargin, bounds.max.x - clampedMargin);
        float z = Mathf.Clamp(point.z, bounds.min.z + clampedMargin, bounds.max.z - clampedMargin);
        // Only X and Z are clamped; the caller's Y passes through unchanged.
        return new Vector3(x, point.y, z);
    }

    public static bool TryGetFloorY(out float y)
    {
        // The median surface height is tried first. The bounds bottom is used only when no
        // candidates exist.
        if (TryGetGroundSurfaceY(out y))
        {
            return true;
        }

        Bounds bounds;
        if (TryGetFloorBounds(out bounds))
        {
            y = bounds.min.y;
            return true;
        }

        y = 0f;
        return false;
    }

    public static bool TryGetGroundSurfaceY(out float y)
    {
        List<float> candidates = new List<float>();

        Terrain[] terrains = Object.FindObjectsOfType<Terrain>(true);
        foreach (Terrain terrain in terrains)
        {
            if (terrain == null) continue;
            // A terrain contributes its transform's Y, which is the base its heights rise from.
            candidates.Add(terrain.transform.position.y);
        }

        Renderer[] renderers = Object.FindObjectsOfType<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || !IsGroundLike(renderer.transform)) continue;
            Bounds bounds = renderer.bounds;
            // Thin pieces, 1 unit or less in X or Z, are skipped so that narrow strips do not skew
            // the median.
            if (bounds.size.x <= 1f || bounds.size.z <= 1f) continue;
            candidates.Add(bounds.min.y);
        }

        Collider[] colliders = Object.FindObjectsOfType<Collider>(true);
        foreach (Collider collider in colliders)
        {
            if (collider == null || !IsGroundLike(collider.transform)) continue;
            Bounds bounds = collider.bounds;
            if (bounds.size.x <= 1f || bounds.size.z <= 1f) continue;
            candidates.Add(bounds.min.y);
        }

        if (candidates.Count == 0)
        {
            y = 0f;
            return false;
        }

        candidates.Sort();
        // This takes the element at Count/2, the upper median for even counts. For [-0.5, 0, 0,
        // 3], index 2 gives 0. The clamp cannot change a non-empty index.
        y = candidates[Mathf.Clamp(candidates.Count / 2, 0, candidates.Count - 1)];
        return true;
    }

    public static void ApplyFloorMaterial()
    {
        Transform floorRoot = FindFloorRoot();
        // Each missing prerequisite ends the method silently: no root, no material asset, or no
        // renderers.
        if (floorRoot == null) return;

        Material floorMaterial = Resources.Load<Material>(FloorMaterialPath);
        if (floorMaterial == null) return;

        Renderer[] renderers = floorRoot.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0) return;

        float scaleX = floorMaterial.mainTextureScale.x;
        float scaleY = floorMaterial.mainTextureScale.y;

        Bounds bounds;
        if (TryGetFloorBounds(out bounds))
        {
            // One tile per 5 world units, kept between 8 and 42. A floor 100 wide gives 20, a
            // 300-wide one gives 42, and a 20-wide one gives 8. If no bounds are found, the
            // material's current tiling is kept.
            scaleX = Mathf.Clamp(bounds.size.x / 5f, 8f, 42f);
            scaleY = Mathf.Clamp(bounds.size.z / 5f, 8f, 42f);
        }

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;
            renderer.sharedMaterial = floorMaterial;
        }

        // This writes to the loaded material itself, so every renderer using that material sees
        // the new tiling.
        floorMaterial.mainTextureScale = new Vector2(scaleX, scaleY);
    }

    public static void RemoveLegacyGeneratedArenaExtension()
    {
        Transform[] allTransforms = Object.FindObjectsOfType<Transform>(true);
        foreach (Transform t in allTransforms)
        {
            // The null check also skips entries already destroyed earlier in this loop, for
            // example a matching child whose matching parent was removed first.
            if (t == null || t.name != "Arena_Extension_Generated") continue;

            // Destroy is deferred and only valid in play mode, so edit mode needs
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Object.Destroy(t.gameObject);
            }
            else
            {
                Object.DestroyImmediate(t.gameObject);
            }
        }
    }

    private static Transform FindFloorRoot()
    {
        Transform[] allTransforms = Object.FindObjectsOfType<Transform>(true);
        Transform floorRoot = null;

        foreach (Transform t in allTransforms)
        {
            if (t == null) continue;
            string name = t.name.ToLowerInvariant();

            // An exact "flooor" match wins at once. Otherwise the first "floor" or
            // "floor_boundary" transform met is kept, and which one comes first among several is
            // not defined by the search order.
            if (name == PrimaryFloorName)
            {
                return t;
            }

            if (floorRoot == null)
            {
                if (name == "floor" || name.Contains("floor_boundary"))
                {
                    floorRoot = t;
                }
            }
        }

        return floorRoot;
    }
}
