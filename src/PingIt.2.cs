/*
 * Lets the local player press a configured key to highlight what the camera is aimed at, such as a
 * valuable, death head, item, cart, cosmetic or enemy, or else a spot in the world, and relays
 * that ping to other players. Awake binds the config, loads the prefab bundle, registers the two
 * upgrades and creates the networked event, so it must run before anything else here. Each frame
 * Update checks the key press, the death state and the cooldown, then Aim picks a target and Spawn
 * puts a highlight graphic, optional text labels and map markers on it. Remote peers receive only
 * a position, a kind and sometimes a view id, and RemotePing finds the nearest matching local
 * object and calls the same Spawn. The config entries, prefab table, raycast buffer, caches and
 * Photon sync flags are static and shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.UI;

namespace PingIt
{
	/// <summary>
	/// REPOLib is a hard dependency, so the chainloader will not load this plugin without it; the
	/// soft dependency only affects load order when that plugin is present.
	/// </summary>
	[BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
	[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
	[BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)]
	public class PingIt : BaseUnityPlugin
	{
		/// <summary>
		/// The GUID is also the Harmony instance id used in Awake.
		/// </summary>
		public const string PLUGIN_GUID = "zalretix.pingit";
		public const string PLUGIN_NAME = "Ping It!";
		/// <summary>
		/// Sent as the value of the Photon player property that marks a peer as running this
		/// plugin.
		/// </summary>
		public const string PLUGIN_VERSION = "1.3.0";

		/// <summary>
		/// Assigned from the plugin's own logger at the start of Awake and null until then.
		/// </summary>
		internal static ManualLogSource Logger = null!;

		public static ConfigEntry<PingKey> cfgPingKey = null!;
		public static ConfigEntry<float> cfgRange = null!;
		public static ConfigEntry<float> cfgCooldown = null!;
		/// <summary>
		/// The five duration entries feed DurationFor, and MaxDuration takes their largest value to
		/// time the cleanup of helper objects.
		/// </summary>
		public static ConfigEntry<float> cfgDurValuable = null!;
		public static ConfigEntry<float> cfgDurItem = null!;
		public static ConfigEntry<float> cfgDurEnemy = null!;
		public static ConfigEntry<float> cfgDurLocation = null!;
		public static ConfigEntry<float> cfgDurCosmetic = null!;
		public static ConfigEntry<float> cfgTextSize = null!;
		/// <summary>
		/// DebugLog compares this against the exact string "On"; every other value keeps debug
		/// output silent.
		/// </summary>
		public static ConfigEntry<string> cfgDebugLogging = null!;

		public static ConfigEntry<bool> cfgPingAnywhereUpgrade = null!;
		public static ConfigEntry<bool> cfgPingInfoUpgrade = null!;
		public static ConfigEntry<bool> cfgLocationMapMarker = null!;
		public static ConfigEntry<bool> cfgEnemyMapMarker = null!;
		/// <summary>
		/// Awake restricts this to 1 through 10, so PingAtPos can always free a slot before adding
		/// a new anchor.
		/// </summary>
		public static ConfigEntry<int> cfgMaxLocationPings = null!;

		/// <summary>
		/// Filled by LoadBundle; Spawn falls back to the Valuable entry when a type has no prefab.
		/// </summary>
		internal static readonly Dictionary<PingTarget, GameObject> prefabs = new();
		/// <summary>
		/// Created in Awake with RemotePing as its handler; every payload is a float array.
		/// </summary>
		internal static NetworkedEvent PingEvent = null!;
		/// <summary>
		/// Read by Aim and FindClosestDeathHead, which both skip entries that have been destroyed.
		/// </summary>
		internal static readonly List<PlayerDeathHead> _deathHeads = new();

		/// <summary>
		/// Used in place of the Item prefab when the pinged item carries an ItemVehicle; if it is
		/// null the Item prefab is kept.
		/// </summary>
		internal static GameObject scootPingPrefab = null!;
		/// <summary>
		/// Filled lazily by GetCubeMesh and shared by location anchors and bounds proxies.
		/// </summary>
		internal static Mesh? _cubeMesh;

		/// <summary>
		/// Resolved at most once by GetGenesisBehaviour; null means the reflected type or its field
		/// was not found.
		/// </summary>
		private static FieldInfo? _genesisField;
		private static bool _genesisMODchecked = false;

		/// <summary>
		/// Scene ExtractionPoint objects, refreshed by FindNearestExtractionPoint.
		/// </summary>
		private static ExtractionPoint[]? _epCache;
		private static Sprite? _pingMapSprite;
		private static Sprite? _pingMapArrow;
		private static Sprite? _mapIconHead;
		/// <summary>
		/// Makes sure the scan of all loaded sprites in GetDotSprite runs only once, even when it
		/// finds nothing.
		/// </summary>
		private static bool _mapIconHeadChecked = false;

		private Harmony _harmony = null!;

		// tracked in-world graphic per target
		private static readonly Dictionary<PhysGrabObject, ValuableDiscoverGraphic> _pingGraphics = new();
		// enemies that skip the room volume bounds
		private static readonly HashSet<string> _skipRoomVolume = new() { "Cleanup Crew", "Clown", "Trudge" };

		/// <summary>
		/// Creates a throwaway cube primitive to borrow Unity's built-in cube mesh, then destroys
		/// the object; the shared mesh asset outlives it and is cached for every later call.
		/// </summary>
		internal static Mesh GetCubeMesh()
		{
			if (_cubeMesh != null)
				return _cubeMesh;
			var gO = GameObject.CreatePrimitive(PrimitiveType.Cube);
			_cubeMesh = gO.GetComponent<MeshFilter>().sharedMesh;
			UnityEngine.Object.Destroy(gO);
			return _cubeMesh;
		}

		/// <summary>
		/// Central highlight path for local and remote pings alike: it attaches bounds proxies and
		/// map markers, spawns a timed discover graphic, then, if the local player has Ping Info,
		/// builds a one or two line label whose tint reflects condition, health or rarity.
		/// locationPrefix is only read by the Location branch.
		/// </summary>
		internal static void Spawn(PhysGrabObject physGrab, PingTarget type, string? locationPrefix = null)
		{
			// Without a ValuableDiscover manager there is nowhere to parent the graphic, so
			// nothing happens at all.
			if (physGrab == null || ValuableDiscover.instance == null)
				return;
			// Every graphic and label created below uses this one duration.
			float duration = DurationFor(type);

			// add bound shape to enemies
			if (type == PingTarget.Enemy)
			{
				// Enemies get a bounds box and a map dot; valuables only get a bounds box, and
				// other types neither.
				AttachBoundsProxy(physGrab);
				AttachEnemyMapMarker(physGrab);
			}
			else if (type == PingTarget.Valuable)
				AttachValuableBoundsProxy(physGrab);

			// If a type's prefab is missing, for example a bundle without LocationPing, the
			// Valuable prefab is used instead.
			prefabs.TryGetValue(type, out var prefab);
			if (prefab == null) prefabs.TryGetValue(PingTarget.Valuable, out prefab);

			// scoot special: swap the item prefab for the scoot prefab
			if (type == PingTarget.Item && physGrab.GetComponent<ItemVehicle>() != null)
				prefab = scootPingPrefab ?? prefab;
			// A null prefab here means the bundle failed to load or lacked both entries, which
			// leads to the vanilla graphic in the else branch.
			if (prefab != null)
			{
				// enemy pings use the enemy's own transform, GetCenter falls back to it when centerPoint is zero so reset it
				if (type == PingTarget.Enemy)
					physGrab.centerPoint = Vector3.zero;

				// drop any old graphic for this target
				if (_pingGraphics.TryGetValue(physGrab, out var old) && old != null)
					UnityEngine.Object.Destroy(old.gameObject);
				// Removed after the Destroy call so the table never points at a dead graphic;
				// pinging the same target again replaces its highlight instead of stacking a
				// second one.
				_pingGraphics.Remove(physGrab);

				// instantiate under the discover manager root so it renders
				var discoverObj = UnityEngine.Object.Instantiate(prefab, ValuableDiscover.instance.transform);
				// Activated explicitly so the copy runs even if the prefab asset is stored
				// inactive.
				discoverObj.SetActive(true);
				var graphic = discoverObj.GetComponent<ValuableDiscoverGraphic>();
				// A prefab without this component cannot be timed or targeted, so the copy is
				// destroyed and the labels are skipped too.
				if (graphic == null)
				{
					Logger.LogWarning($"prefab for {type} is missing ValuableDiscoverGraphic, bailing");
					UnityEngine.Object.Destroy(discoverObj);
					return;
				}
				// The sound is copied from the manager's own graphic prefab when one exists;
				// otherwise the bundle prefab keeps whatever sound it has.
				var sndDonor = ValuableDiscover.instance.graphicPrefab
					?.GetComponent<ValuableDiscoverGraphic>();
				if (sndDonor != null)
					graphic.sound = sndDonor.sound;

				graphic.target = physGrab;
				graphic.waitTime = duration;
				// Both the total and the remaining time are set so the countdown starts full for
				// the configured duration.
				graphic.waitTimer = duration;
				_pingGraphics[physGrab] = graphic;
			}
			else
			{
				// no prefab: fall back to the vanilla discover graphic
				ValuableDiscover.instance.New(physGrab, ValuableDiscoverGraphic.State.Discover, null);
				// duration hacks on anything that bypassed prefab path
				foreach (var discover in ValuableDiscover.instance.GetComponentsInChildren<ValuableDiscoverGraphic>())
				{
					// Only the first child graphic aimed at this target is retimed; any others
					// keep the vanilla timing.
					if (discover.target != physGrab)
						continue;
					discover.waitTime = duration;
					discover.waitTimer = duration;
					break;
				}
			}

			// labels need the HUD and the ping info upgrade
			if (HUDCanvas.instance == null || !LocalHasPingInfo())
				return;
			// Clears labels from an earlier ping on the same target so repeated pings do not pile
			// up text.
			PingLabel.ClearLabels(physGrab);
			string? label = null;
			Color? tint = null;
			if (type == PingTarget.Valuable)
			{
				var valuable = physGrab.GetComponent<ValuableObject>();
				var genesis = GetGenesisBehaviour(physGrab);
				var deathHead = physGrab.GetComponent<PlayerDeathHead>();
				if (deathHead != null)
				{
					// Death heads always read "<player name>" over "DEAD", and their tint is never
					// set.
					label = GetDeathHeadName(deathHead) + "\nDEAD";
				}
				else if (valuable != null && valuable.dollarValueSet)
				{
					// The first line is the valuable's volume type, or "Genesis" when the
					// reflected behaviour is present; the second is "$" plus SemiFunc's formatted
					// current value.
					string volType = genesis != null ? "Genesis" : valuable.volumeType.ToString();
					string val = "$" + SemiFunc.DollarGetString((int)valuable.dollarValueCurrent);
					label = volType + "\n" + val;
				}
				if (genesis != null)
				{
					int petsLeft = GetPetsLeft(genesis);
					// With a value label this becomes a third line, for example "Genesis\n$X\n1
					// pet left"; with no label it stands alone as "N pets left".
					label = (label != null ? label + "\n" : "") + petsLeft + " pet" + (petsLeft == 1 ? "" : "s") + " left";
				}
				if (deathHead == null && valuable != null && valuable.dollarValueSet)
				{
					float orig = valuable.dollarValueOriginal;
					// Tint comes from the remaining share of the original value, for example 700
					// of 1000 gives 0.7 and green; an original of zero leaves the tint unset
					// rather than dividing by it.
					if (orig > 0f) tint = ConditionColor(valuable.dollarValueCurrent / orig);
				}
			}
			else if (type == PingTarget.Item)
			{
				var attributes = physGrab.GetComponent<ItemAttributes>();
				if (attributes != null)
				{
					var itemName = attributes.itemName;
					if (!string.IsNullOrEmpty(itemName))
					{
						label = itemName;
						// vehicles show their valuable box, tumble state or seats
						var vehicle = physGrab.GetComponent<ItemVehicle>();
						if (vehicle != null)
						{
							// Inactive children are searched too, so a vehicle with a storage box
							// always shows the box line.
							var box = physGrab.GetComponentInChildren<ItemValuableBox>(true);
							if (box != null)
							{
								// A null list counts as zero items.
								int n = box.validObjectsInBox?.Count ?? 0;
								label = label + "\n" + n + " item" + (n == 1 ? "" : "s") + " $" + SemiFunc.DollarGetString((int)box.currentValue);
							}
							else if (vehicle.currentState == ItemVehicle.State.Tumble)
							{
								label += "\nTUMBLED";
							}
							else if (vehicle.seats != null && vehicle.seats.Length > 0)
							{
								// Counts seats that have a seated player, so 2 filled seats out of
								// 4 reads "2/4 seats".
								int occupied = 0;
								foreach (var seat in vehicle.seats)
									if (seat != null && seat.seatedPlayer != null) occupied++;
								label = label + "\n" + occupied + "/" + vehicle.seats.Length + " seats";
							}
						}
						var battery = physGrab.GetComponent<ItemBattery>();
						// Unchargeable batteries show no percentage and no tint.
						if (battery != null && !battery.isUnchargable)
						{
							// batteryLife is treated as 0 to 100, so 73.6 shows "74%" and a tint
							// factor of 0.736, which is green.
							label = label + "\n" + Mathf.RoundToInt(battery.batteryLife) + "%";
							tint = ConditionColor(battery.batteryLife / 100f);
						}
					}
				}
			}
			else if (type == PingTarget.Enemy)
			{
				var enemyParent = physGrab.GetComponentInParent<EnemyParent>();
				if (enemyParent != null && !string.IsNullOrEmpty(enemyParent.enemyName))
				{
					label = enemyParent.enemyName;
					var enemy = enemyParent.Enemy;
					var health = enemy != null ? enemy.Health : null;
					// A positive maximum guards the division; 30 of 100 HP gives 0.3, which is
					// red.
					if (health != null && health.health > 0)
					{
						label = label + "\n" + health.healthCurrent + " / " + health.health + " HP";
						tint = ConditionColor((float)health.healthCurrent / (float)health.health);
					}
				}
			}
			else if (type == PingTarget.Location)
			{
				// Counts as an extraction only when an extraction point lies within 5 m of the
				// anchor.
				var extractionPt = FindNearestExtractionPoint(physGrab.transform.position);
				bool isExtraction = extractionPt != null;
				// Builds the text on demand so the distance follows the camera for the whole life
				// of the label, not only the moment of the ping.
				Func<string?> locText = () =>
				{
					var mTransform = physGrab.transform;
					var camPos = _mainCam != null ? _mainCam.transform.position : mTransform.position;
					float dist = Vector3.Distance(camPos, mTransform.position); // measured from the camera
					// Distances under 10 m keep one decimal, as 7.46 becomes "7.5m"; farther ones
					// are rounded, as 23.6 becomes "24m".
					string distStr = dist < 10f ? dist.ToString("F1") + "m" : Mathf.RoundToInt(dist) + "m";
					string userStick;
					if (extractionPt != null)
					{
							// The item count comes from the round's haul list, with zero when that
							// list is not available.
							int itemscount = RoundDirector.instance?.dollarHaulList?.Count ?? 0;
  							userStick = "Extraction\n" + itemscount + " item" + (itemscount == 1 ? "" : "s") + "\n" + distStr;
					}
					else
						userStick = isExtraction ? "Extraction\n" + distStr : distStr;
					// A prefix such as "Door" from PingAtPos becomes the first line.
					return locationPrefix != null ? locationPrefix + "\n" + userStick : userStick;
				};

				// single frame dynamic delegate caches
				string cachedStr = "";
				int cachedFrame  = -1;
				Func<string> getStr = () => 
					{ 
						if (Time.frameCount != cachedFrame) 
							{ cachedStr = locText()!; cachedFrame = Time.frameCount; } 
						return cachedStr; 
					};

				// Both labels start empty with a 180 s label time, and their text is supplied each
				// frame by the delegates set next.
				var dotLabel   = PingLabel.Spawn(physGrab, "", duration, 180f, true);
				var arrowLabel = PingLabel.Spawn(physGrab, "", duration, 180f, false);
				// The dot label shows the first line and the arrow label shows the rest, for
				// example "Door" over "Extraction\n3 items\n12m"; with no newline, as in plain
				// "12m", the second label is empty.
				dotLabel._dynamicText   = () => { string s = getStr(); int nl = s.IndexOf('\n'); return nl > 0 ? s.Substring(0, nl) : s; };
				arrowLabel._dynamicText = () => { string s = getStr(); int nl = s.IndexOf('\n'); return nl > 0 ? s.Substring(nl + 1, s.Length - nl - 1) : ""; };
			}
			else if (type == PingTarget.Cosmetic)
			{
				// the cosmetic component can sit on the root or a child
				var cosmetic = physGrab.GetComponent<CosmeticWorldObject>() ?? physGrab.GetComponentInChildren<CosmeticWorldObject>();
				if (cosmetic != null)
				{
					var rarity = cosmetic.rarity;
					// Only UltraRare is spelled with a space; other rarities are the upper-cased
					// enum name, for example "RARE".
					string rarityStr = rarity == SemiFunc.Rarity.UltraRare ? "ULTRA RARE" : rarity.ToString().ToUpper();
					// The value is clamped to 0..1 and shown as a percent, so 0.456 reads "46%".
					int pct = Mathf.RoundToInt(Mathf.Clamp01(cosmetic.healthAmountTarget) * 100f);
					label = rarityStr + "\n" + pct + "%";
					tint = RarityColor(rarity);
				}
			}
			else if (type == PingTarget.Cart)
			{
				var cart = physGrab.GetComponent<PhysGrabCart>();
				if (cart != null)
				{
					int n = cart.itemsInCartCount;
					int haul = cart.haulCurrent;
					string items = n + " item" + (n == 1 ? "" : "s");
					// An empty cart reads "C.A.R.T." over "Empty"; otherwise the second part holds
					// the item count and the haul on a further line.
					label = "C.A.R.T.\n" + (n > 0 ? items + "\n$" + SemiFunc.DollarGetString(haul) : "Empty");
				}
				else
					label = "C.A.R.T.";
			}
			if (label != null)
			{
				// Valuable labels use a 5 s label time and every other type uses 10 s, while the
				// highlight itself lasts the full duration.
				float labelTime = type == PingTarget.Valuable ? 5f : 10f;
				// Splits only at the first newline, so a three-line label puts its last two lines
				// together in the second label.
				int nl = label.IndexOf('\n');
				if (nl > 0)
				{
					PingLabel.Spawn(physGrab, label.Substring(0, nl), duration, labelTime, true, tint);
					PingLabel.Spawn(physGrab, label.Substring(nl + 1, label.Length - nl - 1), duration, labelTime, false, tint);
				}
				else
					PingLabel.Spawn(physGrab, label, duration, labelTime, true, tint);
			}
		}

		/// <summary>
		/// Maps a 0..1 ratio to three colours: above 0.66 green, above 0.33 orange, otherwise red,
		/// so exactly 0.66 is orange.
		/// </summary>
		private static Color ConditionColor(float t)
		{
			if (t > 0.66f)
				return new Color(0.2f, 0.85f, 0.2f);
			if (t > 0.33f)
				return new Color(0.9f, 0.55f, 0.1f);
			return new Color(0.85f, 0.15f, 0.15f);
		}

		/// <summary>
		/// Any rarity not listed falls back to white.
		/// </summary>
		private static Color RarityColor(SemiFunc.Rarity r)
		{
			switch (r)
			{
				case SemiFunc.Rarity.Common: return new Color(0.4f, 1f, 0.4f);
				case SemiFunc.Rarity.Uncommon: return new Color(0.4f, 0.6f, 1f);
				case SemiFunc.Rarity.Rare: return new Color(1f, 0.45f, 0.75f);
				case SemiFunc.Rarity.UltraRare: return new Color(1f, 0.84f, 0.2f);
				default: return Color.white;
			}
		}

		/// <summary>
		/// Returns the extraction point whose squared distance is under 25, which is 5 m; it is
		/// null when none is that close, and on a tie the earlier array entry wins.
		/// </summary>
		private static ExtractionPoint FindNearestExtractionPoint(Vector3 pos)
		{
			// The cache is rebuilt when it is empty or its first entry has been destroyed, as after a
			// level change. Only index 0 is checked, so other stale entries are skipped in the loop.
			if (_epCache == null || _epCache.Length == 0 || _epCache[0] == null)
				_epCache = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>();
			// Stays null when no point beats the 5 m limit.
			ExtractionPoint ret = null!;
			float retDist = 5f * 5f;
			foreach (var ep in _epCache)
			{
				if (ep == null)
					continue;
				float dist = (ep.transform.position - pos).sqrMagnitude;
				if (dist < retDist)
				{
					retDist = dist;
					ret = ep;
				}
			}
			return ret;
		}

		/// <summary>
		/// Location anchors per Photon actor number, so each player's cap on location pings is kept
		/// separately, for remote senders as well.
		/// </summary>
		private static readonly Dictionary<int, List<GameObject>> _locationDots = new();

		// wire format: {x, y, z, kind} with an optional view id for enemies
		internal enum PingWire { Valuable, Enemy, Item, Location, Cosmetic, Cart }

		/// <summary>
		/// Places an invisible anchor at the point, enforces the per-player cap, optionally adds a
		/// map marker, then highlights the anchor as a Location ping; the local and the remote path
		/// both use it.
		/// </summary>
		internal static void PingAtPos(Vector3 worldPos, int actorNumber)
		{
			if (!_locationDots.TryGetValue(actorNumber, out var myDots))
				_locationDots[actorNumber] = myDots = new List<GameObject>();
			// Anchors destroy themselves on a timer, so destroyed entries are purged before the
			// cap is counted.
			myDots.RemoveAll(g => g == null);
			// With a cap of 3 and three live anchors, the oldest is destroyed so the new one
			// brings the count back to 3.
			while (myDots.Count >= cfgMaxLocationPings.Value)
			{
				UnityEngine.Object.Destroy(myDots[0]);
				myDots.RemoveAt(0);
			}

			// door check: a closed hinge near the point labels it Door
			string? label = null;
			// Checks colliders within 0.3 m on all layers, ignoring triggers; only a closed hinge
			// adds the Door prefix, and an open one does not.
			foreach (var col in Physics.OverlapSphere(worldPos, 0.3f, ~0, QueryTriggerInteraction.Ignore))
			{
				var hinge = col.GetComponentInParent<PhysGrabHinge>();
				if (hinge != null && hinge.closed)
				{
					label = "Door";
					break;
				}
			}

			// The anchor is a 0.3-scaled cube with no materials, so it has a mesh and bounds but
			// draws nothing.
			var anchor = new GameObject("PingIt_LocationAnchor");
			anchor.transform.position = worldPos;
			anchor.transform.localScale = Vector3.one * 0.3f;
			anchor.AddComponent<MeshFilter>().mesh = GetCubeMesh();
			anchor.AddComponent<MeshRenderer>().sharedMaterials = new Material[0];
			// Adds the component set a pingable object carries, with physics frozen and syncing
			// disabled, so Spawn can treat the anchor like any other target.
			anchor.AddComponent<PhotonView>();
			anchor.AddComponent<PhotonTransformView>().enabled = false;
			var rb = anchor.AddComponent<Rigidbody>();
			rb.isKinematic = true;
			rb.constraints = RigidbodyConstraints.FreezeAll;
			var physGrab = anchor.AddComponent<PhysGrabObject>();
			// GetCenter returns this point, since it is nonzero unless the ping lands exactly at
			// the world origin.
			physGrab.centerPoint = worldPos;
			physGrab.enabled = false;
			if (cfgLocationMapMarker.Value)
			{
				var mapCustom = anchor.AddComponent<MapCustom>();
				mapCustom.autoAdd = true;
				mapCustom.color = Color.white;
				mapCustom.sprite = GetDotSprite();
				var modifier = anchor.AddComponent<MapMarker>();
				modifier.Init(mapCustom, DurationFor(PingTarget.Location));
			}

			// The anchor lives for the longest configured duration plus 5 s, so it outlasts the
			// highlight of any ping type.
			UnityEngine.Object.Destroy(anchor, MaxDuration() + 5f);
			myDots.Add(anchor);

			// label is "Door" or null, and it becomes the location label's prefix.
			Spawn(physGrab, PingTarget.Location, label);
		}

		/// <summary>
		/// Uses the game's "Map Icon Head" sprite when some loaded sprite has that name; the scan
		/// runs once and otherwise falls back to the generated disc.
		/// </summary>
		private static Sprite GetDotSprite()
		{
			if (_mapIconHead != null)
				return _mapIconHead;
			if (!_mapIconHeadChecked)
			{
				_mapIconHeadChecked = true;
				foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
				{
					if (s != null && s.name == "Map Icon Head")
					{
						_mapIconHead = s;
						break;
					}
				}
				if (_mapIconHead == null)
					DebugLog("Map Icon Head sprite not found, using generated fallback");
			}
			return _mapIconHead ?? GetPingMapSprite();
		}

		// soft white disc, fallback when the vanilla head icon is missing
		private static Sprite GetPingMapSprite()
		{
			if (_pingMapSprite != null)
				return _pingMapSprite;
			// Each pixel's alpha is (15 - distance from the centre) * 255, clamped, which gives
			// full alpha within 14 px and a one-pixel soft edge; a corner pixel at about 21.9 px
			// is transparent.
			var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
			tex.filterMode = FilterMode.Bilinear;
			const float radius = 15f;
			var px = new Color32[32 * 32];
			for (int y = 0; y < 32; y++)
			{
				for (int x = 0; x < 32; x++)
				{
					float fx = x - 16f + 0.5f;
					float fy = y - 16f + 0.5f;
					float d = Mathf.Sqrt(fx * fx + fy * fy);
					byte a = (byte)Mathf.Clamp(Mathf.RoundToInt((radius - d) * 255f), 0, 255);
					px[y * 32 + x] = new Color32(255, 255, 255, a);
				}
			}
			tex.SetPixels32(px);
			tex.Apply();
			// 320 pixels per unit makes the 32 px disc 0.1 world units wide.
			_pingMapSprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 320f);
			return _pingMapSprite;
		}

		// directional arrow pointing +y so the anchor's localrotation sets heading for an off-map ping pinned at the border
		private static Sprite GetPingArrowSprite()
		{
			if (_pingMapArrow != null)
				return _pingMapArrow;
			var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
			tex.filterMode = FilterMode.Bilinear;
			var px = new Color32[32 * 32];
			for (int y = 0; y < 32; y++)
			{
				for (int x = 0; x < 32; x++)
				{
					// The row sets the width: it shrinks linearly from 14.4 px half-width to
					// nothing at row 30, which forms a triangle pointing to +y; rows at and above
					// 30 stay transparent.
					float t = Mathf.InverseLerp(2f, 30f, y);
					if (t < 0f || t > 1f)
					{
						px[y * 32 + x] = default;
						continue;
					}
					float headW = (1f - t) * 14.4f;
					// Example: row 16 gives t 0.5 and a half-width of 7.2, so columns 9 through 22
					// are opaque.
					float dx = Mathf.Abs(x - 15.5f);
					byte a = dx <= headW ? (byte)255 : (byte)0;
					px[y * 32 + x] = new Color32(255, 255, 255, a);
				}
			}
			tex.SetPixels32(px);
			tex.Apply();
			// 220 pixels per unit draws the arrow at about 0.145 units, a little larger than the
			// 0.1-unit dot.
			_pingMapArrow = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 220f);
			return _pingMapArrow;
		}

		// enemy map marker follows the enemy since its parented to it
		private static void AttachEnemyMapMarker(PhysGrabObject physGrab)
		{
			// Destroys the anchor from an earlier ping so re-pinging an enemy leaves one marker;
			// this runs even when enemy markers are turned off.
			foreach (Transform child in physGrab.transform)
				if (child.name == "PingIt_EnemyMapAnchor")
					UnityEngine.Object.Destroy(child.gameObject);
			if (!cfgEnemyMapMarker.Value)
				return;
			var anchor = new GameObject("PingIt_EnemyMapAnchor");
			anchor.transform.SetParent(physGrab.transform, false);
			var mapCustom = anchor.AddComponent<MapCustom>();
			mapCustom.autoAdd = true;
			mapCustom.color = Color.red;
			mapCustom.sprite = GetDotSprite();
			var mod = anchor.AddComponent<MapMarker>();
			var red = new Color(1f, 0.2f, 0.2f, 1f);
			// The marker is red both on and off the map, overriding the default white and yellow.
			mod.Init(mapCustom, DurationFor(PingTarget.Enemy), red, red);
			// Destroyed with the same longest-duration-plus-5 s timer as the other helper objects.
			UnityEngine.Object.Destroy(anchor, MaxDuration() + 5f);
		}

		/// <summary>
		/// Drives the map icon that its sibling MapCustom creates: it pulses the alpha, and when
		/// the target is beyond the map view radius it moves the icon to the edge and swaps in an
		/// arrow pointing toward it; after its lifetime it removes the icon.
		/// </summary>
		internal class MapMarker : MonoBehaviour
		{
			/// <summary>
			/// Shared by all markers and found once, by the first marker that gets that far.
			/// </summary>
			private static Camera? _mapCamera;

			private MapCustom _mc = null!;
			private MapCustomEntity _entity = null!;
			private SpriteRenderer _sr = null!;
			private Sprite? _dotSprite;
			private float _life;
			/// <summary>
			/// Static, so the radius computed from the first map camera found applies to every
			/// marker; 22.5 world units is the value until then.
			/// </summary>
			private static float _offMapRadius = 22.5f;
			private Color _onMapColor = new Color(1f, 1f, 1f, 1f);
			private Color _offMapColor = new Color(1f, 0.9f, 0.2f, 1f);

			/// <summary>
			/// Must be called right after AddComponent, before the first LateUpdate, because
			/// LateUpdate reads _mc without a check.
			/// </summary>
			internal void Init(MapCustom mc, float lifetime, Color? onMap = null, Color? offMap = null)
			{
				_mc = mc;
				_life = lifetime;
				_dotSprite = mc.sprite;
				if (onMap.HasValue) _onMapColor = onMap.Value;
				if (offMap.HasValue) _offMapColor = offMap.Value;
			}

			private void LateUpdate()
			{
				_life -= Time.deltaTime;
				// On expiry only the map entity is destroyed and this script stops; the anchor
				// GameObject goes with the timed Destroy set by its creator.
				if (_life <= 0f)
				{
					if (_entity != null)
						UnityEngine.Object.Destroy(_entity.gameObject);
					enabled = false;
					return;
				}
				// The map entity appears only after MapCustom registers with the map, so it is
				// fetched lazily and the frame is skipped until it and its SpriteRenderer exist.
				if (_sr == null)
				{
					_entity = _mc.mapCustomEntity;
					if (_entity == null)
						return;
					_sr = _entity.GetComponentInChildren<SpriteRenderer>(true);
					if (_sr == null)
						return;
				}
				// A 1 Hz sine pulse of alpha between 0.15 and 1: at 0.25 s it is 1 and at 0.75 s
				// it is 0.15.
				float pulse = Mathf.Lerp(0.15f, 1f, 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f));

				// if map hasnt initialized fully, then just skip this one round but do still pulse
				var playerMarker = Map.Instance?.playerTransformSource;
				if (playerMarker == null)
				{
					_sr.color = new Color(_onMapColor.r, _onMapColor.g, _onMapColor.b, pulse);
					return;
				}

				var map = Map.Instance;
				// Picks the first orthographic camera, other than the main camera, that renders
				// the entity's layer; the radius becomes orthographicSize divided by the map
				// scale, with the scale kept from zero.
				if (_mapCamera == null && _entity != null)
				{
					_offMapRadius = 22.5f;
					int entityLayer = _entity.gameObject.layer;
					foreach (var c in FindObjectsOfType<Camera>())
					{
						if (!c.orthographic) continue;
						if ((c.cullingMask & (1 << entityLayer)) == 0) continue; // must render the marker's layer
						if (c == Camera.main) continue;
						_mapCamera = c;
						_offMapRadius = c.orthographicSize / Mathf.Max(0.001f, map.Scale);
						DebugLog($"map camera resolved: {c.name} orthoSize={c.orthographicSize} " +
							 $"mapScale={map.Scale} -> offMapRadius={_offMapRadius:F1} world units");
						break;
					}
				}

				// Only the horizontal x/z distance from the player's map source is used; height
				// does not matter.
				Vector3 markerPos = base.transform.position;
				float dx = markerPos.x - playerMarker.position.x;
				float dz = markerPos.z - playerMarker.position.z;
				float worldDist = Mathf.Sqrt(dx * dx + dz * dz);
				if (worldDist > _offMapRadius)
				{
					// off-map: clamp to the edge and point an arrow at it
					float scale = _offMapRadius / worldDist;
					Vector3 clamped = new Vector3(
						playerMarker.position.x + dx * scale,
						markerPos.y,
						playerMarker.position.z + dz * scale);
					// Converts the clamped world point into map space with the map scale and the
					// overlay parent's position.
					_entity.transform.position = clamped * map.Scale + map.OverLayerParent.position;
					// Compared first so the sprite is not reassigned every frame.
					if (_sr.sprite != GetPingArrowSprite())
						_sr.sprite = GetPingArrowSprite();
					// Turns the +y arrow toward the target: a target straight along +x (dx 1, dz
					// 0) gives -90 degrees, a clockwise quarter turn.
					float angle = -Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
					_entity.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
					_sr.color = new Color(_offMapColor.r, _offMapColor.g, _offMapColor.b, pulse);
				}
				else
				{
					// restore the dot when back in range
					if (_dotSprite != null && _sr.sprite != _dotSprite)
						_sr.sprite = _dotSprite;
					// The dot is shown unrotated, so the rotation left over from arrow mode is
					// cleared.
					_entity.transform.localRotation = Quaternion.identity;
					_sr.color = new Color(_onMapColor.r, _onMapColor.g, _onMapColor.b, pulse);
				}
			}
		}

		// valuable bounds from their room volume check
		private static void AttachValuableBoundsProxy(PhysGrabObject physGrab)
		{
			// Removes the proxy from an earlier ping first; Destroy is deferred, so iterating the
			// children while destroying is fine.
			foreach (Transform child in physGrab.transform)
				if (child.name == "PingIt_BoundsProxy")
					UnityEngine.Object.Destroy(child.gameObject);
			// Looks for a RoomVolumeCheck among the children, inactive ones included, and then
			// among the parents.
			var rvc = physGrab.GetComponentInChildren<RoomVolumeCheck>(true)
				?? physGrab.GetComponentInParent<RoomVolumeCheck>();
			// A zero size means no measured volume, and the valuable then gets no proxy.
			if (rvc == null || rvc.currentSize == Vector3.zero)
				return;
			// CheckPosition is local to the check's transform; its size is scaled by lossyScale,
			// so (1,2,1) at a scale of 0.5 becomes (0.5,1,0.5).
			Vector3 centre = rvc.transform.TransformPoint(rvc.CheckPosition);
			Vector3 size = Vector3.Scale(rvc.currentSize, rvc.transform.lossyScale);
			BuildBoundsProxy(physGrab, centre, size);
		}

		// enemy bounds: room volume check, then skinned meshes, then nearby mesh renderers
		private static void AttachBoundsProxy(PhysGrabObject physGrab)
		{
			foreach (Transform child in physGrab.transform)
				if (child.name == "PingIt_BoundsProxy")
					UnityEngine.Object.Destroy(child.gameObject);
			var parent = physGrab.GetComponentInParent<EnemyParent>();
			if (parent == null)
				return;

			// Enemies named in _skipRoomVolume go straight to the mesh-based bounds.
			if (!_skipRoomVolume.Contains(parent.enemyName))
			{
				var rvc = parent.GetComponentInChildren<RoomVolumeCheck>(true);
				if (rvc != null && rvc.currentSize != Vector3.zero)
				{
					Vector3 centre = rvc.transform.TransformPoint(rvc.CheckPosition);
					Vector3 size = Vector3.Scale(rvc.currentSize, rvc.transform.lossyScale);
					BuildBoundsProxy(physGrab, centre, size);
					return;
				}
			}

			bool found = false;
			Bounds combined = default;
			// Unions every non-empty skinned mesh bounds, inactive ones included; the first one is
			// assigned rather than encapsulated, because a default Bounds sits at the world origin
			// and would stretch the box there.
			foreach (var smr in parent.GetComponentsInChildren<SkinnedMeshRenderer>(true))
			{
				if (smr.bounds.size == Vector3.zero)
					continue;
				if (!found)
				{
					combined = smr.bounds;
					found = true;
				}
				else
					combined.Encapsulate(smr.bounds);
			}
			if (!found || combined.size == Vector3.zero)
			{
				// Pass one uses MeshRenderers filtered by IsUsableBounds; renderers under physGrab
				// are skipped, which keeps out this plugin's own cube proxies.
				Vector3 pivot = physGrab.transform.position;
				foreach (var mr in parent.GetComponentsInChildren<MeshRenderer>())
				{
					if (mr.transform.IsChildOf(physGrab.transform))
						continue;
					if (!IsUsableBounds(mr.bounds, pivot))
						continue;
					if (!found)
					{
						combined = mr.bounds;
						found = true;
					}
					else
						combined.Encapsulate(mr.bounds);
				}

				// pass two: any mesh within 3m horizontally
				if (!found)
				{
					// The second pass drops the shape and height filters and keeps any non-empty
					// mesh whose centre is within 3 m horizontally.
					foreach (var mr in parent.GetComponentsInChildren<MeshRenderer>())
					{
						if (mr.transform.IsChildOf(physGrab.transform))
							continue;
						var b = mr.bounds;
						if (b.size == Vector3.zero)
							continue;
						float hx = b.center.x - pivot.x;
						float hz = b.center.z - pivot.z;
						if (hx * hx + hz * hz > 3f * 3f)
							continue;
						if (!found)
						{
							combined = b;
							found = true;
						}
						else
							combined.Encapsulate(b);
					}
				}

				if (!found || combined.size == Vector3.zero)
					return;

				// clamp so nearby skateboard or monitor doesnt yeild an unusable box
				const float fallbackMax = 3.5f;
				var cs = combined.size;
				if (cs.x > fallbackMax || cs.y > fallbackMax || cs.z > fallbackMax)
					combined = new Bounds(combined.center, new Vector3(
						Mathf.Min(cs.x, fallbackMax), Mathf.Min(cs.y, fallbackMax), Mathf.Min(cs.z, fallbackMax)));
			}

			// Also reached straight from the skinned-mesh pass, whose box is not clamped.
			BuildBoundsProxy(physGrab, combined.center, combined.size);
		}

		// discard flat sheets, huge meshes and anything too far from the pivot
		private static bool IsUsableBounds(Bounds b, Vector3 pivot)
		{
			if (b.size == Vector3.zero)
				return false;
			float minD = Mathf.Min(b.size.x, b.size.y, b.size.z);
			float maxD = Mathf.Max(b.size.x, b.size.y, b.size.z);
			if (maxD <= 0f || maxD >= 5f)
				return false;
			if (minD / maxD < 0.2f)
				return false;
			if (b.center.y < pivot.y - 0.3f || b.center.y > pivot.y + 4f)
				return false;
			float hx = b.center.x - pivot.x;
			float hz = b.center.z - pivot.z;
			return hx * hx + hz * hz <= 3f * 3f;
		}

		/// <summary>
		/// Adds an invisible, world-axis-aligned cube as a child of the target, covering worldSize
		/// at worldCenter, and removes it after the longest duration plus 5 s.
		/// </summary>
		private static void BuildBoundsProxy(PhysGrabObject physGrab, Vector3 worldCenter, Vector3 worldSize)
		{
			var proxy = new GameObject("PingIt_BoundsProxy");
			proxy.transform.SetParent(physGrab.transform);
			proxy.transform.position = worldCenter;
			proxy.transform.rotation = Quaternion.identity;
			Vector3 ls = physGrab.transform.lossyScale;
			// Dividing by the parent's lossyScale gives the right world size, for example 1 m
			// under a scale of 2 becomes a local 0.5; a zero scale axis leaves the size unchanged.
			proxy.transform.localScale = new Vector3(
				ls.x != 0f ? worldSize.x / ls.x : worldSize.x,
				ls.y != 0f ? worldSize.y / ls.y : worldSize.y,
				ls.z != 0f ? worldSize.z / ls.z : worldSize.z);
			proxy.AddComponent<MeshFilter>().mesh = GetCubeMesh();
			proxy.AddComponent<MeshRenderer>().sharedMaterials = new Material[0];
			UnityEngine.Object.Destroy(proxy, MaxDuration() + 5f);
		}	

		// optional genesis mod support via reflection
		private static MonoBehaviour? GetGenesisBehaviour(PhysGrabObject pg)
		{
			if (!_genesisMODchecked)
			{
				_genesisMODchecked = true;
				foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
				{
					var type = asm.GetType("GenesisHealBehaviour");
					if (type == null)
						continue;
					_genesisField = type.GetField("petsLeft", BindingFlags.Public | BindingFlags.Instance);
					// Stops at the first assembly that has the type, even if the field lookup
					// returns null, and that disables the feature.
					break;
				}
			}
			if (_genesisField == null)
				return null;
			return pg.GetComponent(_genesisField.DeclaringType!) as MonoBehaviour;
		}

		private static int GetPetsLeft(MonoBehaviour genesis)
		{
			// The boxed field value is read as an int, and any other value or a missing field
			// gives 0.
			return _genesisField != null ? (_genesisField.GetValue(genesis) as int? ?? 0) : 0;
		}

		internal static void DebugLog(string msg)
		{
			// The ?. lets this run before Awake has bound the config; output goes to the debug
			// level only.
			if (cfgDebugLogging?.Value == "On")
				Logger.LogDebug(msg);
		}

		/// <summary>
		/// True only in the frame the configured key goes down.
		/// </summary>
		internal static bool ConsumePingPress() => Input.GetKeyDown(PingKeyToCode(cfgPingKey.Value));

		/// <summary>
		/// Unity numbers mouse buttons from Mouse0 (left), so middle is Mouse2 and the two side
		/// buttons are Mouse3 and Mouse4; an unknown value falls back to middle mouse.
		/// </summary>
		private static KeyCode PingKeyToCode(PingKey k) => k switch
		{
			PingKey.MiddleMouse => KeyCode.Mouse2,
			PingKey.Mouse4 => KeyCode.Mouse3,
			PingKey.Mouse5 => KeyCode.Mouse4,
			PingKey.LeftAlt => KeyCode.LeftAlt,
			PingKey.E => KeyCode.E,
			PingKey.Q => KeyCode.Q,
			PingKey.R => KeyCode.R,
			PingKey.F => KeyCode.F,
			PingKey.V => KeyCode.V,
			_ => KeyCode.Mouse2
		};

		/// <summary>
		/// Aim's answer: Position is what gets broadcast, and EnemyRb is set only for enemies.
		/// </summary>
		internal struct LookResult
		{
			public PingTarget Type;
			public PhysGrabObject? PhysGrab;
			public EnemyRigidbody? EnemyRb;
			public Vector3 Position;
		}

		internal static string GetDeathHeadName(PlayerDeathHead dh) =>
			dh.playerAvatar != null ? dh.playerAvatar.playerName : "Unknown";

		internal static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
		/// <summary>
		/// Carts share the item duration, and any type not listed, including Valuable, uses the
		/// valuable duration.
		/// </summary>
		internal static float DurationFor(PingTarget type)
		{
			return type switch
			{
				PingTarget.Enemy => cfgDurEnemy.Value,
				PingTarget.Location => cfgDurLocation.Value,
				PingTarget.Cosmetic => cfgDurCosmetic.Value,
				PingTarget.Item => cfgDurItem.Value,
				PingTarget.Cart => cfgDurItem.Value,
				_ => cfgDurValuable.Value
			};
		}

		/// <summary>
		/// Example: durations of 15, 15, 30, 15 and 15 give 30, which the callers turn into a 35 s
		/// cleanup timer.
		/// </summary>
		internal static float MaxDuration() => Mathf.Max(Mathf.Max(Mathf.Max(cfgDurValuable.Value, cfgDurItem.Value), Mathf.Max(cfgDurEnemy.Value, cfgDurLocation.Value)), cfgDurCosmetic.Value);

		private static bool _sharedUpgradesMODchecked = false;
		private static bool _sharedUpgradesMOD = false;
		/// <summary>
		/// Checks once whether the chainloader has loaded a plugin with this GUID and caches the
		/// answer for the rest of the process.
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

		// modded peers advertise themselves with a player property, the host shares the upgrade toggles as room properties
		private static bool _photonFlagSet = false;
		/// <summary>
		/// The player property key; its value is PLUGIN_VERSION.
		/// </summary>
		private const string PHOTON_FLAG = "PingIt";
		private const string ROOMPROP_PA = "pingit_pa_upgrade";
		private const string ROOMPROP_PI = "pingit_pi_upgrade";
		private static Room? _lastSyncedRoom;
		private static bool _lastSyncedPA;
		private static bool _lastSyncedPI;

		/// <summary>
		/// True only when this client is in a room, is not the master, and the master has no PingIt
		/// player property; until the master's property arrives, the host counts as vanilla.
		/// </summary>
		private static bool HostIsVanilla()
		{
			EnsurePhotonFlag();
			if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
				return false;
			var master = PhotonNetwork.MasterClient;
			return master != null && !master.CustomProperties.ContainsKey(PHOTON_FLAG);
		}

		/// <summary>
		/// A bool room property set by the host takes priority; without it the local config value
		/// is used.
		/// </summary>
		private static bool ResolveUpgradeToggle(string key, ConfigEntry<bool> localCfg)
		{
			var room = PhotonNetwork.CurrentRoom;
			if (room?.CustomProperties != null && room.CustomProperties.TryGetValue(key, out var v) && v is bool rv)
				return rv;
			return localCfg.Value;
		}

		// 1 when the feature is free (vanilla host or upgrade turned off), else the player's upgrade level, -1 when unknown
		private static int GetUpgradeLevel(string upgradeId, PlayerUpgrade? repoPU)
		{
			if (HostIsVanilla())
				return 1;
			if (upgradeId == "PingAnywhere" && !ResolveUpgradeToggle(ROOMPROP_PA, cfgPingAnywhereUpgrade))
				return 1;
			if (upgradeId == "PingInfo" && !ResolveUpgradeToggle(ROOMPROP_PI, cfgPingInfoUpgrade))
				return 1;
			// Without a registered upgrade or a known local player this returns -1, which callers
			// treat as not owned, since they test for a level above 0.
			if (repoPU != null && _localPlayer != null)
				return repoPU.GetLevel(_localPlayer);
			return -1;
		}

		internal static bool LocalHasPingInfo() => GetUpgradeLevel("PingInfo", _pingInfoUpgrade) > 0;

		internal static PlayerUpgrade? _pingAnywhereUpgrade = null;
		internal static PlayerUpgrade? _pingInfoUpgrade = null;
		/// <summary>
		/// Found in Awake when possible, otherwise on a later ping in Update.
		/// </summary>
		internal static PlayerAvatar? _localPlayer = null;
		internal static Camera? _mainCam = null;

		/// <summary>
		/// Starts far in the past so the first press is never on cooldown.
		/// </summary>
		private static float _lastPing = -999f;
		/// <summary>
		/// Shared by Aim and PiercingRaycast; RaycastNonAlloc fills at most these 32 slots.
		/// </summary>
		private readonly static RaycastHit[] _pierceHits = new RaycastHit[32];
		/// <summary>
		/// RaycastNonAlloc returns hits in no set order, so callers sort the filled part by
		/// distance with this comparer.
		/// </summary>
		private readonly static Comparer<RaycastHit> _byDistance = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
		/// <summary>
		/// The RoomVolume and Player layers are removed from the default mask, so rays pass through
		/// room volumes and player bodies.
		/// </summary>
		private readonly static int _pierceMask = Physics.DefaultRaycastLayers & ~LayerMask.GetMask("RoomVolume", "Player");

		/// <summary>
		/// Binds every config entry, loads the prefab bundle, registers the two upgrades, looks for
		/// the local avatar, creates the networked event and applies the Harmony patches.
		/// </summary>
		private void Awake()
		{
			Logger = base.Logger;

			cfgPingKey = Config.Bind("Ping", "Ping Key", PingKey.MiddleMouse,
				"Which key or mouse button triggers a ping.");
			cfgRange = Config.Bind("Ping", "Range", 20f,
				new ConfigDescription("How far out it tries to detect things to ping.",
					new AcceptableValueRange<float>(1f, 60f)));
			cfgCooldown = Config.Bind("Ping", "Cooldown", 0.5f,
				new ConfigDescription("How long between pings.",
					new AcceptableValueRange<float>(0f, 5f)));
			cfgDurValuable = Config.Bind("Duration", "Valuable", 15f,
				new ConfigDescription("How long valuable/death-head highlights last.",
					new AcceptableValueRange<float>(1f, 50f)));
			cfgDurItem = Config.Bind("Duration", "Item", 15f,
				new ConfigDescription("How long item/cart highlights last.",
					new AcceptableValueRange<float>(1f, 50f)));
			cfgDurEnemy = Config.Bind("Duration", "Enemy", 15f,
				new ConfigDescription("How long enemy highlights last.",
					new AcceptableValueRange<float>(1f, 50f)));
			cfgDurLocation = Config.Bind("Duration", "Location", 15f,
				new ConfigDescription("How long location pings last.",
					new AcceptableValueRange<float>(1f, 50f)));
			cfgDurCosmetic = Config.Bind("Duration", "Cosmetic", 15f,
				new ConfigDescription("How long cosmetic-box highlights last.",
					new AcceptableValueRange<float>(1f, 50f)));
			cfgTextSize = Config.Bind("Ping", "Value Text Size", 0.85f,
				new ConfigDescription("Size multiplier for the ping value text.",
					new AcceptableValueRange<float>(0.5f, 3f)));
			cfgMaxLocationPings = Config.Bind("Ping", "Max Location Pings", 3,
				new ConfigDescription("How many of your own location pings can be active at once before the oldest is removed.",
					new AcceptableValueRange<int>(1, 10)));
			cfgDebugLogging = Config.Bind("Ping", "Debug Logging", "Off",
				new ConfigDescription("Log extra info to the BepInEx console. Useful for diagnosing issues.",
					new AcceptableValueList<string>("Off", "On")));

			cfgPingAnywhereUpgrade = Config.Bind("Upgrades", "Ping Anywhere Upgrade", true,
				"When off, Ping Anywhere is free for everyone and the upgrade is removed from the shop.");
			cfgPingInfoUpgrade = Config.Bind("Upgrades", "Ping Info Upgrade", true,
				"When off, Ping Info is free for everyone and the upgrade is removed from the shop.");
			cfgLocationMapMarker = Config.Bind("Map", "Location Marker", true,
				"Show a pulsing dot on the map for location pings.");
			cfgEnemyMapMarker = Config.Bind("Map", "Enemy Marker", true,
				"Show a pulsing red dot on the map for enemy pings, following the enemy.");

			LoadBundle();
			// A failed registration is swallowed and leaves the field null, so GetUpgradeLevel
			// then reports -1 for that upgrade.
			try { _pingAnywhereUpgrade = Upgrades.RegisterUpgrade("PingAnywhere", null, null, null); } catch { }
			try { _pingInfoUpgrade = Upgrades.RegisterUpgrade("PingInfo", null, null, null); } catch { }
			// The local avatar may not exist yet when the plugin loads, and Update searches again
			// on the first ping.
			foreach (var avatar in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
				if (avatar.isLocal) { _localPlayer = avatar; break; }
			// The event name has to be the same on every peer for the pings to arrive.
			PingEvent = new NetworkedEvent("PingIt_TriggerPing", RemotePing);
			_harmony = new Harmony(PLUGIN_GUID);
			_harmony.PatchAll();
			Logger.LogInfo($"Ping nanobots initiated, {cfgRange.Value:F0}m range");
		}

		/// <summary>
		/// Marks this player as running the plugin by setting a player property, once per process,
		/// and only after Photon is connected with a local player.
		/// </summary>
		private static void EnsurePhotonFlag()
		{
			if (_photonFlagSet) return;
			if (!PhotonNetwork.IsConnected || PhotonNetwork.LocalPlayer == null) return;

			_photonFlagSet = true;
			// This Hashtable is Photon's type, which custom property APIs take.
			var hashtable = new Hashtable { [PHOTON_FLAG] = PLUGIN_VERSION };
			PhotonNetwork.LocalPlayer.SetCustomProperties(hashtable, null, null);
		}

		// host-sync of the two upgrade toggles via room properties
		private static void TryPushUpgradeRoomProps()
		{
			// Only the master client publishes the upgrade toggles.
			if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
				return;
			var room = PhotonNetwork.CurrentRoom;
			if (room == null)
				return;
			bool pa = cfgPingAnywhereUpgrade.Value;
			bool pi = cfgPingInfoUpgrade.Value;
			// Publishes only when the room or either toggle changed, so a config edit during a
			// session still reaches clients.
			if (room == _lastSyncedRoom && pa == _lastSyncedPA && pi == _lastSyncedPI)
				return;
			_lastSyncedRoom = room;
			_lastSyncedPA = pa;
			_lastSyncedPI = pi;
			room.SetCustomProperties(new Hashtable { [ROOMPROP_PA] = pa, [ROOMPROP_PI] = pi }, null, null);
		}

		private void Update()
		{
			// Runs every frame before the key check, so flags and room properties stay current
			// even when nobody pings.
			EnsurePhotonFlag();
			TryPushUpgradeRoomProps();

			if (!ConsumePingPress())
				return;

			DebugLog("ping consumed by PingIt.Update");

			// A dead player may ping only while the spectate camera is on their own death head.
			if (_localPlayer != null && _localPlayer.isDisabled)
			{
				var sc = SpectateCamera.instance;
				if (sc == null || sc.currentState != SpectateCamera.State.DeathHead)
				{
					DebugLog("dead but not controlling death head (state=" + (sc != null ? sc.currentState.ToString() : "no camera") + "), ping ignored");
					return;
				}
			}

			float now = Time.time;
			// Example: with a 0.5 s cooldown, a last ping at 10.0 and a press at 10.3, 0.2 s
			// remain and the press is ignored.
			if (now - _lastPing < cfgCooldown.Value)
			{
				DebugLog($"ping on cooldown ({cfgCooldown.Value - (now - _lastPing):F2}s left)");
				return;
			}
			// The timestamp is set before any target search, so a press that finds nothing still
			// starts the cooldown.
			_lastPing = now;

			// Falls back to any camera in the scene when there is no main camera.
			var cam = Camera.main ?? UnityEngine.Object.FindObjectOfType<Camera>();
			if (cam == null)
			{
				DebugLog("no camera, bailing");
				return;
			}

			if (_localPlayer == null)
			{
				foreach (var avatar in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
					if (avatar.isLocal) { _localPlayer = avatar; break; }
			}

			var result = Aim(cam, cfgRange.Value);
			string? enemyLooked = result.Type == PingTarget.Enemy
				? result.PhysGrab?.GetComponentInParent<EnemyParent>()?.enemyName
				: null;
			DebugLog($"look result: {result.Type} physgrab={result.PhysGrab?.name ?? "null"}" +
				(enemyLooked != null ? $" enemyName=\"{enemyLooked}\"" : ""));
			// With no target, the press becomes a location ping, which needs PingAnywhere or a
			// free feature.
			if (result.Type == PingTarget.None || result.PhysGrab == null)
			{
				// no target hit
				if (GetUpgradeLevel("PingAnywhere", _pingAnywhereUpgrade) <= 0)
				{
					DebugLog("no target and no PingAnywhere upgrade, bailing");
					return;
				}
				// The point is the first blocking surface along the view ray; grabbable objects
				// and open doors are passed through.
				if (PiercingRaycast(cam.transform.position, cam.transform.forward, cfgRange.Value, out var locHit))
				{
					DebugLog($"location ping at {locHit.point}");
					// The local actor number is the same key remote peers get from evt.Sender, so
					// each player's cap matches on every client.
					PingAtPos(locHit.point, PhotonNetwork.LocalPlayer.ActorNumber);
					var p = locHit.point;
					// Location payloads are x, y, z and the kind, with no target id.
					PingEvent?.RaiseEvent(new float[] { p.x, p.y, p.z, (int)PingWire.Location }, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
				}
				else
					DebugLog("piercing raycast found nothing");
				return;
			}

			DebugLog($"spawning highlight for {result.Type} on {result.PhysGrab.name}");
			// The highlight is shown locally first, then broadcast to others.
			Spawn(result.PhysGrab!, result.Type);

			// broadcast hit to others via REPOLib
			if (result.Type == PingTarget.Enemy && result.EnemyRb != null)
			{
				var enemyParent = result.EnemyRb.GetComponentInParent<EnemyParent>();
				var pv = enemyParent?.GetComponent<PhotonView>();
				// Enemy payloads add the view id of the EnemyParent's PhotonView as a fifth float,
				// or 0 when it has none.
				PingEvent?.RaiseEvent(new float[] { result.Position.x, result.Position.y, result.Position.z, (int)PingWire.Enemy, pv != null ? pv.ViewID : 0f }, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
			}
			else
			{
				// Death heads go out as Valuable, and receivers look for a death head when no
				// valuable is near.
				var wire = result.Type switch
				{
					PingTarget.Cart => PingWire.Cart,
					PingTarget.Item => PingWire.Item,
					PingTarget.Cosmetic => PingWire.Cosmetic,
					_ => PingWire.Valuable,
				};
				PingEvent?.RaiseEvent(new float[] { result.Position.x, result.Position.y, result.Position.z, (int)wire }, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
			}
		}

		/// <summary>
		/// Reads "pingbundle" from the plugin's folder; when it is missing or fails to load,
		/// prefabs stays empty and Spawn uses the vanilla discover graphic.
		/// </summary>
		private void LoadBundle()
		{
			var pluginDir = Path.GetDirectoryName(Info.Location);
			var bundlePath = Path.Combine(pluginDir, "pingbundle");
			if (!File.Exists(bundlePath))
			{
				Logger.LogError($"bundle missing at {bundlePath}");
				return;
			}
			var bundle = AssetBundle.LoadFromFile(bundlePath);
			if (bundle == null)
			{
				Logger.LogError("AssetBundle.LoadFromFile came back null");
				return;
			}
			prefabs[PingTarget.Valuable] = bundle.LoadAsset<GameObject>("ValuablePing");
			prefabs[PingTarget.Item] = bundle.LoadAsset<GameObject>("ItemPing");
			prefabs[PingTarget.Enemy] = bundle.LoadAsset<GameObject>("EnemyPing");
			prefabs[PingTarget.Location] = bundle.LoadAsset<GameObject>("LocationPing");
			prefabs[PingTarget.Cart] = bundle.LoadAsset<GameObject>("CartPing");
			prefabs[PingTarget.Cosmetic] = bundle.LoadAsset<GameObject>("CosmeticPing");
			// scoot gets its own item ping
			scootPingPrefab = bundle.LoadAsset<GameObject>("ScootPing");
			bundle.Unload(false); // Unload(false) keeps the loaded assets
			// older bundle fallbacks
			prefabs[PingTarget.Cart] ??= prefabs[PingTarget.Item];
			prefabs[PingTarget.Cosmetic] ??= prefabs[PingTarget.Valuable];
			// Each type still without a prefab is logged as an error.
			foreach (var kv in prefabs)
				if (kv.Value == null)
					Logger.LogError($"{kv.Key}Ping not in bundle");
		}

		/// <summary>
		/// An exactly zero centerPoint is taken as unset and the transform position is used, which
		/// is why Spawn zeroes it for enemies.
		/// </summary>
		internal static Vector3 GetCenter(PhysGrabObject pg)
		{
			Vector3 center = pg.centerPoint;
			if (center.x == 0f && center.y == 0f && center.z == 0f)
				return pg.transform.position;
			return center;
		}

		/// <summary>
		/// Looks on the component itself, then its children, then its parents, and returns null
		/// when none has a PhysGrabObject.
		/// </summary>
		internal static PhysGrabObject? GetPhysGrab(Component c)
		{
			var pg = c.GetComponent<PhysGrabObject>();
			if (pg != null) return pg;
			pg = c.GetComponentInChildren<PhysGrabObject>();
			if (pg != null) return pg;
			return c.GetComponentInParent<PhysGrabObject>();
		}

		// remote pings: find the target nearest the sent position
		private static void RemotePing(EventData evt)
		{
			var data = evt.CustomData as float[];
			if (data == null || data.Length < 4) return;
			Vector3 recv = new Vector3(data[0], data[1], data[2]);
			PingWire wireType = (PingWire)(int)data[3];
			if (wireType == PingWire.Location)
			{
				// The sender's actor number keys the per-player location cap.
				PingAtPos(recv, evt.Sender);
				return;
			}
			if (wireType == PingWire.Enemy)
			{
				// prefer the sent view id, else the nearest enemy
				EnemyRigidbody? target = null;
				// A view id of 0 or one that is not found leaves target null, and the nearest
				// enemy within 15 m is used instead.
				if (data.Length >= 5)
				{
					var pv = PhotonView.Find((int)data[4]);
					var parent = pv?.GetComponent<EnemyParent>();
					var enemy = parent != null ? parent.Enemy : null;
					target = enemy != null ? enemy.Rigidbody : null;
				}
				target ??= FindClosestEnemyRigidbody(recv, 15f * 15f);
				if (target == null) return;
				var pg = target.GetComponent<PhysGrabObject>();
				if (pg == null)
				{
					// Enemies without a PhysGrabObject get a temporary one that is removed after
					// the cleanup timer.
					pg = target.gameObject.AddComponent<PhysGrabObject>();
					UnityEngine.Object.Destroy(pg, MaxDuration() + 5f);
				}
				Spawn(pg, PingTarget.Enemy);
				return;
			}
			if (wireType == PingWire.Item || wireType == PingWire.Cart)
			{
				// Carts and items are both searched in the spawned-item list within 5 m, and the
				// kind only picks which highlight type is used.
				var attributes = FindClosestItem(recv, 5f * 5f);
				if (attributes == null) return;
				var pg = attributes.physGrabObject ?? GetPhysGrab(attributes);
				if (pg == null) return;
				var type = wireType == PingWire.Cart ? PingTarget.Cart : PingTarget.Item;
				Spawn(pg, type);
				return;
			}
			if (wireType == PingWire.Cosmetic)
			{
				var cosmetic = FindClosestCosmetic(recv, 5f * 5f);
				if (cosmetic == null) return;
				var pg = GetPhysGrab(cosmetic);
				// pg can be null here; Spawn returns at once in that case.
				Spawn(pg, PingTarget.Cosmetic);
				return;
			}
			// Valuables within 5 m are tried first, then death heads within the same radius.
			var valuable = FindClosestValuable(recv, 5f * 5f);
			if (valuable != null)
			{
				var pg = valuable.physGrabObject ?? GetPhysGrab(valuable);
				if (pg == null) return;
				Spawn(pg, PingTarget.Valuable);
				return;
			}
			// death heads arent in the valuable list
			var deathHead = FindClosestDeathHead(recv, 5f * 5f);
			if (deathHead == null) return;
			var dhPg = deathHead.GetComponent<PhysGrabObject>() ?? AddDeathHeadProxy(deathHead);
			Spawn(dhPg, PingTarget.Valuable);
		}
		/// <summary>
		/// Gives a death head a temporary PhysGrabObject so it can be highlighted; the component is
		/// removed after the cleanup timer.
		/// </summary>
		private static PhysGrabObject AddDeathHeadProxy(PlayerDeathHead dh)
		{
			var pg = dh.gameObject.AddComponent<PhysGrabObject>();
			UnityEngine.Object.Destroy(pg, MaxDuration() + 5f);
			return pg;
		}

	// aim raycast source of truth
	internal static LookResult Aim(Camera cam, float range)
		{
			Vector3 origin = cam.transform.position;
			Vector3 dir = cam.transform.forward;
			float maxSqDist = range * range;

			PhysGrabObject? valPg = null, itemPg = null, enemyPg = null, cosmeticPg = null, wallPg = null;
			EnemyRigidbody? enemyRb = null;
			// Starting at 1 makes 1 m from the ray the widest accepted miss for valuables and
			// items.
			float bestValSq = 1f, bestItemSq = 1f;
			const float halo = 1f;
			float bestEnemySq = float.MaxValue, bestCosmeticSq = float.MaxValue;
			Vector3 valPos = default, itemPos = default, enemyPos = default, cosmeticPos = default;

			// valuables
			var valuables = ValuableDirector.instance?.valuableList;
			if (valuables != null)
			{
				foreach (var val in valuables)
				{
					if (val == null) continue;
					var pg = val.physGrabObject ?? GetPhysGrab(val);
					if (pg == null) continue;
					var detector = pg.GetComponent<PhysGrabObjectImpactDetector>();
					// Valuables already in a cart are never picked.
					if (detector != null && detector.inCart) continue;
					Vector3 center = GetCenter(pg);
					Vector3 v = center - origin;
					if (v.sqrMagnitude > maxSqDist || Vector3.Dot(dir, v) < 0f) continue;
					float h = Vector3.Cross(dir, v).sqrMagnitude;
					if (h >= bestValSq) continue;
					bestValSq = h;
					valPg = pg;
					valPos = center;
				}
			}

			// death heads
			foreach (var dh in _deathHeads)
			{
				if (dh == null) continue;
				// The local player's own head is skipped.
				if (dh.playerAvatar == _localPlayer) continue; // skip our own head

				Vector3 pos = dh.transform.position;
				Vector3 v = pos - origin;
				if (v.sqrMagnitude > maxSqDist || Vector3.Dot(dir, v) < 0f) continue;
				float h = Vector3.Cross(dir, v).sqrMagnitude;
				if (h >= bestValSq) continue;
				// A PhysGrabObject is added only to a head that has already won on score, and it
				// is removed after the cleanup timer.
				var pg = dh.GetComponent<PhysGrabObject>();
				if (pg == null)
				{
					pg = dh.gameObject.AddComponent<PhysGrabObject>();
					UnityEngine.Object.Destroy(pg, MaxDuration() + 5f);
				}
				bestValSq = h;
				valPg = pg;
				valPos = GetCenter(pg);
			}

			// items
			var items = ItemManager.instance?.spawnedItems;
			if (items != null)
			{
				foreach (var attr in items)
				{
					if (attr == null) continue;
					var pg = attr.physGrabObject ?? GetPhysGrab(attr);
					if (pg == null) continue;
					Vector3 center = GetCenter(pg);
					Vector3 v = center - origin;
					if (v.sqrMagnitude > maxSqDist || Vector3.Dot(dir, v) < 0f) continue;
					float h = Vector3.Cross(dir, v).sqrMagnitude;
					if (h >= bestItemSq) continue;
					bestItemSq = h;
					itemPg = pg;
					itemPos = center;
				}
			}

			// piercing raycast for enemies and cosmetics
			int hitCount = Physics.RaycastNonAlloc(origin, dir, _pierceHits, range, _pierceMask, QueryTriggerInteraction.Ignore);
			if (hitCount > 0)
			{
				// Sorting nearest first lets the loop stop at the first wall, enemy or cosmetic.
				System.Array.Sort(_pierceHits, 0, hitCount, _byDistance);
				for (int i = 0; i < hitCount; i++)
				{
					var col = _pierceHits[i].collider;
					// Colliders whose name contains "navmesh" in any case are ignored.
					if (col.name.IndexOf("navmesh", StringComparison.OrdinalIgnoreCase) >= 0) continue;

					var enemyParent = col.GetComponentInParent<EnemyParent>();
					if (enemyParent != null)
					{
						var enemy = enemyParent.Enemy;
						var rb = enemy != null ? enemy.Rigidbody : null;
						if (rb != null)
						{
							var body = rb.rb;
							// Uses the physics centre of mass when the body is active, otherwise
							// the follow target raised by yOffset.
							Vector3 captured = body != null && rb.gameObject.activeSelf
								? body.worldCenterOfMass
								: rb.followTarget.position + Vector3.up * rb.yOffset;
							var pg = rb.GetComponent<PhysGrabObject>();
							if (pg == null)
							{
								pg = rb.gameObject.AddComponent<PhysGrabObject>();
								UnityEngine.Object.Destroy(pg, MaxDuration() + 5f);
							}
							Vector3 delta = _pierceHits[i].point - origin;
							// The hit point lies on the ray, so this score is about zero and an
							// enemy on the ray beats any cone pick in the comparisons below,
							// unless the pick is a Cart.
							bestEnemySq = Vector3.Cross(dir, delta).sqrMagnitude;
							enemyPg = pg;
							enemyRb = rb;
							enemyPos = captured;
						}
						break;
					}

					// cosmetics
					var cosmetic = col.GetComponentInParent<CosmeticWorldObject>();
					if (cosmetic != null)
					{
						var pg = GetPhysGrab(cosmetic);
						if (pg != null)
						{
							Vector3 center = GetCenter(pg);
							Vector3 delta = _pierceHits[i].point - origin;
							// Like the enemy score, this comes out about zero because the hit
							// point is on the ray.
							bestCosmeticSq = Vector3.Cross(dir, delta).sqrMagnitude;
							cosmeticPg = pg;
							cosmeticPos = center;
						}
						break;
					}

					// The nearest grabbable collider is remembered and the ray goes on past it;
					// any other collider ends the loop as a wall.
					var hit = col.GetComponentInParent<PhysGrabObject>();
					if (hit != null) { if (wallPg == null) wallPg = hit; }
					else break;
				}
			}
			if (valPg == null && itemPg == null && enemyRb == null && cosmeticPg == null)
				return new LookResult { Type = PingTarget.None };

			// ties go to the item
			bool preferItem = itemPg != null && (valPg == null || bestItemSq <= bestValSq);
			PingTarget chosenType = preferItem ? PingTarget.Item : PingTarget.Valuable;
			PhysGrabObject? chosenPg = preferItem ? itemPg : valPg;
			Vector3 chosenPos = preferItem ? itemPos : valPos;
			float chosenSq = preferItem ? bestItemSq : bestValSq;
			// Items that carry a PhysGrabCart are pinged as carts.
			if (chosenType == PingTarget.Item && itemPg != null && itemPg.GetComponent<PhysGrabCart>() != null)
				chosenType = PingTarget.Cart;

			// a physgrab hit by the ray beats the cone pick if its close enough
			if (wallPg != null && wallPg != chosenPg)
			{
				Vector3 wc = GetCenter(wallPg);
				Vector3 v = wc - origin;
				if (v.sqrMagnitude <= maxSqDist && Vector3.Dot(dir, v) >= 0f)
				{
					float h = Vector3.Cross(dir, v).sqrMagnitude;
					// The object the ray hit wins if its score is under 1.5 times the current
					// pick; with nothing picked the current score is 1, so the limit is 1.5.
					if (h < chosenSq * (halo + 0.5f))
					{
						var valHit = wallPg.GetComponent<ValuableObject>();
						var itemHit = wallPg.GetComponent<ItemAttributes>();
						// The ray hit only takes over if it is a valuable or an item; other
						// grabbable objects are ignored.
						if (valHit != null)
						{
							chosenType = PingTarget.Valuable;
							chosenPg = wallPg;
							chosenPos = wc;
							chosenSq = h;
						}
						else if (itemHit != null)
						{
							chosenType = wallPg.GetComponent<PhysGrabCart>() != null ? PingTarget.Cart : PingTarget.Item;
							chosenPg = wallPg;
							chosenPos = wc;
							chosenSq = h;
						}
					}
				}
			}

			// A cosmetic on the ray beats the pick when its score is lower or nothing has been
			// picked.
			if (cosmeticPg != null && (chosenPg == null || bestCosmeticSq < chosenSq))
			{
				chosenType = PingTarget.Cosmetic;
				chosenPg = cosmeticPg;
				chosenPos = cosmeticPos;
				chosenSq = bestCosmeticSq;
			}

			// An enemy never replaces a Cart pick.
			bool chooseEnemy = enemyPg != null &&
				chosenType != PingTarget.Cart &&
				(chosenPg == null || bestEnemySq < chosenSq);

			if (chooseEnemy)
				return new LookResult { Type = PingTarget.Enemy, PhysGrab = enemyPg, EnemyRb = enemyRb, Position = enemyPos };
			if (chosenPg != null)
			{
				// hidden behind a wall
				if (chosenType != PingTarget.Cosmetic && !LOSClear(origin, chosenPos, chosenPg.transform))
				{
					if (enemyPg != null)
						return new LookResult { Type = PingTarget.Enemy, PhysGrab = enemyPg, EnemyRb = enemyRb, Position = enemyPos };
					return new LookResult { Type = PingTarget.None };
				}
				return new LookResult { Type = chosenType, PhysGrab = chosenPg, Position = chosenPos };
			}
			// only an enemy left
			return new LookResult { Type = PingTarget.Enemy, PhysGrab = enemyPg, EnemyRb = enemyRb, Position = enemyPos };
		}

		/// <summary>
		/// Casts toward the target, stopping 0.1 m short; the view is clear when nothing blocks,
		/// when the blocker is part of the target's hierarchy, when it lies within 0.3 m of the
		/// target (0.09 is 0.3 squared), or when an open door was passed anywhere along the ray.
		/// </summary>
		private static bool LOSClear(Vector3 from, Vector3 to, Transform root)
		{
			Vector3 d = to - from;
			if (!PiercingRaycast(from, d.normalized, d.magnitude - 0.1f, out var hit, out var passedHinge))
				return true;
			Transform t = hit.collider.transform;
			if (root != null && (t.IsChildOf(root) || root.IsChildOf(t)))
				return true;
			// hit right at the target
			if ((hit.point - to).sqrMagnitude < 0.09f)
				return true;
			// an open door in the way counts as clear
			return passedHinge;
		}

		/// <summary>
		/// Same search, with the passed-hinge flag thrown away.
		/// </summary>
		internal static bool PiercingRaycast(Vector3 origin, Vector3 dir, float range, out RaycastHit result)
		{
			return PiercingRaycast(origin, dir, range, out result, out _);
		}

		/// <summary>
		/// Returns the nearest blocking hit: a closed hinge, or any collider that is neither
		/// grabbable nor a hinge; grabbable objects and open hinges are passed, and passedHinge
		/// records that an open hinge was seen. Returns false with a default hit when nothing
		/// blocks within range.
		/// </summary>
		internal static bool PiercingRaycast(Vector3 origin, Vector3 dir, float range, out RaycastHit result, out bool passedHinge)
		{
			passedHinge = false;
			int hitCount = Physics.RaycastNonAlloc(origin, dir, _pierceHits, range, _pierceMask, QueryTriggerInteraction.Ignore);
			if (hitCount == 0)
			{
				result = default;
				return false;
			}
			System.Array.Sort(_pierceHits, 0, hitCount, _byDistance);
			for (int i = 0; i < hitCount; i++)
			{
				var col = _pierceHits[i].collider;
				if (col.name.IndexOf("navmesh", StringComparison.OrdinalIgnoreCase) >= 0) continue;
				var pgHit = col.GetComponentInParent<PhysGrabObject>();
				if (pgHit != null)
				{
					// The hinge is looked up on the grabbable object itself, so a grabbable door
					// counts as blocking only when closed.
					var hinge = pgHit.GetComponent<PhysGrabHinge>();
					if (hinge != null && hinge.closed)
					{
						result = _pierceHits[i];
						return true;
					}
					if (hinge != null)
						passedHinge = true; // open door: look past it
					continue;
				}
				var hingeHit = col.GetComponentInParent<PhysGrabHinge>();
				if (hingeHit != null)
				{
					if (hingeHit.closed)
					{
						result = _pierceHits[i];
						return true;
					}
					passedHinge = true;
					continue;
				}
				result = _pierceHits[i];
				return true;
			}
			result = default;
			return false;
		}

		/// <summary>
		/// Uses a strict comparison, so an object exactly at the limit is not found, and on a tie
		/// the earlier list entry wins.
		/// </summary>
		private static ValuableObject? FindClosestValuable(Vector3 pos, float maxSqDist)
		{
			var valuables = ValuableDirector.instance?.valuableList;
			if (valuables == null) return null;
			ValuableObject? closest = null;
			float closestSq = maxSqDist;
			foreach (var val in valuables)
			{
				if (val == null) continue;
				var pg = val.physGrabObject;
				// Valuables without a PhysGrabObject are measured from their transform.
				Vector3 center = pg != null ? GetCenter(pg) : val.transform.position;
				float sq = (center - pos).sqrMagnitude;
				if (sq < closestSq)
				{
					closestSq = sq;
					closest = val;
				}
			}
			return closest;
		}

		/// <summary>
		/// Scans the shared death head list and skips destroyed entries.
		/// </summary>
		private static PlayerDeathHead? FindClosestDeathHead(Vector3 pos, float maxSqDist)
		{
			PlayerDeathHead? closest = null;
			float closestSq = maxSqDist;
			for (int i = 0; i < _deathHeads.Count; i++)
			{
				var dh = _deathHeads[i];
				if (dh == null) continue;
				float sq = (dh.transform.position - pos).sqrMagnitude;
				if (sq < closestSq)
				{
					closestSq = sq;
					closest = dh;
				}
			}
			return closest;
		}

		/// <summary>
		/// Items are measured from their PhysGrabObject centre when they have one, else from their
		/// transform.
		/// </summary>
		private static ItemAttributes? FindClosestItem(Vector3 pos, float sqRange)
		{
			var items = ItemManager.instance?.spawnedItems;
			if (items == null) return null;
			ItemAttributes? closest = null;
			float closestSq = sqRange;
			for (int i = 0; i < items.Count; i++)
			{
				var a = items[i];
				if (a == null) continue;
				var pg2 = a.physGrabObject;
				float sq = ((pg2 != null ? GetCenter(pg2) : a.transform.position) - pos).sqrMagnitude;
				if (sq < closestSq)
				{
					closestSq = sq;
					closest = a;
				}
			}
			return closest;
		}

		private static CosmeticWorldObject[]? _cosmeticCache;
		/// <summary>
		/// The cache is rebuilt when it is missing, when its first entry is destroyed, or on
		/// request; a miss retries once with a fresh scan so newly spawned cosmetics are found, and
		/// that retry does not recurse again.
		/// </summary>
		private static CosmeticWorldObject? FindClosestCosmetic(Vector3 pos, float maxSqDist, bool refill = false)
		{
			if (refill || _cosmeticCache == null || (_cosmeticCache.Length > 0 && _cosmeticCache[0] == null))
				_cosmeticCache = UnityEngine.Object.FindObjectsOfType<CosmeticWorldObject>();
			CosmeticWorldObject? closest = null;
			float closestSq = maxSqDist;
			foreach (var co in _cosmeticCache)
			{
				if (co == null) continue;
				float sq = (co.transform.position - pos).sqrMagnitude;
				if (sq < closestSq) { closestSq = sq; closest = co; }
			}
			return closest == null && !refill ? FindClosestCosmetic(pos, maxSqDist, true) : closest;
		}

		// nearest EnemyParent within maxSqDist
		private static EnemyRigidbody? FindClosestEnemyRigidbody(Vector3 pos, float maxSqDist)
		{
			// Inactive or missing rigidbodies are skipped, and distance is measured to the
			// rigidbody's follow target rather than to the body.
			if (EnemyDirector.instance == null) return null;
			var list = EnemyDirector.instance.enemiesSpawned;
			if (list.Count == 0) return null;
			EnemyRigidbody? closest = null;
			float closestSq = maxSqDist;
			foreach (var ep in list)
			{
				if (ep == null) continue;
				var enemy = ep.Enemy;
				if (enemy == null) continue;
				var rb = enemy.Rigidbody;
				if (rb == null || !rb.gameObject.activeSelf) continue;
				float sq = (rb.followTarget.position - pos).sqrMagnitude;
				if (sq < closestSq) { closestSq = sq; closest = rb; }
			}
			return closest;
		}
	}
}
