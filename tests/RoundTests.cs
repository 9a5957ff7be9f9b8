/*
 * Drives whole simulated rounds through the shared Helpers fixture: Fresh builds a new round and
 * ship, Worn wears it, and calls such as Goto, Take, Press, Wait and Release stand in for a player
 * at a panel. Each test then checks the shared MaintenanceRuntime state, the notices from Shown,
 * network messages, or terminal credits. Fresh is called again mid-test wherever settings or save
 * files must be read anew, so the order of calls around it matters.
 */
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static ShipMaintenance.Tests.Helpers;

namespace ShipMaintenance.Tests;

public class RoundTests
{
    [Fact]
    public void Start_lists_the_shop_items_at_the_configured_prices()
    {
        Fresh();
        // Single throws if an item is listed twice or not at all, so these lookups also check that
        // registration adds exactly one entry each.
        var oil = Items.shopItems.Single(s => s.item == ItemCatalog.Oil);
        var fuse = Items.shopItems.Single(s => s.item == ItemCatalog.Fuse);
        Assert.Equal((7, 8), (oil.price, fuse.price));
        Assert.Contains("oil fill port", oil.itemInfo.displayText);
        // The defaults of 7 and 8 are expected to come from the generated config file, which must
        // already hold the fuse line.
        Assert.Contains("FuseCost = 8", File.ReadAllText(Config));
        Assert.Contains(ItemCatalog.Spent, Items.registeredItems);
        Assert.True(ItemCatalog.Spent.isScrap);
        // The same oil and fuse entries are checked again afterwards, so ApplyPrices must change
        // the listed entries in place rather than add new ones.
        ItemCatalog.ApplyPrices(11, 12);
        Assert.Equal((11, 12), (oil.price, fuse.price));
    }

    [Fact]
    public void Panels_stand_at_their_positions_and_pressing_one_begins_its_service()
    {
        var round = Fresh();
        for (var i = 0; i < 6; i++)
        {
            Assert.Equal(Plugin.Positions[i].Value, round.Panels[i].transform.localPosition);
            Assert.StartsWith(ServicePanel.Names[i], round.Panels[i].hoverTip);
        }
        // The panels start unworn, so pressing panel 0 gives the fully maintained notice instead
        // of starting work.
        round.Land(); round.Goto(0); round.Press();
        Shown("already fully maintained");
    }

    [Fact]
    public void Engine_repair_finishes_after_the_service_time_and_letting_go_cancels()
    {
        var round = Fresh().Worn();
        // Worn leaves each system at 82, the same 18 wear as one moon visit, so 82 here means no
        // repair yet at 7.5 s and the job ends somewhere before 8.5 s.
        round.Goto(0); round.Press(); round.Wait(7.5f);
        Assert.Equal(82, State.Condition[0]);
        round.Wait(1);
        Shown("Service complete.");
        Assert.Equal(100, State.Condition[0]);
        // Letting go after 2 s must end the panel 1 job within 0.1 s, and waiting 8 s more shows
        // that no repair lands later.
        round.Release(); round.Goto(1); round.Press(); round.Wait(2); round.Release(); round.Wait(.1f);
        Assert.False(MaintenanceRuntime.Jobs[1].Active);
        round.Wait(8);
        Assert.Equal(82, State.Condition[1]);
    }

    [Fact]
    public void Fuse_and_oil_are_used_up_only_when_their_service_finishes()
    {
        var round = Fresh().Worn();
        foreach (var (panel, item) in new[] { (3, "fuse"), (4, "oil") })
        {
            // The held item must still be in hand at 4 s and gone by 9 s, so it is used up only
            // when the service finishes, never when it starts.
            round.Goto(panel); round.Take(item); round.Press(); round.Wait(4);
            Assert.NotNull(round.Player.currentlyHeldObjectServer);
            round.Wait(5);
            Assert.Null(round.Player.currentlyHeldObjectServer);
            Assert.Equal(100, State.Condition[panel]);
            round.Release();
        }
        // Taking a second oil can while the job runs counts as changing the held item, and the job
        // stops within 0.1 s.
        round.Worn().Goto(4); round.Take("oil"); round.Press(); round.Wait(2); round.Take("oil"); round.Wait(.1f);
        Assert.False(MaintenanceRuntime.Jobs[4].Active);
    }

    [Fact]
    public void Each_refusal_shows_its_notice()
    {
        var round = Fresh().Worn();
        // A panel 4 units away is too far to use.
        round.Walk(MaintenanceRuntime.Positions[0] + new Vector3(0, 0, 4)); round.Press();
        Shown("Move closer");
        round.Goto(4); round.Press();
        Shown("Hold a Maintenance oil can");
        round.Goto(3); round.Take("oil"); round.Press();
        Shown("Hold a Maintenance fuse");
        round.Goto(5); round.Take("nothing"); round.Press();
        Shown("Hold a fresh, undocked apparatus");
        round.Ship.shipIsLeaving = true; round.Goto(0); round.Press();
        Shown("Service unavailable");
        round.Ship.shipIsLeaving = false; round.Orbit(); round.Press();
        Shown("Land the ship");
        // A second connected client lets the test build a conflicting request by hand and check
        // that the refusal goes back only to that client.
        round.Network.ConnectedClients[1] = new NetworkClient();
        round.Goto(0, round.AddPlayer(1));
        round.Land(); round.Press();
        using (var writer = new FastBufferWriter(10, Unity.Collections.Allocator.Temp))
        {
            // The fields are written in the request layout that Receive reads: two bytes and then
            // a ulong.
            writer.WriteValueSafe((byte)1); writer.WriteValueSafe((byte)0); writer.WriteValueSafe(ulong.MaxValue);
            round.Receive("request", writer.ToArray(), 1);
        }
        // The notice must go only to client 1, and its first byte carries the Busy code.
        Assert.Equal(((ulong?)1, (byte)Notice.Busy), (round.Sent("notice")[0].Target, round.Sent("notice")[0].Data[0]));

        // The option is on only while Fresh runs, yet a job still starts in orbit after it is
        // switched off, so the value read at round start is the one in force.
        Plugin.WorkInOrbit.Value = true;
        round = Fresh().Worn();
        Plugin.WorkInOrbit.Value = false;
        round.Orbit(); round.Goto(1); round.Press();
        Assert.True(MaintenanceRuntime.Jobs[1].Active);
    }

    [Fact]
    public void A_job_on_a_moon_makes_noise()
    {
        var round = Fresh().Worn();
        round.Wait(1);
        Assert.Empty(RoundManager.Instance.noises);
        round.Goto(0); round.Press(); round.Wait(1.4f);
        // A job of 1.4 s is expected to make exactly two noises of range 26 at the panel itself,
        // and none are made before the job starts.
        Assert.Equal(2, RoundManager.Instance.noises.Count(n => n.Range == 26 && Vector3.Distance(n.Position, round.Panels[0].transform.position) == 0));
    }

    [Fact]
    public void A_moon_visit_wears_every_system_once_back_in_orbit()
    {
        var round = Fresh();
        // Landing alone does not wear anything; the wear and the day count come only when the ship
        // is back in orbit.
        round.Land(); round.Wait(.1f);
        Assert.Equal(100, State.Average);
        round.Orbit(); round.Wait(1);
        Assert.Equal(new[] { 82, 82, 82, 82, 82 }, State.Condition);
        Assert.Equal(1, State.Days);
    }

    [Fact]
    public void Hosting_a_save_again_brings_its_state_back_but_a_challenge_is_never_saved()
    {
        var round = Fresh(save: "kept");
        round.Land(); round.Wait(.1f); round.Orbit(); round.Wait(.1f); round.Save();
        // keep: true reuses the save file written under the same name, so the 82s must come back
        // from disk.
        Fresh(save: "kept", keep: true);
        Assert.Equal(new[] { 82, 82, 82, 82, 82 }, State.Condition);
        round = Fresh(save: "challenge");
        round.Ship.isChallengeFile = true;
        round.Worn().Save();
        // Nothing may be written under the save key for a challenge file, even after a save with
        // worn systems.
        Assert.Null(ES3.Load<int[]>(MaintenanceRuntime.SaveKey, "challenge", null!));
    }

    [Fact]
    public void An_unreadable_save_gives_a_new_ship()
    {
        // The file is not valid JSON, so loading must fail; the round should still host with a new
        // ship and show a notice.
        File.WriteAllText("broken", "{not json");
        Fresh(save: "broken", keep: true);
        Shown("Maintenance save could not be read");
        Assert.True(MaintenanceRuntime.IsHost);
        Assert.Equal(100, State.Average);
    }

    [Fact]
    public void Being_fired_resets_and_saves_the_ship()
    {
        var round = Fresh().Worn();
        round.Fired();
        Assert.Equal(100, State.Average);
        // The fresh state must also be written straight away under the current save name, not only
        // held in memory.
        Assert.Equal(new MaintenanceState().Save(), ES3.Load<int[]>(MaintenanceRuntime.SaveKey, "test", null!));
    }

    [Fact]
    public void An_explosion_by_the_ship_damages_the_nearest_panel_and_cancels_its_job()
    {
        var round = Fresh().Worn();
        round.Goto(2); round.Press(); round.Wait(.5f);
        // The blast lands 3 units from panel C, the panel nearest to it, and the expected loss
        // uses the same 1 and 5 that were passed to the explosion.
        round.Explode(MaintenanceRuntime.Positions[2] + new Vector3(3, 0, 0), 1, 5);
        var loss = MaintenanceRules.HazardLoss(Plugin.ExplosionDamage.Value, 1, 5);
        Shown($"Explosion damaged Engine repair panel C by {loss} condition.");
        Assert.Equal(82 - loss, State.Condition[2]);
        Assert.False(MaintenanceRuntime.Jobs[2].Active);
        round.Lightning(MaintenanceRuntime.Positions[0]);
        // Lightning takes off a flat configured amount, with no falloff by distance.
        Shown($"Lightning damaged Engine repair panel A by {Plugin.LightningDamage.Value} condition.");
    }

    [Fact]
    public void Hazards_out_of_range_in_orbit_switched_off_or_repeated_change_nothing()
    {
        var round = Fresh().Worn();
        // Three blasts that change nothing: one 30 units away, one while in orbit, and one with
        // hazard damage switched off.
        round.Explode(new Vector3(30, 0, 0), 1, 5);
        round.Orbit(); round.Explode(MaintenanceRuntime.Positions[0], 1, 5);
        round.Land(); Plugin.HazardDamage.Value = false; round.Explode(MaintenanceRuntime.Positions[0], 1, 5);
        Plugin.HazardDamage.Value = true;
        Assert.Equal(82, State.Average);
        // Two blasts 0.4 units apart with no wait between them count once; after another 0.2 s, a
        // further blast counts again.
        round.Wait(.2f); round.Explode(MaintenanceRuntime.Positions[0], 1, 5); round.Explode(MaintenanceRuntime.Positions[0] + new Vector3(.4f, 0, 0), 1, 5);
        Assert.Equal(82 - Plugin.ExplosionDamage.Value, State.Condition[0]);
        round.Wait(.2f); round.Explode(MaintenanceRuntime.Positions[0], 1, 5);
        Assert.Equal(82 - 2 * Plugin.ExplosionDamage.Value, State.Condition[0]);
    }

    [Fact]
    public void The_lightning_depth_unwinds_when_a_strike_throws()
    {
        var round = Fresh().Worn();
        // The strike is expected to throw in this setup; the depth counter must still fall back to
        // 0 so that later blasts are not taken for lightning.
        Assert.Throws<NullReferenceException>(() => UnityEngine.Object.FindObjectOfType<StormyWeather>().LightningStrike(Vector3.zero, true));
        Assert.Equal(0, LightningContextPatch.Depth);
        round.Explode(MaintenanceRuntime.Positions[1], 1, 5);
        Shown("Explosion damaged");
    }

    [Fact]
    public void A_held_apparatus_charges_the_boost_which_discounts_fares()
    {
        var round = Fresh().Worn();
        // A fare of 300 at condition 82 with no boost is expected to match the shared Quote rule,
        // using 25 and 80 as the other inputs.
        Assert.Equal(MaintenanceRules.Quote(300, 82, 25, false, 80), round.Route(300));
        round.Goto(5); round.Take("apparatus", 200); round.Press(); round.Wait(2.5f);
        Assert.Null(round.Player.currentlyHeldObjectServer);
        Assert.Equal(200, State.BoostValue);
        // With a boost already charged, a second apparatus of 100 is refused and the stored value
        // stays at 200.
        round.Release(); round.Take("apparatus", 100); round.Press();
        Shown("already charged");
        Assert.Equal(MaintenanceRules.Quote(300, 82, 25, true, 80), round.Route(300));
    }

    [Fact]
    public void A_fare_that_changed_since_its_quote_is_refused()
    {
        var round = Fresh().Worn();
        round.Route(300);
        round.Goto(5); round.Take("apparatus", 200); round.Press(); round.Wait(2.5f);
        // The fare was quoted before the boost was charged, so confirming at the new price is
        // refused, and credits and travel stay unchanged.
        round.Confirm();
        Shown("The route price changed");
        Assert.Equal(1000, round.Terminal.groupCredits);
        Assert.False(round.Ship.travellingToNewLevel);
    }

    [Fact]
    public void An_accepted_fare_spends_the_boost_and_the_spent_apparatus_appears_after_travel()
    {
        var round = Fresh().Worn();
        round.Goto(5); round.Take("apparatus", 200); round.Press(); round.Wait(2.5f);
        // A free route is taken first so the boost is ready before the paid route is priced.
        round.Orbit(); round.Route(0); round.Confirm(); round.Wait(6);
        Assert.True(State.BoostReady);
        var fare = round.Route(300);
        round.Confirm(); round.Wait(1);
        Assert.Equal(1000 - fare, round.Terminal.groupCredits);
        Assert.False(State.BoostReady);
        // No spent apparatus appears at once; after 5 s more it is placed below and in front of
        // panel 5 with a value of 50, a quarter of 200.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PhysicsProp>());
        round.Wait(5);
        var spent = Assert.Single(UnityEngine.Object.FindObjectsOfType<PhysicsProp>());
        Assert.Equal((ItemCatalog.Spent, 50), (spent.itemProperties, spent.scrapValue));
        Assert.True(Vector3.Distance(MaintenanceRuntime.Positions[5] + new Vector3(0, -.75f, 1), spent.transform.localPosition) < .001f);
    }
}
