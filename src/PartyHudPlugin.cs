/*
 * A BepInEx plugin for a Mirror-networked Unity game that draws an immediate-mode party panel and,
 * optionally, teammate outlines with name labels, a host-only build inspector and an in-game
 * settings window. Update reads hotkeys every frame, then at most every 0.2 seconds rebuilds
 * cached state: the roster, wall and King health, outlines and, while open, the build list. OnGUI
 * only draws from that cache, under its own computed GUI scale. Opening settings switches the
 * game's InputManager into Menu, and closing restores it, or defers the restore while a blocking
 * game menu is up. Game internals are read through statically cached reflection members, and read
 * failures are caught and logged at most once every ten seconds through one shared timer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;
using Cursor = UnityEngine.Cursor;

namespace StonewardsPartyHUD
{
    /// <summary>
    /// BepInEx reads this attribute to identify and load the plugin; the three constants below
    /// supply its GUID, display name and version string.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class PartyHudPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names the plugin's config file after this GUID, so changing it starts from a
        /// fresh set of saved settings.
        /// </summary>
        public const string PluginGuid = "community.stonewards.partyhud";
        public const string PluginName = "Stonewards Party HUD";
        /// <summary>
        /// Also written to the log once in Awake.
        /// </summary>
        public const string PluginVersion = "0.5.1";

        /// <summary>
        /// Minimum interval between state refreshes in Update. Wall, King and build timers are only
        /// checked when this gate opens, so their real periods round up to multiples of it: the
        /// 0.25 second King timer, for example, ends up reading at 0, 0.4, 0.8 seconds and so on.
        /// </summary>
        private const float RefreshSeconds = 0.20f;
        /// <summary>
        /// Every size below is in virtual units; OnGUI and DrawSettingsWindow multiply them into
        /// screen pixels through GUI.matrix.
        /// </summary>
        private const float PanelWidth = 278f;
        /// <summary>
        /// Default header height used by DrawStonewardsWindow, which is what the build inspector
        /// and settings window get.
        /// </summary>
        private const float HeaderHeight = 49f;
        /// <summary>
        /// The party panel's taller header, which also holds the SETTINGS and BUILDS buttons along
        /// its lower edge.
        /// </summary>
        private const float PartyHeaderHeight = 70f;
        /// <summary>
        /// Added to the party header only while at least one player is down, making room for the "N
        /// DOWN" label.
        /// </summary>
        private const float DownedHeaderExtraHeight = 9f;
        /// <summary>
        /// Row heights here must match the order and conditions DrawPanel uses to stack rows,
        /// because OnGUI sums them to size the panel before drawing.
        /// </summary>
        private const float RowHeight = 67f;
        private const float CompanionRowHeight = 38f;
        private const float WallRowHeight = 66f;
        private const float KingRowHeight = 66f;
        private const float FooterPadding = 8f;
        /// <summary>
        /// The two header buttons are placed at the bottom of the header, FooterPadding above its
        /// lower edge.
        /// </summary>
        private const float HudActionButtonWidth = 120f;
        private const float HudActionButtonHeight = 23f;
        private const float BuildWindowWidth = 540f;
        private const float BuildHeaderHeight = 112f;
        private const float BuildFooterHeight = 70f;
        /// <summary>
        /// Caps the inspector height; rows that do not fit are split into pages by
        /// PaginateBuildRows. At this cap the usable content is 720 - 112 - 70 = 538 units.
        /// </summary>
        private const float BuildMaxWindowHeight = 720f;
        private const float BuildItemRowHeight = 38f;
        private const float BuildSectionRowHeight = 31f;
        private const float BuildMessageRowHeight = 38f;
        /// <summary>
        /// The settings window has a fixed virtual size and is centred on screen at its own scale.
        /// </summary>
        private const float SettingsWidth = 500f;
        private const float SettingsHeight = 540f;
        /// <summary>
        /// Reference resolution for AutoScaleToResolution; a 1920x1080 screen gives a resolution
        /// factor of exactly 1.
        /// </summary>
        private const float ReferenceScreenWidth = 1920f;
        private const float ReferenceScreenHeight = 1080f;
        /// <summary>
        /// Multiplied into the configured scale together with ReadabilityScale, so the defaults
        /// give 1.0 * 1.12 * 0.95 = 1.064.
        /// </summary>
        private const float PanelSizeBoost = 0.95f;
        /// <summary>
        /// Shared palette; Fill tints the white texture with these for frames, headers, bars and
        /// buttons.
        /// </summary>
        private static readonly Color PanelFrame = new Color(0.72f, 0.64f, 0.48f);
        private static readonly Color PanelBackground = new Color(0.0745098f, 0.09019608f, 0.1254902f, 0.97f);
        private static readonly Color PanelHeader = new Color(0.29803923f, 0.18039216f, 0.1882353f);
        private static readonly Color PanelDivider = new Color(0.71f, 0.63f, 0.48f, 0.38f);
        private static readonly Color SlotBackground = new Color(0.25f, 0.32f, 0.38f);
        private static readonly Color BarTrack = new Color(0.16f, 0.18f, 0.20f, 1f);
        private static readonly Color SettingsRowFill = new Color(0.22352941f, 0.23921569f, 0.27450982f);
        private static readonly Color SettingsTrackFill = new Color(0.49803922f, 0.5019608f, 0.5137255f);
        private static readonly Color SettingsLightFill = new Color(0.7372549f, 0.7372549f, 0.74509805f);
        private static readonly Color SettingsGripFill = new Color(0.93333334f, 0.93333334f, 0.93333334f);
        private static readonly Color SettingsDarkText = new Color(0.0745098f, 0.09019608f, 0.1254902f);
        private static readonly Color HudButtonFill = new Color(0.21568628f, 0.23137255f, 0.27058825f);
        private static readonly Color HudButtonHover = new Color(0.27450982f, 0.29411766f, 0.34117648f);
        private static readonly Color HudButtonActive = new Color(0.30980393f, 0.22352941f, 0.23921569f);
        private static readonly Color HudButtonDisabled = new Color(0.13333334f, 0.14117648f, 0.16078432f);
        private static readonly Color HudButtonGold = new Color(0.9411765f, 0.78431374f, 0.36862746f);
        private static readonly Color HudButtonText = new Color(0.9490196f, 0.9490196f, 0.9490196f);
        private static readonly Color HudButtonMuted = new Color(0.6627451f, 0.68235296f, 0.7176471f);
        /// <summary>
        /// Game members read by reflection, resolved once when the type is initialised. Any of them
        /// can come back null when the member is absent, and every use below checks for that before
        /// reading.
        /// </summary>
        private static readonly FieldInfo UpgradeBaseValueField = typeof(UpgradeEffect).GetField("baseValue", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo InventoryRootField = typeof(InventoryScreen).GetField("inventoryScreen", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo LoadingScreenInstanceField = typeof(LoadingScreen).GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo LoadingScreenElementField = typeof(LoadingScreen).GetField("_loadingScreenElement", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo CharacterVisualsParentField = typeof(FirstPersonController).GetField("characterVisualsParent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo OutlineMaskMaterialField = typeof(QuickOutline).GetField("outlineMaskMaterial", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo OutlineFillMaterialField = typeof(QuickOutline).GetField("outlineFillMaterial", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// The connection's rtt is looked up both as a property and as a field, so whichever form
        /// exists can be read; TryReadHostPing prefers the property.
        /// </summary>
        private static readonly PropertyInfo HostConnectionRttProperty = typeof(NetworkConnectionToClient).GetProperty("rtt", BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo HostConnectionRttField = typeof(NetworkConnectionToClient).GetField("rtt", BindingFlags.Instance | BindingFlags.Public);
        /// <summary>
        /// Rebuilt on every roster refresh and read only by the drawing code; the initial capacity
        /// matches the "/ 4" count shown in the header.
        /// </summary>
        private readonly List<PlayerEntry> _players = new List<PlayerEntry>(4);
        /// <summary>
        /// Supplies King health through TryRead; its SourceDescription is logged the first time a
        /// read succeeds.
        /// </summary>
        private readonly KingHealthReader _kingReader = new KingHealthReader();
        /// <summary>
        /// Maps each remote player to the QuickOutline component this plugin added. Only components
        /// recorded here are ever destroyed, so game-owned components are left alone.
        /// </summary>
        private readonly Dictionary<FirstPersonController, OutlineEntry> _teamOutlines = new Dictionary<FirstPersonController, OutlineEntry>();
        /// <summary>
        /// Scratch list for stale keys, because entries cannot be removed from _teamOutlines while
        /// it is being enumerated.
        /// </summary>
        private readonly List<FirstPersonController> _expiredOutlines = new List<FirstPersonController>();
        /// <summary>
        /// Remote players' builds, rebuilt by RefreshBuildInspector; _buildPlayerIndex selects
        /// which one is shown.
        /// </summary>
        private readonly List<PlayerBuildEntry> _buildPlayers = new List<PlayerBuildEntry>();

        private bool _showBuilds;
        private float _nextBuildRefresh;
        private int _buildPlayerIndex;
        /// <summary>
        /// The page hotkey can push this past the last page; OnGUI clamps it back on the next
        /// repaint once the page count is known.
        /// </summary>
        private int _buildPage;
        private bool _settingsOpen;
        private int _settingsTab;
        /// <summary>
        /// Cursor state captured by OpenSettings and put back by CloseSettings when it is allowed
        /// to restore the cursor.
        /// </summary>
        private CursorLockMode _previousCursorLock;
        private bool _previousCursorVisible;
        /// <summary>
        /// Fallback return state if no local player with stats can be found when settings close.
        /// </summary>
        private InputManager.InputState _inputStateBeforeSettings;
        /// <summary>
        /// True only while the plugin itself holds the input state in Menu, so closing never
        /// overrides a state the game set.
        /// </summary>
        private bool _ownsSettingsInput;
        /// <summary>
        /// Set when settings closed while a game menu was open; Update keeps retrying the input
        /// restore until that menu is gone.
        /// </summary>
        private bool _settingsInputRestorePending;
        /// <summary>
        /// -1 when no hotkey is being captured, otherwise the 0-4 index understood by
        /// SettingsShortcutEntry.
        /// </summary>
        private int _capturingShortcut = -1;
        /// <summary>
        /// Feedback shown in the settings footer after a save, a cancel or a rejected key.
        /// </summary>
        private string _settingsNotice = "";

        /// <summary>
        /// Bound in Awake; values are read live each frame, so changes from the settings window or
        /// the config file apply without a restart.
        /// </summary>
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _scale;
        private ConfigEntry<float> _readabilityScale;
        private ConfigEntry<bool> _autoScaleToResolution;
        private ConfigEntry<bool> _showCompanionHealth;
        private ConfigEntry<bool> _showWallHealth;
        private ConfigEntry<bool> _showKingHealth;
        private ConfigEntry<bool> _showHostPing;
        private ConfigEntry<bool> _enableBuildInspector;
        private ConfigEntry<KeyboardShortcut> _toggleSettingsShortcut;
        private ConfigEntry<KeyboardShortcut> _toggleBuildInspectorShortcut;
        private ConfigEntry<KeyboardShortcut> _nextBuildPlayerShortcut;
        private ConfigEntry<KeyboardShortcut> _nextBuildPageShortcut;
        private ConfigEntry<KeyboardShortcut> _previousBuildPageShortcut;
        private ConfigEntry<bool> _showTeammateOutlines;
        private ConfigEntry<bool> _showPlayerNames;
        private ConfigEntry<float> _playerNameVerticalOffset;
        private ConfigEntry<bool> _outlinesThroughWalls;
        private ConfigEntry<float> _outlineWidth;
        private ConfigEntry<int> _leftOffset;
        private ConfigEntry<int> _topOffset;
        private ConfigEntry<int> _bottomOffset;
        private ConfigEntry<PanelAnchor> _anchor;
        /// <summary>
        /// Panel size in screen pixels from the last OnGUI pass; SettingsOffset uses it to cap the
        /// offsets. Both stay zero until the panel has been drawn once.
        /// </summary>
        private float _hudRenderedWidthPx;
        private float _hudRenderedHeightPx;
        /// <summary>
        /// All timers compare against Time.unscaledTime, so they keep running while the game's time
        /// scale is paused or slowed.
        /// </summary>
        private float _nextRefresh;
        private float _nextWallRefresh;
        private bool _hasWall;
        private float _wallHealth;
        private float _wallMaxHealth;
        private int _wallSections;
        private bool _wallBreached;
        private float _nextKingRefresh;
        private bool _hasKing;
        private float _kingHealth;
        private float _kingMaxHealth;
        private bool _kingSourceReported;
        /// <summary>
        /// Shared by every refresh and draw path, so one warning holds back warnings from all the
        /// others for ten seconds.
        /// </summary>
        private float _nextWarning;
        /// <summary>
        /// Spaces out the "Host RTT unavailable" diagnostic to once every 20 seconds.
        /// </summary>
        private float _nextPingDiagnostic;
        /// <summary>
        /// After a shader failure no new outlines are created until this time.
        /// </summary>
        private float _nextOutlineShaderRetry;
        /// <summary>
        /// Styles are created lazily in EnsureStyles, because GUI.skin can only be used from inside
        /// OnGUI.
        /// </summary>
        private GUIStyle _headingStyle;
        private GUIStyle _countStyle;
        private GUIStyle _nameStyle;
        private GUIStyle _classStyle;
        private GUIStyle _badgeStyle;
        private GUIStyle _healthStyle;
        private GUIStyle _statusStyle;
        private GUIStyle _companionStyle;
        private GUIStyle _alertStyle;
        private GUIStyle _worldNameStyle;
        private GUIStyle _wallStatusStyle;
        private GUIStyle _pingStyle;
        private GUIStyle _buildNameStyle;
        private GUIStyle _buildDetailStyle;
        private GUIStyle _buildEffectStyle;
        private GUIStyle _buildLevelStyle;
        private GUIStyle _buildHelpStyle;
        private GUIStyle _settingsButtonStyle;
        private GUIStyle _settingsValueStyle;
        private GUIStyle _settingsStepStyle;
        private GUIStyle _settingsSliderTrackStyle;
        private GUIStyle _settingsSliderThumbStyle;
        private GUIStyle _hudActionLabelStyle;
        private GUIStyle _hudShortcutStyle;
        /// <summary>
        /// Game font found by TryApplyNativeFont; the search is retried every eight seconds until
        /// it succeeds.
        /// </summary>
        private Font _nativeUiFont;
        private float _nextNativeFontLookup;

        /// <summary>
        /// Snapshot of one player built by RefreshRoster, so drawing never touches network objects
        /// directly.
        /// </summary>
        private sealed class PlayerEntry
        {
            public string Name;
            public string ClassName;
            public string Badge;
            public Sprite ClassIcon;
            public Color Accent;
            public float Health;
            public float MaxHealth;
            public bool HasStats;
            public bool IsDead;
            /// <summary>
            /// True on every entry when the host is showing ping; IsLocalHost marks the host's own
            /// row, which shows "HOST" rather than a number.
            /// </summary>
            public bool ShowHostPing;
            public bool IsLocalHost;
            public bool HasPing;
            public int PingMs;
            /// <summary>
            /// Null unless the player is a Hunter, companion health is enabled and a companion was
            /// found.
            /// </summary>
            public CompanionEntry Companion;
        }

        /// <summary>
        /// Records the visual root and the exact renderer set the outline was built from, so a
        /// change in either can be detected and the outline rebuilt.
        /// </summary>
        private sealed class OutlineEntry
        {
            public GameObject VisualRoot;
            public QuickOutline Component;
            public Renderer[] Renderers;
            /// <summary>
            /// Next time the renderers are checked for the outline materials, every two seconds.
            /// </summary>
            public float NextMaterialCheck;
        }

        private sealed class CompanionEntry
        {
            public float Health;
            public float MaxHealth;
            public bool IsKnockedOut;
        }

        /// <summary>
        /// One inspected teammate. Rows is the flattened list of headings, messages and items that
        /// pagination and drawing walk through in order.
        /// </summary>
        private sealed class PlayerBuildEntry
        {
            public FirstPersonController Player;
            public string Name;
            public bool HasRunData;
            public readonly List<BuildItemEntry> Rings = new List<BuildItemEntry>();
            public readonly List<BuildItemEntry> Tomes = new List<BuildItemEntry>();
            public readonly List<BuildItemEntry> Unknown = new List<BuildItemEntry>();
            public readonly List<BuildDisplayRow> Rows = new List<BuildDisplayRow>();
        }

        private enum BuildItemKind
        {
            Ring,
            Tome,
            Unknown
        }

        /// <summary>
        /// One entry per distinct upgrade ID. Acquisitions counts the copies in the run, and
        /// TotalRarityMultiplier adds up each copy's per-rarity bonus.
        /// </summary>
        private sealed class BuildItemEntry
        {
            public string ID;
            public string Name;
            public BuildItemKind Kind;
            public Sprite Icon;
            public RogueLikeUpgradeSO Definition;
            public int Acquisitions;
            public float TotalRarityMultiplier;
            /// <summary>
            /// Formatted stat change from GetBuildModifier, or "—" when none can be worked out.
            /// </summary>
            public string Modifier;
        }

        /// <summary>
        /// Exactly one of the three fields is set; BuildDisplayRowHeight tests Heading first, then
        /// Item, and anything else counts as a message.
        /// </summary>
        private sealed class BuildDisplayRow
        {
            public string Heading;
            public string Message;
            public BuildItemEntry Item;
        }

        /// <summary>
        /// Half-open row range [Start, End) plus the summed height of its rows; a default instance
        /// is an empty page.
        /// </summary>
        private sealed class BuildPageRange
        {
            public int Start;
            public int End;
            public float ContentHeight;
        }

        private enum PanelAnchor
        {
            TopLeft,
            BottomLeft
        }

        /// <summary>
        /// Each Bind returns the value already saved in the config file when there is one,
        /// otherwise the default given here. Section and key together name the saved value, so
        /// renaming either drops what the user had saved.
        /// </summary>
        private void Awake()
        {
            _enabled = Config.Bind("General", "Enabled", true, "Show the party status HUD when network players are present.");
            _scale = Config.Bind("Appearance", "Scale", 1.0f, "HUD size multiplier (clamped to 0.65 - 1.8).");
            _readabilityScale = Config.Bind("Appearance", "ReadabilityScale", 1.12f, "Extra panel enlargement (1.0 - 1.4), also applied to existing configurations.");
            _autoScaleToResolution = Config.Bind("Appearance", "AutoScaleToResolution", true, "Match the HUD's on-screen proportions across resolutions (reference 1920x1080). Shrink to fit native UI when necessary. Disable for fixed pixel sizing.");
            _showCompanionHealth = Config.Bind("Appearance", "ShowCompanionHealth", true, "Show a Hunter's companion health directly below the Hunter's entry.");
            _showWallHealth = Config.Bind("General", "ShowWallHealth", true, "Show combined defensive wall durability beneath the party roster.");
            _showKingHealth = Config.Bind("General", "ShowKingHealth", true, "Show the King's current and maximum health below wall health when available.");
            _showHostPing = Config.Bind("Appearance", "ShowHostPing", true, "On the hosting player's screen, show each remote player's real Mirror connection RTT in ms. Other clients never display unverified peer ping.");
            _enableBuildInspector = Config.Bind("BuildInspector", "Enabled", true, "Allow the hosting player to inspect teammates' rings. Other players do not need the mod.");
            _toggleSettingsShortcut = Config.Bind("Hotkeys", "ToggleSettings", new KeyboardShortcut(KeyCode.F7), "Open or close Party HUD's built-in settings menu in-game.");
            _toggleBuildInspectorShortcut = Config.Bind("Hotkeys", "ToggleBuildInspector", new KeyboardShortcut(KeyCode.F8), "Open or close the host-only build inspector. Supports key combinations with Ctrl, Shift and Alt.");
            _nextBuildPlayerShortcut = Config.Bind("Hotkeys", "NextBuildPlayer", new KeyboardShortcut(KeyCode.F9), "Select the next teammate in the build inspector.");
            _nextBuildPageShortcut = Config.Bind("Hotkeys", "NextBuildPage", new KeyboardShortcut(KeyCode.PageDown), "Show the next page of rings in the build inspector.");
            _previousBuildPageShortcut = Config.Bind("Hotkeys", "PreviousBuildPage", new KeyboardShortcut(KeyCode.PageUp), "Show the previous page of rings in the build inspector.");
            _showTeammateOutlines = Config.Bind("TeammateOutlines", "Enabled", true, "Outline remote teammates in the world (never the local player).");
            _showPlayerNames = Config.Bind("TeammateOutlines", "ShowPlayerNames", true, "Show each remote teammate's nickname near their outlined character.");
            _playerNameVerticalOffset = Config.Bind("TeammateOutlines", "PlayerNameVerticalOffset", 14f, "Pixels below the projected top of the teammate model (0 - 80); positive values move name labels down.");
            _outlinesThroughWalls = Config.Bind("TeammateOutlines", "ThroughWalls", true, "Show teammate silhouettes even when they are behind obstacles.");
            _outlineWidth = Config.Bind("TeammateOutlines", "Width", 3.0f, "Outline thickness; clamped to 0.5 - 6.0.");
            _anchor = Config.Bind("Appearance", "Anchor", PanelAnchor.TopLeft, "Panel location: TopLeft (recommended) or BottomLeft.");
            _leftOffset = Config.Bind("Appearance", "LeftOffset", 8, "Distance from the left screen edge, in screen pixels.");
            _topOffset = Config.Bind("Appearance", "TopOffset", 8, "Distance from the top screen edge in screen pixels.");
            _bottomOffset = Config.Bind("Appearance", "BottomOffset", 8, "Distance from the bottom screen edge in screen pixels.");
            Logger.LogInfo("Party HUD v" + PluginVersion + " initialized.");
        }

        private void Update()
        {
            // Checked first so the rest of the frame knows whether a game menu, shop or loading
            // screen owns the screen.
            bool gameMenuOpen = IsBlockingGameMenuOpen();
            // A game menu has taken over, so settings close without touching the cursor the menu
            // now controls; the input restore is deferred through the pending flag.
            if (_settingsOpen && gameMenuOpen) CloseSettings(false);
            // Retried every frame until the blocking menu closes or the game leaves Menu state
            // itself.
            if (_settingsInputRestorePending) RestoreSettingsInputWhenSafe(gameMenuOpen);
            // Ignored while a hotkey is being captured, so the settings key can itself be captured
            // as a new binding rather than closing the window.
            if (!gameMenuOpen && _capturingShortcut < 0 && _toggleSettingsShortcut.Value.IsDown())
            {
                if (_settingsOpen) CloseSettings(); else OpenSettings();
            }
            // Reasserted every frame because the game may relock the cursor while the settings
            // window is open.
            if (_settingsOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // When the HUD is disabled, outlines and the inspector are torn down and no refresh
            // runs. The settings hotkey above still works, so the HUD can be switched back on
            // in-game.
            if (!_enabled.Value)
            {
                RemoveAllOutlines();
                CloseBuildInspector();
                return;
            }

            // Only a listen host, with server and client both active, can inspect builds; on any
            // other machine the inspector is force-closed.
            bool canInspectBuilds = _enableBuildInspector.Value && NetworkServer.active && NetworkClient.active;
            if (!canInspectBuilds)
            {
                CloseBuildInspector();
            }
            else if (!gameMenuOpen && !_settingsOpen)
            {
                if (_toggleBuildInspectorShortcut.Value.IsDown())
                {
                    ToggleBuildInspector();
                }
                else if (_showBuilds)
                {
                    // An else-if chain, so at most one inspector action is taken per frame.
                    // Selecting a player wraps around: with three teammates the index goes 2 to 0,
                    // and the page goes back to the first.
                    if (_nextBuildPlayerShortcut.Value.IsDown() && _buildPlayers.Count > 0)
                    {
                        _buildPlayerIndex = (_buildPlayerIndex + 1) % _buildPlayers.Count;
                        _buildPage = 0;
                    }
                    else if (_nextBuildPageShortcut.Value.IsDown())
                    {
                        // No upper bound here; OnGUI clamps the page once it knows how many pages
                        // there are.
                        _buildPage++;
                    }
                    else if (_previousBuildPageShortcut.Value.IsDown())
                    {
                        _buildPage = Math.Max(0, _buildPage - 1);
                    }
                }
            }

            // Everything below runs at most once per RefreshSeconds, and the wall, King and build
            // refreshes add their own longer timers on top.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshSeconds;
            RefreshRoster();
            RefreshWallHealth();
            RefreshKingHealth();
            UpdateTeammateOutlines();
            if (_showBuilds && Time.unscaledTime >= _nextBuildRefresh)
            {
                // Build data is re-read every 0.8 seconds at most; ToggleBuildInspector zeroes
                // this timer so opening shows fresh data on the next tick.
                _nextBuildRefresh = Time.unscaledTime + 0.8f;
                RefreshBuildInspector();
            }
        }

        /// <summary>
        /// Same cleanup as OnDestroy; CloseSettings returns early when settings are closed and
        /// RemoveAllOutlines when nothing is tracked, so running both is harmless.
        /// </summary>
        private void OnDisable()
        {
            CloseSettings();
            RemoveAllOutlines();
            CloseBuildInspector();
        }

        private void OnDestroy()
        {
            CloseSettings();
            RemoveAllOutlines();
            CloseBuildInspector();
        }

        /// <summary>
        /// Opens settings only from Gameplay or Downed, so it never stacks on top of another menu
        /// state. It saves the cursor and input state first, then switches input to Menu and frees
        /// the cursor.
        /// </summary>
        private void OpenSettings()
        {
            InputManager input = InputManager.Instance;
            // Without the game's managers there is no input state to save or restore, so the
            // window stays closed.
            if (input == null || GameManager.Instance == null) return;

            InputManager.InputState currentState = input.CurrentInputState;
            if (currentState != InputManager.InputState.Gameplay && currentState != InputManager.InputState.Downed) return;

            _inputStateBeforeSettings = currentState;
            _settingsInputRestorePending = false;
            _previousCursorLock = Cursor.lockState;
            _previousCursorVisible = Cursor.visible;
            _settingsOpen = true;
            _ownsSettingsInput = true;
            _capturingShortcut = -1;
            _settingsNotice = "";
            input.SetState(InputManager.InputState.Menu, true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// With restoreCursor false the cursor is left to whatever menu has taken over, and any
        /// input restore is put off until that menu closes.
        /// </summary>
        private void CloseSettings(bool restoreCursor = true)
        {
            if (!_settingsOpen) return;
            _settingsOpen = false;
            _capturingShortcut = -1;

            InputManager input = InputManager.Instance;
            // Input is restored only if the plugin put it into Menu and it is still there; if the
            // game has moved to another state meanwhile, that state is kept.
            if (_ownsSettingsInput && input != null && input.CurrentInputState == InputManager.InputState.Menu)
            {
                if (restoreCursor && !IsBlockingGameMenuOpen())
                    input.SetState(SettingsReturnState(), true);
                else
                    _settingsInputRestorePending = true;
            }
            // Ownership is dropped even when the restore is deferred; from here on the pending
            // flag alone drives the restore.
            _ownsSettingsInput = false;
            if (restoreCursor)
            {
                Cursor.lockState = _previousCursorLock;
                Cursor.visible = _previousCursorVisible;
            }
        }

        /// <summary>
        /// Reads the local player's current death state rather than the state saved on opening,
        /// since the player may have gone down or been revived while settings were open. The saved
        /// state is used only when no local player with stats is found.
        /// </summary>
        private InputManager.InputState SettingsReturnState()
        {
            List<FirstPersonController> players = FirstPersonController.LocalPlayers;
            if (players != null)
                foreach (var player in players)
                    if (player != null && player.isLocalPlayer && player.PlayerStats != null)
                        return player.PlayerStats.isDead ? InputManager.InputState.Downed : InputManager.InputState.Gameplay;
            return _inputStateBeforeSettings;
        }

        /// <summary>
        /// Gives up on the restore if the managers are gone or the game has already left Menu
        /// state, and waits while a blocking game menu is still open.
        /// </summary>
        private void RestoreSettingsInputWhenSafe(bool gameMenuOpen)
        {
            InputManager input = InputManager.Instance;
            if (input == null || GameManager.Instance == null || input.CurrentInputState != InputManager.InputState.Menu)
            {
                _settingsInputRestorePending = false;
                return;
            }

            if (gameMenuOpen) return;
            input.SetState(SettingsReturnState(), true);
            _settingsInputRestorePending = false;
        }

        /// <summary>
        /// Closing clears the cached builds so a later open never shows stale data first; zeroing
        /// the timer triggers a fresh read on the next refresh tick.
        /// </summary>
        private void ToggleBuildInspector()
        {
            _showBuilds = !_showBuilds;
            _nextBuildRefresh = 0f;
            if (!_showBuilds) _buildPlayers.Clear();
        }

        /// <summary>
        /// Unlike the toggle, this also resets the selected player and page, so the next open
        /// starts at the first teammate.
        /// </summary>
        private void CloseBuildInspector()
        {
            _showBuilds = false;
            _buildPlayers.Clear();
            _buildPlayerIndex = 0;
            _buildPage = 0;
        }

        /// <summary>
        /// Rebuilds the inspected builds for every remote player. The previously selected player
        /// object is remembered first and looked up again at the end, so the selection follows that
        /// teammate even when the list order changes or others leave.
        /// </summary>
        private void RefreshBuildInspector()
        {
            FirstPersonController selected = _buildPlayerIndex >= 0 && _buildPlayerIndex < _buildPlayers.Count
                ? _buildPlayers[_buildPlayerIndex].Player : null;
            _buildPlayers.Clear();
            try
            {
                List<FirstPersonController> players = FirstPersonController.LocalPlayers;
                if (players == null) return;
                RogueLikeUpgradeManager manager = RogueLikeUpgradeManager.Instance;
                foreach (FirstPersonController player in players)
                {
                    // The local player is never listed; the inspector only shows teammates.
                    if (player == null || player.isLocalPlayer) continue;
                    PlayerBuildEntry entry = new PlayerBuildEntry { Player = player, Name = CleanName(player.NetworkplayerName) };
                    try
                    {
                        RunPlayerData run = player.RunPlayerData;
                        if (run != null && run.rogueUpgrades != null)
                        {
                            entry.HasRunData = true;
                            // Groups the run's upgrades by exact ID, so repeated picks of one
                            // upgrade fold into a single entry.
                            Dictionary<string, BuildItemEntry> byId = new Dictionary<string, BuildItemEntry>(StringComparer.Ordinal);
                            foreach (RogueUpgradeData upgrade in run.rogueUpgrades)
                            {
                                if (upgrade == null || string.IsNullOrWhiteSpace(upgrade.upgradeID)) continue;
                                BuildItemEntry item;
                                // A repeat copy raises the count and adds its own rarity bonus.
                                // For example, the same ring picked at two rarities becomes one
                                // entry with Acquisitions 2 and the sum of both bonuses, and is
                                // drawn as "LVL 2".
                                if (byId.TryGetValue(upgrade.upgradeID, out item))
                                {
                                    item.Acquisitions++;
                                    // Without a definition the multiplier stays at 0, which later
                                    // makes GetBuildModifier return "—".
                                    if (item.Definition != null) item.TotalRarityMultiplier += item.Definition.GetBonusValuePerRarity(upgrade.rarity);
                                    continue;
                                }
                                RogueLikeUpgradeSO definition = null;
                                // A failed lookup is swallowed and leaves the definition null, so
                                // the upgrade lands under UNKNOWN UPGRADES rather than dropping
                                // the whole build.
                                try { if (manager != null) definition = manager.GetUpgradeSOByID(upgrade.upgradeID); } catch { }
                                BuildItemKind kind = BuildItemKind.Unknown;
                                if (definition != null)
                                {
                                    if (definition.UpgradeCategory == UpgradeCategory.Ring) kind = BuildItemKind.Ring;
                                    else if (definition.UpgradeCategory == UpgradeCategory.Tome) kind = BuildItemKind.Tome;
                                }
                                // The name starts as the raw ID and is replaced by the localized
                                // title only when one is available.
                                item = new BuildItemEntry { ID = upgrade.upgradeID, Name = upgrade.upgradeID, Kind = kind, Definition = definition, Acquisitions = 1, TotalRarityMultiplier = definition == null ? 0f : definition.GetBonusValuePerRarity(upgrade.rarity) };
                                if (definition != null)
                                {
                                    try
                                    {
                                        string title = definition.GetLocalizedTitle();
                                        if (!string.IsNullOrWhiteSpace(title)) item.Name = title;
                                        item.Icon = definition.Icon;
                                    }
                                    catch { }
                                }
                                byId.Add(item.ID, item);
                                // Each list keeps the order in which IDs first appear in the run.
                                if (kind == BuildItemKind.Ring) entry.Rings.Add(item); else if (kind == BuildItemKind.Tome) entry.Tomes.Add(item); else entry.Unknown.Add(item);
                            }
                            // Modifiers are worked out only after every copy has been counted,
                            // because each depends on the summed rarity multiplier.
                            foreach (BuildItemEntry item in byId.Values) item.Modifier = GetBuildModifier(item);
                        }
                    }
                    catch (Exception exception)
                    {
                        entry.HasRunData = false;
                        entry.Rings.Clear();
                        entry.Tomes.Clear();
                        entry.Unknown.Clear();
                        if (Time.unscaledTime >= _nextWarning) { Logger.LogWarning("Could not read build for " + entry.Name + ": " + exception); _nextWarning = Time.unscaledTime + 10f; }
                    }
                    // RINGS and TOMES sections always appear, with "NONE RECORDED" when empty; the
                    // UNKNOWN section appears only when something was found for it.
                    if (entry.HasRunData)
                    {
                        AppendBuildRows(entry.Rows, "RINGS", entry.Rings);
                        AppendBuildRows(entry.Rows, "TOMES", entry.Tomes);
                        if (entry.Unknown.Count > 0) AppendBuildRows(entry.Rows, "UNKNOWN UPGRADES", entry.Unknown);
                    }
                    else entry.Rows.Add(new BuildDisplayRow { Message = "BUILD DATA UNAVAILABLE" });
                    _buildPlayers.Add(entry);
                }
            }
            catch (Exception exception)
            {
                _buildPlayers.Clear();
                if (Time.unscaledTime >= _nextWarning) { Logger.LogWarning("Could not inspect host party builds: " + exception); _nextWarning = Time.unscaledTime + 10f; }
            }
            // Falls back to the first teammate when the previous selection is no longer present.
            _buildPlayerIndex = 0;
            if (selected != null)
                for (int index = 0; index < _buildPlayers.Count; index++)
                    if (_buildPlayers[index].Player == selected) { _buildPlayerIndex = index; break; }
        }

        /// <summary>
        /// Turns a stat upgrade into display text: the effect's private base value times the summed
        /// rarity multiplier, formatted by the effect's own GetFormattedValue method, found by
        /// reflection on its runtime type. Anything other than a character-stat effect, a missing
        /// member, a non-positive multiplier or any exception gives "—".
        /// </summary>
        private static string GetBuildModifier(BuildItemEntry item)
        {
            if (item.Definition == null) return "—";
            if (!(item.Definition.Effect is UpgradeCharacterStatEffect) || UpgradeBaseValueField == null || item.TotalRarityMultiplier <= 0f)
                return "—";
            try
            {
                UpgradeEffect effect = item.Definition.Effect;
                // The cast throws if the field is not a float, which the catch turns into "—".
                float total = (float)UpgradeBaseValueField.GetValue(effect) * item.TotalRarityMultiplier;
                if (float.IsNaN(total) || float.IsInfinity(total)) return "—";
                MethodInfo format = effect.GetType().GetMethod("GetFormattedValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (format == null) return "—";
                string value = format.Invoke(effect, new object[] { total }) as string;
                if (string.IsNullOrWhiteSpace(value)) return "—";
                // Strips rich-text tags, since the build styles have rich text turned off:
                // "<color=#fff>15%</color>" becomes "15%".
                value = Regex.Replace(value, "<[^>]*>", "").Trim();
                // Positive totals get an explicit plus sign, so a formatted "15%" is shown as
                // "+15%"; strings already signed are kept as they are.
                if (total > 0 && !value.StartsWith("+") && !value.StartsWith("-")) value = "+" + value;
                return value;
            }
            catch { return "—"; }
        }

        /// <summary>
        /// Rebuilds _players from every non-null entry in FirstPersonController.LocalPlayers, the
        /// local player included, reading name, class, health, down state, the Hunter companion
        /// and, on the host, each remote connection's RTT.
        /// </summary>
        private void RefreshRoster()
        {
            _players.Clear();

            try
            {
                List<FirstPersonController> players = FirstPersonController.LocalPlayers;
                if (players == null)
                    return;

                // Ping is read only on a listen host, where the server side holds a connection
                // object for each remote player.
                bool showHostPing = _showHostPing.Value && NetworkServer.active && NetworkClient.active;
                int remotePlayers = 0;
                int serverConnections = 0;
                int pingsRead = 0;

                for (int index = 0; index < players.Count; index++)
                {
                    FirstPersonController player = players[index];
                    if (player == null)
                        continue;

                    PlayerClass cls = player.NetworkplayerClass;
                    PlayerEntry entry = new PlayerEntry
                    {
                        Name = CleanName(player.NetworkplayerName),
                        ClassName = cls.ToString(),
                        Badge = ClassBadge(cls),
                        ClassIcon = FindClassIcon(player, cls),
                        Accent = ClassColor(cls),
                        ShowHostPing = showHostPing,
                        IsLocalHost = showHostPing && player.isLocalPlayer
                    };

                    // Only remote rows get a ping reading; the host's own row is labelled "HOST"
                    // when drawn.
                    if (showHostPing && !entry.IsLocalHost)
                    {
                        remotePlayers++;
                        NetworkConnectionToClient connection = player.connectionToClient;
                        // These counters only feed the diagnostic warning below.
                        if (connection != null)
                            serverConnections++;

                        int ping;
                        if (TryReadHostPing(connection, out ping))
                        {
                            entry.HasPing = true;
                            entry.PingMs = ping;
                            pingsRead++;
                        }
                    }

                    PlayerStats stats = player.PlayerStats;
                    if (stats != null)
                    {
                        entry.HasStats = true;
                        entry.Health = stats.GetCurrentHealth();
                        // Current health comes from GetCurrentHealth and the maximum from the
                        // synced field; DrawPlayer treats a maximum of 0 or less as unknown.
                        entry.MaxHealth = stats.NetworksyncMaxHealth;
                        entry.IsDead = stats.NetworkisDead;
                    }

                    if (_showCompanionHealth.Value && cls == PlayerClass.Hunter)
                    {
                        // Prefers the companion synced on the player and otherwise scans all
                        // companions for one whose owner is this player.
                        Companion companion = player.NetworksyncCompanion;
                        if (companion == null)
                        {
                            List<Companion> companions = Companion.LocalCompanions;
                            if (companions != null)
                            {
                                for (int companionIndex = 0; companionIndex < companions.Count; companionIndex++)
                                {
                                    Companion candidate = companions[companionIndex];
                                    if (candidate != null && candidate.Networkowner == player)
                                    {
                                        companion = candidate;
                                        break;
                                    }
                                }
                            }
                        }

                        if (companion != null)
                            entry.Companion = new CompanionEntry
                            {
                                Health = companion.NetworkcurrentHealth,
                                MaxHealth = companion.NetworkcurrentMaxHealth,
                                IsKnockedOut = companion.NetworksyncIsKnockedOut
                            };
                    }

                    _players.Add(entry);
                }

                // Logged when the host sees remote players but not one RTT sample, and reports
                // whether the rtt member was found at all.
                if (showHostPing && remotePlayers > 0 && pingsRead == 0 && Time.unscaledTime >= _nextPingDiagnostic)
                {
                    _nextPingDiagnostic = Time.unscaledTime + 20f;
                    Logger.LogWarning("Host RTT unavailable: remotePlayers=" + remotePlayers +
                        ", serverConnections=" + serverConnections +
                        ", rttMember=" + (HostConnectionRttProperty != null || HostConnectionRttField != null) +
                        ". Only actual RTT samples are displayed.");
                }
            }
            catch (Exception exception)
            {
                // Any failure empties the roster, and OnGUI draws nothing while it is empty.
                _players.Clear();
                if (Time.unscaledTime >= _nextWarning)
                {
                    Logger.LogWarning("Could not read party state: " + exception);
                    _nextWarning = Time.unscaledTime + 10f;
                }
            }
        }

        /// <summary>
        /// Reads the connection's rtt, treated as seconds, and converts it to whole milliseconds. A
        /// missing value, NaN, infinity or a value of 0 or less counts as no sample yet and returns
        /// false.
        /// </summary>
        private static bool TryReadHostPing(NetworkConnectionToClient connection, out int pingMs)
        {
            pingMs = 0;
            if (connection == null || (HostConnectionRttProperty == null && HostConnectionRttField == null))
                return false;

            try
            {
                object raw = HostConnectionRttProperty != null ? HostConnectionRttProperty.GetValue(connection, null) : HostConnectionRttField.GetValue(connection);
                if (raw == null)
                    return false;

                double seconds = Convert.ToDouble(raw);
                if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0d)
                    return false;

                // Rounds to milliseconds, caps at 99999 before the int cast and never reports
                // below 1: 0.0423 s gives 42 ms, and 0.0004 s rounds to 0 and is raised to 1.
                pingMs = (int)Math.Max(1d, Math.Round(Math.Min(seconds * 1000d, 99999d)));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sums every active, client-side wall section into one health bar once per second. The
        /// cached values are cleared before the option check, so switching the option off hides the
        /// row on the next tick.
        /// </summary>
        private void RefreshWallHealth()
        {
            if (Time.unscaledTime < _nextWallRefresh) return;
            _nextWallRefresh = Time.unscaledTime + 1f;
            _hasWall = false;
            _wallHealth = 0f;
            _wallMaxHealth = 0f;
            _wallSections = 0;
            _wallBreached = false;
            if (!_showWallHealth.Value) return;

            try
            {
                // Searches the scene on each tick, which the one-second timer keeps infrequent.
                foreach (WallStats wall in UnityEngine.Object.FindObjectsByType<WallStats>(FindObjectsSortMode.None))
                {
                    if (wall == null || !wall.isActiveAndEnabled || !wall.isClient) continue;
                    float max = wall.NetworkcurrentMaxHealth;
                    // Sections with no maximum are skipped so they cannot distort the totals.
                    if (max <= 0f) continue;
                    // Each section's health is clamped to its own range before summing. Sections
                    // at 300/500 and 0/500 (destroyed) give 300/1000, the label "WALL (2)" and a
                    // breached state.
                    _wallHealth += Mathf.Clamp(wall.NetworkcurrentHealth, 0f, max);
                    _wallMaxHealth += max;
                    _wallSections++;
                    _wallBreached |= wall.NetworkisDestroyed;
                }
                // The row is shown only when at least one section with a positive maximum was
                // counted, which also keeps the division in DrawWallHealth away from zero.
                _hasWall = _wallSections > 0 && _wallMaxHealth > 0f;
            }
            catch (Exception exception)
            {
                _hasWall = false;
                if (Time.unscaledTime >= _nextWarning)
                {
                    Logger.LogWarning("Could not read wall health: " + exception);
                    _nextWarning = Time.unscaledTime + 10f;
                }
            }
        }

        /// <summary>
        /// Reads King health through _kingReader, on a 0.25 second timer nested inside the 0.2
        /// second refresh gate. It needs an active client and logs the reader's source description
        /// once, on the first successful read.
        /// </summary>
        private void RefreshKingHealth()
        {
            if (Time.unscaledTime < _nextKingRefresh) return;
            _nextKingRefresh = Time.unscaledTime + 0.25f;
            _hasKing = false;
            _kingHealth = 0f;
            _kingMaxHealth = 0f;
            if (!_showKingHealth.Value || !NetworkClient.active) return;

            try
            {
                _hasKing = _kingReader.TryRead(out _kingHealth, out _kingMaxHealth);
                if (_hasKing && !_kingSourceReported)
                {
                    Logger.LogInfo("King HP source: " + _kingReader.SourceDescription);
                    _kingSourceReported = true;
                }
            }
            catch (Exception exception)
            {
                _hasKing = false;
                if (Time.unscaledTime >= _nextWarning)
                {
                    Logger.LogWarning("Could not read King health: " + exception);
                    _nextWarning = Time.unscaledTime + 10f;
                }
            }
        }

        /// <summary>
        /// The field may hold either a GameObject or a Component; both are turned into the
        /// GameObject that is used as the outline root.
        /// </summary>
        private static GameObject FindCharacterVisuals(FirstPersonController player)
        {
            if (CharacterVisualsParentField == null) return null;
            object value = CharacterVisualsParentField.GetValue(player);
            GameObject direct = value as GameObject;
            if (direct != null) return direct;
            Component component = value as Component;
            return component != null ? component.gameObject : null;
        }

        /// <summary>
        /// Rejects materials with no shader, an unsupported shader or Unity's internal error
        /// shader, any of which would make the outline render wrongly.
        /// </summary>
        private static bool IsShaderUsable(Material material)
        {
            if (material == null || material.shader == null) return false;
            Shader shader = material.shader;
            return shader.isSupported && shader.name.IndexOf("InternalErrorShader", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Collects the mesh and skinned-mesh renderers under the root, inactive ones included,
        /// whose every shared material has a usable shader. The order of the result matters,
        /// because SameRenderers compares it position by position.
        /// </summary>
        private static Renderer[] FindOutlineRenderers(GameObject root)
        {
            List<Renderer> suitable = new List<Renderer>();
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0) continue;
                bool materialsUsable = true;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    if (!IsShaderUsable(materials[materialIndex]))
                    {
                        materialsUsable = false;
                        break;
                    }
                }
                if (materialsUsable) suitable.Add(renderer);
            }
            return suitable.ToArray();
        }

        /// <summary>
        /// Reads QuickOutline's private mask and fill materials and requires both to have usable
        /// shaders.
        /// </summary>
        private static bool AreOutlineShadersUsable(QuickOutline outline)
        {
            if (outline == null || OutlineMaskMaterialField == null || OutlineFillMaterialField == null) return false;
            Material mask = OutlineMaskMaterialField.GetValue(outline) as Material;
            Material fill = OutlineFillMaterialField.GetValue(outline) as Material;
            return IsShaderUsable(mask) && IsShaderUsable(fill);
        }

        /// <summary>
        /// The comparison depends on order, and a destroyed renderer in the old set counts as a
        /// difference, which forces the outline to be rebuilt.
        /// </summary>
        private static bool SameRenderers(Renderer[] previous, Renderer[] current)
        {
            if (previous == null || current == null || previous.Length != current.Length) return false;
            for (int index = 0; index < current.Length; index++)
                if (previous[index] == null || previous[index] != current[index]) return false;
            return true;
        }

        /// <summary>
        /// Disabled, hidden or destroyed renderers count as fine, so only visible renderers must
        /// still carry both outline materials, matched by reference.
        /// </summary>
        private static bool HasOutlineMaterial(Renderer renderer, Material mask, Material fill)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) return true;
            Material[] materials = renderer.sharedMaterials;
            bool hasMask = false;
            bool hasFill = false;
            for (int index = 0; index < materials.Length; index++)
            {
                if (materials[index] == mask) hasMask = true;
                if (materials[index] == fill) hasFill = true;
            }
            return hasMask && hasFill;
        }

        /// <summary>
        /// Reports nothing missing when the fields cannot be read or the materials are not created
        /// yet, so the outline is kept rather than torn down.
        /// </summary>
        private static bool IsOutlineMaterialMissing(OutlineEntry entry)
        {
            if (OutlineMaskMaterialField == null || OutlineFillMaterialField == null) return false;
            Material mask = OutlineMaskMaterialField.GetValue(entry.Component) as Material;
            Material fill = OutlineFillMaterialField.GetValue(entry.Component) as Material;
            if (mask == null || fill == null) return false;
            for (int index = 0; index < entry.Renderers.Length; index++)
                if (!HasOutlineMaterial(entry.Renderers[index], mask, fill)) return true;
            return false;
        }

        /// <summary>
        /// Keeps one QuickOutline on each remote teammate's visuals. It first drops entries whose
        /// player, visuals or component is gone or whose visual root has changed, then creates
        /// outlines for players without one and refreshes colour, mode and width on the rest.
        /// Exceptions are caught as a whole and logged through the shared warning timer.
        /// </summary>
        private void UpdateTeammateOutlines()
        {
            if (!_showTeammateOutlines.Value)
            {
                RemoveAllOutlines();
                return;
            }

            try
            {
                List<FirstPersonController> players = FirstPersonController.LocalPlayers;
                if (players == null || players.Count == 0)
                {
                    RemoveAllOutlines();
                    return;
                }

                _expiredOutlines.Clear();
                foreach (KeyValuePair<FirstPersonController, OutlineEntry> pair in _teamOutlines)
                {
                    FirstPersonController player = pair.Key;
                    OutlineEntry entry = pair.Value;
                    // Stale when the player left the list, became the local player, the component
                    // or root was destroyed, or the character visuals now point at a different
                    // object.
                    if (player == null || !players.Contains(player) || player.isLocalPlayer || entry.VisualRoot == null || entry.Component == null || FindCharacterVisuals(player) != entry.VisualRoot)
                    {
                        _expiredOutlines.Add(player);
                    }
                }
                for (int index = 0; index < _expiredOutlines.Count; index++)
                    RemoveOutline(_expiredOutlines[index]);
                _expiredOutlines.Clear();

                for (int index = 0; index < players.Count; index++)
                {
                    FirstPersonController player = players[index];
                    if (player == null || player.isLocalPlayer) continue;

                    GameObject root = FindCharacterVisuals(player);
                    // Hidden characters, or those with no drawable renderers, are skipped without
                    // touching an existing entry.
                    if (root == null || !root.activeInHierarchy) continue;
                    Renderer[] renderers = FindOutlineRenderers(root);
                    if (renderers.Length == 0) continue;

                    OutlineEntry entry;
                    // The renderer set has changed, so the outline is removed now; with no entry
                    // left, a later tick creates a fresh one from the new set.
                    if (_teamOutlines.TryGetValue(player, out entry) && !SameRenderers(entry.Renderers, renderers))
                    {
                        RemoveOutline(player);
                        continue;
                    }

                    if (!_teamOutlines.TryGetValue(player, out entry))
                    {
                        // No creation during the shader-retry cooldown, and none on a root that
                        // already carries any QuickOutline, so a second is never stacked on one
                        // this plugin does not track.
                        if (Time.unscaledTime < _nextOutlineShaderRetry || root.GetComponent<QuickOutline>() != null)
                            continue;

                        QuickOutline component = root.AddComponent<QuickOutline>();
                        if (component == null) continue;
                        // Kept disabled until Init has run and the shaders have passed the check,
                        // then enabled below.
                        component.enabled = false;
                        try
                        {
                            component.OutlineMode = _outlinesThroughWalls.Value ? QuickOutline.Mode.OutlineAll : QuickOutline.Mode.OutlineVisible;
                            component.OutlineColor = new Color(0.24f, 0.88f, 0.96f, 1f);
                            component.OutlineWidth = Mathf.Clamp(_outlineWidth.Value, 0.5f, 6f);
                            component.Init(renderers);
                            if (!AreOutlineShadersUsable(component))
                            {
                                // Drop the unusable component and retry at most every 15 seconds.
                                _nextOutlineShaderRetry = Time.unscaledTime + 15f;
                                Logger.LogWarning("Skipped teammate outline: QuickOutline mask/fill shader is missing or unsupported. Retrying in 15 seconds.");
                                Destroy(component);
                                continue;
                            }
                            component.enabled = true;
                        }
                        catch
                        {
                            // Setup failed part way, so the half-built component is destroyed and
                            // the exception rethrown for the outer catch to log.
                            if (component != null)
                            {
                                component.enabled = false;
                                Destroy(component);
                            }
                            throw;
                        }
                        entry = new OutlineEntry
                        {
                            VisualRoot = root,
                            Component = component,
                            Renderers = renderers,
                            NextMaterialCheck = Time.unscaledTime + 2f
                        };
                        _teamOutlines.Add(player, entry);
                        Logger.LogInfo("Initialized outline for teammate " + player.NetworkplayerName + " (" + renderers.Length + " renderers).");
                    }

                    if (entry.Component == null) continue;
                    // Shaders that break later also trigger the cooldown and remove the outline.
                    if (!AreOutlineShadersUsable(entry.Component))
                    {
                        _nextOutlineShaderRetry = Time.unscaledTime + 15f;
                        RemoveOutline(player);
                        continue;
                    }
                    // Turned back on if anything disabled it since the last tick.
                    if (!entry.Component.enabled)
                    {
                        entry.Component.enabled = true;
                    }

                    // Every two seconds, checks that each visible renderer still carries both
                    // outline materials; if not, the outline is removed and a later tick rebuilds
                    // it.
                    if (Time.unscaledTime >= entry.NextMaterialCheck)
                    {
                        entry.NextMaterialCheck = Time.unscaledTime + 2f;
                        if (IsOutlineMaterialMissing(entry))
                        {
                            // Dispose only our own component, without touching
                            // game-owned renderers or materials.
                            RemoveOutline(player);
                            continue;
                        }
                    }

                    // Mode, colour and width are reapplied every tick, so config changes and
                    // downed state show up without a rebuild: cyan while alive, red while down.
                    bool dead = player.PlayerStats != null && player.PlayerStats.NetworkisDead;
                    entry.Component.OutlineMode = _outlinesThroughWalls.Value ? QuickOutline.Mode.OutlineAll : QuickOutline.Mode.OutlineVisible;
                    entry.Component.OutlineColor = dead ? new Color(1f, 0.34f, 0.36f, 1f) : new Color(0.24f, 0.88f, 0.96f, 1f);
                    entry.Component.OutlineWidth = Mathf.Clamp(_outlineWidth.Value, 0.5f, 6f);
                }
            }
            catch (Exception exception)
            {
                if (Time.unscaledTime >= _nextWarning)
                {
                    Logger.LogWarning("Could not update teammate outlines: " + exception);
                    _nextWarning = Time.unscaledTime + 10f;
                }
            }
        }

        /// <summary>
        /// Destroys only the plugin's own component; Unity's Destroy takes effect at the end of the
        /// frame, while the dictionary entry goes at once.
        /// </summary>
        private void RemoveOutline(FirstPersonController player)
        {
            OutlineEntry entry;
            if (_teamOutlines.TryGetValue(player, out entry))
            {
                if (entry.Component != null) Destroy(entry.Component);
                _teamOutlines.Remove(player);
            }
        }

        /// <summary>
        /// Called on disable, on destroy and whenever the feature or HUD is switched off.
        /// </summary>
        private void RemoveAllOutlines()
        {
            if (_teamOutlines.Count == 0) return;
            foreach (KeyValuePair<FirstPersonController, OutlineEntry> pair in _teamOutlines)
            {
                if (pair.Value.Component != null) Destroy(pair.Value.Component);
            }
            _teamOutlines.Clear();
            _expiredOutlines.Clear();
        }

        /// <summary>
        /// Draws a name tag over each outlined teammate. It runs only during repaint and before
        /// GUI.matrix is scaled, so everything here is in raw screen pixels.
        /// </summary>
        private void DrawTeammatePlayerNames()
        {
            if (!_showTeammateOutlines.Value || !_showPlayerNames.Value || _teamOutlines.Count == 0) return;
            Camera camera = Camera.main;
            if (camera == null) return;

            Color previousColor = GUI.color;
            try
            {
                foreach (KeyValuePair<FirstPersonController, OutlineEntry> pair in _teamOutlines)
                {
                    FirstPersonController player = pair.Key;
                    OutlineEntry entry = pair.Value;
                    if (player == null || player.isLocalPlayer || entry.Component == null || entry.VisualRoot == null || !entry.VisualRoot.activeInHierarchy || entry.Renderers == null)
                        continue;

                    // Takes the union of the bounds of all visible renderers and projects a point
                    // 0.12 units above its top centre.
                    bool hasBounds = false;
                    Bounds bounds = new Bounds();
                    foreach (Renderer renderer in entry.Renderers)
                    {
                        if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                        if (!hasBounds)
                        {
                            bounds = renderer.bounds;
                            hasBounds = true;
                        }
                        else bounds.Encapsulate(renderer.bounds);
                    }
                    if (!hasBounds) continue;

                    Vector3 worldAbove = new Vector3(bounds.center.x, bounds.max.y + 0.12f, bounds.center.z);
                    Vector3 screen = camera.WorldToScreenPoint(worldAbove);
                    // A depth of zero or less means the point is behind the camera, so no tag is
                    // drawn.
                    if (screen.z <= 0f) continue;

                    string label = CleanName(player.NetworkplayerName);
                    float labelWidth = _worldNameStyle.CalcSize(new GUIContent(label)).x;
                    // Long names are trimmed one character at a time until the text plus "..."
                    // fits in 208 pixels.
                    if (labelWidth > 208f)
                    {
                        string fitted = label;
                        while (fitted.Length > 1 && _worldNameStyle.CalcSize(new GUIContent(fitted + "...")).x > 208f)
                            fitted = fitted.Substring(0, fitted.Length - 1);
                        label = fitted + "...";
                        labelWidth = _worldNameStyle.CalcSize(new GUIContent(label)).x;
                    }
                    // The tag is the text plus 14 pixels of padding, kept between 82 and 220
                    // pixels wide and centred on the projected point.
                    float width = Mathf.Clamp(labelWidth + 14f, 82f, 220f);
                    float left = screen.x - width * 0.5f;
                    // Project from the top of the actual rendered mesh bounds,
                    // while pinning the single-line label below that top edge;
                    // users can tune the configurable vertical offset.
                    float top = (Screen.height - screen.y) + Mathf.Clamp(_playerNameVerticalOffset.Value, 0f, 80f);
                    // Tags that would come within 4 pixels of a screen edge are skipped rather
                    // than pushed back on screen.
                    if (left < 4f || top < 4f || left + width > Screen.width - 4f || top + 20f > Screen.height - 4f) continue;

                    bool dead = player.PlayerStats != null && player.PlayerStats.NetworkisDead;
                    Color accent = dead ? new Color(1f, 0.35f, 0.40f, 1f) : new Color(0.26f, 0.89f, 0.97f, 1f);
                    Fill(new Rect(left, top, width, 20f), new Color(0.035f, 0.075f, 0.11f, 0.70f));
                    Fill(new Rect(left, top + 20f - 2f, width, 2f), accent);

                    _worldNameStyle.normal.textColor = dead ? new Color(1f, 0.78f, 0.79f, 1f) : Color.white;
                    GUI.Label(new Rect(left + 3f, top + 1f, width - 6f, 16f), label, _worldNameStyle);
                }
            }
            catch (Exception exception)
            {
                if (Time.unscaledTime >= _nextWarning)
                {
                    Logger.LogWarning("Could not draw teammate player names: " + exception);
                    _nextWarning = Time.unscaledTime + 10f;
                }
            }
            finally { GUI.color = previousColor; }
        }

        /// <summary>
        /// Treats the loading screen as visible only if its element is attached to a panel and
        /// neither it nor any ancestor is hidden, display-none or nearly transparent. Any
        /// reflection failure counts as not visible.
        /// </summary>
        private static bool IsLoadingScreenVisible()
        {
            if (LoadingScreenInstanceField == null || LoadingScreenElementField == null) return false;
            try
            {
                object instance = LoadingScreenInstanceField.GetValue(null);
                if (instance == null) return false;
                VisualElement element = LoadingScreenElementField.GetValue(instance) as VisualElement;
                if (element == null || element.panel == null) return false;
                for (VisualElement current = element; current != null; current = current.parent)
                {
                    IResolvedStyle style = current.resolvedStyle;
                    if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden || style.opacity <= 0.01f)
                        return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// True while the loading screen, shop, character selection, mission menu, inventory or
        /// ring upgrade menu is open. Both Update and OnGUI use it to stay out of the way of the
        /// game's own screens.
        /// </summary>
        private static bool IsBlockingGameMenuOpen()
        {
            if (IsLoadingScreenVisible()) return true;
            ShopMenu shop = ShopMenu.Instance;
            if (shop != null && shop.IsOpen) return true;
            CharacterSelectionScreen character = CharacterSelectionScreen.Instance;
            if (character != null && character.IsOpen) return true;
            GlobalMissionMenu mission = GlobalMissionMenu.Instance;
            if (mission != null && mission.IsOpen) return true;
            InventoryScreen inventory = InventoryScreen.Instance;
            if (inventory != null && InventoryRootField != null)
            {
                // The inventory has no open flag to read, so its root element's resolved display
                // style is checked instead.
                VisualElement root = InventoryRootField.GetValue(inventory) as VisualElement;
                if (root != null && root.resolvedStyle.display != DisplayStyle.None) return true;
            }
            RogueLikeUpgradeMenu rings = RogueLikeUpgradeMenu.Instance;
            return rings != null && rings.IsOpen;
        }

        /// <summary>
        /// Unity calls this several times per frame, once per GUI event. Layout and drawing happen
        /// on Repaint, while clicks are handled on their own events.
        /// </summary>
        private void OnGUI()
        {
            if (Event.current == null || IsBlockingGameMenuOpen()) return;
            // The HUD is drawn first and the settings window last, in a finally block so that it is
            // drawn even when the HUD is not, because later drawing paints over earlier drawing.
            try
            {
                bool repaint = Event.current.type == EventType.Repaint;
                // The panel's buttons respond only when settings are closed and the cursor is
                // unlocked and visible.
                bool interactive = !_settingsOpen && Cursor.lockState == CursorLockMode.None && Cursor.visible;
                InputManager input = InputManager.Instance;
                bool inputAllows = interactive && input != null && (input.CurrentInputState == InputManager.InputState.Gameplay || input.CurrentInputState == InputManager.InputState.Downed);
                // Non-repaint events are ignored unless input is allowed, so the panel still draws
                // while the cursor is locked but cannot take clicks. Returning here still runs the
                // outer finally, so an open settings window is drawn anyway.
                if (!_enabled.Value || _players.Count == 0 || !NetworkClient.active || (!repaint && !inputAllows)) return;
                EnsureStyles();

                // Drawn before GUI.matrix is scaled, so name labels use raw screen pixels.
                if (repaint) DrawTeammatePlayerNames();

                int downed = 0;
                for (int index = 0; index < _players.Count; index++)
                    if (_players[index].IsDead) downed++;
                // Panel height in virtual units. Four players with one down, one companion, wall
                // and King give 70 + 9 + 4 * 67 + 8 + 66 + 66 + 38 = 525.
                float headerHeight = PartyHeaderHeight + (downed > 0 ? DownedHeaderExtraHeight : 0f);
                float height = headerHeight + _players.Count * RowHeight + FooterPadding;
                if (_hasWall) height += WallRowHeight;
                if (_hasKing) height += KingRowHeight;
                for (int index = 0; index < _players.Count; index++)
                    if (_players[index].Companion != null) height += CompanionRowHeight;

                // ReadabilityScale is held to 1.0 - 1.4 and the product to 0.55 - 1.8; the
                // defaults give 1.064.
                float configuredScale = Mathf.Clamp(_scale.Value * Mathf.Clamp(_readabilityScale.Value, 1f, 1.4f) * PanelSizeBoost, 0.55f, 1.8f);
                // With auto scaling the factor is the smaller screen ratio, so a 2560x1080 screen
                // is held to 1 by its height.
                float resolutionScale = _autoScaleToResolution.Value
                    ? Mathf.Min(Screen.width / ReferenceScreenWidth, Screen.height / ReferenceScreenHeight)
                    : 1f;
                float scale = configuredScale * resolutionScale;
                float topOffset = Mathf.Max(0f, _topOffset.Value);
                // Shrinks the scale until the whole panel fits inside the screen with an 8 px margin
                // on every side. For example, at 1280x720 with auto scaling on, resolutionScale is
                // min(1280/1920, 720/1080) = 0.667, and the default configured scale 1.064 gives
                // 0.709. A 458-unit tall panel then needs 325 px, which fits.
                scale = Mathf.Min(scale, (Screen.width - 16f) / PanelWidth, (Screen.height - 16f) / height);
                // Auto scaling also keeps the panel on screen after its vertical offset. At 1080
                // pixels with a top offset of 8, the limit is (1080 - 8 - 8) / 525, about 2.03,
                // which does not bind at the default size.
                if (_autoScaleToResolution.Value)
                {
                    float verticalClearance = _anchor.Value == PanelAnchor.TopLeft
                        ? topOffset : Mathf.Max(0f, _bottomOffset.Value);
                    scale = Mathf.Min(scale, Mathf.Max(8f, Screen.height - verticalClearance - 8f) / height);
                }
                if (scale <= 0f) return;
                // Kept so the settings offset sliders can bound offsets by the panel's real
                // on-screen size.
                _hudRenderedWidthPx = PanelWidth * scale;
                _hudRenderedHeightPx = height * scale;

                // The screen measured in virtual units. Offsets are given in screen pixels, so
                // each is divided by the scale: at scale 0.709 the default left offset of 8
                // becomes about 11.3 units.
                float virtualWidth = Screen.width / scale;
                float virtualHeight = Screen.height / scale;
                float x = Mathf.Clamp(Mathf.Max(0f, _leftOffset.Value) / scale, 0f, Mathf.Max(0f, virtualWidth - PanelWidth));
                // The bottom anchor measures up from the lower edge; both anchors are clamped so
                // the panel stays fully on screen.
                float y = Mathf.Clamp(_anchor.Value == PanelAnchor.TopLeft
                    ? topOffset / scale
                    : virtualHeight - (Mathf.Max(0f, _bottomOffset.Value) / scale) - height, 0f, Mathf.Max(0f, virtualHeight - height));

                Matrix4x4 previousMatrix = GUI.matrix;
                Color previousColor = GUI.color;
                try
                {
                    GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                    if (repaint) DrawPanel(x, y, height, headerHeight, downed);
                    // Called for every event, not just repaint, so the buttons receive mouse
                    // clicks.
                    DrawHudActionButtons(x, y, repaint, inputAllows, headerHeight);
                    if (repaint && _showBuilds && NetworkServer.active && NetworkClient.active && _enableBuildInspector.Value)
                    {
                        // Space for inspector rows: the virtual screen height minus a 16-unit
                        // margin, capped at 720, less header and footer, and never under 100. It
                        // is recomputed each repaint because it depends on the current scale.
                        float maxAvailableContent = Mathf.Max(
                            100f,
                            Mathf.Min(BuildMaxWindowHeight, virtualHeight - 16f) - BuildHeaderHeight - BuildFooterHeight);
                        List<BuildPageRange> pages = PaginateBuildRows(
                            _buildPlayers.Count > 0 ? _buildPlayers[Mathf.Clamp(_buildPlayerIndex, 0, _buildPlayers.Count - 1)].Rows : null,
                            maxAvailableContent);
                        // Writing the clamped page back undoes any hotkey overshoot: page index 5
                        // with two pages becomes 1.
                        _buildPage = Mathf.Clamp(_buildPage, 0, pages.Count - 1);
                        BuildPageRange page = pages[_buildPage];
                        float buildHeight = Mathf.Max(250f, BuildHeaderHeight + page.ContentHeight + BuildFooterHeight);
                        // The inspector sits 12 units to the right of the panel, pulled back
                        // inside the screen with an 8-unit margin when it would spill over.
                        float bx = Mathf.Clamp(x + PanelWidth + 12f, FooterPadding, Mathf.Max(FooterPadding, virtualWidth - BuildWindowWidth - FooterPadding));
                        float by = Mathf.Clamp(y, FooterPadding, Mathf.Max(FooterPadding, virtualHeight - buildHeight - FooterPadding));
                        DrawBuildInspector(bx, by, buildHeight, page, pages.Count);
                    }
                }
                finally
                {
                    // Restored so the name labels and settings window drawn outside this block are
                    // not scaled by the panel's matrix.
                    GUI.matrix = previousMatrix;
                    GUI.color = previousColor;
                }
            }
            finally
            {
                if (_settingsOpen)
                {
                    EnsureStyles();
                    DrawSettingsWindow();
                }
            }
        }

        /// <summary>
        /// Stacks rows in the same order and under the same conditions OnGUI used to work out the
        /// height: each companion directly under its owner, then wall, then King.
        /// </summary>
        private void DrawPanel(float x, float y, float height, float headerHeight, int downed)
        {
            DrawStonewardsWindow(x, y, PanelWidth, height, headerHeight);

            GUI.Label(new Rect(x + 12f, y + 3f, 172f, 30f), FitText("PARTY STATUS", _headingStyle, 172f), _headingStyle);
            if (downed > 0)
                GUI.Label(new Rect(x + PanelWidth - 86f, y + 28f, 72f, 17f), downed + " DOWN", _alertStyle);
            GUI.Label(new Rect(x + PanelWidth - 80f, y + 3f, 66f, 29f), _players.Count + " / 4", _countStyle);

            float rowY = y + headerHeight;
            for (int index = 0; index < _players.Count; index++)
            {
                DrawPlayer(x, rowY, _players[index], index);
                rowY += RowHeight;
                if (_players[index].Companion != null)
                {
                    DrawCompanion(x, rowY, _players[index].Companion);
                    rowY += CompanionRowHeight;
                }
            }
            if (_hasWall)
            {
                DrawWallHealth(x, rowY);
                rowY += WallRowHeight;
            }
            if (_hasKing) DrawKingHealth(x, rowY);
        }


        /// <summary>
        /// Places SETTINGS at the left and BUILDS at the right of the header's lower edge. With the
        /// 70-unit header both buttons sit at y + 39, or y + 48 when the downed label adds 9. They
        /// draw during repaint and act on a left mouse-down.
        /// </summary>
        private void DrawHudActionButtons(float x, float y, bool repaint, bool interactive, float headerHeight)
        {
            float rowY = y + headerHeight - HudActionButtonHeight - FooterPadding;
            Rect settingsButton = new Rect(x + 14f, rowY, HudActionButtonWidth, HudActionButtonHeight);
            Rect buildsButton = new Rect(x + PanelWidth - 14f - HudActionButtonWidth, rowY, HudActionButtonWidth, HudActionButtonHeight);
            bool host = NetworkServer.active && NetworkClient.active;
            bool buildAvailable = host && _enableBuildInspector.Value;
            // The BUILDS hint shows the bound key on the host, "HOST ONLY" elsewhere and
            // "DISABLED" when the option is off.
            string buildState = !_enableBuildInspector.Value ? "DISABLED" : host ? ShortcutLabel(_toggleBuildInspectorShortcut.Value) : "HOST ONLY";
            if (repaint)
            {
                // Event.current.mousePosition is already given through the scaled GUI
                // matrix, in the same virtual units as this panel button.
                Vector2 mousePoint = Event.current.mousePosition;
                DrawHudActionButton(settingsButton, "SETTINGS", ShortcutLabel(_toggleSettingsShortcut.Value), _settingsOpen, true, interactive && settingsButton.Contains(mousePoint));
                DrawHudActionButton(buildsButton, "BUILDS", buildState, _showBuilds, buildAvailable, interactive && buildAvailable && buildsButton.Contains(mousePoint));
            }
            if (!interactive || Event.current.type != EventType.MouseDown || Event.current.button != 0) return;
            Vector2 point = Event.current.mousePosition;
            if (settingsButton.Contains(point))
            {
                // The click is consumed so no other GUI code reacts to it; OpenSettings may still
                // decline when the game is not in Gameplay or Downed.
                Event.current.Use();
                OpenSettings();
            }
            else if (buildAvailable && buildsButton.Contains(point))
            {
                Event.current.Use();
                ToggleBuildInspector();
            }
        }

        /// <summary>
        /// Chooses fill, underline and text colours from the disabled, selected and hovered states
        /// in that order of priority, then lays the caption in a 61-unit column and the shortcut in
        /// a 48-unit column just to its right.
        /// </summary>
        private void DrawHudActionButton(Rect area, string caption, string shortcut, bool selected, bool enabled, bool hovered)
        {
            Color fill = !enabled ? HudButtonDisabled : selected ? HudButtonActive : hovered ? HudButtonHover : HudButtonFill;
            float frameAlpha = selected ? 0.93f : hovered ? 0.35f : 0.14f;
            Fill(new Rect(area.x + 2f, area.y + 1f, area.width - 4f, area.height - 3f), new Color(fill.r, fill.g, fill.b, frameAlpha));
            Fill(new Rect(area.x + 5f, area.y + area.height - 2f, area.width - 10f, selected ? 2f : 1f), enabled && (selected || hovered) ? HudButtonGold : PanelDivider);
            _hudActionLabelStyle.normal.textColor = !enabled ? HudButtonMuted : selected ? HudButtonGold : HudButtonText;
            _hudShortcutStyle.normal.textColor = enabled ? HudButtonGold : HudButtonMuted;
            const float shortcutWidth = 48f;
            const float separatorX = 5f;
            const float labelLeftPadding = 3f;
            const float labelWidth = 61f;
            float shortcutX = area.x + labelWidth + separatorX;
            GUI.Label(new Rect(area.x + labelLeftPadding, area.y + 1f, labelWidth, area.height - 2f), FitText(caption, _hudActionLabelStyle, labelWidth), _hudActionLabelStyle);
            GUI.Label(new Rect(shortcutX, area.y + 1f, shortcutWidth, area.height - 2f), FitText(shortcut, _hudShortcutStyle, shortcutWidth), _hudShortcutStyle);
        }
        /// <summary>
        /// Draws the settings window at its own scale: the resolution ratio clamped to 0.8 - 1.5,
        /// then reduced to fit. At 1280x720 the ratio 0.667 is raised to 0.8, and the fit limits of
        /// 2.53 and 1.30 leave it there.
        /// </summary>
        private void DrawSettingsWindow()
        {
            float settingsScale = Mathf.Min(Screen.width / ReferenceScreenWidth, Screen.height / ReferenceScreenHeight);
            settingsScale = Mathf.Clamp(settingsScale, 0.8f, 1.5f);
            settingsScale = Mathf.Min(settingsScale, (Screen.width - 16f) / SettingsWidth, (Screen.height - 16f) / SettingsHeight);
            if (settingsScale <= 0f) return;
            float virtualWidth = Screen.width / settingsScale;
            float virtualHeight = Screen.height / settingsScale;
            float originX = (virtualWidth - SettingsWidth) * 0.5f;
            float originY = (virtualHeight - SettingsHeight) * 0.5f;
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            int previousDepth = GUI.depth;
            try
            {
                // A lower depth puts this window above other IMGUI drawing.
                GUI.depth = -100;
                GUI.matrix = Matrix4x4.Scale(new Vector3(settingsScale, settingsScale, 1f));
                // Dims the whole screen behind the window.
                Fill(new Rect(0f, 0f, virtualWidth, virtualHeight), new Color(0.015f, 0.02f, 0.03f, 0.68f));

                // Key capture runs before any button is drawn, so the pressed key is taken and
                // used before other controls see it.
                if (_capturingShortcut >= 0 && Event.current.type == EventType.KeyDown)
                    CaptureSettingsShortcut(Event.current);

                DrawStonewardsWindow(originX, originY, SettingsWidth, SettingsHeight);
                GUI.Label(new Rect(originX + 62f, originY + 4f, 376f, 33f), "PARTY HUD SETTINGS", _headingStyle);
                // Returning here skips the rest of the window for this event; the finally block
                // still restores matrix, colour and depth.
                if (SettingsButton(new Rect(originX + SettingsWidth - 43f, originY + 10f, 29f, 26f), "X"))
                {
                    CloseSettings();
                    return;
                }

                string[] tabs = { "DISPLAY", "LAYOUT", "HOTKEYS" };
                // Three tabs 150.67 units wide, 8 apart, starting 16 in: 3 * 150.67 + 2 * 8 = 468,
                // exactly the window width less both margins.
                for (int index = 0; index < tabs.Length; index++)
                    if (SettingsButton(new Rect(originX + 16f + index * 158.66667f, originY + 58f, 150.66667f, 34f), tabs[index], _settingsTab == index))
                    {
                        _settingsTab = index;
                        _settingsNotice = "";
                        _capturingShortcut = -1;
                    }

                switch (_settingsTab)
                {
                    case 0: DrawDisplaySettings(originX, originY); break;
                    case 1: DrawLayoutSettings(originX, originY); break;
                    default: DrawHotkeySettings(originX, originY); break;
                }
                Fill(new Rect(originX + 14f, originY + SettingsHeight - 39f, SettingsWidth - 28f, 1f), PanelDivider);
                // Footer priority: a hovered option's tooltip on the Display tab, then the last
                // notice, then the capture prompt, then the default line.
                string footerText = _settingsTab == 0 && !string.IsNullOrEmpty(GUI.tooltip) ? GUI.tooltip : !string.IsNullOrEmpty(_settingsNotice) ? _settingsNotice : _capturingShortcut >= 0 ? "PRESS A KEY + MODIFIERS. ESC TO CANCEL." : "CHANGES ARE SAVED TO YOUR BEPINEX CONFIG.";
                GUI.Label(new Rect(originX + 20f, originY + SettingsHeight - 32f, SettingsWidth - 40f, 24f), FitText(footerText, _buildHelpStyle, SettingsWidth - 40f), _buildHelpStyle);
            }
            finally
            {
                GUI.matrix = previousMatrix;
                GUI.color = previousColor;
                GUI.depth = previousDepth;
            }
        }

        /// <summary>
        /// Paints the background and the top and bottom frame lines itself, then uses GUI.Button
        /// with the label-based style for the text and the click. The tooltip feeds GUI.tooltip for
        /// the footer.
        /// </summary>
        private bool SettingsButton(Rect area, string text, bool active = false, string tooltip = null)
        {
            Fill(area, active ? PanelHeader : SlotBackground);
            Fill(new Rect(area.x, area.y, area.width, 1f), PanelFrame);
            Fill(new Rect(area.x, area.y + area.height - 1f, area.width, 1f), PanelFrame);
            return GUI.Button(area, new GUIContent(text, tooltip), _settingsButtonStyle);
        }

        /// <summary>
        /// A click flips the option and saves the config at once.
        /// </summary>
        private void SettingsToggle(float x, float rowY, string title, ConfigEntry<bool> option, string tooltip = null)
        {
            GUI.Label(new Rect(x + 23f, rowY, 330f, 31f), new GUIContent(title, tooltip), _buildNameStyle);
            bool enabled = option.Value;
            if (SettingsButton(new Rect(x + SettingsWidth - 105f, rowY, 82f, 30f), enabled ? "ON" : "OFF", enabled, tooltip))
            {
                option.Value = !enabled;
                Config.Save();
                _settingsNotice = title.ToUpperInvariant() + " SAVED";
            }
            Fill(new Rect(x + 19f, rowY + 34f, SettingsWidth - 38f, 1f), PanelDivider);
        }


        /// <summary>
        /// Nine toggles 37 units apart; each tooltip is shown in the footer while hovered.
        /// </summary>
        private void DrawDisplaySettings(float x, float y)
        {
            GUI.Label(new Rect(x + 23f, y + 104f, SettingsWidth - 46f, 27f), "HOVER OVER OPTIONS FOR MORE DETAILS", _buildDetailStyle);
            SettingsToggle(x, y + 139f, "Party HUD", _enabled, "Show or hide the team status panel.");
            SettingsToggle(x, y + 176f, "Teammate outlines", _showTeammateOutlines, "Highlight teammates directly in the game world.");
            SettingsToggle(x, y + 213f, "Teammate nicknames", _showPlayerNames, "Display teammate names above their characters.");
            SettingsToggle(x, y + 250f, "Outlines through walls", _outlinesThroughWalls, "Keep teammate outlines visible through obstacles.");
            SettingsToggle(x, y + 287f, "Host ping", _showHostPing, "Show connection latency for teammates on the host's HUD.");
            SettingsToggle(x, y + 324f, "Hunter companion health", _showCompanionHealth, "Display the Hunter bear's current health.");
            SettingsToggle(x, y + 361f, "Wall health", _showWallHealth, "Display the durability of defensive walls.");
            SettingsToggle(x, y + 398f, "King health", _showKingHealth, "Display the King's current health when available.");
            SettingsToggle(x, y + 435f, "Host build inspector", _enableBuildInspector, "Allow the host to inspect teammates' selected rings.");
        }

        /// <summary>
        /// Runs GUI.HorizontalSlider with invisible styles to handle dragging, then on repaint
        /// paints its own track and an 8-unit grip. At width 192 and a value halfway, the grip
        /// starts at x + 92.
        /// </summary>
        private float SettingsStyledSlider(Rect area, float value, float min, float max)
        {
            float result = GUI.HorizontalSlider(area, Mathf.Clamp(value, min, max), min, max, _settingsSliderTrackStyle, _settingsSliderThumbStyle);
            if (Event.current.type == EventType.Repaint)
            {
                float thumbWidth = area.width - 8f;
                float thumbX = area.x + thumbWidth * Mathf.InverseLerp(min, max, result);
                Fill(new Rect(area.x, area.y + 8f, area.width, 5f), SettingsTrackFill);
                Fill(new Rect(thumbX, area.y - 1f, 8f, 22f), SettingsGripFill);
            }
            return result;
        }

        private void SettingsValueBox(Rect area, string value)
        {
            if (Event.current.type == EventType.Repaint) Fill(area, SettingsLightFill);
            GUI.Label(area, FitText(value, _settingsValueStyle, area.width - 6f), _settingsValueStyle);
        }

        private bool SettingsStepButton(Rect area, string symbol)
        {
            if (Event.current.type == EventType.Repaint) Fill(area, SettingsLightFill);
            return GUI.Button(area, symbol, _settingsStepStyle);
        }

        /// <summary>
        /// Draws a labelled slider whose value box shows the caller's text. Changes larger than
        /// 0.001 go through setValue, so the caller decides rounding and storage.
        /// </summary>
        private void SettingsSlider(float x, float rowY, string title, float value, float min, float max, Action<float> setValue, string displayedValue)
        {
            if (Event.current.type == EventType.Repaint) Fill(new Rect(x + 19f, rowY, SettingsWidth - 38f, 40f), SettingsRowFill);
            GUI.Label(new Rect(x + 27f, rowY + 5f, 177f, 30f), title, _buildNameStyle);
            SettingsValueBox(new Rect(x + 416f, rowY, 65f, 40f), displayedValue);
            float result = SettingsStyledSlider(new Rect(x + 212f, rowY + 10f, 192f, 20f), value, min, max);
            if (Mathf.Abs(result - value) > 0.001f)
            {
                setValue(result);
                _settingsNotice = title.ToUpperInvariant() + " SAVED";
            }
        }

        /// <summary>
        /// Edits one pixel offset with minus and plus buttons and a slider, all limited to what
        /// keeps the panel on screen.
        /// </summary>
        private void SettingsOffset(float x, float rowY, string title, ConfigEntry<int> option, bool horizontal)
        {
            // X uses the HUD's actual rendered panel width. Y uses the actual rendered
            // panel height, which changes with the resolution-dependent scale.
            float renderedSize = horizontal ? _hudRenderedWidthPx : _hudRenderedHeightPx;
            float max = horizontal ? Screen.width : Screen.height;
            // On a 1920-pixel-wide screen with a 296-pixel panel, horizontal offsets run from 0 to
            // 1624.
            float available = Mathf.Max(0f, Mathf.FloorToInt(max - renderedSize));
            int current = Mathf.Clamp(option.Value, 0, (int)available);
            int value = current;
            bool changed = false;
            if (Event.current.type == EventType.Repaint) Fill(new Rect(x + 19f, rowY, SettingsWidth - 38f, 40f), SettingsRowFill);
            GUI.Label(new Rect(x + 27f, rowY + 5f, 163f, 30f), title, _buildNameStyle);
            if (SettingsStepButton(new Rect(x + 344f, rowY + 5f, 26f, 30f), "-")) { value = current - 1; changed = true; }
            // Shows the stored value, while the controls work from the clamped one.
            SettingsValueBox(new Rect(x + 373f, rowY + 5f, 65f, 30f), option.Value + " px");
            if (SettingsStepButton(new Rect(x + 441f, rowY + 5f, 33f, 30f), "+")) { value = current + 1; changed = true; }
            // The slider's maximum is at least 1, so the slider never has an empty range before
            // the panel has been measured.
            int sliderValue = Mathf.RoundToInt(SettingsStyledSlider(new Rect(x + 195f, rowY + 10f, 135f, 20f), current, 0f, Mathf.Max(1, available)));
            if (sliderValue != current) { value = sliderValue; changed = true; }
            if (changed)
            {
                value = Mathf.Clamp(value, 0, (int)available);
                // Saved only when the clamped result differs from the stored value.
                if (value != option.Value)
                {
                    option.Value = value;
                    Config.Save();
                    _settingsNotice = title.ToUpperInvariant() + " SAVED";
                }
            }
        }

        private void DrawLayoutSettings(float x, float y)
        {
            GUI.Label(new Rect(x + 23f, y + 104f, SettingsWidth - 46f, 25f), "OFFSETS ARE MEASURED FROM SCREEN EDGES", _buildDetailStyle);
            // Values are rounded to two decimals before storing, so 1.2345 becomes 1.23; the box
            // shows the scale as a percentage.
            SettingsSlider(x, y + 139f, "HUD size", _scale.Value, 0.65f, 1.8f, delegate(float value) { _scale.Value = (float)Math.Round(value, 2); }, Mathf.RoundToInt(_scale.Value * 100f) + "%");
            SettingsOffset(x, y + 213f, "Horizontal offset", _leftOffset, true);
            // The vertical slider edits the top or the bottom offset, whichever matches the
            // current anchor.
            ConfigEntry<int> verticalOffset = _anchor.Value == PanelAnchor.TopLeft ? _topOffset : _bottomOffset;
            SettingsOffset(x, y + 287f, "Vertical offset", verticalOffset, false);
            GUI.Label(new Rect(x + 23f, y + 362f, 165f, 27f), "Panel anchor", _buildNameStyle);
            if (SettingsButton(new Rect(x + 217f, y + 360f, 118f, 31f), "TOP LEFT", _anchor.Value == PanelAnchor.TopLeft)) { _anchor.Value = PanelAnchor.TopLeft; Config.Save(); }
            if (SettingsButton(new Rect(x + 345f, y + 360f, 128f, 31f), "BOTTOM LEFT", _anchor.Value == PanelAnchor.BottomLeft)) { _anchor.Value = PanelAnchor.BottomLeft; Config.Save(); }
            SettingsToggle(x, y + 428f, "Scale with resolution", _autoScaleToResolution);
        }

        /// <summary>
        /// Lists the five rebindable actions 53 units apart. Clicking a binding sets the capture
        /// index, and the next key press is handled by CaptureSettingsShortcut.
        /// </summary>
        private void DrawHotkeySettings(float x, float y)
        {
            GUI.Label(new Rect(x + 23f, y + 103f, SettingsWidth - 46f, 29f), "CLICK A BINDING, THEN PRESS THE NEW KEY", _buildDetailStyle);
            string[] actions = { "Open settings", "Open builds", "Next player", "Next ring page", "Previous ring page" };
            for (int index = 0; index < actions.Length; index++)
            {
                float rowY = y + 145f + 53f * index;
                ConfigEntry<KeyboardShortcut> option = SettingsShortcutEntry(index);
                string valueText = _capturingShortcut == index ? "PRESS KEY..." : ShortcutLabel(option.Value);
                GUI.Label(new Rect(x + 23f, rowY + 2f, 195f, 30f), actions[index], _buildNameStyle);
                if (SettingsButton(new Rect(x + 220f, rowY, 255f, 33f), FitText(valueText, _settingsButtonStyle, 241f), _capturingShortcut == index))
                {
                    _capturingShortcut = index;
                    _settingsNotice = "";
                }
            }
            GUI.Label(new Rect(x + 23f, y + 420f, SettingsWidth - 46f, 27f), "CTRL, SHIFT AND ALT COMBINATIONS ARE SUPPORTED.", _buildDetailStyle);
            if (SettingsButton(new Rect(x + 20f, y + 460f, SettingsWidth - 40f, 32f), "RESTORE DEFAULT HOTKEYS"))
                ResetSettingsShortcuts();
        }

        /// <summary>
        /// The index order here must match the actions array in DrawHotkeySettings and the
        /// five-step duplicate check in CaptureSettingsShortcut.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> SettingsShortcutEntry(int index)
        {
            switch (index)
            {
                case 0: return _toggleSettingsShortcut;
                case 1: return _toggleBuildInspectorShortcut;
                case 2: return _nextBuildPlayerShortcut;
                case 3: return _nextBuildPageShortcut;
                case 4: return _previousBuildPageShortcut;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        /// <summary>
        /// A modifier pressed on its own is ignored during capture, so capture waits for the main
        /// key.
        /// </summary>
        private static bool ModifierKey(KeyCode key)
        {
            return key == KeyCode.LeftControl || key == KeyCode.RightControl || key == KeyCode.LeftShift ||
                key == KeyCode.RightShift || key == KeyCode.LeftAlt || key == KeyCode.RightAlt;
        }

        /// <summary>
        /// Records at most one key per modifier group, preferring whichever physical key is held
        /// and falling back to the event's modifier flag, which is recorded as the left key.
        /// </summary>
        private static void AddHeldModifier(List<KeyCode> modifiers, KeyCode left, KeyCode right, EventModifiers flag, Event e)
        {
            if (Input.GetKey(left)) modifiers.Add(left);
            else if (Input.GetKey(right)) modifiers.Add(right);
            else if ((e.modifiers & flag) != 0) modifiers.Add(left);
        }

        /// <summary>
        /// Builds a shortcut from the pressed key and held modifiers and assigns it to the action
        /// being captured. Escape cancels, and a shortcut equal to one of the other four bindings
        /// is rejected while capture stays active.
        /// </summary>
        private void CaptureSettingsShortcut(Event e)
        {
            if (e.keyCode == KeyCode.None) return;
            if (e.keyCode == KeyCode.Escape) { _capturingShortcut = -1; _settingsNotice = "KEY CAPTURE CANCELLED"; e.Use(); return; }
            if (ModifierKey(e.keyCode)) return;

            List<KeyCode> modifiers = new List<KeyCode>(3);
            AddHeldModifier(modifiers, KeyCode.LeftControl, KeyCode.RightControl, EventModifiers.Control, e);
            AddHeldModifier(modifiers, KeyCode.LeftShift, KeyCode.RightShift, EventModifiers.Shift, e);
            AddHeldModifier(modifiers, KeyCode.LeftAlt, KeyCode.RightAlt, EventModifiers.Alt, e);
            KeyboardShortcut shortcut = new KeyboardShortcut(e.keyCode, modifiers.ToArray());
            for (int index = 0; index < 5; index++)
            {
                if (index != _capturingShortcut && SettingsShortcutEntry(index).Value.Equals(shortcut))
                {
                    _settingsNotice = "KEY ALREADY USED. CHOOSE ANOTHER.";
                    e.Use();
                    return;
                }
            }

            // Saved straight away and capture ends; the event is used so no button acts on the
            // same key press.
            SettingsShortcutEntry(_capturingShortcut).Value = shortcut;
            Config.Save();
            _settingsNotice = "HOTKEY SAVED: " + ShortcutLabel(shortcut);
            _capturingShortcut = -1;
            e.Use();
        }

        /// <summary>
        /// Restores the same defaults Awake binds.
        /// </summary>
        private void ResetSettingsShortcuts()
        {
            _toggleSettingsShortcut.Value = new KeyboardShortcut(KeyCode.F7);
            _toggleBuildInspectorShortcut.Value = new KeyboardShortcut(KeyCode.F8);
            _nextBuildPlayerShortcut.Value = new KeyboardShortcut(KeyCode.F9);
            _nextBuildPageShortcut.Value = new KeyboardShortcut(KeyCode.PageDown);
            _previousBuildPageShortcut.Value = new KeyboardShortcut(KeyCode.PageUp);
            Config.Save();
            _capturingShortcut = -1;
            _settingsNotice = "DEFAULT HOTKEYS RESTORED";
        }

        /// <summary>
        /// Adds a heading with the count, such as "RINGS  (3)", followed by one row per item, or a
        /// single "NONE RECORDED" row when there are none.
        /// </summary>
        private static void AppendBuildRows(List<BuildDisplayRow> rows, string heading, List<BuildItemEntry> items)
        {
            rows.Add(new BuildDisplayRow { Heading = heading + "  (" + items.Count + ")" });
            if (items.Count == 0)
            {
                rows.Add(new BuildDisplayRow { Message = "NONE RECORDED" });
                return;
            }
            for (int index = 0; index < items.Count; index++) rows.Add(new BuildDisplayRow { Item = items[index] });
        }

        private static float BuildDisplayRowHeight(BuildDisplayRow row)
        {
            if (row.Heading != null) return BuildSectionRowHeight;
            if (row.Item == null) return BuildMessageRowHeight;
            return BuildItemRowHeight;
        }

        /// <summary>
        /// Splits rows greedily into pages no taller than maxContentHeight. With a limit of 100 and
        /// rows heading 31, item 38, item 38, heading 31, item 38, the result is [0,2) at 69, [2,3)
        /// at 38 and [3,5) at 69: the second heading needs 31 + 38 to fit and so opens the third
        /// page.
        /// </summary>
        private static List<BuildPageRange> PaginateBuildRows(List<BuildDisplayRow> rows, float maxContentHeight)
        {
            List<BuildPageRange> pages = new List<BuildPageRange>();
            if (rows == null || rows.Count == 0)
            {
                // An empty row list still gives one empty page, so indexing the first page is
                // always valid.
                pages.Add(new BuildPageRange());
                return pages;
            }

            int start = 0;
            float content = 0f;
            for (int index = 0; index < rows.Count; index++)
            {
                float height = BuildDisplayRowHeight(rows[index]);
                // Do not strand a section heading at the bottom of a page.
                float required = height;
                if (rows[index].Heading != null && index + 1 < rows.Count) required += BuildDisplayRowHeight(rows[index + 1]);
                // A page always takes at least one row, even one taller than the limit, so the
                // loop always moves forward.
                if (index > start && content + required > maxContentHeight)
                {
                    pages.Add(new BuildPageRange { Start = start, End = index, ContentHeight = content });
                    start = index;
                    content = 0f;
                }
                content += height;
            }
            pages.Add(new BuildPageRange { Start = start, End = rows.Count, ContentHeight = content });
            return pages;
        }

        /// <summary>
        /// Draws the selected teammate's name, position and counts, the rows of the given page and
        /// the hotkey help in the footer. With no teammates it shows only a message and the close
        /// key.
        /// </summary>
        private void DrawBuildInspector(float x, float y, float height, BuildPageRange page, int totalPages)
        {
            DrawStonewardsWindow(x, y, BuildWindowWidth, height);
            GUI.Label(new Rect(x + 12f, y + 2f, BuildWindowWidth - 24f, 29f), "PLAYER BUILD", _headingStyle);

            if (_buildPlayers.Count == 0)
            {
                GUI.Label(new Rect(x + 18f, y + 70f, BuildWindowWidth - 36f, 28f), "NO TEAMMATES TO INSPECT", _buildNameStyle);
                GUI.Label(new Rect(x + 18f, y + 103f, BuildWindowWidth - 36f, 30f), "Only the host can inspect teammate builds.", _buildDetailStyle);
                GUI.Label(new Rect(x + 16f, y + height - 28f, BuildWindowWidth - 32f, 18f), FitText(ShortcutLabel(_toggleBuildInspectorShortcut.Value) + " CLOSE", _buildHelpStyle, BuildWindowWidth - 32f), _buildHelpStyle);
                return;
            }

            // Clamped again here because the list may have shrunk since the index was last set.
            _buildPlayerIndex = Mathf.Clamp(_buildPlayerIndex, 0, _buildPlayers.Count - 1);
            PlayerBuildEntry player = _buildPlayers[_buildPlayerIndex];
            GUI.Label(new Rect(x + 18f, y + 53f, BuildWindowWidth - 105f, 26f), FitText(player.Name, _buildNameStyle, BuildWindowWidth - 105f), _buildNameStyle);
            GUI.Label(new Rect(x + BuildWindowWidth - 85f, y + 55f, 70f, 22f), (_buildPlayerIndex + 1) + " / " + _buildPlayers.Count, _countStyle);

            string stats = !player.HasRunData ? "BUILD DATA UNAVAILABLE" : player.Rings.Count + " RINGS  |  " + player.Tomes.Count + " TOMES" + (player.Unknown.Count > 0 ? "  |  " + player.Unknown.Count + " UNKNOWN" : "");
            GUI.Label(new Rect(x + 18f, y + 80f, BuildWindowWidth - 36f, 23f), FitText(stats, _buildDetailStyle, BuildWindowWidth - 36f), _buildDetailStyle);
            Fill(new Rect(x + 12f, y + 108f, BuildWindowWidth - 24f, 1f), PanelDivider);
            float rowY = y + BuildHeaderHeight;
            for (int index = page.Start; index < page.End; index++)
            {
                BuildDisplayRow row = player.Rows[index];
                if (row.Heading != null)
                {
                    Fill(new Rect(x + 12f, rowY + 1f, BuildWindowWidth - 24f, BuildSectionRowHeight - 2f), PanelHeader);
                    GUI.Label(new Rect(x + 20f, rowY + 4f, BuildWindowWidth - 40f, 26f), row.Heading, _buildNameStyle);
                }
                else if (row.Item != null)
                {
                    // Stripes alternate by position within the page, so each page starts with an
                    // unstriped row.
                    DrawBuildItem(x, rowY, row.Item, index - page.Start);
                }
                else
                {
                    GUI.Label(new Rect(x + 24f, rowY + 8f, BuildWindowWidth - 48f, 22f), row.Message, _buildDetailStyle);
                }
                rowY += BuildDisplayRowHeight(row);
            }

            Fill(new Rect(x + 12f, y + height - 56f, BuildWindowWidth - 24f, 1f), PanelDivider);
            string controls = ShortcutLabel(_toggleBuildInspectorShortcut.Value) + " CLOSE   " + ShortcutLabel(_nextBuildPlayerShortcut.Value) + " PLAYER";
            string pages = ShortcutLabel(_previousBuildPageShortcut.Value) + " PREV   " + ShortcutLabel(_nextBuildPageShortcut.Value) + " NEXT   " + (_buildPage + 1) + "/" + totalPages;
            GUI.Label(new Rect(x + 15f, y + height - 51f, BuildWindowWidth - 29f, 18f), FitText(controls, _buildHelpStyle, BuildWindowWidth - 29f), _buildHelpStyle);
            GUI.Label(new Rect(x + 15f, y + height - 28f, BuildWindowWidth - 29f, 18f), FitText(pages, _buildHelpStyle, BuildWindowWidth - 29f), _buildHelpStyle);
        }

        /// <summary>
        /// Draws one upgrade row: icon, or a placeholder square when the icon cannot be drawn, then
        /// name, modifier and count. Rings show "LVL n"; other kinds show "xN" only for more than
        /// one copy.
        /// </summary>
        private void DrawBuildItem(float x, float rowY, BuildItemEntry item, int visibleIndex)
        {
            if (visibleIndex % 2 == 1) Fill(new Rect(x + 11f, rowY, BuildWindowWidth - 22f, BuildItemRowHeight), new Color(0.3f, 0.33f, 0.39f, 0.14f));
            Fill(new Rect(x + 15f, rowY + 6f, 3f, 26f), PanelFrame);
            Fill(new Rect(x + 24f, rowY + 4f, 30f, 30f), SlotBackground);
            if (!DrawClassIcon(item.Icon, new Rect(x + 27f, rowY + 7f, 24f, 24f))) Fill(new Rect(x + 33f, rowY + 13f, 12f, 12f), PanelFrame);
            GUI.Label(new Rect(x + 64f, rowY + 3f, 214f, 30f), FitText(item.Name, _buildNameStyle, 214f), _buildNameStyle);
            GUI.Label(new Rect(x + 289f, rowY + 3f, 152f, 30f), FitText(item.Modifier ?? "—", _buildEffectStyle, 152f), _buildEffectStyle);
            string accessory = item.Kind == BuildItemKind.Ring ? "LVL " + item.Acquisitions : item.Acquisitions > 1 ? "x" + item.Acquisitions : "";
            GUI.Label(new Rect(x + BuildWindowWidth - 88f, rowY + 3f, 72f, 30f), accessory, _buildLevelStyle);
        }

        /// <summary>
        /// Two overlapping background rectangles leave the corners 7 units cut off, and the small
        /// frame pieces draw stepped diagonals across those corners. The last line separates header
        /// from body.
        /// </summary>
        private static void DrawStonewardsWindow(float x, float y, float width, float height, float headerHeight = HeaderHeight)
        {
            // Stonewards-style framed panel with a header slot.
            Fill(new Rect(x + 7f, y, width - 14f, height), PanelBackground);
            Fill(new Rect(x, y + 7f, width, height - 14f), PanelBackground);
            Fill(new Rect(x + 7f, y + 2f, width - 14f, headerHeight - 2f), PanelHeader);
            Fill(new Rect(x + 2f, y + 7f, width - 4f, headerHeight - 7f), PanelHeader);
            Fill(new Rect(x + 8f, y, width - 16f, 2f), PanelFrame);
            Fill(new Rect(x + 5f, y + 2f, 3f, 2f), PanelFrame);
            Fill(new Rect(x + 2f, y + 5f, 3f, 2f), PanelFrame);
            Fill(new Rect(x, y + 7f, 2f, height - 14f), PanelFrame);
            Fill(new Rect(x + width - 2f, y + 7f, 2f, height - 14f), PanelFrame);
            Fill(new Rect(x + width - 5f, y + 5f, 3f, 2f), PanelFrame);
            Fill(new Rect(x + width - 8f, y + 2f, 3f, 2f), PanelFrame);
            Fill(new Rect(x + 8f, y + height - 2f, width - 16f, 2f), PanelFrame);
            Fill(new Rect(x + 5f, y + height - 4f, 3f, 2f), PanelFrame);
            Fill(new Rect(x + 2f, y + height - 7f, 3f, 2f), PanelFrame);
            Fill(new Rect(x + width - 5f, y + height - 7f, 3f, 2f), PanelFrame);
            Fill(new Rect(x + width - 8f, y + height - 4f, 3f, 2f), PanelFrame);
            Fill(new Rect(x + 2f, y + headerHeight - 1f, width - 4f, 1f), PanelFrame);
        }
        /// <summary>
        /// Draws one roster row: state stripe, class icon or coloured badge, name, health text,
        /// class, ping and status, and a health bar. A health of 12.3 of 100 shows as "13 / 100",
        /// rounded up.
        /// </summary>
        private void DrawPlayer(float x, float rowY, PlayerEntry player, int index)
        {
            if (player.IsDead)
                Fill(new Rect(x + 3f, rowY, PanelWidth - 6f, RowHeight), new Color(0.48f, 0.12f, 0.14f, 0.36f));
            else if (index % 2 == 1)
                Fill(new Rect(x + 3f, rowY, PanelWidth - 6f, RowHeight), new Color(0.30f, 0.33f, 0.39f, 0.14f));
            Fill(new Rect(x + 6f, rowY + 8f, 3f, RowHeight - 16f), player.IsDead ? new Color(0.94f, 0.31f, 0.32f) : player.Accent);

            Rect iconRect = new Rect(x + 14f, rowY + 11f, 38f, 39f);
            Fill(iconRect, new Color(0.90f, 0.86f, 0.79f));
            Fill(new Rect(iconRect.x + 2f, iconRect.y + 2f, iconRect.width - 4f, iconRect.height - 4f), SlotBackground);
            if (!DrawClassIcon(player.ClassIcon, new Rect(iconRect.x + 3f, iconRect.y + 3f, iconRect.width - 6f, iconRect.height - 6f)))
            {
                Fill(iconRect, player.IsDead ? new Color(0.49f, 0.17f, 0.21f) : player.Accent);
                GUI.Label(new Rect(x + 14f, rowY + 16f, 38f, 28f), player.Badge, _badgeStyle);
            }

            GUI.Label(new Rect(x + 62f, rowY + 6f, 119f, 25f), FitText(player.Name, _nameStyle, 119f), _nameStyle);
            string healthText = player.HasStats && player.MaxHealth > 0f
                ? Mathf.CeilToInt(Mathf.Max(0f, player.Health)) + " / " + Mathf.CeilToInt(player.MaxHealth)
                : "-- / --";
            GUI.Label(new Rect(x + 187f, rowY + 8f, 79f, 22f), healthText, _healthStyle);
            GUI.Label(new Rect(x + 62f, rowY + 30f, 91f, 17f), FitText(player.ClassName, _classStyle, 91f), _classStyle);
            _statusStyle.normal.textColor = player.IsDead ? new Color(1f, 0.52f, 0.50f) : new Color(0.89f, 0.83f, 0.72f);
            if (player.ShowHostPing)
            {
                // Ping colours: under 100 ms green, under 200 amber, otherwise red; values above
                // 999 show as "999+ms".
                string pingText = player.IsLocalHost ? "HOST" : player.HasPing ? (player.PingMs > 999 ? "999+ms" : player.PingMs + "ms") : "--";
                _pingStyle.normal.textColor = player.IsLocalHost ? new Color(0.95f, 0.81f, 0.56f) : !player.HasPing ? new Color(0.61f, 0.63f, 0.66f) : player.PingMs < 100 ? new Color(0.47f, 0.87f, 0.56f) : player.PingMs < 200 ? new Color(0.98f, 0.76f, 0.37f) : new Color(0.98f, 0.42f, 0.42f);
                GUI.Label(new Rect(x + 156f, rowY + 30f, 58f, 17f), pingText, _pingStyle);
                GUI.Label(new Rect(x + 216f, rowY + 30f, 50f, 17f), player.IsDead ? "DOWN" : "ALIVE", _statusStyle);
            }
            else
            {
                GUI.Label(new Rect(x + 155f, rowY + 30f, 111f, 17f), player.IsDead ? "DOWN - REVIVE" : "ALIVE", _statusStyle);
            }

            float barX = x + 62f;
            float barY = rowY + 53f;
            float barWidth = PanelWidth - 82f;
            Fill(new Rect(barX, barY, barWidth, 8f), BarTrack);
            // Down players get an empty bar. Above 65% the bar is green, above 30% amber,
            // otherwise red.
            if (player.HasStats && player.MaxHealth > 0f && !player.IsDead)
            {
                float percent = Mathf.Clamp01(player.Health / player.MaxHealth);
                Color barColor = percent > 0.65f ? new Color(0.37f, 0.79f, 0.42f) : percent > 0.30f ? new Color(0.97f, 0.72f, 0.30f) : new Color(0.95f, 0.32f, 0.36f);
                if (percent > 0f) Fill(new Rect(barX, barY, barWidth * percent, 8f), barColor);
            }
            Fill(new Rect(x + 12f, rowY + RowHeight - 1f, PanelWidth - 24f, 1f), PanelDivider);
        }

        /// <summary>
        /// Drawn indented under its owner's row; a knocked-out companion gets a red tint and no bar
        /// fill.
        /// </summary>
        private void DrawCompanion(float x, float rowY, CompanionEntry companion)
        {
            bool knocked = companion.IsKnockedOut;
            Fill(new Rect(x + 52f, rowY, PanelWidth - 60f, CompanionRowHeight), knocked ? new Color(0.53f, 0.12f, 0.16f, 0.30f) : new Color(0.30f, 0.36f, 0.42f, 0.19f));
            Fill(new Rect(x + 59f, rowY + 4f, 2f, 29f), knocked ? new Color(1f, 0.37f, 0.43f) : new Color(0.44f, 0.76f, 0.52f));
            _companionStyle.normal.textColor = knocked ? new Color(1f, 0.48f, 0.51f) : new Color(0.87f, 0.79f, 0.64f);
            GUI.Label(new Rect(x + 69f, rowY + 2f, 108f, 21f), knocked ? "BEAR - DOWN" : "BEAR", _companionStyle);
            string health = companion.MaxHealth > 0f ? Mathf.CeilToInt(Mathf.Max(0f, companion.Health)) + " / " + Mathf.CeilToInt(companion.MaxHealth) : "-- / --";
            GUI.Label(new Rect(x + 185f, rowY + 2f, 81f, 22f), health, _healthStyle);
            Fill(new Rect(x + 69f, rowY + 28f, PanelWidth - 91f, 6f), BarTrack);
            if (!knocked && companion.MaxHealth > 0f)
            {
                float percent = Mathf.Clamp01(companion.Health / companion.MaxHealth);
                Color color = percent > 0.3f ? new Color(0.43f, 0.76f, 0.44f) : new Color(0.96f, 0.64f, 0.30f);
                if (percent > 0f) Fill(new Rect(x + 69f, rowY + 28f, (PanelWidth - 91f) * percent, 6f), color);
            }
        }

        /// <summary>
        /// Sums shown with the section count when there are several. A 30% total is not above 0.30,
        /// so the bar is drawn red.
        /// </summary>
        private void DrawWallHealth(float x, float rowY)
        {
            Fill(new Rect(x + 4f, rowY, PanelWidth - 8f, WallRowHeight), new Color(0.30f, 0.34f, 0.39f, 0.19f));
            Fill(new Rect(x + 12f, rowY, PanelWidth - 24f, 1f), PanelDivider);
            Fill(new Rect(x + 12f, rowY + 11f, 4f, 47f), _wallBreached ? new Color(1f, 0.34f, 0.38f) : new Color(0.97f, 0.73f, 0.35f));
            string label = _wallSections > 1 ? "WALL (" + _wallSections + ")" : "WALL";
            GUI.Label(new Rect(x + 23f, rowY + 5f, 128f, 26f), label, _nameStyle);
            string health = Mathf.CeilToInt(Mathf.Max(0f, _wallHealth)) + " / " + Mathf.CeilToInt(_wallMaxHealth);
            GUI.Label(new Rect(x + 161f, rowY + 6f, 105f, 26f), health, _healthStyle);
            _wallStatusStyle.normal.textColor = _wallBreached ? new Color(1f, 0.49f, 0.47f) : new Color(0.95f, 0.81f, 0.56f);
            GUI.Label(new Rect(x + 23f, rowY + 30f, 232f, 17f), _wallBreached ? "BREACHED - REPAIR" : "DEFENSE", _wallStatusStyle);
            Fill(new Rect(x + 23f, rowY + 51f, 231f, 9f), BarTrack);
            float percent = Mathf.Clamp01(_wallHealth / _wallMaxHealth);
            if (percent > 0f)
            {
                Color color = percent > 0.65f ? new Color(0.95f, 0.73f, 0.33f) : percent > 0.30f ? new Color(0.95f, 0.53f, 0.26f) : new Color(0.97f, 0.30f, 0.31f);
                Fill(new Rect(x + 23f, rowY + 51f, 231f * percent, 9f), color);
            }
        }

        private void DrawKingHealth(float x, float rowY)
        {
            Fill(new Rect(x + 4f, rowY, PanelWidth - 8f, KingRowHeight), new Color(0.30f, 0.34f, 0.39f, 0.19f));
            Fill(new Rect(x + 12f, rowY, PanelWidth - 24f, 1f), PanelDivider);
            // The King counts as down at 0 health or below, which switches the stripe, text and
            // colour.
            bool dead = _kingHealth <= 0f;
            Fill(new Rect(x + 12f, rowY + 11f, 4f, 47f), dead ? new Color(1f, 0.34f, 0.38f) : new Color(0.94f, 0.79f, 0.44f));
            GUI.Label(new Rect(x + 23f, rowY + 5f, 128f, 26f), "KING", _nameStyle);
            string health = Mathf.CeilToInt(Mathf.Max(0f, _kingHealth)) + " / " + Mathf.CeilToInt(_kingMaxHealth);
            GUI.Label(new Rect(x + 161f, rowY + 6f, 105f, 26f), health, _healthStyle);
            _wallStatusStyle.normal.textColor = dead ? new Color(1f, 0.49f, 0.47f) : new Color(0.95f, 0.81f, 0.56f);
            GUI.Label(new Rect(x + 23f, rowY + 30f, 232f, 17f), dead ? "KING DOWN" : "PROTECT THE KING", _wallStatusStyle);
            Fill(new Rect(x + 23f, rowY + 51f, 231f, 9f), BarTrack);
            float percent = Mathf.Clamp01(_kingHealth / _kingMaxHealth);
            if (percent > 0f)
            {
                Color color = percent > 0.65f ? new Color(0.46f, 0.80f, 0.49f) : percent > 0.30f ? new Color(0.98f, 0.75f, 0.36f) : new Color(0.97f, 0.30f, 0.31f);
                Fill(new Rect(x + 23f, rowY + 51f, 231f * percent, 9f), color);
            }
        }

        /// <summary>
        /// Tints the built-in white texture and puts the previous GUI colour back afterwards.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Creates all styles on the first call made from OnGUI, then on each call gives the game
        /// font lookup a chance to run.
        /// </summary>
        private void EnsureStyles()
        {
            if (_headingStyle == null)
            {
                _headingStyle = MakeStyle(19, new Color(0.98f, 0.79f, 0.51f), TextAnchor.MiddleCenter, true);
                _countStyle = MakeStyle(12, new Color(0.92f, 0.85f, 0.75f), TextAnchor.MiddleRight, true);
                _nameStyle = MakeStyle(16, Color.white, TextAnchor.MiddleLeft, true);
                _classStyle = MakeStyle(12, new Color(0.82f, 0.83f, 0.86f), TextAnchor.MiddleLeft, true);
                _badgeStyle = MakeStyle(14, Color.white, TextAnchor.MiddleCenter, true);
                _healthStyle = MakeStyle(13, Color.white, TextAnchor.MiddleRight, true);
                _statusStyle = MakeStyle(12, Color.white, TextAnchor.MiddleRight, true);
                _companionStyle = MakeStyle(13, Color.white, TextAnchor.MiddleLeft, true);
                _alertStyle = MakeStyle(12, new Color(1f, 0.49f, 0.45f), TextAnchor.MiddleLeft, true);
                _worldNameStyle = MakeStyle(12, Color.white, TextAnchor.MiddleCenter, true);
                _wallStatusStyle = MakeStyle(12, new Color(0.98f, 0.79f, 0.51f), TextAnchor.MiddleLeft, true);
                _pingStyle = MakeStyle(12, Color.white, TextAnchor.MiddleLeft, true);
                _buildNameStyle = MakeStyle(16, Color.white, TextAnchor.MiddleLeft, true);
                _buildDetailStyle = MakeStyle(12, new Color(0.88f, 0.84f, 0.77f), TextAnchor.MiddleLeft, true);
                _buildEffectStyle = MakeStyle(13, new Color(0.88f, 0.84f, 0.77f), TextAnchor.MiddleLeft);
                _buildLevelStyle = MakeStyle(14, Color.white, TextAnchor.MiddleRight, true);
                _buildHelpStyle = MakeStyle(11, new Color(0.93f, 0.84f, 0.69f), TextAnchor.MiddleLeft, true);
                _settingsButtonStyle = MakeStyle(15, new Color(0.98f, 0.9f, 0.76f), TextAnchor.MiddleCenter, true);
                _settingsValueStyle = MakeStyle(13, SettingsDarkText, TextAnchor.MiddleCenter, true);
                _settingsStepStyle = MakeStyle(15, SettingsDarkText, TextAnchor.MiddleCenter, true);
                _settingsSliderTrackStyle = new GUIStyle(GUIStyle.none) { fixedHeight = 20f };
                _settingsSliderThumbStyle = new GUIStyle(GUIStyle.none) { fixedWidth = 8f, fixedHeight = 22f };
                _hudActionLabelStyle = MakeStyle(14, HudButtonText, TextAnchor.MiddleCenter, true);
                _hudShortcutStyle = MakeStyle(11, HudButtonGold, TextAnchor.MiddleCenter, true);
            }
            TryApplyNativeFont();
        }

        /// <summary>
        /// Searches every loaded font for the two named game fonts, preferring the first, at most
        /// every eight seconds until one is found. It then sets that font and new sizes on every
        /// style except the world name style, which keeps the default font.
        /// </summary>
        private void TryApplyNativeFont()
        {
            if (_nativeUiFont != null || Time.unscaledTime < _nextNativeFontLookup) return;
            _nextNativeFontLookup = Time.unscaledTime + 8f;
            Font jersey10Regular = null;
            Font jersey10Regular2 = null;
            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            for (int index = 0; index < fonts.Length; index++)
            {
                Font font = fonts[index];
                if (font == null) continue;
                if (font.name == "Jersey10-Regular") jersey10Regular = font;
                else if (font.name == "Jersey10-Regular2") jersey10Regular2 = font;
            }
            _nativeUiFont = jersey10Regular != null ? jersey10Regular : jersey10Regular2;
            if (_nativeUiFont == null) return;

            GUIStyle[] styles = { _headingStyle, _countStyle, _nameStyle, _classStyle, _badgeStyle, _healthStyle, _statusStyle, _companionStyle, _alertStyle, _wallStatusStyle, _pingStyle, _buildNameStyle, _buildDetailStyle, _buildEffectStyle, _buildLevelStyle, _buildHelpStyle, _settingsButtonStyle, _settingsValueStyle, _settingsStepStyle, _hudActionLabelStyle, _hudShortcutStyle };
            for (int styleIndex = 0; styleIndex < styles.Length; styleIndex++)
            {
                styles[styleIndex].font = _nativeUiFont;
                styles[styleIndex].fontStyle = FontStyle.Normal;
            }
            _headingStyle.fontSize = 24;
            _countStyle.fontSize = 16;
            _nameStyle.fontSize = 20;
            _classStyle.fontSize = 15;
            _badgeStyle.fontSize = 17;
            _healthStyle.fontSize = 16;
            _statusStyle.fontSize = 15;
            _companionStyle.fontSize = 16;
            _alertStyle.fontSize = 15;
            _wallStatusStyle.fontSize = 16;
            _pingStyle.fontSize = 13;
            _buildNameStyle.fontSize = 19;
            _buildDetailStyle.fontSize = 15;
            _buildEffectStyle.fontSize = 16;
            _buildLevelStyle.fontSize = 17;
            _buildHelpStyle.fontSize = 12;
            _settingsButtonStyle.fontSize = 18;
            _settingsValueStyle.fontSize = 16;
            _settingsStepStyle.fontSize = 18;
            _hudActionLabelStyle.fontSize = 16;
            _hudShortcutStyle.fontSize = 13;
            Logger.LogInfo("Party HUD is using Stonewards UI font: " + _nativeUiFont.name);
        }

        /// <summary>
        /// Copies the skin's label style; rich text is off so names containing tags print
        /// literally, and text is clipped to its rectangle.
        /// </summary>
        private static GUIStyle MakeStyle(int size, Color color, TextAnchor align, bool bold = false)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                alignment = align,
                clipping = TextClipping.Clip,
                richText = false,
                normal = { textColor = color }
            };
        }

        /// <summary>
        /// Upper-cases the shortcut text, shortens long key names such as "PAGEDOWN" to "PGDN" and
        /// tightens " + " to "+".
        /// </summary>
        private static string ShortcutLabel(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) return "UNBOUND";
            return shortcut.ToString().ToUpperInvariant()
                .Replace("LEFTCONTROL", "LCTRL").Replace("RIGHTCONTROL", "RCTRL")
                .Replace("LEFTSHIFT", "LSHIFT").Replace("RIGHTSHIFT", "RSHIFT")
                .Replace("LEFTALT", "LALT").Replace("RIGHTALT", "RALT")
                .Replace("PAGEDOWN", "PGDN").Replace("PAGEUP", "PGUP").Replace(" + ", "+");
        }

        /// <summary>
        /// A blank name is shown as "Connecting...".
        /// </summary>
        private static string CleanName(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? "Connecting..." : name;
        }

        /// <summary>
        /// Drops characters from the end until the text plus "..." fits the width, costing one
        /// CalcSize call per character removed; returns just "..." when nothing fits.
        /// </summary>
        private static string FitText(string text, GUIStyle style, float width)
        {
            if (string.IsNullOrEmpty(text) || style.CalcSize(new GUIContent(text)).x <= width) return text;
            int length = text.Length;
            while (length > 0 && style.CalcSize(new GUIContent(text.Substring(0, length) + "...")).x > width) length--;
            return length <= 0 ? "..." : text.Substring(0, length) + "...";
        }

        /// <summary>
        /// Uses the archetype manager's icon for the class first, then the player's own archetype,
        /// but only when its class matches.
        /// </summary>
        private static Sprite FindClassIcon(FirstPersonController player, PlayerClass cls)
        {
            try
            {
                PlayerArchetypeManager manager = PlayerArchetypeManager.Instance;
                if (manager != null)
                {
                    PlayerArchetypeSO archetype = manager.GetPlayerArchetype(cls);
                    if (archetype != null && archetype.Icon != null) return archetype.Icon;
                }
            }
            catch { }

            try
            {
                PlayerArchetypeSO fallback = player.PlayerArchetypeSO;
                if (fallback != null && fallback.PlayerClass == cls) return fallback.Icon;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Draws one sprite region of a possibly shared texture. Pixel coordinates are turned into
        /// 0-1 UVs, and the draw area is letterboxed to the sprite's aspect ratio. Returns false
        /// when there is nothing to draw, so the caller draws a fallback.
        /// </summary>
        private static bool DrawClassIcon(Sprite sprite, Rect area)
        {
            if (sprite == null) return false;
            try
            {
                Texture2D texture = sprite.texture;
                if (texture == null || texture.width == 0 || texture.height == 0) return false;
                Rect uv = sprite.textureRect;
                Rect coordinates = new Rect(
                    uv.x / texture.width,
                    uv.y / texture.height,
                    uv.width / texture.width,
                    uv.height / texture.height);
                // Preserve the icon's native aspect ratio.
                Rect iconBounds = sprite.rect;
                if (iconBounds.width <= 0f || iconBounds.height <= 0f) return false;
                float iconAspect = iconBounds.width / iconBounds.height;
                // A wide 64x32 sprite in a 24x24 area gets height 12 and moves down by 6 to stay
                // centred.
                if (iconAspect > 1f)
                {
                    float height = area.width / iconAspect;
                    area.y += (area.height - height) * 0.5f;
                    area.height = height;
                }
                else
                {
                    float width = area.height * iconAspect;
                    area.x += (area.width - width) * 0.5f;
                    area.width = width;
                }
                GUI.DrawTextureWithTexCoords(area, texture, coordinates, true);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Two-letter fallback shown when no class icon can be drawn; "??" for any other class.
        /// </summary>
        private static string ClassBadge(PlayerClass cls)
        {
            switch (cls)
            {
                case PlayerClass.Warrior: return "WA";
                case PlayerClass.Archer: return "AR";
                case PlayerClass.Miner: return "MI";
                case PlayerClass.Rogue: return "RO";
                case PlayerClass.Bomber: return "BO";
                case PlayerClass.Hunter: return "HU";
                case PlayerClass.Mage: return "MA";
                case PlayerClass.Herbalist: return "HE";
                default: return "??";
            }
        }

        /// <summary>
        /// Accent colour for the row stripe and badge fill; other classes get a neutral grey-blue.
        /// </summary>
        private static Color ClassColor(PlayerClass cls)
        {
            switch (cls)
            {
                case PlayerClass.Warrior: return new Color(0.70f, 0.40f, 0.23f);
                case PlayerClass.Archer: return new Color(0.28f, 0.53f, 0.32f);
                case PlayerClass.Miner: return new Color(0.64f, 0.49f, 0.20f);
                case PlayerClass.Rogue: return new Color(0.48f, 0.35f, 0.62f);
                case PlayerClass.Bomber: return new Color(0.65f, 0.30f, 0.27f);
                case PlayerClass.Hunter: return new Color(0.27f, 0.53f, 0.53f);
                case PlayerClass.Mage: return new Color(0.24f, 0.43f, 0.68f);
                case PlayerClass.Herbalist: return new Color(0.32f, 0.60f, 0.64f);
                default: return new Color(0.40f, 0.48f, 0.55f);
            }
        }
    }
}
