// One test for each job in the jobs list, each through the plug-in as the host loads it.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test starts the plug-in through the inherited Start and judges it only by its effects: the
/// texts and textures a Repaint recorded in Engine.Drawn, the saved config text, the log, and the
/// state of game objects, input and cursor.
/// </summary>
public class JobTests : HostTest
{
    [Fact]
    public void Job01_LoadBindsTheSettingsAndUsesTheSavedOnes()
    {
        // This is written before Start so that ConfigFile reads it when opened, and Bind then
        // takes the saved false over the default.
        SaveConfig("[General]\nShowWallHealth = false\n");
        Start();
        Assert.Contains("[Info   :", Log.ToString());
        Assert.Contains("] Party HUD v0.5.1 initialized.", Log.ToString());
        string[] lines = File.ReadAllLines(ConfigFile);
        // Save writes one "key = value" line per bound entry, so 23 such lines mean 23 settings
        // were bound, each only once.
        Assert.Equal(23, lines.Count(line => line.Contains(" = ")));
        // GroupBy keeps sections in the order they are first seen, so this list is the order in
        // which the settings are bound.
        Assert.Equal(new[] { "[General]", "[Appearance]", "[BuildInspector]", "[Hotkeys]", "[TeammateOutlines]" }, lines.Where(line => line.StartsWith("[")));
        Assert.Equal("false", Saved("General", "ShowWallHealth"));
        // The saved false hides the wall row, while the King row, which this file does not turn
        // off, still shows.
        Assert.DoesNotContain("WALL (2)", Texts());
        Assert.Contains("KING", Texts());
    }

    [Fact]
    public void Job02_PartyPanelShowsTheRosterWhileAClientRuns()
    {
        // The second player's name is only whitespace; the expected roster shows that player as
        // "Connecting..." with the badge HU.
        FirstPersonController.LocalPlayers[1].NetworkplayerName = " ";
        Start();
        AssertInOrder("PARTY STATUS", "1 DOWN", "3 / 4", "Aldric", "100 / 100", "Warrior", "HOST", "ALIVE",
            "HU", "Connecting...", "63 / 120", "Hunter", "42ms", "ALIVE", "MA", "Cedric", "0 / 90", "Mage", "137ms", "DOWN");
        // The Warrior has an icon, so no badge; the Hunter at 52% gets an amber bar.
        Assert.DoesNotContain("WA", Texts());
        Assert.Contains(Engine.Drawn, drawn => drawn.Texture != null && drawn.Texture.width == 128);
        Assert.Contains(Engine.Drawn, drawn => drawn.Texture != null && drawn.Color.Equals(new Color(0.97f, 0.72f, 0.30f)));

        // Once the client stops being active, one frame is enough for the whole panel to go.
        NetworkClient.active = false;
        Host.Run(1);
        Assert.DoesNotContain("PARTY STATUS", Texts());
    }

    [Fact]
    public void Job03_HostSeesEachRemoteRoundTripTime()
    {
        Start();
        AssertInOrder("Aldric", "HOST", "Brenna", "42ms", "Cedric", "137ms");
        Assert.DoesNotContain("Host RTT unavailable", Log.ToString());

        // With no client connection left, the remote pings read "--" and a log line reports 2
        // remote players and 0 server connections.
        foreach (FirstPersonController player in FirstPersonController.LocalPlayers) player.connectionToClient = null;
        Host.Run(1);
        AssertInOrder("Brenna", "--", "Cedric", "--");
        Assert.Contains("Host RTT unavailable: remotePlayers=2, serverConnections=0, rttMember=True", Log.ToString());
    }

    [Fact]
    public void Job04_HunterShowsTheBearFoundBySyncedReferenceOrOwner()
    {
        Start();
        AssertInOrder("Brenna", "Hunter", "BEAR", "80 / 150", "Cedric");

        Companion synced = new GameObject("Bear 2").AddComponent<Companion>();
        synced.NetworkcurrentHealth = 0f;
        synced.NetworkcurrentMaxHealth = 150f;
        synced.NetworksyncIsKnockedOut = true;
        // Pointing the synced reference at a new, knocked-out bear switches the row to it while
        // the first bear still exists, so the synced reference is preferred.
        FirstPersonController.LocalPlayers[1].NetworksyncCompanion = synced;
        Host.Run(1);
        AssertInOrder("Brenna", "Hunter", "BEAR - DOWN", "0 / 150", "Cedric");
    }

    [Fact]
    public void Job05_WallSectionsAreSummed()
    {
        Start();
        // The two sections' health is added up to 300 of 1000, and one section is destroyed.
        AssertInOrder("WALL (2)", "300 / 1000", "BREACHED - REPAIR");

        WallStats broken = UnityEngine.Object.FindObjectsByType<WallStats>(FindObjectsSortMode.None)[1];
        broken.NetworkcurrentHealth = 450f;
        broken.NetworkisDestroyed = false;
        // Raising the destroyed section to 450 and repairing it gives 300 + 450 = 750, so it held
        // 0 before and the other section holds 300; four frames pass before the check.
        Host.Run(4);
        AssertInOrder("WALL (2)", "750 / 1000", "DEFENSE");
    }

    [Fact]
    public void Job06_KingHealthIsFoundReadAndItsSourceLoggedOnce()
    {
        // Three frames run, yet the source line must be in the log only once.
        Start(3);
        AssertInOrder("KING", "750 / 1000", "PROTECT THE KING");
        Assert.Single(Log.ToString().Split('\n'), line => line.Contains("King HP source: KingStats.NetworkcurrentHealth / NetworkcurrentMaxHealth"));

        UnityEngine.Object.FindObjectsByType<KingStats>(FindObjectsSortMode.None)[0].NetworkcurrentHealth = 0f;
        Host.Run(1);
        AssertInOrder("KING", "0 / 1000", "KING DOWN");
    }

    [Fact]
    public void Job07_RemoteTeammatesAreOutlinedUntilTheOptionIsOff()
    {
        Start();
        // The host's own character, player 0, gets no outline; only the two remote teammates do,
        // each in its own colour.
        Assert.Null(Visuals(0).GetComponent<QuickOutline>());
        QuickOutline brenna = Visuals(1).GetComponent<QuickOutline>();
        QuickOutline cedric = Visuals(2).GetComponent<QuickOutline>();
        Assert.True(brenna.enabled);
        Assert.Equal(new Color(0.24f, 0.88f, 0.96f, 1f), brenna.OutlineColor);
        Assert.Equal(new Color(1f, 0.34f, 0.36f, 1f), cedric.OutlineColor);
        Assert.Equal(QuickOutline.Mode.OutlineAll, brenna.OutlineMode);
        Assert.Equal(3f, brenna.OutlineWidth);
        Renderer renderer = Visuals(1).GetComponent<Renderer>();
        // While outlined, the renderer carries 3 shared materials; once the option is off, its
        // single material is all that is left.
        Assert.Equal(3, renderer.sharedMaterials.Length);

        // F7 opens settings, the control drawn after the "Teammate outlines" label is its toggle,
        // and one frame later the outlines are gone.
        Press(KeyCode.F7);
        Click(After("Teammate outlines"));
        Host.Run(1);
        Assert.Null(Visuals(1).GetComponent<QuickOutline>());
        Assert.Single(renderer.sharedMaterials);
    }

    [Fact]
    public void Job08_OutlinedTeammatesNamesAreDrawnAboveThem()
    {
        Start();
        AssertInOrder("Brenna", "Cedric", "PARTY STATUS");
        Drawing name = Find("Brenna");
        // This is a point above the first remote character. The name is centred on its screen x,
        // and because screen y grows upward while GUI y grows downward, the name's top is at
        // Screen.height − top.y + 14 + 1.
        Vector3 top = Camera.main.WorldToScreenPoint(new Vector3(-1.5f, 2.12f, 2f));
        Assert.Equal(top.x, name.Rect.x + name.Rect.width / 2f, 1);
        Assert.Equal(Screen.height - top.y + 14f + 1f, name.Rect.y, 1);

        // With the camera moved to z = 5, no name is drawn before the panel, so the panel title is
        // the first text.
        Camera.main.transform.position = new Vector3(0f, 1.6f, 5f);
        Host.Run(1);
        Assert.Equal("PARTY STATUS", Texts()[0]);
    }

    [Fact]
    public void Job09_HostInspectsEachTeammatesMergedBuild()
    {
        Start();
        Press(KeyCode.F8);
        // F8 opens the inspector on the first of two remote players, with the upgrades grouped as
        // rings, tomes and unknown, each group with its count.
        AssertInOrder("PLAYER BUILD", "Brenna", "1 / 2", "1 RINGS  |  1 TOMES  |  1 UNKNOWN", "RINGS  (1)", "Ring of Vigor", "+17.5%", "LVL 3",
            "TOMES  (1)", "Tome of Haste", "—", "UNKNOWN UPGRADES  (1)", "relic_of_old", "—", "F8 CLOSE   F9 PLAYER", "PGUP PREV   PGDN NEXT   1/1");
        // F9 moves on to the second player, who has no build data.
        Press(KeyCode.F9);
        AssertInOrder("PLAYER BUILD", "Cedric", "2 / 2", "BUILD DATA UNAVAILABLE");

        // The inspector needs the server: once the server stops, it closes after one frame.
        NetworkServer.active = false;
        Host.Run(1);
        Assert.DoesNotContain("PLAYER BUILD", Texts());
    }

    [Fact]
    public void Job10_SettingsWindowTakesInputAndCursorAndHandsThemBack()
    {
        Start();
        // The cursor starts locked and hidden so the test can see the window change it and then
        // give back exactly this state.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        Press(KeyCode.F7);
        Assert.Contains("PARTY HUD SETTINGS", Texts());
        Assert.Equal(InputManager.InputState.Menu, InputManager.Instance.CurrentInputState);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);

        // Closing with the X button restores the gameplay input state and the locked, hidden
        // cursor.
        Click("X");
        Assert.DoesNotContain("PARTY HUD SETTINGS", Texts());
        Assert.Equal(InputManager.InputState.Gameplay, InputManager.Instance.CurrentInputState);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);

        // At a lower resolution the HUD is drawn scaled down, and its button still takes the click.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        Screen.width = 1280;
        Screen.height = 720;
        Host.Run(1);
        // Record stores rects after GUI.matrix scaling, so this click aims at the button where it
        // appears on the 1280×720 screen.
        Click("SETTINGS");
        Assert.Contains("PARTY HUD SETTINGS", Texts());
    }

    [Fact]
    public void Job11_DisplayAndLayoutChangesAreAppliedAndSaved()
    {
        Start();
        Press(KeyCode.F7);
        // The toggle is the drawing just after its label; the click saves at once, because setting
        // an entry's Value calls Save.
        Click(After("Wall health"));
        Assert.Equal("false", Saved("General", "ShowWallHealth"));
        Assert.Equal("OFF", After("Wall health").Text);
        // The mouse still rests on the toggle, so the footer shows its tooltip.
        Assert.Contains("Display the durability of defensive walls.", Texts());
        Host.Run(4);
        Assert.DoesNotContain("WALL (2)", Texts());

        Click("LAYOUT");
        Click("+");
        // One press of + moves the horizontal offset to 9 and saves it.
        Assert.Equal("9", Saved("Appearance", "LeftOffset"));
        Assert.Contains("HORIZONTAL OFFSET SAVED", Texts());
        // The expected x is 9 + 12 × 1.064 = 21.768, checked to two decimals.
        Assert.Equal(9f + 12f * 1.064f, Find("PARTY STATUS").Rect.x, 2);

        Drawing size = Find("HUD size");
        // The press lands 185 + 192 × 0.6 = 300.2 to the right of the label, 0.6 of the way along
        // the track, so HorizontalSlider returns left + 0.6 × (right − left), which must be saved
        // as 1.34.
        Click(size.Rect.x + 185f + 192f * 0.6f, size.Rect.y + 15f);
        Assert.Equal("1.34", Saved("Appearance", "Scale"));
        AssertInOrder("HUD size", "134%");
        Assert.Contains("HUD SIZE SAVED", Texts());

        Click("BOTTOM LEFT");
        Assert.Equal("BottomLeft", Saved("Appearance", "Anchor"));
        // Boolean entries are saved as lower-case true or false.
        Click(After("Scale with resolution"));
        Assert.Equal("false", Saved("Appearance", "AutoScaleToResolution"));
    }

    [Fact]
    public void Job12_HotkeysAreCapturedCheckedAndRestored()
    {
        Start();
        Press(KeyCode.F7);
        Click("HOTKEYS");
        Click(After("Open settings"));
        Assert.Contains("PRESS KEY...", Texts());
        // F8 already opens the build inspector, so it is refused and the capture stays open for
        // the next key.
        Press(KeyCode.F8);
        Assert.Contains("KEY ALREADY USED. CHOOSE ANOTHER.", Texts());
        Press(KeyCode.F6, KeyCode.LeftControl);
        Assert.Contains("HOTKEY SAVED: LCTRL+F6", Texts());
        // KeyboardShortcut.ToString puts the modifiers before the main key, joined by " + ".
        Assert.Equal("LeftControl + F6", Saved("Hotkeys", "ToggleSettings"));

        Click(After("Open builds"));
        // Escape cancels the capture and leaves the builds hotkey at F8.
        Press(KeyCode.Escape);
        Assert.Contains("KEY CAPTURE CANCELLED", Texts());
        Assert.Equal("F8", Saved("Hotkeys", "ToggleBuildInspector"));

        Click("RESTORE DEFAULT HOTKEYS");
        Assert.Contains("DEFAULT HOTKEYS RESTORED", Texts());
        Assert.Equal(new[] { "F7", "F8", "F9", "PageDown", "PageUp" },
            new[] { "ToggleSettings", "ToggleBuildInspector", "NextBuildPlayer", "NextBuildPage", "PreviousBuildPage" }.Select(key => Saved("Hotkeys", key)));
    }

    [Fact]
    public void Job13_NothingIsDrawnOrOpenedWhileAGameMenuIsUp()
    {
        // Each action opens one kind of game menu on a fresh object, and every one of them must
        // block the HUD and its hotkeys.
        Action<GameObject>[] menus =
        {
            menu => menu.AddComponent<ShopMenu>().IsOpen = true,
            menu => menu.AddComponent<CharacterSelectionScreen>().IsOpen = true,
            menu => menu.AddComponent<GlobalMissionMenu>().IsOpen = true,
            menu => menu.AddComponent<InventoryScreen>().Open(),
            menu => menu.AddComponent<RogueLikeUpgradeMenu>().IsOpen = true,
            menu => menu.AddComponent<LoadingScreen>().Show()
        };
        Start();
        foreach (Action<GameObject> open in menus)
        {
            var menu = new GameObject("Menu");
            open(menu);
            Press(KeyCode.F7);
            Press(KeyCode.F8);
            // F7 and F8 were both pressed, yet nothing is drawn and the input state stays
            // Gameplay.
            Assert.Empty(Texts());
            Assert.Equal(InputManager.InputState.Gameplay, InputManager.Instance.CurrentInputState);

            // Destroy acts at once here, so one frame later the panel is back, and the earlier F8
            // press has not left the inspector open.
            UnityEngine.Object.Destroy(menu);
            Host.Run(1);
            Assert.Contains("PARTY STATUS", Texts());
            Assert.DoesNotContain("PLAYER BUILD", Texts());
        }
    }

    [Fact]
    public void Job14_TheGameFontIsUsedWithItsOwnSizesOnceLoaded()
    {
        // Exactly one font must exist before the new one is made, or Single throws.
        Font regular = Resources.FindObjectsOfTypeAll<Font>().Single();
        // This second font's name differs only by a trailing 2, and the drawings must still use
        // the first font.
        new Font("Jersey10-Regular2");
        Start(40);
        Assert.Same(regular, Find("PARTY STATUS").Font);
        Assert.Equal(24, Find("PARTY STATUS").FontSize);
        Assert.Equal(20, Find("Aldric").FontSize);
        // The names above the characters keep the default font.
        Assert.Null(Find("Brenna").Font);
        Assert.Single(Log.ToString().Split('\n'), line => line.Contains("UI font: Jersey10-Regular"));
    }

    [Fact]
    public void Job15_DisablingOrDestroyingThePluginCleansUp()
    {
        BaseUnityPlugin plugin = Start();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        // With the inspector and the settings window open and outlines on, disabling the plug-in
        // has state to hand back.
        Press(KeyCode.F8);
        Press(KeyCode.F7);
        Assert.NotNull(Visuals(1).GetComponent<QuickOutline>());

        // Setting enabled to false calls OnDisable at once, because the plug-in's object is
        // active.
        plugin.enabled = false;
        Assert.Equal(InputManager.InputState.Gameplay, InputManager.Instance.CurrentInputState);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Null(Visuals(1).GetComponent<QuickOutline>());
        // Once turned back on, the plug-in must not reopen the windows it had open.
        plugin.enabled = true;
        Host.Run(1);
        Assert.DoesNotContain("PLAYER BUILD", Texts());
        Assert.DoesNotContain("PARTY HUD SETTINGS", Texts());

        Press(KeyCode.F7);
        // Destroying the object calls OnDisable and OnDestroy on its components at once, so the
        // checks can follow right away.
        UnityEngine.Object.Destroy(plugin.gameObject);
        Assert.Equal(InputManager.InputState.Gameplay, InputManager.Instance.CurrentInputState);
        Assert.False(Cursor.visible);
        Assert.Null(Visuals(1).GetComponent<QuickOutline>());
        Assert.Single(Visuals(1).GetComponent<Renderer>().sharedMaterials);
    }
}
