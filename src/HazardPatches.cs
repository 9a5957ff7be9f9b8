/*
 * Turns explosions near the landed ship into damage to the nearest service panel's system, on the
 * host only. A prefix and finalizer pair on lightning strikes keeps a per-thread depth counter.
 * Any explosion spawned while a strike runs on the same thread uses the lightning damage setting
 * instead of the explosion one.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ShipMaintenance;

[HarmonyPatch(typeof(StormyWeather), nameof(StormyWeather.LightningStrike))]
static class LightningContextPatch
{
    [ThreadStatic] internal static int Depth;
    [HarmonyPrefix] internal static void Prefix() => Depth++;
    /// <summary>
    /// Runs even if the strike throws, so the counter never stays raised, and never goes below
    /// zero. The original exception is passed on unchanged.
    /// </summary>
    [HarmonyFinalizer] internal static Exception Finalizer(Exception __exception) { Depth = Math.Max(0, Depth - 1); return __exception; }
}

[HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
static class MaintenanceExplosionPatch
{
    static double lastTime = -100; static Vector3 lastPosition;
    [HarmonyPostfix]
    internal static void Postfix(Vector3 explosionPosition, float killRange, float damageRange)
    {
        var start = StartOfRound.Instance;
        if (!MaintenanceRuntime.IsHost || !Plugin.HazardDamage.Value || start == null || start.inShipPhase || !start.shipHasLanded || start.shipBounds == null) return;
        // The radius is the larger range, capped at 25. Distance is taken from the nearest point
        // of the ship bounds, so a blast inside the bounds is at distance 0.
        float radius = Mathf.Clamp(Mathf.Max(killRange, damageRange), 0, 25);
        float distance = Vector3.Distance(start.shipBounds.ClosestPoint(explosionPosition), explosionPosition);
        if (distance > radius) return;
        double now = MaintenanceRuntime.Clock;
        // A second blast within 0.12 s and 0.5 units of the last one is ignored, so one blast
        // reported twice only damages once.
        if (now >= lastTime && now - lastTime < .12 && Vector3.SqrMagnitude(explosionPosition - lastPosition) < .25f) return;
        lastTime = now; lastPosition = explosionPosition;
        int baseDamage = LightningContextPatch.Depth > 0 ? Plugin.LightningDamage.Value : Plugin.ExplosionDamage.Value;
        int loss = MaintenanceRules.HazardLoss(baseDamage, distance, radius);
        // If no panel exists, panel stays -1, which Damage rejects.
        int panel = -1; float best = float.MaxValue;
        for (int i = 0; i < MaintenanceRules.Systems; i++)
        {
            var p = MaintenanceRuntime.Panels[i]; if (p == null) continue;
            float d = Vector3.SqrMagnitude(p.transform.position - explosionPosition);
            if (d < best) { best = d; panel = i; }
        }
        // Only a real drop in condition cancels that panel's job and broadcasts.
        if (!MaintenanceRuntime.State.Damage(panel, loss)) return;
        MaintenanceRuntime.Jobs[panel].Reset();
        MaintenanceRuntime.Broadcast();
        Plugin.Log.LogInfo((LightningContextPatch.Depth > 0 ? "Lightning" : "Explosion") + " damaged " + ServicePanel.Names[panel] + " by " + loss + " condition.");
    }
}
