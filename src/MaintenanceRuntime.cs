/*
 * Runs the ship maintenance feature over Unity Netcode named messages, with the host holding
 * authority over state. Each frame Update rebinds message handlers when the NetworkManager or
 * round changes, places one service panel per station on the elevator, and on clients polls for a
 * state snapshot until one arrives. A local player holding Interact at a panel sends begin,
 * heartbeat and stop requests. The host checks each with CanWork, runs a ServiceJob per station,
 * and on completion repairs a system or charges the booster, consumes the held item and broadcasts
 * the full snapshot. Static fields hold the state, tuning values, panel positions and jobs, and
 * OnState overwrites them on clients.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ShipMaintenance;

/// <summary>
/// Most data is static so that static entry points such as BeginLocal, RouteAccepted and SaveHost
/// can reach it. Per-session timers and the bound round live on the instance.
/// </summary>
public sealed class MaintenanceRuntime : MonoBehaviour
{
    /// <summary>
    /// Named message channels. Request carries action, station and item from a client to the host,
    /// State carries the host snapshot, Consume orders an item removal, Notice carries one notice
    /// byte, and Spent announces a spawned spent apparatus.
    /// </summary>
    private const string RequestName = "torvilix.shipmaintenance.request.v1";
    private const string StateName = "torvilix.shipmaintenance.state.v1";
    private const string ConsumeName = "torvilix.shipmaintenance.consume.v1";
    private const string NoticeName = "torvilix.shipmaintenance.notice.v1";
    private const string SpentName = "torvilix.shipmaintenance.spent.v1";
    /// <summary>
    /// ES3 key under which the host stores State.Save() in the current save file.
    /// </summary>
    internal const string SaveKey = "torvilix.shipmaintenance.v1";

    /// <summary>
    /// LoadHost, OnState, ResetHost and Disconnect all replace this object wholesale, so callers
    /// should read State fresh rather than keep a reference to it.
    /// </summary>
    internal static MaintenanceState State = new();
    /// <summary>
    /// One job per slot, indexed by station number. The snapshot writes all of them in array order,
    /// and OnState reads them back in the same order.
    /// </summary>
    internal static readonly ServiceJob[] Jobs =
    {
        new(), new(), new(), new(), new(), new()
    };
    internal static readonly ServicePanel[] Panels = new ServicePanel[MaintenanceRules.Stations];
    internal static readonly Vector3[] Positions = new Vector3[MaintenanceRules.Stations];
    /// <summary>
    /// Set by LoadHost on the host and by the first OnState on a client, and cleared by Disconnect.
    /// IsHost and CanWork both require it.
    /// </summary>
    internal static bool Ready;
    /// <summary>
    /// These are defaults until LoadHost copies config on the host or OnState copies the host's
    /// values on a client.
    /// </summary>
    internal static int Discount = 25;
    internal static int Decay = 18;
    internal static int OilPrice = 5;
    internal static int FusePrice = 8;
    internal static int BoostDiscount = 80;
    internal static int Salvage = 25;
    internal static float Seconds = 8f;
    internal static float NoiseRange = 26f;
    internal static bool AllowOrbit;
    /// <summary>
    /// Network server time in seconds while listening, otherwise 0. Job start, ready and expiry
    /// times are compared against it.
    /// </summary>
    internal static double Clock => network != null && network.IsListening ? network.ServerTime.Time : 0;
    internal static bool IsHost => network != null && network.IsServer && Ready;

    private static NetworkManager? network;
    private static Terminal? terminal;
    /// <summary>
    /// -1 means the local player is not holding a panel. Otherwise it is the station that Update
    /// keeps sending heartbeats for.
    /// </summary>
    private static int heldStation = -1;
    private static ulong heldItem;
    /// <summary>
    /// Becomes true once a snapshot shows the local client as the worker on heldStation; see
    /// UpdateHeldState.
    /// </summary>
    private static bool confirmed;
    private static float nextHeartbeat;
    private float nextSnapshot;
    private float nextNoise;
    private StartOfRound? currentRound;
    /// <summary>
    /// Client-side spent apparatus announcements, keyed by network object id. Each is kept until
    /// the object spawns locally or its expiry time passes.
    /// </summary>
    private static readonly Dictionary<ulong, (int Spent, Vector3 Local, float Expires)> pendingShells = new();

    /// <summary>
    /// Cached lookup. Disconnect clears the cache so the next session searches again.
    /// </summary>
    internal static Terminal? Terminal => terminal ??= FindObjectOfType<Terminal>();

    private void Update()
    {
        var manager = NetworkManager.Singleton;
        var round = StartOfRound.Instance;
        // Without a listening manager, messaging, round or elevator nothing can run, so any
        // earlier binding is torn down.
        if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null || round == null || round.elevatorTransform == null)
        {
            if (network != null) Disconnect();
            return;
        }

        // A new manager or round means a new session, so Disconnect first clears the old handlers,
        // state and panels before rebinding. Positions come from local config here, and a client
        // later overwrites them with the host's values.
        if (network != manager || currentRound != round)
        {
            Disconnect();
            network = manager;
            currentRound = round;
            network.CustomMessagingManager.RegisterNamedMessageHandler(RequestName, OnRequest);
            network.CustomMessagingManager.RegisterNamedMessageHandler(StateName, OnState);
            network.CustomMessagingManager.RegisterNamedMessageHandler(ConsumeName, OnConsume);
            network.CustomMessagingManager.RegisterNamedMessageHandler(NoticeName, OnNotice);
            network.CustomMessagingManager.RegisterNamedMessageHandler(SpentName, OnSpent);
            for (var i = 0; i < MaintenanceRules.Stations; i++) Positions[i] = Plugin.Positions[i].Value;
            if (network.IsServer) LoadHost();
            // Zero makes a client ask for a snapshot on the first frame.
            nextSnapshot = 0;
        }

        // Panels are not built until a Terminal exists in the scene.
        if (Terminal == null) return;
        for (var i = 0; i < MaintenanceRules.Stations; i++)
        {
            if (Panels[i] == null) Panels[i] = ServicePanel.Create(i, round.elevatorTransform, Positions[i]);
            // Reapplied every frame so that positions received in a snapshot move panels that
            // already exist.
            Panels[i].transform.localPosition = Positions[i];
        }

        // On the host LoadHost has already set Ready, so this polling runs only on clients, once
        // per second until the first OnState arrives. Action 0 asks the host for a snapshot sent
        // to this sender only.
        if (!Ready && Time.realtimeSinceStartup >= nextSnapshot)
        {
            Request(0, 0, 0);
            nextSnapshot = Time.realtimeSinceStartup + 1;
        }
        ApplySpentDeliveries();

        // Releasing Interact, opening the terminal, typing chat or failing the local CanWork check
        // sends a stop. Otherwise a heartbeat (action 2) goes out every 0.25 s to keep the
        // host-side job alive.
        if (heldStation >= 0)
        {
            var local = GameNetworkManager.Instance?.localPlayerController;
            var pressed = InputSystem.actions != null && InputSystem.actions.FindAction("Interact", false).IsPressed();
            if (!pressed || local == null || local.inTerminalMenu || local.isTypingChat || !CanWork(local, heldStation, heldItem, out _))
            {
                StopLocal();
            }
            else if (Time.realtimeSinceStartup >= nextHeartbeat)
            {
                Request(2, (byte)heldStation, heldItem);
                nextHeartbeat = Time.realtimeSinceStartup + .25f;
            }
        }

        // Everything below runs only on the host.
        if (!IsHost) return;
        // VisitActive is raised while landed on a moon that has time. FinishVisit applies the wear
        // amount once the ship is back in orbit, and a true result is broadcast.
        if (round.shipHasLanded && !round.inShipPhase && round.currentLevel != null && round.currentLevel.planetHasTime) State.VisitActive = true;
        if (round.inShipPhase && !round.shipIsLeaving && !round.shipHasLanded && State.FinishVisit(Decay)) Broadcast();

        // Each active job is rechecked against the server's view of its worker. A worker who left,
        // moved away or dropped the item loses the job, and so does one whose heartbeats stopped
        // past Expires.
        for (var i = 0; i < MaintenanceRules.Stations; i++)
        {
            var job = Jobs[i];
            if (!job.Active) continue;
            var player = Player(job.Worker);
            var valid = player != null && CanWork(player, i, job.Item, out _);
            if (!valid || Clock > job.Expires)
            {
                job.Reset();
                Broadcast();
                continue;
            }

            // valid is always true here, because invalid jobs continue above.
            if (job.Complete(Clock, valid)) Complete(i, player!);
        }

        // Noise ticks every 0.65 s while on a moon, from each panel with an active job. Only the
        // booster station passes true for the closed-ship flag, and only when the hangar doors are
        // closed.
        if (Time.realtimeSinceStartup >= nextNoise)
        {
            nextNoise = Time.realtimeSinceStartup + .65f;
            if (!round.inShipPhase && RoundManager.Instance != null)
            {
                for (var i = 0; i < MaintenanceRules.Stations; i++)
                {
                    if (Jobs[i].Active && Panels[i] != null)
                        RoundManager.Instance.PlayAudibleNoise(Panels[i].transform.position, NoiseRange, .85f, 0, i == MaintenanceRules.Booster && round.hangarDoorsClosed, MaintenanceRules.NoiseId);
                }
            }
        }
        // The spent unit is spawned only in orbit and outside level loading. ReturnSpent sets
        // PendingSpentValue to -1, so this runs once per pending value.
        if (State.PendingSpentValue >= 0 && round.inShipPhase && !round.travellingToNewLevel && !round.beganLoadingNewLevel) ReturnSpent();
    }

    /// <summary>
    /// Host-only load. It copies config into the shared tuning fields and reads the saved int array
    /// (empty by default) for the current save file. If reading throws it falls back to a fresh
    /// state, and only then sets Ready.
    /// </summary>
    private static void LoadHost()
    {
        Discount = Plugin.MaxDiscount.Value;
        Decay = Plugin.Wear.Value;
        OilPrice = Plugin.OilCost.Value;
        FusePrice = Plugin.FuseCost.Value;
        BoostDiscount = Plugin.BoostDiscount.Value;
        Salvage = Plugin.SpentPercent.Value;
        Seconds = Plugin.ServiceSeconds.Value;
        AllowOrbit = Plugin.WorkInOrbit.Value;
        NoiseRange = Plugin.NoiseRange.Value;
        try { State = MaintenanceState.Load(ES3.Load(SaveKey, GameNetworkManager.Instance.currentSaveFileName, Array.Empty<int>())); }
        catch (Exception exception) { Plugin.Log.LogWarning($"Maintenance save could not be read; using new-ship condition: {exception.Message}"); State = new MaintenanceState(); }
        ItemCatalog.ApplyPrices(OilPrice, FusePrice);
        Ready = true;
    }

    internal static void SaveHost()
    {
        // Challenge files and non-host peers never write.
        if (!IsHost || GameNetworkManager.Instance == null || StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile) return;
        try { ES3.Save(SaveKey, State.Save(), GameNetworkManager.Instance.currentSaveFileName); }
        catch (Exception exception) { Plugin.Log.LogError("Could not save ship maintenance: " + exception); }
    }

    /// <summary>
    /// The host wipes condition and jobs, sends the result to everyone, and saves the empty state.
    /// </summary>
    internal static void ResetHost()
    {
        if (!IsHost) return;
        State = new MaintenanceState();
        foreach (var job in Jobs) job.Reset();
        Broadcast();
        SaveHost();
    }

    /// <summary>
    /// Unregisters all five handlers, drops cached references and the local hold, and resets state,
    /// jobs and pending shells. It also destroys the panels so Update rebuilds them for the next
    /// session.
    /// </summary>
    private void Disconnect()
    {
        if (network != null && network.CustomMessagingManager != null)
        {
            foreach (var name in new[] { RequestName, StateName, ConsumeName, NoticeName, SpentName })
                network.CustomMessagingManager.UnregisterNamedMessageHandler(name);
        }
        network = null; currentRound = null; terminal = null; Ready = false; heldStation = -1; confirmed = false;
        State = new MaintenanceState();
        foreach (var job in Jobs) job.Reset();
        pendingShells.Clear();
        for (var i = 0; i < MaintenanceRules.Stations; i++)
        {
            if (Panels[i] != null) { Destroy(Panels[i].gameObject); Panels[i] = null!; }
        }
    }
    private void OnDestroy() => Disconnect();

    /// <summary>
    /// Looks up a controlled player by network client id, returning null when none matches.
    /// </summary>
    internal static PlayerControllerB? Player(ulong id)
    {
        if (StartOfRound.Instance == null) return null;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.actualClientId == id && player.isPlayerControlled) return player;
        return null;
    }

    /// <summary>
    /// Stations 0 to 2 need no item, so Nobody stands in for "nothing held".
    /// </summary>
    private static ulong HeldId(PlayerControllerB player, int station) => station <= 2
        ? MaintenanceRules.Nobody : player.currentlyHeldObjectServer == null ? MaintenanceRules.Nobody : player.currentlyHeldObjectServer.NetworkObjectId;

    /// <summary>
    /// Sets reason for the HUD, with checks run in priority order. Generic blockers give Invalid,
    /// then come distance (TooFar), landing (LandFirst for system stations unless orbit work is
    /// allowed), full condition, and a booster already charged or with a spent unit still pending.
    /// Stations 0 to 2 succeed before the item checks.
    /// </summary>
    private static bool CanWork(PlayerControllerB? player, int station, ulong itemId, out Notice reason)
    {
        reason = Notice.Invalid;
        var ship = StartOfRound.Instance;
        if (!Ready || station < 0 || station >= MaintenanceRules.Stations || player == null || player.isPlayerDead || !player.isPlayerControlled || player.inSpecialInteractAnimation || ship == null ||
            ship.shipIsLeaving || ship.travellingToNewLevel || ship.beganLoadingNewLevel || ship.firingPlayersCutsceneRunning || Panels[station] == null) return false;
        if (Vector3.Distance(player.gameplayCamera.transform.position, Panels[station].transform.position) > MaintenanceRules.Reach) { reason = Notice.TooFar; return false; }
        if (station < MaintenanceRules.Systems && !ship.shipHasLanded && !AllowOrbit) { reason = Notice.LandFirst; return false; }
        if (station < MaintenanceRules.Systems && State.Condition[station] >= 100) { reason = Notice.Full; return false; }
        if (station == MaintenanceRules.Booster && (State.BoostReady || State.PendingSpentValue >= 0)) { reason = Notice.Charged; return false; }
        if (station <= 2) return true;

        // From here on reason names the required item, even when the real failure is an id or slot
        // mismatch.
        reason = station == MaintenanceRules.OilPort ? Notice.NeedOil : station == 3 ? Notice.NeedFuse : Notice.NeedApparatus;
        var held = player.currentlyHeldObjectServer;
        // The held object must be the exact network object named in the request and must sit in
        // the player's current slot, so switching items mid-service ends the job.
        if (held == null || !held.IsSpawned || held.NetworkObjectId != itemId || held.playerHeldBy != player ||
            !held.isHeld || player.currentItemSlot < 0 || player.currentItemSlot >= player.ItemSlots.Length || player.ItemSlots[player.currentItemSlot] != held) return false;
        if (station == MaintenanceRules.OilPort) return held.itemProperties == ItemCatalog.Oil;
        if (station == 3) return held.itemProperties == ItemCatalog.Fuse;
        // Any other station needs a powered, undocked apparatus that counts as scrap.
        return held is LungProp prop && !prop.isLungDocked && !prop.isLungDockedInElevator && prop.isLungPowered && held.itemProperties.isScrap;
    }

    /// <summary>
    /// Shows a local rejection without a round trip, stops any earlier hold, and sends action 1.
    /// The first heartbeat waits 0.2 s.
    /// </summary>
    internal static void BeginLocal(int station)
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || network == null) return;
        var item = HeldId(player, station);
        if (!CanWork(player, station, item, out var reason)) { Show(reason); return; }
        StopLocal();
        heldStation = station; heldItem = item; confirmed = false; nextHeartbeat = Time.realtimeSinceStartup + .2f;
        Request(1, (byte)station, item);
    }

    private static void StopLocal()
    {
        if (heldStation >= 0) Request(3, (byte)heldStation, heldItem);
        heldStation = -1; confirmed = false;
    }

    /// <summary>
    /// Actions are 0 snapshot, 1 begin, 2 heartbeat and 3 stop. The host calls Handle directly with
    /// its own client id, while clients send 10 bytes (two bytes and a ulong) to the server.
    /// </summary>
    private static void Request(byte action, byte station, ulong item)
    {
        if (network == null || !network.IsListening) return;
        if (network.IsServer) { Handle(network.LocalClientId, action, station, item); return; }
        using var writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(action); writer.WriteValueSafe(station); writer.WriteValueSafe(item);
        network.CustomMessagingManager.SendNamedMessage(RequestName, NetworkManager.ServerClientId, writer);
    }

    private static void OnRequest(ulong sender, FastBufferReader reader)
    {
        // 10 bytes matches the byte, byte and ulong written by Request.
        if (!IsHost || !reader.TryBeginRead(10)) return;
        reader.ReadValueSafe(out byte action); reader.ReadValueSafe(out byte station); reader.ReadValueSafe(out ulong item);
        Handle(sender, action, station, item);
    }

    private static void Handle(ulong sender, byte action, byte station, ulong item)
    {
        // Ignores senders not in the connected list, and ignores everything until the host is
        // Ready.
        if (!IsHost || !network!.ConnectedClients.ContainsKey(sender)) return;
        if (action == 0) { Broadcast(sender); return; }
        if (station >= MaintenanceRules.Stations || action > 3) return;
        // A stop cancels only if the sender holds that job, and a broadcast goes out only when
        // something changed.
        if (action == 3) { if (Jobs[station].Cancel(sender)) Broadcast(); return; }

        var player = Player(sender);
        var reason = Notice.Invalid;
        // A failed server-side check cancels the sender's job. Only begin requests get the reason
        // back; a failing heartbeat ends the job silently, and the next snapshot drops the
        // client's hold.
        if (player == null || !CanWork(player, station, item, out reason))
        {
            if (Jobs[station].Cancel(sender)) Broadcast();
            if (action == 1) Tell(sender, reason);
            return;
        }
        if (action == 2) { Jobs[station].Heartbeat(sender, item, Clock); return; }
        // One active job per client at a time, which also rejects a repeated begin on the same
        // station. The booster takes 2 seconds and other stations take the configured Seconds.
        foreach (var job in Jobs) if (job.Active && job.Worker == sender) { Tell(sender, Notice.Busy); return; }
        if (!Jobs[station].Begin(sender, item, Clock, station == MaintenanceRules.Booster ? 2 : Seconds)) { Tell(sender, Notice.Busy); return; }
        Broadcast();
    }

    /// <summary>
    /// The worker id is read before Reset. The booster records the held apparatus's scrap value,
    /// other stations are repaired, and stations above 2 also use up the held item.
    /// </summary>
    private static void Complete(int station, PlayerControllerB worker)
    {
        var client = Jobs[station].Worker;
        Jobs[station].Reset();
        if (station == MaintenanceRules.Booster) State.LoadApparatus(worker.currentlyHeldObjectServer.scrapValue);
        else State.Repair(station);
        if (station > 2) Consume(worker);
        Tell(client, Notice.Finished);
        Broadcast();
    }

    /// <summary>
    /// For a remote owner the host sends its own message with slot and item id and then issues the
    /// client RPC. The host's own player destroys the slot directly.
    /// </summary>
    private static void Consume(PlayerControllerB player)
    {
        var slot = player.currentItemSlot;
        if (!player.IsOwner)
        {
            using var writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(slot);
            writer.WriteValueSafe(player.currentlyHeldObjectServer!.NetworkObjectId);
            network!.CustomMessagingManager.SendNamedMessage(ConsumeName, player.actualClientId, writer);
        }
        player.DestroyItemInSlotClientRpc(slot);
        if (player.IsOwner) player.DestroyItemInSlot(slot);
    }

    /// <summary>
    /// Accepts only 12-byte server messages (int slot, ulong id). The item is removed only if that
    /// slot still holds the same network object, so a late or repeated message leaves other items
    /// alone.
    /// </summary>
    private static void OnConsume(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || !reader.TryBeginRead(12)) return;
        reader.ReadValueSafe(out int slot); reader.ReadValueSafe(out ulong id);
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || slot < 0 || slot >= player.ItemSlots.Length) return;
        var item = player.ItemSlots[slot];
        if (item != null && item.NetworkObjectId == id) player.DestroyItemInSlot(slot);
    }

    /// <summary>
    /// Spawns the spent apparatus inside the elevator, 0.75 below and 1 forward of the booster
    /// panel in local space, with the pending value as scrap. Setting PendingSpentValue to -1
    /// before sending stops Update from spawning another and lifts that part of the booster check
    /// in CanWork.
    /// </summary>
    private static void ReturnSpent()
    {
        var ship = StartOfRound.Instance;
        var obj = Instantiate(ItemCatalog.Spent.spawnPrefab, ship.elevatorTransform.TransformPoint(Positions[MaintenanceRules.Booster] + new Vector3(0, -.75f, 1)), Quaternion.identity, ship.elevatorTransform);
        var grabbable = obj.GetComponent<GrabbableObject>();
        grabbable.isInShipRoom = true; grabbable.isInElevator = true; grabbable.isInFactory = false;
        grabbable.SetScrapValue(State.PendingSpentValue);
        obj.GetComponent<NetworkObject>().Spawn(false);
        var spent = State.PendingSpentValue;
        State.PendingSpentValue = -1;
        using var writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(grabbable.NetworkObjectId); writer.WriteValueSafe(spent);
        Vector3 local = obj.transform.localPosition; writer.WriteValueSafe(local.x); writer.WriteValueSafe(local.y); writer.WriteValueSafe(local.z);
        // Id, value and local position go to all peers. The host skips OnSpent because it is the
        // server.
        network!.CustomMessagingManager.SendNamedMessageToAll(SpentName, writer);
        Broadcast();
    }

    private static void OnSpent(ulong sender, FastBufferReader reader)
    {
        // Reads 24 bytes: a ulong id, an int value and three floats. The value is clamped to
        // 0..1000000 and kept for 10 s, because the network object may spawn on this client after
        // the message arrives.
        if (network == null || network.IsServer || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(24)) return;
        reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out int spent);
        reader.ReadValueSafe(out float x); reader.ReadValueSafe(out float y); reader.ReadValueSafe(out float z);
        pendingShells[id] = (MaintenanceRules.Clamp(spent, 0, 1000000), new Vector3(x, y, z), Time.realtimeSinceStartup + 10);
    }

    private static void ApplySpentDeliveries()
    {
        if (network == null || pendingShells.Count == 0) return;
        // Iterates over a copy of the keys because entries are removed inside the loop. A found
        // object is removed even when it turns out not to be a spent apparatus.
        foreach (var id in new List<ulong>(pendingShells.Keys))
        {
            var pending = pendingShells[id];
            if (network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj != null)
            {
                var grabbable = obj.GetComponent<GrabbableObject>();
                if (grabbable != null && grabbable.itemProperties == ItemCatalog.Spent)
                {
                    grabbable.SetScrapValue(pending.Spent);
                    grabbable.isInShipRoom = true; grabbable.isInElevator = true; grabbable.isInFactory = false;
                    // worldPositionStays is false so the host's local position is applied relative
                    // to this client's elevator before the fall.
                    grabbable.transform.SetParent(StartOfRound.Instance.elevatorTransform, false);
                    grabbable.transform.localPosition = pending.Local;
                    grabbable.startFallingPosition = pending.Local;
                    grabbable.FallToGround(false);
                }
                pendingShells.Remove(id);
            }
            else if (Time.realtimeSinceStartup > pending.Expires)
            {
                Plugin.Log.LogWarning($"Timed out waiting for spent apparatus network object {id}");
                pendingShells.Remove(id);
            }
        }
    }

    /// <summary>
    /// Host and clients each quote from their own State copy, which snapshots keep in line.
    /// </summary>
    internal static int RoutePrice(int original) => MaintenanceRules.Quote(original, State.Average, Discount, State.BoostReady, BoostDiscount);

    /// <summary>
    /// Spends the boost on the host and broadcasts only when SpendBoost reports that it did.
    /// </summary>
    internal static void RouteAccepted(int original)
    {
        if (!IsHost || !State.SpendBoost(original, Salvage)) return;
        Broadcast();
    }

    /// <summary>
    /// Sends the snapshot to one client or to all. The field order must match OnState exactly:
    /// saved ints, six int tunings, Seconds, AllowOrbit, NoiseRange, each position, then per job
    /// the worker, item, start and ready time. It also refreshes the host's own hold state.
    /// </summary>
    internal static void Broadcast(ulong? target = null)
    {
        if (!IsHost) return;
        using var writer = new FastBufferWriter(512, Unity.Collections.Allocator.Temp);
        foreach (var value in State.Save()) writer.WriteValueSafe(value);
        foreach (var value in new[] { Discount, Decay, OilPrice, FusePrice, BoostDiscount, Salvage }) writer.WriteValueSafe(value);
        writer.WriteValueSafe(Seconds); writer.WriteValueSafe(AllowOrbit); writer.WriteValueSafe(NoiseRange);
        foreach (var p in Positions) { writer.WriteValueSafe(p.x); writer.WriteValueSafe(p.y); writer.WriteValueSafe(p.z); }
        foreach (var job in Jobs) { writer.WriteValueSafe(job.Worker); writer.WriteValueSafe(job.Item); writer.WriteValueSafe(job.Started); writer.WriteValueSafe(job.ReadyAt); }
        if (target.HasValue) network!.CustomMessagingManager.SendNamedMessage(StateName, target.Value, writer);
        else network!.CustomMessagingManager.SendNamedMessageToAll(StateName, writer);
        UpdateHeldState();
    }

    private static void OnState(ulong sender, FastBufferReader reader)
    {
        // Runs on clients only, for messages from the server with at least SnapshotBytes readable.
        // SaveValues must equal the length of State.Save() on the host.
        if (network == null || network.IsServer || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(MaintenanceRules.SnapshotBytes)) return;
        var saved = new int[MaintenanceRules.SaveValues];
        for (var i = 0; i < saved.Length; i++) reader.ReadValueSafe(out saved[i]);
        State = MaintenanceState.Load(saved);
        reader.ReadValueSafe(out Discount); reader.ReadValueSafe(out Decay); reader.ReadValueSafe(out OilPrice); reader.ReadValueSafe(out FusePrice);
        reader.ReadValueSafe(out BoostDiscount); reader.ReadValueSafe(out Salvage); reader.ReadValueSafe(out Seconds); reader.ReadValueSafe(out AllowOrbit); reader.ReadValueSafe(out NoiseRange);
        for (var i = 0; i < MaintenanceRules.Stations; i++) { reader.ReadValueSafe(out float x); reader.ReadValueSafe(out float y); reader.ReadValueSafe(out float z); Positions[i] = new Vector3(x, y, z); }
        foreach (var job in Jobs) { reader.ReadValueSafe(out ulong worker); reader.ReadValueSafe(out ulong item); reader.ReadValueSafe(out double started); reader.ReadValueSafe(out double ready); job.Worker = worker; job.Item = item; job.Started = started; job.ReadyAt = ready; }
        // The first snapshot marks the client Ready, which ends the polling in Update.
        Ready = true;
        ItemCatalog.ApplyPrices(OilPrice, FusePrice);
        UpdateHeldState();
    }

    /// <summary>
    /// Before confirmation, a snapshot without the local worker is ignored, since the begin request
    /// may not have been handled yet. After confirmation, losing the worker slot means the host
    /// ended the job, so the hold is dropped without sending a stop.
    /// </summary>
    private static void UpdateHeldState()
    {
        if (heldStation < 0 || network == null) return;
        if (Jobs[heldStation].Worker == network.LocalClientId) confirmed = true;
        else if (confirmed) { heldStation = -1; confirmed = false; }
    }

    /// <summary>
    /// Tips are indexed by the notice byte. Values past the end of the array, or a missing HUD,
    /// show nothing.
    /// </summary>
    internal static void Show(Notice notice)
    {
        string[] tips =
        {
            "Service complete.", "Hold a Maintenance oil can at the separate rear oil fill port.", "Hold a Maintenance fuse to service the roof panel.", "Hold a fresh, undocked apparatus. Spent units cannot be used.",
            "Land the ship before performing exterior maintenance.", "This system is already fully maintained.", "Someone is already servicing this panel, or you have another service in progress.",
            "Move closer to the service panel.", "The apparatus boost is already charged or being discharged.", "Service unavailable. Hold the required item and try again when the ship is stationary.",
            "The route price changed. Select the moon again to confirm the new fare."
        };
        if ((byte)notice < tips.Length && HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Ship Maintenance", tips[(byte)notice]);
    }

    /// <summary>
    /// For the local client the tip is shown directly, and any notice other than Finished ends the
    /// hold. Remote clients get a one-byte message.
    /// </summary>
    private static void Tell(ulong target, Notice notice)
    {
        if (network == null) return;
        if (target == network.LocalClientId) { Show(notice); if (notice != Notice.Finished) { heldStation = -1; confirmed = false; } return; }
        using var writer = new FastBufferWriter(1, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe((byte)notice);
        network.CustomMessagingManager.SendNamedMessage(NoticeName, target, writer);
    }

    private static void OnNotice(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || !reader.TryBeginRead(1)) return;
        reader.ReadValueSafe(out byte value);
        // Values above 10 have no tip and are dropped. Every value except 0 ends the local hold.
        if (value > 10) return;
        Show((Notice)value);
        if (value != 0) { heldStation = -1; confirmed = false; }
    }
}
