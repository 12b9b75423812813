using UnityEngine;
using System;

/// <summary>
/// Per-weapon tuning values. Spread and recoil are in degrees-like units as consumed by the weapon
/// code; the viewmodel fields are local offsets.
/// </summary>
[Serializable]
public class WeaponConfig
{
    [Header("Magazine")]
    public int magazineSize = 30;
    public int reserveAmmo = 30;
    public float reloadTime = 1.15f;
    
    [Header("Fire Rate")]
    public float fireRate = 8f;  // rounds per second
    
    [Header("Damage")]
    public int damagePerShot = 25;
    public float range = 100f;
    
    [Header("Accuracy")]
    public float baseSpread = 0.25f;
    public float movingSpread = 1.5f;
    public float sprintSpread = 2.0f;
    public float crouchSpread = 0.55f;
    public float adsSpread = 0.35f;
    public float maxSpread = 2.2f;
    public float spreadIncreasePerShot = 0.1f;
    public float spreadDecreaseSpeed = 5f;
    
    [Header("Recoil")]
    public float recoilPitch = 1.1f;
    public float recoilYaw = 0.35f;
    
    [Header("Viewmodel")]
    public Vector3 hipPosition = new Vector3(0.22f, -0.22f, 0.38f);
    public Vector3 hipEuler = new Vector3(4f, 0f, 0f);
    public Vector3 aimPosition = new Vector3(0.07f, -0.18f, 0.25f);
    public Vector3 aimEuler = new Vector3(2f, 0f, 0f);
    public Vector3 sprintPosition = new Vector3(0.35f, -0.3f, 0.45f);
    public Vector3 sprintEuler = new Vector3(18f, 25f, 15f);

    public static WeaponConfig CreateDefault()
    {
        return new WeaponConfig();
    }

    /// <summary>
    /// Returns a weapon config tuned for consistent combat feel
    /// - Balanced recoil for predictable gunplay
    /// - Good accuracy at rest
    /// </summary>
    public static WeaponConfig CreateBalancedAR()
    {
        // All six fields set here repeat the defaults, so this preset differs from CreateDefault only
        // if those defaults change.
        var config = new WeaponConfig();
        config.fireRate = 8f;
        config.damagePerShot = 25;
        config.recoilPitch = 1.1f;
        config.recoilYaw = 0.35f;
        config.baseSpread = 0.25f;
        config.maxSpread = 2.2f;
        return config;
    }

    /// <summary>
    /// High-damage variant: fewer rounds per second, stronger hits
    /// </summary>
    public static WeaponConfig CreateHighDamageAR()
    {
        var config = new WeaponConfig();
        config.fireRate = 6f;
        config.damagePerShot = 32;
        config.recoilPitch = 1.4f;
        config.recoilYaw = 0.45f;
        config.baseSpread = 0.3f;
        config.maxSpread = 2.8f;
        // Explicitly the same as the default magazine size.
        config.magazineSize = 30;
        return config;
    }

    /// <summary>
    /// High-ROF variant: many rounds, lighter hits
    /// </summary>
    public static WeaponConfig CreateHighROFAR()
    {
        var config = new WeaponConfig();
        config.fireRate = 11f;
        config.damagePerShot = 19;
        config.recoilPitch = 1.2f;
        config.recoilYaw = 0.5f;
        config.baseSpread = 0.35f;
        config.maxSpread = 2.5f;
        // A larger magazine offsets the faster fire rate: 45 rounds at 11/s empties in about 4.1
        // s, against 3.75 s for 30 at 8/s.
        config.magazineSize = 45;
        return config;
    }
}
