/*
 * Checks the maintenance runtime's client-host messages one role at a time. A test runs one role,
 * takes the messages it sent by name, then builds a fresh round of the other role and feeds those
 * bytes in with a sender id. The assertions read the static State, MaintenanceRuntime and shop
 * values directly.
 */
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static ShipMaintenance.Tests.Helpers;

namespace ShipMaintenance.Tests;

/// <summary>
/// One role runs at a time; what one role sent is handed to the other's handler, as the network would.
/// </summary>
public class ClientTests
{
    [Fact]
    public void A_client_asks_for_the_state_each_second_until_the_hosts_arrives()
    {
        var client = Fresh(client: true);
        // In 2.5 s the client asks three times, once a second as the name says, each time to the
        // server, id 0, with a first byte of 0.
        client.Wait(2.5f);
        var asks = client.Sent("request");
        Assert.Equal(3, asks.Count);
        Assert.All(asks, ask => Assert.Equal(((ulong?)0, (byte)0), (ask.Target, ask.Data[0])));

        var host = Fresh().Worn();
        host.Goto(0); host.Press();
        // Client 1 is made connected before its request is fed in, and the state the host sends
        // back is addressed to it.
        host.Network.ConnectedClients[1] = new NetworkClient();
        host.Receive("request", asks[0].Data, 1);
        var state = host.Sent("state").Last();
        Assert.Equal((ulong?)1, state.Target);

        client = Fresh(client: true);
        // Wrong prices, a wrong service time and a moved panel are set first, so the asserts show
        // that the state overwrote them.
        ItemCatalog.ApplyPrices(1, 1);
        MaintenanceRuntime.Seconds = 1;
        MaintenanceRuntime.Positions[2] = Vector3.zero;
        client.Receive("state", state.Data);
        Assert.Equal(new[] { 82, 82, 82, 82, 82 }, State.Condition);
        Assert.Equal((8f, 0UL), (MaintenanceRuntime.Seconds, MaintenanceRuntime.Jobs[0].Worker));
        Assert.Equal(Plugin.Positions[2].Value, MaintenanceRuntime.Positions[2]);
        Assert.Equal(7, Items.shopItems.Single(s => s.item == ItemCatalog.Oil).price);
        client.Wait(2);
        // Two more seconds still leave a single request, so the asking stops once the state has
        // arrived.
        Assert.Single(client.Sent("request"));
    }

    [Fact]
    public void A_clients_service_runs_on_the_host_and_uses_up_the_clients_item()
    {
        var host = Fresh(save: "service").Worn();
        host.Save();
        var state = host.Sent("state").Last().Data;

        var client = Fresh(client: true);
        client.Receive("state", state);
        // The client's own run only captures its begin request, with first byte 1, and its
        // heartbeat, with first byte 2.
        client.Land(); client.Goto(3); client.Take("fuse", id: 900); client.Press(); client.Wait(.5f);
        var requests = client.Sent("request").Select(r => r.Data).ToList();
        var (begin, heartbeat) = (requests.Single(r => r[0] == 1), requests.First(r => r[0] == 2));

        host = Fresh(save: "service", keep: true);
        host.Land();
        host.Network.ConnectedClients[1] = new NetworkClient();
        var copy = host.AddPlayer(1);
        host.Goto(3, copy);
        // The host's copy of the client's player holds a fuse with the same network id, 900, as
        // the client's.
        host.Take("fuse", player: copy, id: 900);
        host.Receive("request", begin, 1);
        Assert.Equal(1UL, MaintenanceRuntime.Jobs[3].Worker);
        // Thirty-six rounds of a heartbeat plus a quarter second make nine seconds of held
        // service.
        for (var t = 0; t < 36; t++) { host.Receive("request", heartbeat, 1); host.Wait(.25f); }
        Assert.Equal(100, State.Condition[3]);
        Assert.Null(copy.ItemSlots[0]);
        var (notice, consume) = (host.Sent("notice").Single(), host.Sent("consume").Single());
        Assert.Equal(((ulong?)1, (ulong?)1), (notice.Target, consume.Target));

        client = Fresh(client: true);
        // The fresh client holds fuse 900 again, so the consume message has that item to remove.
        client.Take("fuse", id: 900);
        client.Receive("notice", notice.Data);
        Shown("Service complete.");
        client.Receive("consume", consume.Data);
        Assert.Null(client.Player.ItemSlots[0]);
    }

    [Fact]
    public void The_spent_message_places_the_spent_apparatus_on_the_client()
    {
        var host = Fresh();
        State.PendingSpentValue = 50;
        host.Wait(.1f);
        var spent = host.Sent("spent").Single();
        Assert.Null(spent.Target);

        var client = Fresh(client: true);
        client.Receive("spent", spent.Data);
        client.Wait(.1f);
        // The spent apparatus spawns only after the message was handled, with the message's eight
        // bytes as its id, so the client must apply the message to an object that appears later.
        var arrived = UnityEngine.Object.Instantiate(ItemCatalog.Spent.spawnPrefab, Vector3.zero, Quaternion.identity, null!);
        arrived.GetComponent<NetworkObject>().NetworkObjectId = BitConverter.ToUInt64(spent.Data);
        arrived.GetComponent<NetworkObject>().Spawn();
        client.Wait(.1f);
        Assert.Equal(50, arrived.GetComponent<GrabbableObject>().scrapValue);
        // Expected 0.75 below and 1 in front of the booster panel, index 5, in ship-local terms.
        Assert.True(Vector3.Distance(MaintenanceRuntime.Positions[5] + new Vector3(0, -.75f, 1), arrived.transform.localPosition) < .001f);
        Assert.Equal(client.Ship.elevatorTransform, arrived.transform.parent);
    }

    [Fact]
    public void A_short_state_or_one_not_from_the_server_changes_nothing()
    {
        var state = Fresh().Worn().Sent("state").Last().Data;
        var client = Fresh(client: true);
        // A state one byte short, and a full state from sender 1 rather than the server, must both
        // be ignored.
        client.Receive("state", state[..^1]);
        client.Receive("state", state, 1);
        Assert.False(MaintenanceRuntime.Ready);
        Assert.Equal(100, State.Average);
    }
}
