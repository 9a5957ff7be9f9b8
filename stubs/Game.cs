// Stand-in for the game's own classes and its ES3 save library: the round and its ship, the player and
// items, the HUD, the noises enemies hear, the terminal's route flow, the hazards, and saves kept on disk.
// Methods that the plug-in's Harmony patches target are never inlined, or a patch would be skipped.
using System.Runtime.CompilerServices;
using System.Text.Json;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public sealed class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public Transform elevatorTransform;
    public Collider shipBounds;
    public PlayerControllerB[] allPlayerScripts = [];
    public SelectableLevel[] levels = [];
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, hangarDoorsClosed = true, travellingToNewLevel, beganLoadingNewLevel,
        firingPlayersCutsceneRunning, isChallengeFile;
    private int nextLevel;
    private float arrival;

    private void Awake() => Instance = this;
    private void Update()
    {
        if (travellingToNewLevel && Time.realtimeSinceStartup >= arrival) { travellingToNewLevel = false; currentLevel = levels[nextLevel]; }
    }

    /// <summary>The crew was fired: the game resets the ship here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip() => currentLevel = levels[0];

    /// <summary>The host's side of a route that a player confirmed: the new credits are taken and the ship travels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        nextLevel = levelID;
        travellingToNewLevel = true;
        arrival = Time.realtimeSinceStartup + 5;
    }
}

public sealed class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public bool planetHasTime;
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "SaveFile1";

    private void Awake() => Instance = this;
    /// <summary>The game saves the round into the current save file, on the host only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        if (NetworkManager.Singleton.IsServer) ES3.Save("GroupCredits", FindObjectOfType<Terminal>().groupCredits, currentSaveFileName);
    }
}

public sealed class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    private void Awake() => Instance = this;
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false) => Console.WriteLine($"[{headerText}] {bodyText}");
}

public sealed class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    /// <summary>The noises heard this round, as enemies would hear them.</summary>
    public readonly List<(Vector3 Position, float Range, bool InsideClosedShip)> noises = new();
    private void Awake() => Instance = this;
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = .5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0) => noises.Add((noisePosition, noiseRange, noiseIsInsideClosedShip));
}

public sealed class Terminal : MonoBehaviour
{
    public int groupCredits;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node) => Console.WriteLine(node.displayText);

    /// <summary>Charges a node's cost when the crew can pay it; a route node then asks the host to change level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (groupCredits < node.itemCost) { Console.WriteLine("You do not have enough credits."); return; }
        groupCredits -= node.itemCost;
        if (node.buyRerouteToMoon >= 0) StartOfRound.Instance.ChangeLevelServerRpc(node.buyRerouteToMoon, groupCredits);
        LoadNewNode(node);
    }
}

public sealed class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public int itemCost;
    /// <summary>-1: no route; -2: a route's quote; a level id: the confirm that routes there.</summary>
    public int buyRerouteToMoon = -1;
}

public sealed class Item : ScriptableObject
{
    public string itemName = "", grabAnim, useAnim, pocketAnim, throwAnim;
    public int itemId, minValue, maxValue, highestSalePercentage, creditsWorth;
    public bool requiresBattery, isScrap, canBeGrabbedBeforeGameStart, disallowUtilitySlot;
    public float weight, grabAnimationTime, verticalOffset;
    public string[] toolTips;
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
    public AudioClip[] clinkAudios;
    public Vector3 restingRotation, positionOffset, rotationOffset;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

public sealed class Battery(bool isEmpty, float charge) { public bool empty = isEmpty; public float charge = charge; }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable, grabbableToEnemies, isHeld, isInShipRoom, isInElevator, isInFactory = true;
    public PlayerControllerB playerHeldBy;
    public Rigidbody propBody;
    public Battery insertedBattery;
    public MeshRenderer mainObjectRenderer;
    public Vector3 startFallingPosition, targetFloorPosition;

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
    /// <summary>There is no floor to find here, so the item comes to rest where it started falling.</summary>
    public void FallToGround(bool randomizePosition = false) => targetFloorPosition = startFallingPosition;
}

public sealed class PhysicsProp : GrabbableObject { }

public sealed class LungProp : GrabbableObject
{
    public bool isLungDocked, isLungDockedInElevator, isLungPowered = true;
}

public sealed class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange;
}

public sealed class InteractEvent : UnityEvent<PlayerControllerB> { }

public sealed class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "";
    public bool interactable = true;
    public InteractEvent onInteract = new();

    public void Interact(Transform playerTransform)
    {
        if (interactable) onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

public static class Landmine
{
    /// <summary>The explosion: players within the kill range die.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f)
    {
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (Vector3.Distance(player.transform.position, explosionPosition) < killRange) player.isPlayerDead = true;
    }
}

public sealed class StormyWeather : MonoBehaviour
{
    /// <summary>The metal object a targeted strike hits.</summary>
    public GrabbableObject targetingMetalObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightningStrike(Vector3 strikePosition, bool useTargetedObject)
    {
        if (useTargetedObject) strikePosition = targetingMetalObject.transform.position;
        Landmine.SpawnExplosion(strikePosition, true, 2f, 5f);
    }
}

/// <summary>Values kept per save file on disk, as JSON.</summary>
public static class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        var values = Read(filePath);
        values[key] = JsonSerializer.SerializeToElement(value);
        File.WriteAllText(filePath, JsonSerializer.Serialize(values));
    }
    public static T Load<T>(string key, string filePath, T defaultValue) => Read(filePath).TryGetValue(key, out var value) ? value.Deserialize<T>() : defaultValue;
    private static Dictionary<string, JsonElement> Read(string filePath) =>
        File.Exists(filePath) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(filePath)) : new();
}

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerControlled, isPlayerDead, inSpecialInteractAnimation, inTerminalMenu, isTypingChat;
        public Camera gameplayCamera;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;

        public void DestroyItemInSlot(int itemSlot)
        {
            var item = ItemSlots[itemSlot];
            if (item == null) return;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            ItemSlots[itemSlot] = null;
            Destroy(item.gameObject);
        }
        /// <summary>Runs on every client; the owner's own copy is left to the owner.</summary>
        public void DestroyItemInSlotClientRpc(int itemSlot)
        {
            if (!IsOwner) DestroyItemInSlot(itemSlot);
        }
    }
}
