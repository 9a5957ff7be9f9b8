using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShipMaintenance.Tests;

static class Helpers
{
    internal const string Config = "BepInEx/config/torvilix.shipmaintenance.cfg";
    internal static StringWriter Output = new();
    internal static MaintenanceState State => MaintenanceRuntime.State;

    /// <summary>
    /// A user's edit of the config file, made before the plug-in first loads.
    /// </summary>
    static Helpers()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText(Config, "[Shop]\nOilCost = 7\n");
    }

    /// <summary>
    /// A new stand-in round on its own save, unless the save is kept; what it prints goes to Output.
    /// </summary>
    internal static Round Fresh(bool client = false, string save = "test", bool keep = false)
    {
        if (!keep) File.Delete(save);
        Console.SetOut(Output = new StringWriter());
        return new Round(client, save);
    }

    /// <summary>
    /// One moon visit: every system is worn by Wear.
    /// </summary>
    internal static Round Worn(this Round round)
    {
        round.Land(); round.Wait(.1f); round.Orbit(); round.Wait(.1f); round.Land(); round.Wait(.1f);
        return round;
    }

    internal static string Message(string kind) => $"torvilix.shipmaintenance.{kind}.v1";
    internal static List<(string Name, ulong? Target, byte[] Data)> Sent(this Round round, string kind) =>
        round.Network.CustomMessagingManager.Sent.Where(m => m.Name == Message(kind)).ToList();
    internal static void Receive(this Round round, string kind, byte[] data, ulong sender = 0) =>
        round.Network.CustomMessagingManager.Receive(Message(kind), sender, data);

    /// <summary>
    /// Shows the tip, and leaves Output clear for the next.
    /// </summary>
    internal static void Shown(string tip)
    {
        Assert.Contains(tip, Output.ToString());
        Output.GetStringBuilder().Clear();
    }
}
