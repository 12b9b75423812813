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

    public static ArenaScene Hosted(bool world = false)
    {
        ArenaScene scene = Fresh(world);
        scene.Host();
        return scene;
    }
}
