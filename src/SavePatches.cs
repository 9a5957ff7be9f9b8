using HarmonyLib;

namespace ShipMaintenance;

/// <summary>
/// SaveHost saves only on the host and never into a challenge file.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
static class MaintenanceSavePatch
{
    [HarmonyPostfix] internal static void Postfix() => MaintenanceRuntime.SaveHost();
}

/// <summary>
/// A fired crew gets a new ship.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
static class MaintenanceResetPatch
{
    [HarmonyPostfix] internal static void Postfix() => MaintenanceRuntime.ResetHost();
}
