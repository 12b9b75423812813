/*
 * Each frame, the crosshair gap eases toward a target derived from the weapon's reported gap,
 * widening faster than it narrows. The PlayerWeapon on the same GameObject is cached in OnEnable.
 * The ammo text, the ammo colour and the crosshair position are computed on request from the
 * weapon's live state.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Улучшенный HUD в стиле Call of Duty
/// Улучшенный прицел, патроны, индикаторы, экранные эффекты
/// </summary>
public class CoDBetterHUD : MonoBehaviour
{
    [Header("Crosshair Settings")]
    public float crosshairExpandSpeed = 300f;
    public float crosshairRetractSpeed = 200f;
    public float minCrosshairGap = 8f;
    public float maxCrosshairGap = 32f;

    [Header("Ammo Display")]
    public float ammoWarningThreshold = 0.2f;
    public Color normalAmmoColor = Color.white;
    public Color warningAmmoColor = new Color(1f, 0.8f, 0.28f, 1f);
    public Color dangerAmmoColor = new Color(1f, 0.45f, 0.35f, 1f);

    [Header("Screen Effects")]
    public float damageFlashSpeed = 0.5f;
    public float killflashDuration = 0.3f;

    private PlayerWeapon weapon;
    private PlayerController controller;
    private PlayerHUD hud;

    private Image[] crosshairLines;
    private Image crosshairDot;
    private TextMeshProUGUI ammoDisplay;

    private float crosshairGapCurrent;
    private float crosshairGapTarget;

    private void OnEnable()
    {
        weapon = GetComponent<PlayerWeapon>();
        controller = GetComponent<PlayerController>();
        hud = GetComponent<PlayerHUD>();
    }

    private void Update()
    {
        if (!enabled || weapon == null)
            return;

        UpdateCrosshairGap();
    }

    private void UpdateCrosshairGap()
    {
        // Обновляем размер промежутка на основе разброса
        float spreadRatio = weapon.GetCrosshairGap() / maxCrosshairGap;
        // Mathf.Lerp clamps its third argument to 0..1, so the target always stays between the min
        // and max gap. For example, a weapon gap of 16 gives a ratio of 0.5 and a target of 8 +
        // 0.5 × 24 = 20.
        crosshairGapTarget = Mathf.Lerp(minCrosshairGap, maxCrosshairGap, spreadRatio);

        // Плавно меняем
        float speed = crosshairGapTarget > crosshairGapCurrent ? 
            crosshairExpandSpeed : crosshairRetractSpeed;
        // The step is measured in units per second, so widening from 8 to 20 at 300 takes 0.04 s,
        // while closing back at 200 takes 0.06 s.
        crosshairGapCurrent = Mathf.MoveTowards(crosshairGapCurrent, crosshairGapTarget, speed * Time.deltaTime);
    }

    public Color GetAmmoDisplayColor()
    {
        if (weapon == null)
            return normalAmmoColor;

        // The checks run in order: the grappling gun and then reloading come before the magazine
        // ratio, so a reload shows the warning colour even with a full magazine.
        if (weapon.IsGrapplingGunSelected)
        {
            return normalAmmoColor;
        }

        if (weapon.IsReloading)
        {
            return warningAmmoColor;
        }

        // Mathf.Max(1, …) avoids dividing by zero when the magazine size is 0. With a magazine of
        // 30, 5 rounds give 0.17 and the danger colour, 10 rounds give 0.33 and the warning colour
        // (the limit is 0.4), and 13 rounds give 0.43 and the normal colour.
        float ammoRatio = (float)weapon.AmmoInMag / Mathf.Max(1, weapon.CurrentMagazineSize);

        if (ammoRatio <= ammoWarningThreshold)
        {
            return dangerAmmoColor;
        }
        else if (ammoRatio <= ammoWarningThreshold * 2f)
        {
            return warningAmmoColor;
        }

        return normalAmmoColor;
    }

    public string GetAmmoDisplayText()
    {
        if (weapon == null)
            return "";

        if (weapon.IsGrapplingGunSelected)
        {
            return "КОШКА";
        }

        return $"{weapon.AmmoInMag}/{weapon.ReserveAmmoText}";
    }

    public Vector2 GetCrosshairPosition()
    {
        // This is the screen centre in pixels, recalculated on every call so that it follows a
        // resize.
        return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    }
}
