/*
 * Lets a player press a key to highlight what they are looking at, which can be a valuable, item,
 * cart, enemy, cosmetic, death head or a bare spot in the world. It shows that highlight locally
 * and sends a short float array so other clients can rebuild it. Update reads the key, Aim picks a
 * target from list scans and a piercing raycast, and Spawn places highlight graphics and info
 * labels. RemotePing turns a received position back into a nearby object. Static dictionaries
 * record each object's highlight and the actor who pinged it, which lets a repeat ping cancel the
 * old one. Room properties set by the host decide whether the upgrades gate location pings and
 * info labels. Awake has to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using NetEvents = REPOLib.Modules.NetworkingEvents;

#nullable disable
namespace PingIt;


[BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)
]
public class PingIt : BaseUnityPlugin
{

    /// <summary>
    /// These values travel as floats in slot 3 of every ping packet, so reordering or inserting
    /// members breaks the meaning of packets between clients.
    /// </summary>
    internal enum PingWire : int
    {
        /// <summary>
        /// The receiver casts slot 3 back with (int), and any value that no RemotePing branch
        /// matches, including an out-of-range one, ends up in the valuable search at the end.
        /// </summary>
        Valuable, Enemy, Item, Location, Cosmetic, Cart, Cancel
    }
    /// <summary>
    /// Reflection handle for an optional behaviour's petsLeft field, resolved at most once. It
    /// stays null when that type is not loaded at the time of the first lookup.
    /// </summary>
    static FieldInfo _genesisField;
    static bool _genesisMODchecked;
    /// <summary>
    /// Cached extraction points, refilled by FindNearestExtractionPoint when the cache is empty or
    /// its first entry is destroyed.
    /// </summary>
    static ExtractionPoint[] _epCache;
    /// <summary>
    /// Generated sprites are built on first use and reused by every marker after that.
    /// </summary>
    static Sprite _pingMapSprite;
    static Sprite _pingMapArrow;
    static Sprite _mapIconHead;
    /// <summary>
    /// Set after the first search for the named head sprite, so a failed search is not repeated
    /// every time a marker is built.
    /// </summary>
    static bool _mapIconHeadChecked;
    public const string PLUGIN_GUID = "zalretix.pingit";
    public const string PLUGIN_NAME = "Ping It!";
    public const string PLUGIN_VERSION = "1.3.0";
    /// <summary>
    /// Prefab used instead of the item prefab when the pinged item has an ItemVehicle. It falls
    /// back to the item prefab when it is null.
    /// </summary>
    internal static GameObject scootPingPrefab;
    /// <summary>
    /// Camera that location labels measure distance from. When it is null the label measures from
    /// the target itself, so the distance reads 0.0m.
    /// </summary>
    internal static Camera _mainCam;
    /// <summary>
    /// Stays null if upgrade registration threw in Awake. GetUpgradeLevel then returns -1 unless
    /// the host lacks the plugin or has switched the upgrade off.
    /// </summary>
    internal static PlayerUpgrade _pingAnywhereUpgrade;
    internal static PlayerUpgrade _pingInfoUpgrade;
    /// <summary>
    /// Found in Awake and searched for again in each Update until found, because the local avatar
    /// may not exist yet when the plugin loads.
    /// </summary>
    internal static PlayerAvatar _localPlayer;
    /// <summary>
    /// Holds at most one highlight per object. Spawn destroys the previous graphic before it stores
    /// a new one.
    /// </summary>
    static readonly Dictionary<PhysGrabObject, ValuableDiscoverGraphic> _pingGraphics = new();
    // who pinged each active highlight, for cancel pings
    static readonly Dictionary<PhysGrabObject, int> _pingOwners = new();
    /// <summary>
    /// Scratch list reused by PruneDead, because keys cannot be removed from a dictionary while it
    /// is being enumerated.
    /// </summary>
    static readonly List<PhysGrabObject> _dead = new();
    /// <summary>
    /// Enemies whose RoomVolumeCheck box is not used for sizing. AttachBoundsProxy measures their
    /// meshes instead.
    /// </summary>
    static readonly HashSet<string> _skipRoomVolume = new() { "Cleanup Crew", "Clown", "Trudge" };
    internal static ManualLogSource Logger = null;
    public static ConfigEntry<PingKey> cfgPingKey = null;
    public static ConfigEntry<float> cfgRange = null;
    public static ConfigEntry<float> cfgCooldown = null;
    public static ConfigEntry<bool> cfgCancelPings = null;
    public static ConfigEntry<int> cfgMaxLocationPings = null;
    public static ConfigEntry<bool> cfgShowSender = null;
    public static ConfigEntry<float> cfgTextSize = null;
    public static ConfigEntry<float> cfgDurValuable = null;
    public static ConfigEntry<float> cfgDurItem = null;
    public static ConfigEntry<float> cfgDurEnemy = null;
    public static ConfigEntry<float> cfgDurLocation = null;
    public static ConfigEntry<float> cfgDurCosmetic = null;
    public static ConfigEntry<bool> cfgLocationMapMarker = null;
    public static ConfigEntry<bool> cfgEnemyMapMarker = null;
    public static ConfigEntry<bool> cfgPingAnywhereUpgrade = null;
    public static ConfigEntry<bool> cfgPingInfoUpgrade = null;
    public static ConfigEntry<bool> cfgDebugLogging = null;
    /// <summary>
    /// Filled by LoadBundle. Spawn falls back to the Valuable prefab for any key that is missing or
    /// null.
    /// </summary>
    internal static readonly Dictionary<PingTarget, GameObject> prefabs = new();
    internal static NetworkedEvent PingEvent = null;
    /// <summary>
    /// Death heads scanned by Aim and FindClosestDeathHead. Entries can be destroyed objects, so
    /// both of them skip nulls.
    /// </summary>
    internal static readonly List<PlayerDeathHead> _deathHeads = new();
    /// <summary>
    /// Location anchors for each actor, oldest first, so PingAtPos can evict the oldest once the
    /// actor reaches cfgMaxLocationPings.
    /// </summary>
    static readonly Dictionary<int, List<GameObject>> _locationDots = new();
    private HarmonyLib.Harmony _harmony = null;
    /// <summary>
    /// Drives a map marker every frame. It pulses the sprite alpha, and when the pinged point lies
    /// outside the map view around the player it moves the map entity onto the rim of that view as
    /// an arrow pointing outward. Init must be called before the first LateUpdate because _mc is
    /// read there.
    /// </summary>
    internal class MapMarker : MonoBehaviour
    {
        void LateUpdate()
        {
            // When the lifetime runs out, only the map entity is destroyed and the component
            // disables itself. The GameObject is removed by the separate Destroy timer its creator
            // set.
            _life -= Time.deltaTime;
            if (_life <= 0f)
            {
                if (_entity != null) Destroy(_entity.gameObject);
                enabled = false;
                return;
            }
            // The map entity and its renderer may not be ready on early frames, so the lookup is
            // retried each frame until both are found. Until then nothing is drawn or moved.
            if (_sr == null)
            {
                _entity = _mc.mapCustomEntity;
                if (_entity == null) return;
                _sr = _entity.GetComponentInChildren<SpriteRenderer>(true);
                if (_sr == null) return;
            }
            // Alpha pulses once per second. The term 0.5+0.5·sin runs from 0 to 1, so Lerp maps it
            // to 0.15..1. At t = 0.25s sin is 1 and alpha is 1, and at t = 0.75s alpha is 0.15.
            float pulse = Mathf.Lerp(0.15f, 1f, 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f));
            Transform player = Map.Instance?.playerTransformSource;
            if (player == null)
            {
                _sr.color = new Color(_onMapColor.r, _onMapColor.g, _onMapColor.b, pulse);
                return;
            }
            Map map = Map.Instance;
            // The map camera is resolved once and shared by all markers through the static field.
            // It is the first orthographic camera that renders the entity's layer and is not the
            // main camera. If none matches, the search repeats on later frames.
            if (_mapCamera == null && _entity != null)
            {
                _offMapRadius = 22.5f; // fallback guess, logged below once resolved
                int layer = _entity.gameObject.layer;
                foreach (Camera cam in UnityEngine.Object.FindObjectsOfType<Camera>())
                {
                    if (!cam.orthographic) continue;
                    if ((cam.cullingMask & (1 << layer)) == 0) continue;
                    if (cam == Camera.main) continue;
                    _mapCamera = cam;
                    // Converts the ortho half-height from map units to world units. For example,
                    // orthoSize 2.25 with map scale 0.1 gives 22.5 world units. Max with 0.001
                    // avoids dividing by a zero scale.
                    _offMapRadius = cam.orthographicSize / Mathf.Max(0.001f, map.Scale);
                    DebugLog($"map camera resolved: {cam.name} orthoSize={cam.orthographicSize} mapScale={map.Scale} -> offMapRadius={_offMapRadius:F1} world units");
                    break;
                }
            }
            Vector3 pos = transform.position;
            float dx = pos.x - player.position.x;
            float dz = pos.z - player.position.z;
            // Only horizontal distance counts, so a ping directly above or below the player always
            // counts as on-map.
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            // Inside the view radius the dot sprite and zero rotation are restored, because a
            // previous frame may have switched to the arrow.
            if (d <= _offMapRadius)
            {
                if (_dotSprite != null && _sr.sprite != _dotSprite) _sr.sprite = _dotSprite;
                _entity.transform.localRotation = Quaternion.identity;
                _sr.color = new Color(_onMapColor.r, _onMapColor.g, _onMapColor.b, pulse);
                return;
            }
            // Scales the offset down to the rim. With radius 22.5 and d = 45, k is 0.5 and the
            // marker sits halfway along the line from player to ping. The world point is then
            // mapped into map space by the map scale plus the overlay parent position.
            float k = _offMapRadius / d;
            Vector3 edge = new(player.position.x + dx * k, pos.y, player.position.z + dz * k);
            _entity.transform.position = edge * map.Scale + map.OverLayerParent.position;
            if (_sr.sprite != GetPingArrowSprite()) _sr.sprite = GetPingArrowSprite();
            // Atan2(dx, dz) is the bearing measured from +z toward +x. It is negated because a
            // positive z rotation turns the upward-pointing arrow counterclockwise. For a ping due
            // +x (dx 1, dz 0), ang is -90 and the arrow points right.
            float ang = -Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            _entity.transform.localRotation = Quaternion.Euler(0f, 0f, ang);
            _sr.color = new Color(_offMapColor.r, _offMapColor.g, _offMapColor.b, pulse);
        }
        /// <summary>
        /// Static, so one camera lookup and one radius serve every MapMarker.
        /// </summary>
        static Camera _mapCamera;
        static float _offMapRadius = 22.5f;
        MapCustom _mc;
        Color _onMapColor = new Color(1f, 1f, 1f, 1f);
        Color _offMapColor = new Color(1f, 0.9f, 0.2f, 1f);
        /// <summary>
        /// The dot sprite is taken from the MapCustom so the marker can switch back to it after
        /// showing the arrow. Colors that are left null keep the white and yellow defaults.
        /// </summary>
        internal void Init(MapCustom mc, float lifetime, Color? onMap = null, Color? offMap = null)
        {
            _mc = mc;
            _life = lifetime;
            _dotSprite = mc.sprite;
            if (onMap.HasValue) _onMapColor = onMap.Value;
            if (offMap.HasValue) _offMapColor = offMap.Value;
        }
        MapCustomEntity _entity;
        SpriteRenderer _sr;
        Sprite _dotSprite;
        float _life;
    }

    /// <summary>
    /// Builds the highlight for one object and then, if the local player has Ping Info, two text
    /// labels. It returns early if the object is null or there is no ValuableDiscover. The sender
    /// actor, when given, is stored so that actor can cancel the ping later.
    /// </summary>
    internal static void Spawn(PhysGrabObject physGrab, PingTarget type, string locationPrefix = null, int? sender = null)
    {
        if (physGrab == null || ValuableDiscover.instance == null) return;
        float duration = DurationFor(type);
        // Bounds proxies are attached before the highlight is created, so the highlight can size
        // itself to them. Only enemies get a map marker.
        if (type == PingTarget.Enemy)
        {
            AttachBoundsProxy(physGrab);
            AttachEnemyMapMarker(physGrab);
        }
        else if (type == PingTarget.Valuable)
            AttachValuableBoundsProxy(physGrab);
        // Falls back to the Valuable prefab when the requested one is missing. If both are
        // missing, prefab is null and the game's own discover path below is used.
        if (!prefabs.TryGetValue(type, out GameObject prefab) || prefab is null)
            prefabs.TryGetValue(PingTarget.Valuable, out prefab);
        // wheeler carts get the scoot prefab, everything else keeps plain ItemPing
        if (type == PingTarget.Item && physGrab.GetComponent<ItemVehicle>() != null)
            prefab = scootPingPrefab ?? prefab;
        if (prefab != null)
        {
            if (type == PingTarget.Enemy)
                physGrab.centerPoint = Vector3.zero; // reset, HUD Spring search is broken
            // Destroyed keys are pruned first so the lookups below do not meet stale entries.
            PruneDead();
            // drop the old highlight first or child counts get fragile and reads pile up
            if (_pingGraphics.TryGetValue(physGrab, out var prev) && prev != null)
                Destroy(prev.gameObject);
            // The key is removed even when no previous graphic existed, so the indexer below
            // always starts fresh.
            _pingGraphics.Remove(physGrab);
            // The highlight is instantiated as a child of the ValuableDiscover instance and
            // activated at once.
            GameObject obj = Instantiate(prefab, ValuableDiscover.instance.transform);
            obj.SetActive(true);
            var g = obj.GetComponent<ValuableDiscoverGraphic>();
            if (g == null)
            {
                Logger.LogWarning($"prefab for {type} is missing ValuableDiscoverGraphic, bailing");
                Destroy(obj);
                return;
            }
            // Copies the game's discover sound onto the custom graphic when the game prefab has
            // one.
            var src = ValuableDiscover.instance.graphicPrefab
                ?.GetComponent<ValuableDiscoverGraphic>();
            if (src != null) g.sound = src.sound;
            g.target = physGrab;
            // Both the total time and the timer are set to the configured duration, so the
            // countdown starts full.
            g.waitTime = duration;
            g.waitTimer = duration;
            _pingGraphics[physGrab] = g;
            // A ping without a sender clears any earlier owner, so no actor can cancel it as their
            // own.
            if (sender.HasValue) _pingOwners[physGrab] = sender.Value;
            else _pingOwners.Remove(physGrab);
        }
        else
        {
            // Without a prefab, the game's own discover is used. The graphic whose target is this
            // object is then found and its timer stretched, and only the first match is changed.
            ValuableDiscover.instance.New(physGrab, ValuableDiscoverGraphic.State.Discover, null);
            foreach (var g in ValuableDiscover.instance.GetComponentsInChildren<ValuableDiscoverGraphic>())
            {
                if (g.target != physGrab) continue;
                g.waitTime = duration;
                g.waitTimer = duration;
                break;
            }
        }

        // Labels exist only when a HUD canvas is present and the local Ping Info level is above
        // zero. The highlight itself is shown either way.
        if (HUDCanvas.instance == null || !LocalHasPingInfo()) return;

        // clear old info labels first
        PingLabel.ClearLabels(physGrab);

        // The sender name goes on the main label as a smaller line. It is wrapped in noparse so
        // rich-text tags inside a player name show as plain text.
        string senderName = cfgShowSender.Value ? SenderName(sender) : null;
        string tag = senderName != null
            ? $"\n<size=70%>(<noparse>{senderName}</noparse>)</size>" : "";

        // Location labels are rebuilt every frame so the distance stays current. The first line
        // goes above the anchor and the rest below it.
        if (type == PingTarget.Location)
        {
            ExtractionPoint extractionPt = FindNearestExtractionPoint(physGrab.transform.position);
            bool isExtraction = extractionPt != null;
            Func<string> locText = () =>
            {
                Transform pt = physGrab.transform;
                Vector3 camPos = _mainCam != null ? _mainCam.transform.position : pt.position;
                float dist = Vector3.Distance(camPos, pt.position);
                string distStr = dist < 10f ? dist.ToString("F1") + "m" : Mathf.RoundToInt(dist) + "m";
                string label;
                if (extractionPt != null)
                {
                    // Counts the round's haul list, with 0 when the director or list is missing.
                    // The plural is chosen so that 1 reads "item".
                    int haulCount = RoundDirector.instance?.dollarHaulList?.Count ?? 0;
                    label = $"Extraction\n{haulCount} item{(haulCount == 1 ? "" : "s")}\n{distStr}";
                }
                else
                    label = isExtraction ? "Extraction\n" + distStr : distStr;
                return locationPrefix != null ? locationPrefix + "\n" + label : label;
            };
            // A per-frame cache means both labels share one call to locText each frame instead of
            // building the string twice.
            string cachedStr = "";
            int cachedFrame = -1;
            Func<string> getStr = () =>
            {
                if (Time.frameCount != cachedFrame) { cachedStr = locText() ?? ""; cachedFrame = Time.frameCount; }
                return cachedStr;
            };
            var main = PingLabel.Spawn(physGrab, "", duration, lookAngle: 180f, above: true);
            var sub  = PingLabel.Spawn(physGrab, "", duration, lookAngle: 180f, above: false);
            main._dynamicText = () => {
                var s = getStr();
                // Splits at the first newline. For "Door\n3.2m", main shows "Door" plus the sender
                // tag and sub shows "3.2m". When there is no newline, or it is the first
                // character, the whole string goes to main and sub is empty.
                int nl = s.IndexOf('\n');
                return (nl > 0 ? s[..nl] : s) + tag;
            };
            sub._dynamicText = () => {
                var s = getStr();
                int nl = s.IndexOf('\n');
                return nl > 0 ? s[(nl + 1)..] : "";
            };
        }
        else
        {
            (string,Color?) cached = (null,null);
            // Same per-frame cache as the location case, here carrying the condition color along
            // with the text.
            int frame = -1;
            Func<(string,Color?)> get = () =>
            {
                if (Time.frameCount != frame) { var(t,c)=LabelText(physGrab,type);cached=(t??"",c);frame = Time.frameCount; }
                return cached;
            };
            var initial = get();
            // An empty label, meaning LabelText found nothing to show, leaves the highlight
            // without any info labels.
            if (initial.Item1.Length == 0) return;
            float offset = type == PingTarget.Valuable ? 5f : 10f;
            var main2 = PingLabel.Spawn(physGrab, "", duration, lookAngle: offset, above: true,  color: initial.Item2);
            var sub2  = PingLabel.Spawn(physGrab, "", duration, lookAngle: offset, above: false, color: initial.Item2);
            main2._live = () => {
                var(s,c)=get();
                int nl = s.IndexOf('\n');
                return ((nl > 0 ? s[..nl] : s) + tag, c);
            };sub2._live = () => {
                var(s,c)=get();
                int nl = s.IndexOf('\n');
                return (nl > 0 ? s[(nl + 1)..] : "", c);
            };
        }
    }

    // true if pg was pinged by us and the highlight is still alive
    internal static bool IsMyActivePing(PhysGrabObject pg)
    {
        int? me = PhotonNetwork.LocalPlayer?.ActorNumber;
        if (me == null) return false;
        if (!_pingOwners.TryGetValue(pg, out int o)) return false;
        return o == me.Value
            && _pingGraphics.TryGetValue(pg, out var g)
            && g != null;
    }

    /// <summary>
    /// Removes every trace of a ping on this object: its graphic, ownership, labels, and child
    /// map-anchor and bounds-proxy objects. It is also safe to call when only some of these exist.
    /// </summary>
    internal static void CancelPing(PhysGrabObject pg)
    {
        if (_pingGraphics.TryGetValue(pg, out var g) && g != null)
            Destroy(g.gameObject);
        _pingGraphics.Remove(pg);
        _pingOwners.Remove(pg);
        PingLabel.ClearLabels(pg);
        foreach (Transform child in pg.transform)
            if (child.name == "PingIt_EnemyMapAnchor" || child.name == "PingIt_BoundsProxy")
                Destroy(child.gameObject);
        // location anchors get destroyed whole on timeout, other types don't
        if (pg.name == "PingIt_LocationAnchor") Destroy(pg.gameObject);
    }

    /// <summary>
    /// Cancels the given actor's ping whose center is nearest to pos, strictly inside radius, and
    /// returns that center. It returns null when nothing qualifies. With radius 5, bestSq starts at
    /// 25, so a ping 3m away (9) beats one 4m away (16), and one at exactly 5m is skipped.
    /// Cancelling happens after the loop, so the dictionary is not changed while it is being
    /// enumerated.
    /// </summary>
    internal static Vector3? CancelNear(int actor, Vector3 pos, float radius, bool locationOnly = false)
    {
        PhysGrabObject best = null;
        float bestSq = radius * radius;
        foreach (var kv in _pingOwners)
        {
            if (kv.Value != actor || kv.Key == null) continue;
            if (locationOnly && kv.Key.name != "PingIt_LocationAnchor") continue;
            if (!_pingGraphics.TryGetValue(kv.Key, out var g) || g == null) continue;
            Vector3 c = GetCenter(kv.Key);
            float sq = (c - pos).sqrMagnitude;
            if (sq >= bestSq) continue;
            bestSq = sq;
            best = kv.Key;
        }
        if (best == null) return null;
        // cancel packet needs the original point so others that never saw
        // the ping can still find it to clear
        Vector3 at = GetCenter(best);
        CancelPing(best);
        return at;
    }

    /// <summary>
    /// Runs in two passes. The first drops highlights whose object or graphic is destroyed, and the
    /// second drops owners whose object is gone or no longer has a highlight. This keeps
    /// _pingOwners a subset of _pingGraphics. Unity's overloaded null check is what catches
    /// destroyed objects.
    /// </summary>
    static void PruneDead()
    {
        foreach (var kv in _pingGraphics)
            if (kv.Key == null || kv.Value == null) _dead.Add(kv.Key);
        foreach (var k in _dead) _pingGraphics.Remove(k);
        _dead.Clear();
        foreach (var kv in _pingOwners)
            if (kv.Key == null || !_pingGraphics.ContainsKey(kv.Key)) _dead.Add(kv.Key);
        foreach (var k in _dead) _pingOwners.Remove(k);
        _dead.Clear();
    }

    // names off PlayerAvatars directly since PhotonNetwork.CurrentRoom.Players goes sparse
    // mid-session and n.NickName is set at join time so rename never shows there
    static string SenderName(int? actor)
    {
        // Lookup order is the local avatar name, then the avatar whose PhotonView owner matches,
        // then the Photon room nickname. It returns null if all of these fail.
        if (actor == null) return null;
        var lp = PhotonNetwork.LocalPlayer;
        if (lp != null && actor == lp.ActorNumber && _localPlayer != null)
            return _localPlayer.playerName;
        var players = GameDirector.instance?.PlayerList;
        if (players != null)
            foreach (var pa in players)
                if (pa != null && pa.photonView != null
                    && pa.photonView.OwnerActorNr == actor)
                    return pa.playerName;
        return PhotonNetwork.CurrentRoom?.GetPlayer(actor.Value, false)?.NickName;
    }

    // label text for a hit, Item/Valuable, conditions, etc., null if nothing to show
    static (string,Color?) LabelText(PhysGrabObject physGrab, PingTarget type)
    {
        // Returns text whose lines are split by '\n'. Spawn shows the first line above the object
        // and the rest below it. Text is null when the component needed for the type is missing.
        string text = null;
        Color? labelColor = null;
        if (type == PingTarget.Valuable)
        {
            var vo = physGrab.GetComponent<ValuableObject>();
            var genesis = GetGenesisBehaviour(physGrab);
            var dh = physGrab.GetComponent<PlayerDeathHead>();
            // A death head overrides any valuable text and shows the owner's name over DEAD.
            if (dh != null)
            {
                string dhName = GetDeathHeadName(dh);
                text = $"{dhName}\nDEAD";
            }
            else if (vo != null && vo.dollarValueSet)
            {
                // Values are formatted by the game's dollar formatter after truncation to int.
                string n = genesis != null ? "Genesis" : vo.volumeType.ToString();
                string v = "$" + SemiFunc.DollarGetString((int)vo.dollarValueCurrent);
                text = $"{n}\n{v}";
            }
            // The pets line is added for the genesis behaviour even when no name or value text
            // exists, in which case it becomes the only line.
            if (genesis != null)
            {
                int pets = GetPetsLeft(genesis);
                text = (text != null ? text + "\n" : "") + $"{pets} pet{(pets == 1 ? "" : "s")} left";
            }
            // dead heads use playerName as vo so a zero pool means full, not broken
            if (dh == null && vo != null && vo.dollarValueSet)
            {
                // Color comes from the current value as a share of the original. For 300 of 400,
                // the share is 0.75 and the color is green. An original of 0 leaves the color
                // null.
                float orig = vo.dollarValueOriginal;
                if (orig > 0f) labelColor = ConditionColor(vo.dollarValueCurrent / orig);
            }
        }
        else if (type == PingTarget.Item)
        {
            var ia = physGrab.GetComponent<ItemAttributes>();
            if (ia != null)
            {
                string iName = ia.itemName;
                if (!string.IsNullOrEmpty(iName))
                {
                    text = iName;
                    var vehicle = physGrab.GetComponent<ItemVehicle>();
                    if (vehicle != null)
                    {
                        // Vehicles that carry a valuable box show the item count and box value.
                        // Otherwise they show TUMBLED, or seat occupancy when they have seats.
                        var valBox = physGrab.GetComponentInChildren<ItemValuableBox>(true);
                        if (valBox != null)
                        {
                            int itemCount = valBox.validObjectsInBox?.Count ?? 0;
                            text += $"\n{itemCount} item{(itemCount == 1 ? "" : "s")} ${SemiFunc.DollarGetString((int)valBox.currentValue)}";
                        }
                        else if (vehicle.currentState == ItemVehicle.State.Tumbled)
                        {
                            text += "\nTUMBLED";
                        }
                        else if (vehicle.seats != null && vehicle.seats.Length > 0)
                        {
                            // Counts seats that hold a player. For a vehicle with 2 of 4 seats
                            // occupied, the line reads "2/4 seats".
                            int occupied = 0;
                            foreach (var seat in vehicle.seats)
                                if (seat != null && seat.seatedPlayer != null) occupied++;
                            text += $"\n{occupied}/{vehicle.seats.Length} seats";
                        }
                    }
                    var battery = physGrab.GetComponent<ItemBattery>();
                    if (battery != null && !battery.isUnchargable)
                    {
                        // Battery life is treated as a percentage and colored by its fraction. At
                        // 45%, 0.45 gives orange.
                        text += $"\n{Mathf.RoundToInt(battery.batteryLife)}%";
                        labelColor = ConditionColor(battery.batteryLife / 100f);
                    }
                }
            }
        }
        else if (type == PingTarget.Enemy)
        {
            var ep = physGrab.GetComponentInParent<EnemyParent>();
            if (ep != null && !string.IsNullOrEmpty(ep.enemyName))
            {
                text = ep.enemyName;
                var enemy = ep.Enemy;
                var health = enemy != null ? enemy.Health : null;
                // Requiring max health above zero keeps the color division from dividing by zero.
                // With 30 of 120 HP the ratio is 0.25, which gives red.
                if (health != null && health.health > 0)
                {
                    text += $"\n{health.healthCurrent} / {health.health} HP";
                    labelColor = ConditionColor((float)health.healthCurrent / health.health);
                }
            }
        }
        else if (type == PingTarget.Cosmetic)
        {
            var cos = physGrab.GetComponent<CosmeticWorldObject>()
                   ?? physGrab.GetComponentInChildren<CosmeticWorldObject>();
            if (cos != null)
            {
                var rarity = cos.rarity;
                // Rarity3 is shown as ULTRA RARE, and other rarities show their enum name in upper
                // case.
                string rarName = rarity == SemiFunc.Rarity.Rarity3 ? "ULTRA RARE"
                                                                   : rarity.ToString().ToUpper();
                // The health target is clamped to 0..1 before it is shown as a percentage, so 1.2
                // reads 100%.
                int pct = Mathf.RoundToInt(Mathf.Clamp01(cos.healthAmountTarget) * 100f);
                text = $"{rarName}\n{pct}%";
                labelColor = RarityColor(rarity);
            }
        }
        else if (type == PingTarget.Cart)
        {
            var cart = physGrab.GetComponent<PhysGrabCart>();

            if (cart != null)
            {
                int itemCount = cart.itemsInCartCount;
                int haulValue = cart.haulCurrent;

                string itemsLine = itemCount.ToString() + " item" + (itemCount == 1 ? "" : "s");

                // An empty cart shows "Empty" instead of a count and value line.
                text = "C.A.R.T.\n" + (itemCount > 0 ? itemsLine + "\n$" + SemiFunc.DollarGetString(haulValue) : "Empty");
            }
            else
            {
                text = "C.A.R.T.";
            }
        }
        return (text, labelColor);
    }

    /// <summary>
    /// Thresholds are strict. Above 0.66 is green, above 0.33 is orange, and anything else is red,
    /// so exactly 0.66 is orange and exactly 0.33 is red.
    /// </summary>
    static Color ConditionColor(float t)
    {
        if (t > 0.66f) return new Color(0.2f, 0.85f, 0.2f);
        if (t > 0.33f) return new Color(0.9f, 0.55f, 0.1f);
        return                 new Color(0.85f, 0.15f, 0.15f);
    }
    /// <summary>
    /// Rarities that are not listed get white.
    /// </summary>
    static Color RarityColor(SemiFunc.Rarity r) => r switch
    {
        SemiFunc.Rarity.Rarity0 => new Color(0.4f,  1.0f,  0.4f),
        SemiFunc.Rarity.Rarity1 => new Color(0.4f,  0.6f,  1.0f),
        SemiFunc.Rarity.Rarity2 => new Color(1.0f,  0.45f, 0.75f),
        SemiFunc.Rarity.Rarity3 => new Color(1.0f,  0.84f, 0.2f),
        _                       => Color.white,
    };

    /// <summary>
    /// Returns the extraction point whose center is strictly within 5m of pos, or null. A null
    /// result makes the location label leave out the extraction lines.
    /// </summary>
    static ExtractionPoint FindNearestExtractionPoint(Vector3 pos)
    {
        // The cache is refilled when it was never filled, is empty or its first entry has been
        // destroyed, as after a level change.
        if (_epCache == null || _epCache.Length == 0 || _epCache[0] == null)
            _epCache = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>();
        ExtractionPoint best = null;
        float bestSq = 5f * 5f; // just what I could find on what the radius is of extraction points.
        foreach (var ep in _epCache)
        {
            if (ep == null) continue;
            float sq = (ep.transform.position - pos).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = ep; }
        }
        return best;
    }


    /// <summary>
    /// Creates one location ping for an actor. It first drops destroyed anchors, then evicts the
    /// oldest until there is room. With the limit at 3 and three anchors live, one is destroyed and
    /// the new one makes three again.
    /// </summary>
    internal static void PingAtPos(Vector3 worldPos, int actorNumber)
    {
        if (!_locationDots.TryGetValue(actorNumber, out var actorDots))
            _locationDots[actorNumber] = actorDots = new List<GameObject>();
        actorDots.RemoveAll(g => g == null);
        while (actorDots.Count >= cfgMaxLocationPings.Value)
        {
            Destroy(actorDots[0]);
            actorDots.RemoveAt(0);
        }
        // A closed hinge within 0.3m of the point turns into a "Door" line above the distance.
        string what = null;
        foreach (var col in Physics.OverlapSphere(worldPos, 0.3f,
            -1, QueryTriggerInteraction.Ignore))
        {
            var hinge = col.GetComponentInParent<PhysGrabHinge>();
            if (hinge != null && hinge.closed) { what = "Door"; break; }
        }
        var go = new GameObject("PingIt_LocationAnchor");
        go.transform.position = worldPos;
        go.transform.localScale = Vector3.one * 0.3f;

        var mf = go.AddComponent<MeshFilter>();
        mf.mesh = GetCubeMesh();

        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = Array.Empty<Material>();

        go.AddComponent<PhotonView>();
        go.AddComponent<PhotonTransformView>().enabled = false;

        var rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.constraints = RigidbodyConstraints.FreezeAll;

        var pg = go.AddComponent<PhysGrabObject>();
        // The center is set explicitly so GetCenter returns the pinged point. The component is
        // disabled so its own per-frame code does not run.
        pg.centerPoint = worldPos;
        pg.enabled = false;

        // The map marker lives only as long as the Location duration, but the anchor object itself
        // lasts longer.
        if (cfgLocationMapMarker.Value)
        {
            var mc = go.AddComponent<MapCustom>();
            mc.autoAdd = true;
            mc.color = UnityEngine.Color.white;
            mc.sprite = GetDotSprite();
            var mm = go.AddComponent<MapMarker>();
            mm.Init(mc, DurationFor(PingTarget.Location));
        }

        // The anchor outlives the longest configured ping by 5 seconds, so its highlight always
        // expires first.
        Destroy(go, MaxDuration() + 5f);
        actorDots.Add(go);
        Spawn(pg, PingTarget.Location, what, actorNumber);
    }

    /// <summary>
    /// Prefers the game's head map icon, found by name in one search. It falls back to the
    /// generated circle if the search fails.
    /// </summary>
    static Sprite GetDotSprite()
    {
        if (_mapIconHead != null) return _mapIconHead;
        if (!_mapIconHeadChecked)
        {
            _mapIconHeadChecked = true;
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (s != null && s.name == "Map Icon Head") { _mapIconHead = s; break; }
            }
            if (_mapIconHead == null) DebugLog("Map Icon Head sprite not found, using generated fallback");
        }
        return _mapIconHead ?? GetPingMapSprite();
    }

    /// <summary>
    /// Generates a white disc of radius 15 centered at 15.5 with a one-pixel soft edge. A pixel
    /// 14.5 from the center gets alpha about 127. At 320 pixels per unit the sprite is 0.1 units
    /// wide.
    /// </summary>
    static Sprite GetPingMapSprite()
    {
        if (_pingMapSprite != null) return _pingMapSprite;
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        const float r = 15f;
        var pixels = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                float dx = x - 15.5f, dy = y - 15.5f;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                byte a = (byte)Mathf.Clamp(Mathf.RoundToInt((r - dist) * 255f), 0, 255);
                pixels[y * 32 + x] = new Color32(255, 255, 255, a);
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        _pingMapSprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 320f);
        return _pingMapSprite;
    }

    /// <summary>
    /// Generates an upward triangle. Rows 2..30 narrow from a half-width of 14.4 at the bottom to 0
    /// at the top, and rows outside that range are transparent. The tip points to +y, which
    /// MapMarker's rotation relies on. It uses 220 pixels per unit.
    /// </summary>
    static Sprite GetPingArrowSprite()
    {
        if (_pingMapArrow != null) return _pingMapArrow;
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        var pixels = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                float t = Mathf.InverseLerp(2f, 30f, y);
                if (t < 0f || t > 1f) { pixels[y * 32 + x] = new Color32(0, 0, 0, 0); continue; }
                float halfW = (1f - t) * 14.4f;
                float cx = 15.5f;
                float dx = Mathf.Abs(x - cx);
                byte a = dx <= halfW ? (byte)255 : (byte)0;
                pixels[y * 32 + x] = new Color32(255, 255, 255, a);
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        _pingMapArrow = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 220f);
        return _pingMapArrow;
    }
    

    // map dot follows the enemy, redder dot since enemies move around constantly
    private static void AttachEnemyMapMarker(PhysGrabObject physGrab)
    {
        // Any previous anchor is removed first, so re-pinging an enemy never stacks map dots. The
        // removal happens even when the marker setting is off.
        foreach (Transform child in physGrab.transform)
            if (child.name == "PingIt_EnemyMapAnchor")
                Destroy(child.gameObject);
        if (!cfgEnemyMapMarker.Value) return;
        var anchor = new GameObject("PingIt_EnemyMapAnchor");
        // Parented to the enemy object, so the map dot follows it. The red color is used both
        // inside the map view and when shown as an arrow at the rim.
        anchor.transform.SetParent(physGrab.transform, false);
        var mc = anchor.AddComponent<MapCustom>();
        mc.autoAdd = true;
        mc.color = Color.red;
        mc.sprite = GetDotSprite();
        var mm = anchor.AddComponent<MapMarker>();
        Color enemyRed = new Color(1f, 0.2f, 0.2f, 1f);
        mm.Init(mc, DurationFor(PingTarget.Enemy), enemyRed, enemyRed);
        Destroy(anchor, MaxDuration() + 5f);
    }
    
    // better size proxy for valuables sitting in cart/cube
    static void AttachValuableBoundsProxy(PhysGrabObject physGrab)
    {
        // Sizes the highlight from a RoomVolumeCheck on the object or its parents. It does nothing
        // when there is none or its size is zero.
        foreach (Transform child in physGrab.transform)
            if (child.name == "PingIt_BoundsProxy")
                Destroy(child.gameObject);
        var rvc = physGrab.GetComponentInChildren<RoomVolumeCheck>(true)
               ?? physGrab.GetComponentInParent<RoomVolumeCheck>();
        if (rvc == null || rvc.currentSize == Vector3.zero) return;
        Vector3 worldCenter = rvc.transform.TransformPoint(rvc.CheckPosition);
        // The local check size is scaled by the lossy scale of its transform to get a world size.
        Vector3 worldSize   = Vector3.Scale(rvc.currentSize, rvc.transform.lossyScale);
        BuildBoundsProxy(physGrab, worldCenter, worldSize);
    }

    // gives the highlight a box sized and centered to the enemy
    static void AttachBoundsProxy(PhysGrabObject physGrab)
    {
        // Tries sources in order: the enemy's RoomVolumeCheck (unless skip-listed), then the union
        // of skinned mesh bounds, then mesh renderers that pass IsUsableBounds, then any mesh
        // within 3m horizontally of the pivot. The result is capped at 3.5m on each axis.
        foreach (Transform child in physGrab.transform)
            if (child.name == "PingIt_BoundsProxy")
                Destroy(child.gameObject);
        var ep = physGrab.GetComponentInParent<EnemyParent>();
        if (ep == null) return;
        if (!_skipRoomVolume.Contains(ep.enemyName))
        {
            var rvc = ep.GetComponentInChildren<RoomVolumeCheck>(true);
            if (rvc != null && rvc.currentSize != Vector3.zero)
            {
                Vector3 worldCenter = rvc.transform.TransformPoint(rvc.CheckPosition);
                Vector3 worldSize   = Vector3.Scale(rvc.currentSize, rvc.transform.lossyScale);
                BuildBoundsProxy(physGrab, worldCenter, worldSize);
                return;
            }
        }
        bool any = false;
        Bounds full = default;
        // Inactive skinned meshes are included, and zero-size bounds are skipped so they do not
        // pull the union toward the origin.
        foreach (var smr in ep.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr.bounds.size == Vector3.zero) continue;
            if (!any) { full = smr.bounds; any = true; } else full.Encapsulate(smr.bounds);
        }
        if (any && full.size != Vector3.zero)
        {
            BuildBoundsProxy(physGrab, full.center, full.size);
            return;
        }
        // no skinned mesh, filter out weapons/props by proximity and shape/pivot checks
        Vector3 pivot = physGrab.transform.position;
        foreach (var mr in ep.GetComponentsInChildren<MeshRenderer>())
        {
            // Children of the pinged object are skipped, which keeps earlier proxies and anchors
            // out of the union.
            if (mr.transform.IsChildOf(physGrab.transform)) continue;
            if (!IsUsableBounds(mr.bounds, pivot)) continue;
            if (!any) { full = mr.bounds; any = true; } else full.Encapsulate(mr.bounds);
        }
        if (!any)
        {
            // nothing survived the filters, just take meshes near the pivot
            foreach (var mr in ep.GetComponentsInChildren<MeshRenderer>())
            {
                if (mr.transform.IsChildOf(physGrab.transform)) continue;
                var b = mr.bounds;
                if (b.size == Vector3.zero) continue;
                float dxp = b.center.x - pivot.x, dzp = b.center.z - pivot.z;
                if (dxp * dxp + dzp * dzp > 3f * 3f) continue;
                if (!any) { full = b; any = true; } else full.Encapsulate(b);
            }
        }
        if (!any || full.size == Vector3.zero) return;
        // Each axis is capped separately around the same center. For example, 5×2×1 becomes
        // 3.5×2×1.
        const float cap = 3.5f;
        var sz = full.size;
        if (sz.x > cap || sz.y > cap || sz.z > cap)
            full = new Bounds(full.center, new Vector3(Mathf.Min(sz.x, cap), Mathf.Min(sz.y, cap), Mathf.Min(sz.z, cap)));
        BuildBoundsProxy(physGrab, full.center, full.size);
    }

    /// <summary>
    /// Accepts bounds that are non-empty and under 5m on their longest side. The shortest side must
    /// be at least 0.2 of the longest, so 2×0.2×0.2 is rejected. The center must lie from 0.3m
    /// below to 4m above the pivot and within 3m of it horizontally.
    /// </summary>
    static bool IsUsableBounds(Bounds b, Vector3 pivot)
    {
        if (b.size == Vector3.zero) return false;
        float smin = Mathf.Min(b.size.x, b.size.y, b.size.z);
        float smax = Mathf.Max(b.size.x, b.size.y, b.size.z);
        if (smax <= 0f || smax >= 5f) return false;         // empty / too big
        if (smin / smax < 0.2f) return false;               // weapon-shaped (long & thin)
        if (b.center.y < pivot.y - 0.3f || b.center.y > pivot.y + 4f) return false;
        float dx = b.center.x - pivot.x, dz = b.center.z - pivot.z;
        return dx * dx + dz * dz <= 3f * 3f;                // stray props further out
    }

    /// <summary>
    /// Places a world-aligned invisible cube at the given center. Its local scale is divided by the
    /// parent's lossy scale so the world size comes out as asked. With parent scale 2 and world
    /// size 1, the local scale is 0.5. An axis with zero parent scale is left undivided.
    /// </summary>
    static void BuildBoundsProxy(PhysGrabObject physGrab, Vector3 worldCenter, Vector3 worldSize)
    {
        var proxy = new GameObject("PingIt_BoundsProxy");
        proxy.transform.SetParent(physGrab.transform);
        proxy.transform.position = worldCenter;
        proxy.transform.rotation = Quaternion.identity; // world-aligned: Bounds is always axis-aligned, never rotated
        var pivotScale = physGrab.transform.lossyScale;
        proxy.transform.localScale = new Vector3(
            pivotScale.x != 0f ? worldSize.x / pivotScale.x : worldSize.x,
            pivotScale.y != 0f ? worldSize.y / pivotScale.y : worldSize.y,
            pivotScale.z != 0f ? worldSize.z / pivotScale.z : worldSize.z);
        proxy.AddComponent<MeshFilter>().mesh = GetCubeMesh();
        proxy.AddComponent<MeshRenderer>().sharedMaterials = Array.Empty<Material>();
        Destroy(proxy, MaxDuration() + 5f);
    }

    /// <summary>
    /// Borrows the shared mesh of a built-in cube primitive once, then destroys the temporary
    /// GameObject and keeps the mesh reference for later calls.
    /// </summary>
    internal static Mesh GetCubeMesh()
    {
        if (_cubeMesh != null) return _cubeMesh;
        var src = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _cubeMesh = src.GetComponent<MeshFilter>().sharedMesh;
        Destroy(src);
        return _cubeMesh;
    }

    internal static Mesh _cubeMesh;

    /// <summary>
    /// The first call scans every loaded assembly for the behaviour type and caches its petsLeft
    /// field. Later calls just look for that component on the object, and return null if the type
    /// was never found.
    /// </summary>
    static MonoBehaviour GetGenesisBehaviour(PhysGrabObject pg)
    {
        if (!_genesisMODchecked)
        {
            _genesisMODchecked = true;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType("GenesisHealBehaviour");
                if (t == null) continue;
                _genesisField = t.GetField("petsLeft", BindingFlags.Public | BindingFlags.Instance);
                break;
            }
        }
        if (_genesisField == null) return null;
        return pg.GetComponent(_genesisField.DeclaringType) as MonoBehaviour;
    }

    /// <summary>
    /// Reads the boxed field as an int, giving 0 when the field is missing or null.
    /// </summary>
    static int GetPetsLeft(MonoBehaviour genesis) =>
        _genesisField != null ? (int)(_genesisField.GetValue(genesis) ?? 0) : 0;

    /// <summary>
    /// Null-safe on the config entry, so it can be called before Awake binds the settings.
    /// </summary>
    internal static void DebugLog(string msg)
    {
        if (cfgDebugLogging?.Value ?? false) Logger.LogDebug(msg);
    }

    internal static bool ConsumePingPress()
    {
        return Input.GetKeyDown(PingKeyToCode(cfgPingKey.Value));
    }
    /// <summary>
    /// Unity numbers mouse buttons from zero, so the fourth and fifth buttons are Mouse3 and
    /// Mouse4. Unknown values fall back to the middle button.
    /// </summary>
    static KeyCode PingKeyToCode(PingKey k) => k switch
    {
        PingKey.MiddleMouse  => KeyCode.Mouse2,
        PingKey.Mouse4       => KeyCode.Mouse3,
        PingKey.Mouse5       => KeyCode.Mouse4,
        PingKey.LeftAlt      => KeyCode.LeftAlt,
        PingKey.E            => KeyCode.E,
        PingKey.Q            => KeyCode.Q,
        PingKey.R            => KeyCode.R,
        PingKey.F            => KeyCode.F,
        PingKey.V            => KeyCode.V,
        _ => KeyCode.Mouse2,
    };

    // so player's names display above death heads in the indicator
    internal static string GetDeathHeadName(PlayerDeathHead dh) =>
        dh.playerAvatar != null ? dh.playerAvatar.playerName : "Unknown";
    internal static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
    /// <summary>
    /// Carts share the Item duration. Valuables and any unlisted type use the Valuable duration.
    /// </summary>
    internal static float DurationFor(PingTarget type) => type switch
    {
        PingTarget.Enemy    => cfgDurEnemy.Value,
        PingTarget.Location => cfgDurLocation.Value,
        PingTarget.Cosmetic => cfgDurCosmetic.Value,
        PingTarget.Item     => cfgDurItem.Value,
        PingTarget.Cart     => cfgDurItem.Value,
        _                   => cfgDurValuable.Value,
    };
    /// <summary>
    /// The longest of the five durations. Destroy timers add 5 seconds to it so temporary objects
    /// outlive any ping.
    /// </summary>
    internal static float MaxDuration() => Mathf.Max(Mathf.Max(cfgDurValuable.Value, cfgDurItem.Value), Mathf.Max(cfgDurEnemy.Value, cfgDurLocation.Value), cfgDurCosmetic.Value);

    static bool _sharedUpgradesMODchecked;
    static bool _sharedUpgradesMOD;
    /// <summary>
    /// Checks the plugin registry once and caches the answer for the rest of the session.
    /// </summary>
    internal static bool HasSharedUpgradesPlus()
    {
        if (!_sharedUpgradesMODchecked)
        {
            _sharedUpgradesMODchecked = true;
            _sharedUpgradesMOD = Chainloader.PluginInfos.ContainsKey("Vippy.SharedUpgradesPlus");
        }
        return _sharedUpgradesMOD;
    }

    const string PHOTON_FLAG = "PingIt"; // only player setting is put here
    const string ROOMPROP_PA = "pingit_pa_upgrade"; // host only thing
    const string ROOMPROP_PI = "pingit_pi_upgrade";

    /// <summary>
    /// Set once the version flag has been written. Nothing in this class resets it.
    /// </summary>
    static bool _photonFlagSet;
    static Photon.Realtime.Room _lastSyncedRoom;
    static bool _lastSyncedPA, _lastSyncedPI;

    /// <summary>
    /// Advertises this plugin's version in the local player's custom properties. HostIsVanilla
    /// reads that property from the master to see whether the host has it.
    /// </summary>
    static void EnsurePhotonFlag()
    {
        if (_photonFlagSet) return;
        if (!PhotonNetwork.IsConnected || PhotonNetwork.LocalPlayer == null) return;
        _photonFlagSet = true;
        PhotonNetwork.LocalPlayer.SetCustomProperties(
            new ExitGames.Client.Photon.Hashtable { [PHOTON_FLAG] = PLUGIN_VERSION });
    }

    /// <summary>
    /// Only the master client writes the two upgrade toggles to the room. They are rewritten when
    /// the room object changes or when either local setting changes, so a toggle edited mid-session
    /// spreads without a write every frame.
    /// </summary>
    private static void TryPushUpgradeRoomProps()
    {
        if (!PhotonNetwork.IsConnectedAndReady) return;
        if (!PhotonNetwork.InRoom) return;
        if (!PhotonNetwork.IsMasterClient) return;
        Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
        if (room == null) return;
        bool pa = cfgPingAnywhereUpgrade.Value, pi = cfgPingInfoUpgrade.Value;
        if (ReferenceEquals(room, _lastSyncedRoom) && pa == _lastSyncedPA && pi == _lastSyncedPI)
            return;
        _lastSyncedRoom = room; _lastSyncedPA = pa; _lastSyncedPI = pi;
        room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
        {
            [ROOMPROP_PA] = pa, [ROOMPROP_PI] = pi,
        });
    }

    /// <summary>
    /// True only for a non-master client whose master has no version flag. The host itself, and
    /// anyone not in a room, gets false.
    /// </summary>
    static bool HostIsVanilla()
    {
        EnsurePhotonFlag();
        if (!PhotonNetwork.InRoom) return false;
        if (PhotonNetwork.IsMasterClient) return false;
        Player m = PhotonNetwork.MasterClient;
        return m != null && !m.CustomProperties.ContainsKey(PHOTON_FLAG);
    }

    /// <summary>
    /// A bool room property set by the host wins. Without one, the local config value is used.
    /// </summary>
    static bool ResolveUpgradeToggle(string key, ConfigEntry<bool> localCfg)
    {
        Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
        if (room != null && room.CustomProperties != null
            && room.CustomProperties.TryGetValue(key, out object v) && v is bool b)
            return b;
        return localCfg.Value;
    }

    /// <summary>
    /// Returns 1, meaning owned, when the host lacks the plugin or the host has turned the upgrade
    /// off. Otherwise it returns the player's real upgrade level, or -1 if the upgrade or local
    /// player is missing. Callers compare against 0, so -1 denies the feature.
    /// </summary>
    static int GetUpgradeLevel(string upgradeId, PlayerUpgrade repoPU)
    {
        if (HostIsVanilla()) return 1;
        if (upgradeId == "PingAnywhere" &&
            !ResolveUpgradeToggle(ROOMPROP_PA, cfgPingAnywhereUpgrade))
            return 1;
        if (upgradeId == "PingInfo" &&
            !ResolveUpgradeToggle(ROOMPROP_PI, cfgPingInfoUpgrade))
            return 1;
        if (repoPU != null && _localPlayer != null)
            return repoPU.GetLevel(_localPlayer);
        return -1;
    }

    internal static bool LocalHasPingInfo()
    {
        return GetUpgradeLevel("PingInfo", _pingInfoUpgrade) > 0;
    }

    /// <summary>
    /// Only the position is sent. Receivers cancel the sender's ping nearest to that point within
    /// 5m.
    /// </summary>
    static void SendCancel(Vector3 p)
    {
        PingEvent?.RaiseEvent(
            new float[] { p.x, p.y, p.z, (float)PingWire.Cancel },
            NetEvents.RaiseOthers, SendOptions.SendReliable);
    }

    /// <summary>
    /// Starts far in the past, so the first press is never on cooldown.
    /// </summary>
    static float _lastPing = -999f;

    /// <summary>
    /// Shared hit buffer for Aim and PiercingRaycast. Hits beyond 32 are dropped. Aim finishes
    /// reading it before it calls LOSClear, which refills it.
    /// </summary>
    static readonly RaycastHit[] _pierceHits = new RaycastHit[32];
    // piercing/aloned raycast used for cursor scan, ping cast, LOS check,map markers
    static readonly Comparer<RaycastHit> _byDistance = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
    /// <summary>
    /// Position is what gets sent in the packet. EnemyRb is filled only for enemy results.
    /// </summary>
    internal struct LookResult { public PingTarget Type; public PhysGrabObject PhysGrab; public EnemyRigidbody EnemyRb; public Vector3 Position; }

    // player layer masked out so our own corpse and body parts never block marker raycasts,
    // RoomVolume excluded too since extraction points carry it and threw off the throw line distance
    static readonly int _pierceMask = Physics.DefaultRaycastLayers
        & ~LayerMask.GetMask("RoomVolume", "Player");

    // background valuables/items come from list search first
    // death heads + enemies still need the ray since they live outside the valuable list so we cap
    // the ray at the list best distance to skip far-off work
    internal static LookResult Aim(Camera cam, float range)
    {
        // Scores candidates by the squared perpendicular distance from the view ray, using |dir ×
        // offset|² with dir a unit vector. Valuables and items start at 1, so only targets within
        // 1m of the ray count. A target 10m ahead and 0.5m to the side scores 0.25.
        Vector3 camPos = cam.transform.position;
        Vector3 dir = cam.transform.forward;
        float maxSqDist = range * range;

        PhysGrabObject bestVPhysGrab = null;
        PhysGrabObject bestIPhysGrab = null;
        PhysGrabObject bestCPhysGrab = null;
        PhysGrabObject bestTVPhysGrab = null;
        PhysGrabObject bestEPhysGrab = null;
        EnemyRigidbody bestERb = null;
        float bestV = 1f, bestI = 1f;
        float bestC = float.MaxValue;
        float bestE = float.MaxValue;
        Vector3 bestVCenter = default;
        Vector3 bestICenter = default;
        Vector3 bestCCenter = default;
        Vector3 bestECenter = default;
        var valuables = ValuableDirector.instance?.valuableList;
        if (valuables != null)
            foreach (var vo in valuables)
            {
                if (vo == null) continue;
                var pg = vo.physGrabObject ?? GetPhysGrab(vo);
                if (pg == null) continue;

                var detector = pg.GetComponent<PhysGrabObjectImpactDetector>();

                if (detector != null && detector.inCart) continue; // would count items left behind, useless

                Vector3 c = GetCenter(pg);

                Vector3 td = c - camPos; // offset from cam to target

                // Targets beyond range or behind the camera are ignored.
                if (td.sqrMagnitude > maxSqDist || Vector3.Dot(dir, td) < 0f) continue;

                float v = Vector3.Cross(dir, td).sqrMagnitude; // distance from ray

                if (v >= bestV) continue;

                bestV = v; bestVPhysGrab = pg; bestVCenter = c; // this is basically it.
            }
        // dead head proxies are cached in DeathHeadTracker so we dont have to scan
        foreach (var dh in _deathHeads)
        {
            if (dh == null) continue;
            // The local player's own death head is never a candidate.
            if (dh.playerAvatar == _localPlayer) continue;
            Vector3 c = dh.transform.position;
            Vector3 td = c - camPos;
            if (td.sqrMagnitude > maxSqDist || Vector3.Dot(dir, td) < 0f) continue;
            float v = Vector3.Cross(dir, td).sqrMagnitude; // distance from ray
            if (v >= bestV) continue;
            var pg = dh.GetComponent<PhysGrabObject>();
            if (pg == null)
            {
                // A temporary PhysGrabObject is added so the highlight has a target. It is removed
                // after the longest ping.
                pg = dh.gameObject.AddComponent<PhysGrabObject>();
                Destroy(pg, MaxDuration() + 5f);
            }
            bestV = v; bestVPhysGrab = pg; bestVCenter = GetCenter(pg);
        }
        var spawnedItems = ItemManager.instance?.spawnedItems;
        if (spawnedItems != null)
            foreach (var ia in spawnedItems)
            {
                if (ia == null) continue;
                var pg = ia.physGrabObject ?? GetPhysGrab(ia);
                if (pg == null) continue;
                Vector3 c = GetCenter(pg);
                Vector3 td = c - camPos;
                if (td.sqrMagnitude > maxSqDist || Vector3.Dot(dir, td) < 0f) continue;
                float v = Vector3.Cross(dir, td).sqrMagnitude;
                if (v >= bestI) continue;
                bestI = v; bestIPhysGrab = pg; bestICenter = c;
            }

        // Walks the hits nearest first. Navmesh colliders are skipped. The first enemy or cosmetic
        // ends the walk. Grabbable objects are noted, with only the first one kept, and passed
        // through. Any other collider, such as a wall, stops the walk.
        int pierceCount = Physics.RaycastNonAlloc(camPos, dir, _pierceHits, range, _pierceMask, QueryTriggerInteraction.Ignore);
        if (pierceCount > 0)
        {
            Array.Sort(_pierceHits, 0, pierceCount, _byDistance);
            for (int i = 0; i < pierceCount; i++)
            {
                var col = _pierceHits[i].collider;
                if (col.name.IndexOf("navmesh", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var ep = col.GetComponentInParent<EnemyParent>();
                if (ep != null)
                {
                    var en = ep.Enemy;
                    var erb = en != null ? en.Rigidbody : null;
                    if (erb != null)
                    {
                        var rb = erb.rb;
                        // The rigidbody center is used while the body's object is active.
                        // Otherwise the follow target raised by yOffset is used.
                        Vector3 ecenter = rb != null && erb.gameObject.activeSelf
                            ? rb.worldCenterOfMass
                            : erb.followTarget.position + Vector3.up * erb.yOffset;
                        var pg = erb.GetComponent<PhysGrabObject>();
                        if (pg == null)
                        {
                            pg = erb.gameObject.AddComponent<PhysGrabObject>();
                            Destroy(pg, MaxDuration() + 5f);
                        }
                        // The score comes from the hit point, which lies on the ray, so it is
                        // close to zero. An enemy hit therefore almost always wins the score
                        // comparisons below.
                        Vector3 tc = _pierceHits[i].point - camPos;
                        bestE = Vector3.Cross(dir, tc).sqrMagnitude;
                        bestEPhysGrab = pg; bestERb = erb; bestECenter = ecenter;
                    }
                    break;
                }
                var cos = col.GetComponentInParent<CosmeticWorldObject>();
                if (cos != null)
                {
                    var pg = GetPhysGrab(cos);
                    if (pg != null)
                    {
                        Vector3 ccenter = GetCenter(pg);
                        Vector3 tc = _pierceHits[i].point - camPos;
                        bestC = Vector3.Cross(dir, tc).sqrMagnitude;
                        bestCPhysGrab = pg; bestCCenter = ccenter;
                    }
                    break;
                }
                var pg2 = col.GetComponentInParent<PhysGrabObject>();
                if (pg2 != null)
                {
                    if (bestTVPhysGrab == null) bestTVPhysGrab = pg2;
                    continue;
                }
                break;
            }
        }

        // Returns None when nothing was found at all. Update treats that as a location ping.
        if (bestVPhysGrab == null && bestIPhysGrab == null && bestEPhysGrab == null && bestCPhysGrab == null)
            return new LookResult { Type = PingTarget.None };
        // Item beats valuable on a tie. An item that carries a PhysGrabCart becomes a Cart.
        bool valueIsItem = bestIPhysGrab != null && (bestVPhysGrab == null || bestI <= bestV);
        var type = valueIsItem ? PingTarget.Item : PingTarget.Valuable;
        if (type == PingTarget.Item && bestIPhysGrab != null
            && bestIPhysGrab.GetComponent<PhysGrabCart>() != null)
            type = PingTarget.Cart;
        var bestPg = valueIsItem ? bestIPhysGrab : bestVPhysGrab;
        var bestPos = valueIsItem ? bestICenter : bestVCenter;
        float bestValDist = valueIsItem ? bestI : bestV;
        if (bestTVPhysGrab != null && bestPg != bestTVPhysGrab)
        {
            Vector3 tvCenter = GetCenter(bestTVPhysGrab);
            Vector3 tvTd = tvCenter - camPos;
            if (tvTd.sqrMagnitude <= maxSqDist && Vector3.Dot(dir, tvTd) >= 0f)
            {
                // The first grabbable object hit by the ray replaces the list winner if its score
                // is below 1.5× the winner's score. It is only used when it is a valuable or an
                // item.
                float tvDist = Vector3.Cross(dir, tvTd).sqrMagnitude;
                if (tvDist < bestValDist * 1.5f) // threshold lets anything else on the pg win at its own distance
                {
                    var tvVo = bestTVPhysGrab.GetComponent<ValuableObject>();
                    var tvIa = bestTVPhysGrab.GetComponent<ItemAttributes>();
                    if (tvVo != null) { type = PingTarget.Valuable; bestPg = bestTVPhysGrab; bestPos = tvCenter; bestValDist = tvDist; }
                    else if (tvIa != null)
                    {
                        type = bestTVPhysGrab.GetComponent<PhysGrabCart>() != null
                            ? PingTarget.Cart : PingTarget.Item;
                        bestPg = bestTVPhysGrab; bestPos = tvCenter; bestValDist = tvDist;
                    }
                }
            }
        }
        // A cosmetic wins only with a strictly smaller score than the current pick, or when there
        // is no other pick.
        if (bestCPhysGrab != null && (bestPg == null || bestC < bestValDist))
        {
            type = PingTarget.Cosmetic;
            bestPg = bestCPhysGrab;
            bestPos = bestCCenter;
            bestValDist = bestC;
        }
        // no enemy when the carted one wins, cast position is too iffy for carrying enemy
        bool enemyIsCandidate = bestEPhysGrab != null && type != PingTarget.Cart
            && (bestPg == null || bestE < bestValDist);
        // An enemy wins over anything closer to the ray, except a cart, in which case the cart is
        // kept.
        if (enemyIsCandidate)
            return new LookResult { Type = PingTarget.Enemy, PhysGrab = bestEPhysGrab, EnemyRb = bestERb, Position = bestECenter };
        if (bestPg != null)
        {
            // Cosmetics skip the line-of-sight test. For any other pick, a blocked view falls back
            // to the enemy if one was hit, or else to None.
            if (type != PingTarget.Cosmetic && !LOSClear(camPos, bestPos, bestPg.transform))
            {
                if (bestEPhysGrab != null)
                    return new LookResult { Type = PingTarget.Enemy, PhysGrab = bestEPhysGrab, EnemyRb = bestERb, Position = bestECenter };
                return new LookResult { Type = PingTarget.None };
            }
            return new LookResult { Type = type, PhysGrab = bestPg, Position = bestPos };
        }
        return new LookResult { Type = PingTarget.Enemy, PhysGrab = bestEPhysGrab, EnemyRb = bestERb, Position = bestECenter };
    }

    // cartable bateries and stuff in a wheeler live roots
    // a plain LOS raycast would stop at the those barrels's collider

    static bool LOSClear(Vector3 from, Vector3 to, Transform root)
    {
        // Casts to 0.1m short of the target. The view counts as clear when nothing blocks it, when
        // the blocker is inside the target's own hierarchy (or contains it), or when the hit lands
        // within 0.3m of the target. Otherwise the result depends on whether the ray passed
        // through an open hinge.
        Vector3 dir = to - from;
        if (!PiercingRaycast(from, dir.normalized, dir.magnitude - 0.1f, out RaycastHit h, out bool passed)) return true;
        var hitTf = h.collider.transform;
        if (root != null && (hitTf.IsChildOf(root) || root.IsChildOf(hitTf))) return true;
        if ((h.point - to).sqrMagnitude < 0.09f) return true; // 0.3m of target
        return passed;
    }

    // phyGrap hinge otherwise the ping line ends at the hinge faceplate.

    internal static bool PiercingRaycast(Vector3 origin, Vector3 dir, float range, out RaycastHit result)
        => PiercingRaycast(origin, dir, range, out result, out _);

    /// <summary>
    /// Returns the nearest hit that counts as solid. Navmesh colliders are ignored, and grabbable
    /// objects are passed through unless they carry a closed hinge. Open hinges are passed through
    /// and reported in passedHinge.
    /// </summary>
    internal static bool PiercingRaycast(Vector3 origin, Vector3 dir, float range, out RaycastHit result, out bool passedHinge)
    {
        passedHinge = false;
        int count = Physics.RaycastNonAlloc(origin, dir, _pierceHits, range, _pierceMask, QueryTriggerInteraction.Ignore);
        if (count == 0) { result = default; return false; }
        Array.Sort(_pierceHits, 0, count, _byDistance);
        for (int i = 0; i < count; i++)
        {
            var col = _pierceHits[i].collider;
            if (col.name.IndexOf("navmesh", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            var owner = col.GetComponentInParent<PhysGrabObject>(); // double checked hinge is part of phyGrap, keeps flow simpler
            if (owner != null)
            {
                var ownerHinge = owner.GetComponent<PhysGrabHinge>();
                if (ownerHinge != null && ownerHinge.closed) { result = _pierceHits[i]; return true; }
                if (ownerHinge != null) passedHinge = true;
                continue;
            }
            var hinge = col.GetComponentInParent<PhysGrabHinge>();
            if (hinge != null) { if (hinge.closed) { result = _pierceHits[i]; return true; } passedHinge = true; continue; }
            result = _pierceHits[i];
            return true;
        }
        result = default;
        return false;
    }

    // LIST SEARCH
    // valjuable search isolated
    static ValuableObject FindClosestValuable(Vector3 pos, float maxSqDist)
    {
        // Uses the object's center when it has one, otherwise the transform position. The
        // comparison is strict, so a valuable exactly at the limit is not chosen.
        var valuables = ValuableDirector.instance?.valuableList;
        if (valuables == null) return null;
        ValuableObject best = null;
        float bestSq = maxSqDist;
        foreach (var vo in valuables)
        {
            if (vo == null) continue;
            var pg = vo.physGrabObject;
            Vector3 c = pg != null ? GetCenter(pg) : vo.transform.position;
            float sq = (c - pos).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = vo; }
        }
        return best;
    }

    /// <summary>
    /// Nearest death head strictly inside the squared limit, or null.
    /// </summary>
    static PlayerDeathHead FindClosestDeathHead(Vector3 pos, float maxSqDist)
    {
        PlayerDeathHead best = null;
        float bestSq = maxSqDist;
        for (int i = 0; i < _deathHeads.Count; i++)
        {
            var dh = _deathHeads[i];
            if (dh == null) continue;
            float sq = (dh.transform.position - pos).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = dh; }
        }
        return best;
    }

    /// <summary>
    /// Same search as for valuables, over the item manager's spawned items.
    /// </summary>
    static ItemAttributes FindClosestItem(Vector3 pos, float sqRange)
    {
        var items = ItemManager.instance?.spawnedItems;
        if (items == null) return null;
        ItemAttributes best = null;
        float bestSq = sqRange;
        for (int i = 0; i < items.Count; i++)
        {
            var ia = items[i];
            if (ia == null) continue;
            var pg = ia.physGrabObject;
            float sq = ((pg != null ? GetCenter(pg) : ia.transform.position) - pos).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = ia; }
        }
        return best;
    }

    /// <summary>
    /// Searches the cached cosmetics. If nothing matches, it refills the cache once and searches
    /// again. The refill call passes true, so the recursion goes at most one level deep.
    /// </summary>
    static CosmeticWorldObject FindClosestCosmetic(Vector3 pos, float maxSqDist, bool refill = false)
    {
        // The cache is refilled when it was never filled or its first entry has been destroyed,
        // and when nothing in it matches, as it may be empty or cosmetics may spawn later.
        if (refill || _cosmeticCache == null || (_cosmeticCache.Length > 0 && _cosmeticCache[0] == null))
            _cosmeticCache = UnityEngine.Object.FindObjectsOfType<CosmeticWorldObject>();
        CosmeticWorldObject best = null;
        float bestSq = maxSqDist;
        foreach (var cos in _cosmeticCache)
        {
            if (cos == null) continue;
            float sq = (cos.transform.position - pos).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = cos; }
        }
        return best == null && !refill ? FindClosestCosmetic(pos, maxSqDist, true) : best;
    }

    // refilled whenever the level changes and the cached objects are gone
    static CosmeticWorldObject[] _cosmeticCache;
    /// <summary>
    /// Only enemies whose rigidbody object is active are considered, and distance is measured to
    /// the follow target.
    /// </summary>
    static EnemyRigidbody FindClosestEnemyRigidbody(Vector3 pos, float maxSqDist)
    {
        if (EnemyDirector.instance == null) return null;
        var list = EnemyDirector.instance.enemiesSpawned;
        if (list.Count == 0) return null;
        EnemyRigidbody best = null;
        float bestSq = maxSqDist;
        // using followTarget to locate enemies because Position tracks centerPoint,
        // not physics body, which made highlight dive toward the ground.
        foreach (var ep in list)
        {
            if (ep == null) continue;
            var enemy = ep.Enemy;
            if (enemy == null) continue;
            var erb = enemy.Rigidbody;
            if (erb == null || !erb.gameObject.activeSelf) continue;
            float sq = (erb.followTarget.position - pos).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = erb; }
        }
        return best;
    }

    /// <summary>
    /// Handles a packet from another client. It needs at least four floats and reads the kind from
    /// slot 3. Cancel and Location are handled straight from the position, while the other kinds
    /// are matched to the nearest fitting object near the sent point and highlighted under the
    /// sender's actor number.
    /// </summary>
    private static void RemotePing(EventData evt)
    {
        if (!(evt.CustomData is float[] a) || a.Length < 4) return;
        var worldPos = new Vector3(a[0], a[1], a[2]);
        var wire = (PingWire)(int)a[3];
        if (wire == PingWire.Cancel)
        {
            // The 5m radius matches SendCancel, which sends the cancelled ping's center point.
            CancelNear(evt.Sender, worldPos, 5f);
            return;
        }
        if (wire == PingWire.Location)
        {
            PingAtPos(worldPos, evt.Sender);
            return;
        }
        if (wire == PingWire.Enemy)
        {
            EnemyRigidbody target = null;
            // trust the sender's view id, Position can land elsewhere on big enemies
            // and pings nothing nearby, proximity scan is a fallback for any enemy missing
            if (a.Length >= 5)
            {
                // The view id in slot 4 identifies the exact enemy. If it does not resolve to an
                // EnemyParent, the nearest active enemy within 15m is used instead.
                var senderView = PhotonView.Find((int)a[4]);
                var senderEnemy = senderView?.GetComponent<EnemyParent>();
                var enemy = senderEnemy != null ? senderEnemy.Enemy : null;
                if (enemy != null) target = enemy.Rigidbody;
            }
            if (target == null) target = FindClosestEnemyRigidbody(worldPos, 15f * 15f);
            if (target == null) return;
            var pg = target.GetComponent<PhysGrabObject>();
            if (pg == null) // not all enemies have one, add it so the highlight has a target
            {
                pg = target.gameObject.AddComponent<PhysGrabObject>();
                UnityEngine.Object.Destroy(pg, MaxDuration() + 5f);
            }
            Spawn(pg, PingTarget.Enemy, sender: evt.Sender);
            return;
        }
        if (wire == PingWire.Item || wire == PingWire.Cart)
        {
            // Items and carts are matched within 5m. The sent kind decides whether the highlight
            // is styled as item or cart.
            var ia = FindClosestItem(worldPos, 5f * 5f);
            if (ia == null) return;
            var pg = ia.physGrabObject ?? GetPhysGrab(ia);
            var type = wire == PingWire.Cart ? PingTarget.Cart : PingTarget.Item;
            Spawn(pg, type, sender: evt.Sender);
            return;
        }
        if (wire == PingWire.Cosmetic)
        {
            var cos = FindClosestCosmetic(worldPos, 5f * 5f);
            if (cos == null) return;
            var pg = GetPhysGrab(cos);
            Spawn(pg, PingTarget.Cosmetic, sender: evt.Sender);
            return;
        }
        // valuable branch, search list valuables then dead heads finally proxying dead heads
        var vo = FindClosestValuable(worldPos, 5f * 5f);
        if (vo != null)
        {
            Spawn(vo.physGrabObject ?? GetPhysGrab(vo), PingTarget.Valuable, sender: evt.Sender);
            return;
        }
        var dh = FindClosestDeathHead(worldPos, 5f * 5f);
        if (dh == null) return;
        var dhpg = dh.GetComponent<PhysGrabObject>() ?? AddDeathHeadProxy(dh);
        Spawn(dhpg, PingTarget.Valuable, sender: evt.Sender);
    }

    /// <summary>
    /// Adds a temporary PhysGrabObject to a death head so it can hold a highlight, and removes it
    /// after the longest duration plus 5 seconds.
    /// </summary>
    private static PhysGrabObject AddDeathHeadProxy(PlayerDeathHead dh)
    {
        var pg = dh.gameObject.AddComponent<PhysGrabObject>();
        // temporary pg, removed again after the longest ping
        UnityEngine.Object.Destroy(pg, MaxDuration() + 5f);
        return pg;
    }

    /// <summary>
    /// Sets up state in order. The logger comes first because LoadBundle and DebugLog use it, then
    /// config, prefabs, upgrades and the local player, then the network event and patches. Failed
    /// upgrade registration is swallowed and leaves the field null.
    /// </summary>
    void Awake()
    {
        Logger = base.Logger;
        cfgPingKey = Config.Bind("Ping", "Ping Key", PingKey.MiddleMouse, "Key or mouse button to ping with.");
        cfgRange = Config.Bind("Ping", "Range", 20f, new ConfigDescription("How far away you can ping stuff.", new AcceptableValueRange<float>(1f, 60f)));
        cfgCooldown = Config.Bind("Ping", "Cooldown", 0.5f, new ConfigDescription("Seconds between pings.", new AcceptableValueRange<float>(0f, 5f)));
        cfgCancelPings = Config.Bind("Ping", "Cancel Pings", true, "Ping your own ping again to take it back. Off = re-pinging just refreshes it.");
        cfgMaxLocationPings = Config.Bind("Ping", "Max Location Pings", 3, new ConfigDescription("Location pings each player can have up at once on your screen, oldest goes first.", new AcceptableValueRange<int>(1, 10)));
        cfgShowSender = Config.Bind("Labels", "Show Sender", true, "Show who pinged it under the name.");
        cfgTextSize = Config.Bind("Labels", "Text Size", 0.85f, new ConfigDescription("Size of the ping info text.", new AcceptableValueRange<float>(0.5f, 3f)));
        cfgDurValuable = Config.Bind("Duration", "Valuable", 15f, new ConfigDescription("Seconds a valuable (or dead head) stays pinged.", new AcceptableValueRange<float>(1f, 50f)));
        cfgDurItem = Config.Bind("Duration", "Item", 15f, new ConfigDescription("Items and carts.", new AcceptableValueRange<float>(1f, 50f)));
        cfgDurEnemy = Config.Bind("Duration", "Enemy", 15f, new ConfigDescription("Enemies.", new AcceptableValueRange<float>(1f, 50f)));
        cfgDurLocation = Config.Bind("Duration", "Location", 15f, new ConfigDescription("Ping Anywhere spots.", new AcceptableValueRange<float>(1f, 50f)));
        cfgDurCosmetic = Config.Bind("Duration", "Cosmetic", 15f, new ConfigDescription("Cosmetic boxes.", new AcceptableValueRange<float>(1f, 50f)));
        cfgLocationMapMarker = Config.Bind("Map", "Location Marker", true, "Pulsing dot on the map for location pings.");
        cfgEnemyMapMarker = Config.Bind("Map", "Enemy Marker", true, "Red dot on the map that follows pinged enemies.");
        cfgPingAnywhereUpgrade = Config.Bind("Upgrades", "Ping Anywhere Upgrade", true, "Turn off to make Ping Anywhere free for everyone and pull it from the shop. Host's setting wins.");
        cfgPingInfoUpgrade = Config.Bind("Upgrades", "Ping Info Upgrade", true, "Same as above but for Ping Info.");
        cfgDebugLogging = Config.Bind("Debug", "Debug Logging", false, "Dumps extra info into the BepInEx console. Turn on if something's broken.");
        LoadBundle();
        try { _pingAnywhereUpgrade = REPOLib.Modules.Upgrades.RegisterUpgrade("PingAnywhere", null, null, null); } catch { }
        try { _pingInfoUpgrade = REPOLib.Modules.Upgrades.RegisterUpgrade("PingInfo", null, null, null); } catch { }
        foreach (var pa in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>()) if (pa.isLocal) { _localPlayer = pa; break; }
        
        // Registers RemotePing as the handler for this named event. Every send in this class goes
        // through PingEvent.
        PingEvent = new NetworkedEvent("PingIt_TriggerPing", RemotePing);
        _harmony = new HarmonyLib.Harmony(PLUGIN_GUID);
        _harmony.PatchAll();
        Logger.LogInfo($"Ping nanobots initiated, {cfgRange.Value:F0}m range");
    }
    

    /// <summary>
    /// Runs every frame. It keeps the Photon flag and room toggles synced, then handles one key
    /// press: check the death state and cooldown, aim, then either a location ping, a cancel, or a
    /// highlight that is broadcast to the others.
    /// </summary>
    void Update()
    {
        EnsurePhotonFlag();
        TryPushUpgradeRoomProps();
        if (_localPlayer == null) { foreach (var pa in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>()) if (pa.isLocal) { _localPlayer = pa; break; } }
        if (!ConsumePingPress()) return;
        DebugLog("ping consumed by PingIt.Update");
        // A dead player can ping only while spectating through their own death head.
        if (_localPlayer != null && _localPlayer.isDisabled)
        {
            var spec = SpectateCamera.instance;
            if (spec == null || spec.currentState != SpectateCamera.State.Head)
            {
                DebugLog($"dead but not controlling death head " +
                    $"(state={(spec != null ? spec.currentState.ToString() : "no camera")}), ping ignored");
                return;
            }
        }
        float t = Time.time;
        // The cooldown is measured from the last press that passed this check. With a 0.5s
        // cooldown, a press at 10.0 and another at 10.3 logs 0.20s left. _lastPing is updated even
        // when the ping that follows finds no target.
        if (t - _lastPing < cfgCooldown.Value) { DebugLog($"ping on cooldown ({cfgCooldown.Value - (t - _lastPing):F2}s left)"); return; }
        _lastPing = t;
        // Falls back to any camera when there is no main camera.
        var cam = Camera.main ?? UnityEngine.Object.FindObjectOfType<Camera>();
        if (cam == null) { DebugLog("no camera, bailing"); return; }

        var look = Aim(cam, cfgRange.Value);
        var enemyParent = look.Type == PingTarget.Enemy ? look.PhysGrab?.GetComponentInParent<EnemyParent>() : null;
        string enemyName = enemyParent?.enemyName;
        DebugLog($"look result: {look.Type} physgrab={look.PhysGrab?.name ?? "null"}" + (enemyName != null ? $" enemyName=\"{enemyName}\"" : ""));
        if (look.Type == PingTarget.None || look.PhysGrab == null)
        {
            // Location pings need a Ping Anywhere level above zero, which GetUpgradeLevel also
            // grants when the host lacks the plugin or has the upgrade off.
            if (GetUpgradeLevel("PingAnywhere", _pingAnywhereUpgrade) <= 0)
            {
                DebugLog("no target and no PingAnywhere upgrade, bailing");
                return;
            }
            if (PiercingRaycast(cam.transform.position, cam.transform.forward, cfgRange.Value, out RaycastHit hit))
            {
                // With cancelling on, a location ping of this player's own within 1.5m of the hit
                // is removed instead of placing a new one, and the removal is broadcast.
                var mine = cfgCancelPings.Value
                    ? CancelNear(PhotonNetwork.LocalPlayer.ActorNumber, hit.point, 1.5f, locationOnly: true)
                    : null;
                if (mine != null)
                {
                    DebugLog($"cancelled location ping at {mine.Value}");
                    SendCancel(mine.Value);
                }
                else
                {
                    DebugLog($"location ping at {hit.point}");
                    // The ping is placed locally first, then sent to the others as a Location
                    // packet with the hit point.
                    PingAtPos(hit.point, PhotonNetwork.LocalPlayer.ActorNumber);
                    Vector3 p = hit.point;
                    PingEvent?.RaiseEvent(new float[] { p.x, p.y, p.z, (float)PingWire.Location }, NetEvents.RaiseOthers, SendOptions.SendReliable);
                }
            }
            else DebugLog("piercing raycast found nothing");
            return;
        }
        // Pinging an object already carrying this player's live ping takes it back. The center is
        // read before CancelPing runs, because the cancel packet needs it.
        if (cfgCancelPings.Value && IsMyActivePing(look.PhysGrab))
        {
            DebugLog($"cancelled own ping on {look.PhysGrab.name}");
            Vector3 p = GetCenter(look.PhysGrab);
            CancelPing(look.PhysGrab);
            SendCancel(p);
            return;
        }
        DebugLog($"spawning highlight for {look.Type} on {look.PhysGrab.name}");
        // The highlight is shown locally first, then the packet is built and sent to the other
        // clients only.
        Spawn(look.PhysGrab, look.Type, sender: PhotonNetwork.LocalPlayer?.ActorNumber);
        float[] data;
        if (look.Type == PingTarget.Enemy && look.EnemyRb != null)
        {
            var ownerParent = look.EnemyRb.GetComponentInParent<EnemyParent>();
            var view = ownerParent?.GetComponent<PhotonView>();
            // Slot 3 is PingWire.Enemy. Slot 4 carries the enemy's PhotonView id as a
            // float, or 0 when there is none, and the receiver casts it back with (int). A float
            // holds whole numbers exactly only up to 16,777,216.
            data = new float[] { look.Position.x, look.Position.y, look.Position.z,
                (float)PingWire.Enemy, view != null ? view.ViewID : 0f };
        }
        else
        {
            // Cart, Item and Cosmetic map to their wire values, and everything else is sent as
            // Valuable.
            var kind = look.Type switch
            {
                PingTarget.Cart => PingWire.Cart,
                PingTarget.Item => PingWire.Item,
                PingTarget.Cosmetic => PingWire.Cosmetic,
                _ => PingWire.Valuable,
            };
            data = new float[] { look.Position.x, look.Position.y, look.Position.z, (float)kind };
        }
        PingEvent?.RaiseEvent(
            data,
            NetEvents.RaiseOthers,
            SendOptions.SendReliable
        );
    }

    /// <summary>
    /// Loads the prefabs from a bundle file next to the plugin DLL. Unload(false) frees the bundle
    /// but keeps the loaded assets. A missing Cart prefab reuses Item and a missing Cosmetic prefab
    /// reuses Valuable, and any prefab still missing is logged.
    /// </summary>
    void LoadBundle()
    {
        string dllDir = Path.GetDirectoryName(Info.Location);
        string path = Path.Combine(dllDir, "pingbundle");
        if (!File.Exists(path)) { Logger.LogError("bundle missing at " + path); return; }
        var bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null) { Logger.LogError("AssetBundle.LoadFromFile came back null"); return; }
        prefabs[PingTarget.Valuable] = bundle.LoadAsset<GameObject>("ValuablePing");
        prefabs[PingTarget.Item] = bundle.LoadAsset<GameObject>("ItemPing");
        prefabs[PingTarget.Enemy] = bundle.LoadAsset<GameObject>("EnemyPing");
        prefabs[PingTarget.Location] = bundle.LoadAsset<GameObject>("LocationPing");
        prefabs[PingTarget.Cart] = bundle.LoadAsset<GameObject>("CartPing");
        prefabs[PingTarget.Cosmetic] = bundle.LoadAsset<GameObject>("CosmeticPing");
        scootPingPrefab = bundle.LoadAsset<GameObject>("ScootPing");
        bundle.Unload(false);
        if (prefabs[PingTarget.Cart] is null) prefabs[PingTarget.Cart] = prefabs[PingTarget.Item];
        if (prefabs[PingTarget.Cosmetic] is null) prefabs[PingTarget.Cosmetic] = prefabs[PingTarget.Valuable];
        foreach (var kv in prefabs) if (kv.Value == null) Logger.LogError($"{kv.Key}Ping not in bundle");
    }

    // centerPoint reads back as 0 when it was never set,
    // Vector3.zero would put highlights straight under the map.
    internal static Vector3 GetCenter(PhysGrabObject pg)
    {
        // A real center at exactly (0,0,0) cannot be told apart from an unset one, so it also
        // falls back to the transform position.
        Vector3 c = pg.centerPoint;
        if (c.x != 0f || c.y != 0f || c.z != 0f) return c;
        return pg.transform.position;
    }

    /// <summary>
    /// Looks for a PhysGrabObject on the component itself, then its children, then its parents. It
    /// returns null when there is none, in which case Spawn returns without doing anything.
    /// </summary>
    internal static PhysGrabObject GetPhysGrab(Component c)
    {
        var pg = c.GetComponent<PhysGrabObject>();
        if (pg != null) return pg;
        pg = c.GetComponentInChildren<PhysGrabObject>();
        if (pg != null) return pg;
        return c.GetComponentInParent<PhysGrabObject>();
    }
}
