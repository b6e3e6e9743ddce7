// Stand-in for the game's own assembly (Assembly-CSharp): its managers, menus and screens, holding the
// state that the host's part sets and the plug-in reads. Each sets Instance when it wakes. No game
// code was used.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    private void Awake()
    {
        Instance = this;
    }
}

public class InputManager : MonoBehaviour
{
    public static InputManager Instance;

    public enum InputState
    {
        Gameplay,
        Downed,
        Menu
    }

    public InputState CurrentInputState { get; private set; }

    public void SetState(InputState state, bool force)
    {
        CurrentInputState = state;
    }

    private void Awake()
    {
        Instance = this;
    }
}

public class ShopMenu : MonoBehaviour
{
    public static ShopMenu Instance;
    public bool IsOpen { get; set; }

    private void Awake()
    {
        Instance = this;
    }
}

public class CharacterSelectionScreen : MonoBehaviour
{
    public static CharacterSelectionScreen Instance;
    public bool IsOpen { get; set; }

    private void Awake()
    {
        Instance = this;
    }
}

public class GlobalMissionMenu : MonoBehaviour
{
    public static GlobalMissionMenu Instance;
    public bool IsOpen { get; set; }

    private void Awake()
    {
        Instance = this;
    }
}

public class RogueLikeUpgradeMenu : MonoBehaviour
{
    public static RogueLikeUpgradeMenu Instance;
    public bool IsOpen { get; set; }

    private void Awake()
    {
        Instance = this;
    }
}

public class InventoryScreen : MonoBehaviour
{
    public static InventoryScreen Instance;
    private VisualElement inventoryScreen;

    public void Open()
    {
        inventoryScreen.style.display = DisplayStyle.Flex;
    }

    private void Awake()
    {
        Instance = this;
        inventoryScreen = new VisualElement();
        inventoryScreen.style.display = DisplayStyle.None;
    }
}

public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen Instance;
    private VisualElement _loadingScreenElement;

    public void Show()
    {
        _loadingScreenElement.style.display = DisplayStyle.Flex;
    }

    private void Awake()
    {
        Instance = this;
        _loadingScreenElement = new VisualElement();
        _loadingScreenElement.style.display = DisplayStyle.None;
        new Panel().visualTree.Add(_loadingScreenElement);
    }

    private void OnDestroy()
    {
        // Instance is a plain field, read without the engine's null check for destroyed objects.
        if (Instance == this) Instance = null;
    }
}

public class PlayerArchetypeManager : MonoBehaviour
{
    public static PlayerArchetypeManager Instance;
    public List<PlayerArchetypeSO> archetypes = new List<PlayerArchetypeSO>();

    public PlayerArchetypeSO GetPlayerArchetype(PlayerClass playerClass)
    {
        return archetypes.FirstOrDefault(archetype => archetype.PlayerClass == playerClass);
    }

    private void Awake()
    {
        Instance = this;
    }
}

public class PlayerArchetypeSO : ScriptableObject
{
    public PlayerClass PlayerClass;
    public Sprite Icon;
}

public class RogueLikeUpgradeManager : MonoBehaviour
{
    public static RogueLikeUpgradeManager Instance;
    public List<RogueLikeUpgradeSO> upgrades = new List<RogueLikeUpgradeSO>();

    public RogueLikeUpgradeSO GetUpgradeSOByID(string id)
    {
        return upgrades.FirstOrDefault(upgrade => upgrade.ID == id);
    }

    private void Awake()
    {
        Instance = this;
    }
}
