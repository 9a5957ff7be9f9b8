// The game's and the loader's part, for the example and the tests: loads the plug-in as BepInEx does, builds a
// round on the stand-in host or client, and acts as its one local player.
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>
/// Static, so the plug-in is loaded once per process however many rounds are built.
/// </summary>
public sealed class Round
{
    private static GameObject? loader;
    public readonly NetworkManager Network;
    public readonly StartOfRound Ship;
    public readonly Terminal Terminal;
    public readonly PlayerControllerB Player;
    public readonly GameNetworkManager Game;
    /// <summary>
    /// Shared by all rounds and keyed by fare, so asking for the same fare again reuses the same
    /// quote and confirm nodes.
    /// </summary>
    private static readonly Dictionary<int, (TerminalNode Quote, TerminalNode Confirm)> routes = new();
    /// <summary>
    /// Confirm node of the last route viewed; null until Route runs, and until then Confirm only
    /// prints the credits.
    /// </summary>
    private TerminalNode? confirm;
    /// <summary>
    /// Loose items Watch has already reported, so each one is printed only once.
    /// </summary>
    private readonly HashSet<GrabbableObject> seen = new();
    private string held = "nothing";

    /// <summary>Each plug-in in the assembly is put on the loader's persistent object, which runs its Awake.</summary>
    public static void LoadPlugin()
    {
        // A second call returns at once, so each plug-in's Awake runs only once, though every
        // round calls this.
        if (loader != null) return;
        loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        // Every type in the ShipMaintenance assembly that carries BepInPlugin gets a component,
        // and adding it runs its Awake at once.
        foreach (var type in Assembly.Load("ShipMaintenance").GetTypes())
            if (type.GetCustomAttribute<BepInPlugin>() != null) loader.AddComponent(type);
    }

    public Round(bool client = false, string save = "SaveFile1")
    {
        // Must come before LoadScene, which clears the last round's objects but keeps the
        // plug-in's persistent ones before this round's objects are made.
        LoadPlugin();
        SceneManager.LoadScene("Round");
        // The action is static and outlives rounds, so a press left held by the last round is
        // cleared.
        InputSystem.actions.FindAction("Interact").pressed = false;
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (client) Network.StartClient(); else Network.StartHost();
        Game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        Game.currentSaveFileName = save;
        new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("StormyWeather").AddComponent<StormyWeather>();
        Ship = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        // Ten levels: index 0 is The Company, which has no time, and 1 to 9 are Moon 1 to Moon 9.
        Ship.levels = Enumerable.Range(0, 10).Select(Moon).ToArray();
        Ship.currentLevel = Ship.levels[0];
        Ship.elevatorTransform = new GameObject("HangarShip").transform;
        // With the bounds below centred at local (0, 2.5, -3), the ship's box spans x -22 to -12,
        // y -200 to -195 and z 30 to 44.
        Ship.elevatorTransform.position = new Vector3(-17, -200, 40);
        var bounds = new GameObject("ShipBounds").AddComponent<BoxCollider>();
        bounds.transform.SetParent(Ship.elevatorTransform, false);
        bounds.transform.localPosition = new Vector3(0, 2.5f, -3);
        bounds.size = new Vector3(10, 5, 14);
        Ship.shipBounds = bounds;
        Terminal = new GameObject("Terminal").AddComponent<Terminal>();
        Terminal.groupCredits = 1000;
        // Built for the manager's local client id and stored both as the game's local player and
        // as Player.
        Game.localPlayerController = Player = AddPlayer(Network.LocalClientId);
        // One 0.05 s step, so every behaviour has run Update once before the round is handed back.
        Wait(.05f);
    }

    private static SelectableLevel Moon(int id)
    {
        var moon = ScriptableObject.CreateInstance<SelectableLevel>();
        moon.PlanetName = id == 0 ? "The Company" : "Moon " + id;
        moon.planetHasTime = id > 0;
        return moon;
    }

    /// <summary>A player of that client, standing in the ship; the host keeps a copy of each client's player.</summary>
    public PlayerControllerB AddPlayer(ulong client)
    {
        var body = new GameObject("Player " + client);
        // Parented with local position zero, so every player starts at the hangar origin, and its
        // camera sits at that same point.
        body.transform.SetParent(Ship.elevatorTransform, false);
        var net = body.AddComponent<NetworkObject>();
        net.Spawn();
        net.OwnerClientId = client;
        var player = body.AddComponent<PlayerControllerB>();
        player.actualClientId = client;
        player.isPlayerControlled = true;
        player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(body.transform, false);
        // Appends to the ship's list, so on a host the copies of client players follow the local
        // player.
        Ship.allPlayerScripts = [.. Ship.allPlayerScripts, player];
        return player;
    }

    public void Land()
    {
        Ship.currentLevel = Ship.levels[1];
        Ship.inShipPhase = false;
        Ship.shipHasLanded = true;
        Console.WriteLine($"Landed on {Ship.currentLevel.PlanetName}.");
    }

    public void Orbit()
    {
        Ship.shipHasLanded = false;
        Ship.inShipPhase = true;
        Console.WriteLine("In orbit.");
    }

    /// <summary>
    /// Every active InteractTrigger, in the order their objects were created, so a panel index
    /// means creation order.
    /// </summary>
    public InteractTrigger[] Panels => Object.FindObjectsOfType<InteractTrigger>();

    /// <summary>
    /// Stands one unit along +z of the panel, so (-3, 1.4, -8) gives (-3, 1.4, -7); the trigger's
    /// local position is read as ship-local.
    /// </summary>
    public void Goto(int panel, PlayerControllerB? player = null) => Walk(Panels[panel].transform.localPosition + new Vector3(0, 0, 1), player);

    public void Walk(Vector3 local, PlayerControllerB? player = null)
    {
        (player ?? Player).transform.position = Ship.elevatorTransform.TransformPoint(local);
        if (player == null) Console.WriteLine("You look at: " + Nearest().hoverTip);
    }

    private InteractTrigger Nearest() => Panels.MinBy(p => Vector3.Distance(p.transform.position, Player.gameplayCamera.transform.position))!;

    /// <summary>Buys oil or a fuse from the shop, or brings an apparatus of that value, into the active slot; "nothing" drops what is held.</summary>
    public GrabbableObject? Take(string kind, int value = 0, PlayerControllerB? player = null, ulong id = 0)
    {
        player ??= Player;
        var old = player.currentlyHeldObjectServer;
        // Whatever is held is let go and the active slot emptied first, so "nothing" ends with an
        // empty hand.
        if (old != null) { old.isHeld = false; old.playerHeldBy = null; }
        player.ItemSlots[player.currentItemSlot] = player.currentlyHeldObjectServer = null;
        if (kind == "nothing") return null;
        GameObject obj;
        if (kind == "apparatus")
        {
            // An apparatus is built by hand at the player's position, as scrap of the given value.
            obj = new GameObject("LungApparatus");
            obj.transform.SetParent(Ship.elevatorTransform);
            obj.transform.position = player.transform.position;
            var lung = obj.AddComponent<LungProp>();
            lung.itemProperties = ScriptableObject.CreateInstance<Item>();
            lung.itemProperties.itemName = "Apparatus";
            lung.itemProperties.isScrap = true;
            lung.SetScrapValue(value);
            obj.AddComponent<NetworkObject>();
        }
        else obj = Object.Instantiate(Items.shopItems.First(s => s.item.itemName == "Maintenance " + kind).item.spawnPrefab, player.transform.position, Quaternion.identity, Ship.elevatorTransform);
        // The id is set before Spawn, so a host round and a client round can give one item the
        // same id, as the tests do with 900.
        obj.GetComponent<NetworkObject>().NetworkObjectId = id;
        obj.GetComponent<NetworkObject>().Spawn();
        var item = obj.GetComponent<GrabbableObject>();
        item.isHeld = true;
        item.playerHeldBy = player;
        return player.ItemSlots[player.currentItemSlot] = player.currentlyHeldObjectServer = item;
    }

    /// <summary>E goes down at the panel the player looks at, and stays held.</summary>
    public void Press()
    {
        // Marked held before the trigger fires and left held until Release, so code run by the
        // interaction sees E down.
        InputSystem.actions.FindAction("Interact").pressed = true;
        Nearest().Interact(Player.transform);
    }

    public void Release() => InputSystem.actions.FindAction("Interact").pressed = false;

    public void Wait(float seconds)
    {
        // Steps of 0.05 s until the sum reaches seconds, so Wait(.5f) is about ten frames; zero or
        // less runs none.
        for (var t = 0f; t < seconds; t += .05f) Engine.Step(.05f);
    }

    public void Explode(Vector3 local, float killRange, float damageRange) =>
        Landmine.SpawnExplosion(Ship.elevatorTransform.TransformPoint(local), true, killRange, damageRange);

    public void Lightning(Vector3 local) => Object.FindObjectOfType<StormyWeather>().LightningStrike(Ship.elevatorTransform.TransformPoint(local), false);

    /// <summary>Views the route to a moon with that base fare, as the terminal's route keyword does.</summary>
    public int Route(int fare)
    {
        // A new fare gets its own node pair, and the level cycles 1 to 9 by how many fares are
        // cached: the first and the tenth fare both go to Moon 1.
        if (!routes.TryGetValue(fare, out var route))
        {
            var level = routes.Count % 9 + 1;
            route = (ScriptableObject.CreateInstance<TerminalNode>(), ScriptableObject.CreateInstance<TerminalNode>());
            route.Quote.buyRerouteToMoon = -2;
            route.Confirm.buyRerouteToMoon = level;
            route.Quote.itemCost = route.Confirm.itemCost = fare;
            route.Quote.displayText = $"Route to {Ship.levels[level].PlanetName}. Please CONFIRM or DENY.";
            route.Confirm.displayText = $"Routing autopilot to {Ship.levels[level].PlanetName}.";
            routes[fare] = route;
        }
        // The cost is read back after the terminal loads the quote, so any change to itemCost made
        // during loading shows in the fare.
        Terminal.LoadNewNode(route.Quote);
        confirm = route.Confirm;
        Console.WriteLine($"The fare is {route.Quote.itemCost} credits.");
        return route.Quote.itemCost;
    }

    public void Confirm()
    {
        // With no route viewed, only the credits are printed.
        if (confirm != null) Terminal.LoadNewNodeIfAffordable(confirm);
        Console.WriteLine($"Credits: {Terminal.groupCredits}.");
    }

    public void Save()
    {
        Game.SaveGame();
        // The save name is used as a path in the working folder, and the file is printed only when
        // it exists.
        if (File.Exists(Game.currentSaveFileName)) Console.WriteLine("Save file: " + File.ReadAllText(Game.currentSaveFileName));
    }

    public void Fired() => Ship.ResetShip();

    public static void Shop()
    {
        foreach (var listing in Items.shopItems) Console.WriteLine($"{listing.item.itemName}: {listing.price} credits. {listing.itemInfo.displayText.Trim()}");
    }

    /// <summary>Says what changed in the player's hand and what new items lie about.</summary>
    public void Watch()
    {
        var now = Player.currentlyHeldObjectServer?.itemProperties.itemName ?? "nothing";
        if (now != held) Console.WriteLine("In your hand: " + (held = now) + ".");
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
            if (!item.isHeld && seen.Add(item))
                Console.WriteLine($"{item.itemProperties.itemName} worth {item.scrapValue} lies at ship-local {item.transform.position - Ship.elevatorTransform.position}.");
    }
}
