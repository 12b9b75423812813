using UnityEngine;
using System;

/// <summary>
/// Manages all weapon configurations and provides preset loading utilities.
/// </summary>
public class WeaponConfigManager : MonoBehaviour
{
    [Serializable]
    public enum WeaponType
    {
        AssaultRifle, // AK-47 style
        SMG,          // UZI style
        Sniper,       // AWP style
        Shotgun,      // Pump-action
        LMG           // Light machine gun
    }

    /// <summary>
    /// Always returns a new instance, so callers may change it freely. Shotgun and LMG have no
    /// preset and fall through to the defaults.
    /// </summary>
    public static WeaponConfig GetConfigForType(WeaponType type)
    {
        WeaponConfig config = null;

        switch (type)
        {
            case WeaponType.AssaultRifle:
                config = WeaponConfig.CreateBalancedAR();
                break;

            case WeaponType.SMG:
                // Fields not set here keep the WeaponConfig defaults, including reloadTime and the
                // viewmodel poses.
                config = new WeaponConfig
                {
                    fireRate = 12f,
                    damagePerShot = 16,
                    magazineSize = 32,
                    recoilPitch = 1.3f,
                    recoilYaw = 0.6f,
                    baseSpread = 0.4f,
                    maxSpread = 2.8f
                };
                break;

            case WeaponType.Sniper:
                config = new WeaponConfig
                {
                    fireRate = 1.5f,            // Slow rate of fire
                    damagePerShot = 80,         // High damage
                    magazineSize = 5,           // Small mag
                    reloadTime = 2.5f,           // Long reload
                    recoilPitch = 2.5f,
                    recoilYaw = 0.3f,
                    baseSpread = 0.05f,          // Very accurate when scoped
                    maxSpread = 0.3f
                };
                break;

            default:
                config = WeaponConfig.CreateDefault();
                break;
        }

        return config;
    }
}
