/*
 * Tests the pure rules on their own: fare quotes, hazard loss, spent apparatus value,
 * MaintenanceState wear, boost, damage and save handling, and the ServiceJob lease. No round is
 * built, so each case shows its expected numbers directly.
 */
using Xunit;

namespace ShipMaintenance.Tests;

public class RulesTests
{
    [Fact]
    public void Quote_discounts_by_condition_and_boost_within_its_clamps()
    {
        // At condition 80 with 50, the fare of 100 falls to 60; the boost then takes 20 percent
        // off that, giving 48.
        Assert.Equal(60, MaintenanceRules.Quote(100, 80, 50, false, 20));
        Assert.Equal(48, MaintenanceRules.Quote(100, 80, 50, true, 20));
        // Condition 150 with 90 gives 25, condition -5 gives the full fare, and a 99 boost on
        // condition 0 still leaves 5, so the expected results stay within floors and caps.
        Assert.Equal(25, MaintenanceRules.Quote(100, 150, 90, false, 0));
        Assert.Equal(100, MaintenanceRules.Quote(100, -5, 50, false, 0));
        Assert.Equal(5, MaintenanceRules.Quote(100, 0, 0, true, 99));
        // A positive fare of 1 stays at 1 even with every discount applied, while a fare of zero
        // or below comes out as 0.
        Assert.Equal(1, MaintenanceRules.Quote(1, 100, 75, true, 95));
        Assert.Equal(0, MaintenanceRules.Quote(0, 100, 75, true, 95));
        Assert.Equal(0, MaintenanceRules.Quote(-10, 100, 75, false, 0));
    }

    [Fact]
    public void Hazard_loss_fades_to_the_edge_and_is_zero_beyond_it()
    {
        // A base of 50 gives 30 at distance 4 with an edge of 9, and still 5 exactly at the edge.
        Assert.Equal(30, MaintenanceRules.HazardLoss(50, 4, 9));
        Assert.Equal(5, MaintenanceRules.HazardLoss(50, 9, 9));
        // A base of 150 at distance 0 still gives only 100.
        Assert.Equal(100, MaintenanceRules.HazardLoss(150, 0, 9));
        Assert.Equal(0, MaintenanceRules.HazardLoss(50, 9.01f, 9));
        // A negative distance and a NaN in either argument give no loss at all.
        Assert.Equal(0, MaintenanceRules.HazardLoss(50, -1, 9));
        Assert.Equal(0, MaintenanceRules.HazardLoss(50, float.NaN, 9));
        Assert.Equal(0, MaintenanceRules.HazardLoss(50, 1, float.NaN));
    }

    [Fact]
    public void Spent_value_is_a_capped_share_of_the_apparatus()
    {
        // 40 percent of 500 gives 200, but a request for 100 percent gives only 90.
        Assert.Equal(200, MaintenanceRules.SpentValue(500, 40));
        Assert.Equal(90, MaintenanceRules.SpentValue(100, 100));
        Assert.Equal(0, MaintenanceRules.SpentValue(-100, 50));
        // int.MaxValue at 90 percent gives 900000, so the result stays capped and never overflows.
        Assert.Equal(900000, MaintenanceRules.SpentValue(int.MaxValue, 90));
    }

    [Fact]
    public void A_visit_wears_every_system_once()
    {
        var state = new MaintenanceState();
        // FinishVisit does nothing unless a visit is active, and a second call after it succeeds
        // does nothing either.
        Assert.False(state.FinishVisit(18));
        state.VisitActive = true;
        Assert.True(state.FinishVisit(18));
        Assert.False(state.FinishVisit(18));
        Assert.Equal(new[] { 82, 82, 82, 82, 82 }, state.Condition);
        Assert.Equal(1, state.Days);
        state.VisitActive = true;
        // A wear of 500 drives every system down to 0 and no lower.
        state.FinishVisit(500);
        Assert.Equal(new[] { 0, 0, 0, 0, 0 }, state.Condition);
    }

    [Fact]
    public void The_apparatus_loads_only_when_no_boost_is_charged_or_spent()
    {
        var state = new MaintenanceState();
        Assert.True(state.LoadApparatus(200));
        Assert.False(state.LoadApparatus(300));
        Assert.False(state.SpendBoost(0, 25));
        // A fare of 0 cannot spend the boost; a fare of 300 spends it, marks BoostValue as -1, and
        // leaves a pending spent value of 50, a quarter of the 200 loaded.
        Assert.True(state.SpendBoost(300, 25));
        Assert.Equal((-1, 50), (state.BoostValue, state.PendingSpentValue));
        // While the spent marker is set, neither loading a new apparatus nor spending again works.
        Assert.False(state.LoadApparatus(300));
        Assert.False(state.SpendBoost(300, 25));
    }

    [Fact]
    public void Damage_and_repair_stay_in_bounds()
    {
        var state = new MaintenanceState();
        Assert.False(state.Repair(0));
        // Only indices 0 to 4 are valid, a damage of 0 is refused, damage that overshoots stops at
        // 0, and a system already at 0 or 100 reports no change.
        Assert.False(state.Damage(-1, 10));
        Assert.False(state.Damage(5, 10));
        Assert.False(state.Damage(0, 0));
        Assert.True(state.Damage(0, 250));
        Assert.Equal(0, state.Condition[0]);
        Assert.False(state.Damage(0, 10));
        Assert.True(state.Repair(0));
        Assert.Equal(100, state.Condition[0]);
    }

    [Fact]
    public void State_survives_a_save_and_bad_data_gives_a_new_ship()
    {
        var state = new MaintenanceState { BoostValue = 120, Days = 3, VisitActive = true };
        state.Damage(2, 30);
        var loaded = MaintenanceState.Load(state.Save());
        Assert.Equal(state.Save(), loaded.Save());
        Assert.Equal(MaintenanceRules.SaveValues, state.Save().Length);
        var fresh = new MaintenanceState().Save();
        // Null data, data of the wrong length, and data starting with 2 instead of 1 all give a
        // fresh ship.
        Assert.Equal(fresh, MaintenanceState.Load(null!).Save());
        Assert.Equal(fresh, MaintenanceState.Load(new[] { 1, 2, 3 }).Save());
        Assert.Equal(fresh, MaintenanceState.Load(new[] { 2, 50, 50, 50, 50, 50, -1, -1, 0, 0 }).Save());
        // Entries that are out of range are clamped or reset one by one instead of rejecting the
        // whole save: 200 becomes 100, -9 becomes 0, 70 becomes -1, and 7 and -3 become 0.
        Assert.Equal(new[] { 1, 100, 0, 50, 50, 50, -1, 40, 0, 0 }, MaintenanceState.Load(new[] { 1, 200, -9, 50, 50, 50, 70, 40, 7, -3 }).Save());
    }

    [Fact]
    public void A_job_keeps_its_lease_only_by_heartbeats_and_completes_on_time()
    {
        var job = new ServiceJob();
        // Nobody cannot own a job; client 3 with token 7 can, and a second Begin while the job is
        // active fails.
        Assert.False(job.Begin(MaintenanceRules.Nobody, 1, 0, 8));
        Assert.True(job.Begin(3, 7, 10, .2f));
        Assert.False(job.Begin(4, 7, 10, 8));
        // A start at 10 with 0.2 requested still gives ReadyAt 11.
        Assert.Equal(11, job.ReadyAt);
        Assert.False(job.Complete(10.9, true));
        // A heartbeat needs the same client and the same token as the Begin that started the job.
        Assert.False(job.Heartbeat(4, 7, 11));
        Assert.False(job.Heartbeat(3, 8, 11));
        Assert.True(job.Heartbeat(3, 7, 11));
        Assert.True(job.Complete(11, true));
        // Only the first completion counts; after it, a late completion or a heartbeat at 12.3
        // fails, yet the owner can still cancel, and only then is the job inactive.
        Assert.False(job.Complete(11, false));
        Assert.False(job.Complete(12.3, true));
        Assert.False(job.Heartbeat(3, 7, 12.3));
        Assert.False(job.Cancel(4));
        Assert.True(job.Cancel(3));
        Assert.False(job.Active);
    }
}
