/*
 * Context-menu tools regroup scene objects under category folders created as children of this
 * object, snap spawn and terrain heights, and report the floor bounds from SceneFloorUtility.
 * OrganizeScene first ensures the six folders exist, then sends each root or direct child of this
 * object to one folder. The folder is chosen by components and name keywords, checked in a fixed
 * priority order.
 */
using UnityEngine;

public class SceneOrganizer : MonoBehaviour
{
    [ContextMenu("Organize Scene")]
    public void OrganizeScene()
    {
        // Create empty parent objects if they don't exist
        Transform env = FindOrCreateEmpty("Environment");
        Transform players = FindOrCreateEmpty("Players");
        Transform items = FindOrCreateEmpty("Items");
        Transform vfx = FindOrCreateEmpty("VFX");
        Transform ui = FindOrCreateEmpty("UI");
        Transform lighting = FindOrCreateEmpty("Lighting");
        
        // Find all root-level objects (except our organized folders)
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            if (obj == this.gameObject) continue; // Skip self
            if (IsOrganizerFolder(obj)) continue; // Skip organizer folders
            
            // Only scene roots and this object's direct children are moved; deeper objects travel
            // with their parents. Objects already inside a folder have that folder as parent and
            // are not re-examined.
            if (obj.transform.parent == null || obj.transform.parent == transform)
            {
                CategorizeObject(obj, env, players, items, vfx, ui, lighting);
            }
        }
        
        Debug.Log("Scene organized successfully!");
    }
    
    /// <summary>
    /// The test is by name alone, so an unrelated root object named, say, "Items" is also left in
    /// place.
    /// </summary>
    bool IsOrganizerFolder(GameObject go)
    {
        string name = go.name;
        return name == "Environment" || name == "Players" || 
               name == "Items" || name == "VFX" || 
               name == "UI" || name == "Lighting";
    }
    
    Transform FindOrCreateEmpty(string name)
    {
        // Transform.Find with a plain name searches only the direct children, so each folder is
        // reused on later runs instead of duplicated.
        Transform t = transform.Find(name);
        if (t != null) return t;
        
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform);
        go.transform.localPosition = Vector3.zero;
        return go.transform;
    }
    
    /// <summary>
    /// The priority is players, then lights, UI, effect names, item names, and finally Environment,
    /// with cameras left in place. "MuzzleFlash_Item" goes to VFX because that test comes before
    /// the item test. SetParent with true keeps world positions.
    /// </summary>
    void CategorizeObject(GameObject go, Transform env, Transform players, 
                         Transform items, Transform vfx, Transform ui, Transform lighting)
    {
        string lowerName = go.name.ToLower();
        
        // Skip self
        if (go == this.gameObject) return;
        
        // Skip cameras
        if (go.GetComponent<Camera>() != null) return;
        
        // Players have PlayerController component
        if (go.GetComponent<PlayerController>() != null || go.GetComponent<PlayerHUD>() != null)
        {
            if (go.transform.parent != players)
                go.transform.SetParent(players, true);
        }
        else if (go.GetComponent<Light>() != null)
        {
            if (go.transform.parent != lighting)
                go.transform.SetParent(lighting, true);
        }
        else if (go.GetComponent<Canvas>() != null || go.GetComponent<UnityEngine.UI.CanvasScaler>() != null)
        {
            if (go.transform.parent != ui)
                go.transform.SetParent(ui, true);
        }
        else if (lowerName.Contains("muzzle") || lowerName.Contains("effect") || 
                 lowerName.Contains("flash") || lowerName.Contains("particle"))
        {
            if (go.transform.parent != vfx)
                go.transform.SetParent(vfx, true);
        }
        else if (lowerName.Contains("item") || lowerName.Contains("pickup") || 
                 lowerName.Contains("ammo"))
        {
            if (go.transform.parent != items)
                go.transform.SetParent(items, true);
        }
        else
        {
            // Default to Environment for things like Terrain, Floor, Spawns, etc
            if (go.transform.parent != env)
                go.transform.SetParent(env, true);
        }
    }
    
    [ContextMenu("Fix All Positions")]
    public void FixAllPositions()
    {
        // Make sure spawn points are at ground level (Y >= 0.5)
        foreach (var t in FindObjectsOfType<Transform>())
        {
            // The name test is case-sensitive. A spawn at y -2 is raised to 0.5, while one at y 3
            // is left alone.
            if (t.name.Contains("Spawn") && t.position.y < 0.5f)
            {
                Vector3 pos = t.position;
                pos.y = 0.5f;
                t.position = pos;
            }
        }
        
        // Make sure terrain is at Y = 0
        Terrain terrain = FindObjectOfType<Terrain>();
        // Only the first Terrain found moves, and no other objects are shifted along with it.
        if (terrain != null)
        {
            Vector3 pos = terrain.transform.position;
            pos.y = 0f;
            terrain.transform.position = pos;
        }
        
        Debug.Log("All positions fixed!");
    }

    [ContextMenu("Check Manual Map Bounds")]
    public void CheckManualMapBounds()
    {
        Bounds bounds;
        // Success may also come from the scene-wide fallbacks in TryGetFloorBounds, not only from
        // an object named flooor.
        if (SceneFloorUtility.TryGetFloorBounds(out bounds))
        {
            Debug.Log($"Manual map bounds from flooor: center={bounds.center}, size={bounds.size}");
        }
        else
        {
            Debug.LogWarning("Manual map bounds not found. Add/save an object named 'flooor'.");
        }
    }
}
