using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShipMaintenance;

static class RouteFares
{
    /// <summary>
    /// The game's fare is kept per node on first sight, so later views price from it and never
    /// compound.
    /// </summary>
    static readonly Dictionary<TerminalNode, int> bases = new();
    internal static int Quoted = -1;
    internal static int Base(TerminalNode node) => bases.TryGetValue(node, out var fare) ? fare : bases[node] = node.itemCost;
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNode))]
static class RouteQuotePatch
{
    [HarmonyPrefix]
    internal static void Prefix(TerminalNode node)
    {
        if (node.buyRerouteToMoon == -2) node.itemCost = RouteFares.Quoted = MaintenanceRuntime.RoutePrice(RouteFares.Base(node));
    }
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
static class RouteConfirmPatch
{
    /// <summary>
    /// A fare that changed since the quote is refused, so no one pays a fare they were not shown.
    /// </summary>
    [HarmonyPrefix]
    internal static bool Prefix(TerminalNode node)
    {
        if (node.buyRerouteToMoon < 0) return true;
        int fare = MaintenanceRuntime.RoutePrice(RouteFares.Base(node));
        if (fare != RouteFares.Quoted) { MaintenanceRuntime.Show(Notice.PriceChanged); return false; }
        node.itemCost = fare;
        return true;
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc))]
static class RouteAcceptedPatch
{
    /// <summary>
    /// The host runs this for a route confirmed on any machine, and finds its base fare by the
    /// confirm node that routes to that level.
    /// </summary>
    [HarmonyPostfix]
    internal static void Postfix(int levelID)
    {
        foreach (var node in Resources.FindObjectsOfTypeAll<TerminalNode>())
            if (node.buyRerouteToMoon == levelID) { MaintenanceRuntime.RouteAccepted(RouteFares.Base(node)); return; }
    }
}
