/*
 * Editor context-menu diagnostics scan the active GameObjects in the loaded scenes and write
 * counts, a hierarchy dump and warnings to the Unity console. The actions are independent and
 * share no state beyond the scene. Only OptimizeObjects changes anything: it marks objects as
 * static.
 */
using UnityEngine;

public class SceneAnalyzer : MonoBehaviour
{
    [ContextMenu("Analyze Scene")]
    public void AnalyzeScene()
    {
        Debug.Log("=== SCENE ANALYSIS ===");
        
        // Count objects
        int total = FindObjectsByType<GameObject>(FindObjectsSortMode.None).Length;
        int staticCount = 0;
        int dynamicCount = 0;
        int rendererCount = 0;
        int colliderCount = 0;
        int lightCount = 0;
        
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            if (obj.isStatic) staticCount++;
            else dynamicCount++;
            
            // GetComponent looks only at this object, not its children. Renderer and Collider are
            // base classes, so every 3D renderer or collider kind counts, while Collider2D
            // components do not.
            if (obj.GetComponent<Renderer>() != null) rendererCount++;
            if (obj.GetComponent<Collider>() != null) colliderCount++;
            if (obj.GetComponent<Light>() != null) lightCount++;
        }
        
        Debug.Log($"Total Objects: {total}");
        Debug.Log($"Static: {staticCount}, Dynamic: {dynamicCount}");
        Debug.Log($"Renderers: {rendererCount}, Colliders: {colliderCount}, Lights: {lightCount}");
        
        // Find spawn points
        Transform[] allTransforms = FindObjectsOfType<Transform>();
        int spawnCount = 0;
        foreach (var t in allTransforms)
        {
            if (t.name.Contains("Spawn")) spawnCount++;
        }
        Debug.Log($"Spawn Points: {spawnCount}");
        
        // Check terrain
        Terrain terrain = FindObjectOfType<Terrain>();
        if (terrain != null)
        {
            Debug.Log($"Terrain: {terrain.terrainData.heightmapResolution}x{terrain.terrainData.heightmapResolution}");
        }

        Debug.Log("=== END ANALYSIS ===");
    }
    
    [ContextMenu("Log Scene Graph")]
    public void LogSceneGraph()
    {
        Debug.Log("=== SCENE HIERARCHY ===");
        
        // Find root objects
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            if (obj.transform.parent == null)
            {
                LogGameObjectRecursive(obj, 0);
            }
        }
    }
    
    /// <summary>
    /// Indents with two dashes per level and descends into at most ten children of each node. With
    /// 25 children, the first 10 are logged recursively, then one line reads "... and 15 more" at
    /// the child indent.
    /// </summary>
    void LogGameObjectRecursive(GameObject go, int depth)
    {
        string indent = new string('-', depth * 2);
        int children = go.transform.childCount;
        
        Debug.Log($"{indent}{go.name} ({children} children)");
        
        for (int i = 0; i < Mathf.Min(children, 10); i++)
        {
            LogGameObjectRecursive(go.transform.GetChild(i).gameObject, depth + 1);
        }
        
        if (children > 10)
        {
            Debug.Log($"{new string('-', (depth + 1) * 2)}... and {children - 10} more");
        }
    }
    
    [ContextMenu("Optimize Objects")]
    public void OptimizeObjects()
    {
        int optimized = 0;
        
        // The heuristic needs a Renderer and a Collider on the object itself and no Rigidbody on
        // that same object. Parents are not inspected.
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            // Set static objects that don't move
            Renderer r = obj.GetComponent<Renderer>();
            Collider c = obj.GetComponent<Collider>();
            
            if (r != null && c != null && obj.GetComponent<Rigidbody>() == null)
            {
                // Likely static geometry
                if (!obj.isStatic)
                {
                    obj.isStatic = true;
                    optimized++;
                }
            }
        }
        
        Debug.Log($"Optimized {optimized} objects");
    }
    
    [ContextMenu("Find Performance Issues")]
    public void FindPerformanceIssues()
    {
        Debug.Log("=== PERFORMANCE ANALYSIS ===");
        
        int highPolyMeshes = 0;
        int overdrawObjects = 0;
        int unusedAudioSources = 0;
        
        foreach (var obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            MeshFilter mf = obj.GetComponent<MeshFilter>();
            Renderer r = obj.GetComponent<Renderer>();
            AudioSource aus = obj.GetComponent<AudioSource>();
            
            if (mf != null && mf.sharedMesh != null)
            {
                // The threshold is strict: a mesh of exactly 50000 vertices is not flagged.
                int vertexCount = mf.sharedMesh.vertices.Length;
                if (vertexCount > 50000)
                {
                    Debug.LogWarning($"High poly mesh: {obj.name} ({vertexCount} vertices)");
                    highPolyMeshes++;
                }
            }
            
            // sharedMaterials is read, as Renderer.materials would create material instances on the renderer.
            if (r != null && r.sharedMaterials.Length > 4)
            {
                Debug.LogWarning($"Too many materials: {obj.name} ({r.sharedMaterials.Length} materials)");
                overdrawObjects++;
            }
            
            // Counts only sources that are both disabled and have no clip, and, unlike the checks
            // above, logs no per-object warning.
            if (aus != null && !aus.enabled && aus.clip == null)
            {
                unusedAudioSources++;
            }
        }
        
        Debug.Log($"High Poly Meshes: {highPolyMeshes}");
        Debug.Log($"Overdraw Objects: {overdrawObjects}");
        Debug.Log($"Unused Audio Sources: {unusedAudioSources}");
    }
}
