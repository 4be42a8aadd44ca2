/*
 * Drives a simulated game session through text commands (look, ping, wait, buy, recv) and checks
 * the label lines in the report each command returns. Each test builds a fresh world with
 * World.New, aims at targets by coordinates, pings them, and compares the label text and colour
 * with expected strings. Config entries and room properties are static and shared between tests,
 * so tests that change them restore them in a finally block.
 */
using System.Linq;
using Example;
using Photon.Pun;
using PingIt;
using TMPro;
using UnityEngine;
using Xunit;
using static PingIt.PingIt;

namespace Tests;

public class LabelTests
{
    /// <summary>
    /// Colours are written exactly as the report prints them. Clock is the look coordinate of the
    /// clock valuable, not a colour.
    /// </summary>
    const string Green = "RGBA(0.200, 0.850, 0.200, 1.000)", Orange = "RGBA(0.900, 0.550, 0.100, 1.000)",
        Red = "RGBA(0.850, 0.150, 0.150, 1.000)", Base = "RGBA(1.000, 0.850, 0.200, 1.000)", Clock = "0 0.5 6";

    /// <summary>
    /// One expected report line: the quoted label text followed by its colour.
    /// </summary>
    static string L(string text, string colour) => $"label \"{text}\" {colour}";
    /// <summary>
    /// The sender suffix on the upper label, with the backslash-n written literally as the report
    /// shows it and the name wrapped in noparse.
    /// </summary>
    static string Tag(string who) => $"\\n<size=70%>(<noparse>{who}</noparse>)</size>";
    /// <summary>
    /// Keeps only label lines, so highlight and other report lines never affect the comparisons.
    /// </summary>
    static string[] Labels(string report) => report.Split('\n').Where(l => l.StartsWith("label")).ToArray();
    /// <summary>
    /// Counts live labels whether or not they currently show text.
    /// </summary>
    static int Count() => Object.FindObjectsOfType<PingLabel>().Length;

    /// <summary>
    /// The report of the 0.6 s wait is returned, so labels spawned by the ping are already visible
    /// in it.
    /// </summary>
    static string Ping(Session s, string at)
    {
        s.Run("look " + at);
        s.Run("ping");
        return s.Run("wait 0.6");
    }

    [Fact]
    public void PingInfoBoughtShowsLabelsThatGoBlankAndExpire()
    {
        var s = World.New();
        string r = Ping(s, Clock);
        Assert.Contains("highlight on Clock", r);
        // Before PingInfo is bought, a ping highlights the target but makes no labels.
        Assert.Empty(Labels(r));
        // Pinging again straight away cancels the ping, so no new highlight appears.
        Assert.DoesNotContain("highlight", s.Run("ping"));
        s.Run("buy PingInfo");
        s.Run("wait 0.6");
        // Full value ($1,200) gives green for both the name line and the value line.
        Assert.Equal(new[] { L("Medium" + Tag("Sam"), Green), L("$1,200", Green) }, Labels(Ping(s, Clock)));
        // A font size of 20 times the configured size of 3 applies while the game's UI setting
        // exists.
        Assert.All(Object.FindObjectsOfType<PingLabel>(), l => Assert.Equal(20f * 3f, l.GetComponent<TextMeshProUGUI>().fontSize));
        // Looking away blanks the labels, but they stay alive until they expire.
        Assert.Empty(Labels(s.Run("look 0 5 -10")));
        s.Run("wait 15");
        Assert.Equal(0, Count());
    }

    [Fact]
    public void PingInfoIsFreeByConfigRoomToggleOrVanillaHost()
    {
        // Saved so that the finally block can restore it.
        bool cfg = cfgPingInfoUpgrade.Value;
        try
        {
            cfgPingInfoUpgrade.Value = false;
            // With the upgrade config off, labels appear without buying anything.
            Assert.NotEmpty(Labels(Ping(World.New(), Clock)));
            // Not the master: the host's toggle wins over the local config.
            Level.Mate.CustomProperties["PingIt"] = "1";
            // The local config is always set opposite to the room toggle. Toggle true means labels
            // must be bought (0 lines), false means they are free (2 lines).
            foreach (bool toggle in new[] { true, false })
            {
                cfgPingInfoUpgrade.Value = !toggle;
                var s = World.New();
                // Master id 2 makes the local player a non-host.
                PhotonNetwork.CurrentRoom.MasterClientId = 2;
                PhotonNetwork.CurrentRoom.CustomProperties["pingit_pi_upgrade"] = toggle;
                Assert.Equal(toggle ? 0 : 2, Labels(Ping(s, Clock)).Length);
            }
            // A host without the plug-in.
            cfgPingInfoUpgrade.Value = true;
            // With no PingIt property on the host, labels are free even though the local config
            // asks for the upgrade.
            Level.Mate.CustomProperties.Remove("PingIt");
            var v = World.New();
            PhotonNetwork.CurrentRoom.MasterClientId = 2;
            Assert.Equal(2, Labels(Ping(v, Clock)).Length);
        }
        finally
        {
            cfgPingInfoUpgrade.Value = cfg;
            Level.Mate.CustomProperties.Remove("PingIt");
        }
    }

    [Fact]
    public void EachKindHasItsTextAndColourAndFollowsTheTarget()
    {
        var s = World.New();
        var lv = s.Level;
        s.Run("buy PingInfo");
        // A 0.05 s step, so each change shows up without starting a new ping.
        string Now() => string.Join("|", Labels(s.Run("wait 0.05")));
        string Two(string up, string down, string c) => L(up + Tag("Sam"), c) + "|" + L(down, c);

        Ping(s, Clock);
        Assert.Equal(Two("Medium", "$1,200", Green), Now());
        // 600 of 1,200 is half the value and turns orange; 300 is a quarter and turns red.
        lv.Clock.dollarValueCurrent = 600f;
        Assert.Equal(Two("Medium", "$600", Orange), Now());
        lv.Clock.dollarValueCurrent = 300f;
        Assert.Equal(Two("Medium", "$300", Red), Now());

        Ping(s, "3 0.25 4");
        Assert.Equal(Two("Alex", "DEAD", Base), Now());
        Ping(s, "2 0.25 5");
        Assert.Equal(Two("Flashlight", "45%", Orange), Now());

        Ping(s, "4 0.5 8");
        Assert.Equal(Two("Scooter", "0/2 seats", Base), Now());
        var car = lv.Scooter.GetComponent<ItemVehicle>();
        car.seats[1].seatedPlayer = lv.Local;
        Assert.Equal(Two("Scooter", "1/2 seats", Base), Now());
        // The tumbled state replaces the seat count.
        car.currentState = ItemVehicle.State.Tumbled;
        Assert.Equal(Two("Scooter", "TUMBLED", Base), Now());
        // Adding a box component makes the scooter report its contents and value instead.
        var box = lv.Scooter.gameObject.AddComponent<ItemValuableBox>();
        box.validObjectsInBox.AddRange(new[] { lv.Clock.physGrabObject, lv.Vase.physGrabObject });
        box.currentValue = 2000f;
        Assert.Equal(Two("Scooter", "2 items $2,000", Base), Now());

        Ping(s, "-2 0.5 6");
        Assert.Equal(Two("C.A.R.T.", "2 items\\n$3,000", Base), Now());
        // With zero items the cart reads Empty.
        lv.Cart.GetComponent<PhysGrabCart>().itemsInCartCount = 0;
        Assert.Equal(Two("C.A.R.T.", "Empty", Base), Now());

        Ping(s, "-6 1 12");
        Assert.Equal(Two("Hunter", "80 / 100 HP", Green), Now());
        // 20 of 100 HP turns the label from green to red.
        lv.Hunter.Enemy.Health.healthCurrent = 20;
        Assert.Equal(Two("Hunter", "20 / 100 HP", Red), Now());

        Ping(s, "-3 0.25 3");
        Assert.Equal(Two("ULTRA RARE", "60%", "RGBA(1.000, 0.840, 0.200, 1.000)"), Now());
        // Each rarity has its own name and colour.
        lv.Cosmetic.rarity = SemiFunc.Rarity.Rarity1;
        Assert.Equal(Two("RARITY1", "60%", "RGBA(0.400, 0.600, 1.000, 1.000)"), Now());
    }

    [Fact]
    public void SenderTagNamesThePingerOrIsOff()
    {
        bool show = cfgShowSender.Value, cfg = cfgPingInfoUpgrade.Value;
        try
        {
            cfgPingInfoUpgrade.Value = false;
            var s = World.New();
            s.Run("look " + Clock);
            s.Level.Teammate.playerName = "Lex";
            // A received ping is tagged with the sending teammate's player name.
            Assert.Contains(L("Medium" + Tag("Lex"), Green), s.Run("recv 2 0 0.5 6 0"));
            s.Level.Teammate.photonView = null;
            // With no photonView, the tag shows Alex instead of the player name.
            Assert.Contains(L("Medium" + Tag("Alex"), Green), s.Run("recv 2 0 0.5 6 0"));
            cfgShowSender.Value = false;
            Assert.Contains(L("Medium", Green), s.Run("recv 2 0 0.5 6 0"));
        }
        finally
        {
            cfgShowSender.Value = show;
            cfgPingInfoUpgrade.Value = cfg;
        }
    }

    [Fact]
    public void OnlyTheLabelNearestTheCentreWithinItsAngleShowsText()
    {
        var s = World.New();
        s.Run("buy PingInfo");
        // Standing 15 units back keeps both targets in view, so the view angle decides which label
        // shows text.
        s.Run("at 0 0 -15");
        Ping(s, Clock);
        Ping(s, "-2 0.5 6");
        Assert.Equal(new[] { L("Medium" + Tag("Sam"), Green), L("$1,200", Green) }, Labels(s.Run("look -0.7 0.5 6")));
        Assert.Equal(new[] { L("C.A.R.T." + Tag("Sam"), Base), L("2 items\\n$3,000", Base) }, Labels(s.Run("look -1.3 0.5 6")));
        // 6.8 degrees off the valuable: past its 5 degree look angle.
        Assert.Empty(Labels(s.Run("look 2.5 0.5 6")));
    }

    [Fact]
    public void RePingReplacesTheLabelsAndCancelRemovesThem()
    {
        var s = World.New();
        s.Run("buy PingInfo");
        Ping(s, Clock);
        // A teammate's ping on the same target replaces the labels: the tag changes and the count
        // stays 2.
        Assert.Contains(Tag("Alex"), s.Run("recv 2 0 0.5 6 0"));
        Assert.Equal(2, Count());
        Assert.Contains(Tag("Sam"), Ping(s, Clock));
        Assert.Equal(2, Count());
        s.Run("ping");
        Assert.Equal(0, Count());
    }

    [Fact]
    public void StaticLabelSitsOnTheBoundsTypesRestartsFadesAndGoes()
    {
        var s = World.New();
        var pg = s.Level.Vase.physGrabObject;
        s.Run("look 0 0.5 15");
        var up = PingLabel.Spawn(pg, "UP", 5f, above: true);
        var label = PingLabel.Spawn(pg, "ABCDEFGHIJKLMNOPQRST", 1f);
        // After 0.2 s only the first ten characters have been typed out.
        Assert.Contains(L("ABCDEFGHIJ", Base), s.Run("wait 0.2"));
        float Y(PingLabel l) => l.GetComponent<RectTransform>().anchoredPosition.y;
        // The upper label sits 40 above the top of the bounds (y 0.75), and the lower label 40
        // below the bottom (y 0.25).
        Assert.Equal(SemiFunc.UIWorldToCanvasPosition(new Vector3(0f, 0.75f, 15f)).y + 40f, Y(up), 2);
        Assert.Equal(SemiFunc.UIWorldToCanvasPosition(new Vector3(0f, 0.25f, 15f)).y - 40f, Y(label), 2);
        Assert.Empty(Labels(s.Run("look 0 5 -10")));
        // Looking back restarts the typing from the beginning.
        Assert.Contains(L("AB", Base), s.Run("look 0 0.5 15"));
        // Frame 25: 0.25 s past the duration, half faded.
        Assert.Contains(L("ABCDEFGHIJKLMNOPQRST", "RGBA(1.000, 0.850, 0.200, 0.500)"), s.Run("wait 0.95"));
        s.Run("wait 0.3");
        // The 1 s label is gone once its fade ends, while the 5 s label survives.
        Assert.True(label == null);
        Assert.False(up == null);
        // A new label on the same target and line replaces the old one.
        var again = PingLabel.Spawn(pg, "UP", 5f, above: true);
        s.Run("wait 0.05");
        Assert.True(up == null);
        // Without the game's UI setting: 36 times the configured size, and a green of its own.
        Object.Destroy(WorldSpaceUIValue.instance.gameObject);
        s.Run("wait 0.05");
        var plain = PingLabel.Spawn(pg, "X", 5f);
        // 36 times 3 gives 108.
        Assert.Equal(36f * 3f, plain.GetComponent<TextMeshProUGUI>().fontSize);
        Assert.Contains(L("X", "RGBA(0.400, 0.850, 0.300, 1.000)"), s.Run("wait 0.05"));
    }
}
