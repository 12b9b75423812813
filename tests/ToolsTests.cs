/*
 * Exercises the scene tooling and small gameplay helpers, each test starting from a fresh engine.
 * Menu items on the scene's setup object run through RunContextMenu while Console.Out is captured,
 * so assertions read what the tools printed. The SceneFloorUtility helpers are called directly
 * against cubes placed with Box. Settings tests go through ShooterSettings, which is backed by the
 * per-test PlayerPrefs file. The weapon state, HUD and spawn tests need the hosted local player
 * that LocalPlayer returns after thirty frames.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;
using Kind = WeaponConfigManager.WeaponType;
using State = WeaponStateMachine.WeaponState;
using static SceneFloorUtility;
using static UnityEngine.UnityHost;

public class ToolsTests
{
    /// <summary>
    /// Hosts with no bots and runs thirty frames before returning the local player, so the tests
    /// start after the first frames have run.
    /// </summary>
    static GameObject LocalPlayer(bool world = false)
    {
        ArenaScene scene = TestWorld.Hosted(world);
        Frames(30);
        return scene.LocalPlayer;
    }

    /// <summary>
    /// Swaps Console.Out for a StringWriter while the action runs. The finally restores the real
    /// writer even when an assertion inside throws, so later output does not go into a discarded
    /// buffer.
    /// </summary>
    static string Logged(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    // Runs menu items as `menu OBJECT LABEL` does; returns what they logged.
    static string Menu(GameObject target, params string[] labels) => Logged(() =>
    {
        // Each label is also the assertion message, so a failure names the menu item that could
        // not run. All items share one capture, so the returned log is their combined output in
        // order.
        foreach (string label in labels)
            Assert.True(RunContextMenu(target, label), label);
    });

    /// <summary>
    /// A Unity primitive cube is one unit on each side and comes with a renderer, mesh filter and
    /// collider. The scale given here is therefore the box's world size while it is unrotated and
    /// has no parent.
    /// </summary>
    static GameObject Box(string name, Vector3 position, Vector3 size)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.position = position;
        box.transform.localScale = size;
        return box;
    }

    [Fact]
    public void QuickStartRunsTheFiveStepsAndSummaryPrints()
    {
        ArenaScene scene = TestWorld.Fresh(true);
        Step();
        string log = Menu(scene.Setup, "Quick Start Setup");
        // The floor's center of -0.5 and height of 1 put it from y -1 to y 0, so its top face sits
        // at y 0.
        Assert.Contains("✓ flooor bounds found: center=(0.00, -0.50, 0.00), size=(60.00, 1.00, 60.00)", log);
        Assert.Contains("Spawn Points: 5", log);
        Assert.Contains("Renderers: 21, Colliders: 7, Lights: 0", log);
        Renderer floor = scene.Floor.GetComponent<Renderer>();
        Assert.StartsWith("Floor_BattleConcrete", floor.sharedMaterial.name);
        // The floor material is tiled twelve times on each axis across the 60 by 60 floor.
        Assert.Equal(new Vector2(12f, 12f), floor.sharedMaterial.mainTextureScale);

        Assert.Contains("HOW TO USE", Menu(scene.Setup, "Print Improvement Summary"));
        // The click is queued first and the next Step's GUI pass consumes it. The instructions are
        // printed during that frame, which is why the capture wraps Step.
        QueueClick("📋 Show Setup Instructions");
        Assert.Contains("KEY SCRIPTS", Logged(() => Step()));
    }

    [Fact]
    public void OrganizerSortsFoldersRaisesSpawnsReportsBounds()
    {
        ArenaScene scene = TestWorld.Fresh(true);
        new GameObject("Sun").AddComponent<Light>();
        new GameObject("Ammo_Pickup");
        var low = new GameObject("SpawnPoint_Low");
        low.transform.position = new Vector3(3f, 0.1f, 2f);
        // Organize Scene runs twice, once through STEP 1 and once directly, and the six-folder
        // count is checked after both passes.
        Menu(scene.Setup, "STEP 1: Organize Scene");
        string log = Menu(scene.Setup, "Organize Scene", "Fix All Positions", "Check Manual Map Bounds");
        Transform setup = scene.Setup.transform;
        Assert.Equal(6, setup.childCount);
        Assert.Same(setup.Find("Lighting"), GameObject.Find("Sun").transform.parent);
        Assert.Same(setup.Find("Items"), GameObject.Find("Ammo_Pickup").transform.parent);
        Assert.Same(setup.Find("Environment"), scene.Floor.transform.parent);
        Assert.Equal(new Vector3(0f, -0.5f, 0f), scene.Floor.transform.position);
        // The spawn point placed at y 0.1 is lifted to 0.5 while its x and z stay put, and the
        // floor keeps its position.
        Assert.Equal(new Vector3(3f, 0.5f, 2f), low.transform.position);
        Assert.Contains("Manual map bounds from flooor: center=(0.00, -0.50, 0.00), size=(60.00, 1.00, 60.00)", log);
    }

    [Fact]
    public void AnalyzerCountsLogsGraphFlagsStaticFindsIssues()
    {
        ArenaScene scene = TestWorld.Fresh(true);
        Step();
        GameObject heavy = Box("Statue_Heavy", new Vector3(5f, 1f, 5f), Vector3.one);
        // A vertex array of 50001 entries gives the analyzer that exact count, which the high-poly
        // warning prints.
        heavy.GetComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new Vector3[50001] };
        Material stone = new Material(Shader.Find("Standard"));
        // Five slots holding the same material still count as five materials for the
        // too-many-materials warning.
        heavy.GetComponent<Renderer>().sharedMaterials = new[] { stone, stone, stone, stone, stone };
        GameObject physics = Box("Crate_Physics", new Vector3(-5f, 1f, 5f), Vector3.one);
        physics.AddComponent<Rigidbody>();
        // A disabled AudioSource is what the analyzer reports as an unused audio source.
        new GameObject("Speaker").AddComponent<AudioSource>().enabled = false;
        string log = Menu(scene.Setup, "STEP 5: Analyze Performance");
        Assert.Contains("Warning: High poly mesh: Statue_Heavy (50001 vertices)", log);
        Assert.Contains("Warning: Too many materials: Statue_Heavy (5 materials)", log);
        Assert.Contains("Unused Audio Sources: 1", log);
        // Analysis only reports; the renderer still holds the same material instance afterwards.
        Assert.Same(stone, heavy.GetComponent<Renderer>().sharedMaterial);

        log = Menu(scene.Setup, "Log Scene Graph", "Optimize Objects", "Analyze Scene");
        // Moving_Clouds has 14 children and its summary line reads "... and 4 more", so 14 - 4 =
        // 10 are listed. The summary is one level deeper, shown by its extra dashes.
        Assert.Contains("--Moving_Clouds (14 children)", log);
        Assert.Contains("----... and 4 more", log);
        // Optimize Objects marks the plain box static but leaves the box with a Rigidbody
        // non-static.
        Assert.True(heavy.isStatic);
        Assert.False(physics.isStatic);
    }

    [Fact]
    public void PositioningHelperSnapsFixesSortsAndValidates()
    {
        // The world variant of the hosted scene is used so the player and its camera pivot are
        // handled along with the props.
        GameObject player = LocalPlayer(true);
        GameObject setup = GameObject.Find("_GameSetup");
        Menu(setup, "STEP 2: Fix Positions");
        var marker = new GameObject("Marker");
        marker.transform.position = new Vector3(1.26f, 0.3f, -1.24f);
        // Layer 2 is Unity's built-in Ignore Raycast layer, which the layer sort below turns into
        // the Layer_Ignore Raycast folder.
        marker.layer = 2;
        // The child is found before its parent; it still ends on the grid after the parent snaps.
        var part = new GameObject("Part");
        var group = new GameObject("Group");
        group.transform.position = new Vector3(0.2f, 0f, 0f);
        part.transform.SetParent(group.transform);
        part.transform.position = new Vector3(2.2f, 0f, 0f);
        // A trigger collider with no Rigidbody at all produces the kinematic-rigidbody warning
        // from Validate All Colliders.
        Box("Zone", new Vector3(0f, 1f, 10f), Vector3.one).GetComponent<Collider>().isTrigger = true;
        string log = Menu(setup, "Align All Objects to Grid", "Fix All Y Positions", "Validate All Colliders",
            "Center Camera Height", "Debug: Show All Bounds", "Create Prefab Instances Folder", "Sort All Objects by Layer");
        // On the half-unit grid, x 1.26 / 0.5 = 2.52 rounds to 3, giving 1.5, and z -1.24 / 0.5 =
        // -2.48 rounds to -2, giving -1. The height ends at 0.5.
        Assert.Equal(new Vector3(1.5f, 0.5f, -1f), marker.transform.position);
        // The part at x 2.2 is 4.4 half-unit steps, which rounds to 4 steps, or x 2. Four decimals
        // absorb the float error of a child position recomputed through its parent.
        Assert.Equal(2f, part.transform.position.x, 4);
        // The player's standing height becomes y 1, and its camera pivot's local height becomes
        // 1.7.
        Assert.Equal(1f, player.transform.position.y);
        Assert.Contains("Warning: Zone trigger collider without kinematic rigidbody", log);
        Assert.Equal(1.7f, player.transform.Find("CameraPivot").localPosition.y);
        Assert.Contains("flooor: (0.00, -0.50, 0.00), Size: (60.00, 1.00, 60.00)", log);
        Assert.NotNull(setup.transform.Find("_Prefab_Instances"));
        // The floor on the default layer and the marker on layer 2 are filed into per-layer
        // folders under the setup object. The setup object itself stays at the scene root.
        Assert.Same(setup.transform.Find("Layer_Default"), GameObject.Find("flooor").transform.parent);
        Assert.Same(setup.transform.Find("Layer_Ignore Raycast"), marker.transform.parent);
        Assert.Null(setup.transform.parent);
    }

    [Fact]
    public void FloorUtilityReadsBoundsClampsAndRemovesLegacy()
    {
        TestWorld.Fresh();
        Assert.True(TryGetFloorBounds(out Bounds bounds));
        // The default floor spans -30 to 30 in x and z and -1 to 0 in y.
        Assert.Equal(new Bounds(new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f)), bounds);
        Assert.True(TryGetFloorY(out float y));
        // With no other ground pieces, the floor Y is the bottom of those bounds, -1.
        Assert.Equal(-1f, y);
        // The margin insets x and z. With -3 the half width grows to 33, so x 29 is inside. With 2
        // it shrinks to 28, so x 29 is outside.
        Assert.True(ContainsXZ(new Vector3(29f, 5f, 0f), bounds, -3f));
        Assert.False(ContainsXZ(new Vector3(29f, 5f, 0f), bounds, 2f));
        // Clamping with margin 2 pulls x and z into the range -28 to 28 and leaves y 3 untouched.
        Assert.Equal(new Vector3(28f, 3f, -28f), ClampToFloorXZ(new Vector3(100f, 3f, -100f), bounds, 2f));
        new GameObject("Arena_Extension_Generated");
        RemoveLegacyGeneratedArenaExtension();
        // The legacy object is only gone after a Step, so the removal is checked one frame later.
        Step();
        Assert.Null(GameObject.Find("Arena_Extension_Generated"));
    }

    [Fact]
    public void FloorBoundsFallBackNamedThenGroundLikeThenLargestMap()
    {
        ArenaScene scene = TestWorld.Fresh();
        // Trim spans x 30 to 50. As an inactive child of the named floor, it still pushes the
        // bounds out to x 50.
        GameObject trim = Box("Trim", new Vector3(40f, -0.5f, 0f), new Vector3(20f, 1f, 6f));
        trim.transform.SetParent(scene.Floor.transform, true);
        trim.SetActive(false);
        Assert.True(TryGetFloorBounds(out Bounds bounds));
        Assert.Equal(50f, bounds.max.x);

        // After the rename, the ground-like pass unites the floor with Road_Strip. Road_Strip
        // spans z -50 to -30, so together they span z -50 to 30, a center of -10 and a size of 80.
        // The detached Trim is left out.
        scene.Floor.name = "Ground_Slab";
        trim.transform.SetParent(null, true);
        Box("Road_Strip", new Vector3(0f, -0.5f, -40f), new Vector3(10f, 1f, 20f));
        Assert.True(TryGetFloorBounds(out bounds));
        Assert.Equal(new Bounds(new Vector3(0f, -0.5f, -10f), new Vector3(60f, 1f, 80f)), bounds);

        scene.Floor.name = "Slab";
        GameObject.Find("Road_Strip").name = "Strip";
        // With no named or ground-like pieces left, the largest-map pass spans x -30 to 50,
        // reaching Trim's far edge, and z -50 to 30. The body far away at x 300 is left out.
        Box("Helicopter_Body", new Vector3(300f, 50f, 0f), Vector3.one);
        Assert.True(TryGetFloorBounds(out bounds));
        Assert.Equal(new Bounds(new Vector3(10f, 0f, -10f), new Vector3(80f, 1f, 80f)), bounds);

        Reset();
        // With only a 2 by 2 pad in the scene, no floor bounds are found.
        Box("Pad", Vector3.zero, new Vector3(2f, 1f, 2f));
        Assert.False(TryGetFloorBounds(out bounds));
    }

    [Fact]
    public void FloorYIsMedianOfWideGroundPiecesElseMapBottom()
    {
        TestWorld.Fresh();
        Box("Ground_Upper", new Vector3(20f, 3.5f, 0f), new Vector3(10f, 1f, 10f));
        Box("Floor_Trim", new Vector3(0f, 10.5f, 0f), new Vector3(0.5f, 1f, 10f));
        new GameObject("Hill").AddComponent<Terrain>().transform.position = new Vector3(0f, 2f, 0f);
        Assert.True(TryGetFloorY(out float y));
        // The ground tops are the floor at 0, Ground_Upper at 4 and the terrain at 2; the
        // half-unit-wide Floor_Trim is skipped as too narrow. The median of 0, 2 and 4 is 2.
        Assert.Equal(2f, y);

        Reset();
        // A slab with no ground-like name falls back to the map bottom: its center of 0 minus half
        // its 1-unit height gives -0.5.
        Box("Slab", Vector3.zero, new Vector3(40f, 1f, 40f));
        Assert.True(TryGetFloorY(out y));
        Assert.Equal(-0.5f, y);
    }

    [Fact]
    public void SettingsAreSavedAndApplyTheVolume()
    {
        TestWorld.Fresh();
        ShooterSettings.Sensitivity = 4.5f;
        ShooterSettings.MasterVolume = 0.4f;
        ShooterSettings.PreferredMode = ArenaGameMode.Practice;
        // The path is reassigned to itself before the reads, so the values are checked after the
        // prefs are pointed at their file again, not only as just written.
        PlayerPrefs.FilePath = PlayerPrefs.FilePath;
        Assert.Equal(4.5f, ShooterSettings.Sensitivity);
        Assert.Equal(ArenaGameMode.Practice, ShooterSettings.PreferredMode);
        // ApplyGlobalAudio copies the saved master volume onto AudioListener.volume.
        ShooterSettings.ApplyGlobalAudio();
        Assert.Equal(0.4f, AudioListener.volume);
    }

    [Fact]
    public void SettingsClampOnWriteAndModeOutOfRangeReadsFirst()
    {
        TestWorld.Fresh();
        ShooterSettings.Sensitivity = 25f;
        ShooterSettings.FieldOfView = 30f;
        ShooterSettings.MasterVolume = -0.5f;
        // Writes are clamped: sensitivity is capped at 10, field of view has a floor of 65, and
        // volume has a floor of 0.
        Assert.Equal(10f, ShooterSettings.Sensitivity);
        Assert.Equal(65f, ShooterSettings.FieldOfView);
        Assert.Equal(0f, ShooterSettings.MasterVolume);
        ShooterSettings.PreferredMode = (ArenaGameMode)4;
        // A stored mode outside the enum reads back as FreeForAll.
        Assert.Equal(ArenaGameMode.FreeForAll, ShooterSettings.PreferredMode);
    }

    [Fact]
    public void ConfigManagerGivesNewPresetPerType()
    {
        WeaponConfig rifle = WeaponConfigManager.GetConfigForType(Kind.AssaultRifle);
        Assert.Equal((8f, 25, 30), (rifle.fireRate, rifle.damagePerShot, rifle.magazineSize));
        // Editing the returned preset does not change the next preset handed out for that type.
        rifle.damagePerShot = 99;
        Assert.Equal(25, WeaponConfigManager.GetConfigForType(Kind.AssaultRifle).damagePerShot);
        WeaponConfig sniper = WeaponConfigManager.GetConfigForType(Kind.Sniper);
        Assert.Equal((1.5f, 80, 5, 2.5f), (sniper.fireRate, sniper.damagePerShot, sniper.magazineSize, sniper.reloadTime));
    }

    [Fact]
    public void AimingSelectsTheAimPoseAndIronsightOffset()
    {
        WeaponStateMachine states = LocalPlayer().GetComponent<WeaponStateMachine>();
        Assert.Equal(State.Idle, states.CurrentState);
        // Holding the right mouse button puts the machine in Aiming on the next frame, with the
        // aim pose and an ironsight offset of 0.05 back along z.
        SetKey(KeyCode.Mouse1, true);
        Step();
        Assert.Equal(State.Aiming, states.CurrentState);
        Assert.Equal(states.aimPose.position, states.GetCurrentPose().position);
        Assert.Equal(new Vector3(0f, 0f, -0.05f), states.GetIronsightOffset());
    }

    [Fact]
    public void StatePutsReloadOverSprintOverAim()
    {
        GameObject player = LocalPlayer();
        WeaponStateMachine states = player.GetComponent<WeaponStateMachine>();
        // One shot first leaves the magazine short of full before R is pressed later.
        Press(KeyCode.Mouse0);
        Step();
        SetKey(KeyCode.Mouse1, true);
        SetKey(KeyCode.W, true);
        SetKey(KeyCode.LeftShift, true);
        Frames(2);
        // With aim, forward and sprint all held, sprint wins and the ironsight offset drops to
        // zero.
        Assert.Equal(State.Sprinting, states.CurrentState);
        Assert.Equal(states.sprintPose.position, states.GetCurrentPose().position);
        Assert.Equal(Vector3.zero, states.GetIronsightOffset());
        Press(KeyCode.R);
        Frames(2);
        Assert.True(player.GetComponent<PlayerWeapon>().IsReloading);
        // A reload overrides the sprint that is still held.
        Assert.Equal(State.Reloading, states.CurrentState);
        Assert.Equal(states.reloadPose.position, states.GetCurrentPose().position);
    }

    [Fact]
    public void HudShowsAmmoOrGrappleTextAndEasesGap()
    {
        GameObject player = LocalPlayer();
        var hud = player.GetComponent<CoDBetterHUD>();
        var weapon = player.GetComponent<PlayerWeapon>();
        // The display reads the 30-round magazine, a slash, then the weapon's reserve text.
        Assert.Equal("30/" + weapon.ReserveAmmoText, hud.GetAmmoDisplayText());
        FieldInfo gap = typeof(CoDBetterHUD).GetField("crosshairGapCurrent", BindingFlags.NonPublic | BindingFlags.Instance);
        // The HUD maps the weapon's gap from the range 0..32 onto 8..32. For example, a weapon gap
        // of 16 maps to 20.
        Assert.Equal(Mathf.Lerp(8f, 32f, weapon.GetCrosshairGap() / 32f), (float)gap.GetValue(hud), 3);
        gap.SetValue(hud, 0f);
        Step();
        // From 0 the gap opens at 300 per second, so 5 in one 1/60 s frame. From 100 it closes at
        // 200 per second, so 100 - 3.33 in one frame.
        Assert.Equal(300f / 60f, (float)gap.GetValue(hud), 3);
        gap.SetValue(hud, 100f);
        Step();
        Assert.Equal(100f - 200f / 60f, (float)gap.GetValue(hud), 3);
        Press(KeyCode.Alpha8);
        Frames(2);
        // Key 8 selects the grappling gun, and the HUD shows that slot's display name in place of
        // the ammo counter.
        Assert.Equal("КОШКА", hud.GetAmmoDisplayText());
    }

    [Fact]
    public void AmmoColourThresholdsAndReloadWarning()
    {
        GameObject player = LocalPlayer();
        CoDBetterHUD hud = player.GetComponent<CoDBetterHUD>();
        PlayerWeapon weapon = player.GetComponent<PlayerWeapon>();
        // The colour steps for the 30-round magazine are: 13 normal, 12 and 7 warning, and 6
        // danger.
        foreach (var (ammo, colour) in new[] { (13, hud.normalAmmoColor), (12, hud.warningAmmoColor), (7, hud.warningAmmoColor), (6, hud.dangerAmmoColor) })
        {
            // Single shots ten frames apart, at most forty of them, walk the magazine down to each
            // threshold.
            for (int i = 0; i < 40 && weapon.AmmoInMag > ammo; i++)
            {
                Press(KeyCode.Mouse0);
                Frames(10);
            }
            Assert.Equal(ammo, weapon.AmmoInMag);
            Assert.Equal(colour, hud.GetAmmoDisplayColor());
        }
        Press(KeyCode.R);
        Step();
        Assert.True(weapon.IsReloading);
        // While a reload runs, the colour is the warning colour even though the magazine is in the
        // danger range.
        Assert.Equal(hud.warningAmmoColor, hud.GetAmmoDisplayColor());
    }

    [Fact]
    public void SpawnPoseSkipsBlockedSpawnPoints()
    {
        ArenaScene scene = TestWorld.Fresh();
        var points = UnityEngine.Object.FindObjectsByType<ImprovedSpawnPoint>(FindObjectsSortMode.None);
        // Cubes one unit above the first three points block them, so the spawn pose comes from the
        // fourth point.
        for (int i = 0; i < 3; i++)
            Box("Crate", points[i].transform.position + Vector3.up, Vector3.one);
        scene.Manager.GetArenaSpawnPose(Vector3.zero, Quaternion.identity, out Vector3 position, out _);
        Assert.Equal(points[3].transform.position, position);
    }

    [Fact]
    public void SpawnBlockedByPlayersAndSolidsOutsideLayersNeedsGround()
    {
        TestWorld.Fresh();
        ImprovedSpawnPoint point = GameObject.Find("SpawnPoint_1").GetComponent<ImprovedSpawnPoint>();
        GameObject blocker = Box("Blocker", point.transform.position + Vector3.up, Vector3.one);
        // A solid box on the default layer just above the point blocks it.
        Assert.False(point.IsValidSpawn());
        blocker.layer = 9;
        point.validSpawnLayers = 1 << 9;
        // Once the box's layer is in validSpawnLayers, the box no longer blocks.
        Assert.True(point.IsValidSpawn());
        point.validSpawnLayers = 0;
        blocker.GetComponent<Collider>().isTrigger = true;
        // With the mask cleared, a trigger still does not block. The same trigger tagged Player
        // does block.
        Assert.True(point.IsValidSpawn());
        blocker.tag = "Player";
        Assert.False(point.IsValidSpawn());
        blocker.transform.position = new Vector3(0f, -50f, 0f);
        // Far outside the 60 by 60 floor, the point has no ground below it and is invalid.
        point.transform.position = new Vector3(100f, 0.6f, 100f);
        Assert.False(point.IsValidSpawn());
    }
}
