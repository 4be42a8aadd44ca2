/*
 * Loads the plug-in into a Level and drives the engine frame by frame from console commands. The
 * constructor builds the level, adds the plug-in component to one static GameObject if it is not
 * there yet, drops queued outgoing events and runs one frame so the new behaviours get Start. Main
 * prints the level's roots and a first report, then passes each non-blank input line to Run. Run
 * changes the scene, injects an incoming event or touches the shop, usually advances one frame,
 * and returns Report. Report drains PhotonNetwork.Outbox, so each sent event is printed once.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Example;

/// <summary>
/// Loads the plug-in as the mod loader would, into the level, and runs frames on typed commands.
/// </summary>
public class Session
{
    /// <summary>
    /// Fixed frame length in seconds: 20 frames per simulated second.
    /// </summary>
    public const float Frame = 0.05f;
    /// <summary>
    /// Static, so a second Session in the same process finds the plug-in already present instead of
    /// adding another.
    /// </summary>
    static GameObject _plugin;
    public readonly Level Level;

    public Session()
    {
        Level = new Level();
        // The loader creates the plug-in once, on its own GameObject.
        _plugin ??= new GameObject("BepInEx_Manager");
        if (_plugin.GetComponent<global::PingIt.PingIt>() == null) _plugin.AddComponent<global::PingIt.PingIt>();
        // Events queued while the plug-in and level were set up are discarded, so the first report
        // starts empty.
        PhotonNetwork.Outbox.Clear();
        Host.RunFrame(Frame);
    }

    public static void Main()
    {
        var session = new Session();
        foreach (var go in session.Level.Roots) Console.WriteLine($"level: {go.name} at {go.transform.position}");
        Console.Write(session.Report());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            Console.WriteLine("> " + line.Trim());
            Console.Write(session.Run(line));
        }
    }

    /// <summary>Runs one command and returns what a player would see, and what went out.</summary>
    public string Run(string command)
    {
        // Main never passes a blank line, so args has at least one entry here.
        var args = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Numbers are parsed with the invariant culture, so 1.5 always uses a dot. A missing or
        // non-numeric argument throws.
        float F(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
        Transform cam = Level.Camera.transform;
        switch (args[0])
        {
            case "look":
                Vector3 d = new Vector3(F(1), F(2), F(3)) - cam.position;
                // Pitch is minus the elevation angle and yaw is atan2(x, z). From the camera at
                // (0, 1.6, 0), look 0 0.5 6 gives d = (0, -1.1, 6), a pitch of about +10.4 degrees
                // (tilted down) and a yaw of 0.
                cam.rotation = Quaternion.Euler(-Mathf.Atan2(d.y, Mathf.Sqrt(d.x * d.x + d.z * d.z)) * Mathf.Rad2Deg, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
                break;
            case "at":
                Level.Local.transform.position = new Vector3(F(1), F(2), F(3));
                // The camera follows the avatar at the same 1.6 eye height set by Level.
                cam.position = new Vector3(F(1), F(2) + 1.6f, F(3));
                break;
            case "ping":
                // The key counts as pressed only during this one frame.
                Host.RunFrame(Frame, PingKeyCode());
                return Report();
            case "wait":
                // The 0.001 margin keeps accumulated float error from adding an extra frame. For
                // wait 1, t runs 0, 0.05, ... 0.95, which is 20 frames.
                for (float t = 0f; t < F(1) - 0.001f; t += Frame) Host.RunFrame(Frame);
                return Report();
            case "recv":
                // The event carries the code registered under that name, the given sender actor
                // and the remaining arguments as floats. The frame after the switch then gives the
                // plug-in its turn.
                PhotonNetwork.Receive(new EventData
                {
                    Code = NetworkedEvent.ByName["PingIt_TriggerPing"].EventCode,
                    Sender = int.Parse(args[1]),
                    CustomData = args.Skip(2).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray(),
                });
                break;
            case "buy":
                // An unknown id returns at once, without running a frame.
                if (!Upgrades.PlayerUpgrades.TryGetValue(args[1], out var upgrade)) return $"no upgrade {args[1]}\n";
                upgrade.AddLevel(Level.Local);
                break;
            case "shop":
                // Rebuilds the shop's list from the stats manager before listing it. This command
                // runs no frame.
                ShopManager.instance.GetAllItemsFromStatsManager();
                var sb = new StringBuilder();
                foreach (var item in ShopManager.instance.potentialItems)
                    sb.AppendLine($"shop item {item.name}" + (item.maxPurchase ? $", cap {item.maxPurchaseAmount}" : ""));
                foreach (var kv in PhotonNetwork.CurrentRoom.CustomProperties) sb.AppendLine($"room property {kv.Key} = {kv.Value}");
                foreach (var kv in PhotonNetwork.LocalPlayer.CustomProperties) sb.AppendLine($"player property {kv.Key} = {kv.Value}");
                return sb.ToString();
            default:
                return "commands: look X Y Z, at X Y Z, ping, wait S, recv ACTOR X Y Z CODE [VIEW], buy ID, shop\n";
        }
        Host.RunFrame(Frame);
        return Report();
    }

    /// <summary>The configured ping key, as the plug-in maps it.</summary>
    static KeyCode PingKeyCode() => global::PingIt.PingIt.cfgPingKey.Value switch
    {
        global::PingIt.PingKey.MiddleMouse => KeyCode.Mouse2,
        global::PingIt.PingKey.Mouse4 => KeyCode.Mouse3,
        global::PingIt.PingKey.Mouse5 => KeyCode.Mouse4,
        var k => Enum.Parse<KeyCode>(k.ToString()),
    };

    /// <summary>Packets sent since the last report, highlights, labels showing text, map markers.</summary>
    public string Report()
    {
        var sb = new StringBuilder();
        // Each outgoing event's data is printed as floats with at most two decimals, so 1.2345
        // shows as 1.23 and 2 shows as 2.
        foreach (var e in PhotonNetwork.Outbox)
            sb.AppendLine("sent [" + string.Join(", ", ((float[])e.CustomData).Select(f => f.ToString("0.##", CultureInfo.InvariantCulture))) + "]");
        // Clearing here keeps an event from appearing in two reports.
        PhotonNetwork.Outbox.Clear();
        // FindObjectsOfType skips inactive objects, so only the live clones are listed and the
        // inactive highlight prefab never is.
        foreach (var g in UnityEngine.Object.FindObjectsOfType<ValuableDiscoverGraphic>())
            sb.AppendLine($"highlight on {(g.target != null ? g.target.name : "nothing")}: {g.name}, {g.waitTimer:F1}s left");
        foreach (var t in UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>())
            if (t.name == "PingIt_ValueLabel" && t.text.Length > 0)
                sb.AppendLine($"label \"{t.text.Replace("\n", "\\n")}\" {t.color}");
        foreach (var mc in UnityEngine.Object.FindObjectsOfType<MapCustom>())
        {
            // A MapCustom that created no map entity is skipped.
            if (mc.mapCustomEntity == null) continue;
            var sr = mc.mapCustomEntity.GetComponentInChildren<SpriteRenderer>();
            // A renderer showing the MapCustom's own sprite prints as dot, and any other sprite
            // prints as arrow. The position is the entity's place on the map overlay.
            sb.AppendLine($"map {(sr.sprite == mc.sprite ? "dot" : "arrow")} at {mc.mapCustomEntity.transform.position} {sr.color}");
        }
        return sb.ToString();
    }
}
