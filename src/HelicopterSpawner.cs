/*
 * Flies a formation of helicopter models along a straight route at intervals, with a rotor sound
 * synthesized in code. Awake disables the component unless flybysEnabled is set, loads the prefab
 * from Resources when none is assigned, destroys scene objects whose names suggest saucers or
 * UFOs, and schedules the first pass. Update waits for nextSpawnTime and calls StartPass, which
 * picks a route, creates a temporary root, clones the formation under it and attaches a looping
 * audio source. UpdatePass then moves that root each frame, spins rotors and shapes volume and
 * pitch, and EndPass destroys the root and sets the next spawn time; passActive, the route
 * endpoints and activeHelicopters carry state between these steps.
 */
using System.Collections.Generic;
using UnityEngine;

public class HelicopterSpawner : MonoBehaviour
{
    public string resourcesPath = "Helicopters/MI24";
    [Header("State")]
    public bool flybysEnabled;

    [Header("Formation")]
    public int formationCount = 3;
    public float spawnInterval = 45f;
    public float initialDelay = 4f;
    public float altitude = 34f;
    public float lateralSpacing = 32f;
    public float columnSpacing = 75f;
    public float speed = 38f;
    public float rotorSpeed = 1440f;
    public float modelScale = 1f;
    public Vector3 modelRotationOffset = Vector3.zero;

    [Header("Audio")]
    public float rotorVolume = 0.78f;
    public float rotorMinDistance = 75f;
    public float rotorMaxDistance = 680f;
    public float rotorPitch = 0.94f;

    [Header("Path")]
    public Vector3 startPoint = new Vector3(-320f, 34f, 220f);
    public Vector3 endPoint = new Vector3(320f, 34f, 220f);
    public Vector3[] routeStarts = new Vector3[]
    {
        new Vector3(-330f, 34f, 260f),
        new Vector3(340f, 34f, 220f),
        new Vector3(-300f, 36f, -230f)
    };
    public Vector3[] routeEnds = new Vector3[]
    {
        new Vector3(340f, 34f, -240f),
        new Vector3(-340f, 34f, -260f),
        new Vector3(320f, 36f, 230f)
    };

    [Header("Asset")]
    public GameObject helicopterPrefab;

    [Header("Map Bounds")]
    public bool useFloorBoundsForRoutes = true;
    public float routePadding = 120f;

    private readonly List<HelicopterUnit> activeHelicopters = new List<HelicopterUnit>();
    private Transform formationRoot;
    private AudioSource audioSource;
    private AudioClip rotorClip;
    private Vector3 currentStart;
    private Vector3 currentEnd;
    private float passStartedAt;
    private float passDuration;
    private float nextSpawnTime;
    /// <summary>
    /// Starts at -1 so the first increment in PickRoute selects route 0.
    /// </summary>
    private int routeIndex = -1;
    /// <summary>
    /// Seconds into the synthesized loop, advanced once per generated sample and kept within 0 to
    /// 1.
    /// </summary>
    private float audioPhase;
    private const int AudioSampleRate = 44100;
    private bool passActive;

    struct HelicopterUnit
    {
        public Transform root;
        public Transform mainRotor;
        public Transform tailRotor;
    }

    void Awake()
    {
        if (!flybysEnabled)
        {
            enabled = false;
            return;
        }

        if (helicopterPrefab == null && !string.IsNullOrWhiteSpace(resourcesPath))
        {
            helicopterPrefab = Resources.Load<GameObject>(resourcesPath);
        }

        RemoveFlyingSaucers();
        nextSpawnTime = Time.time + Mathf.Max(0f, initialDelay);
    }

    void Update()
    {
        if (!flybysEnabled)
            return;

        if (!passActive)
        {
            if (Time.time >= nextSpawnTime)
                StartPass();
        }
        else
        {
            UpdatePass();
        }
    }

    void StartPass()
    {
        if (helicopterPrefab == null)
        {
            Debug.LogWarning("[HelicopterSpawner] MI24 prefab is missing. Expected Resources/Helicopters/MI24.");
            // A missing prefab retries no sooner than 2 seconds later.
            nextSpawnTime = Time.time + Mathf.Max(2f, spawnInterval);
            return;
        }

        // Fixed route endpoints are flattened to the altitude setting whatever height the route
        // data holds; floor routes already fly at altitude above the floor centre.
        if (!PickRoute(out currentStart, out currentEnd))
        {
            currentStart.y = altitude;
            currentEnd.y = altitude;
        }

        Vector3 routeVector = currentEnd - currentStart;
        float routeDistance = routeVector.magnitude;
        // Routes under one unit are skipped and retried, which also keeps LookRotation from
        // receiving a zero direction.
        if (routeDistance < 1f)
        {
            nextSpawnTime = Time.time + Mathf.Max(2f, spawnInterval);
            return;
        }

        // Fixed route 0 runs from (-330,34,260) to (340,34,-240), about 836 units, so at speed 38
        // the pass lasts about 22 seconds; speed is floored at 1.
        passDuration = routeDistance / Mathf.Max(1f, speed);
        passStartedAt = Time.time;
        passActive = true;

        // The root is parented without keeping world position, then placed at the route start in
        // world space.
        formationRoot = new GameObject("MI24_Formation_Pass").transform;
        formationRoot.SetParent(transform, false);
        formationRoot.position = currentStart;
        formationRoot.rotation = Quaternion.LookRotation(routeVector.normalized, Vector3.up);

        BuildFormation();
        BuildAudio();
    }

    void UpdatePass()
    {
        // t is pass progress from 0 to 1; the 0.01 floor keeps the division defined.
        float t = Mathf.Clamp01((Time.time - passStartedAt) / Mathf.Max(0.01f, passDuration));
        Vector3 position = Vector3.Lerp(currentStart, currentEnd, t);
        // Adds a hump that peaks at 2.5 units at t = 0.5 and is zero at both ends.
        position.y += Mathf.Sin(t * Mathf.PI) * 2.5f;

        Vector3 direction = (currentEnd - currentStart).normalized;
        formationRoot.position = position;
        formationRoot.rotation = Quaternion.LookRotation(direction, Vector3.up);

        float rotorDelta = rotorSpeed * Time.deltaTime;
        foreach (HelicopterUnit helicopter in activeHelicopters)
        {
            if (helicopter.mainRotor != null)
                helicopter.mainRotor.Rotate(Vector3.up, rotorDelta, Space.Self);
            if (helicopter.tailRotor != null)
                helicopter.tailRotor.Rotate(Vector3.forward, rotorDelta * 1.45f, Space.Self);
        }

        if (audioSource != null)
        {
            // Volume runs from 14% of rotorVolume at either end to 100% mid-pass (about 0.11 to
            // 0.78 by default), while pitch sweeps from rotorPitch + 0.08 down to rotorPitch -
            // 0.05, 1.02 to 0.89 at 0.94.
            float carry = Mathf.Clamp01(Mathf.Sin(t * Mathf.PI));
            audioSource.volume = rotorVolume * (0.14f + carry * 0.86f);
            audioSource.pitch = rotorPitch + Mathf.Lerp(0.08f, -0.05f, t);
        }

        // Clamping lets t reach exactly 1, so every pass ends.
        if (t >= 1f)
            EndPass();
    }

    void EndPass()
    {
        passActive = false;
        // The cooldown counts from the end of the pass and is at least 5 seconds.
        nextSpawnTime = Time.time + Mathf.Max(5f, spawnInterval);
        activeHelicopters.Clear();

        // The audio source lives on this root, so it is destroyed along with the clones.
        if (formationRoot != null)
            Destroy(formationRoot.gameObject);
    }

    bool PickRoute(out Vector3 routeStart, out Vector3 routeEnd)
    {
        // Floor routes cycle through three diagonals sized from the floor bounds; with x and z
        // extents of 50 and padding 120, along is 220 and across 170, so route 0 goes from center
        // + (-220, altitude, 110.5) to center + (220, altitude, -110.5).
        if (useFloorBoundsForRoutes && SceneFloorUtility.TryGetFloorBounds(out Bounds bounds))
        {
            // routeIndex is shared with the fixed-route branch, so a change of mode continues from
            // the current index.
            routeIndex = (routeIndex + 1) % 3;
            Vector3 center = bounds.center;
            float along = Mathf.Max(220f, bounds.extents.x + routePadding);
            float across = Mathf.Max(160f, bounds.extents.z + routePadding);

            if (routeIndex == 0)
            {
                routeStart = center + new Vector3(-along, altitude, across * 0.65f);
                routeEnd = center + new Vector3(along, altitude, -across * 0.65f);
            }
            else if (routeIndex == 1)
            {
                routeStart = center + new Vector3(along, altitude, across);
                routeEnd = center + new Vector3(-along, altitude, -across);
            }
            else
            {
                routeStart = center + new Vector3(-along * 0.8f, altitude, -across);
                routeEnd = center + new Vector3(along * 0.8f, altitude, across);
            }
            // Returning true keeps y as floor centre plus altitude.
            return true;
        }

        // Only pairs present in both arrays count; mismatched lengths use the shorter.
        int availableRoutes = Mathf.Min(
            routeStarts != null ? routeStarts.Length : 0,
            routeEnds != null ? routeEnds.Length : 0);

        if (availableRoutes <= 0)
        {
            // This fallback leaves routeIndex unchanged.
            routeStart = startPoint;
            routeEnd = endPoint;
            return false;
        }

        // Fixed routes come back with their stored heights and return false, so StartPass sets y
        // to altitude.
        routeIndex = (routeIndex + 1) % availableRoutes;
        routeStart = routeStarts[routeIndex];
        routeEnd = routeEnds[routeIndex];
        return false;
    }

    void BuildFormation()
    {
        // Between 1 and 6 helicopters fly, whatever formationCount holds.
        int count = Mathf.Clamp(formationCount, 1, 6);

        for (int i = 0; i < count; i++)
        {
            // Cloned under the root, so each helicopter follows the root's motion.
            GameObject instance = Instantiate(helicopterPrefab, formationRoot);
            instance.name = "MI24_Column_" + (i + 1);
            instance.transform.localPosition = GetColumnOffset(i);
            instance.transform.localRotation = Quaternion.Euler(modelRotationOffset);
            instance.transform.localScale = Vector3.one * Mathf.Max(0.05f, modelScale);

            // Removes every Collider and Rigidbody in the clone, inactive children included, so
            // the models take no part in physics.
            StripGameplayPhysics(instance);

            activeHelicopters.Add(new HelicopterUnit
            {
                root = instance.transform,
                mainRotor = FindChildContaining(instance.transform, "top_rotor", "mainrotor", "main_rotor"),
                tailRotor = FindChildContaining(instance.transform, "tail_rotor", "tailrotor")
            });
        }
    }

    Vector3 GetColumnOffset(int index)
    {
        float side = 0f;
        if (lateralSpacing > 0.01f && index > 0)
            side = (index % 2 == 0 ? 1f : -1f) * lateralSpacing;

        return new Vector3(side, 0f, -index * Mathf.Max(4f, columnSpacing));
    }

    void StripGameplayPhysics(GameObject helicopter)
    {
        foreach (Collider collider in helicopter.GetComponentsInChildren<Collider>(true))
            Destroy(collider);

        foreach (Rigidbody body in helicopter.GetComponentsInChildren<Rigidbody>(true))
            Destroy(body);
    }

    Transform FindChildContaining(Transform root, params string[] names)
    {
        // The list includes the root itself and inactive children.
        Transform[] children = root.GetComponentsInChildren<Transform>(true);
        foreach (Transform child in children)
        {
            string lower = child.name.ToLowerInvariant();
            foreach (string name in names)
            {
                if (lower.Contains(name))
                    return child;
            }
        }

        return null;
    }

    void BuildAudio()
    {
        if (formationRoot == null)
            return;

        // Attached to the root, so the sound travels with the formation.
        audioSource = formationRoot.gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.loop = true;
        audioSource.spatialBlend = 1f;
        audioSource.dopplerLevel = 0.45f;
        audioSource.rolloffMode = AudioRolloffMode.Linear;
        audioSource.minDistance = Mathf.Max(5f, rotorMinDistance);
        // maxDistance is kept at least 1 above minDistance.
        audioSource.maxDistance = Mathf.Max(audioSource.minDistance + 1f, rotorMaxDistance);
        audioSource.volume = 0f;
        audioSource.pitch = rotorPitch;

        if (rotorClip == null)
        {
            // Built once and reused across passes: a two-second mono clip in streaming mode whose
            // sample data Unity requests through OnAudioRead.
            rotorClip = AudioClip.Create("MI24_Formation_Rotor", AudioSampleRate * 2, 1, AudioSampleRate, true, OnAudioRead);
        }

        audioSource.clip = rotorClip;
        audioSource.Play();
    }

    void OnAudioRead(float[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            // Each term is a sine at a fixed frequency in Hz of phase time; the exponent 0.18
            // flattens popWave toward a square-like pop.
            float blade = Mathf.Sin(audioPhase * Mathf.PI * 2f * 18f);
            float popWave = Mathf.Sin(audioPhase * Mathf.PI * 2f * 12.5f);
            float isolatedPop = Mathf.Sign(popWave) * Mathf.Pow(Mathf.Abs(popWave), 0.18f);
            float turbineHiss = Mathf.Sin(audioPhase * Mathf.PI * 2f * 67f);
            float enginePurr = Mathf.Sin(audioPhase * Mathf.PI * 2f * 4.2f);
            // The weights sum to 0.88, and the 0.58 factor keeps the peak near 0.51.
            data[i] = (blade * 0.38f + isolatedPop * 0.35f + turbineHiss * 0.07f + enginePurr * 0.08f) * 0.58f;
            audioPhase += 1f / AudioSampleRate;
            // Phase wraps every second; only 18 Hz and 67 Hz complete whole cycles in it, so
            // 12.5 Hz and 4.2 Hz have a small step at the wrap.
            if (audioPhase > 1f)
                audioPhase -= 1f;
        }
    }

    void RemoveFlyingSaucers()
    {
        // Searches every Transform in the loaded scenes, inactive ones included, and destroys the
        // whole GameObject of any whose lowercased name contains "saucer" or "ufo".
        Transform[] transforms = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (Transform candidate in transforms)
        {
            if (candidate == null)
                continue;

            string lowerName = candidate.name.ToLowerInvariant();
            if (lowerName.Contains("flyingsaucer") || lowerName.Contains("saucer") || lowerName.Contains("ufo"))
                Destroy(candidate.gameObject);
        }
    }
}
