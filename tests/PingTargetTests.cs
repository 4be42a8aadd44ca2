/*
 * Drives the local ping key end to end: aim with "look", press with "ping", then read what was
 * sent and highlighted. The tests pin down which object kind a ray picks, and which prefab and
 * duration setting each kind uses. They also cover the cooldown, line of sight and range, the
 * prefab fallbacks, and the death-head list kept by the Start and OnDestroy patches. Config values
 * and the prefab dictionary are statics shared by all tests, so each test saves and restores
 * whatever it changes.
 */
using System.Linq;
using Example;
using PingIt;
using UnityEngine;
using Xunit;
using static PingIt.PingIt;

namespace Tests;

public class PingTargetTests
{
    /// <summary>Lets the cooldown run out, aims at a world point and presses the ping key.</summary>
    static string Ping(Session s, string at)
    {
        s.Run("wait 0.5");
        s.Run("look " + at);
        return s.Run("ping");
    }

    /// <summary>One ping: exactly the given packet went out and the target shows its highlight.</summary>
    static void Kind(Session s, string at, string packet, string highlight)
    {
        // StartsWith requires the packet to be the first report line, followed directly by a
        // highlight.
        string r = Ping(s, at);
        Assert.StartsWith($"sent [{packet}]\nhighlight", r);
        Assert.Contains($"highlight on {highlight}s left", r);
    }

    /// <summary>
    /// Joins the names of a component's direct children with commas, in order, to show which helper
    /// objects a ping attached.
    /// </summary>
    static string Kids(Component c) => string.Join(",", c.transform.Cast<Transform>().Select(t => t.name));

    [Fact]
    public void EachKindGetsItsPrefabDurationAndPacket()
    {
        var s = World.New();
        var saved = (cfgDurValuable.Value, cfgDurItem.Value, cfgDurEnemy.Value, cfgDurCosmetic.Value);
        (cfgDurValuable.Value, cfgDurItem.Value, cfgDurEnemy.Value, cfgDurCosmetic.Value) = (11f, 12f, 13f, 14f);
        try
        {
            Kind(s, "0 0.5 6", "0, 0.5, 6, 0", "Clock: ValuablePing(Clone), 11.0");
            Kind(s, "2 0.25 5", "2, 0.25, 5, 2", "Flashlight: ItemPing(Clone), 12.0");
            // Aimed at a valuable lying in the cart: it does not count, the cart does.
            Kind(s, "-2.3 0.5 6", "-2, 0.5, 6, 5", "C.A.R.T.: CartPing(Clone), 12.0");
            // The scooter is sent with the item code 2 and uses the item duration, but gets its
            // own ScootPing prefab.
            Kind(s, "4 0.5 8", "4, 0.5, 8, 2", "Scooter: ScootPing(Clone), 12.0");
            // An enemy packet carries a fifth value, the enemy id 1001.
            Kind(s, "-6 1 12", "-6, 1, 12, 1, 1001", "Hunter Body: EnemyPing(Clone), 13.0");
            Kind(s, "-3 0.25 3", "-3, 0.25, 3, 4", "Cosmetic Box: CosmeticPing(Clone), 14.0");
            // A death head counts as a valuable: code 0 and the valuable duration.
            Kind(s, "3 0.25 4", "3, 0.25, 4, 0", "Alex's Head: ValuablePing(Clone), 11.0");
        }
        finally
        {
            (cfgDurValuable.Value, cfgDurItem.Value, cfgDurEnemy.Value, cfgDurCosmetic.Value) = saved;
        }
        // Each target gets one bounds proxy; the enemy also gets a map anchor whose map colour is
        // red.
        Assert.Equal("PingIt_BoundsProxy", Kids(s.Level.Clock));
        var body = s.Level.Hunter.Enemy.Rigidbody;
        Assert.Equal("PingIt_BoundsProxy,PingIt_EnemyMapAnchor", Kids(body));
        Assert.Equal(Color.red, body.GetComponentInChildren<MapCustom>().color);
    }

    [Fact]
    public void CooldownCountsFromTheLastPressThatGotThroughEvenIfItFoundNothing()
    {
        var s = World.New();
        s.Run("look 0 1.6 -20");
        // Aiming at empty sky finds nothing and sends nothing, yet the press still starts the
        // cooldown.
        Assert.Equal("", s.Run("ping"));
        s.Run("look 0 0.5 6");
        // This press falls within the cooldown and is refused, even though the clock is now in
        // sight.
        Assert.Equal("", s.Run("ping"));
        s.Run("wait 0.4");
        // 0.55 s after the empty press; the refused press at 0.1 s did not restart the cooldown.
        Assert.StartsWith("sent [0, 0.5, 6, 0]", s.Run("ping"));
    }

    [Fact]
    public void DeadPlayerPingsOnlyWhileSpectatingAsTheirHeadAndNoCameraNoPing()
    {
        var s = World.New();
        // A disabled local player cannot ping unless spectating.
        s.Level.Local.isDisabled = true;
        s.Run("look 0 0.5 6");
        Assert.Equal("", s.Run("ping"));
        // In the Head spectate state the ping goes through.
        SpectateCamera.instance.currentState = SpectateCamera.State.Head;
        Assert.StartsWith("sent [0, 0.5, 6, 0]", Ping(s, "0 0.5 6"));

        // With every camera inactive there is nothing to cast from, so no ping is sent.
        foreach (var cam in Object.FindObjectsOfType<Camera>()) cam.gameObject.SetActive(false);
        Assert.DoesNotContain("sent", Ping(s, "0 0.5 6"));
    }

    [Fact]
    public void WallsAndClosedDoorsBlockOpenHingesDoNotAndNothingCountsPastRange()
    {
        var s = World.New();
        var vase = s.Level.Vase.transform;
        vase.position = new Vector3(4f, 0.5f, 15f);
        // At x = 4 the vase sits behind a wall.
        Assert.Equal("", Ping(s, "4 0.5 15"));
        vase.position = new Vector3(0f, 0.5f, 15f);
        // At x = 0 the closed door blocks the vase until its hinge is opened.
        Assert.Equal("", Ping(s, "0 0.5 15"));
        s.Level.Door.GetComponent<PhysGrabHinge>().closed = false;
        Assert.StartsWith("sent [0, 0.5, 15, 0]", Ping(s, "0 0.5 15"));

        float range = cfgRange.Value;
        cfgRange.Value = 6f;
        try
        {
            // The Clock's centre is 6.1 m away; the Hunter's body is hit at about 12.9 m.
            Assert.DoesNotContain("sent", Ping(s, "0 0.5 6"));
            Assert.DoesNotContain("sent", Ping(s, "-6 1 12"));
        }
        finally
        {
            cfgRange.Value = range;
        }
        // With the range set back, the same aim pings the clock again.
        Assert.StartsWith("sent [0, 0.5, 6, 0]", Ping(s, "0 0.5 6"));
    }

    [Fact]
    public void ItemBeatsValuableOnATie()
    {
        var s = World.New();
        // Both 0.5 m either side of the line of sight, which passes between them.
        s.Level.Clock.transform.position = new Vector3(-0.5f, 0.5f, 6f);
        s.Level.Flashlight.transform.position = new Vector3(0.5f, 0.5f, 6f);
        // On an exact tie the item wins: the flashlight is sent, not the clock.
        Kind(s, "0 0.5 6", "0.5, 0.5, 6, 2", "Flashlight: ItemPing(Clone), 15.0");
    }

    [Fact]
    public void HighlightEndsAfterItsDurationAndRepingReplacesIt()
    {
        var s = World.New();
        var saved = (cfgDurValuable.Value, cfgCancelPings.Value);
        (cfgDurValuable.Value, cfgCancelPings.Value) = (2f, false);
        try
        {
            Assert.Contains("highlight on Clock: ValuablePing(Clone), 2.0s left", Ping(s, "0 0.5 6"));
            // A re-ping with cancelling off replaces the highlight, so the report holds a single
            // highlight line.
            Assert.Equal("sent [0, 0.5, 6, 0]\nhighlight on Clock: ValuablePing(Clone), 2.0s left\n", Ping(s, "0 0.5 6"));
            // Ping waits 0.5 s before pressing, so the timer restarts at the re-ping; 1.9 s later
            // 0.1 s of the 2 s remain, and 0.2 s after that it is gone.
            Assert.Equal("highlight on Clock: ValuablePing(Clone), 0.1s left\n", s.Run("wait 1.9"));
            Assert.Equal("", s.Run("wait 0.2"));
        }
        finally
        {
            (cfgDurValuable.Value, cfgCancelPings.Value) = saved;
        }
    }

    [Fact]
    public void MissingPrefabFallsBackToValuablePingThenToTheGamesOwnGraphicRetimed()
    {
        var s = World.New();
        var (valuable, item) = (prefabs[PingTarget.Valuable], prefabs[PingTarget.Item]);
        prefabs[PingTarget.Item] = null;
        try
        {
            // With the Item prefab null, the Valuable prefab is used, still with the item
            // duration.
            Kind(s, "2 0.25 5", "2, 0.25, 5, 2", "Flashlight: ValuablePing(Clone), 15.0");
            prefabs[PingTarget.Valuable] = null;
            // With both null, the game's own discover graphic is used, retimed to the configured
            // 15 s.
            Kind(s, "0 0.5 6", "0, 0.5, 6, 0", "Clock: Valuable Discover Graphic(Clone), 15.0");
        }
        finally
        {
            (prefabs[PingTarget.Valuable], prefabs[PingTarget.Item]) = (valuable, item);
        }
    }

    [Fact]
    public void OnlyTheConfiguredKeyPings()
    {
        var s = World.New();
        var key = cfgPingKey.Value;
        cfgPingKey.Value = PingKey.E;
        try
        {
            s.Run("look 0 0.5 6");
            // Middle mouse does nothing while the key is set to E.
            Host.RunFrame(Session.Frame, KeyCode.Mouse2);
            Assert.Equal("", s.Report());
            Host.RunFrame(Session.Frame, KeyCode.E);
            Assert.StartsWith("sent [0, 0.5, 6, 0]", s.Report());
        }
        finally
        {
            cfgPingKey.Value = key;
        }
    }

    [Fact]
    public void DeathHeadIsListedOnceStartedUntilDestroyedAndOurOwnIsNeverATarget()
    {
        var s = World.New();
        var head = new GameObject("Extra Head").AddComponent<PlayerDeathHead>();
        // The head is not listed until its Start runs on the next frame.
        Assert.DoesNotContain(head, _deathHeads);
        s.Run("wait 0.05");
        Assert.Contains(head, _deathHeads);
        Object.Destroy(head.gameObject);
        s.Run("wait 0.05");
        Assert.DoesNotContain(head, _deathHeads);

        // Making the head the local player's own means it is never a target, so nothing is sent.
        s.Level.Head.playerAvatar = s.Level.Local;
        Assert.Equal("", Ping(s, "3 0.25 4"));
    }
}
