// Stand-in for the Unity engine's UI toolkit (UnityEngine.UIElements): an element tree whose style is
// what was set on it, and panels to attach it to. No layout is done. No engine source was used.
namespace UnityEngine.UIElements
{
    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum Visibility
    {
        Visible,
        Hidden
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
    }

    public interface IStyle
    {
        DisplayStyle display { get; set; }
        Visibility visibility { get; set; }
        float opacity { get; set; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    /// <summary>
    /// The engine makes its panels from UI documents; this one is made by the host's part, which
    /// attaches elements under its visual tree.
    /// </summary>
    public sealed class Panel : IPanel
    {
        public Panel()
        {
            visualTree = new VisualElement { _ownPanel = this };
        }

        public VisualElement visualTree { get; }
    }

    public class VisualElement
    {
        private readonly StyleValues _style = new StyleValues();
        internal IPanel _ownPanel;

        public VisualElement parent { get; private set; }
        public IPanel panel => _ownPanel ?? parent?.panel;
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => _style;

        public void Add(VisualElement child)
        {
            child.parent = this;
        }

        private sealed class StyleValues : IStyle, IResolvedStyle
        {
            public DisplayStyle display { get; set; }
            public Visibility visibility { get; set; }
            public float opacity { get; set; } = 1f;
        }
    }
}
