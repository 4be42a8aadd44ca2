// Stand-in for the game's own classes (global namespace), which are not on this machine: the
// fields the plug-in reads, the singletons it finds, and the few behaviours it relies on (the
// discover highlight, the map's custom entities, the shop's item list).
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using REPOLib.Modules;
using TMPro;
using UnityEngine;

/// <summary>
/// Each singleton's static field is set only in Awake, so it stays null until that object has
/// awoken. ValuableDiscover.New spawns a highlight whose Update counts its timer down from waitTime
/// and destroys it at zero. StatsManager.Start fills itemDictionary from the registered upgrades,
/// which ShopManager.GetAllItemsFromStatsManager then copies into potentialItems. It leaves out any
/// item with maxPurchase set and a maxPurchaseAmount of zero. When autoAdd is set and a Map exists,
/// MapCustom.Start creates a sprite icon under the map's overlay parent, and the MapCustomEntity
/// follows it each frame until the MapCustom is destroyed.
/// </summary>
public class PhysGrabObject : MonoBehaviour
{
    public Vector3 centerPoint;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool closed;
}

public class PhysGrabCart : MonoBehaviour
{
    public int itemsInCartCount;
    public int haulCurrent;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public Vector3 currentSize;
    public Vector3 CheckPosition;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public bool isDisabled;
    public string playerName;
    public PhotonView photonView;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    private void Start() { }
    private void OnDestroy() { }
}

public class ValuableObject : MonoBehaviour
{
    public enum VolumeType { Small, Medium, Big }
    public PhysGrabObject physGrabObject;
    public VolumeType volumeType;
    public bool dollarValueSet;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new();
    private void Awake() => instance = this;
}

public class Sound { }

/// <summary>The game's highlight: counts waitTimer down and removes itself at zero.</summary>
public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover }
    public Sound sound;
    public PhysGrabObject target;
    public float waitTime = 3f;
    public float waitTimer;

    private void Update()
    {
        waitTimer -= Time.deltaTime;
        if (waitTimer <= 0f) Destroy(gameObject);
    }
}

public class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;
    public GameObject graphicPrefab;
    private void Awake() => instance = this;

    /// <summary>Puts the game's own highlight on a target, from the given prefab or the default one.</summary>
    public void New(PhysGrabObject target, ValuableDiscoverGraphic.State state, GameObject prefab)
    {
        GameObject obj = Instantiate(prefab ?? graphicPrefab, transform);
        obj.SetActive(true);
        var g = obj.GetComponent<ValuableDiscoverGraphic>();
        g.target = target;
        g.waitTimer = g.waitTime;
    }
}

public class ItemAttributes : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public string itemName;
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new();
    private void Awake() => instance = this;
}

public class ItemVehicle : MonoBehaviour
{
    public enum State { Idle, Tumbled }
    public class Seat
    {
        public PlayerAvatar seatedPlayer;
    }
    public State currentState;
    public Seat[] seats;
}

public class ItemValuableBox : MonoBehaviour
{
    public List<PhysGrabObject> validObjectsInBox = new();
    public float currentValue;
}

public class ItemBattery : MonoBehaviour
{
    public bool isUnchargable;
    public float batteryLife = 100f;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public Transform followTarget;
    public float yOffset;
}

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public Enemy Enemy;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();
    private void Awake() => instance = this;
}

public class CosmeticWorldObject : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
    public float healthAmountTarget;
}

public class ExtractionPoint : MonoBehaviour { }

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new();
    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
    private void Awake() => instance = this;
}

public class Item : Object
{
    public bool maxPurchase;
    public int maxPurchaseAmount;
}

public class StatsManager : MonoBehaviour
{
    public class UpgradeInfo
    {
        public string displayName;
    }
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, UpgradeInfo> upgradesInfo = new();
    private void Awake() => instance = this;

    /// <summary>Lists each registered upgrade under its id, so the shop can offer it.</summary>
    private void Start()
    {
        foreach (var u in Upgrades.PlayerUpgrades.Values) itemDictionary[u.UpgradeId] = u.Item;
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItems = new();
    private void Awake() => instance = this;

    /// <summary>Builds the shop's list, leaving out an item capped at zero purchases.</summary>
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
            if (!(item.maxPurchase && item.maxPurchaseAmount == 0)) potentialItems.Add(item);
    }
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    public RectTransform rect;
    private void Awake()
    {
        instance = this;
        rect = gameObject.AddComponent<RectTransform>();
    }
}

public class WorldSpaceUIValue : MonoBehaviour
{
    public static WorldSpaceUIValue instance;
    public float textSizeValue = 20f;
    public Color colorValue = new(1f, 0.85f, 0.2f);
    private void Awake() => instance = this;
}

public static class SemiFunc
{
    public enum Rarity { Rarity0, Rarity1, Rarity2, Rarity3 }

    public static string DollarGetString(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Projects a world point through the main camera onto the HUD canvas (720 by 405 units,
    /// origin at its centre).
    /// </summary>
    public static Vector3 UIWorldToCanvasPosition(Vector3 world)
    {
        Camera cam = Camera.main;
        if (cam == null) return Vector3.zero;
        Vector3 local = Quaternion.Inverse(cam.transform.rotation) * (world - cam.transform.position);
        float tan = (float)System.Math.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2f);
        float z = Mathf.Max(Mathf.Abs(local.z), 0.001f) * tan;
        return new Vector3(local.x / (z * cam.aspect) * 360f, local.y / z * 202.5f, local.z);
    }
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public Transform playerTransformSource;
    public float Scale = 0.1f;
    public Transform OverLayerParent;
    private void Awake() => Instance = this;
}

/// <summary>A map icon: a sprite on the map layer that follows its MapCustom.</summary>
public class MapCustomEntity : MonoBehaviour
{
    internal MapCustom mapCustom;

    internal void Update()
    {
        if (mapCustom == null || Map.Instance == null) return;
        transform.position = mapCustom.transform.position * Map.Instance.Scale + Map.Instance.OverLayerParent.position;
    }
}

public class MapCustom : MonoBehaviour
{
    public bool autoAdd;
    public Color color = Color.white;
    public Sprite sprite;
    public MapCustomEntity mapCustomEntity;

    private void Start()
    {
        if (!autoAdd || Map.Instance == null) return;
        var go = new GameObject("MapCustomEntity") { layer = LayerMask.NameToLayer("Map") };
        go.transform.SetParent(Map.Instance.OverLayerParent, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.color = color;
        mapCustomEntity = go.AddComponent<MapCustomEntity>();
        mapCustomEntity.mapCustom = this;
        mapCustomEntity.Update(); // placed on the map at once, not from the next frame
    }

    private void OnDestroy()
    {
        if (mapCustomEntity != null) Destroy(mapCustomEntity.gameObject);
    }
}

public class SpectateCamera : MonoBehaviour
{
    public enum State { Normal, Head }
    public static SpectateCamera instance;
    public State currentState;
    private void Awake() => instance = this;
}
