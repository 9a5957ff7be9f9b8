/*
 * When the loader runs Awake, it binds every setting into static config entries, then registers
 * the shop items, applies all Harmony patches in the assembly and creates a scene-surviving object
 * that holds MaintenanceRuntime. The static fields hand these entries and the log to other code
 * and stay null until Awake has run. Station positions are bound one entry per panel, keyed by
 * that panel's display name.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ShipMaintenance;

[BepInPlugin(Guid, "Ship Maintenance", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Names the Harmony instance below; BepInEx also names the plug-in's config file after it.
    /// </summary>
    internal const string Guid = "torvilix.shipmaintenance";
    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<bool> HazardDamage = null!, WorkInOrbit = null!;
    internal static ConfigEntry<int> ExplosionDamage = null!, LightningDamage = null!, OilCost = null!, FuseCost = null!, MaxDiscount = null!, Wear = null!, BoostDiscount = null!, SpentPercent = null!;
    internal static ConfigEntry<float> ServiceSeconds = null!, NoiseRange = null!;
    /// <summary>
    /// Sized by the station count and filled in Awake, in station order.
    /// </summary>
    internal static readonly ConfigEntry<Vector3>[] Positions = new ConfigEntry<Vector3>[MaintenanceRules.Stations];

    private void Awake()
    {
        Log = Logger;
        // Defaults are MaintenanceRuntime's own starting values where it has one.
        HazardDamage = Config.Bind("Hazards", "HazardDamage", true, "Explosions and lightning near the landed ship damage the nearest system.");
        ExplosionDamage = Config.Bind("Hazards", "ExplosionDamage", 40, "Condition an explosion at the hull takes, 0 to 100.");
        LightningDamage = Config.Bind("Hazards", "LightningDamage", 60, "Condition a lightning strike at the hull takes, 0 to 100.");
        OilCost = Config.Bind("Shop", "OilCost", MaintenanceRuntime.OilPrice, "Price of a Maintenance oil can.");
        FuseCost = Config.Bind("Shop", "FuseCost", MaintenanceRuntime.FusePrice, "Price of a Maintenance fuse.");
        MaxDiscount = Config.Bind("Fares", "MaxDiscount", MaintenanceRuntime.Discount, "Route fare discount in percent for a fully maintained ship, 0 to 75.");
        BoostDiscount = Config.Bind("Fares", "BoostDiscount", MaintenanceRuntime.BoostDiscount, "Further route fare discount in percent while an apparatus boost is charged, 0 to 95.");
        SpentPercent = Config.Bind("Fares", "SpentPercent", MaintenanceRuntime.Salvage, "Value of the spent apparatus in percent of the apparatus, 0 to 90.");
        Wear = Config.Bind("Service", "Wear", MaintenanceRuntime.Decay, "Condition every system loses per moon visit.");
        ServiceSeconds = Config.Bind("Service", "ServiceSeconds", MaintenanceRuntime.Seconds, "Seconds E is held for one service.");
        WorkInOrbit = Config.Bind("Service", "WorkInOrbit", MaintenanceRuntime.AllowOrbit, "Allow service while the ship is in orbit.");
        NoiseRange = Config.Bind("Service", "NoiseRange", MaintenanceRuntime.NoiseRange, "How far enemies hear a service on a moon.");
        // One default per station, in ServicePanel.Names order, so the roof electrical panel,
        // index 3, sits highest at y 4.6.
        Vector3[] positions = { new(-3, 1.4f, -8), new(0, 1.4f, -8), new(3, 1.4f, -8), new(0, 4.6f, -2), new(-4.5f, 1, 2.5f), new(4.5f, 1.2f, 2.5f) };
        for (var i = 0; i < MaintenanceRules.Stations; i++) Positions[i] = Config.Bind("Positions", ServicePanel.Names[i], positions[i], "Ship-local position of this panel.");
        // These run only after every entry is bound, so all settings are in place before the
        // items, patches and runtime are set up.
        ItemCatalog.Register();
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        var host = new GameObject("ShipMaintenance");
        // Kept across scene loads, so the runtime outlives a reload of the ship scene.
        DontDestroyOnLoad(host);
        host.AddComponent<MaintenanceRuntime>();
        Log.LogInfo("Ship Maintenance loaded.");
    }
}
