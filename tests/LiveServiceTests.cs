/*
 * Tests the live profile client against an in-process LiveBackendServer on a free local port. It
 * covers guest registration and login, the fallback from a stored token, match result submission
 * and the AS VAL unlock, and how an unreachable server or a page that is not the API ends the
 * session. xUnit builds a new instance per test, so the constructor resets the Unity host, points
 * PlayerPrefs at a new temporary file and starts the server, and Dispose stops it. Run drives the
 * client's coroutines by stepping frames with short sleeps. Call and Me send raw requests to check
 * what the server itself accepts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

public class LiveServiceTests : IDisposable
{
    /// <summary>
    /// The tests expect a 10-kill AS VAL threshold (0/10, and 6 remaining after 4 kills), matching
    /// the value passed here.
    /// </summary>
    private readonly LiveBackendServer server = new LiveBackendServer(10);
    /// <summary>
    /// Collects every status string the guest session reports, in order, because Session passes
    /// statuses.Add as the callback.
    /// </summary>
    private readonly List<string> statuses = new List<string>();

    public LiveServiceTests()
    {
        UnityHost.Reset();
        // A new PlayerPrefs file for each test stops stored tokens and guest credentials from one
        // test reaching another.
        PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "live-tests-" + Guid.NewGuid().ToString("N") + ".json");
        server.Start(FreePort());
    }

    public void Dispose()
    {
        server.Stop();
    }

    [Fact]
    public void GuestRegistersAndEnoughKillsUnlockAsVal()
    {
        LiveServiceClient client = Client(server.BaseUrl);
        Assert.Equal("AS VAL: профиль не загружен", client.GetAsValProgressText());

        Session(client);
        // With no stored token, the client goes straight to registering and then shows the profile
        // at 0/10.
        Assert.Equal(new[] { "Профиль: регистрация", "Профиль: Игрок | AS VAL 0/10" }, statuses);
        Assert.StartsWith("guest_", client.Profile.player.username);
        Assert.Equal(HttpStatusCode.OK, Me(PlayerPrefs.GetString("fps.live.token", "")));
        Assert.False(client.IsWeaponUnlocked(PlayerWeapon.WeaponSlot.AsVal));

        // 4 kills leave 6 of 10. The next submit adds 7, for 11 in total, which passes the
        // threshold. The stats add up both submits: kills 11, deaths 3, wins 1, matches 2,
        // objective 30.
        Assert.True(Submit(client, 4, 2, 0, 30));
        Assert.Equal("AS VAL: 4/10 убийств", client.GetAsValProgressText());
        Assert.False(client.IsWeaponUnlocked(PlayerWeapon.WeaponSlot.AsVal));
        Assert.Equal(6, client.Profile.season.asValKillsRemaining);

        Assert.True(Submit(client, 7, 1, 1, 0));
        Assert.True(client.IsWeaponUnlocked(PlayerWeapon.WeaponSlot.AsVal));
        Assert.Equal("AS VAL: открыт", client.GetAsValProgressText());
        Assert.Equal("Профиль: Игрок | AS VAL открыт", client.StatusText);
        LiveStats stats = client.Profile.stats;
        Assert.Equal(new[] { 11, 3, 1, 2, 30 }, new[] { stats.kills, stats.deaths, stats.wins, stats.matches, stats.objectiveScore });
        LiveUnlock unlock = Assert.Single(client.Profile.unlocks);
        Assert.True(unlock.unlocked);
        Assert.Equal(LiveBackendServer.AsValWeaponId, unlock.weaponId);
        Assert.False(string.IsNullOrEmpty(unlock.unlockedAt));

        // The profile the server keeps is what a later session loads.
        Assert.True(Refresh(client));
        Assert.Equal(11, client.Profile.season.kills);
        Assert.True(client.IsWeaponUnlocked(PlayerWeapon.WeaponSlot.AsVal));
    }

    [Fact]
    public void StaleStoredTokenFallsBackToRegistering()
    {
        // The stored token is one the server never issued, so the check fails. The client then
        // registers and stores a new token, which /me accepts while the old one gets 401.
        PlayerPrefs.SetString("fps.live.token", "token-the-server-never-issued");
        LiveServiceClient client = Client(server.BaseUrl);

        Session(client);

        Assert.Equal(new[] { "Профиль: проверка", "Профиль: регистрация", "Профиль: Игрок | AS VAL 0/10" }, statuses);
        string token = PlayerPrefs.GetString("fps.live.token", "");
        Assert.NotEqual("token-the-server-never-issued", token);
        Assert.Equal(HttpStatusCode.OK, Me(token));
        Assert.Equal(HttpStatusCode.Unauthorized, Me("token-the-server-never-issued"));
    }

    [Fact]
    public void TakenNameLogsInAfter409AndWrongPasswordIsRefused()
    {
        // Registering this account directly makes the client's own registration under the same
        // name fail with a conflict, which sends it on to log in.
        string account = "{\"username\":\"guest_taken\",\"password\":\"pw\",\"displayName\":\"Ветеран\"}";
        Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Post, "/auth/register", null, account));

        PlayerPrefs.SetString("fps.live.guestUsername", "guest_taken");
        // With a wrong stored password, the login fails and the session ends unavailable without a
        // token.
        PlayerPrefs.SetString("fps.live.guestPassword", "wrong");
        LiveServiceClient client = Client(server.BaseUrl);
        Session(client);
        Assert.Equal(new[] { "Профиль: регистрация", "Профиль: вход", "Профиль: сервер недоступен" }, statuses);
        Assert.False(client.HasToken);

        // Clearing the statuses means the second session's sequence is checked on its own; with
        // the right password it logs in as the existing account.
        statuses.Clear();
        PlayerPrefs.SetString("fps.live.guestPassword", "pw");
        Session(client);
        Assert.Equal(new[] { "Профиль: регистрация", "Профиль: вход", "Профиль: Ветеран | AS VAL 0/10" }, statuses);
        Assert.Equal("guest_taken", client.Profile.player.username);
        Assert.True(client.HasToken);
    }

    [Fact]
    public void UnreachableServerOrAPortalPageEndsUnavailable()
    {
        // FreePort returns a port whose probe listener has just been stopped, so no server listens
        // there.
        LiveServiceClient client = Client("http://127.0.0.1:" + FreePort() + "/api/");

        Session(client);

        Assert.Equal("Профиль: сервер недоступен", client.StatusText);
        Assert.Equal("Профиль: сервер недоступен", statuses[statuses.Count - 1]);
        Assert.False(client.HasToken);
        Assert.False(client.HasProfile);
        Assert.False(client.IsWeaponUnlocked(PlayerWeapon.WeaponSlot.AsVal));
        // Without a profile, submitting results fails as well.
        Assert.False(Submit(client, 100, 0, 1, 0));

        // A portal answers 200 with a page: the session ends unavailable and a later one still runs.
        using (var portal = new HttpListener())
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            portal.Prefixes.Add(url);
            portal.Start();
            // The listener answers one request with an HTML page under the default status of 200.
            portal.BeginGetContext(result =>
            {
                HttpListenerResponse page = portal.EndGetContext(result).Response;
                page.OutputStream.Write(Encoding.UTF8.GetBytes("<html>Вход в сеть</html>"));
                page.Close();
            }, null);
            Session(Client(url + "api"));
        }
        // The portal session ran on the object held in client, because Client returns the
        // EnsureInstance object, the same one the HasProfile check below reads.
        Assert.Equal("Профиль: сервер недоступен", client.StatusText);
        Session(Client(server.BaseUrl));
        Assert.True(client.HasProfile);
    }

    [Fact]
    public void HostingRunsTheGuestSessionAndAFinishedMatchSubmitsTheLocalResult()
    {
        // The client keeps the real server's URL, so hosting starts a guest session against it.
        ArenaScene scene = ArenaScene.Build(false);
        LiveServiceClient client = Client(server.BaseUrl);
        scene.Manager.warmupSeconds = 0.1f;
        scene.Manager.scoreLimit = 1;
        scene.Host();
        // Waits up to 200 steps, each with a 5 ms sleep, for the session that hosting started to
        // load the profile.
        for (int i = 0; i < 200 && !client.HasProfile; i++)
        {
            UnityHost.Step();
            Thread.Sleep(5);
        }

        UnityHost.Frames(20);
        PlayerHUD local = scene.LocalPlayer.GetComponent<PlayerHUD>();
        PlayerHUD bot = Array.Find(UnityEngine.Object.FindObjectsByType<PlayerHUD>(FindObjectsSortMode.None), hud => hud.isPracticeBot);
        // With a score limit of 1, this one kill by the local player finishes the match. The
        // result it submits must show 1 match and 1 kill.
        bot.TakeDamage(1000, local.netId);
        for (int i = 0; i < 400 && client.Profile.stats.matches == 0; i++)
        {
            UnityHost.Step();
            Thread.Sleep(5);
        }

        Assert.Equal(1, client.Profile.stats.matches);
        Assert.Equal(1, client.Profile.season.kills);
        Assert.Equal("AS VAL: 1/10 убийств", client.GetAsValProgressText());
    }

    private static LiveServiceClient Client(string url)
    {
        LiveServiceClient client = LiveServiceClient.EnsureInstance();
        client.SetApiBaseUrl(url);
        return client;
    }

    private void Session(LiveServiceClient client)
    {
        // The client must no longer be busy once the coroutine has finished.
        Run(client, client.EnsureGuestSessionCoroutine(statuses.Add));
        Assert.False(client.IsBusy);
    }

    private static bool Submit(LiveServiceClient client, int kills, int deaths, int wins, int objectiveScore)
    {
        bool result = false;
        Run(client, client.SubmitMatchResultCoroutine(kills, deaths, wins, objectiveScore, ok => result = ok));
        return result;
    }

    private static bool Refresh(LiveServiceClient client)
    {
        bool result = false;
        Run(client, client.RefreshProfileCoroutine(ok => result = ok));
        return result;
    }

    private HttpStatusCode Me(string token)
    {
        return Call(HttpMethod.Get, "/me", token, null);
    }

    /// <summary>
    /// Sends one request synchronously, with an optional bearer token and JSON body, and returns
    /// only the status code.
    /// </summary>
    private HttpStatusCode Call(HttpMethod method, string route, string token, string json)
    {
        using (var http = new HttpClient())
        using (var request = new HttpRequestMessage(method, server.BaseUrl + route))
        {
            if (token != null)
            {
                request.Headers.Add("Authorization", "Bearer " + token);
            }

            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            return http.Send(request).StatusCode;
        }
    }

    /// <summary>
    /// Steps up to 1000 frames with 5 ms sleeps until the routine finishes, giving network replies
    /// time to arrive between frames. If it never finishes, the test fails with a message.
    /// </summary>
    private static void Run(MonoBehaviour host, IEnumerator routine)
    {
        bool done = false;
        host.StartCoroutine(Then(routine, () => done = true));
        for (int i = 0; i < 1000 && !done; i++)
        {
            UnityHost.Step();
            Thread.Sleep(5);
        }

        Assert.True(done, "the coroutine did not finish");
    }

    /// <summary>
    /// Yielding the inner enumerator makes Unity run it as a nested coroutine to completion before
    /// done is called.
    /// </summary>
    private static IEnumerator Then(IEnumerator routine, Action done)
    {
        yield return routine;
        done();
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port. The listener is stopped so the
    /// caller can use that port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
