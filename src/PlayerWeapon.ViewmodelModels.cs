/*
 * Builds the first-person weapon models under a given root transform and prepares the arms model
 * shown with them. Each weapon either comes from an assigned prefab or, for the M4, is put
 * together from primitive cubes and cylinders. Prefab copies lose their colliders and rigidbodies,
 * and their renderers are given materials chosen by matching lowercase keywords in renderer,
 * material or hierarchy names. Materials made at runtime come from CreateViewmodelMaterial and are
 * mostly kept in cache fields, so later builds reuse them. Shared bounds helpers turn each
 * renderer's world box into a chosen root's local space, both to scale and centre a model to a
 * target size and to estimate where the muzzle sits.
 */
using Mirror;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class PlayerWeapon : NetworkBehaviour
{
    /// <summary>
    /// Switches off every Animator and script in the instance, inactive children included, so it
    /// acts only as a visual; the components stay attached. Animator derives from Behaviour, not
    /// MonoBehaviour, so the second loop alone would miss it.
    /// </summary>
    private void DisableReadyArmsGameplayComponents(GameObject instance)
    {
        if (instance == null)
        {
            return;
        }

        foreach (Animator animator in instance.GetComponentsInChildren<Animator>(true))
        {
            animator.enabled = false;
        }

        foreach (MonoBehaviour behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
        {
            behaviour.enabled = false;
        }
    }

    /// <summary>
    /// The first pass activates any object whose lowercase name contains fps_hands, fps_arms or
    /// fps_shirt, since renderers under inactive objects don't draw. The second pass then turns on
    /// only renderers named with fps_arms or fps_shirt and turns off every other renderer. An
    /// object named "FPS_Hands" is therefore made active, but its own renderer ends up disabled.
    /// </summary>
    private void ConfigureReadyArmsRenderers(GameObject instance)
    {
        if (instance == null)
        {
            return;
        }

        foreach (Transform part in instance.GetComponentsInChildren<Transform>(true))
        {
            string lower = part.name.ToLowerInvariant();
            if (lower.Contains("fps_hands") || lower.Contains("fps_arms") || lower.Contains("fps_shirt"))
            {
                part.gameObject.SetActive(true);
            }
        }

        foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
        {
            string lower = renderer.name.ToLowerInvariant();
            renderer.enabled = lower.Contains("fps_arms") || lower.Contains("fps_shirt");
        }
    }

    /// <summary>
    /// Looks up the two hand bones under fpsArmsRoot and stores each one's local pose as the base
    /// that later hand offsets start from. A hand that FindChildExact doesn't find keeps its
    /// earlier base values, and fpsArmsRoot has to be set before this call.
    /// </summary>
    private void CacheReadyArmsBones()
    {
        if (fpsArmsRoot == null)
        {
            return;
        }

        activeLeftHand = FindChildExact(fpsArmsRoot, "hand_l");
        activeRightHand = FindChildExact(fpsArmsRoot, "hand_r");
        if (activeLeftHand != null)
        {
            activeLeftHandBasePosition = activeLeftHand.localPosition;
            activeLeftHandBaseRotation = activeLeftHand.localRotation;
        }
        if (activeRightHand != null)
        {
            activeRightHandBasePosition = activeRightHand.localPosition;
            activeRightHandBaseRotation = activeRightHand.localRotation;
        }
    }

    /// <summary>
    /// Tries the built-in Standard shader first and then URP Lit, and returns null when neither can
    /// be found, so callers must cope with a null material. Every value is written under both
    /// pipelines' property names, guarded by HasProperty, so one call works with either shader.
    /// </summary>
    private Material CreateViewmodelMaterial(string name, Color color, float metallic = 0f, float smoothness = 0.45f, Texture2D albedo = null, Texture2D normal = null)
    {
        Shader shader = Shader.Find("Standard");
        if (shader == null)
        {
            shader = Shader.Find("Universal Render Pipeline/Lit");
        }
        if (shader == null)
        {
            return null;
        }

        Material material = new Material(shader);
        material.name = name;
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }
        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", metallic);
        }
        if (material.HasProperty("_Glossiness"))
        {
            material.SetFloat("_Glossiness", smoothness);
        }
        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", smoothness);
        }
        if (albedo != null)
        {
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", albedo);
            }
            if (material.HasProperty("_BaseMap"))
            {
                material.SetTexture("_BaseMap", albedo);
            }
        }
        if (normal != null && material.HasProperty("_BumpMap"))
        {
            material.SetTexture("_BumpMap", normal);
            // Standard only samples _BumpMap while this keyword is on, so setting the texture
            // alone would have no effect.
            material.EnableKeyword("_NORMALMAP");
        }
        return material;
    }

    private GameObject CreateBox(Transform parent, string name, Vector3 localPosition, Vector3 localScale, Material material)
    {
        return CreateBox(parent, name, localPosition, localScale, Vector3.zero, material);
    }

    /// <summary>
    /// The parent is set with worldPositionStays false, so the position, rotation and scale below
    /// are taken relative to the parent. The cube primitive is one unit on each side, so localScale
    /// gives the box's size directly.
    /// </summary>
    private GameObject CreateBox(Transform parent, string name, Vector3 localPosition, Vector3 localScale, Vector3 localEuler, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localRotation = Quaternion.Euler(localEuler);
        part.transform.localScale = localScale;
        ApplyPartMaterialAndRemoveCollider(part, material);
        return part;
    }

    /// <summary>
    /// The cylinder primitive is two units tall along Y with a diameter of one. A 90° turn about X
    /// lays it along Z, y-scale length*0.5 gives the full length, and x/z-scale radius*2 gives the
    /// diameter. For example, radius 0.016 and length 0.34 give scale (0.032, 0.17, 0.032): 0.34
    /// long and 0.032 wide.
    /// </summary>
    private GameObject CreateCylinderZ(Transform parent, string name, Vector3 localPosition, float radius, float length, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        part.transform.localScale = new Vector3(radius * 2f, length * 0.5f, radius * 2f);
        ApplyPartMaterialAndRemoveCollider(part, material);
        return part;
    }

	/// <summary>
	/// Made on the first call and cached after that. If creation returns null, the field stays null
	/// and the next call tries again.
	/// </summary>
	private Material GetReloadMagazineMaterial()
    {
        if (runtimeReloadMagazineMaterial == null)
        {
            runtimeReloadMagazineMaterial = CreateViewmodelMaterial("VM_Reload_Magazine", new Color(0.055f, 0.06f, 0.06f, 1f), 0.12f, 0.48f);
        }

        return runtimeReloadMagazineMaterial;
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so the collider still exists for the rest of
    /// this frame. A null material leaves the primitive's default material in place.
    /// </summary>
    private void ApplyPartMaterialAndRemoveCollider(GameObject part, Material material)
    {
        Collider collider = part.GetComponent<Collider>();
        if (collider != null)
        {
            Destroy(collider);
        }

        Renderer renderer = part.GetComponent<Renderer>();
        if (renderer != null && material != null)
        {
            renderer.material = material;
        }
    }

    /// <summary>
    /// There is no primitive fallback for this weapon. Without a prefab, the root is left empty and
    /// only a warning is logged. The optic is added only when the prefab was attached.
    /// </summary>
    private void BuildAk47Viewmodel(Transform root)
    {
        if (TryAttachAk47Prefab(root))
        {
            TryAttachOptic(root, ak47OpticLocalPosition, ak47OpticLocalEuler, ak47OpticLocalScale);
            return;
        }

        Debug.LogWarning("AK-47 viewmodel prefab is not assigned. Assign Assets/SDK/Modern Weapons Pack/Ak-47/FBX/Ak-47.fbx to PlayerWeapon.ak47ViewmodelPrefab.");
    }

    private bool TryAttachAk47Prefab(Transform root)
    {
        if (ak47ViewmodelPrefab == null)
        {
            return false;
        }

        // Position, rotation and scale are set before framing, because framing multiplies the
        // existing localScale and shifts the existing localPosition.
        GameObject instance = Instantiate(ak47ViewmodelPrefab, root);
        instance.name = "AK47_Model";
        instance.transform.localPosition = ak47PrefabLocalPosition;
        instance.transform.localRotation = Quaternion.Euler(ak47PrefabLocalEuler);
        instance.transform.localScale = ak47PrefabLocalScale;

        RemoveViewmodelPhysics(instance);
        ApplyAk47Materials(instance);

        if (ak47FrameToBounds)
        {
            FrameViewmodelMesh(instance.transform, root, ak47FrameMaxLocalSize);
        }

        return true;
    }

    /// <summary>
    /// Each renderer gets one resolved material in every slot, and a renderer is skipped when the
    /// resolver returns null, so it keeps its imported materials. The sharedMaterials getter
    /// returns a copy of the array, which is why the edited array has to be assigned back.
    /// </summary>
    private void ApplyAk47Materials(GameObject instance)
    {
        if (instance == null)
        {
            return;
        }

        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            string lower = GetRendererSearchText(renderer);
            Material material = ResolveAk47ViewmodelMaterial(lower);
            if (material == null)
            {
                continue;
            }

            Material[] sharedMaterials = renderer.sharedMaterials;
            for (int i = 0; i < sharedMaterials.Length; i++)
            {
                sharedMaterials[i] = material;
            }
            renderer.sharedMaterials = sharedMaterials;
        }
    }

    /// <summary>
    /// Joins the renderer's name with the names of its non-null shared materials and lowercases the
    /// result. A renderer "Body" using material "AK_Mag" yields "body ak_mag", so material names
    /// also count in keyword matches.
    /// </summary>
    private string GetRendererSearchText(Renderer renderer)
    {
        if (renderer == null)
        {
            return string.Empty;
        }

        string text = renderer.name;
        Material[] sharedMaterials = renderer.sharedMaterials;
        for (int i = 0; i < sharedMaterials.Length; i++)
        {
            if (sharedMaterials[i] != null)
            {
                text += " " + sharedMaterials[i].name;
            }
        }
        return text.ToLowerInvariant();
    }

    /// <summary>
    /// Ammo keywords take priority over metal ones. A part whose text contains both "barrel" and
    /// "mag" is treated as ammo. With the anime skin on and its texture set, metal parts get an
    /// untextured dark material, while ammo and everything else get the skin texture with different
    /// tints. Without the skin, assigned materials are used, falling back from body to metal, and
    /// the result can be null.
    /// </summary>
    private Material ResolveAk47ViewmodelMaterial(string lower)
    {
        bool isAmmoPart = lower.Contains("mag") || lower.Contains("bullet") || lower.Contains("ammo");
        bool isMetalPart = lower.Contains("bolt") || lower.Contains("barrel") || lower.Contains("sight") ||
                           lower.Contains("iron") || lower.Contains("muzzle");

        if (useAk47AnimeSkin && ak47AnimeSkinTexture != null)
        {
            if (isMetalPart && !isAmmoPart)
            {
                return GetAk47AnimeRuntimeMaterial(ref runtimeAk47AnimeMetalMaterial, "VM_AK47_Anime_Metal",
                    new Color(0.045f, 0.047f, 0.052f, 1f), 0.36f, 0.55f, null);
            }

            if (isAmmoPart)
            {
                return GetAk47AnimeRuntimeMaterial(ref runtimeAk47AnimeMagazineMaterial, "VM_AK47_Anime_Magazine",
                    new Color(0.88f, 0.9f, 0.94f, 1f), 0.1f, 0.46f, ak47AnimeSkinTexture);
            }

            return GetAk47AnimeRuntimeMaterial(ref runtimeAk47AnimeBodyMaterial, "VM_AK47_Anime_Body",
                Color.white, 0.04f, 0.42f, ak47AnimeSkinTexture);
        }

        if (isAmmoPart && ak47MagazineMaterial != null)
        {
            return ak47MagazineMaterial;
        }
        if (isMetalPart && ak47MetalMaterial != null)
        {
            return ak47MetalMaterial;
        }
        return ak47BodyMaterial != null ? ak47BodyMaterial : ak47MetalMaterial;
    }

    /// <summary>
    /// The ref argument is the caching field itself, so each anime material is built once. All
    /// three share ak47NormalTexture as their normal map.
    /// </summary>
    private Material GetAk47AnimeRuntimeMaterial(ref Material cachedMaterial, string name, Color tint, float metallic,
        float smoothness, Texture2D albedo)
    {
        if (cachedMaterial != null)
        {
            return cachedMaterial;
        }

        cachedMaterial = CreateViewmodelMaterial(name, tint, metallic, smoothness, albedo, ak47NormalTexture);
        return cachedMaterial;
    }

    /// <summary>
    /// When a prefab is missing, this weapon falls back to a primitive model instead of an empty
    /// root. The ACOG is attached only on the prefab path, because the fallback builds its own
    /// optic tube and lens.
    /// </summary>
    private void BuildM4Viewmodel(Transform root)
    {
        if (m4ViewmodelPrefab == null)
        {
            BuildFallbackM4Viewmodel(root);
            return;
        }

        GameObject instance = Instantiate(m4ViewmodelPrefab, root);
        instance.name = "M4A1_Model";
        instance.transform.localPosition = m4PrefabLocalPosition;
        instance.transform.localRotation = Quaternion.Euler(m4PrefabLocalEuler);
        instance.transform.localScale = m4PrefabLocalScale;
        RemoveViewmodelPhysics(instance);
        ApplyM4Materials(instance);
        TryAttachOptic(root, m4OpticLocalPosition, m4OpticLocalEuler, m4OpticLocalScale);
    }

    /// <summary>
    /// These three materials are made anew on every call rather than cached. Parts are laid out
    /// along +Z, which is forward. The receiver spans z -0.09 to 0.25, the stock -0.39 to -0.09 so
    /// the two meet, and the barrel 0.41 to 0.75, overlapping the handguard, which spans 0.22 to
    /// 0.48.
    /// </summary>
    private void BuildFallbackM4Viewmodel(Transform root)
    {
        Material black = CreateViewmodelMaterial("VM_M4_Black", new Color(0.025f, 0.026f, 0.028f, 1f), 0.18f, 0.62f);
        Material tan = CreateViewmodelMaterial("VM_M4_Tan", new Color(0.36f, 0.32f, 0.25f, 1f), 0.05f, 0.5f);
        Material glass = CreateViewmodelMaterial("VM_M4_Glass", new Color(0.05f, 0.23f, 0.26f, 1f), 0f, 0.35f);

        CreateBox(root, "Receiver", new Vector3(0.025f, -0.015f, 0.08f), new Vector3(0.12f, 0.095f, 0.34f), black);
        CreateBox(root, "Handguard", new Vector3(0.025f, -0.012f, 0.35f), new Vector3(0.13f, 0.085f, 0.26f), tan);
        CreateCylinderZ(root, "Barrel", new Vector3(0.025f, 0f, 0.58f), 0.016f, 0.34f, black);
        CreateBox(root, "Stock", new Vector3(0.025f, -0.02f, -0.24f), new Vector3(0.11f, 0.09f, 0.3f), black);
        CreateBox(root, "Grip", new Vector3(0.018f, -0.16f, -0.025f), new Vector3(0.07f, 0.2f, 0.085f), new Vector3(-7f, 0f, 0f), black);
        CreateBox(root, "Magazine", new Vector3(0.025f, -0.18f, 0.11f), new Vector3(0.075f, 0.23f, 0.09f), new Vector3(-4f, 0f, 0f), black);
        CreateCylinderZ(root, "Optic_Tube", new Vector3(0.025f, 0.086f, 0.16f), 0.034f, 0.16f, black);
        CreateBox(root, "Optic_Lens", new Vector3(0.025f, 0.086f, 0.25f), new Vector3(0.07f, 0.07f, 0.014f), glass);
    }

    /// <summary>
    /// Only the renderer name is matched here, not material names, and "mag" is checked before
    /// "sight". A null chosen material leaves that renderer's imported materials in place.
    /// </summary>
    private void ApplyM4Materials(GameObject instance)
    {
        if (instance == null)
        {
            return;
        }

        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            string lower = renderer.name.ToLowerInvariant();
            Material material = lower.Contains("mag") ? m4MagazineMaterial : (lower.Contains("sight") ? m4IronSightMaterial : m4BodyMaterial);
            if (material == null)
            {
                continue;
            }

            Material[] sharedMaterials = renderer.sharedMaterials;
            for (int i = 0; i < sharedMaterials.Length; i++)
            {
                sharedMaterials[i] = material;
            }
            renderer.sharedMaterials = sharedMaterials;
        }
    }

    /// <summary>
    /// Does nothing without an ACOG prefab. The optic is parented to the weapon root rather than to
    /// the weapon instance, so scaling or recentring the instance doesn't move it.
    /// </summary>
    private void TryAttachOptic(Transform root, Vector3 localPosition, Vector3 localEuler, Vector3 localScale)
    {
        if (acogSightPrefab == null)
        {
            return;
        }

        GameObject optic = Instantiate(acogSightPrefab, root);
        optic.name = "ACOG_Viewmodel_Sight";
        optic.transform.localPosition = localPosition;
        optic.transform.localRotation = Quaternion.Euler(localEuler);
        optic.transform.localScale = localScale;
        RemoveViewmodelPhysics(optic);
        ApplyAcogMaterials(optic);
    }

    /// <summary>
    /// "front" is tested before "rear", so a name containing both gets the front-lens material.
    /// </summary>
    private void ApplyAcogMaterials(GameObject instance)
    {
        if (instance == null)
        {
            return;
        }

        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            string lower = renderer.name.ToLowerInvariant();
            Material material = lower.Contains("front") ? acogFrontLensMaterial : (lower.Contains("rear") ? acogRearLensMaterial : acogBodyMaterial);
            if (material == null)
            {
                continue;
            }

            Material[] sharedMaterials = renderer.sharedMaterials;
            for (int i = 0; i < sharedMaterials.Length; i++)
            {
                sharedMaterials[i] = material;
            }
            renderer.sharedMaterials = sharedMaterials;
        }
    }

    /// <summary>
    /// Strips every collider and rigidbody so the held model can't collide with or be pushed by the
    /// world. The instance must not be null, and removal takes effect at the end of the frame.
    /// </summary>
    private void RemoveViewmodelPhysics(GameObject instance)
    {
        Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in colliders)
        {
            Destroy(collider);
        }

        Rigidbody[] bodies = instance.GetComponentsInChildren<Rigidbody>(true);
        foreach (Rigidbody body in bodies)
        {
            Destroy(body);
        }
    }

    /// <summary>
    /// General version of the AK and M4 attach paths, driven by optional steps. It returns false
    /// only when the prefab is null, which lets callers fall back to another build.
    /// </summary>
    private bool TryAttachViewmodelPrefab(Transform root, GameObject prefab, string instanceName, Vector3 localPosition, Vector3 localEuler, Vector3 localScale,
        bool forcePolyOneMaterial = false, string reloadPivotNeedle = null, string reloadPivotName = null, bool frameToBounds = false, float frameMaxLocalSize = 0.62f,
        Action<GameObject> configureInstance = null)
    {
        if (prefab == null)
        {
            return false;
        }

        GameObject instance = Instantiate(prefab, root);
        instance.name = instanceName;
        instance.transform.localPosition = localPosition;
        instance.transform.localRotation = Quaternion.Euler(localEuler);
        instance.transform.localScale = localScale;
        RemoveViewmodelPhysics(instance);
        // Materials are applied before the reload pivot is inserted and before framing. Framing
        // runs after the pivot is in place, so the bounds it measures reflect the final
        // hierarchy; configureInstance runs after all of these.
        if (forcePolyOneMaterial)
        {
            ApplyPolyOneMaterials(instance);
        }
        if (!string.IsNullOrEmpty(reloadPivotNeedle))
        {
            // The needle itself names the pivot when no pivot name is given.
            WrapReloadPartPivot(instance.transform, reloadPivotNeedle, string.IsNullOrEmpty(reloadPivotName) ? reloadPivotNeedle : reloadPivotName);
        }
        if (frameToBounds)
        {
            FrameViewmodelMesh(instance.transform, root, frameMaxLocalSize);
        }
        if (configureInstance != null)
        {
            configureInstance(instance);
        }
        return true;
    }

    /// <summary>
    /// Scales the model uniformly so that its largest extent in frameRoot space equals
    /// maxLocalSize, then measures again and shifts it so its bounds are centred on frameRoot's
    /// origin. For example, a largest side of 2.1 with a target of 1.05 gives a scale of 0.5. A
    /// largest side of 20 with a target of 0.62 gives 0.031, which is clamped to 0.08, so the model
    /// stays larger than the target.
    /// </summary>
    private void FrameViewmodelMesh(Transform modelRoot, Transform frameRoot, float maxLocalSize)
    {
        if (modelRoot == null || frameRoot == null)
        {
            return;
        }

        Bounds localBounds;
        if (!TryGetLocalRendererBounds(modelRoot, frameRoot, out localBounds))
        {
            return;
        }

        float largest = Mathf.Max(localBounds.size.x, Mathf.Max(localBounds.size.y, localBounds.size.z));
        // Bounds that are nearly zero in size are not scaled, to avoid a huge or infinite factor.
        if (largest > 0.001f)
        {
            float scale = Mathf.Clamp(maxLocalSize / largest, 0.08f, 8f);
            modelRoot.localScale *= scale;
        }

        if (TryGetLocalRendererBounds(modelRoot, frameRoot, out localBounds))
        {
            // Callers pass the model's parent as frameRoot, so a centre measured in frameRoot
            // space is in the same units as localPosition.
            modelRoot.localPosition += -localBounds.center;
        }
    }

    /// <summary>
    /// Transforms all eight corners of each renderer's world box into frameRoot space and encloses
    /// them. When the two spaces are rotated against each other, the result is a box around a box
    /// and can be looser than the mesh itself. It returns false when no renderer is found.
    /// </summary>
    private bool TryGetLocalRendererBounds(Transform modelRoot, Transform frameRoot, out Bounds localBounds)
    {
        localBounds = new Bounds(Vector3.zero, Vector3.zero);
        if (modelRoot == null || frameRoot == null)
        {
            return false;
        }

        Renderer[] renderers = modelRoot.GetComponentsInChildren<Renderer>(true);
        bool initialized = false;

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            Bounds world = renderer.bounds;
            Vector3 min = world.min;
            Vector3 max = world.max;
            for (int xi = 0; xi < 2; xi++)
            {
                for (int yi = 0; yi < 2; yi++)
                {
                    for (int zi = 0; zi < 2; zi++)
                    {
                        Vector3 corner = new Vector3(
                            xi == 0 ? min.x : max.x,
                            yi == 0 ? min.y : max.y,
                            zi == 0 ? min.z : max.z);
                        Vector3 local = frameRoot.InverseTransformPoint(corner);

                        // The first corner seeds the bounds. Starting from the zero-size box made
                        // above would wrongly pull the world origin into the result.
                        if (!initialized)
                        {
                            localBounds = new Bounds(local, Vector3.zero);
                            initialized = true;
                        }
                        else
                        {
                            localBounds.Encapsulate(local);
                        }
                    }
                }
            }
        }

        return initialized;
    }

    /// <summary>
    /// Places the muzzle at the front face (max z) of the bounds, centred in x and y, in root-local
    /// space. Barrel-like parts are tried first, and if none match, any renderer not filtered out
    /// is used.
    /// </summary>
    private bool TryFindMuzzleLocalFromRenderers(Transform root, out Vector3 localMuzzle)
    {
        localMuzzle = Vector3.zero;
        if (root == null)
        {
            return false;
        }

        Bounds localBounds;
        if (TryGetFilteredRendererBounds(root, true, out localBounds))
        {
            localMuzzle = new Vector3(localBounds.center.x, localBounds.center.y, localBounds.max.z);
            return true;
        }
        if (TryGetFilteredRendererBounds(root, false, out localBounds))
        {
            localMuzzle = new Vector3(localBounds.center.x, localBounds.center.y, localBounds.max.z);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same corner method as TryGetLocalRendererBounds, but measured in root's space and filtered
    /// by name. The skip test runs before the barrel test, so a part named "Barrel" under a parent
    /// named "Weapon_Arms" is dropped even in barrel-only mode.
    /// </summary>
    private bool TryGetFilteredRendererBounds(Transform root, bool barrelOnly, out Bounds localBounds)
    {
        localBounds = new Bounds(Vector3.zero, Vector3.zero);
        bool initialized = false;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            string lower = GetRendererAndHierarchySearchText(renderer);
            if (ShouldSkipMuzzleBoundsRenderer(lower))
            {
                continue;
            }

            bool isBarrelPart = lower.Contains("barrel") || lower.Contains("muzzle") ||
                                lower.Contains("suppressor") || lower.Contains("compensator") ||
                                lower.Contains("flash_hider") || lower.Contains("flashhider");
            if (barrelOnly && !isBarrelPart)
            {
                continue;
            }

            Bounds world = renderer.bounds;
            Vector3 min = world.min;
            Vector3 max = world.max;
            for (int xi = 0; xi < 2; xi++)
            {
                for (int yi = 0; yi < 2; yi++)
                {
                    for (int zi = 0; zi < 2; zi++)
                    {
                        Vector3 corner = new Vector3(
                            xi == 0 ? min.x : max.x,
                            yi == 0 ? min.y : max.y,
                            zi == 0 ? min.z : max.z);
                        Vector3 local = root.InverseTransformPoint(corner);
                        if (!initialized)
                        {
                            localBounds = new Bounds(local, Vector3.zero);
                            initialized = true;
                        }
                        else
                        {
                            localBounds.Encapsulate(local);
                        }
                    }
                }
            }
        }
        return initialized;
    }

    /// <summary>
    /// Starts at the renderer's own transform and walks up to the scene root, so a match can come
    /// from the renderer, its materials or any ancestor, including ones above root.
    /// </summary>
    private string GetRendererAndHierarchySearchText(Renderer renderer)
    {
        string text = GetRendererSearchText(renderer);
        Transform parent = renderer != null ? renderer.transform : null;
        while (parent != null)
        {
            text += " " + parent.name.ToLowerInvariant();
            parent = parent.parent;
        }
        return text;
    }

    /// <summary>
    /// Text that is empty is never skipped. These are plain substring tests, so "hand" also matches
    /// "handguard" and excludes handguards. The leading space in " mag" catches a word that starts
    /// with mag, such as a material named "Mag_01".
    /// </summary>
    private bool ShouldSkipMuzzleBoundsRenderer(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        return text.Contains("muzzle_point") ||
               text.Contains("reload_magazine_proxy") ||
               text.Contains("magazine") ||
               text.Contains("_mag") ||
               text.Contains(" mag") ||
               text.Contains("bullet") ||
               text.Contains("ammo") ||
               text.Contains("optic") ||
               text.Contains("sight") ||
               text.Contains("scope") ||
               text.Contains("lens") ||
               text.Contains("stock") ||
               text.Contains("grip") ||
               text.Contains("trigger") ||
               text.Contains("hand") ||
               text.Contains("arm") ||
               text.Contains("finger") ||
               text.Contains("cable");
    }

    /// <summary>
    /// Inserts a new pivot between the reload part and its parent, placed at the part's renderer
    /// bounds centre and using the part's rotation, so reload animation can rotate the part about
    /// its visual middle. Parts whose name already ends with "_Mesh" are skipped.
    /// </summary>
    private void WrapReloadPartPivot(Transform instanceRoot, string partNeedle, string pivotName)
    {
        Transform part = FindChildContaining(instanceRoot, new string[] { partNeedle });
        // After wrapping, the part is renamed to end in "_Mesh", so this check makes a second call
        // on the same hierarchy do nothing.
        if (part == null || part.parent == null || part.name.EndsWith("_Mesh", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Renderer partRenderer = part.GetComponentInChildren<Renderer>(true);
        if (partRenderer == null)
        {
            return;
        }

        // Uses the world-space bounds centre of the first renderer found on the part or its
        // children.
        Vector3 pivotWorldPosition = partRenderer.bounds.center;
        Quaternion pivotWorldRotation = part.rotation;

        Transform pivot = new GameObject(pivotName).transform;
        pivot.SetParent(part.parent, false);
        // The world pose is set after parenting, so the pivot lands exactly at the bounds centre
        // whatever the parent's transform is.
        pivot.SetPositionAndRotation(pivotWorldPosition, pivotWorldRotation);
        pivot.localScale = Vector3.one;

        // For example, pivot name "Magazine_Pivot" renames the part to "ReloadPart_Pivot_Mesh".
        part.name = pivotName.Replace("Magazine", "ReloadPart").Replace("magazine", "ReloadPart") + "_Mesh";
        // worldPositionStays true keeps the part where it was on screen while it moves under the
        // pivot.
        part.SetParent(pivot, true);
    }

    /// <summary>
    /// Materials are matched by renderer name only. A renderer keeps its materials when
    /// GetPolyOneWeaponMaterial returns null.
    /// </summary>
    private void ApplyPolyOneMaterials(GameObject instance)
    {
        if (instance == null)
        {
            return;
        }

        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            Material material = GetPolyOneWeaponMaterial(renderer.name);
            if (material == null)
            {
                continue;
            }

            Material[] sharedMaterials = renderer.sharedMaterials;
            for (int i = 0; i < sharedMaterials.Length; i++)
            {
                sharedMaterials[i] = material;
            }
            renderer.sharedMaterials = sharedMaterials;
        }
    }

    /// <summary>
    /// The checks are ordered: bullet, then mag, then the named-model keywords, then a metal
    /// default. "M16_Magazine" gets the magazine material, because "mag" is tested before "m16".
    /// </summary>
    private Material GetPolyOneWeaponMaterial(string rendererName)
    {
        string lower = string.IsNullOrEmpty(rendererName) ? string.Empty : rendererName.ToLowerInvariant();
        if (lower.Contains("bullet"))
        {
            return GetPolyOneRuntimeMaterial(ref runtimePolyOneBulletMaterial, "VM_PolyOne_Bullet",
                new Color(0.88f, 0.67f, 0.34f, 1f), 0.12f, 0.34f);
        }

        if (lower.Contains("mag"))
        {
            return GetPolyOneRuntimeMaterial(ref runtimePolyOneMagazineMaterial, "VM_PolyOne_Magazine",
                new Color(0.075f, 0.08f, 0.078f, 1f), 0.1f, 0.48f);
        }

        if (lower.Contains("barrett") || lower.Contains("m16") || lower.Contains("mp5") || lower.Contains("five"))
        {
            return GetPolyOneRuntimeMaterial(ref runtimePolyOneBodyMaterial, "VM_PolyOne_Body",
                new Color(0.145f, 0.155f, 0.15f, 1f), 0.08f, 0.52f);
        }

        return GetPolyOneRuntimeMaterial(ref runtimePolyOneMetalMaterial, "VM_PolyOne_Metal",
            new Color(0.105f, 0.112f, 0.112f, 1f), 0.14f, 0.5f);
    }

    /// <summary>
    /// If no runtime material can be made, the project material is returned when its shader name
    /// lacks "Error". The cache then stays null, and the next call tries again.
    /// </summary>
    private Material GetPolyOneRuntimeMaterial(ref Material cachedMaterial, string name, Color tint, float metallic, float smoothness)
    {
        if (cachedMaterial != null)
        {
            return cachedMaterial;
        }

        bool hasProjectMaterial = polyOneWeaponMaterial != null && polyOneWeaponMaterial.shader != null &&
                                  !polyOneWeaponMaterial.shader.name.Contains("Error");
        cachedMaterial = CreateViewmodelMaterial(name, tint, metallic, smoothness);
        if (cachedMaterial == null)
        {
            return hasProjectMaterial ? polyOneWeaponMaterial : null;
        }

        // The albedo is polyOneWeaponTexture when it is set, and otherwise the project material's
        // main texture, if that material is usable.
        Texture albedo = polyOneWeaponTexture != null ? polyOneWeaponTexture : (hasProjectMaterial ? polyOneWeaponMaterial.mainTexture : null);
        if (albedo != null)
        {
            cachedMaterial.mainTexture = albedo;
        }
        if (polyOneWeaponTexture != null)
        {
            if (cachedMaterial.HasProperty("_MainTex"))
            {
                cachedMaterial.SetTexture("_MainTex", polyOneWeaponTexture);
            }
            if (cachedMaterial.HasProperty("_BaseMap"))
            {
                cachedMaterial.SetTexture("_BaseMap", polyOneWeaponTexture);
            }
        }
        if (cachedMaterial.HasProperty("_Color"))
        {
            cachedMaterial.SetColor("_Color", tint);
        }
        if (cachedMaterial.HasProperty("_BaseColor"))
        {
            cachedMaterial.SetColor("_BaseColor", tint);
        }
        return cachedMaterial;
    }

    /// <summary>
    /// The arguments turn on PolyOne materials, skip the reload pivot, and frame the model to a
    /// largest side of 1.05. When no M16 prefab is assigned, the AS VAL build is used instead.
    /// </summary>
    private void BuildM16Viewmodel(Transform root)
    {
        if (TryAttachViewmodelPrefab(root, m16ViewmodelPrefab, "M16A1_Model", m16PrefabLocalPosition, m16PrefabLocalEuler, m16PrefabLocalScale, true, null, null, true, 1.05f))
        {
            return;
        }

        BuildAsValViewmodel(root);
    }
}
