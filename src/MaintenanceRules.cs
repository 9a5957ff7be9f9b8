/*
 * Holds the plain rules and state for ship maintenance: shared constants, price and damage
 * formulas, the per-system condition store with its save format, and a timed service job.
 * MaintenanceState keeps five conditions in 0 to 100, an optional loaded booster value and a
 * pending spent value. ServiceJob binds one worker and one item, and needs heartbeats at most 1.2
 * seconds apart until its ready time.
 */
using System;

namespace ShipMaintenance;

internal static class MaintenanceRules
{
    /// <summary>
    /// Sentinel id meaning no worker or no item.
    /// </summary>
    internal const ulong Nobody = ulong.MaxValue;
    /// <summary>
    /// SaveValues is the length of Save's array: a marker 1, five conditions, booster, pending
    /// spent value, visit flag and days.
    /// </summary>
    internal const int Systems = 5, OilPort = 4, Booster = 5, Stations = 6, SaveValues = 10, SnapshotBytes = 337;
    internal const float Reach = 3.5f;
    internal const int NoiseId = 18474;
    internal static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    internal static int Quote(int basePrice, int condition, int maintenancePercent, bool boost, int boostPercent)
    {
        if (basePrice <= 0) return 0;
        // Base 100, condition 80, maintenance 50 gives factor 1 - 4000/10000 = 0.6, so 60. A 50%
        // boost makes the factor 0.3, so 30. The result is rounded up and kept between 1 and the
        // base price.
        decimal factor = 1m - Clamp(condition, 0, 100) * Clamp(maintenancePercent, 0, 75) / 10000m;
        if (boost) factor *= 1m - Clamp(boostPercent, 0, 95) / 100m;
        return Math.Min(basePrice, Math.Max(1, (int)Math.Ceiling(basePrice * factor)));
    }
    /// <summary>
    /// E.g. original 300 at 40 percent gives 120. The percent is capped at 90 and the division
    /// truncates.
    /// </summary>
    internal static int SpentValue(int original, int percent) => Clamp(original, 0, 1000000) * Clamp(percent, 0, 90) / 100;
    internal static int HazardLoss(int baseDamage, float distance, float radius)
    {
        if (float.IsNaN(distance) || float.IsNaN(radius) || distance < 0 || radius < 0 || distance > radius) return 0;
        // The loss falls linearly with distance, and the +1 keeps an edge hit above zero. E.g.
        // damage 30, distance 5, radius 9 gives 30 * (1 - 0.5) = 15.
        return (int)Math.Ceiling(Clamp(baseDamage, 0, 100) * (1d - distance / (radius + 1d)));
    }
}

internal sealed class MaintenanceState
{
    internal readonly int[] Condition = { 100, 100, 100, 100, 100 };
    internal int BoostValue = -1, PendingSpentValue = -1;
    internal bool VisitActive;
    internal int Days;
    internal bool BoostReady => BoostValue >= 0;
    /// <summary>
    /// Integer mean of the five conditions, truncated.
    /// </summary>
    internal int Average { get { int sum = 0; foreach (int x in Condition) sum += x; return sum / Condition.Length; } }
    /// <summary>
    /// Ends a visit only once: it returns false if no visit is active, otherwise it counts a day
    /// and applies the same decay to every system.
    /// </summary>
    internal bool FinishVisit(int decay)
    {
        if (!VisitActive) return false;
        VisitActive = false;
        Days = MaintenanceRules.Clamp(Days + 1, 0, 1000000);
        for (int i = 0; i < Condition.Length; i++) Condition[i] = Math.Max(0, Condition[i] - MaintenanceRules.Clamp(decay, 0, 100));
        return true;
    }
    internal bool LoadApparatus(int value)
    {
        // Refuses while a booster is loaded or its spent value is still pending.
        if (BoostReady || PendingSpentValue >= 0) return false;
        BoostValue = MaintenanceRules.Clamp(value, 0, 1000000); return true;
    }
    internal bool Damage(int system, int amount)
    {
        if (system < 0 || system >= Condition.Length || amount <= 0) return false;
        int next = Math.Max(0, Condition[system] - MaintenanceRules.Clamp(amount, 0, 100));
        // Returns false when the system was already at 0, so callers can skip job resets and
        // broadcasts.
        bool changed = next != Condition[system]; Condition[system] = next; return changed;
    }
    internal bool Repair(int system)
    {
        if (system < 0 || system >= Condition.Length || Condition[system] >= 100) return false;
        Condition[system] = 100; return true;
    }
    internal bool SpendBoost(int originalRoutePrice, int salvagePercent)
    {
        if (originalRoutePrice <= 0 || !BoostReady) return false;
        PendingSpentValue = MaintenanceRules.SpentValue(BoostValue, salvagePercent);
        BoostValue = -1;
        return true;
    }
    internal int[] Save() => new[] { 1, Condition[0], Condition[1], Condition[2], Condition[3], Condition[4], BoostValue, PendingSpentValue, VisitActive ? 1 : 0, Days };
    internal static MaintenanceState Load(int[] data)
    {
        var state = new MaintenanceState();
        // A null array, a wrong length or a missing marker gives a fresh state at full condition.
        if (data is null || data.Length != MaintenanceRules.SaveValues || data[0] != 1) return state;
        for (int i = 0; i < MaintenanceRules.Systems; i++) state.Condition[i] = MaintenanceRules.Clamp(data[i + 1], 0, 100);
        state.BoostValue = MaintenanceRules.Clamp(data[6], -1, 1000000);
        state.PendingSpentValue = MaintenanceRules.Clamp(data[7], -1, 1000000);
        // A pending spent value clears any booster, so both never hold after loading.
        if (state.PendingSpentValue >= 0) state.BoostValue = -1;
        state.VisitActive = data[8] == 1;
        state.Days = MaintenanceRules.Clamp(data[9], 0, 1000000);
        return state;
    }
}

internal sealed class ServiceJob
{
    internal ulong Worker = MaintenanceRules.Nobody, Item = MaintenanceRules.Nobody;
    internal double Started, ReadyAt, Expires;
    internal bool Active => Worker != MaintenanceRules.Nobody;
    internal bool Begin(ulong worker, ulong item, double now, float seconds)
    {
        if (Active || worker == MaintenanceRules.Nobody) return false;
        // Work takes at least one second, and the first heartbeat must come within 1.2 s.
        Worker = worker; Item = item; Started = now; ReadyAt = now + Math.Max(1, seconds); Expires = now + 1.2;
        return true;
    }
    internal bool Heartbeat(ulong worker, ulong item, double now)
    {
        if (!Active || Worker != worker || Item != item || now > Expires) return false;
        Expires = now + 1.2; return true;
    }
    /// <summary>
    /// Doesn't reset the job; the caller must. Completing exactly at ReadyAt counts.
    /// </summary>
    internal bool Complete(double now, bool valid) => Active && valid && now <= Expires && now >= ReadyAt;
    internal bool Cancel(ulong worker)
    {
        // An idle job holds Nobody, so cancelling with Nobody just resets it.
        if (Worker != worker) return false;
        Reset(); return true;
    }
    internal void Reset() { Worker = Item = MaintenanceRules.Nobody; Started = ReadyAt = Expires = 0; }
}
