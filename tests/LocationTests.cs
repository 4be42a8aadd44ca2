/*
 * Exercises location (spot) pings and their map markers. Each test builds a world, may buy
 * upgrades through Session commands, then either aims and pings or feeds in teammate packets with
 * "recv". It then reads the session report for sent packets, highlights, labels and map dots. Map
 * positions report world x and z as 100 plus a tenth of the world value, so world (0, 0, 4) shows
 * as (100.00, 0.00, 100.40). Config entries are statics shared by every World.New, so tests that
 * change them, or room and player properties, put them back in finally blocks.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static PingIt.PingIt;

namespace Tests;

public class LocationTests
{
    static Session Fresh(params string[] commands)
    {
        var s = World.New();
        foreach (var c in commands) s.Run(c);
        return s;
    }

    /// <summary>
    /// Waits half a second before pressing so the previous press's cooldown has run out. It then
    /// runs one more short wait so labels and map dots land in the returned text.
    /// </summary>
    static string Ping(Session s, string spot)
    {
        s.Run("look " + spot);
        s.Run("wait 0.5");
        return s.Run("ping") + s.Run("wait 0.05");
    }

    /// <summary>
    /// Takes the last number before the closing bracket of the dot's colour, which is its alpha;
    /// "RGBA(1.000, 1.000, 1.000, 0.575)" gives 0.575. It parses with the invariant culture so a
    /// comma-decimal culture cannot break it.
    /// </summary>
    static float Alpha(string report) => float.Parse(Regex.Match(report, @"map dot at .*, ([\d.]+)\)").Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns true while any grab object named as the location anchor exists, which is how the
    /// anchor's lifetime is observed.
    /// </summary>
    static bool AnchorAlive() => UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Any(p => p.name == "PingIt_LocationAnchor");

    static SpriteRenderer Dot() => UnityEngine.Object.FindObjectOfType<MapCustomEntity>().GetComponent<SpriteRenderer>();

    [Fact]
    public void PingAnywhereMarksTheSpotAndSendsIt()
    {
        string r = Ping(Fresh("buy PingAnywhere"), "0 0 4");
        // A location packet carries the aimed point and code 3; the y value can print as -0, so
        // the pattern allows the sign.
        Assert.Matches(@"sent \[0, -?0, 4, 3\]", r);
        Assert.Contains("highlight on PingIt_LocationAnchor: LocationPing(Clone), 15.0s left", r);
        Assert.Matches(@"map dot at \(100\.00, -?0\.00, 100\.40\) RGBA\(1\.000, 1\.000, 1\.000", r);
    }

    [Fact]
    public void WithoutTheUpgradeOnlyAnOffSwitchOrAVanillaHostMakesItFree()
    {
        // Reading the room through a delegate means each call sees the room of the world that Try
        // has just built.
        var room = () => PhotonNetwork.CurrentRoom;
        string Try(Action setup)
        {
            var s = World.New();
            setup();
            return Ping(s, "0 0 4");
        }
        try
        {
            // By default the upgrade is required and has not been bought, so nothing is sent.
            Assert.Equal("", Try(() => { }));
            // Turning the upgrade off in config makes spot pings free.
            Assert.Contains(", 3]", Try(() => cfgPingAnywhereUpgrade.Value = false));
            cfgPingAnywhereUpgrade.Value = true;
            // A master client (id 2) with no plugin player property counts as vanilla, which also
            // makes spot pings free.
            Assert.Contains(", 3]", Try(() => room().MasterClientId = 2));
            Level.Mate.CustomProperties["PingIt"] = "1.3.0";
            // Once the teammate reports the plugin, the room's pingit_pa_upgrade rules: false
            // makes spots free although local config requires the upgrade.
            Assert.Contains(", 3]", Try(() => { room().MasterClientId = 2; room().CustomProperties["pingit_pa_upgrade"] = false; }));
            cfgPingAnywhereUpgrade.Value = false;
            // The room's true likewise overrides a local off: the upgrade is required again and
            // nothing is sent.
            Assert.Equal("", Try(() => { room().MasterClientId = 2; room().CustomProperties["pingit_pa_upgrade"] = true; }));
        }
        finally
        {
            cfgPingAnywhereUpgrade.Value = true;
            Level.Mate.CustomProperties.Remove("PingIt");
        }
    }

    [Fact]
    public void DoorLabelAndDistanceThatFollowsThePlayer()
    {
        var s = Fresh("buy PingAnywhere", "buy PingInfo");
        string r = Ping(s, "0.3 1 11.9");
        // The label names the object that was hit, then the pinger's name in a smaller size with
        // markup parsing turned off.
        Assert.Contains("label \"Door\\n<size=70%>(<noparse>Sam</noparse>)</size>\"", r);
        // Distances under 10 m show one decimal (4.0m, 3.8m, 8.2m); from 10 m on they show whole
        // metres (12m, 13m).
        Assert.Contains("label \"12m\"", r);
        // Moving the player updates the distance label without a new ping.
        Assert.Contains("label \"4.0m\"", s.Run("at 0 0 8"));
        // 0.4 m from the closed door, then at the door once it is open: no "Door"
        s.Run("recv 2 0 0 11.5 3");
        Assert.Contains("label \"3.8m\\n<size", s.Run("look 0 0 11.5"));
        // With the hinge open, the door is not named even for a spot right at it.
        s.Level.Door.GetComponent<PhysGrabHinge>().closed = false;
        s.Run("recv 2 0.5 1 11.9 3");
        Assert.Contains("label \"4.0m\\n<size", s.Run("look 0.5 1 11.9"));
    }

    [Fact]
    public void ExtractionLabelWithinFiveMetres()
    {
        // a first location ping in a level with no extraction point does not hide later ones
        var s = Fresh("buy PingAnywhere", "buy PingInfo");
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<ExtractionPoint>().gameObject);
        Assert.DoesNotContain("Extraction", Ping(s, "-8 0 0.6"));
        // A new world is built because the destroyed extraction point cannot be brought back.
        s = Fresh("buy PingAnywhere", "buy PingInfo");
        string r = Ping(s, "-8 0 0.6");
        Assert.Contains("label \"Extraction\\n<size", r);
        // The count comes from the round's haul list; adding one root makes it "2 items" on the
        // next frame, with no new ping.
        Assert.Contains("label \"1 item\\n8.2m\"", r);
        RoundDirector.instance.dollarHaulList.Add(s.Level.Roots[0]);
        Assert.Contains("label \"2 items\\n8.2m\"", s.Run("wait 0.05"));
        r = Ping(s, "-8 0 -9.6");
        // This spot is farther than five metres from the extraction point, so only the distance
        // and the pinger's name show.
        Assert.DoesNotContain("Extraction", r);
        Assert.Contains("label \"13m\\n<size", r);
    }

    [Fact]
    public void EachPlayerKeepsOnlyTheirNewestThreeSpots()
    {
        var s = Fresh("buy PingAnywhere");
        Ping(s, "0 0 4");
        // Teammate 2 sends four spots at x = 2, 4, 6 and 8, which show at map x 100.20 to 100.80.
        foreach (int x in new[] { 2, 4, 6, 8 }) s.Run($"recv 2 {x} 0 2 3");
        string r = s.Run("wait 0.1");
        // The teammate's oldest spot (x = 2) is dropped, leaving their three newest plus the local
        // player's one: 3 + 1 = 4 dots.
        Assert.Equal(4, Regex.Matches(r, "map dot").Count);
        Assert.DoesNotContain("(100.20, 0.00, 100.20)", r);
        Assert.Contains("(100.80, 0.00, 100.20)", r);
        Assert.Matches(@"\(100\.00, -?0\.00, 100\.40\)", r);
    }

    [Fact]
    public void HighlightAndMapDotLastTheLocationDurationAnchorTheLongestPlus5sMarkerCanBeOff()
    {
        var s = Fresh("buy PingAnywhere");
        try
        {
            cfgDurLocation.Value = 4f;
            Assert.Contains("LocationPing(Clone), 4.0s left", Ping(s, "0 0 4"));
            Assert.Contains("map dot", s.Run("wait 3.8"));
            // By now 4.25 s have passed since the ping (0.05 + 3.8 + 0.4), so the dot has gone
            // along with the 4 s highlight.
            Assert.DoesNotContain("map", s.Run("wait 0.4"));
            s.Run("wait 15.6");
            // The anchor is still there at 19.85 s and gone at 20.25 s, which matches the longest
            // duration (15 s by default) plus 5 s.
            Assert.True(AnchorAlive());
            s.Run("wait 0.4");
            Assert.False(AnchorAlive());
            // With the location marker off, a teammate's spot still arrives but draws no map dot.
            cfgLocationMapMarker.Value = false;
            s.Run("recv 2 0 0 4 3");
            Assert.DoesNotContain("map", s.Run("wait 0.1"));
        }
        finally
        {
            cfgDurLocation.Value = 15f;
            cfgLocationMapMarker.Value = true;
        }
    }

    [Fact]
    public void WithoutTheGamesHeadIconTheDotIsAGeneratedRound32PxDot()
    {
        // The cached head sprite and its checked flag are private statics; clearing them forces
        // the sprite lookup to run again.
        var f = typeof(PingIt.PingIt).GetField("_mapIconHead", BindingFlags.NonPublic | BindingFlags.Static);
        var chk = typeof(PingIt.PingIt).GetField("_mapIconHeadChecked", BindingFlags.NonPublic | BindingFlags.Static);
        var s = World.New();
        var heads = Resources.FindObjectsOfTypeAll<Sprite>().Where(x => x.name == "Map Icon Head").ToList();
        object head = f.GetValue(null), checkedBefore = chk.GetValue(null);
        try
        {
            // Renaming every "Map Icon Head" sprite leaves the lookup with nothing to find, so a
            // dot is generated instead.
            heads.ForEach(x => x.name = "");
            f.SetValue(null, null);
            chk.SetValue(null, false);
            s.Run("recv 2 0 0 4 3");
            Sprite dot = Dot().sprite;
            // 32 px at 320 px per unit makes the dot 0.1 world units across.
            Assert.Equal((32f, 320f), (dot.rect.width, dot.pixelsPerUnit));
            // The centre pixel (16, 16) is opaque and the corner (0, 0) fully transparent, so the
            // texture is round rather than square.
            Assert.Equal((255, 0), (dot.texture.GetPixel32(16, 16).a, dot.texture.GetPixel32(0, 0).a));
        }
        finally
        {
            heads.ForEach(x => x.name = "Map Icon Head");
            f.SetValue(null, head);
            chk.SetValue(null, checkedBefore);
        }
    }

    [Fact]
    public void DotAlphaPulsesBetween015And1OnceASecond()
    {
        var s = Fresh("recv 2 0 0 4 3");
        // Twenty samples taken 0.05 s apart span exactly one second, one full pulse.
        float[] a = Enumerable.Range(0, 20).Select(_ => Alpha(s.Run("wait 0.05"))).ToArray();
        Assert.All(a, x => Assert.InRange(x, 0.15f, 1f));
        Assert.True(a.Min() < 0.16f && a.Max() > 0.99f);
        // Samples half a second apart sit on opposite sides of the pulse, so each pair adds to
        // 0.15 + 1 = 1.15, within 0.005.
        for (int i = 0; i < 10; i++) Assert.Equal(1.15f, a[i] + a[i + 10], 0.005f);
    }

    [Fact]
    public void BeyondWhatTheMapShowsTheDotBecomesAYellowEdgeArrowTowardTheSpot()
    {
        var s = Fresh("recv 2 18 0 0 3");
        // The spot is 18 m away, beyond what the map shows, so a yellow (1, 0.9, 0.2) arrow is
        // pinned at map x 101.50 instead of a dot at 101.80.
        Assert.Matches(@"map arrow at \(101\.50, 0\.00, 100\.00\) RGBA\(1\.000, 0\.900, 0\.200", s.Run("wait 0.05"));
        Transform arrow = Dot().transform;
        // The arrow's local up direction points along +x, toward the spot.
        Assert.True(Vector3.Distance(new Vector3(1f, 0f, 0f), arrow.localRotation * Vector3.up) < 0.001f);
        // After the player moves to x = 5 the spot is 13 m away and shows as a normal white dot at
        // 101.80.
        Assert.Matches(@"map dot at \(101\.80, 0\.00, 100\.00\) RGBA\(1\.000, 1\.000, 1\.000", s.Run("at 5 0 0"));
    }

    [Fact]
    public void EnemyDotIsRedFollowsTheEnemyAndDoesNotStack()
    {
        var s = Fresh();
        try
        {
            Ping(s, "-6 1 12");
            s.Level.Hunter.transform.position = new Vector3(-4f, 0f, 10f);
            // The red dot follows the enemy: moved to world x -4, z 10, it reports map (99.60,
            // 101.00).
            Assert.Contains("map dot at (99.60, 0.10, 101.00) RGBA(1.000, 0.200, 0.200", s.Run("wait 0.05"));
            s.Run("recv 2 -4 1 10 1 1001");
            // A teammate's ping on the same enemy, matched by its id 1001, does not add a second
            // dot.
            Assert.Single(Regex.Matches(s.Run("wait 0.1"), "map dot"));
            cfgEnemyMapMarker.Value = false;
            s.Run("recv 2 -4 1 10 1 1001");
            Assert.DoesNotContain("map", s.Run("wait 0.1"));
        }
        finally
        {
            cfgEnemyMapMarker.Value = true;
        }
    }
}
