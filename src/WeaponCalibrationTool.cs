/*
 * An F2-toggled IMGUI window edits the public tuning fields of the same GameObject's PlayerWeapon
 * and PlayerController through sliders, and each change applies immediately. Opening the window
 * unlocks and shows the cursor, and closing it locks and hides the cursor again. A static
 * IsCalibrating flag tracks whether a panel is open, so other code can read it without a reference
 * to this object. A reset button writes a fixed set of values back to both components.
 */
using UnityEngine;

/// <summary>
/// Инструмент для настройки оружия в реальном времени
/// Открыть/закрыть: F2
/// </summary>
public class WeaponCalibrationTool : MonoBehaviour
{
    [Header("References")]
    public PlayerWeapon weapon;
    public PlayerController controller;

    private bool showUI = false;
    private Vector2 scrollPosition;
    /// <summary>
    /// The flag is static and shared by every instance. It is set by the toggle and the close
    /// button, and it is cleared in OnDisable.
    /// </summary>
    public static bool IsCalibrating { get; private set; }
    public KeyCode toggleKey = KeyCode.F2;
    private Rect calibrationWindow = new Rect(20, 20, 400, 600);

    private void Update()
    {
        // Each reference is fetched lazily from the same GameObject on every frame while it is
        // still unassigned, so a reference set in the inspector takes precedence.
        if (weapon == null)
            weapon = GetComponent<PlayerWeapon>();

        if (controller == null)
            controller = GetComponent<PlayerController>();

        // The toggle opens the window and frees the cursor, or closes it and locks the cursor
        // again for mouselook. Only the local player's copy answers; bots carry the same prefab.
        if (Input.GetKeyDown(toggleKey) && (controller == null || controller.isLocalPlayer))
        {
            showUI = !showUI;
            IsCalibrating = showUI;
            Cursor.lockState = showUI ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = showUI;
        }
    }

    private void OnEnable()
    {
        // A panel left open while the object was disabled is calibrating again.
        if (showUI)
        {
            IsCalibrating = true;
        }
    }

    private void OnDisable()
    {
        // Because the flag is static, disabling any instance clears it, even one whose own panel
        // is closed.
        if (IsCalibrating)
        {
            IsCalibrating = false;
        }
    }

    private void OnGUI()
    {
        if (!showUI || weapon == null)
            return;

        // Window id 0 is fixed. The returned rect is stored back, so a drag survives into the next
        // OnGUI pass.
        calibrationWindow = GUILayout.Window(0, calibrationWindow, DrawCalibrationWindow, "Настройка оружия");
    }

    private void DrawCalibrationWindow(int windowID)
    {
        GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
        titleStyle.fontStyle = FontStyle.Bold;

        // The scroll view is 500 high inside a 600-high window, and the buttons sit inside it, so
        // a user may have to scroll down to reach them.
        scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Height(500));

        // === РАЗБРОС ===
        GUILayout.Label("РАЗБРОС", titleStyle);
        // Each row reads the current field and writes back the slider's result on every OnGUI
        // pass, so changes apply at once with no separate apply step.
        weapon.baseSpread = SliderLabel("Базовый", weapon.baseSpread, 0f, 1f);
        weapon.maxSpread = SliderLabel("Максимальный", weapon.maxSpread, 1f, 5f);
        weapon.spreadIncreasePerShot = SliderLabel("За выстрел", weapon.spreadIncreasePerShot, 0f, 0.5f);
        weapon.spreadDecreaseSpeed = SliderLabel("Восстановление", weapon.spreadDecreaseSpeed, 0f, 20f);
        GUILayout.Space(10);

        // === РАЗБРОС В ДВИЖЕНИИ ===
        GUILayout.Label("РАЗБРОС В ДВИЖЕНИИ", titleStyle);
        weapon.movingSpread = SliderLabel("Ходьба", weapon.movingSpread, 1f, 3f);
        weapon.sprintSpread = SliderLabel("Спринт", weapon.sprintSpread, 1f, 4f);
        weapon.crouchSpread = SliderLabel("Присед", weapon.crouchSpread, 0.3f, 1f);
        weapon.adsSpread = SliderLabel("Прицел", weapon.adsSpread, 0f, 1f);
        GUILayout.Space(10);

        // === ОТДАЧА ===
        GUILayout.Label("ОТДАЧА", titleStyle);
        weapon.recoilPitch = SliderLabel("Вертикальная", weapon.recoilPitch, 0f, 3f);
        weapon.recoilYaw = SliderLabel("Горизонтальная", weapon.recoilYaw, 0f, 1f);
        GUILayout.Space(10);

        // === СТРЕЛЬБА ===
        GUILayout.Label("СТРЕЛЬБА", titleStyle);
        weapon.fireRate = SliderLabel("Темп", weapon.fireRate, 1f, 20f);
        // The cast truncates, so a slider value of 24.9 becomes damage 24. The magazine size below
        // behaves the same way.
        weapon.damage = (int)SliderLabel("Урон", weapon.damage, 10f, 100f);
        weapon.range = SliderLabel("Дальность", weapon.range, 10f, 500f);
        GUILayout.Space(10);

        // === ПЕРЕЗАРЯДКА ===
        GUILayout.Label("ПЕРЕЗАРЯДКА", titleStyle);
        weapon.reloadTime = SliderLabel("Время", weapon.reloadTime, 0.5f, 4f);
        weapon.magazineSize = (int)SliderLabel("Магазин", weapon.magazineSize, 10f, 100f);
        GUILayout.Space(10);

        // === АНИМАЦИЯ ВЫСТРЕЛА ===
        GUILayout.Label("КАЧКА ОРУЖИЯ", titleStyle);
        weapon.shotKickDistance = SliderLabel("Смещение", weapon.shotKickDistance, 0f, 0.1f);
        weapon.shotKickReturnSpeed = SliderLabel("Возврат", weapon.shotKickReturnSpeed, 0f, 1f);
        weapon.shotKickPitchAngle = SliderLabel("Подброс", weapon.shotKickPitchAngle, 0f, 10f);
        weapon.shotKickYawAngle = SliderLabel("Увод", weapon.shotKickYawAngle, 0f, 3f);
        weapon.shotKickRollAngle = SliderLabel("Крен", weapon.shotKickRollAngle, 0f, 3f);
        GUILayout.Space(10);

        // === ДВИЖЕНИЕ ===
        GUILayout.Label("ДВИЖЕНИЕ", titleStyle);
        // The section heading is drawn even without a controller, but the sliders need a
        // controller.
        if (controller != null)
        {
            controller.walkSpeed = SliderLabel("Ходьба", controller.walkSpeed, 2f, 8f);
            controller.sprintSpeed = SliderLabel("Спринт", controller.sprintSpeed, 3f, 9f);
            controller.lookSensitivity = SliderLabel("Мышь", controller.lookSensitivity, 0.5f, 3f);
            controller.adsSensitivityMultiplier = SliderLabel("Прицел", controller.adsSensitivityMultiplier, 0.3f, 1f);
        }

        GUILayout.Space(20);

        // === КНОПКИ ===
        if (GUILayout.Button("СБРОСИТЬ", GUILayout.Height(30)))
        {
            ResetToDefault();
        }

        if (GUILayout.Button("ЗАКРЫТЬ", GUILayout.Height(25)))
        {
            // This does the same as closing through the toggle key, including relocking the cursor
            // for mouselook.
            showUI = false;
            IsCalibrating = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        GUILayout.EndScrollView();
        // The drag area is a 20-high strip across the 400 width of the window's initial rect, so
        // only the title bar moves the window.
        GUI.DragWindow(new Rect(0, 0, 400, 20));
    }

    /// <summary>
    /// The method draws one row with a 150-wide label, a slider and the value shown to two
    /// decimals. It returns the slider's value for the caller to assign, so this public static
    /// helper holds no state of its own.
    /// </summary>
    public static float SliderLabel(string label, float value, float min, float max)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, GUILayout.Width(150));
        float newValue = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(150));
        GUILayout.Label(newValue.ToString("F2"), GUILayout.Width(80));
        GUILayout.EndHorizontal();
        return newValue;
    }

    /// <summary>
    /// Several fields without sliders are also reset, such as the reserve ammo, the regen settings
    /// and the magazine flags. Range and adsSensitivityMultiplier keep their current values.
    /// </summary>
    private void ResetToDefault()
    {
        // Разброс
        weapon.baseSpread = 0.12f;
        weapon.maxSpread = 1.45f;
        weapon.spreadIncreasePerShot = 0.045f;
        weapon.spreadDecreaseSpeed = 8.5f;

        // Разброс в движении
        weapon.movingSpread = 1.25f;
        weapon.sprintSpread = 1.9f;
        weapon.crouchSpread = 0.45f;
        weapon.adsSpread = 0.18f;

        // Отдача
        weapon.recoilPitch = 0.52f;
        weapon.recoilYaw = 0.2f;

        // Стрельба
        weapon.fireRate = 8.5f;
        weapon.damage = 25;
        weapon.magazineSize = 30;
        weapon.reserveAmmo = 30;
        weapon.reloadTime = 2.05f;
        weapon.infiniteReserveAmmo = false;
        weapon.regenerativeReserveAmmo = true;
        weapon.reserveAmmoRegenDelay = 1.35f;
        weapon.rifleReserveAmmoRegenInterval = 0.42f;
        weapon.rpgReserveAmmoRegenInterval = 7.5f;
        weapon.bottomlessMagazine = false;

        // Анимация выстрела
        weapon.shotKickDistance = 0.018f;
        weapon.shotKickReturnSpeed = 0.56f;
        weapon.shotKickPitchAngle = 0.55f;
        weapon.shotKickYawAngle = 0.14f;
        weapon.shotKickRollAngle = 0.10f;

        // Движение
        if (controller != null)
        {
            controller.walkSpeed = 3.8f;
            controller.sprintSpeed = 5.6f;
            controller.lookSensitivity = 1.5f;
        }

        // This message goes to the Unity console only; the window itself shows no confirmation.
        Debug.Log("Настройки оружия сброшены.");
    }
}
