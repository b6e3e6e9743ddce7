// KingHealthReader's own rules, read directly: which component is the King's, and when it is looked for.
using StonewardsPartyHUD;
using UnityEngine;
using Xunit;

public class KingHealthReaderTests : HostTest
{
    private static WallStats Health(string objectName, float current, float maximum)
    {
        WallStats stats = new GameObject(objectName).AddComponent<WallStats>();
        stats.NetworkcurrentHealth = current;
        stats.NetworkcurrentMaxHealth = maximum;
        return stats;
    }

    [Fact]
    public void KingMustStandAsAWordOfItsOwnInTheObjectOrAnAncestor()
    {
        // Each pair is an object name and whether the reader should find it: "King" counts at the
        // start, after an underscore or as a capitalised word after lowercase letters, but not
        // inside "Walking" or "Kingdom".
        foreach (var (name, found) in new[] { ("KingHealth", true), ("the_king", true), ("theKing", true), ("Walking", false), ("Kingdom", false) })
        {
            // Reset before every case so the object from the previous name is gone and cannot
            // answer the lookup.
            Engine.Reset();
            Health(name, 5f, 10f);
            Assert.True(found == new KingHealthReader().TryRead(out _, out _), name);
        }

        Engine.Reset();
        // The component's own object is named "Gate", so only its "KingRoom" parent can make it
        // the King's.
        Health("Gate", 5f, 10f).transform.parent = new GameObject("KingRoom").transform;
        Assert.True(new KingHealthReader().TryRead(out _, out _));
    }

    [Fact]
    public void OnlyTheGamesOwnComponentsWithAPositiveMaximumCount()
    {
        Engine.Reset();
        // Neither candidate may count: this KingHealth type lives in the test assembly, and
        // "the_king" has a maximum of zero, so TryRead has nothing to report.
        new GameObject("Statue").AddComponent<KingHealth>();
        Health("the_king", 5f, 0f);
        Assert.False(new KingHealthReader().TryRead(out _, out _));
    }

    [Fact]
    public void ReadIsCappedAndAGoneSourceIsLookedForAgainAfterTwoSeconds()
    {
        // Takes the King the host test already placed; asking 1200 back as (1000, 1000) shows
        // current is capped at the maximum.
        KingStats king = Object.FindObjectsByType<KingStats>(FindObjectsSortMode.None)[0];
        king.NetworkcurrentHealth = 1200f;
        var reader = new KingHealthReader();
        Assert.True(reader.TryRead(out float current, out float maximum));
        Assert.Equal((1000f, 1000f), (current, maximum));

        // Disabling the found King makes it a gone source; the new King exists at once, yet this
        // reader keeps reporting failure until two seconds of frames have passed and it searches
        // again.
        king.enabled = false;
        KingStats next = new GameObject("King").AddComponent<KingStats>();
        next.NetworkcurrentHealth = 40f;
        next.NetworkcurrentMaxHealth = 80f;
        Assert.False(reader.TryRead(out _, out _));
        Engine.Frame(2f);
        Assert.True(reader.TryRead(out current, out maximum));
        Assert.Equal((40f, 80f), (current, maximum));
    }

    // Outside the game's assembly, so never taken for the King however it is named.
    private sealed class KingHealth : MonoBehaviour
    {
        public float NetworkcurrentHealth = 5f;
        public float NetworkcurrentMaxHealth = 10f;
    }
}
