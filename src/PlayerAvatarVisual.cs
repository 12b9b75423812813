/*
 * Gives a networked player a visible body by loading an avatar prefab from Resources, or building
 * a primitive soldier if the load fails. The avatar's gameplay components are stripped, it is
 * scaled to the CharacterController's height, and it is moved so it stands on the player's origin.
 * Each frame it hides any other child renderer whose name suggests a capsule or cube placeholder.
 * It also hides the avatar on the local player while hideLocalAvatar is set. The cached avatar
 * renderers and the materials it creates are shared state between setup, the per-frame checks and
 * OnDestroy.
 */
using Mirror;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerAvatarVisual : MonoBehaviour
{
    [Header("Avatar")]
    public string resourcesAvatarPath = "PlayerAvatar/SurvivalistAvatar";
    public Vector3 avatarLocalEuler = Vector3.zero;
    public float targetHeightMultiplier = 0.96f;
    public bool hideLocalAvatar = true;
    public bool hidePlaceholderRenderers = true;

    private GameObject avatarInstance;
    private Renderer[] avatarRenderers;
    private NetworkIdentity identity;
    private CharacterController characterController;
    private readonly System.Collections.Generic.List<Material> runtimeMaterials = new System.Collections.Generic.List<Material>();

    /// <summary>
    /// Components are looked up before EnsureAvatar because FitAvatarToController reads the
    /// CharacterController and RefreshVisibility reads the identity.
    /// </summary>
    private void Awake()
    {
        identity = GetComponent<NetworkIdentity>();
        characterController = GetComponent<CharacterController>();
        EnsureAvatar();
        HidePlaceholderRenderers();
        RefreshVisibility();
    }

    /// <summary>
    /// Local-player status is checked again here and in LateUpdate, because the result seen during
    /// Awake may differ once networking has set up the identity.
    /// </summary>
    private void Start()
    {
        RefreshVisibility();
    }

    /// <summary>
    /// Runs every frame, so placeholder renderers added or re-enabled after Awake are hidden again.
    /// </summary>
    private void LateUpdate()
    {
        if (hidePlaceholderRenderers)
        {
            HidePlaceholderRenderers();
        }

        RefreshVisibility();
    }

    private void OnDestroy()
    {
        // The fallback avatar's materials go with the player.
        foreach (Material material in runtimeMaterials)
        {
            Destroy(material);
        }
    }

    /// <summary>
    /// Idempotent: once an avatar exists, later calls do nothing. Renderers are cached only after
    /// fitting, and they include inactive children so RefreshVisibility controls all of them.
    /// </summary>
    private void EnsureAvatar()
    {
        if (avatarInstance != null)
        {
            return;
        }

        GameObject prefab = Resources.Load<GameObject>(resourcesAvatarPath);
        if (prefab != null)
        {
            avatarInstance = Instantiate(prefab, transform);
            avatarInstance.name = "SurvivalistAvatar_Runtime";
        }
        else
        {
            avatarInstance = BuildFallbackAvatar();
        }

        avatarInstance.transform.localRotation = Quaternion.Euler(avatarLocalEuler);
        StripAvatarComponents();
        FitAvatarToController();
        avatarRenderers = avatarInstance.GetComponentsInChildren<Renderer>(true);
    }

    /// <summary>
    /// Part positions are local to the player root, so the figure stands on its origin before
    /// fitting.
    /// </summary>
    private GameObject BuildFallbackAvatar()
    {
        GameObject root = new GameObject("FallbackSoldierAvatar_Runtime");
        root.transform.SetParent(transform, false);

        Material bodyMat = CreateMaterial("FallbackSoldier_Body", new Color(0.14f, 0.18f, 0.15f, 1f));
        Material gearMat = CreateMaterial("FallbackSoldier_Gear", new Color(0.05f, 0.06f, 0.055f, 1f));
        Material skinMat = CreateMaterial("FallbackSoldier_Skin", new Color(0.58f, 0.43f, 0.31f, 1f));

        CreatePrimitive(root.transform, PrimitiveType.Capsule, "Body", new Vector3(0, 0.48f, 0), new Vector3(0.26f, 0.46f, 0.26f), bodyMat);
        CreatePrimitive(root.transform, PrimitiveType.Sphere, "Head", new Vector3(0, 1.02f, 0), new Vector3(0.2f, 0.2f, 0.2f), skinMat);
        CreatePrimitive(root.transform, PrimitiveType.Cube, "Vest", new Vector3(0, 0.6f, 0.02f), new Vector3(0.34f, 0.35f, 0.12f), gearMat);
        CreatePrimitive(root.transform, PrimitiveType.Cube, "Backpack", new Vector3(0, 0.61f, -0.11f), new Vector3(0.28f, 0.38f, 0.13f), gearMat);
        return root;
    }

    /// <summary>
    /// Tries the built-in Standard shader first, then URP Lit. Both colour properties are written
    /// when present, since each pipeline reads a different one. Each material is recorded so
    /// OnDestroy can free it.
    /// </summary>
    private Material CreateMaterial(string name, Color color)
    {
        Shader shader = Shader.Find("Standard");
        if (shader == null)
        {
            shader = Shader.Find("Universal Render Pipeline/Lit");
        }

        Material material = new Material(shader);
        material.name = name;
        runtimeMaterials.Add(material);
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }
        return material;
    }

    /// <summary>
    /// The collider that CreatePrimitive adds is removed so the visual parts add no physics shapes
    /// to the player. Assigning sharedMaterial reuses the given material instead of creating a
    /// per-renderer copy.
    /// </summary>
    private void CreatePrimitive(Transform parent, PrimitiveType type, string name, Vector3 localPosition, Vector3 localScale, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(type);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;

        Collider collider = part.GetComponent<Collider>();
        if (collider != null)
        {
            Object.Destroy(collider);
        }

        Renderer renderer = part.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = material;
        }
    }

    /// <summary>
    /// Removes scripts, physics, audio, cameras and listeners from the avatar so only its visuals
    /// remain. Animators are kept but have root motion turned off, so animation cannot move the
    /// avatar's transform.
    /// </summary>
    private void StripAvatarComponents()
    {
        foreach (MonoBehaviour behaviour in avatarInstance.GetComponentsInChildren<MonoBehaviour>(true))
        {
            Destroy(behaviour);
        }

        Collider[] colliders = avatarInstance.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Destroy(colliders[i]);
        }

        Rigidbody[] bodies = avatarInstance.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < bodies.Length; i++)
        {
            Destroy(bodies[i]);
        }

        AudioSource[] sources = avatarInstance.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < sources.Length; i++)
        {
            Destroy(sources[i]);
        }

        Camera[] cameras = avatarInstance.GetComponentsInChildren<Camera>(true);
        for (int i = 0; i < cameras.Length; i++)
        {
            Destroy(cameras[i]);
        }

        AudioListener[] listeners = avatarInstance.GetComponentsInChildren<AudioListener>(true);
        for (int i = 0; i < listeners.Length; i++)
        {
            Destroy(listeners[i]);
        }

        Animator[] animators = avatarInstance.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++)
        {
            animators[i].applyRootMotion = false;
        }
    }

    /// <summary>
    /// Position and scale are reset first so the measurement reflects the unscaled avatar. Example:
    /// for the fallback figure, bounds run from about 0.02 to 1.12, a height of 1.1. With a
    /// controller height of 2 and a multiplier of 0.96, the target is 1.92 and the scale is about
    /// 1.75. Without a controller, a fixed 1.72 is used and the multiplier is ignored.
    /// </summary>
    private void FitAvatarToController()
    {
        avatarInstance.transform.localPosition = Vector3.zero;
        avatarInstance.transform.localScale = Vector3.one;

        Bounds bounds;
        // Zero-height or renderer-less avatars are left at unit scale to avoid dividing by a
        // near-zero height.
        if (!TryGetAvatarBounds(out bounds) || bounds.size.y <= 0.01f)
        {
            return;
        }

        float desiredHeight = characterController != null ? characterController.height * Mathf.Max(0.1f, targetHeightMultiplier) : 1.72f;
        float scale = Mathf.Clamp(desiredHeight / bounds.size.y, 0.02f, 3f);
        avatarInstance.transform.localScale = Vector3.one * scale;

        Bounds fittedBounds;
        // After scaling, bounds are measured again, and the avatar is shifted so its lowest point
        // sits at the player's origin height, centred on it in X and Z.
        if (TryGetAvatarBounds(out fittedBounds))
        {
            Vector3 correction = new Vector3(
                transform.position.x - fittedBounds.center.x,
                transform.position.y - fittedBounds.min.y,
                transform.position.z - fittedBounds.center.z
            );
            avatarInstance.transform.position += correction;
        }
    }

    /// <summary>
    /// Returns the union of the world-space bounds of all renderers, including inactive ones. It
    /// reports false when none exist, leaving a zero-size box at the avatar's position.
    /// </summary>
    private bool TryGetAvatarBounds(out Bounds bounds)
    {
        Renderer[] renderers = avatarInstance.GetComponentsInChildren<Renderer>(true);
        bounds = new Bounds(avatarInstance.transform.position, Vector3.zero);
        bool found = false;
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null)
            {
                continue;
            }
            if (!found)
            {
                bounds = renderers[i].bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
        }
        return found;
    }

    /// <summary>
    /// Matching is case-insensitive on both the renderer's own name and its parent's name, so a
    /// renderer named "Capsule" or one under a "PlaceholderCube" is hidden. Anything inside the
    /// avatar is skipped.
    /// </summary>
    private void HidePlaceholderRenderers()
    {
        if (!hidePlaceholderRenderers)
        {
            return;
        }

        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }
            if (avatarInstance != null && renderer.transform.IsChildOf(avatarInstance.transform))
            {
                continue;
            }

            string objectName = renderer.name.ToLowerInvariant();
            string parentName = renderer.transform.parent != null ? renderer.transform.parent.name.ToLowerInvariant() : "";
            if (objectName.Contains("capsule") || objectName.Contains("cube") || parentName.Contains("capsule") || parentName.Contains("cube"))
            {
                renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// The avatar is shown unless hideLocalAvatar is true and this is the local player. A missing
    /// identity counts as a non-local player, so the avatar stays visible.
    /// </summary>
    private void RefreshVisibility()
    {
        if (avatarRenderers == null)
        {
            return;
        }

        bool localPlayer = identity != null && identity.isLocalPlayer;
        bool visible = !hideLocalAvatar || !localPlayer;
        for (int i = 0; i < avatarRenderers.Length; i++)
        {
            if (avatarRenderers[i] != null)
            {
                avatarRenderers[i].enabled = visible;
            }
        }
    }
}
