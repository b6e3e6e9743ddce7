// Stand-in for the game's own assembly (Assembly-CSharp): players, their stats and companions, wall
// sections and the King. Mirror's synced values stand as Network... properties. No game code was used.
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public enum PlayerClass
{
    Warrior,
    Archer,
    Miner,
    Rogue,
    Bomber,
    Hunter,
    Mage,
    Herbalist
}

public class FirstPersonController : NetworkBehaviour
{
    public static List<FirstPersonController> LocalPlayers = new List<FirstPersonController>();

    /// <summary>The character's visual root.</summary>
    public Transform characterVisualsParent;

    public string NetworkplayerName { get; set; }
    public PlayerClass NetworkplayerClass { get; set; }
    public PlayerStats PlayerStats { get; set; }
    public Companion NetworksyncCompanion { get; set; }
    public RunPlayerData RunPlayerData { get; set; }
    public PlayerArchetypeSO PlayerArchetypeSO { get; set; }

    private void Awake()
    {
        LocalPlayers.Add(this);
    }

    private void OnDestroy()
    {
        LocalPlayers.Remove(this);
    }
}

public class PlayerStats : NetworkBehaviour
{
    public bool isDead;

    public float NetworksyncCurrentHealth { get; set; }
    public float NetworksyncMaxHealth { get; set; }

    /// <summary>
    /// Setting this only stores the value in isDead; a property that Mirror's weaver makes for a
    /// synced field also marks it dirty so the server sends the change to clients, which nothing
    /// does here.
    /// </summary>
    public bool NetworkisDead
    {
        get => isDead;
        set => isDead = value;
    }

    public float GetCurrentHealth()
    {
        return NetworksyncCurrentHealth;
    }
}

public class Companion : NetworkBehaviour
{
    public static List<Companion> LocalCompanions = new List<Companion>();

    public FirstPersonController Networkowner { get; set; }
    public float NetworkcurrentHealth { get; set; }
    public float NetworkcurrentMaxHealth { get; set; }
    public bool NetworksyncIsKnockedOut { get; set; }

    private void Awake()
    {
        LocalCompanions.Add(this);
    }

    private void OnDestroy()
    {
        LocalCompanions.Remove(this);
    }
}

public class WallStats : NetworkBehaviour
{
    public float NetworkcurrentHealth { get; set; }
    public float NetworkcurrentMaxHealth { get; set; }
    public bool NetworkisDestroyed { get; set; }
}

/// <summary>The King's health, synced as a wall section's is.</summary>
public class KingStats : NetworkBehaviour
{
    public float NetworkcurrentHealth { get; set; }
    public float NetworkcurrentMaxHealth { get; set; }
}
