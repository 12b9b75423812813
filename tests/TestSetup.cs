using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test starts from an empty engine and its own PlayerPrefs file.
/// </summary>
public static class TestWorld
{
    public static ArenaScene Fresh(bool world = false)
    {
        UnityHost.Reset();
        PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "arena-tests-" + System.Guid.NewGuid().ToString("N") + ".json");
        return ArenaScene.Build(world);
    }

    // Hosts with no bots and the live service pointed at a closed port.
    public static ArenaScene Hosted(bool world = false)
    {
        ArenaScene scene = Fresh(world);
        LiveServiceClient.EnsureInstance().SetApiBaseUrl("http://127.0.0.1:9");
        scene.Manager.practiceBotCount = 0;
        scene.Host();
        return scene;
    }
}
