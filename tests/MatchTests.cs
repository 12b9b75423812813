/*
 * Covers the arena match flow when hosted with practice bots: spawning, the warmup, live and
 * finished states and the reset, the assault-defense terminal and its helicopter strikes, bot
 * targeting and terminal use, waiting for a human, mode changes between matches, terminal refusals
 * and spawn pose selection. Arena sets the preferred mode and short timings, applies any tune
 * callback, then hosts. Until steps frames toward a condition and Shows searches active HUD text.
 * Most checks read state from the local player's PlayerHUD, such as match state, objective phase,
 * owner team and team scores.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class MatchTests
{
    /// <summary>
    /// tune runs after the defaults and before Host, so a test's values override the 1 s warmup,
    /// the 60 s match and the 1 s finished phase.
    /// </summary>
    static ArenaScene Arena(ArenaGameMode mode, int bots, Action<GameNetworkManager> tune = null)
    {
        ArenaScene scene = TestWorld.Fresh();
        ShooterSettings.PreferredMode = mode;
        LiveServiceClient.EnsureInstance().SetApiBaseUrl("http://127.0.0.1:9");
        GameNetworkManager m = scene.Manager;
        m.practiceBotCount = bots;
        m.warmupSeconds = 1f;
        m.matchSeconds = 60f;
        m.finishedSeconds = 1f;
        tune?.Invoke(m);
        scene.Host();
        return scene;
    }

    static PlayerHUD Local(ArenaScene scene) => scene.LocalPlayer.GetComponent<PlayerHUD>();

    static PlayerHUD[] Bots() => UnityEngine.Object.FindObjectsByType<PlayerHUD>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(h => h.isPracticeBot).ToArray();

    static void Until(Func<bool> condition, float seconds)
    {
        for (int i = 0; i < seconds * 60f && !condition(); i++)
            UnityHost.Step();
        Assert.True(condition());
    }

    static bool Shows(string text) => UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
        .Any(t => t.gameObject.activeInHierarchy && t.text != null && t.text.Contains(text));

    /// <summary>
    /// Reads the given team's objective score from a HUD. Any team other than Attackers reads the
    /// defender score.
    /// </summary>
    static int TeamScore(PlayerHUD hud, ArenaTeam team) => team == ArenaTeam.Attackers ? hud.attackerObjectiveScore : hud.defenderObjectiveScore;

    /// <summary>
    /// A cube placed one unit above a spawn point occupies it; the last test shows the spawn choice
    /// then skips that point.
    /// </summary>
    static void Block(ImprovedSpawnPoint point)
    {
        GameObject crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        crate.transform.position = point.transform.position + Vector3.up;
    }

    [Fact]
    public void HostingSpawnsLocalPlayerInsideFloorWithHudAndViewmodels()
    {
        ArenaScene scene = Arena(ArenaGameMode.FreeForAll, 0);
        GameObject player = scene.LocalPlayer;
        Assert.NotNull(player);
        Vector3 p = player.transform.position;
        // The player must land on the floor, within ±30 on x and z and at a height between −0.1
        // and 1.
        Assert.InRange(p.x, -30f, 30f);
        Assert.InRange(p.z, -30f, 30f);
        Assert.InRange(p.y, -0.1f, 1f);
        Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        // At least one child under CameraPivot shows that viewmodels were attached.
        Assert.True(player.transform.Find("CameraPivot").childCount > 0);
    }

    [Fact]
    public void MatchGoesWarmupLiveFinishedThenNewMatchResetsPlayers()
    {
        ArenaScene scene = Arena(ArenaGameMode.FreeForAll, 1, m => m.scoreLimit = 1);
        PlayerHUD local = Local(scene);
        PlayerHUD bot = Bots()[0];
        Assert.Equal(ArenaMatchState.Warmup, local.matchState);
        Assert.True(Shows("МАТЧ СКОРО НАЧНЕТСЯ"));
        // During warmup even 500 damage is not lethal: TakeDamage returns false.
        Assert.False(bot.TakeDamage(500, local.netId));

        Until(() => scene.Manager.IsMatchLive(), 2f);
        UnityHost.Step();
        Assert.Equal(ArenaMatchState.InProgress, local.matchState);
        Assert.True(Shows("МАТЧ НАЧАЛСЯ"));
        // The 60 s match has just begun, so 55–60 s remain, and the two players are the host and
        // the bot.
        Assert.InRange(local.matchSecondsRemaining, 55, 60);
        Assert.Equal(2, local.matchPlayerCount);

        // With a score limit of 1, this first kill ends the match within one step.
        Assert.True(bot.TakeDamage(500, local.netId));
        UnityHost.Step();
        Assert.Equal(ArenaMatchState.Finished, local.matchState);
        Assert.False(scene.Manager.IsMatchLive());
        Assert.Equal(1, local.matchTopScore);
        Assert.Equal(local.GetDisplayLabel(), local.matchLeaderName);
        Assert.True(Shows("МАТЧ ОКОНЧЕН"));

        // With a 1 s finished phase, the match returns to warmup within 2 s, with kills, deaths
        // and health reset.
        Until(() => local.matchState == ArenaMatchState.Warmup, 2f);
        Assert.Equal(0, local.kills);
        Assert.Equal(0, bot.deaths);
        Assert.False(bot.isDead);
        Assert.Equal(bot.maxHealth, bot.health);
    }

    [Fact]
    public void AssaultDefenseTerminalCallsHelicopterThatStrikesAndIsReprogrammed()
    {
        // A short hack, arrival and strike interval, plus 10 damage per strike, let the whole
        // sequence fit into a few seconds.
        ArenaScene scene = Arena(ArenaGameMode.AssaultDefense, 1, m =>
        {
            m.objectiveTerminalHackSeconds = 0.5f;
            m.objectiveHelicopterArrivalSeconds = 1f;
            m.objectiveStrikeInterval = 0.5f;
            m.objectiveStrikeDamage = 10;
        });
        PlayerHUD local = Local(scene);
        PlayerHUD bot = Bots()[0];
        // An attack range of 0 stops the bot from shooting, so the only health changes come from
        // strikes.
        bot.GetComponent<PracticeBotController>().attackRange = 0f;
        Until(() => scene.Manager.IsMatchLive(), 2f);
        UnityHost.Step();
        Assert.NotEqual(ArenaTeam.None, local.team);
        Assert.NotEqual(ArenaTeam.None, bot.team);
        Assert.NotEqual(local.team, bot.team);
        Assert.True(local.objectiveFlareActive);
        Vector3 flare = local.objectiveFlarePosition;
        Assert.InRange(flare.x, -30f, 30f);
        Assert.InRange(flare.z, -30f, 30f);

        scene.LocalPlayer.transform.position = flare;
        // The local player stands on the flare to hack it while the bot waits 6 m away.
        bot.transform.position = flare + new Vector3(6f, 0f, 0f);
        UnityHost.SetKey(KeyCode.F, true);
        // Holding F hacks the terminal. The 0.5 s hack fits inside the 1.5 s wait.
        Until(() => local.objectiveControlPhase == ObjectiveControlPhase.HelicopterInbound, 1.5f);
        UnityHost.SetKey(KeyCode.F, false);
        Assert.Equal(local.team, local.objectiveOwnerTeam);
        Assert.Equal(0, local.objectiveStrikePulse);

        Until(() => local.objectiveControlPhase == ObjectiveControlPhase.HelicopterActive, 1.5f);
        Until(() => local.objectiveStrikePulse > 0, 1f);
        Assert.True(bot.health < bot.maxHealth);
        Assert.Equal(local.maxHealth, local.health);
        // Strikes hurt only the opposing team and score only for the owning team.
        Assert.True(TeamScore(local, local.team) > 0);
        Assert.Equal(0, TeamScore(local, bot.team));

        // Allows up to 6 s for the bot to reprogram the terminal. The helicopter stays active and
        // then strikes the local player, with no attacker net id recorded.
        Until(() => local.objectiveOwnerTeam == bot.team, 6f);
        Assert.Equal(ObjectiveControlPhase.HelicopterActive, local.objectiveControlPhase);
        Until(() => local.health < local.maxHealth, 1f);
        Assert.Equal(0u, local.lastAttackerNetId);
    }

    [Fact]
    public void PracticeBotsSpawnAndShootTheNearestHuman()
    {
        // A fixed random seed makes bot spawns and choices repeatable.
        UnityEngine.Random.InitState(7);
        ArenaScene scene = Arena(ArenaGameMode.FreeForAll, 2);
        PlayerHUD local = Local(scene);
        PlayerHUD[] bots = Bots();
        Assert.Equal(2, bots.Length);
        Assert.All(bots, b => Assert.NotNull(b.GetComponent<PracticeBotController>()));
        Assert.All(bots, b => Assert.NotEqual(0u, b.netId));
        Until(() => scene.Manager.IsMatchLive(), 2f);

        // bots[0] is placed 10 m from the human and bots[1] about 22.4 m away. The nearest bot
        // should shoot and face within 15° of the human.
        bots[0].transform.position = new Vector3(0f, 0f, 0f);
        bots[1].transform.position = new Vector3(-20f, 0f, 20f);
        scene.LocalPlayer.transform.position = new Vector3(0f, 0f, 10f);
        Until(() => local.health < local.maxHealth, 15f);
        Assert.Contains(local.lastAttackerNetId, bots.Select(b => b.netId));
        Vector3 toHuman = local.transform.position - bots[0].transform.position;
        toHuman.y = 0f;
        Assert.True(Vector3.Angle(bots[0].transform.forward, toHuman) < 15f);
    }

    [Fact]
    public void ABotWalksToTheFreeTerminalAndCallsTheHelicopterForItsTeam()
    {
        ArenaScene scene = Arena(ArenaGameMode.AssaultDefense, 1, m => m.objectiveTerminalHackSeconds = 1f);
        PlayerHUD local = Local(scene);
        PlayerHUD bot = Bots()[0];
        bot.GetComponent<PracticeBotController>().attackRange = 0f;
        Until(() => scene.Manager.IsMatchLive(), 2f);
        UnityHost.Step();
        Vector3 flare = local.objectiveFlarePosition;
        // The human is moved 20 m along x and the bot 8 m along z, each toward the centre, so only
        // the bot is near the terminal.
        scene.LocalPlayer.transform.position = flare + new Vector3(flare.x > 0f ? -20f : 20f, 0f, 0f);
        bot.transform.position = flare + new Vector3(0f, 0f, flare.z > 0f ? -8f : 8f);

        // The bot must get within 2.5 m in 4 s. The phase is still Idle at that point because the
        // 1 s hack has not finished.
        Until(() => Vector3.Distance(bot.transform.position, flare) <= 2.5f, 4f);
        Assert.Equal(ObjectiveControlPhase.Idle, local.objectiveControlPhase);
        Until(() => local.objectiveControlPhase == ObjectiveControlPhase.HelicopterInbound, 1.2f);
        Assert.Equal(bot.team, local.objectiveOwnerTeam);
        Assert.True(Shows("ВЕРТОЛЕТ ВЫЗВАН"));
        Assert.True(Shows("ВЕРТОЛЕТ (" + (bot.team == ArenaTeam.Attackers ? "АТАКА" : "ЗАЩИТА") + ") ПРИБУДЕТ"));
    }

    [Fact]
    public void Match_WaitsForAHumanBeforeWarmup()
    {
        ArenaScene scene = TestWorld.Fresh();
        scene.Manager.practiceBotCount = 1;
        // StartServer runs with no local client, so only the bot joins and the match stays in the
        // waiting state.
        scene.Manager.StartServer();
        UnityHost.Frames(120);
        PlayerHUD bot = Bots().Single();
        Assert.Equal(ArenaMatchState.WaitingForPlayers, bot.matchState);
        Assert.False(scene.Manager.IsMatchLive());
    }

    [Fact]
    public void Match_EndsOnTimeAndTheNextMatchTakesThePreferredMode()
    {
        ArenaScene scene = Arena(ArenaGameMode.AssaultDefense, 1, m => m.matchSeconds = 1f);
        PlayerHUD local = Local(scene);
        Assert.Equal(ArenaGameMode.AssaultDefense, local.matchMode);
        Assert.NotEqual(ArenaTeam.None, local.team);

        // The preference changes mid-match. After 1 s of play and 1 s finished, the next match
        // takes it up, and every team is cleared.
        ShooterSettings.PreferredMode = ArenaGameMode.FreeForAll;
        Until(() => local.matchState == ArenaMatchState.Finished, 2.5f);
        Until(() => local.matchState == ArenaMatchState.Warmup, 1.5f);
        UnityHost.Step();
        Assert.Equal(ArenaGameMode.FreeForAll, local.matchMode);
        Assert.Equal(ArenaTeam.None, local.team);
        Assert.Equal(ArenaTeam.None, Bots()[0].team);
    }

    [Fact]
    public void ObjectiveTerminal_RefusedBeforeLiveOutOfRangeAndByTheOwningTeam()
    {
        ArenaScene scene = Arena(ArenaGameMode.AssaultDefense, 1, m => m.objectiveHelicopterArrivalSeconds = 0.5f);
        GameNetworkManager m = scene.Manager;
        PlayerHUD local = Local(scene);
        // holdPosition keeps the bot from reaching the terminal itself.
        Bots()[0].GetComponent<PracticeBotController>().holdPosition = true;
        UnityHost.Step();
        Vector3 flare = local.objectiveFlarePosition;
        scene.LocalPlayer.transform.position = flare;
        // The first use comes during warmup: it is refused and no [F] prompt shows.
        m.ServerUseObjectiveTerminal(scene.LocalPlayer, flare);
        UnityHost.Step();
        Assert.Equal(ObjectiveControlPhase.Idle, local.objectiveControlPhase);
        Assert.False(Shows("[F]"));

        Until(() => m.IsMatchLive(), 2f);
        Until(() => Shows("[F] ВЫЗОВ ВЕРТОЛЕТА"), 0.1f);
        // 4 m from the flare is out of range, so this use is refused.
        scene.LocalPlayer.transform.position = flare + new Vector3(4f, 0f, 0f);
        m.ServerUseObjectiveTerminal(scene.LocalPlayer, flare);
        UnityHost.Step();
        Assert.Equal(ObjectiveControlPhase.Idle, local.objectiveControlPhase);

        scene.LocalPlayer.transform.position = flare;
        m.ServerUseObjectiveTerminal(scene.LocalPlayer, flare);
        Until(() => local.objectiveControlPhase == ObjectiveControlPhase.HelicopterActive, 1f);
        // A second use by the owning team changes nothing.
        m.ServerUseObjectiveTerminal(scene.LocalPlayer, flare);
        UnityHost.Step();
        Assert.Equal(local.team, local.objectiveOwnerTeam);
    }

    [Fact]
    public void SpawnPose_PrefersValidSpawnPointsElseARandomFloorSpot()
    {
        ArenaScene scene = TestWorld.Fresh();
        ImprovedSpawnPoint[] points = UnityEngine.Object.FindObjectsByType<ImprovedSpawnPoint>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        // Every point except the first is blocked, so all ten picks must return points[0].
        for (int i = 1; i < points.Length; i++)
            Block(points[i]);

        for (int i = 0; i < 10; i++)
        {
            scene.Manager.GetArenaSpawnPose(Vector3.one, Quaternion.identity, out Vector3 position, out _);
            Assert.Equal(points[0].transform.position, position);
        }

        // With every point blocked, each pick falls back to a floor spot within ±27 at height 0,
        // turned toward the map centre to within 1°.
        Block(points[0]);
        for (int i = 0; i < 10; i++)
        {
            scene.Manager.GetArenaSpawnPose(Vector3.one, Quaternion.identity, out Vector3 position, out Quaternion rotation);
            Assert.DoesNotContain(points, p => p.transform.position == position);
            Assert.InRange(position.x, -27f, 27f);
            Assert.InRange(position.z, -27f, 27f);
            Assert.Equal(0f, position.y, 3);
            Vector3 toCentre = -position;
            toCentre.y = 0f;
            Assert.True(Vector3.Angle(rotation * Vector3.forward, toCentre) < 1f);
        }
    }
}
