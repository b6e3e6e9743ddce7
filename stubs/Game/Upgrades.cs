// Stand-in for the game's own assembly (Assembly-CSharp): run upgrades (rings and tomes) and their
// effects, and the outline component the game ships. No game code was used.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public enum UpgradeCategory
{
    Ring,
    Tome
}

public class RogueLikeUpgradeSO : ScriptableObject
{
    public string ID;
    public string Title;
    public UpgradeCategory UpgradeCategory;
    public Sprite Icon;
    public UpgradeEffect Effect;
    public float[] BonusValuePerRarity = new float[0];

    public string GetLocalizedTitle()
    {
        return Title;
    }

    public float GetBonusValuePerRarity(int rarity)
    {
        return rarity >= 0 && rarity < BonusValuePerRarity.Length ? BonusValuePerRarity[rarity] : 0f;
    }
}

public class UpgradeEffect
{
    public float baseValue;
}

public class UpgradeCharacterStatEffect : UpgradeEffect
{
    /// <summary>A stat change as the game shows it: a percentage in a rich-text colour.</summary>
    public string GetFormattedValue(float value)
    {
        return "<color=#8fe388>" + (value * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%</color>";
    }
}

public class RunPlayerData
{
    public List<RogueUpgradeData> rogueUpgrades = new List<RogueUpgradeData>();
}

public class RogueUpgradeData
{
    public string upgradeID;
    public int rarity;
}

public class QuickOutline : MonoBehaviour
{
    public enum Mode
    {
        OutlineAll,
        OutlineVisible
    }

    private Renderer[] _renderers = new Renderer[0];
    private Material outlineMaskMaterial;
    private Material outlineFillMaterial;

    public Mode OutlineMode { get; set; }
    public Color OutlineColor { get; set; }
    public float OutlineWidth { get; set; }

    public void Init(Renderer[] renderers)
    {
        _renderers = renderers;
    }

    private void Awake()
    {
        outlineMaskMaterial = new Material(Shader.Find("Custom/Outline Mask"));
        outlineFillMaterial = new Material(Shader.Find("Custom/Outline Fill"));
    }

    // While enabled, both materials are drawn after each renderer's own.
    private void OnEnable()
    {
        foreach (Renderer renderer in _renderers)
            renderer.sharedMaterials = renderer.sharedMaterials.Concat(new[] { outlineMaskMaterial, outlineFillMaterial }).ToArray();
    }

    private void OnDisable()
    {
        foreach (Renderer renderer in _renderers)
            renderer.sharedMaterials = renderer.sharedMaterials.Where(material => material != outlineMaskMaterial && material != outlineFillMaterial).ToArray();
    }
}
