// The host's part, which the game and its mod loader do for real: it builds a small game world through
// the stand-ins, loads the plug-in as the loader does and runs the engine's frames, printing the text
// the HUD drew. Everything printed about the HUD comes from what the plug-in drew.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Mirror;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Host.BuildWorld();
        BaseUnityPlugin plugin = Host.LoadPlugin();
        Host.Run(4);
        var shown = Print("Party panel", new List<Drawing>());
        Engine.Press(KeyCode.F8);
        Host.Run(2);
        shown = Print("After F8: build inspector", shown);
        Engine.Press(KeyCode.F7);
        Host.Run(1);
        Print("After F7: settings window", shown);
        Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
    }

    // Prints what the last frame drew that the previous print did not show, a line per row on screen.
    private static List<Drawing> Print(string title, List<Drawing> shown)
    {
        Console.WriteLine("== " + title + " ==");
        var texts = Engine.Drawn.Where(drawn => drawn.Text != null).ToList();
        float lineY = float.MinValue;
        var line = new List<string>();
        foreach (Drawing drawn in texts.Where(drawn => !shown.Any(old => old.Text == drawn.Text && old.Rect.Equals(drawn.Rect))))
        {
            if (Math.Abs(drawn.Rect.y - lineY) > 12f && line.Count > 0) { Console.WriteLine("  " + string.Join(" | ", line)); line.Clear(); }
            if (line.Count == 0) lineY = drawn.Rect.y;
            line.Add(drawn.Text);
        }
        if (line.Count > 0) Console.WriteLine("  " + string.Join(" | ", line));
        return texts;
    }
}

/// <summary>The example's game world and loader, which the tests build on too.</summary>
public static class Host
{
    public static void BuildWorld()
    {
        Engine.Reset();
        NetworkServer.active = true;
        NetworkClient.active = true;
        var game = new GameObject("GameManager");
        game.AddComponent<GameManager>();
        game.AddComponent<InputManager>().SetState(InputManager.InputState.Gameplay, true);
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.6f, -8f);
        new Font("Jersey10-Regular");

        var icons = new Texture2D(128, 64);
        game.AddComponent<PlayerArchetypeManager>().archetypes.Add(new PlayerArchetypeSO { PlayerClass = PlayerClass.Warrior, Icon = Sprite.Create(icons, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) });
        var upgrades = game.AddComponent<RogueLikeUpgradeManager>().upgrades;
        upgrades.Add(new RogueLikeUpgradeSO { ID = "ring_vigor", Title = "Ring of Vigor", UpgradeCategory = UpgradeCategory.Ring, Effect = new UpgradeCharacterStatEffect { baseValue = 0.05f }, BonusValuePerRarity = new[] { 1f, 1.5f } });
        upgrades.Add(new RogueLikeUpgradeSO { ID = "tome_haste", Title = "Tome of Haste", UpgradeCategory = UpgradeCategory.Tome, Effect = new UpgradeEffect { baseValue = 2f }, BonusValuePerRarity = new[] { 1f } });

        AddPlayer("Aldric", PlayerClass.Warrior, 100f, 100f, 0d, 0f).isLocalPlayer = true;
        FirstPersonController hunter = AddPlayer("Brenna", PlayerClass.Hunter, 62.4f, 120f, 0.042, -1.5f);
        AddPlayer("Cedric", PlayerClass.Mage, 0f, 90f, 0.137, 1.5f).PlayerStats.NetworkisDead = true;
        Companion bear = new GameObject("Bear").AddComponent<Companion>();
        bear.Networkowner = hunter;
        bear.NetworkcurrentHealth = 80f;
        bear.NetworkcurrentMaxHealth = 150f;
        hunter.RunPlayerData = new RunPlayerData();
        foreach (var (id, rarity) in new[] { ("ring_vigor", 0), ("tome_haste", 0), ("ring_vigor", 0), ("relic_of_old", 0), ("ring_vigor", 1) })
            hunter.RunPlayerData.rogueUpgrades.Add(new RogueUpgradeData { upgradeID = id, rarity = rarity });

        AddWall(300f, false);
        AddWall(0f, true);
        KingStats king = new GameObject("King").AddComponent<KingStats>();
        king.NetworkcurrentHealth = 750f;
        king.NetworkcurrentMaxHealth = 1000f;
    }

    /// <summary>A player with stats, a connection with the given round-trip time and visuals at x, two metres in front of the camera's line.</summary>
    public static FirstPersonController AddPlayer(string name, PlayerClass playerClass, float health, float maxHealth, double rtt, float x)
    {
        var body = new GameObject(name);
        FirstPersonController player = body.AddComponent<FirstPersonController>();
        player.NetworkplayerName = name;
        player.NetworkplayerClass = playerClass;
        player.PlayerStats = body.AddComponent<PlayerStats>();
        player.PlayerStats.NetworksyncCurrentHealth = health;
        player.PlayerStats.NetworksyncMaxHealth = maxHealth;
        player.connectionToClient = new NetworkConnectionToClient { rtt = rtt };
        var visuals = new GameObject(name + " Visuals");
        visuals.transform.parent = body.transform;
        Renderer renderer = visuals.AddComponent<SkinnedMeshRenderer>();
        renderer.bounds = new Bounds(new Vector3(x, 1f, 2f), new Vector3(0.8f, 2f, 0.8f));
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
        player.characterVisualsParent = visuals.transform;
        return player;
    }

    public static WallStats AddWall(float health, bool destroyed)
    {
        WallStats wall = new GameObject("Wall").AddComponent<WallStats>();
        wall.NetworkcurrentHealth = health;
        wall.NetworkcurrentMaxHealth = 500f;
        wall.NetworkisDestroyed = destroyed;
        return wall;
    }

    /// <summary>As the loader does: the class marked [BepInPlugin] in the plug-in's assembly, added to its manager object.</summary>
    public static BaseUnityPlugin LoadPlugin()
    {
        Type type = Assembly.Load("PartyHud").GetTypes().First(candidate => candidate.GetCustomAttribute<BepInPlugin>() != null);
        return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
    }

    public static void Run(int frames)
    {
        for (int frame = 0; frame < frames; frame++) Engine.Frame();
    }
}
