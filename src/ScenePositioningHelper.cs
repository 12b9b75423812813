/*
 * Context-menu editing tools move, regroup or inspect the active GameObjects: they snap to a grid,
 * set heights relative to the ground, group by layer, check colliders, set camera pivot heights
 * and log bounds. Each action queries the scene on its own and shares no state with the others.
 */
using UnityEngine;

public class ScenePositioningHelper : MonoBehaviour
{
    [ContextMenu("Align All Objects to Grid")]
    public void AlignToGrid()
    {
        float gridSize = 0.5f; // Round to 0.5 increments
        
        int aligned = 0;
        
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsSortMode.None);
        // Parents are snapped before children. Moving a parent drags its children, so a child
        // snapped first would be pushed off the grid again when its parent moved.
        System.Array.Sort(objects, (a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
        foreach (var obj in objects)
        {
            if (obj.GetComponent<Terrain>() != null) continue; // Skip terrain
            
            Vector3 pos = obj.transform.position;
            // Mathf.Round sends halves to the even neighbour. So 1.26 gives 2.52, then 3, then
            // 1.5, while 0.25 gives 0.5, then 0, then 0.
            pos.x = Mathf.Round(pos.x / gridSize) * gridSize;
            pos.y = Mathf.Round(pos.y / gridSize) * gridSize;
            pos.z = Mathf.Round(pos.z / gridSize) * gridSize;
            
            obj.transform.position = pos;
            aligned++;
        }
        
        Debug.Log($"Aligned {aligned} objects to grid");
    }

    /// <summary>
    /// Counts ancestors, so a root has depth 0.
    /// </summary>
    private static int Depth(Transform t)
    {
        int depth = 0;
        for (; t.parent != null; t = t.parent) depth++;
        return depth;
    }
    
    [ContextMenu("Fix All Y Positions")]
    public void FixYPositions()
    {
        Terrain terrain = FindObjectOfType<Terrain>();
        // Without a terrain, the ground is taken as Y 0.
        float groundY = terrain != null ? terrain.GetPosition().y : 0;
        
        int fixedCount = 0;
        
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            if (obj.GetComponent<Terrain>() != null) continue;
            
            // Players are placed 1 meter above ground
            if (obj.GetComponent<PlayerController>() != null)
            {
                Vector3 pos = obj.transform.position;
                pos.y = groundY + 1f;
                obj.transform.position = pos;
                fixedCount++;
            }
            // Spawn points should be at 0.5 meters
            else if (obj.name.Contains("Spawn"))
            {
                Vector3 pos = obj.transform.position;
                pos.y = groundY + 0.5f;
                obj.transform.position = pos;
                fixedCount++;
            }
        }
        
        Debug.Log($"Fixed {fixedCount} object Y positions");
    }
    
    [ContextMenu("Sort All Objects by Layer")]
    public void SortByLayer()
    {
        var layerGroups = new System.Collections.Generic.Dictionary<int, Transform>();
        
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            // Skipping this object keeps it from being parented under one of its own child groups.
            if (obj.transform.parent == null && obj != gameObject)
            {
                int layer = obj.layer;
                
                if (!layerGroups.ContainsKey(layer))
                {
                    // Groups are created under this object, which itself stays where it is.
                    GameObject groupObj = new GameObject($"Layer_{LayerMask.LayerToName(layer)}");
                    groupObj.transform.SetParent(transform);
                    layerGroups[layer] = groupObj.transform;
                }
                
                obj.transform.SetParent(layerGroups[layer]);
            }
        }
        
        Debug.Log("Objects sorted by layer");
    }
    
    [ContextMenu("Create Prefab Instances Folder")]
    public void CreatePrefabFolder()
    {
        // A new folder is created on every call, even if one with this name already exists.
        GameObject prefabFolder = new GameObject("_Prefab_Instances");
        prefabFolder.transform.SetParent(transform);
        prefabFolder.transform.localPosition = Vector3.zero;
        
        Debug.Log("Created prefab folder");
    }
    
    [ContextMenu("Validate All Colliders")]
    public void ValidateColliders()
    {
        int warnings = 0;
        
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            // Only this object's own colliders are checked, not those of its children.
            Collider[] cols = obj.GetComponents<Collider>();
            
            // Warn about multiple colliders without Rigidbody
            if (cols.Length > 1 && obj.GetComponent<Rigidbody>() == null)
            {
                Debug.LogWarning($"{obj.name} has multiple colliders but no Rigidbody");
                warnings++;
            }
            
            // Check for unnatural trigger colliders
            foreach (Collider col in cols)
            {
                // Each enabled trigger is checked separately, so an object with two such triggers
                // adds two warnings. A non-kinematic Rigidbody is flagged the same way as having
                // none.
                if (col.enabled && col.isTrigger)
                {
                    // Should have at least a kinematic rigidbody or be a specific trigger zone
                    Rigidbody rb = obj.GetComponent<Rigidbody>();
                    if (rb == null || !rb.isKinematic)
                    {
                        Debug.LogWarning($"{obj.name} trigger collider without kinematic rigidbody");
                        warnings++;
                    }
                }
            }
        }
        
        Debug.Log($"Found {warnings} collider issues");
    }
    
    [ContextMenu("Center Camera Height")]
    public void CenterCameraHeight()
    {
        // Find player (has PlayerController)
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            if (obj.GetComponent<PlayerController>() != null)
            {
                // Only a direct child named CameraPivot is found, and only its local Y changes.
                Transform camPivot = obj.transform.Find("CameraPivot");
                if (camPivot != null)
                {
                    Vector3 pos = camPivot.localPosition;
                    pos.y = 1.7f; // Standard eye height
                    camPivot.localPosition = pos;
                }
            }
        }
        
        Debug.Log("Camera heights centered");
    }
    
    [ContextMenu("Debug: Show All Bounds")]
    public void ShowAllBounds()
    {
        Debug.Log("=== OBJECT BOUNDS ===");
        
        // The default Bounds is a placeholder that the first renderer replaces. With no renderers,
        // no total is logged.
        Bounds totalBounds = new Bounds();
        bool hasBounds = false;
        
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            Renderer r = obj.GetComponent<Renderer>();
            if (r != null)
            {
                Bounds bounds = r.bounds;
                Debug.Log($"{obj.name}: {bounds.center}, Size: {bounds.size}");
                
                if (!hasBounds)
                {
                    totalBounds = bounds;
                    hasBounds = true;
                }
                else
                {
                    totalBounds.Encapsulate(bounds);
                }
            }
        }
        
        if (hasBounds)
        {
            Debug.Log($"Total Bounds: Center {totalBounds.center}, Size {totalBounds.size}");
        }
    }
}
