/*
 * Keeps one persistent client that talks to a JSON HTTP API to get a guest profile, its season
 * progress and match results. EnsureGuestSessionCoroutine first checks the stored bearer token
 * through RefreshProfileCoroutine. If that check fails, it registers stored or newly generated
 * guest credentials, and logs in with them when registration returns 409. All requests go through
 * SendGetCoroutine or SendJsonCoroutine, which pass the status code, body and error text to a
 * callback. The token, base URL and guest credentials persist in PlayerPrefs, and each successful
 * response replaces Profile and StatusText.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public class LiveServiceClient : MonoBehaviour
{
    public const string DefaultApiBaseUrl = "https://fps.liveservice.example/api";

    /// <summary>
    /// These PlayerPrefs keys tie this client to saved data. Renaming the credential keys makes the
    /// client create a brand-new guest account.
    /// </summary>
    private const string ApiBaseUrlKey = "fps.live.apiBaseUrl";
    private const string TokenKey = "fps.live.token";
    private const string GuestUsernameKey = "fps.live.guestUsername";
    private const string GuestPasswordKey = "fps.live.guestPassword";

    [SerializeField]
    private string apiBaseUrl = DefaultApiBaseUrl;
    /// <summary>
    /// An empty string means no session. HasToken and every authorized request check for this.
    /// </summary>
    private string authToken;

    public static LiveServiceClient Instance { get; private set; }
    public LiveProfile Profile { get; private set; }
    public string StatusText { get; private set; } = "Профиль: ожидание";
    public bool IsBusy { get; private set; }
    public bool HasProfile => Profile != null && Profile.player != null;
    public bool HasToken => !string.IsNullOrEmpty(authToken);

    /// <summary>
    /// AddComponent runs Awake at once on the new active object, so Instance is already set to the
    /// returned component.
    /// </summary>
    public static LiveServiceClient EnsureInstance()
    {
        if (Instance != null)
        {
            return Instance;
        }

        var obj = new GameObject("LiveServiceClient");
        return obj.AddComponent<LiveServiceClient>();
    }

    private void Awake()
    {
        // A duplicate destroys its whole GameObject, including any other components on it.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        // A URL saved through SetApiBaseUrl takes priority over the serialized value.
        apiBaseUrl = PlayerPrefs.GetString(ApiBaseUrlKey, apiBaseUrl);
        authToken = PlayerPrefs.GetString(TokenKey, string.Empty);
    }

    private void OnDestroy()
    {
        // Only the registered instance clears Instance, so a destroyed duplicate cannot unset the
        // live one.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void SetApiBaseUrl(string value)
    {
        // Blank input keeps the current URL.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Surrounding spaces and trailing slashes are removed so BuildUrl joins routes with a
        // single slash.
        apiBaseUrl = value.Trim().TrimEnd('/');
        PlayerPrefs.SetString(ApiBaseUrlKey, apiBaseUrl);
        PlayerPrefs.Save();
    }

    public IEnumerator EnsureGuestSessionCoroutine(Action<string> onStatusChanged = null)
    {
        // A call made while another is running ends at once and never invokes onStatusChanged.
        if (IsBusy)
        {
            yield break;
        }

        IsBusy = true;

        if (!string.IsNullOrEmpty(authToken))
        {
            SetStatus("Профиль: проверка", onStatusChanged);
            bool refreshed = false;
            // The nested coroutine runs to completion before this continues, and the lambda copies
            // its result out.
            yield return RefreshProfileCoroutine(value => refreshed = value);
            if (refreshed)
            {
                IsBusy = false;
                SetStatus(BuildProfileStatus(), onStatusChanged);
                yield break;
            }

            // A rejected token is removed from memory and storage, so the guest registration path
            // below runs instead.
            authToken = string.Empty;
            PlayerPrefs.DeleteKey(TokenKey);
            PlayerPrefs.Save();
        }

        // Reusing the stored credentials means a 409 from registration can be recovered by logging
        // in as the same account.
        EnsureGuestCredentials(out string username, out string password);
        SetStatus("Профиль: регистрация", onStatusChanged);

        AuthResponse response = null;
        long registerCode = 0;
        yield return SendJsonCoroutine("/auth/register", "POST", JsonUtility.ToJson(new AuthRequest
        {
            username = username,
            password = password,
            displayName = "Игрок"
        }), false, (code, body, error) =>
        {
            registerCode = code;
            if (string.IsNullOrEmpty(error) && code >= 200 && code < 300)
            {
                response = ParseAuthResponse(body);
            }
        });

        // Only a 409 leads to the login attempt. Any other registration failure goes straight to
        // the unavailable status.
        if (response == null && registerCode == 409)
        {
            SetStatus("Профиль: вход", onStatusChanged);
            yield return SendJsonCoroutine("/auth/login", "POST", JsonUtility.ToJson(new AuthRequest
            {
                username = username,
                password = password
            }), false, (code, body, error) =>
            {
                if (string.IsNullOrEmpty(error) && code >= 200 && code < 300)
                {
                    response = ParseAuthResponse(body);
                }
            });
        }

        // A token is required, but the profile may be missing. In that case BuildProfileStatus
        // keeps the last status set, such as the login status.
        if (response != null && response.session != null && !string.IsNullOrEmpty(response.session.token))
        {
            authToken = response.session.token;
            Profile = response.profile;
            PlayerPrefs.SetString(TokenKey, authToken);
            PlayerPrefs.Save();
            SetStatus(BuildProfileStatus(), onStatusChanged);
        }
        else
        {
            SetStatus("Профиль: сервер недоступен", onStatusChanged);
        }

        // IsBusy is cleared on both outcomes here, as it is on the early return after a successful
        // refresh.
        IsBusy = false;
    }

    // A 2xx body that is not JSON, such as a portal page, gives no session.
    private static AuthResponse ParseAuthResponse(string body)
    {
        try
        {
            return JsonUtility.FromJson<AuthResponse>(body);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// This does not check or set IsBusy, and it updates StatusText without any status callback.
    /// </summary>
    public IEnumerator RefreshProfileCoroutine(Action<bool> onDone = null)
    {
        if (string.IsNullOrEmpty(authToken))
        {
            onDone?.Invoke(false);
            yield break;
        }

        bool success = false;
        yield return SendGetCoroutine("/me", true, (code, body, error) =>
        {
            if (!string.IsNullOrEmpty(error) || code < 200 || code >= 300)
            {
                return;
            }

            // A body that is not JSON, such as a portal page, leaves the current Profile untouched.
            try { Profile = JsonUtility.FromJson<LiveProfile>(body); }
            catch (ArgumentException) { return; }
            // A parsed profile without a player still replaces Profile but counts as a failure.
            success = Profile != null && Profile.player != null;
        });

        StatusText = success ? BuildProfileStatus() : "Профиль: ошибка синхронизации";
        onDone?.Invoke(success);
    }

    public IEnumerator SubmitMatchResultCoroutine(int kills, int deaths, int wins, int objectiveScore, Action<bool> onDone = null)
    {
        if (string.IsNullOrEmpty(authToken))
        {
            onDone?.Invoke(false);
            yield break;
        }

        // Values are clamped before sending. For example, kills of -3 become 0, and wins of 5
        // become 1.
        MatchResultRequest request = new MatchResultRequest
        {
            kills = Mathf.Max(0, kills),
            deaths = Mathf.Max(0, deaths),
            wins = wins > 0 ? 1 : 0,
            objectiveScore = Mathf.Max(0, objectiveScore)
        };

        bool success = false;
        yield return SendJsonCoroutine("/matches/result", "POST", JsonUtility.ToJson(request), true, (code, body, error) =>
        {
            if (!string.IsNullOrEmpty(error) || code < 200 || code >= 300)
            {
                return;
            }

            try { Profile = JsonUtility.FromJson<LiveProfile>(body); }
            catch (ArgumentException) { return; }
            success = Profile != null && Profile.player != null;
        });

        StatusText = success ? BuildProfileStatus() : "Профиль: результат не отправлен";
        onDone?.Invoke(success);
    }

    /// <summary>
    /// Every slot except AsVal is always available. AsVal needs the season flag from a loaded
    /// profile.
    /// </summary>
    public bool IsWeaponUnlocked(PlayerWeapon.WeaponSlot slot)
    {
        if (slot != PlayerWeapon.WeaponSlot.AsVal)
        {
            return true;
        }

        return Profile != null && Profile.season != null && Profile.season.asValUnlocked;
    }

    public string GetAsValProgressText()
    {
        if (Profile == null || Profile.season == null)
        {
            return "AS VAL: профиль не загружен";
        }

        if (Profile.season.asValUnlocked)
        {
            return "AS VAL: открыт";
        }

        // For example, 7 kills with a requirement of 25 gives "7/25".
        return $"AS VAL: {Profile.season.kills}/{Profile.season.asValKillRequirement} убийств";
    }

    private void EnsureGuestCredentials(out string username, out string password)
    {
        username = PlayerPrefs.GetString(GuestUsernameKey, string.Empty);
        password = PlayerPrefs.GetString(GuestPasswordKey, string.Empty);
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {
            return;
        }

        // The username takes 12 hex characters from one GUID. The password is 64 hex characters
        // from two GUIDs. Both are saved so later runs reuse the same account.
        string suffix = Guid.NewGuid().ToString("N").Substring(0, 12);
        username = "guest_" + suffix;
        password = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        PlayerPrefs.SetString(GuestUsernameKey, username);
        PlayerPrefs.SetString(GuestPasswordKey, password);
        PlayerPrefs.Save();
    }

    private string BuildProfileStatus()
    {
        // With an incomplete profile this returns whatever StatusText already holds, leaving it
        // unchanged.
        if (Profile == null || Profile.player == null || Profile.season == null)
        {
            return StatusText;
        }

        string asValText = Profile.season.asValUnlocked
            ? "AS VAL открыт"
            : $"AS VAL {Profile.season.kills}/{Profile.season.asValKillRequirement}";
        return $"Профиль: {Profile.player.displayName} | {asValText}";
    }

    private void SetStatus(string status, Action<string> onStatusChanged)
    {
        StatusText = status;
        onStatusChanged?.Invoke(StatusText);
    }

    private IEnumerator SendGetCoroutine(string route, bool authorized, Action<long, string, string> onDone)
    {
        UnityWebRequest request = UnityWebRequest.Get(BuildUrl(route));
        if (authorized && !string.IsNullOrEmpty(authToken))
        {
            // The header is sent only when the caller asks for authorization and a token exists.
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
        }

        yield return request.SendWebRequest();
        // Body, error and code are read before Dispose, which releases the request and its
        // handlers.
        string body = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
        // Error is empty unless the request failed, so callers check both the error text and the
        // 2xx range.
        string error = IsRequestFailed(request) ? request.error : string.Empty;
        long responseCode = request.responseCode;
        request.Dispose();
        onDone?.Invoke(responseCode, body, error);
    }

    private IEnumerator SendJsonCoroutine(string route, string method, string json, bool authorized, Action<long, string, string> onDone)
    {
        // A null or empty JSON string is sent as an empty object.
        byte[] payload = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(json) ? "{}" : json);
        UnityWebRequest request = new UnityWebRequest(BuildUrl(route), method);
        request.uploadHandler = new UploadHandlerRaw(payload);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        if (authorized && !string.IsNullOrEmpty(authToken))
        {
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
        }

        yield return request.SendWebRequest();
        string body = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
        string error = IsRequestFailed(request) ? request.error : string.Empty;
        long responseCode = request.responseCode;
        request.Dispose();
        onDone?.Invoke(responseCode, body, error);
    }

    /// <summary>
    /// For example, a base of "host/api" and the route "/me" give "host/api/me".
    /// </summary>
    private string BuildUrl(string route)
    {
        string cleanRoute = string.IsNullOrEmpty(route) ? string.Empty : route.TrimStart('/');
        return apiBaseUrl.TrimEnd('/') + "/" + cleanRoute;
    }

    /// <summary>
    /// Any result other than these three, such as Success, does not count as a failure.
    /// </summary>
    private static bool IsRequestFailed(UnityWebRequest request)
    {
        return request.result == UnityWebRequest.Result.ConnectionError ||
               request.result == UnityWebRequest.Result.DataProcessingError ||
               request.result == UnityWebRequest.Result.ProtocolError;
    }

    /// <summary>
    /// JsonUtility reads and writes only public fields, so these field names must match the JSON
    /// keys.
    /// </summary>
    [Serializable]
    private class AuthRequest
    {
        public string username;
        public string password;
        public string displayName;
    }

    [Serializable]
    private class MatchResultRequest
    {
        public int kills;
        public int deaths;
        public int wins;
        public int objectiveScore;
    }

    /// <summary>
    /// The login and register routes both return this shape.
    /// </summary>
    [Serializable]
    private class AuthResponse
    {
        public LiveSession session;
        public LiveProfile profile;
    }
}
