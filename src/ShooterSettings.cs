/*
 * Stores player settings in PlayerPrefs. Each setter clamps its value and saves at once, while
 * each getter returns a default when no key exists. Stored floats are not clamped when read back.
 * MasterVolume reaches the audio system only through ApplyGlobalAudio.
 */
using UnityEngine;
using UnityEngine.Audio;

public static class ShooterSettings
{
    private const string SensitivityKey = "fps.settings.sensitivity";
    private const string FovKey = "fps.settings.fov";
    private const string VolumeKey = "fps.settings.volume";
    private const string ModeKey = "fps.settings.mode";

    private const int FirstModeValue = 0;
    private const int LastModeValue = 3;

    public const float DefaultSensitivity = 3.0f;
    public const float DefaultFov = 78.0f;
    public const float DefaultVolume = 0.85f;

    public static float Sensitivity
    {
        get => PlayerPrefs.GetFloat(SensitivityKey, DefaultSensitivity);
        set
        {
            PlayerPrefs.SetFloat(SensitivityKey, Mathf.Clamp(value, 0.5f, 10.0f));
            PlayerPrefs.Save();
        }
    }

    public static float FieldOfView
    {
        get => PlayerPrefs.GetFloat(FovKey, DefaultFov);
        set
        {
            PlayerPrefs.SetFloat(FovKey, Mathf.Clamp(value, 65.0f, 105.0f));
            PlayerPrefs.Save();
        }
    }

    public static float MasterVolume
    {
        get => PlayerPrefs.GetFloat(VolumeKey, DefaultVolume);
        set
        {
            PlayerPrefs.SetFloat(VolumeKey, Mathf.Clamp01(value));
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Stored integers outside 0 to 3 fall back to 0 when read. The setter writes any cast value
    /// unchecked.
    /// </summary>
    public static ArenaGameMode PreferredMode
    {
        get
        {
            int value = PlayerPrefs.GetInt(ModeKey, FirstModeValue);
            if (value < FirstModeValue || value > LastModeValue)
            {
                value = FirstModeValue;
            }

            return (ArenaGameMode)value;
        }
        set
        {
            PlayerPrefs.SetInt(ModeKey, (int)value);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Must be called again after MasterVolume changes, because setting the property alone does not
    /// change AudioListener.volume.
    /// </summary>
    public static void ApplyGlobalAudio()
    {
        AudioListener.volume = MasterVolume;
    }
}
