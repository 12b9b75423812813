/*
 * Builds a procedural map atmosphere once: it sizes everything from the floor bounds or a fixed
 * 360 by 260 fallback, sets linear fog and the camera background, optionally replaces distant
 * mountain strips, spawns drifting cloud quads and starts two looping generated audio clips. Build
 * runs from Start when buildOnStart is set, and its steps must keep their order because fog,
 * mountains and clouds all read mapBounds, which ResolveMapBounds fills first. Once the built flag
 * is set, Update moves the clouds and eases the audio volumes each frame, while OnEnable and
 * OnDisable resume and stop the two sources. The audio read callbacks keep their phases, filter
 * memories and noise states in fields between buffers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Map atmosphere: optional distant mountains outside the playable map, fog-tinted sky, moving
/// clouds, and a low simulated wind/distant rumble loop. Procedural audio keeps the project
/// lightweight while avoiding silence and obvious one-shot ambience.
/// </summary>
[DefaultExecutionOrder(-40)]
public class WorldAtmosphere : MonoBehaviour
{
    /// <summary>
    /// Shared by both clips and by the per-sample phase steps in the read callbacks, so the phases
    /// always advance in seconds whatever this value is.
    /// </summary>
    private const int AudioSampleRate = 44100;

    [Header("Backdrop")]
    public bool buildOnStart = true;
    /// <summary>
    /// Even when this is false, Build still deletes existing scene objects whose names match the
    /// mountain patterns.
    /// </summary>
    public bool buildMountainBackdrop = false;
    public bool useFloorBounds = true;
    /// <summary>
    /// Added to the map half-extents for the near layer; the far layer sits another 95 units out.
    /// </summary>
    public float mountainDistance = 155f;
    public float mountainHeight = 70f;
    /// <summary>
    /// Clamped to 8..80 when a layer is built.
    /// </summary>
    public int mountainSegments = 30;

    [Header("Clouds")]
    public int cloudCount = 14;
    /// <summary>
    /// Each range is x = min, y = max, passed straight to Random.Range; altitude is added above the
    /// top of the map bounds.
    /// </summary>
    public Vector2 cloudSizeRange = new Vector2(42f, 115f);
    public Vector2 cloudAltitudeRange = new Vector2(76f, 118f);
    public Vector2 cloudSpeedRange = new Vector2(1.8f, 4.8f);
    /// <summary>
    /// The y component is dropped and the rest normalized; a near-zero result falls back to +X.
    /// </summary>
    public Vector3 cloudDirection = new Vector3(1f, 0f, 0.34f);

    [Header("Audio")]
    public float windVolume = 0.36f;
    public float distantRumbleVolume = 0.14f;

    private readonly List<CloudUnit> clouds = new List<CloudUnit>();
    private Bounds mapBounds;
    private Transform mountainRoot;
    private Transform cloudRoot;
    private Mesh cloudMesh;
    private Material mountainFarMaterial;
    private Material mountainNearMaterial;
    private Material cloudMaterial;
    private Texture2D cloudTexture;
    private AudioSource windSource;
    private AudioSource rumbleSource;
    private AudioClip windClip;
    private AudioClip rumbleClip;
    /// <summary>
    /// Accumulate once per sample for the whole session; as doubles they keep fine resolution as
    /// they grow.
    /// </summary>
    private double windPhase;
    private double windGustPhase;
    private double windWhistlePhase;
    private double rumblePhase;
    /// <summary>
    /// Separate generator states keep the wind and rumble noise sequences independent of each
    /// other.
    /// </summary>
    private uint windNoiseState = 305441741;
    private uint rumbleNoiseState = 2738958700;
    /// <summary>
    /// One-pole filter memories carried across callback buffers, so filtered noise continues
    /// smoothly from one buffer into the next.
    /// </summary>
    private float windFilter;
    private float windSlowFilter;
    private float rumbleFilter;
    /// <summary>
    /// Set only at the end of Build; guards repeat builds and keeps Update and OnEnable idle until
    /// the scene objects and sources exist.
    /// </summary>
    private bool built;

    /// <summary>
    /// URP shaders use _BaseColor and built-in shaders use _Color, so SetMaterialColor writes
    /// whichever the material has.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// Reuses any existing instance, inactive ones included, so a disabled atmosphere is not
    /// duplicated; a new one builds itself on Start because buildOnStart defaults to true.
    /// </summary>
    public static WorldAtmosphere EnsureExists()
    {
        // Headless builds have no graphics device, so there is no atmosphere to look up.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return null;
        }

        WorldAtmosphere atmosphere = UnityEngine.Object.FindAnyObjectByType<WorldAtmosphere>(FindObjectsInactive.Include);
        return atmosphere != null ? atmosphere : new GameObject("WorldAtmosphere").AddComponent<WorldAtmosphere>();
    }

    private void Start()
    {
        // With buildOnStart off, nothing is created until another caller invokes Build.
        if (buildOnStart)
        {
            Build();
        }
    }

    private void OnEnable()
    {
        // On the first enable built is still false, so nothing plays here; BuildAmbienceAudio
        // starts playback itself. Later re-enables resume both loops.
        if (built)
        {
            PlayAmbience();
        }
    }

    private void OnDisable()
    {
        // The callback phases and filter fields are not reset here, so replay continues the
        // generated sequence.
        StopAmbience();
    }

    private void Update()
    {
        // Before Build the cloud list is empty and both sources are null.
        if (!built)
        {
            return;
        }

        UpdateClouds();
        UpdateAmbienceLevels();
    }

    public void Build()
    {
        if (built)
        {
            return;
        }

        ResolveMapBounds();
        ConfigureSkyAndFog();
        // Removal must run before BuildMountains: the new root name contains "distant_mountains"
        // and its sides start with "Mountains_", so searching afterwards would delete the fresh
        // backdrop too.
        RemoveExistingMountains();
        if (buildMountainBackdrop)
        {
            BuildMountains();
        }
        BuildClouds();
        BuildAmbienceAudio();
        built = true;
    }

    private void RemoveExistingMountains()
    {
        // Searches every transform in loaded scenes, inactive ones included.
        Transform[] transforms = UnityEngine.Object.FindObjectsOfType<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform candidate = transforms[i];
            // In edit mode DestroyImmediate on a matching parent also destroys its children, which
            // later entries in this array may be, so those now compare equal to null.
            if (candidate == null)
            {
                continue;
            }

            string lowerName = candidate.name.ToLowerInvariant();
            // For example "Mountains_Near_North" lowercases to "mountains_near_north" and matches
            // StartsWith, while "Distant_Mountains_Backdrop" matches Contains.
            if (lowerName.Contains("distant_mountains") || lowerName.StartsWith("mountains_"))
            {
                // Destroy is deferred to the end of the frame and works only in play mode, so edit
                // mode needs DestroyImmediate.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(candidate.gameObject);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(candidate.gameObject);
                }
            }
        }

        // Any earlier root was just destroyed by the search above.
        mountainRoot = null;
    }

    private void ResolveMapBounds()
    {
        Bounds floorBounds;
        if (useFloorBounds && SceneFloorUtility.TryGetFloorBounds(out floorBounds))
        {
            mapBounds = floorBounds;
            return;
        }

        // Fallback is centered on the origin with half-extents 180 by 130 and a height of one
        // unit.
        mapBounds = new Bounds(Vector3.zero, new Vector3(360f, 1f, 260f));
    }

    private void ConfigureSkyAndFog()
    {
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogColor = new Color(0.55f, 0.65f, 0.70f, 1f);

        // Fog scales with the larger half-extent but never drops below fixed minimums. With the
        // fallback bounds the span is 180, so start is max(105, 99) = 105 and end is max(420, 369)
        // = 420; with a span of 300, start is 165 and end is 615.
        float mapSpan = Mathf.Max(mapBounds.extents.x, mapBounds.extents.z);
        RenderSettings.fogStartDistance = Mathf.Max(105f, mapSpan * 0.55f);
        RenderSettings.fogEndDistance = Mathf.Max(420f, mapSpan * 2.05f);

        // Only the background color is set, and only when a camera is tagged main.
        Camera main = Camera.main;
        if (main != null)
        {
            main.backgroundColor = new Color(0.50f, 0.64f, 0.72f, 1f);
        }
    }

    private void BuildMountains()
    {
        mountainRoot = new GameObject("Distant_Mountains_Backdrop").transform;
        mountainRoot.SetParent(transform, false);

        mountainFarMaterial = CreateOpaqueMaterial("Atmosphere_MountainFar", new Color(0.13f, 0.17f, 0.18f, 1f));
        mountainNearMaterial = CreateOpaqueMaterial("Atmosphere_MountainNear", new Color(0.24f, 0.29f, 0.29f, 1f));

        // Strip bases sit 10 units below the lowest point of the map bounds.
        float baseY = mapBounds.min.y - 10f;
        // With the fallback bounds and distance 155 the far ring has half-sizes 430 by 380 and the
        // near ring 335 by 285, so the far ring sits 95 units outside the near one on each side.
        float halfXFar = Mathf.Max(220f, mapBounds.extents.x + mountainDistance + 95f);
        float halfZFar = Mathf.Max(180f, mapBounds.extents.z + mountainDistance + 95f);
        float halfXNear = Mathf.Max(180f, mapBounds.extents.x + mountainDistance);
        float halfZNear = Mathf.Max(150f, mapBounds.extents.z + mountainDistance);

        // Different noise offsets give the two rings unrelated skylines; the far ring is slightly
        // lower and shorter than the near one.
        BuildMountainLayer("Far", halfXFar, halfZFar, baseY - 5f, mountainHeight * 0.95f, mountainFarMaterial, 1.3f);
        BuildMountainLayer("Near", halfXNear, halfZNear, baseY, mountainHeight * 1.15f, mountainNearMaterial, 7.1f);
    }

    private void BuildMountainLayer(string layerName, float halfX, float halfZ, float baseY, float height, Material material, float noiseOffset)
    {
        Vector3 center = mapBounds.center;
        int segments = Mathf.Clamp(mountainSegments, 8, 80);

        // The four sides walk the rectangle corner to corner (north, east, south, west in the loop
        // order), and each side gets its own noise offset, 13.7 apart.
        BuildMountainSide(layerName + "_North", new Vector3(center.x - halfX, baseY, center.z + halfZ), new Vector3(center.x + halfX, baseY, center.z + halfZ), segments, baseY, height, material, noiseOffset);
        BuildMountainSide(layerName + "_South", new Vector3(center.x + halfX, baseY, center.z - halfZ), new Vector3(center.x - halfX, baseY, center.z - halfZ), segments, baseY, height, material, noiseOffset + 13.7f);
        BuildMountainSide(layerName + "_East", new Vector3(center.x + halfX, baseY, center.z + halfZ), new Vector3(center.x + halfX, baseY, center.z - halfZ), segments, baseY, height, material, noiseOffset + 27.4f);
        BuildMountainSide(layerName + "_West", new Vector3(center.x - halfX, baseY, center.z - halfZ), new Vector3(center.x - halfX, baseY, center.z + halfZ), segments, baseY, height, material, noiseOffset + 41.1f);
    }

    private void BuildMountainSide(string name, Vector3 start, Vector3 end, int segments, float baseY, float height, Material material, float noiseOffset)
    {
        GameObject side = new GameObject("Mountains_" + name);
        side.transform.SetParent(mountainRoot, false);

        // Two vertices per column, bottom at even indices and top at odd ones; 30 segments give 62
        // vertices and 360 indices, 12 per segment for two quads of opposite winding.
        Vector3[] vertices = new Vector3[(segments + 1) * 2];
        Vector2[] uvs = new Vector2[vertices.Length];
        int[] triangles = new int[segments * 12];

        for (int i = 0; i <= segments; i++)
        {
            float t = i / (float)segments;
            Vector3 planXZ = Vector3.Lerp(start, end, t);
            // broad varies slowly (0.18 per column) and crest quickly (0.73 per column); every
            // seventh column, column 0 included, gets a 0.18 spur. With broad = crest = 0.5 and no
            // spur the blend is 0.53, so topY = baseY + 0.7415 * height; the top never falls below
            // 45% of height.
            float broad = Mathf.PerlinNoise(noiseOffset + i * 0.18f, 0.37f);
            float crest = Mathf.PerlinNoise(noiseOffset * 0.41f + i * 0.73f, 2.14f);
            float spur = i % 7 == 0 ? 0.18f : 0f;
            float topY = baseY + Mathf.Lerp(height * 0.45f, height, Mathf.Clamp01(broad * 0.78f + crest * 0.28f + spur));

            // start and end carry y = baseY, so the lerped point is already the bottom vertex.
            vertices[i * 2] = planXZ;
            vertices[i * 2 + 1] = new Vector3(planXZ.x, topY, planXZ.z);
            uvs[i * 2] = new Vector2(t, 0f);
            uvs[i * 2 + 1] = new Vector2(t, 1f);
        }

        for (int i = 0; i < segments; i++)
        {
            int bottomA = i * 2;
            int topA = bottomA + 1;
            int bottomB = (i + 1) * 2;
            int topB = bottomB + 1;
            int tri = i * 12;

            // First quad uses one winding; the next six indices repeat it in reverse.
            triangles[tri] = bottomA;
            triangles[tri + 1] = topA;
            triangles[tri + 2] = topB;
            triangles[tri + 3] = bottomA;
            triangles[tri + 4] = topB;
            triangles[tri + 5] = bottomB;

            // Double-sided strip so the single backdrop face is visible from either side of the map.
            triangles[tri + 6] = bottomA;
            triangles[tri + 7] = topB;
            triangles[tri + 8] = topA;
            triangles[tri + 9] = bottomA;
            triangles[tri + 10] = bottomB;
            triangles[tri + 11] = topB;
        }

        Mesh mesh = new Mesh();
        mesh.name = "Mesh_" + name;
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();

        MeshFilter filter = side.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        MeshRenderer renderer = side.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // Keeps dynamic occlusion culling from hiding the backdrop.
        renderer.allowOcclusionWhenDynamic = false;
    }

    private void BuildClouds()
    {
        cloudRoot = new GameObject("Moving_Clouds").transform;
        cloudRoot.SetParent(transform, false);

        // Texture, material and mesh are created once and shared by every cloud; clouds differ
        // only in transform, speed and spin.
        cloudTexture = CreateCloudTexture();
        cloudMaterial = CreateTransparentMaterial("Atmosphere_MovingClouds", new Color(1f, 1f, 1f, 0.60f), cloudTexture);
        cloudMesh = CreateCloudMesh();

        Vector3 direction = cloudDirection;
        direction.y = 0f;
        // A squared-length threshold of 0.01 means a horizontal length under 0.1.
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = Vector3.right;
        }
        direction.Normalize();

        // The global generator is saved, seeded with a fixed value so the cloud layout repeats
        // every run, and restored afterwards so other UnityEngine.Random users are not tied to
        // that seed.
        UnityEngine.Random.State previousRandom = UnityEngine.Random.state;
        UnityEngine.Random.InitState(21947);

        // spawnMargin = max(115, 0.55 * span) never exceeds the wrap margin of max(125, 0.65 *
        // span), so every cloud starts inside the wrap area; with the fallback bounds it is 115.
        float spawnMargin = Mathf.Max(115f, Mathf.Max(mapBounds.extents.x, mapBounds.extents.z) * 0.55f);
        int count = Mathf.Clamp(cloudCount, 4, 32);
        for (int i = 0; i < count; i++)
        {
            GameObject cloudObject = new GameObject("Cloud_Moving_" + (i + 1).ToString());
            cloudObject.transform.SetParent(cloudRoot, false);

            MeshFilter filter = cloudObject.AddComponent<MeshFilter>();
            filter.sharedMesh = cloudMesh;
            MeshRenderer renderer = cloudObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = cloudMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.allowOcclusionWhenDynamic = false;

            // The mesh is a one-unit quad, so scale equals size in world units; depth is 34% to
            // 62% of width.
            float width = UnityEngine.Random.Range(cloudSizeRange.x, cloudSizeRange.y);
            float depth = width * UnityEngine.Random.Range(0.34f, 0.62f);
            Vector3 position = new Vector3(
                UnityEngine.Random.Range(mapBounds.min.x - spawnMargin, mapBounds.max.x + spawnMargin),
                mapBounds.max.y + UnityEngine.Random.Range(cloudAltitudeRange.x, cloudAltitudeRange.y),
                UnityEngine.Random.Range(mapBounds.min.z - spawnMargin, mapBounds.max.z + spawnMargin));

            cloudObject.transform.position = position;
            // Yaw is only visual: all clouds move along the same direction, differing only in
            // speed.
            cloudObject.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            cloudObject.transform.localScale = new Vector3(width, 1f, depth);

            clouds.Add(new CloudUnit
            {
                transform = cloudObject.transform,
                velocity = direction * UnityEngine.Random.Range(cloudSpeedRange.x, cloudSpeedRange.y),
                spinSpeed = UnityEngine.Random.Range(-0.35f, 0.35f)
            });
        }

        UnityEngine.Random.state = previousRandom;
    }

    /// <summary>
    /// Alpha mask made from seven overlapping soft discs, thresholded and faded to zero at the
    /// borders.
    /// </summary>
    private Texture2D CreateCloudTexture()
    {
        const int resolution = 128;
        Texture2D texture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
        texture.name = "Procedural_Cloud_SoftMask";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        Vector2[] centers =
        {
            new Vector2(0.24f, 0.50f),
            new Vector2(0.38f, 0.58f),
            new Vector2(0.53f, 0.49f),
            new Vector2(0.68f, 0.55f),
            new Vector2(0.78f, 0.46f),
            new Vector2(0.45f, 0.42f),
            new Vector2(0.58f, 0.64f)
        };
        float[] radii = { 0.18f, 0.22f, 0.25f, 0.20f, 0.17f, 0.16f, 0.15f };
        Color[] pixels = new Color[resolution * resolution];

        for (int y = 0; y < resolution; y++)
        {
            for (int x = 0; x < resolution; x++)
            {
                // Samples at pixel centers.
                Vector2 uv = new Vector2((x + 0.5f) / resolution, (y + 0.5f) / resolution);
                float density = 0f;

                for (int i = 0; i < centers.Length; i++)
                {
                    float distance = Vector2.Distance(uv, centers[i]);
                    // Linear falloff from 1 at a disc center to 0 at its radius, squared for a
                    // softer edge; the weights fall from 1.15 for the first disc to 0.82 for the
                    // last.
                    float falloff = Mathf.Clamp01(1f - distance / radii[i]);
                    density += falloff * falloff * (1.15f - i * 0.055f);
                }

                // Each SmoothStep fades alpha to zero within 0.18 of a border, so with clamp
                // wrapping the quad outline never shows.
                float edgeX = Mathf.SmoothStep(0f, 0.18f, uv.x) * Mathf.SmoothStep(0f, 0.18f, 1f - uv.x);
                float edgeY = Mathf.SmoothStep(0f, 0.18f, uv.y) * Mathf.SmoothStep(0f, 0.18f, 1f - uv.y);
                // Density 0.28 maps to 0 and 1.08 or more to 1; the center of the third disc alone
                // (weight 1.04) gives (1.04 - 0.28) * 1.25 = 0.95.
                float alpha = Mathf.Clamp01((density - 0.28f) * 1.25f) * edgeX * edgeY;

                pixels[y * resolution + x] = new Color(0.86f, 0.91f, 0.93f, alpha * 0.62f);
            }
        }

        texture.SetPixels(pixels);
        // No mipmap update, and the CPU copy is released, so the pixels cannot be read back
        // afterwards.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Unit quad in the XZ plane centered on the origin, with both windings so it shows from below
    /// and above.
    /// </summary>
    private Mesh CreateCloudMesh()
    {
        Mesh mesh = new Mesh();
        mesh.name = "Mesh_DoubleSided_Cloud";
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, 0f, -0.5f),
            new Vector3(0.5f, 0f, -0.5f),
            new Vector3(0.5f, 0f, 0.5f),
            new Vector3(-0.5f, 0f, 0.5f)
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f),
            new Vector2(1f, 0f),
            new Vector2(1f, 1f),
            new Vector2(0f, 1f)
        };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    private void BuildAmbienceAudio()
    {
        Transform root = new GameObject("Map_Ambience_Audio").transform;
        root.SetParent(transform, false);

        // Streamed mono clips of 4 s and 5 s; Unity pulls samples from the callbacks as it plays,
        // and since they generate from running fields the loop point does not replay identical
        // audio.
        windClip = AudioClip.Create("Procedural_Map_Wind", AudioSampleRate * 4, 1, AudioSampleRate, true, OnWindAudioRead);
        rumbleClip = AudioClip.Create("Procedural_Distant_Map_Rumble", AudioSampleRate * 5, 1, AudioSampleRate, true, OnRumbleAudioRead);

        windSource = CreateLooping2DSource(root, "Wind_Ambience", windClip, windVolume);
        rumbleSource = CreateLooping2DSource(root, "Distant_Rumble_Ambience", rumbleClip, distantRumbleVolume);
        PlayAmbience();
    }

    /// <summary>
    /// spatialBlend 0 makes the source's position irrelevant; playOnAwake is off so playback starts
    /// only through PlayAmbience.
    /// </summary>
    private AudioSource CreateLooping2DSource(Transform parent, string name, AudioClip clip, float volume)
    {
        GameObject source = new GameObject(name);
        source.transform.SetParent(parent, false);
        AudioSource audioSource = source.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.loop = true;
        audioSource.spatialBlend = 0f;
        audioSource.dopplerLevel = 0f;
        audioSource.volume = Mathf.Clamp01(volume);
        audioSource.clip = clip;
        return audioSource;
    }

    /// <summary>
    /// isPlaying checks keep an already running loop from restarting.
    /// </summary>
    private void PlayAmbience()
    {
        if (windSource != null && !windSource.isPlaying)
        {
            windSource.Play();
        }

        if (rumbleSource != null && !rumbleSource.isPlaying)
        {
            rumbleSource.Play();
        }
    }

    private void StopAmbience()
    {
        if (windSource != null)
        {
            windSource.Stop();
        }

        if (rumbleSource != null)
        {
            rumbleSource.Stop();
        }
    }

    private void UpdateClouds()
    {
        float dt = Time.deltaTime;
        // Same form as spawnMargin but larger; with the fallback bounds it is 125, so clouds wrap
        // at x = ±305 and z = ±255.
        float wrapMargin = Mathf.Max(125f, Mathf.Max(mapBounds.extents.x, mapBounds.extents.z) * 0.65f);
        float minX = mapBounds.min.x - wrapMargin;
        float maxX = mapBounds.max.x + wrapMargin;
        float minZ = mapBounds.min.z - wrapMargin;
        float maxZ = mapBounds.max.z + wrapMargin;

        for (int i = 0; i < clouds.Count; i++)
        {
            CloudUnit cloud = clouds[i];
            if (cloud.transform == null)
            {
                continue;
            }

            Vector3 position = cloud.transform.position + cloud.velocity * dt;
            // Each axis wraps independently, moving a cloud that leaves one side to the opposite
            // edge so the set keeps circulating.
            if (position.x > maxX)
            {
                position.x = minX;
            }
            else if (position.x < minX)
            {
                position.x = maxX;
            }

            if (position.z > maxZ)
            {
                position.z = minZ;
            }
            else if (position.z < minZ)
            {
                position.z = maxZ;
            }

            cloud.transform.position = position;
            // spinSpeed is in degrees per second about world Y, at most 0.35 either way.
            cloud.transform.Rotate(0f, cloud.spinSpeed * dt, 0f, Space.World);
        }
    }

    private void UpdateAmbienceLevels()
    {
        // gust swings 0..1 with a period of about 83.8 s, so the wind target spans 0.82 to 1.18
        // times windVolume (0.295 to 0.425 at 0.36). A lerp factor of dt * 0.55, about 0.009 per
        // frame at 60 fps, smooths both this swing and inspector changes.
        float gust = 0.5f + Mathf.Sin(Time.time * 0.075f) * 0.5f;
        if (windSource != null)
        {
            windSource.volume = Mathf.Lerp(windSource.volume, Mathf.Clamp01(windVolume * (0.82f + gust * 0.36f)), Time.deltaTime * 0.55f);
        }

        if (rumbleSource != null)
        {
            // Eases toward a fixed level, so the rumble only changes when distantRumbleVolume
            // does.
            rumbleSource.volume = Mathf.Lerp(rumbleSource.volume, Mathf.Clamp01(distantRumbleVolume), Time.deltaTime * 0.30f);
        }
    }

    private void OnWindAudioRead(float[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            float white = NextNoise(ref windNoiseState);
            // windFilter takes 1.5% of new noise each sample, a low-pass that turns white noise
            // into a rush; windSlowFilter smooths that again at 0.08% for a slower swell.
            windFilter = windFilter * 0.985f + white * 0.015f;
            windSlowFilter = windSlowFilter * 0.9992f + windFilter * 0.0008f;

            // Multiplier between 0.36 and 1.0, built from two sines with periods of about 18.2 s
            // and 58.8 s.
            double gust = 0.68 + Math.Sin(windGustPhase * Math.PI * 2 * 0.055) * 0.22 + Math.Sin(windGustPhase * Math.PI * 2 * 0.017) * 0.10;
            // Whistle pitch wanders between 410 and 630 Hz over about 5.3 s, at a low amplitude of
            // 0.018.
            double tone = 520.0 + Math.Sin(windPhase * Math.PI * 2 * 0.19) * 110.0;
            double tonal = Math.Sin(windWhistlePhase * Math.PI * 2) * 0.018;
            data[i] = (float)((windFilter * 0.46f + windSlowFilter * 0.68f + tonal) * gust * 0.38);

            // Both phases advance in seconds, one sample per step, so the sine frequencies above
            // are in hertz; the whistle phase advances in cycles of the current tone.
            windPhase += 1.0 / AudioSampleRate;
            windGustPhase += 1.0 / AudioSampleRate;
            windWhistlePhase += tone / AudioSampleRate;
        }
    }

    private void OnRumbleAudioRead(float[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            float white = NextNoise(ref rumbleNoiseState);
            // A slower low-pass than the wind (0.3% per sample) gives darker noise under a 34 Hz
            // hum and a 7 Hz wobble.
            rumbleFilter = rumbleFilter * 0.997f + white * 0.003f;

            double hum = Math.Sin(rumblePhase * Math.PI * 2 * 34.0) * 0.055;
            double texture = Math.Sin(rumblePhase * Math.PI * 2 * 7.0) * 0.025;
            data[i] = (float)(rumbleFilter * 0.22f + hum + texture);
            rumblePhase += 1.0 / AudioSampleRate;
        }
    }

    private float NextNoise(ref uint state)
    {
        // Linear congruential step; unchecked uint arithmetic wraps modulo 2^32.
        state = unchecked(state * 1664525u + 1013904223u);
        // The top 24 bits (0..16777215) scale to 0..1 and then to -1..1, so 0 gives -1 and
        // 16777215 gives +1.
        return ((state >> 8) / 16777215f) * 2f - 1f;
    }

    private Material CreateOpaqueMaterial(string name, Color color)
    {
        // Shader.Find returns null for shaders missing from the build, so the lookup falls back
        // from URP Lit to built-in Standard to legacy Diffuse.
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }
        if (shader == null)
        {
            shader = Shader.Find("Diffuse");
        }

        Material material = new Material(shader);
        material.name = name;
        SetMaterialColor(material, color);
        return material;
    }

    private Material CreateTransparentMaterial(string name, Color color, Texture2D texture)
    {
        Shader shader = Shader.Find("Unlit/Transparent");
        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }
        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }

        Material material = new Material(shader);
        material.name = name;
        material.mainTexture = texture;
        SetMaterialColor(material, color);
        // Transparent queue draws clouds after opaque geometry.
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        // Blend and depth-write properties exist only on some shaders, so each is set only where
        // present; the keyword matters only to shaders that declare it.
        if (material.HasProperty("_SrcBlend"))
        {
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }
        if (material.HasProperty("_DstBlend"))
        {
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }
        if (material.HasProperty("_ZWrite"))
        {
            material.SetInt("_ZWrite", 0);
        }
        material.EnableKeyword("_ALPHABLEND_ON");
        return material;
    }

    private void SetMaterialColor(Material material, Color color)
    {
        if (material.HasProperty(BaseColorId))
        {
            material.SetColor(BaseColorId, color);
        }
        if (material.HasProperty(ColorId))
        {
            material.SetColor(ColorId, color);
        }
    }

    /// <summary>
    /// Velocity and spin are fixed at build time; UpdateClouds only reads them and moves the
    /// transform.
    /// </summary>
    private class CloudUnit
    {
        public Transform transform;
        public Vector3 velocity;
        public float spinSpeed;
    }
}
