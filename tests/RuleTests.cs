// The rules, branches and error paths that the jobs rest on, through the plug-in as the host loads it.
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class RuleTests : HostTest
{
    /// <summary>
    /// Index 0 is the player whose row is drawn first, Aldric; 1 and 2 are Brenna and Cedric.
    /// </summary>
    private static List<FirstPersonController> Players => FirstPersonController.LocalPlayers;

    [Fact]
    public void Panel_HealthRoundsUpNeverBelowZeroAndShowsDashesWithoutStats()
    {
        // 12.3 is shown as 13, a missing PlayerStats gives "-- / --", and -5 is shown as 0 rather
        // than negative.
        Players[0].PlayerStats.NetworksyncCurrentHealth = 12.3f;
        Players[1].PlayerStats = null;
        Players[2].PlayerStats.NetworksyncCurrentHealth = -5f;
        Start();
        AssertInOrder("Aldric", "13 / 100", "Brenna", "-- / --", "Cedric", "0 / 90");
    }

    [Fact]
    public void Panel_PlacedByScaleAnchorAndOffsetsAndShrunkToFitASmallScreen()
    {
        SaveConfig("[Appearance]\nScale = 1.5\nAnchor = BottomLeft\nLeftOffset = 100\nBottomOffset = 20\nAutoScaleToResolution = false\n");
        Start();
        // Expected on-screen scale is the configured 1.5 times 1.12 times 0.95, about 1.596, so
        // the title's left edge lands near 100 + 12 × 1.596 = 119.15.
        float scale = 1.5f * 1.12f * 0.95f;
        Assert.Equal(100f + 12f * scale, Find("PARTY STATUS").Rect.x, 2);
        // BottomLeft with BottomOffset 20 on a 1080-high screen puts the panel's lowest edge at
        // 1060.
        Assert.Equal(1080f - 20f, PanelBottom(), 1);

        // On a 400-high screen the panel is shrunk until its height, bottom minus top, is 400 - 16
        // = 384.
        Screen.width = 1280;
        Screen.height = 400;
        Host.Run(1);
        Assert.Equal(400f - 16f, PanelBottom() - Engine.Drawn.Where(drawn => drawn.Rect.x < 300f).Min(drawn => drawn.Rect.y), 1);
    }

    /// <summary>
    /// Everything drawn left of x = 300 is taken as the panel; this returns its lowest edge.
    /// </summary>
    private static float PanelBottom() => Engine.Drawn.Where(drawn => drawn.Rect.x < 300f).Max(drawn => drawn.Rect.y + drawn.Rect.height);

    [Fact]
    public void Panel_HiddenWhileDisabledYetTheSettingsStillOpen()
    {
        // With Enabled false nothing is drawn and teammates get no outline, but F7 still opens
        // settings, and the toggle after "Party HUD" brings the panel back.
        SaveConfig("[General]\nEnabled = false\n");
        Start();
        Assert.Empty(Texts());
        Assert.Null(Visuals(1).GetComponent<QuickOutline>());
        Press(KeyCode.F7);
        Click(After("Party HUD"));
        Host.Run(1);
        Assert.Contains("PARTY STATUS", Texts());
    }

    [Fact]
    public void Ping_SecondsBecomeWholeMillisecondsWithZeroOrNaNAsNoSample()
    {
        // Round-trip time is read in seconds: 0.0002 s is shown as 1ms, 1.5 s (1500 ms) as 999+ms,
        // and NaN or 0 as "--".
        Players[1].connectionToClient.rtt = 0.0002;
        Players[2].connectionToClient.rtt = 1.5;
        Host.AddPlayer("Dara", PlayerClass.Rogue, 50f, 50f, double.NaN, 3f);
        Host.AddPlayer("Eve", PlayerClass.Miner, 50f, 50f, 0d, 4f);
        Start();
        AssertInOrder("Brenna", "1ms", "Cedric", "999+ms", "Dara", "--", "Eve", "--");

        // On a remote player's machine there is no connection to read, so no ping column at all.
        NetworkServer.active = false;
        Host.Run(1);
        Assert.DoesNotContain("HOST", Texts());
        AssertInOrder("Cedric", "Mage", "DOWN - REVIVE");
    }

    [Fact]
    public void Companion_OnlyUnderAHunterAndWhileItsOptionIsOn()
    {
        // Players[1] is a Hunter, so its BEAR companion row shows; as an Archer it goes away, and
        // as a Hunter again it stays hidden once the companion option is switched off.
        Start();
        Assert.Contains("BEAR", Texts());
        Players[1].NetworkplayerClass = PlayerClass.Archer;
        Host.Run(1);
        Assert.DoesNotContain("BEAR", Texts());

        Players[1].NetworkplayerClass = PlayerClass.Hunter;
        Press(KeyCode.F7);
        Click(After("Hunter companion health"));
        Host.Run(1);
        Assert.DoesNotContain("BEAR", Texts());
    }

    [Fact]
    public void Walls_EachSectionClampedAndOnlyEnabledSectionsWithAMaximumCount()
    {
        // Every existing wall is destroyed first, so only the three added below are counted.
        foreach (WallStats wall in Object.FindObjectsByType<WallStats>(FindObjectsSortMode.None)) Object.Destroy(wall.gameObject);
        Host.AddWall(600f, false);
        Host.AddWall(100f, false).enabled = false;
        Host.AddWall(50f, false).NetworkcurrentMaxHealth = 0f;
        Start();
        // Only the first wall counts and is shown as 500 / 500: the disabled wall and the one with
        // a zero maximum are left out.
        AssertInOrder("WALL", "500 / 500", "DEFENSE");
    }

    [Fact]
    public void Outlines_WidthClampedAndThroughWallsChoosesTheMode()
    {
        // A width of 10 is clamped to 6, and ThroughWalls = false selects OutlineVisible.
        SaveConfig("[TeammateOutlines]\nWidth = 10\nThroughWalls = false\n");
        Start();
        QuickOutline outline = Visuals(1).GetComponent<QuickOutline>();
        Assert.Equal(6f, outline.OutlineWidth);
        Assert.Equal(QuickOutline.Mode.OutlineVisible, outline.OutlineMode);
    }

    [Fact]
    public void Outlines_WaitFifteenSecondsWhileTheirShadersAreUnusable()
    {
        // With the fill shader unsupported, no outline is added and the log promises a retry in 15
        // seconds.
        Shader.Find("Custom/Outline Fill").isSupported = false;
        Start();
        Assert.Null(Visuals(1).GetComponent<QuickOutline>());
        Assert.Contains("Skipped teammate outline: QuickOutline mask/fill shader is missing or unsupported. Retrying in 15 seconds.", Log.ToString());
        Shader.Find("Custom/Outline Fill").isSupported = true;
        // Even with the shader usable again, 56 runs are not enough to reach the retry; four more
        // runs are.
        Host.Run(56);
        Assert.Null(Visuals(1).GetComponent<QuickOutline>());
        Host.Run(4);
        Assert.NotNull(Visuals(1).GetComponent<QuickOutline>());
    }

    [Fact]
    public void Outlines_RebuiltWhenTheirMaterialsGoMissingAndUnusableRenderersSkipped()
    {
        // Visuals(2) renders with the internal error shader, so it is skipped and gets no outline.
        Visuals(2).GetComponent<Renderer>().sharedMaterials = new[] { new Material(Shader.Find("Hidden/InternalErrorShader")) };
        Start();
        Assert.Null(Visuals(2).GetComponent<QuickOutline>());
        QuickOutline first = Visuals(1).GetComponent<QuickOutline>();
        Renderer renderer = Visuals(1).GetComponent<Renderer>();
        // Trimming the outlined renderer to one material makes the outline count as broken; after
        // nine runs the old outline is destroyed, a new one is attached and the renderer has three
        // materials again.
        renderer.sharedMaterials = renderer.sharedMaterials.Take(1).ToArray();
        Host.Run(9);
        Assert.True(first == null);
        Assert.NotNull(Visuals(1).GetComponent<QuickOutline>());
        Assert.Equal(3, renderer.sharedMaterials.Length);
    }

    [Fact]
    public void Names_LongOnesCutToFitAndThoseNearTheEdgeSkipped()
    {
        // A 50-character name is cut to 35 characters plus "...".
        Players[1].NetworkplayerName = new string('W', 50);
        // Moving Visuals(2) to x = -10 takes it near the screen edge, so its name is not drawn and
        // the cut name is followed directly by the panel title.
        Visuals(2).GetComponent<Renderer>().bounds = new Bounds(new Vector3(-10f, 1f, 2f), new Vector3(0.8f, 2f, 0.8f));
        Start();
        Assert.Equal(new string('W', 35) + "...", Texts()[0]);
        Assert.Equal("PARTY STATUS", Texts()[1]);
    }

    [Fact]
    public void BuildInspector_OpensFromItsButtonAndSaysWhenThereIsNoTeammate()
    {
        // Every player except the first is destroyed, so BUILDS opens the inspector with only its
        // empty-state line, and a second click closes it.
        foreach (FirstPersonController teammate in Players.Skip(1).ToArray()) Object.Destroy(teammate.gameObject);
        Start();
        Click("BUILDS");
        Host.Run(1);
        AssertInOrder("PLAYER BUILD", "NO TEAMMATES TO INSPECT");
        Click("BUILDS");
        Assert.DoesNotContain("PLAYER BUILD", Texts());
    }

    [Fact]
    public void BuildInspector_PagesKeepHeadingsWithTheirRowsAndStayInRange()
    {
        // Twelve rings fill page one; the two tome_haste entries make a single Tome of Haste row
        // shown as x2.
        List<RogueUpgradeData> run = Players[1].RunPlayerData.rogueUpgrades;
        run.Clear();
        for (int ring = 0; ring < 12; ring++)
        {
            RogueLikeUpgradeManager.Instance.upgrades.Add(new RogueLikeUpgradeSO { ID = "ring_" + ring, Title = "Ring " + ring, UpgradeCategory = UpgradeCategory.Ring });
            run.Add(new RogueUpgradeData { upgradeID = "ring_" + ring });
        }
        run.Add(new RogueUpgradeData { upgradeID = "tome_haste" });
        run.Add(new RogueUpgradeData { upgradeID = "tome_haste" });
        Start();
        Press(KeyCode.F8);
        // The tomes' heading would still fit under the twelfth ring, but its row would not.
        AssertInOrder("RINGS  (12)", "Ring 11", "PGUP PREV   PGDN NEXT   1/2");
        Assert.DoesNotContain("TOMES  (1)", Texts());
        Press(KeyCode.PageDown);
        // A second PageDown on the last page stays on 2/2 rather than moving past it.
        Press(KeyCode.PageDown);
        AssertInOrder("TOMES  (1)", "Tome of Haste", "x2", "PGUP PREV   PGDN NEXT   2/2");
        Press(KeyCode.PageUp);
        Assert.Contains("PGUP PREV   PGDN NEXT   1/2", Texts());
    }

    [Fact]
    public void Settings_OpenOnlyFromGameplayOrDownedAndReturnToTheLocalPlayersState()
    {
        Start();
        // In the Menu state F7 is ignored; in the Downed state, with the player dead, it opens the
        // window.
        InputManager.Instance.SetState(InputManager.InputState.Menu, true);
        Press(KeyCode.F7);
        Assert.DoesNotContain("PARTY HUD SETTINGS", Texts());

        InputManager.Instance.SetState(InputManager.InputState.Downed, true);
        Players[0].PlayerStats.NetworkisDead = true;
        Press(KeyCode.F7);
        Assert.Contains("PARTY HUD SETTINGS", Texts());
        // Revived while the window was open.
        Players[0].PlayerStats.NetworkisDead = false;
        Press(KeyCode.F7);
        // Because the player was revived while the window was open, closing it returns to Gameplay
        // rather than Downed.
        Assert.Equal(InputManager.InputState.Gameplay, InputManager.Instance.CurrentInputState);
    }

    [Fact]
    public void Settings_AGameMenuClosesTheWindowAndTheHandBackWaitsForIt()
    {
        Start();
        // The cursor is locked first, so the later check shows the window had set it to None.
        Cursor.lockState = CursorLockMode.Locked;
        Press(KeyCode.F7);
        ShopMenu shop = new GameObject("Shop").AddComponent<ShopMenu>();
        shop.IsOpen = true;
        Host.Run(1);
        Assert.Equal(InputManager.InputState.Menu, InputManager.Instance.CurrentInputState);
        // The menu owns the cursor now, so it is left as the window set it.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        shop.IsOpen = false;
        Host.Run(1);
        // Once the shop closes, control goes back to Gameplay and the settings window is no longer
        // shown.
        Assert.Equal(InputManager.InputState.Gameplay, InputManager.Instance.CurrentInputState);
        Assert.DoesNotContain("PARTY HUD SETTINGS", Texts());
    }

    [Fact]
    public void Hotkeys_ASavedShortcutIsReadAtStartAndNeedsItsModifier()
    {
        // The saved shortcut is shown as LCTRL+F6; F6 alone does nothing and F7 no longer opens
        // settings.
        SaveConfig("[Hotkeys]\nToggleSettings = LeftControl + F6\n");
        Start();
        AssertInOrder("SETTINGS", "LCTRL+F6");
        Press(KeyCode.F6);
        Press(KeyCode.F7);
        Assert.DoesNotContain("PARTY HUD SETTINGS", Texts());
        Press(KeyCode.F6, KeyCode.LeftControl);
        Assert.Contains("PARTY HUD SETTINGS", Texts());
    }

    [Fact]
    public void Font_TheFallbackIsPickedUpByALaterLookup()
    {
        // With the only font gone, the title is drawn with no font at size 19.
        Object.Destroy(Resources.FindObjectsOfTypeAll<Font>().Single());
        Start();
        Assert.Null(Find("PARTY STATUS").Font);
        Assert.Equal(19, Find("PARTY STATUS").FontSize);
        // A font created later with this name is found by a lookup within 32 runs and used for the
        // title.
        Font fallback = new Font("Jersey10-Regular2");
        Host.Run(32);
        Assert.Same(fallback, Find("PARTY STATUS").Font);
    }
}
