// Stand-in for the game's own assembly (Assembly-CSharp): its managers, menus and screens, holding the
// state that the host's part sets and the plug-in reads. No game code was used.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The game's single managers and menus, each of which sets Instance when it wakes.</summary>
public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public static T Instance;

    protected virtual void Awake()
    {
        Instance = (T)this;
    }
}

public class GameManager : Singleton<GameManager>
{
}

public class InputManager : Singleton<InputManager>
{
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
}

public class ShopMenu : Singleton<ShopMenu>
{
    public bool IsOpen { get; set; }
}

public class CharacterSelectionScreen : Singleton<CharacterSelectionScreen>
{
    public bool IsOpen { get; set; }
}

public class GlobalMissionMenu : Singleton<GlobalMissionMenu>
{
    public bool IsOpen { get; set; }
}

public class RogueLikeUpgradeMenu : Singleton<RogueLikeUpgradeMenu>
{
    public bool IsOpen { get; set; }
}

public class InventoryScreen : Singleton<InventoryScreen>
{
    private VisualElement inventoryScreen;

    public void Open()
    {
        inventoryScreen.style.display = DisplayStyle.Flex;
    }

    protected override void Awake()
    {
        base.Awake();
        inventoryScreen = new VisualElement();
        inventoryScreen.style.display = DisplayStyle.None;
    }
}

public class LoadingScreen : MonoBehaviour
{
    // A field of its own, not a property: the plug-in reads it by reflection.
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
        // Instance is read without the engine's null check for destroyed objects.
        if (Instance == this) Instance = null;
    }
}

public class PlayerArchetypeManager : Singleton<PlayerArchetypeManager>
{
    public List<PlayerArchetypeSO> archetypes = new List<PlayerArchetypeSO>();

    public PlayerArchetypeSO GetPlayerArchetype(PlayerClass playerClass)
    {
        return archetypes.FirstOrDefault(archetype => archetype.PlayerClass == playerClass);
    }
}

public class PlayerArchetypeSO : ScriptableObject
{
    public PlayerClass PlayerClass;
    public Sprite Icon;
}

public class RogueLikeUpgradeManager : Singleton<RogueLikeUpgradeManager>
{
    public List<RogueLikeUpgradeSO> upgrades = new List<RogueLikeUpgradeSO>();

    public RogueLikeUpgradeSO GetUpgradeSOByID(string id)
    {
        return upgrades.FirstOrDefault(upgrade => upgrade.ID == id);
    }
}
