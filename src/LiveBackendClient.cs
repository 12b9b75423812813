using System;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// JsonUtility maps the public fields of these [Serializable] classes to JSON keys by name, so
/// renaming any field in these types changes the key it is stored under.
/// </summary>
[Serializable]
public class LiveSession
{
    public string token;
    /// <summary>
    /// Times are kept as plain strings and nothing here parses them.
    /// </summary>
    public string expiresAt;
}

[Serializable]
public class LiveProfile
{
    public LivePlayer player;
    public LiveStats stats;
    public LiveSeason season;
    public LiveUnlock[] unlocks;
}

[Serializable]
public class LivePlayer
{
    public string id;
    public string username;
    public string displayName;
    public string createdAt;
}

[Serializable]
public class LiveStats
{
    public int kills;
    public int deaths;
    public int wins;
    public int matches;
    public int objectiveScore;
}

[Serializable]
public class LiveSeason
{
    public string id;
    public string name;
    public int level;
    public int seasonXp;
    public int kills;
    public int asValKillRequirement;
    public int asValKillsRemaining;
    public bool asValUnlocked;
    public string rewardWeapon;
}

[Serializable]
public class LiveUnlock
{
    public string weaponId;
    public bool unlocked;
    public string unlockedAt;
}
