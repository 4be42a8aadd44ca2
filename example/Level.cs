/*
 * Builds a fixed scene for exercising the plug-in. It first fakes a connected Photon room, then
 * creates the game's manager singletons, two avatars, a main camera, some geometry, valuables,
 * items, one enemy, a cosmetic box, a death head, a map and the UI pieces. Each manager's Awake
 * runs as soon as it is added to the active Game object, so its static instance exists before
 * later steps register objects in its lists (valuables, spawned items, spawned enemies, players).
 * Every top-level object is made through Root or Box, which record it in Roots; Destroy walks that
 * list, and children go with their parent. The public fields keep handles to the objects a caller
 * moves or inspects.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Example;

/// <summary>
/// The game's part: one small level with two players in one room, the local one being the master.
/// </summary>
public class Level
{
    /// <summary>
    /// Static, so every Level shares the same two Player objects. Actor numbers 1 and 2 are the
    /// keys of the room's player table and the OwnerActorNr values of the two avatars.
    /// </summary>
    public static readonly Player Me = new(1, "Sam"), Mate = new(2, "Alex");
    /// <summary>
    /// Holds only objects created through Root or Box. The hunter's body cube is a child and is not
    /// listed, but it is destroyed with its parent.
    /// </summary>
    public readonly List<GameObject> Roots = new();
    public PlayerAvatar Local, Teammate;
    public Camera Camera;
    public ValuableObject Clock, Vase;
    public ItemAttributes Flashlight, Cart, Scooter;
    public EnemyParent Hunter;
    public CosmeticWorldObject Cosmetic;
    public PlayerDeathHead Head;
    public GameObject Door;

    public Level()
    {
        // Set before anything is built, so the components created below already see a connected
        // room in which the local actor 1 is master client.
        PhotonNetwork.IsConnected = true;
        PhotonNetwork.LocalPlayer = Me;
        PhotonNetwork.CurrentRoom = new Room { MasterClientId = 1, Players = { [1] = Me, [2] = Mate } };

        // One object carries all the manager singletons. Because the object is active, each Awake
        // stores its instance as soon as the component is added.
        var game = Root("Game");
        var valuables = game.AddComponent<ValuableDirector>();
        var items = game.AddComponent<ItemManager>();
        var enemies = game.AddComponent<EnemyDirector>();
        // The haul list gets one empty object named Haul, so the list is not empty.
        game.AddComponent<RoundDirector>().dollarHaulList.Add(Root("Haul"));
        var director = game.AddComponent<GameDirector>();
        game.AddComponent<StatsManager>();
        game.AddComponent<ShopManager>();
        game.AddComponent<SpectateCamera>();

        // The local avatar starts at the origin, under the camera placed below. The teammate
        // stands 8 units along x and 3 back along z.
        Local = Avatar("Sam", 1, true, new Vector3(0f, 0f, 0f));
        Teammate = Avatar("Alex", 2, false, new Vector3(8f, 0f, -3f));
        // The teammate is marked disabled while it still stays in the director's player list.
        Teammate.isDisabled = true;
        director.PlayerList.AddRange(new[] { Local, Teammate });
        var cam = Root("Main Camera");
        // Camera.main matches this tag, so this is the camera used for screen projection. It sits
        // 1.6 above the local avatar, the same eye height the at command keeps.
        cam.tag = "MainCamera";
        Camera = cam.AddComponent<Camera>();
        cam.transform.position = new Vector3(0f, 1.6f, 0f);

        // The floor box spans y from -1 to 0, so its top is the ground at y 0.
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        // The wall and the door both sit on the line z 12. The wall covers x 1 to 10 and the door
        // covers x -1 to 1 and y 0 to 2, closing the gap straight ahead of the origin.
        Box("Wall", new Vector3(5.5f, 1.5f, 12f), new Vector3(9f, 3f, 0.3f));
        Door = Box("Door", new Vector3(0f, 1f, 12f), new Vector3(2f, 2f, 0.2f));
        Door.AddComponent<PhysGrabObject>();
        Door.AddComponent<PhysGrabHinge>().closed = true;
        // The extraction point has no mesh or collider, only a position.
        Root("Extraction Point").AddComponent<ExtractionPoint>().transform.position = new Vector3(-8f, 0f, -4f);

        // The current value of 1200 is below the original 1500, as for a valuable that has lost
        // value. It stands in plain view, 6 units ahead of the origin.
        Clock = Valuable("Clock", new Vector3(0f, 0.5f, 6f), 1200f, 1500f, valuables);
        // Only the clock gets a RoomVolumeCheck, sized 0.6 on each axis.
        var rvc = Clock.gameObject.AddComponent<RoomVolumeCheck>();
        rvc.currentSize = new Vector3(0.6f, 0.6f, 0.6f);
        // Placed behind the closed door. A ray from the camera at (0, 1.6, 0) to (0, 0.5, 15)
        // reaches z 12 at y 1.6 - 1.1 * 12 / 15 = 0.72 and x 0, which is inside the door box.
        Vase = Valuable("Vase", new Vector3(0f, 0.5f, 15f), 800f, 800f, valuables);

        Flashlight = Item("Flashlight", new Vector3(2f, 0.25f, 5f), new Vector3(0.3f, 0.3f, 0.5f), items);
        Flashlight.gameObject.AddComponent<ItemBattery>().batteryLife = 45f;
        // The cart box spans x -2.6 to -1.4 and z 5.2 to 6.8, so it holds the Cup at x -2.3 and
        // the Bowl at x -1.7 created below.
        Cart = Item("C.A.R.T.", new Vector3(-2f, 0.5f, 6f), new Vector3(1.2f, 1f, 1.6f), items);
        var cart = Cart.gameObject.AddComponent<PhysGrabCart>();
        // Two items and a haul of 3000 agree with the Cup and Bowl values, 1000 + 2000.
        cart.itemsInCartCount = 2;
        cart.haulCurrent = 3000;
        // Cup and Bowl get the same current and original value, and their impact detectors flag
        // them as in the cart.
        foreach (var (name, x, value) in new[] { ("Cup", -2.3f, 1000f), ("Bowl", -1.7f, 2000f) })
            Valuable(name, new Vector3(x, 0.5f, 6f), value, value, valuables)
                .gameObject.AddComponent<PhysGrabObjectImpactDetector>().inCart = true;
        Scooter = Item("Scooter", new Vector3(4f, 0.5f, 8f), new Vector3(1f, 1f, 1.5f), items);
        // Two empty seats, so no player is riding the scooter.
        Scooter.gameObject.AddComponent<ItemVehicle>().seats = new[] { new ItemVehicle.Seat(), new ItemVehicle.Seat() };

        var hunter = Root("Hunter");
        hunter.transform.position = new Vector3(-6f, 0f, 12f);
        Hunter = hunter.AddComponent<EnemyParent>();
        Hunter.enemyName = "Hunter";
        hunter.AddComponent<PhotonView>().ViewID = 1001;
        // The room volume is 1 by 2 by 1 with its check point 1 unit above the enemy's feet,
        // matching the body cube below.
        var volume = hunter.AddComponent<RoomVolumeCheck>();
        volume.currentSize = new Vector3(1f, 2f, 1f);
        volume.CheckPosition = new Vector3(0f, 1f, 0f);
        Hunter.Enemy = hunter.AddComponent<Enemy>();
        Hunter.Enemy.Health = hunter.AddComponent<EnemyHealth>();
        // The enemy starts hurt: 80 current health against the component's default of 100.
        Hunter.Enemy.Health.healthCurrent = 80;
        // The body is a child of the hunter, not a root. With worldPositionStays false, its local
        // offset (0, 1, 0) and scale (1, 2, 1) put it at x -6, z 12, spanning y 0 to 2.
        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = "Hunter Body";
        body.transform.SetParent(hunter.transform, false);
        body.transform.localPosition = new Vector3(0f, 1f, 0f);
        body.transform.localScale = new Vector3(1f, 2f, 1f);
        // The enemy's rigidbody component lives on the body, holds the body's Rigidbody and
        // follows the body's own transform.
        var erb = Hunter.Enemy.Rigidbody = body.AddComponent<EnemyRigidbody>();
        erb.rb = body.AddComponent<Rigidbody>();
        erb.followTarget = body.transform;
        // Registering with the enemy director is what makes the hunter a spawned enemy.
        enemies.enemiesSpawned.Add(Hunter);

        var box = Box("Cosmetic Box", new Vector3(-3f, 0.25f, 3f), new Vector3(0.5f, 0.5f, 0.5f));
        box.AddComponent<PhysGrabObject>();
        Cosmetic = box.AddComponent<CosmeticWorldObject>();
        Cosmetic.rarity = SemiFunc.Rarity.Rarity3;
        Cosmetic.healthAmountTarget = 0.6f;

        var head = Box("Alex's Head", new Vector3(3f, 0.25f, 4f), new Vector3(0.5f, 0.5f, 0.5f));
        head.AddComponent<PhysGrabObject>();
        Head = head.AddComponent<PlayerDeathHead>();
        // The head belongs to the disabled teammate.
        Head.playerAvatar = Teammate;

        var overlay = Root("Map Overlay");
        // The overlay sits far from the level. Map entities are placed at world position times
        // Map.Scale plus this offset, so with Scale 0.1 the clock at (0, 0.5, 6) maps to (100,
        // 0.05, 100.6).
        overlay.transform.position = new Vector3(100f, 0f, 100f);
        var map = Root("Map").AddComponent<Map>();
        // The map takes the local avatar's transform as its player source. It uses the overlay as
        // the parent that MapCustom puts its icons under.
        map.playerTransformSource = Local.transform;
        map.OverLayerParent = overlay.transform;
        // The map camera stands 10 units above the overlay origin and draws only the Map layer. An
        // orthographic size of 1.5 shows 3 map units top to bottom, which at Scale 0.1 is 30 world
        // units.
        var mapCam = Root("Map Camera").AddComponent<Camera>();
        mapCam.transform.position = new Vector3(100f, 10f, 100f);
        mapCam.orthographic = true;
        mapCam.orthographicSize = 1.5f;
        mapCam.cullingMask = 1 << LayerMask.NameToLayer("Map");
        // Nothing here keeps this sprite or its 16 by 16 texture; it exists only as a live object
        // named Map Icon Head.
        Sprite.Create(new Texture2D(16, 16, TextureFormat.RGBA32, false), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f).name = "Map Icon Head";

        Root("HUD Canvas").AddComponent<HUDCanvas>();
        var ui = Root("World Space UI Value");
        // The text component goes on first, and adding it turns the object's transform into a
        // RectTransform.
        ui.AddComponent<TMPro.TextMeshProUGUI>();
        ui.AddComponent<WorldSpaceUIValue>();
        var graphic = Root("Valuable Discover Graphic");
        // Deactivated before the graphic component is added, because its waitTimer starts at 0 and
        // an active copy would run Update and destroy itself on the first frame. While inactive it
        // also never runs Awake and never shows up in FindObjectsOfType.
        graphic.SetActive(false);
        graphic.AddComponent<ValuableDiscoverGraphic>().sound = new Sound();
        // ValuableDiscover.New clones this prefab when no other prefab is given. It activates the
        // clone and starts its timer at waitTime, 3 s, which is 60 frames of 0.05 s.
        Root("Valuable Discover").AddComponent<ValuableDiscover>().graphicPrefab = graphic;
    }

    /// <summary>Destroys every object of the level at the end of the next frame.</summary>
    public void Destroy()
    {
        // Each root is queued through Object.Destroy, and its children go with it.
        foreach (var go in Roots) Object.Destroy(go);
    }

    /// <summary>
    /// Creates an empty, active object and records it in Roots.
    /// </summary>
    GameObject Root(string name)
    {
        var go = new GameObject(name);
        Roots.Add(go);
        return go;
    }

    /// <summary>
    /// CreatePrimitive gives a unit cube mesh and a BoxCollider, so localScale alone sets the box's
    /// size. The result is recorded in Roots like the objects made by Root.
    /// </summary>
    GameObject Box(string name, Vector3 position, Vector3 size)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.position = position;
        go.transform.localScale = size;
        Roots.Add(go);
        return go;
    }

    /// <summary>
    /// The avatar goes on the Player layer. Its PhotonView's owner actor ties it to the matching
    /// player in the room.
    /// </summary>
    PlayerAvatar Avatar(string name, int actor, bool local, Vector3 position)
    {
        var go = Root(name);
        go.layer = LayerMask.NameToLayer("Player");
        go.transform.position = position;
        var view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = actor;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.isLocal = local;
        avatar.photonView = view;
        return avatar;
    }

    /// <summary>
    /// Every valuable is a 0.5 cube of medium volume whose value counts as already set, and it is
    /// added to the valuable director's list.
    /// </summary>
    ValuableObject Valuable(string name, Vector3 position, float value, float original, ValuableDirector director)
    {
        var go = Box(name, position, new Vector3(0.5f, 0.5f, 0.5f));
        var vo = go.AddComponent<ValuableObject>();
        vo.physGrabObject = go.AddComponent<PhysGrabObject>();
        vo.volumeType = ValuableObject.VolumeType.Medium;
        vo.dollarValueSet = true;
        vo.dollarValueCurrent = value;
        vo.dollarValueOriginal = original;
        director.valuableList.Add(vo);
        return vo;
    }

    /// <summary>
    /// The item name is the object's name, and the item joins the item manager's spawned list.
    /// </summary>
    ItemAttributes Item(string name, Vector3 position, Vector3 size, ItemManager manager)
    {
        var go = Box(name, position, size);
        var ia = go.AddComponent<ItemAttributes>();
        ia.itemName = name;
        ia.physGrabObject = go.AddComponent<PhysGrabObject>();
        manager.spawnedItems.Add(ia);
        return ia;
    }
}
