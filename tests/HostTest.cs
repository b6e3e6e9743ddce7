// Shared by the tests: each starts from an empty world and its own config folder, builds the
// example's game world, loads the plug-in as the host does and runs frames through the engine
// stand-in. The world is static, so the tests run one at a time.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HostTest : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    protected readonly StringWriter Log = new StringWriter();

    protected HostTest()
    {
        Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "partyhud-tests", Guid.NewGuid().ToString("N"));
        Console.SetOut(Log);
        Host.BuildWorld();
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Engine.Reset();
        if (Directory.Exists(Paths.GameRootPath)) Directory.Delete(Paths.GameRootPath, true);
    }

    protected static string ConfigFile => Path.Combine(Paths.ConfigPath, "community.stonewards.partyhud.cfg");

    protected static void SaveConfig(string text)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, text);
    }

    /// <summary>The text saved in the config file under a section and key.</summary>
    protected static string Saved(string section, string key)
    {
        string current = null;
        foreach (string line in File.ReadAllLines(ConfigFile))
        {
            if (line.StartsWith("[")) current = line.Trim('[', ']');
            else if (current == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
        }
        return null;
    }

    protected static BaseUnityPlugin Start(int frames = 1)
    {
        BaseUnityPlugin plugin = Host.LoadPlugin();
        Host.Run(frames);
        return plugin;
    }

    protected static string[] Texts() => Engine.Drawn.Where(drawn => drawn.Text != null).Select(drawn => drawn.Text).ToArray();

    protected static Drawing Find(string text, int occurrence = 0) => Engine.Drawn.Where(drawn => drawn.Text == text).ElementAt(occurrence);

    /// <summary>The text drawn right after the given one, such as a settings row's button.</summary>
    protected static Drawing After(string text)
    {
        var texts = Engine.Drawn.Where(drawn => drawn.Text != null).ToList();
        return texts[texts.IndexOf(Find(text)) + 1];
    }

    protected static void Click(Drawing target) => Click(target.Rect.x + target.Rect.width / 2f, target.Rect.y + target.Rect.height / 2f);

    protected static void Click(string text, int occurrence = 0) => Click(Find(text, occurrence));

    protected static void Click(float x, float y)
    {
        Engine.Click(x, y);
        Engine.Frame();
    }

    protected static void Press(KeyCode key, params KeyCode[] held)
    {
        Engine.Press(key, held);
        Engine.Frame();
    }

    protected static GameObject Visuals(int player) => FirstPersonController.LocalPlayers[player].characterVisualsParent.gameObject;

    protected static void AssertInOrder(params string[] expected)
    {
        string[] texts = Texts();
        int at = 0;
        foreach (string text in expected)
        {
            at = Array.IndexOf(texts, text, at) + 1;
            Assert.True(at > 0, "Not drawn in order: " + text + "\nDrawn: " + string.Join(" | ", texts));
        }
    }
}
