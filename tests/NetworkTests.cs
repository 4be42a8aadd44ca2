/*
 * Covers the receiving side of ping packets and the rules for taking pings back. "recv N ..."
 * feeds a packet from player N made of x, y, z, a kind code and, for enemies, an optional enemy
 * id. The codes used here are 0 valuable, 1 enemy, 2 item, 3 location, 4 cosmetic, 5 cart and 6
 * cancel. The receiver looks for a matching target near the packet's point, while a cancel removes
 * only the nearest ping that its own sender owns. Outgoing packets appear in the report as "sent
 * [...]".
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using static PingIt.PingIt;

namespace Tests;

public class NetworkTests
{
    /// <summary>
    /// Counts occurrences by splitting: "a highlight b highlight" splits into three parts, which
    /// gives 2.
    /// </summary>
    static int Count(string report, string text) => report.Split(text).Length - 1;

    [Fact]
    public void PingingOwnPingAgainTakesItBack()
    {
        var s = World.New();
        s.Run("buy PingInfo");
        s.Run("look 0.2 0.6 6");
        s.Run("ping");
        Assert.Contains("label", s.Run("wait 1"));
        var clock = s.Level.Clock.transform.Cast<Transform>();
        // The pinged clock gets a bounds proxy child, which taking the ping back removes again.
        Assert.Contains(clock, c => c.name == "PingIt_BoundsProxy");
        string r = s.Run("ping");
        // The cancel carries the clock's own position (0, 0.5, 6), not the aimed point (0.2, 0.6,
        // 6).
        Assert.Contains("sent [0, 0.5, 6, 6]", r);
        Assert.DoesNotContain("highlight", r);
        Assert.DoesNotContain("label", r);
        Assert.Empty(clock);
    }

    [Fact]
    public void TeammatePingIsHighlightedAndOwnedBySender()
    {
        var s = World.New();
        s.Run("buy PingInfo");
        s.Run("look 0 0.5 6");
        string r = s.Run("recv 2 0 0.5 6 0");
        Assert.Contains("highlight on Clock: ValuablePing", r);
        // Player 3's cancel leaves player 2's ping alone; only player 2's own cancel removes it.
        Assert.Contains("highlight on Clock", s.Run("recv 3 0 0.5 6 6"));
        Assert.DoesNotContain("highlight", s.Run("recv 2 0 0.5 6 6"));
        Assert.Contains("(<noparse>Alex</noparse>)", r);
    }

    /// <summary>
    /// The boundary pairs fix each radius. Valuables, heads, items and cosmetic boxes use 5 m: with
    /// the clock at y 0.5, y 5.49 finds it and y 5.51 does not. An enemy without an id uses 15 m: z
    /// 26.99 finds it and z 27.01 does not, measured from its z of 12. With id 1001 the enemy is
    /// found from anywhere, and a packet without a kind code finds nothing.
    /// </summary>
    [Theory]
    [InlineData("0 5.49 6 0", "Clock: ValuablePing")]
    [InlineData("0 5.51 6 0", null)]
    [InlineData("-1.2 0.5 6 0", "Bowl: ValuablePing")]
    [InlineData("3 5.24 4 0", "Alex's Head: ValuablePing")]
    [InlineData("3 5.26 4 0", null)]
    [InlineData("20 20 20 1 1001", "Hunter Body: EnemyPing")]
    [InlineData("-6 1 26.99 1 0", "Hunter Body: EnemyPing")]
    [InlineData("-6 1 27.01 1", null)]
    [InlineData("2 5.24 5 2", "Flashlight: ItemPing")]
    [InlineData("2 5.26 5 2", null)]
    [InlineData("3.2 0.5 7 2", "Scooter: ScootPing")]
    [InlineData("-2 0.5 6 5", "C.A.R.T.: CartPing")]
    [InlineData("-3 5.24 3 4", "Cosmetic Box: CosmeticPing")]
    [InlineData("-3 5.26 3 4", null)]
    [InlineData("1 1 1 3", "PingIt_LocationAnchor: LocationPing")]
    [InlineData("0 0.5 6", null)]
    public void EachCodeFindsItsTargetWithinItsRadius(string packet, string highlight)
    {
        string r = World.New().Run("recv 2 " + packet);
        if (highlight == null) Assert.DoesNotContain("highlight", r);
        else Assert.Contains("highlight on " + highlight, r);
    }

    [Fact]
    public void TeammateCosmeticPingFindsBoxesThatAppearAfterTheFirstLookup()
    {
        var s = World.New();
        // Destroying the only cosmetic box makes the first lookup come up empty; the wait lets the
        // destroy take effect.
        UnityEngine.Object.Destroy(s.Level.Cosmetic.gameObject);
        s.Run("wait 0.05");
        Assert.DoesNotContain("highlight", s.Run("recv 2 -3 0.25 3 4"));
        s = World.New();
        Assert.Contains("highlight on Cosmetic Box: CosmeticPing", s.Run("recv 2 -3 0.25 3 4"));
        UnityEngine.Object.Instantiate(s.Level.Cosmetic.gameObject, null).transform.position = new Vector3(-3f, 0.25f, -3f);
        // A box cloned after the first lookup is still found, so the set of boxes is not fixed by
        // that lookup.
        Assert.Contains("highlight on Cosmetic Box(Clone): CosmeticPing", s.Run("recv 2 -3 0.25 -3 4"));
    }

    [Fact]
    public void CancelPacketTakesBackOnlyTheSendersNearestPingWithin5m()
    {
        var s = World.New();
        // A packet whose data is a plain string instead of numbers is ignored and shows no
        // highlight.
        PhotonNetwork.Receive(new EventData { Code = NetworkedEvent.ByName["PingIt_TriggerPing"].EventCode, Sender = 2, CustomData = "x" });
        Assert.DoesNotContain("highlight", s.Run("wait 0.05"));
        s.Run("recv 2 -1.7 0.5 6 0");
        s.Run("recv 2 0 0.5 6 0");
        s.Run("look 2 0.25 5");
        s.Run("ping");
        // This cancel point is 5.01 m above the clock, outside the 5 m range, so nothing is taken
        // back.
        s.Run("recv 2 0 5.51 6 6");
        // The bowl is 0 m and the clock 1.2 m from this cancel; only the nearer one, the bowl, is
        // removed.
        string r = s.Run("recv 2 -1.2 0.5 6 6");
        Assert.DoesNotContain("Bowl", r);
        Assert.Contains("highlight on Clock", r);
        // The flashlight was pinged locally, so player 2's cancel right next to it spares it.
        Assert.Contains("highlight on Flashlight", s.Run("recv 2 2 0.25 5 6"));
    }

    [Fact]
    public void PingingTeammatesPingPingsItAnewAndTheirCancelSparesIt()
    {
        var s = World.New();
        s.Run("buy PingInfo");
        s.Run("recv 2 0 0.5 6 0");
        s.Run("look 0 0.5 6");
        string r = s.Run("ping");
        // Pinging a target a teammate has already pinged sends a fresh ping, not a cancel. The
        // ping then belongs to the local player, so player 2's cancel no longer removes it.
        Assert.Contains("sent [0, 0.5, 6, 0]", r);
        Assert.Contains("highlight on Clock", r);
        Assert.Contains("(<noparse>Sam</noparse>)", s.Run("recv 2 0 0.5 6 6"));
    }

    [Fact]
    public void RePingRefreshesWhenOptionOffOrHighlightEnded()
    {
        var s = World.New();
        s.Run("look 0 0.5 6");
        s.Run("ping");
        s.Run("wait 1");
        cfgCancelPings.Value = false;
        try
        {
            string r = s.Run("ping");
            // With cancelling turned off, a second ping on the same target sends again and
            // restarts the full 15 s.
            Assert.Contains("sent [0, 0.5, 6, 0]", r);
            Assert.Contains("Clock: ValuablePing(Clone), 15.0s left", r);
        }
        finally { cfgCancelPings.Value = true; }
        // After 15.1 s the highlight has ended, so the next press is a new ping, not a take-back.
        Assert.DoesNotContain("highlight", s.Run("wait 15.1"));
        string again = s.Run("ping");
        Assert.Contains("sent [0, 0.5, 6, 0]", again);
        Assert.Contains("Clock: ValuablePing(Clone), 15.0s left", again);
    }

    [Fact]
    public void OwnSpotIsTakenBackWithin1_5mOnly()
    {
        var s = World.New();
        s.Run("buy PingAnywhere");
        s.Run("look 2 0.25 5");
        s.Run("ping");
        s.Run("wait 1");
        s.Run("look 0.6 0 5");
        string r = s.Run("ping");
        // Aiming 1.4 m from the pinged flashlight sends a new spot, and the flashlight stays
        // highlighted.
        Assert.Contains("sent [0.6, -0, 5, 3]", r);
        Assert.Contains("highlight on Flashlight", r);
        s.Run("recv 2 4 0 -3 3");
        s.Run("wait 1");
        s.Run("look 3 0 -3");
        s.Run("ping");
        s.Run("wait 1");
        s.Run("look 4.4 0 -3");
        r = s.Run("ping");
        // Aiming 1.4 m from the local spot at (3, 0, -3) takes that spot back, although the
        // teammate's spot at (4, 0, -3) is nearer. The local (0.6, 0, 5) spot and the teammate's
        // spot remain.
        Assert.Contains("sent [3, -0, -3, 6]", r);
        Assert.Equal(2, Count(r, "highlight on PingIt_LocationAnchor"));
        Assert.Equal(2, Count(s.Run("wait 1"), "map dot"));
        s.Run("look 3 0 -3");
        s.Run("ping");
        s.Run("wait 1");
        s.Run("look 4.6 0 -3");
        r = s.Run("ping");
        // 1.6 m is beyond the 1.5 m reach, so a new spot is sent and four anchors show.
        Assert.Contains("sent [4.6, -0, -3, 3]", r);
        Assert.Equal(4, Count(r, "highlight on PingIt_LocationAnchor"));
    }

    [Fact]
    public void LocationCapIsCountedPerSender()
    {
        var s = World.New();
        s.Run("recv 3 -5 0 -5 3");
        for (int i = 0; i < 3; i++) s.Run($"recv 2 {i} 0 -5 3");
        // Player 3's spot does not count against player 2's cap, so player 2's fourth spot drops
        // only their own oldest: 3 + 1 = 4.
        Assert.Equal(4, Count(s.Run("recv 2 3 0 -5 3"), "highlight on PingIt_LocationAnchor"));
    }

    [Fact]
    public void TakingBackAnEnemyRemovesItsMapAnchor()
    {
        var s = World.New();
        s.Run("look -6 1 12");
        s.Run("ping");
        var body = s.Level.Hunter.Enemy.Rigidbody.transform;
        // An enemy ping adds a map anchor child to the enemy's rigidbody.
        Assert.Contains(body.Cast<Transform>(), c => c.name == "PingIt_EnemyMapAnchor");
        s.Run("wait 1");
        Assert.Contains("sent [-6, 1, 12, 6]", s.Run("ping"));
        Assert.DoesNotContain("map", s.Run("wait 0.05"));
        // Taking the ping back removes both the dot and every child the ping added.
        Assert.Empty(body.Cast<Transform>());
    }
}
